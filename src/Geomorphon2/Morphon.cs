using System;
using System.Drawing;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Geomorphon2
{
    // Class of unit structures used for formal landform classification
    internal class Morphon
    {
        // Class for recording features of individual points
        // Used for mesh vertices to record their links and recursively get points by proximity
        private class PointNode
        {
            // Constructor visible only to Morphon class
            public PointNode(Point3d point, int index)
            {
                Base = point;
                Index = index;
                Links = new List<int>();
            }
            // Properties for encapsulating fields
            public Point3d Base { get; private set; }
            public int Index { get; private set; }
            public List<int> Links { get; private set; }

            // Adds index of an adjoining mesh vertex to the recorded links
            public void AddLink(int index)
            {
                // Duplicate links are skipped so a vertex shared by several faces is walked only
                // once per neighbour.
                foreach (int i in Links)
                {
                    if (i == index)
                    {
                        return;
                    }
                }
                Links.Add(index);
            }

            // Recursive method for collecting all points within a certain radius of a parent
            private void recursiveGetPoints(Point3d target, double radius, ref List<PointNode> nodes, ref List<Point3d> points, ref List<int> indexes)
            {
                // The node records itself before visiting links, so its index is already in the
                // visited list when a cycle leads back to it.
                points.Add(Base);
                indexes.Add(Index);
                foreach (int i in Links)
                {
                    // Indexes are shared by reference across the whole walk, so each vertex is
                    // added at most once even when reached by several paths.
                    if (indexes.Contains(i))
                    {
                        continue;
                    }
                    // Distance is measured to the face center, not to the parent, so the walk
                    // covers the connected vertices inside one sphere around the target.
                    if (nodes[i].Base.DistanceTo(target) <= radius)
                    {
                        nodes[i].recursiveGetPoints(target, radius, ref nodes, ref points, ref indexes);
                    }
                }
            }
            // Public method to call recursive method on mesh vertex and return a list of relevant points
            public List<Point3d> GetProxPoints(Point3d target, double radius, ref List<PointNode> nodes)
            {
                List<Point3d> points = new List<Point3d>();
                // The starting vertex is marked visited, and its own point is added when it lies
                // within the radius, like its reachable neighbours.
                if (Base.DistanceTo(target) <= radius) points.Add(Base);
                List<int> indexes = new List<int>() { Index };
                foreach (int i in Links)
                {
                    if (indexes.Contains(i))
                    {
                        continue;
                    }
                    if (nodes[i].Base.DistanceTo(target) <= radius)
                    {
                        nodes[i].recursiveGetPoints(target, radius, ref nodes, ref points, ref indexes);
                    }
                }
                return points;
                
            }

        }
        
        // Main enumeration of landform classifications
        public enum Classification
        {
            Flat,
            Footslope,
            Valley,
            Basin,
            Hollow,
            Shoulder,
            Ridge,
            Peak,
            Spur,
            Slope
        }

        // Private constructor for calculating geometric properties of the Morphon, saving information, and optionally recording the bucket data for a histogram
        private Morphon(Point3d center, List<Point3d> points, double threshold, double minRadius)
        {
            Center = center;
            int count = 0;
            GeoClass = getClass(center, points, threshold, minRadius, ref count);
            DisplayColor = getColor(GeoClass);
            BinCounter = count;
        }

        // Properties for encapsulation
        public Point3d Center { get; private set; }
        public PolylineCurve Triangle { get; private set; }
        public Classification GeoClass { get; private set; }
        public Color DisplayColor { get; private set; }
        public int BinCounter { get; private set; }

        // Converts an x and y coordinate into an index
        private static int binIndex(Point3d center, Point3d target)
        {
            // Splits the plane around the center into eight 45 degree wedges; points on the
            // diagonal or on the axis go to the lower-numbered side of the first test.
            if (target.Y >= center.Y)
            {
                if (target.X >= center.X)
                {
                    return target.Y - center.Y >= target.X - center.X ? 1 : 0;
                }
                else
                {
                    return target.Y - center.Y >= center.X - target.X ? 2 : 3;
                }
            }
            else
            {
                // Strict comparison here, unlike the upper half, so a point directly below the
                // center on the same X falls into bucket 4 or 5.
                if (target.X > center.X)
                {
                    return center.Y - target.Y >= target.X - center.X ? 6 : 7;
                }
                else
                {
                    return center.Y - target.Y >= center.X - target.X ? 5 : 4;
                }
            }
        }
        // Determines the classification of the Morphon based on calculated values
        private static Classification getClass(Point3d center, List<Point3d> points, double threshold, double minRadius, ref int bucket_count)
        {
            // Determine the absolute slope in 8 cardinal directions
            double[] buckets = new double[8];
            // Keeps the steepest signed slope per wedge; a point with zero horizontal distance is
            // skipped by the radius check so the division is never by zero when minRadius is above
            // zero.
            bucket_count = 0;
            foreach (Point3d p in points)
            {
                int b = binIndex(center, p);
                double horiz_dist = Math.Sqrt((p.X - center.X) * (p.X - center.X) + (p.Y - center.Y) * (p.Y - center.Y));
                if (horiz_dist >= minRadius)
                {
                    double slope = (p.Z - center.Z) / horiz_dist;
                    // Ties go to the later point, so with equal magnitudes the last one seen
                    // decides the sign of the bucket.
                    if (Math.Abs(slope) >= Math.Abs(buckets[b]))
                    {
                        buckets[b] = slope;
                    }
                }
            }

            // Determine what number of buckets are positive or negative above the threshold (t)
            int a = 0, z = 0;
            // The variable a counts wedges rising above the center and z counts falling ones; a
            // wedge with no points stays at zero and counts as neither.
            for (int i = 0; i < 8; i++)
            {
                if (Math.Abs(buckets[i]) >= threshold)
                {
                    if (buckets[i] > 0)
                    {
                        a++;
                    }
                    else
                    {
                        z++;
                    }
                }
                // Count the number of filled buckets for a histogram
                if (buckets[i] != 0)
                {
                    bucket_count++;
                }
            }

            // Match against formal landform classification system
            if (a == 8)
            {
                return Classification.Basin;
            } 
            else if (z == 8)
            {
                return Classification.Peak;
            }
            else if (a < 3 && z == 0 || a < 2 && z < 2 || a == 0 && z < 3)
            {
                return Classification.Flat;
            }
            else if (a < 5 && z < 2)
            {
                return Classification.Footslope;
            }
            else if (a < 8 && z < 2 || a == 6 && z == 2)
            {
                return Classification.Valley;
            }
            else if ((a == 4 || a == 5) && z == 2 || a == 5 && z == 3)
            {
                return Classification.Hollow;
            }
            else if (z < 5 && a < 2)
            {
                return Classification.Shoulder;
            }
            else if (z < 8 && a < 2 || z == 6 && a == 2)
            {
                return Classification.Ridge;
            }
            else if ((z == 4 || z == 5) && a == 2 || z == 5 && a == 3)
            {
                return Classification.Spur;
            }
            else
            {
                return Classification.Slope;
            }
            
        }

        // Gets color based on classification value for display
        private static Color getColor(Classification classification)
        {
            switch (classification)
            {
                case Classification.Flat: return Color.Silver;
                case Classification.Footslope: return Color.DarkSeaGreen;
                case Classification.Valley: return Color.Blue;
                case Classification.Basin: return Color.DarkBlue;
                case Classification.Hollow: return ColorTranslator.FromHtml("#B2C923");
                case Classification.Shoulder: return Color.DarkOrange;
                case Classification.Ridge: return Color.Red;
                case Classification.Peak: return Color.DarkRed;
                case Classification.Spur: return Color.Goldenrod;
                default: return Color.Gold;
            }
        }

        // Public method to generate a list of Morphons from a mesh
        public static List<Morphon> Generate(Mesh mesh, double minRadius, double maxRadius, double threshold)
        {
            // Builds a vertex adjacency graph once, then reuses it for every face's neighbourhood
            // search.
            List<Morphon> morphons = new List<Morphon>();
            List<PointNode> nodes = new List<PointNode>();
            // Initialize a list of PointNodes matching the mesh
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                nodes.Add(new PointNode(mesh.Vertices[i], i));
            }
            // From the mesh faces, create a web of links between the mesh vertices
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                nodes[mesh.Faces[i].A].AddLink(mesh.Faces[i].B);
                nodes[mesh.Faces[i].A].AddLink(mesh.Faces[i].C);
                nodes[mesh.Faces[i].B].AddLink(mesh.Faces[i].A);
                nodes[mesh.Faces[i].B].AddLink(mesh.Faces[i].C);
                nodes[mesh.Faces[i].C].AddLink(mesh.Faces[i].A);
                nodes[mesh.Faces[i].C].AddLink(mesh.Faces[i].B);
                // For a quad, links D to all three others, so the diagonals A-C and B-D are links
                // as well as the edges.
                if (mesh.Faces[i].IsQuad)
                {
                    nodes[mesh.Faces[i].D].AddLink(mesh.Faces[i].A);
                    nodes[mesh.Faces[i].D].AddLink(mesh.Faces[i].B);
                    nodes[mesh.Faces[i].D].AddLink(mesh.Faces[i].C);
                    nodes[mesh.Faces[i].A].AddLink(mesh.Faces[i].D);
                    nodes[mesh.Faces[i].B].AddLink(mesh.Faces[i].D);
                    nodes[mesh.Faces[i].C].AddLink(mesh.Faces[i].D);
                }

            }

            // For each face in the mesh, calculate the center of the face and calculate a Morphon from it
            for (int i = 0; i < mesh.Faces.Count; i ++)
            {
                Point3d center = new Point3d();
                // The face center is the plain average of its corners, with three or four corners
                // depending on the face type.
                center += (Point3d)mesh.Vertices[mesh.Faces[i].A];
                center += (Point3d)mesh.Vertices[mesh.Faces[i].B];
                center += (Point3d)mesh.Vertices[mesh.Faces[i].C];
                if (mesh.Faces[i].IsQuad)
                {
                    center += (Point3d)mesh.Vertices[mesh.Faces[i].D];
                    center /= 4;
                } else
                {
                    center /= 3;
                }
                // The search starts from corner A of the face but measures the radius from the
                // face center, so corner A is included when it lies within the radius.
                morphons.Add(new Morphon(center, nodes[mesh.Faces[i].A].GetProxPoints(center, maxRadius, ref nodes), threshold, minRadius));
            }

            return morphons;
        }
    }
}
