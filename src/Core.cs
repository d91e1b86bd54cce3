using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Display;
using Grasshopper.Kernel;

namespace CastorPlugin
{
    /// <summary>
    /// Static helpers shared by the terrain components; indices follow a grid layout where the row
    /// index varies fastest (index = row + col * rows).
    /// </summary>
    internal class Core
    {
        //Adaptive TIN Related Functions
        public static List<Point3d> GetNeighborPointsGrid(Mesh mesh, int index, int numCells, int rows, int cols, bool circularNeighborhood)
        {
            // Create an empty list to store the neighboring points.
            var neighborPoints = new List<Point3d>();
            // Linear grid indices gathered before range filtering; some may fall outside the mesh
            // and are dropped at the end.
            var indicesGrid = new List<int>();

            // Get the center point of the current face.
            Point3d midPoint = mesh.Faces.GetFaceCenter(index);

            // If numCells is less than 1, return a list containing only the midpoint.
            if (numCells < 1)
            {
                // With a radius under one cell, the face's own centre is returned, unlike the
                // normal path, which excludes it.
                neighborPoints.Add(midPoint);
                return neighborPoints;
            }

            // If numCells is greater than both the number of rows and columns in the mesh, return all face centers in the mesh.
            if (numCells > rows && numCells > cols)
            {
                // The whole-mesh shortcut leaves out the centre face itself, as the normal path does.
                for (int i = 0; i < mesh.Faces.Count; i++)
                {
                    if (i != index) neighborPoints.Add(mesh.Faces.GetFaceCenter(i));
                }
                return neighborPoints;
            }

            // Calculate the current row and column indices based on the current index.
            int thisRow = index % rows;
            // Column is index / rows with flooring; e.g. rows 10, index 37 gives row 7, column 3.
            int thisCol = (int)Math.Floor((double)index / rows);

            // Calculate the boundaries of the neighborhood.
            int rangxp = thisRow + numCells;
            int rangxm = thisRow - numCells;
            if (rangxp >= rows)
            {
                // Row bounds are clamped to rows - 1 so a neighbourhood never wraps into the next
                // column's indices.
                rangxp = rows - 1;
            }
            if (rangxm < 0)
            {
                rangxm = 0;
            }
            int rangyp = thisCol + numCells;
            int rangym = thisCol - numCells;
            if (rangyp > cols)
            {
                // Column bound is clamped to cols, not cols - 1, so one extra column may be
                // generated; those indices are past the face count and get filtered below.
                rangyp = cols;
            }
            if (rangym < 0)
            {
                rangym = 0;
            }

            // Calculate the square of the maximum distance from the center of the current face.
            int maxDistanceSquared = numCells * numCells;

            // If circularNeighborhood is true, create a circular neighborhood.
            if (circularNeighborhood)
            {
                for (int i = rangym; i <= rangyp; i++)
                {
                    for (int j = rangxm; j <= rangxp; j++)
                    {
                        int yDistance = Math.Abs(thisCol - i);
                        int xDistance = Math.Abs(thisRow - j);
                        // Integer squared distance in cell units; with numCells 2, the cell at
                        // offset (2,1) gives 5 > 4 and is left out.
                        if (xDistance * xDistance + yDistance * yDistance <= maxDistanceSquared)
                        {
                            indicesGrid.Add(j + (i * rows));
                        }
                    }
                }
            }
            else // If circularNeighborhood is false, create a square neighborhood.
            {
                for (int i = rangym; i <= rangyp; i++)
                {
                    for (int j = rangxm; j <= rangxp; j++)
                    {
                        indicesGrid.Add(j + (i * rows));
                    }
                }
            }

            // Add the center points of the neighboring faces to the list.
            foreach (int ind in indicesGrid)
            {
                // Drops out-of-range indices from the clamping above and excludes the centre face
                // itself.
                if (ind < mesh.Faces.Count && ind >= 0 && ind != index)
                    neighborPoints.Add(mesh.Faces.GetFaceCenter(ind));
            }

            return neighborPoints;
        }

        /// <summary>
        /// Same grid walk as GetNeighborPointsGrid but over vertex indices, so rows and cols must
        /// describe the vertex grid rather than the face grid.
        /// </summary>
        public static List<Point3d> GetNeighborVerticesGrid(Mesh mesh, int index, int numCells, int rows, int cols, bool circularNeighborhood)
        {
            
            // Create an empty list to store the neighboring points.
            var neighborPoints = new List<Point3d>();
            var indicesGrid = new List<int>();

            // Get the the point at the current vertex.
            Point3d origin = (Point3d)mesh.Vertices[index];

            // If numCells is less than 1, return a list containing only the current vertex.
            if (numCells < 1)
            {
                neighborPoints.Add(origin);
                return neighborPoints;
            }

            // If numCells is greater than both the number of rows and columns in the mesh, return all vertices in the mesh.
            if (numCells > rows && numCells > cols)
            {
                for (int i = 0; i < mesh.Vertices.Count; i++)
                {
                    if (i != index) neighborPoints.Add((Point3d)mesh.Vertices[i]);
                }
                return neighborPoints;
            }

            // Calculate the current row and column indices based on the current index.
            int thisRow = index % rows;
            // Vertex index maps to row = index % rows and column = index / rows, the same layout
            // as faces.
            int thisCol = (int)Math.Floor((double)index / rows);

            // Calculate the boundaries of the neighborhood.
            int rangxp = thisRow + numCells;
            int rangxm = thisRow - numCells;
            if (rangxp >= rows)
            {
                rangxp = rows - 1;
            }
            if (rangxm < 0)
            {
                rangxm = 0;
            }
            int rangyp = thisCol + numCells;
            int rangym = thisCol - numCells;
            if (rangyp > cols)
            {
                // As with faces, the column may run one past the last column; those indices exceed
                // the vertex count and are filtered below.
                rangyp = cols;
            }
            if (rangym < 0)
            {
                rangym = 0;
            }

            // Calculate the square of the maximum distance from the current vertex.
            int maxDistanceSquared = numCells * numCells;

            // If circularNeighborhood is true, create a circular neighborhood.
            if (circularNeighborhood)
            {
                for (int i = rangym; i <= rangyp; i++)
                {
                    for (int j = rangxm; j <= rangxp; j++)
                    {
                        int yDistance = Math.Abs(thisCol - i);
                        int xDistance = Math.Abs(thisRow - j);
                        if (xDistance * xDistance + yDistance * yDistance <= maxDistanceSquared)
                        {
                            indicesGrid.Add(j + (i * rows));
                        }
                    }
                }
            }
            else // If circularNeighborhood is false, create a square neighborhood.
            {
                for (int i = rangym; i <= rangyp; i++)
                {
                    for (int j = rangxm; j <= rangxp; j++)
                    {
                        indicesGrid.Add(j + (i * rows));
                    }
                }
            }

            // Add the neighboring vertices to the list.
            foreach (int ind in indicesGrid)
            {
                // Out-of-range indices and the origin vertex itself are never returned.
                if (ind < mesh.Vertices.Count && ind >= 0 && ind != index)
                    neighborPoints.Add((Point3d)mesh.Vertices[ind]);
            }

            return neighborPoints;
        }

        /// <summary>
        /// Breadth-first search over face adjacency rings, keeping face centres whose plan (XY)
        /// distance lies strictly between minDistance and maxDistance.
        /// </summary>
        public static List<Point3d> GetTINMeshNeighborPoints(Mesh mesh, int index, double minDistance, double maxDistance, double pixelSize)
        {
            var neighboringPoints = new List<Point3d>();
            var midPoint = mesh.Faces.GetFaceCenter(index); // mesh center point

            // Ring limit is twice the distance in cells, allowing extra rings because adjacent
            // triangles can advance less than one cell each; e.g. 10 / 1 * 2 gives 20 rings.
            double countMax = maxDistance / pixelSize * 2; // convert distance to number of cells

            List<int> checkedIndices = new List<int>(); // contains list of indices that have been checked to avoid double checking
            List<int> indices = new List<int>(); // indices of the faces to check that are adjacent to analyzed faces
            List<int> indicesNext = new List<int>(); // indices of the faces to check that are adjacent to analyzed faces

            indices.AddRange(mesh.Faces.AdjacentFaces(index)); // start adjacency evaluation from specified face
            checkedIndices.Add(index); // avoid evaluating specified face as neighbor

            // Iterate over each ring of adjacent faces
            for (int ringCount = 0; ringCount < countMax; ringCount++)
            {
                // Iterate over each candidate face index
                foreach (int i in indices.Distinct())
                {
                    // Skip faces that have already been evaluated
                    if (!checkedIndices.Contains(i))
                    {
                        // Find Face Centroid Point
                        Point3d currentPoint = mesh.Faces.GetFaceCenter(i);

                        var deltaX = Math.Abs(currentPoint.X - midPoint.X);
                        var deltaY = Math.Abs(currentPoint.Y - midPoint.Y);

                        // Use Chebyshev distance to find iteration distance in X & Y direction
                        var chebyshev = Math.Max(deltaX, deltaY);

                        // If greater than provided Maximum distance, skip
                        if (chebyshev > maxDistance) continue;

                        // Use Euclid Equation to calculate distance
                        var distance = Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));

                        // Faces at or beyond maxDistance are neither kept nor expanded, which
                        // bounds the search outward.
                        if (distance < maxDistance)
                        {
                            // Faces inside minDistance are still expanded so the search can pass
                            // through them to reach the outer ring.
                            if (distance > minDistance)
                                neighboringPoints.Add(currentPoint);

                            // Only faces within range seed the next ring.
                            indicesNext.Add(i); // Add face ID to indices for current ring
                            checkedIndices.Add(i); // add face ID to evaluated faces
                        }
                    }
                }
                // break if no more neighbors were found
                if (indicesNext.Count < 1) break;

                // set initial indices to check as the indices found in this interation.
                indices.Clear(); // clear the old indices
                foreach (int faceIndex in indicesNext)
                {
                    // May re-add already checked faces; these are skipped by the checkedIndices
                    // test on the next ring.
                    indices.AddRange(mesh.Faces.AdjacentFaces(faceIndex));
                }
                indicesNext.Clear(); // clear the 'index buffer'
            }
            return neighboringPoints;
        }

        /// <summary>
        /// Estimates grid size by counting distinct rounded X values on the boundary; assumes a
        /// grid whose columns line up with the X axis.
        /// </summary>
        public static (int rows, int cols) CalculateColumnsRowsFromPerimeter(Mesh mesh, double tolerance)
        {
            // Naked edges form the outer boundary, which touches every column of a full
            // rectangular grid.
            Polyline[] perimeterCurves = mesh.GetNakedEdges();

            if (perimeterCurves == null || perimeterCurves.Length == 0)
            {
                // Handle the case when no perimeter curves are found
                return (1, 1);
            }

            // Create a HashSet to store unique X-coordinates with a tolerance of some value between 0.0001 - 100
            HashSet<double> uniqueXCoordinates = new HashSet<double>();

            // Iterate through the perimeter curves
            foreach (Polyline polyline in perimeterCurves)
            {
                // Iterate through the points of each polyline
                foreach (Point3d point in polyline)
                {
                    // Round the X-coordinate to the nearest tolerance multiple and add it to the HashSet
                    double roundedX = Math.Round(point.X / tolerance) * tolerance;
                    // Rounding snaps nearby X values together; e.g. tolerance 0.5 maps 3.3 and 3.6
                    // both to 3.5.
                    uniqueXCoordinates.Add(roundedX);
                }
            }

            // Return the number of unique X coordinates and the vertex count divided by it
            return (uniqueXCoordinates.Count, mesh.Vertices.Count / uniqueXCoordinates.Count);
        }

    }
}
