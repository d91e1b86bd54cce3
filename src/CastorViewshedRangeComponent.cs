/*
 * Scores each point of a search mesh by how much of a ring of terrain at a set horizon distance it
 * can see. SolveInstance reads and checks the inputs, takes face centers or vertices as sample
 * points, and collects the context-mesh vertices that can serve as targets. It then triangulates
 * the context mesh once or twice for collisions. For each sample, GetNeighborPoints picks the
 * targets in the ring and RaycastSearchPoints keeps the ones a ray reaches first, giving a ratio
 * that can be scaled by a boundary factor. The output lists share one entry per sample, except
 * that the boundary list stays empty when adjustment is off.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using CastorPlugin.Properties;
using System.Collections.Concurrent;
using Point3d = Rhino.Geometry.Point3d;

namespace CastorPlugin
{
    /// <summary>
    /// A Grasshopper component; Grasshopper calls RegisterInputParams and RegisterOutputParams
    /// once, then SolveInstance on each solution.
    /// </summary>
    public class CastorViewshedRangeComponent : GH_Component
    {
        /// <summary>
        /// Sets the display name, nickname, description, and the "Castor" tab with its "Analyze"
        /// panel.
        /// </summary>
        public CastorViewshedRangeComponent() : base("Visibility at Distance", "Visibility", "For each mesh vertex or face center, assesses the viewshed at a set horizon distance within a threshold. Proportion of visible points returned as decimal from 0 to 1.", "Castor", "Analyze") { }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Search Mesh", "Search Mesh", "Mesh for which all vertices calculate proportion of horizon visible at search distance.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Context Mesh", "Context Mesh", "Mesh to include in terrain for viewshed range analysis. This can be the search mesh, or a larger context mesh to calculate views beyond the search mesh.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Horizon Distance", "Distance", "Distance to search from each vertex.", GH_ParamAccess.item, 1000);
            pManager.AddNumberParameter("View Height", "Height", "Height above search point for viewshed analysis.", GH_ParamAccess.item, 1.5);
            pManager.AddNumberParameter("Threshold", "Threshold", "Threshold within Horizon Distance to include search points.", GH_ParamAccess.item, 25);
            pManager.AddBooleanParameter("Adjust Boundary", "Adjust Boundary", "Toggle whether vertices within search distance of context mesh boundary are adjusted to exclude view angles beyond boundary.", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Use Faces", "Use Faces", "Toggle whether mesh vertices or face centers are used for calculation. True = face centers.", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Flip Quads", "Flip Quads", "Toggle whether quad faces are triangulated using the min or max height deviation along diagonals.", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Use Both Quads", "Both Quads", "Toggle whether both TIN meshes are used for collisions.", GH_ParamAccess.item, true);
            pManager.AddCurveParameter("Specific Features", "Specific Features", "Optionally constrain the search to points inside feature curves.", GH_ParamAccess.list);
            // Index 9 is the feature-curve list; making it optional lets SolveInstance run with an
            // empty list, which means every context vertex is a target.
            pManager[9].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Viewshed Ratio", "Ratio", "Proportion of neighbor points visible from search point.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Neighbor Point Count", "NeighborCount", "Count of neighbor points to search.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Visible Neighbor Point Count", "VisibleNeighborCount", "Count of visible neighbor points to search.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Boundary Adjustment", "BoundaryAdjustment", "Proportion of viewshed kernel within mesh boundary.", GH_ParamAccess.list);
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh searchMesh = new Mesh();
            Mesh contextMesh = new Mesh();
            // Placeholders only; GetData overwrites them with the input values or with the
            // registered defaults of 1000, 1.5 and 25.
            double horizonDistance = 0, viewHeight = 0, threshold = 0;
            bool adjustBoundary = true;
            bool faces = true;
            bool flip = true;
            bool both = true;
            List<Curve> features = new List<Curve>();

            // If any required input is missing, the solve ends here and no outputs are set.
            if (!DA.GetData(0, ref searchMesh)) return;
            if (!DA.GetData(1, ref contextMesh)) return;
            if (!DA.GetData(2, ref horizonDistance)) return;
            if (!DA.GetData(3, ref viewHeight)) return;
            if (!DA.GetData(4, ref threshold)) return;
            if (!DA.GetData(5, ref adjustBoundary)) return;
            if (!DA.GetData(6, ref faces)) return;
            if (!DA.GetData(7, ref flip)) return;
            if (!DA.GetData(8, ref both)) return;
            DA.GetDataList(9, features);

            // A zero distance would divide by zero in the boundary normalization below, so it is
            // rejected first.
            if (horizonDistance <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Horizon distance must be greater than zero");
                return;
            }
            if (viewHeight < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "View height must be greater than or equal to zero");
                return;
            }
            // With a threshold of 0, the ring test in GetNeighborPoints needs dist < d and dist >
            // d at once, so no sample could ever have neighbors.
            if (threshold <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Threshold must be greater than zero");
                return;
            }

            List<double> visibleRatios = new List<double>();
            List<double> neighborCounts = new List<double>();
            List<double> visibleCounts = new List<double>();
            List<double> boundaryFactors = new List<double>();

            // A world-axis-aligned box around the whole context mesh, used only for the boundary
            // adjustment; the true mesh outline is not considered.
            BoundingBox contextBoundingBox = contextMesh.GetBoundingBox(true);

            //create initial point list
            List<Point3d> searchVertices = new List<Point3d>();
            // Each sample point yields one entry in every output list, so the output length is the
            // face count or the vertex count.
            if (faces)
            {
                for (int i = 0; i < searchMesh.Faces.Count; i++)
                {
                    searchVertices.Add(searchMesh.Faces.GetFaceCenter(i));
                }
            }
            else
            {
                for (int i = 0; i < searchMesh.Vertices.Count; i++)
                {
                    searchVertices.Add(searchMesh.Vertices[i]);
                }
            }


            List<Point3d> contextPoints = new List<Point3d>(); // All points examined in the ray casting algorithm are sourced from this list.
            // A vertex is kept if it lies strictly inside any curve, tested in the world XY plane
            // with a 0.1 tolerance; points on a curve are dropped. This filter limits only the
            // targets; the collision meshes below still use the whole context mesh.
            if (features.Count > 0)
            {
                for (int i = 0; i < contextMesh.Vertices.Count; i++)
                {
                    bool isContained = false;
                    foreach (Curve feature in features)
                    {
                        if (feature.Contains(contextMesh.Vertices[i], Plane.WorldXY, 0.1) == PointContainment.Inside) isContained = true;
                    }
                    if (isContained) contextPoints.Add(contextMesh.Vertices[i]);
                }
            }
            else
            {
                for (int i = 0; i < contextMesh.Vertices.Count; i++)
                {
                    contextPoints.Add((contextMesh.Vertices[i]));
                }

            }
            Mesh collisionMeshOne = TriangulateMesh(contextMesh, flip); // pre-triangulate context mesh using the largest edges along the quad diagonal to reduce distortion
            // When both is false, this empty mesh is never raycast against.
            Mesh collisionMeshTwo = new Mesh();
            if (both) collisionMeshTwo = TriangulateMesh(contextMesh, !flip);

            for (int currentSearchVertex = 0; currentSearchVertex < searchVertices.Count; currentSearchVertex++)
            {
                // The neighbors are the targets whose planar distance lies in the open band
                // horizonDistance ± threshold around this sample.
                List<Point3d> neighborPoints = GetNeighborPoints(contextPoints, searchVertices[currentSearchVertex], horizonDistance, threshold);
                List<Point3d> visiblePoints = RaycastSearchPoints(collisionMeshOne, searchVertices[currentSearchVertex], neighborPoints, viewHeight);
                if (both)
                {
                    visiblePoints.AddRange(RaycastSearchPoints(collisionMeshTwo, searchVertices[currentSearchVertex], neighborPoints, viewHeight));
                    // RaycastSearchPoints returns the target points themselves, so Distinct gives
                    // the union of targets seen in either triangulation rather than a double
                    // count.
                    visiblePoints = visiblePoints.Distinct().ToList(); //Remove any duplicates visible in both meshes
                }

                double visibleRatio = 0;
                // The ratio stays 0 when the ring holds no targets, which avoids dividing by zero;
                // for example, 30 visible out of 40 neighbors gives 0.75.
                if (neighborPoints.Count > 0) visibleRatio = (double)visiblePoints.Count / neighborPoints.Count;

                if (adjustBoundary)
                {
                    // Each axis distance is the gap to the nearer box edge in horizon-distance
                    // units; a value below 1 means the view circle crosses that edge.
                    double dX = Math.Min(searchVertices[currentSearchVertex].X - contextBoundingBox.Min.X, contextBoundingBox.Max.X - searchVertices[currentSearchVertex].X) / horizonDistance; //normalize X distance
                    double dY = Math.Min(searchVertices[currentSearchVertex].Y - contextBoundingBox.Min.Y, contextBoundingBox.Max.Y - searchVertices[currentSearchVertex].Y) / horizonDistance; //normalize Y distance
                    // Only samples within horizonDistance of an X or a Y edge are adjusted; all
                    // others get a factor of 1.
                    if (dX < 1 || dY < 1)
                    {
                        dX = Math.Min(dX, 1);
                        dY = Math.Min(dY, 1);
                        double boundaryOffset = Math.Acos(dX); //By normalizing the distance, this value is equal to the viewshed angle beyond the search mesh boundary
                        double boundaryOffset2 = Math.Acos(dY); //Repeat for the second axis
                        // Example: a sample 500 from one X edge with horizonDistance 1000 gives dX
                        // 0.5, acos 1.0472, and dY clamped to 1 with acos 0. That makes 1 -
                        // (1.0472 + 1.0472) / 6.28318 ≈ 0.667, the two thirds of the circle inside
                        // the box. A sample on a corner gives 1 - (π + π/2) / 2π = 0.25.
                        double boundaryFactor = 1 - ((boundaryOffset + boundaryOffset2 + Math.Min(1.570795, boundaryOffset + boundaryOffset2)) / 6.28318); //boundary offsets are mapped from PI/2  (1) -> PI (0) to PI (.5) -> 2 * PI (0). If both terms (X and Y boundary) are over 45 degrees, boundary factor is zero
                        boundaryFactors.Add(boundaryFactor);
                        visibleRatio *= boundaryFactor;
                    }
                    else boundaryFactors.Add(1);
                }
                // All lists are appended in the same iteration, so index i in every output refers
                // to the same sample.
                visibleRatios.Add(visibleRatio);
                neighborCounts.Add(neighborPoints.Count);
                visibleCounts.Add(visiblePoints.Count);
            }

            DA.SetDataList(0, visibleRatios);
            DA.SetDataList(1, neighborCounts);
            DA.SetDataList(2, visibleCounts);
            DA.SetDataList(3, boundaryFactors);
        }

        /// <summary>
        /// get points within a distance and threshold of the source point
        /// </summary>
        /// <param name="contextPoints"></param>
        /// <param name="vertexCenter"></param>
        /// <param name="distance"></param>
        /// <param name="threshold"></param>
        /// <returns></returns>
        private List<Point3d> GetNeighborPoints(List<Point3d> contextPoints, Point3d vertexCenter, double distance, double threshold)
        {
            // Distances are measured in the XY plane only; Z is ignored, so height differences do
            // not move a point out of the ring.
            List<Point3d> neighborPoints = new List<Point3d>();
            double outerLimit = distance + threshold;
            // Example: a distance of 1000 and a threshold of 25 accept planar distances strictly
            // between 975 and 1025. If the threshold is at least the distance, the lower limit is
            // negative and the whole disk is accepted.
            double innerLimit = distance - threshold;
            for (int i = 0; i < contextPoints.Count; i++)
            {
                double dX = Math.Abs(contextPoints[i].X - vertexCenter.X);
                double dY = Math.Abs(contextPoints[i].Y - vertexCenter.Y);
                // This cheap square test skips the square root for points that are clearly outside
                // the outer limit.
                if (dX < outerLimit && dY < outerLimit)
                {
                    double dist = Math.Sqrt(dX * dX + dY * dY);
                    if (dist < outerLimit && dist > innerLimit)
                    {
                        neighborPoints.Add(contextPoints[i]);
                    }
                }
            }
            return neighborPoints;
        }

        /// <summary>
        /// returns the search points for which the raycast from the new point (source + view height) first hits the terrain within the threshold of the search point.
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="centerPoint"></param>
        /// <param name="searchPoints"></param>
        /// <param name="viewHeight"></param>
        /// <param name="threshold"></param>
        private List<Point3d> RaycastSearchPoints(Mesh mesh, Point3d centerPoint, List<Point3d> searchPoints, double viewHeight, double threshold = 5)
        {
            // Only the eye is raised by the view height; targets stay on the terrain surface.
            Point3d newCenterPoint = new Point3d(centerPoint.X, centerPoint.Y, centerPoint.Z + viewHeight);
            List<Point3d> visiblePoints = new List<Point3d>();
            for (int i = 0; i < searchPoints.Count; i++)
            {
                Point3d target = searchPoints[i];
                // Points skipped here are not counted as visible but still count in the caller's
                // neighbor total.
                if (newCenterPoint.X == target.X && newCenterPoint.Y == target.Y) continue; //exclude the origin point
                // The ray runs through the target and a tenth of its length beyond, so on open
                // ground it first meets the terrain at the target itself.
                Point3d lowerTarget = target + (target - newCenterPoint) * 0.1;
                Line ray = new Line(newCenterPoint, lowerTarget);
                // The hits are wherever the segment crosses any face of the collision mesh.
                Point3d[] intersect = Intersection.MeshLine(mesh, ray);
                // The target counts as visible only if the hit nearest the eye, taken by sorting
                // since the hits need not come in order along the ray, lies within threshold of it;
                // callers use the default of 5 model units.
                if (intersect != null && intersect.Length != 0 && intersect.OrderBy(p => p.DistanceTo(newCenterPoint)).First().DistanceTo(target) < threshold) visiblePoints.Add(target);
            }
            return visiblePoints;
        }
        /// <summary>
        /// Builds a triangle-only copy of the mesh, splitting each quad along one diagonal so that
        /// collisions run against planar faces.
        /// </summary>
        private Mesh TriangulateMesh(Mesh mesh, bool flipQuadTriFaces)
        {
            Mesh tempMesh = new Mesh();

            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                MeshFace face = mesh.Faces[i];
                if (face.IsQuad)
                {
                    Point3d pointA = mesh.Vertices[face.A];
                    Point3d pointB = mesh.Vertices[face.B];
                    Point3d pointC = mesh.Vertices[face.C];
                    Point3d pointD = mesh.Vertices[face.D];

                    double firstDiagonalLength = pointA.DistanceTo(pointC);
                    double secondDiagonalLength = pointB.DistanceTo(pointD);

                    // Example: with AC = 10, BD = 8 and flipQuadTriFaces true, true ^ true is
                    // false, so the else branch splits along AC, the longer diagonal. With the
                    // flag false, it splits along BD. Equal diagonals also land in different
                    // branches for the two flag values, so the two collision meshes always differ
                    // on quads.
                    if (firstDiagonalLength > secondDiagonalLength ^ flipQuadTriFaces) //take the longer edge (dependent on flipQuadTriFaces) and use it to separate the two triangle faces
                    {
                        tempMesh.Faces.AddFace(face.A, face.B, face.D);
                        tempMesh.Faces.AddFace(face.B, face.C, face.D);
                    }
                    else
                    {
                        tempMesh.Faces.AddFace(face.A, face.B, face.C);
                        tempMesh.Faces.AddFace(face.A, face.C, face.D);
                    }
                }
                else
                {
                    // Triangles are copied unchanged; their indices still refer to the original
                    // vertex order.
                    tempMesh.Faces.AddFace(face);
                }
            }
            // Vertices are appended in their original order, so the indices used by the faces
            // added above stay valid.
            tempMesh.Vertices.AddVertices(mesh.Vertices); // add original vertices to new mesh, which currently only contains triangle faces
            tempMesh.UnifyNormals();
            // Compact drops vertices that no face uses and reindexes the faces to match.
            tempMesh.Compact();
            return tempMesh;
        }
        /// <summary>
        /// Places the component in the third group of its panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        /// <summary>
        /// The icon is loaded from an embedded resource by name; renaming the resource or its
        /// namespace breaks this lookup.
        /// </summary>
        protected override Bitmap Icon => new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("CastorPlugin.Resources.VisibilityRange.png"));
        /// <summary>
        /// Grasshopper uses this GUID to identify the component in saved definitions, so changing
        /// it breaks existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("a76f0217-74e2-4eb3-9cf3-582e3057c9bd");
    }
}
