using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using BitMiracle.LibTiff.Classic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;


namespace CastorPlugin
{
    /// <summary>
    /// Legacy component that treats the mesh as a regular grid whose vertices are stored column by
    /// column, so index = col * rows + row. Every helper below relies on that ordering and on the
    /// column count derived from the perimeter.
    /// </summary>
    public class CastorDrainageNetworkGridMeshComponent : Grasshopper.Kernel.GH_Component
    {
        public CastorDrainageNetworkGridMeshComponent()
          : base("Grid Mesh Drainage Network", "DrainNet",
              "[LEGACY COMPONENT; USE CONTINUOUS DRAINAGE NETWORK] Assesses drainage network for a grid mesh based on 8-connected vertices. Also reports subcatchments within each catchment based on input accumulation value.",
              "Castor", "Analyze")
        {
        }

        protected override void RegisterInputParams(Grasshopper.Kernel.GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "Mesh", "Grid Mesh for analysis.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Minimum Accumulation", "Accumulation", "Minimum flow accumulation value to draw stream.", GH_ParamAccess.item, 10);
            pManager.AddNumberParameter("Minimum Subcatchment", "Subcatchment", "Minimum size to define subcatchment in each watershed.", GH_ParamAccess.item, 1000);
        }


        protected override void RegisterOutputParams(Grasshopper.Kernel.GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddLineParameter("Drainage Network", "Drainage", "Edges which form drainage network.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Outlet Index", "Outlets", "Outlet vertex for each vertex.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Accumulation Value", "Accumulation", "Number of vertices draining to each vertex.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Subcatchment Index", "Subcatchments", "Subcatchment Index for each vertex.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Variable input
            Mesh mesh = new Mesh();
            double minAccumulation = 0;
            double minCatchment = 0;

            // Get input data
            if (!DA.GetData(0, ref mesh)) { return; }
            if (!DA.GetData(1, ref minAccumulation)) { return; }
            if (!DA.GetData(2, ref minCatchment)) { return; }

            // Parse mesh for number of columns
            int columns = CalculateColumnsFromPerimeter(mesh, 0.1);
            // A vertex count that is not a whole multiple of the column count means the grid
            // assumption failed. Continuing would make the row and column arithmetic read the
            // wrong vertices.
            if (mesh.Vertices.Count % columns != 0)
            {
                throw new ArgumentException("Error with mesh vertex count: Invalid grid mesh.");
            }
            int rows = mesh.Vertices.Count / columns;

            // Assess flow accumulation of mesh and find outlet indices
            (int[] accumulator, int[] outletIndices) = CalculateFlowAccumulation(mesh, columns, rows);

            // Find Subcatchments
            int[] subcatchmentOutlets = CalculateCatchment(mesh, columns, rows, accumulator, minCatchment);

            // Calculate Drainage Network
            List<Line> drainage = GenerateDrainageNetwork(mesh, columns, rows, minAccumulation, accumulator);

            // Set output data
            DA.SetDataList(0, drainage);
            DA.SetDataList(1, outletIndices);
            DA.SetDataList(2, accumulator);
            DA.SetDataList(3, subcatchmentOutlets);
        }


        /// <summary>
        /// Counts distinct X values along the naked edges, snapped to multiples of tolerance. For
        /// example, perimeter X values 0, 5, 10 and 15 give 4 columns.
        /// </summary>
        private int CalculateColumnsFromPerimeter(Mesh mesh, double tolerance)
        {
            // Extract naked perimeter edges
            Polyline[] perimeterEdges = mesh.GetNakedEdges();

            // Check if edges were found
            if (perimeterEdges == null || perimeterEdges.Length == 0)
            {
                throw new ArgumentException("The mesh has no naked (perimeter) edges.");
            }

            // Collect all unique X-coordinates from the perimeter
            HashSet<double> uniqueXCoordinates = new HashSet<double>();

            // Iterate through all perimeter edges
            foreach (var edge in perimeterEdges)
            {
                foreach (Point3d vertex in edge)
                {
                    // Round X-coordinate based on tolerance
                    double roundedX = Math.Round(vertex.X / tolerance) * tolerance;
                    // Add to set of unique X-coordinates
                    uniqueXCoordinates.Add(roundedX);
                }
            }

            // Number of columns is the count of unique X-coordinates
            return uniqueXCoordinates.Count;
        }


        // Method to find the steepest decent to the lowest neighboring vertex
        // Returns the index of the vertices to which the vertex with the input index flows to 
        public static int GetDownstreamVertex(Mesh mesh, int vertexIndex, int cols, int rows)
        {
            // The row comes from the remainder and the column from the quotient because vertices
            // are column-major. With rows = 4, index 9 is column 2, row 1.
            int row = vertexIndex % rows;
            int col = vertexIndex / rows;

            // Define the offsets for the 8 neighboring vertices (8-connectivity)
            int[] rowOffsets = { -1, -1, -1, 0, 0, 1, 1, 1 };
            int[] colOffsets = { -1, 0, 1, -1, 1, -1, 0, 1 };

            int steepestNeighbourIndex = -1;
            // Starting at zero means only strictly lower neighbours qualify, so a pit or flat
            // vertex returns -1 and acts as an outlet.
            double steepestSlope = 0;
            double vertexHeight = mesh.Vertices[vertexIndex].Z;

            // Iterate over the 8 neighboring vertices
            for (int i = 0; i < 8; i++)
            {
                int neighborRow = row + rowOffsets[i];
                int neighborCol = col + colOffsets[i];

                // Check if neighbor is within bounds
                if (neighborRow >= 0 && neighborCol >= 0 && neighborRow < rows && neighborCol < cols)
                {
                    // Convert 2D neighbor index to 1D
                    int neighborIndex = neighborCol * rows + neighborRow;

                    // Ensure the neighbor index is valid based on the mesh's vertex list
                    if (neighborIndex < mesh.Vertices.Count)
                    {
                        // Get the Z height of the neighboring vertex
                        double neighborHeight = mesh.Vertices[neighborIndex].Z;

                        // Calculate the slope to determine downhill direction
                        double dx = Math.Abs(neighborCol - col);  // Horizontal distance
                        double dy = Math.Abs(neighborRow - row);  // Vertical distance

                        // Calculate Pythagorean distance and slope
                        double dH = neighborHeight - vertexHeight;
                        // Diagonal steps are measured in grid units (length √2), not world units,
                        // so the slope assumes square cells.
                        double dL = Math.Sqrt(dx * dx + dy * dy);
                        double slope = dH / dL;

                        // A strict less-than keeps the first neighbour in offset order when two
                        // slopes tie.
                        if (slope < steepestSlope)
                        {
                            steepestSlope = slope;
                            steepestNeighbourIndex = neighborIndex;
                        }
                    }
                }
            }

            return steepestNeighbourIndex;
        }

        /// <summary>
        /// Emits one edge per vertex toward its steepest downhill neighbour, keeping only vertices
        /// whose accumulation reaches minAccumulation.
        /// </summary>
        public static List<Line> GenerateDrainageNetwork(Mesh mesh, int cols, int rows, double minAccumulation, int[] vertexAccumulation)
        {
            List<Line> drainageNetwork = new List<Line>();

            // Iterate through each vertex to determine drainage direction
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                // Determine the downstream vertex for drainage
                int downstreamVertex = GetDownstreamVertex(mesh, i, cols, rows);

                // Create the drainage edge if a valid downstream vertex exists
                if (downstreamVertex != -1)
                {
                    // Create a line representing the drainage edge
                    Line drainageEdge = new Line(mesh.Vertices[i], mesh.Vertices[downstreamVertex]);
                    if (vertexAccumulation[i] >= minAccumulation)
                    {
                        drainageNetwork.Add(drainageEdge);
                    }
                }
            }


            // Remove Duplicates
            return drainageNetwork.Distinct().ToList();
        }

        /// <summary>
        /// Follows steepest descent from startVertex until a vertex has no lower neighbour. It
        /// returns the path including the start, plus that final vertex as the outlet. The path
        /// cannot loop, because every step strictly lowers Z.
        /// </summary>
        public static (List<int>, int) FlowFromPoint(Mesh mesh, int startVertex, int cols, int rows)
        {
            // Collect downstream vertices
            List<int> connectedVertices = new List<int> { startVertex };

            // Flow from point to pour point
            int nextVertex = GetDownstreamVertex(mesh, startVertex, cols, rows);
            int outletIndex = -1;
            while (nextVertex != -1)
            {
                connectedVertices.Add(nextVertex);
                nextVertex = GetDownstreamVertex(mesh, nextVertex, cols, rows);

                if (nextVertex == -1)
                {
                    outletIndex = connectedVertices.Last();
                    break;
                }
            }

            // Start Vertex is Outlet Vertex
            if (connectedVertices.Count == 1)
            {
                // A start vertex with no downhill neighbour is its own outlet.
                outletIndex = startVertex;
            }

            return (connectedVertices, outletIndex);
        }

        /// <summary>
        /// Walks downhill from every vertex, highest first. Each path adds a running count of newly
        /// visited vertices to every vertex it passes. Paths that merge into an already visited
        /// stretch keep adding the count from their unvisited head. For example, a 3-vertex path to
        /// a fresh outlet gives accumulations 1, 2 and 3.
        /// </summary>
        public static (int[], int[]) CalculateFlowAccumulation(Mesh mesh, int cols, int rows)
        {
            // Count total vertices in grid
            int totalVertices = mesh.Vertices.Count;

            // Initialize output vertex attributes
            int[] outputAccumulationData = new int[totalVertices];
            int[] outletIndices = new int[totalVertices];

            for (int i = 0; i < outletIndices.Length; i++)
            {
                outletIndices[i] = -1;
                outputAccumulationData[i] = 0;
            }

            // Sort Vertices by Z Coordinate
            var zCoordinateOrder = Enumerable.Range(0, totalVertices).ToList()
                    .OrderByDescending(v => mesh.Vertices[v].Z).ToList();

            // Track visited vertices
            HashSet<int> visitedVertices = new HashSet<int>();

            foreach (int vertex in zCoordinateOrder)
            {
                // Vertices already covered by a path from higher ground start no new path, which
                // keeps the number of walks near linear.
                if (!visitedVertices.Contains(vertex))
                {
                    // Find connected vertices
                    (List<int> connectedVertices, int outletIndex) = FlowFromPoint(mesh, vertex, cols, rows);
                    int accumulatedValue = 0;

                    foreach (var connectedVertex in connectedVertices)
                    {
                        if (!visitedVertices.Contains(connectedVertex))
                        {
                            accumulatedValue += 1;
                        }
                        outputAccumulationData[connectedVertex] += accumulatedValue;
                        outletIndices[connectedVertex] = outletIndex;
                    }

                    visitedVertices.UnionWith(connectedVertices);
                }
            }

            return (outputAccumulationData, outletIndices);
        }

        /// <summary>
        /// Assigns each vertex to a subcatchment outlet. Outlets are taken in ascending
        /// accumulation, so small subcatchments claim their upstream area before larger downstream
        /// ones. A vertex qualifies only while its remaining, still unclaimed accumulation reaches
        /// minCatchment. Vertices never claimed stay -1.
        /// </summary>
        public static int[] CalculateCatchment(Mesh mesh, int cols, int rows, int[] vertexAccumulation, double minCatchment)
        {
            // Total number of vertices
            int totalVertices = mesh.Vertices.Count;

            // Initialize outlet indices and copy accumulation data
            int[] outletIndices = Enumerable.Repeat(-1, totalVertices).ToArray();
            // This is a working copy, so the deductions below do not change the caller's
            // accumulation array.
            int[] unassignedVertexAccumulation = (int[])vertexAccumulation.Clone();

            // Process vertices in ascending order of accumulation
            foreach (int vertexIndex in Enumerable.Range(0, totalVertices).OrderBy(v => vertexAccumulation[v]).ToList())
            {
                // Skip if vertex already has outlet or minimum accumulation not met
                if (outletIndices[vertexIndex] != -1 || unassignedVertexAccumulation[vertexIndex] < minCatchment)
                {
                    continue;
                }

                // Assign outlet index to unassigned upstream vertices
                foreach (int upstreamVertex in GetUpstreamPoints(mesh, vertexIndex, cols, rows))
                {
                    if (outletIndices[upstreamVertex] == -1)
                    {
                        outletIndices[upstreamVertex] = vertexIndex;
                    }
                }

                // Deduct subcatchment value from vertices downstream of the subcatchment outlet
                var connectedCatchmentVertices = FlowFromPoint(mesh, vertexIndex, cols, rows).Item1;
                // The claimed amount is subtracted from this vertex and every vertex downstream,
                // so the same area is not counted again for a later outlet.
                int catchmentDeduction = unassignedVertexAccumulation[vertexIndex];
                foreach (int connectedVertex in connectedCatchmentVertices)
                {
                    unassignedVertexAccumulation[connectedVertex] -= catchmentDeduction;
                }
            }

            return outletIndices;
        }

        /// <summary>
        /// Breadth-first search for every vertex whose descent path reaches pourPoint. The pour
        /// point itself is included. Contains on a list makes each check linear in the number found
        /// so far.
        /// </summary>
        public static List<int> GetUpstreamPoints(Mesh mesh, int pourPoint, int cols, int rows)
        {
            // Queue to store vertices to process
            Queue<int> queueToProcess = new Queue<int>();
            queueToProcess.Enqueue(pourPoint);

            // Store upstream vertices in list
            List<int> upstreamVertices = new List<int> { pourPoint };

            while (queueToProcess.Count > 0)
            {
                // Dequeue vertex
                int currentVertex = queueToProcess.Dequeue();

                // Find upstream vertices
                for (int i = 0; i < 8; i++)
                {
                    // Find neighbour index
                    int neighbourIndex = GetNeighborIndex(mesh, currentVertex, cols, i);

                    // Surrounding point is is matrix
                    if (neighbourIndex != -1 && GetDownstreamVertex(mesh, neighbourIndex, cols, rows) == currentVertex)
                    {
                        // Gab new upstream vertex
                        if (!upstreamVertices.Contains(neighbourIndex))
                        {
                            upstreamVertices.Add(neighbourIndex);
                            queueToProcess.Enqueue(neighbourIndex);
                        }
                    }
                }
            }

            return upstreamVertices;
        }

        // Get Neighbour allowing for mesh with holes
        private static int GetNeighborIndex(Mesh mesh, int currentPoint, int cols, int direction)
        {
            // Define the offsets for the 8 neighboring vertices (8-connectivity)
            int[] rowOffsets = { -1, -1, -1, 0, 0, 1, 1, 1 };
            int[] colOffsets = { -1, 0, 1, -1, 1, -1, 0, 1 };

            // Rows are recomputed from the vertex count, so this agrees with GetDownstreamVertex
            // only when the vertex count equals cols * rows.
            int rows = mesh.Vertices.Count / cols;
            if (rows <= 0)
                return -1;

            int row = currentPoint % rows;
            int col = currentPoint / rows;

            int neighborRow = row + rowOffsets[direction];
            int neighborCol = col + colOffsets[direction];

            if (neighborRow < 0 || neighborCol < 0 || neighborRow >= rows || neighborCol >= cols)
                return -1;

            return neighborCol * rows + neighborRow;
        }

        /// <summary>
        /// Provides an Icon for every component that will be visible in the User Interface.
        /// Icons need to be 24x24 pixels.
        /// </summary>
        protected override Bitmap Icon
        {
            get
            {
                return new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("CastorPlugin.Resources.DrainNet.png"));
            }
        }

        public override Guid ComponentGuid
        {
            get { return new Guid("89c58bd4-040c-41ca-b431-586aaea6c67c"); }
        }

        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.obscure; }
        }
    }
}
