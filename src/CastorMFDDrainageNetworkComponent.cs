using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System.Diagnostics.Contracts;
using System.Diagnostics;

namespace CastorPlugin
{
    /// <summary>
    /// Computational tool for assessing the drainage network of a provided input mesh and its vertices.
    /// </summary>
    public class CastorMFDDrainageNetworkComponent : GH_Component
    {
        //Constructor method
        public CastorMFDDrainageNetworkComponent() : base("Grid Mesh MFD Drainage Network", "DrainNetMFD", "Assesses drainage network for a grid mesh based on 8-connected vertices. Allows flow direction toward N steepest downstream adjacent vertices and assigns accumulation value proportionally.", "Castor", "Analyze") { }


        /// <summary>
        /// Registers the inputs of the computational tool.
        /// </summary>
        /// <param name="pManager">The input parameter manager for the component.</param>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "Mesh", "Mesh for analysis.", GH_ParamAccess.item); //Mesh
            pManager.AddNumberParameter("Slope Power", "Power", "Power for weighing slope contribution for MFD. Larger values more closely resemble single direction (D8) flow.", GH_ParamAccess.item, 5.0); //Slope Power
            pManager.AddNumberParameter("Number of Flow Directions", "Directions", "Number of valid flow directions to allow.", GH_ParamAccess.item, 2.0); //Flow Directions
        }

        /// <summary>
        /// Registers the outputs of the computational tool.
        /// </summary>
        /// <param name="pManager">The output parameter manager for the component.</param>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Accumulation Value", "Accumulation", "Number of vertices draining to each vertex.", GH_ParamAccess.list);
        }

        /// <summary>
        /// The main method for computation.
        /// </summary>
        /// <param name="DA">The data access parameter for getting inputs and reporting outputs.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = new Mesh();
            double slopePower = 0.0;
            double flowDir = 0.0;

            //Get inputs
            if (!DA.GetData(0, ref mesh)) { return; }
            if (!DA.GetData(1, ref slopePower)) { return; }
            if (!DA.GetData(2, ref flowDir)) { return; }

            // Fewer than one direction would make Take return nothing and send no flow anywhere,
            // so the count is clamped to at least one. Fractional counts are truncated by the int
            // cast, so 2.7 becomes 2.
            if (flowDir < 1)
            {
                flowDir = 1;
            }

            //Obtain columns count from grid mesh's perimeter
            int columns = CalculateColumnsFromPerimeter(mesh, 0.1);

            //Get accumulation
            double[] accumulation = CalculateFlowAccumulation(mesh, columns, slopePower, (int)flowDir);

            //Set output
            DA.SetDataList(0, accumulation);
        }

        //Calculate number of columns from a grid mesh's perimeter using its vertices
        private int CalculateColumnsFromPerimeter(Mesh mesh, double tolerance)
        {
            // Get the naked edges of the mesh (perimeter)
            Polyline[] perimeterEdges = mesh.GetNakedEdges();

            // Column counting relies on the perimeter; a closed mesh has no naked edges and cannot
            // be read as a grid.
            if (perimeterEdges == null || perimeterEdges.Length == 0)
            {
                throw new ArgumentException("The mesh has no naked (perimeter) edges.");
            }

            // Store unique X values of the perimeter vertices
            HashSet<double> uniqueXValues = new HashSet<double>();

            // Iterate over each perimeter edge
            foreach (var polyline in perimeterEdges)
            {
                // Corner vertices appear in more than one perimeter polyline, but the set keeps
                // each rounded X once. This assumes grid columns are aligned with the X axis.
                foreach (var vertex in polyline)
                {
                    // Round the X coordinate to avoid floating point precision issues
                    double roundedX = Math.Round(vertex.X / tolerance) * tolerance;

                    // Add the X value to the set of unique X values in the perimeter
                    uniqueXValues.Add(roundedX);
                }
            }

            // The number of unique X values corresponds to the number of columns
            return uniqueXValues.Count;
        }

        //Return the valid downstream vertex indices from the passed mesh, vertex index, and grid mesh columns count using slope and weight proportion to determine valid indices and proportions
        public static List<(int, double)> GetDownstreamVertices(Mesh mesh, int vertexIndex, int cols, int flowDir)
        {
            // The grid is stored column by column with rows vertices per column (Y fastest), as the
            // plug-in's grid meshes are, so index = col * rows + row.
            double vertexZ = mesh.Vertices[vertexIndex].Z;

            // Calculate rows from number of vertices
            int rows = mesh.Vertices.Count / cols;

            // Calculate the row and column position of the vertex in the grid
            int row = vertexIndex % rows;
            // With rows = 5, index 12 is row 2, column 2.
            int col = vertexIndex / rows;

            // These are the eight neighbours, diagonals included.
            var neighborOffsets = new (int dRow, int dCol)[] { (-1, -1), (-1, 0), (-1, 1), (0, -1), (0, 1), (1, -1), (1, 0), (1, 1) };

            // Collect downstream vertices with valid slope values
            var downstreamVertices = new List<(int vertexIndex, double slope)>();

            foreach (var (dRow, dCol) in neighborOffsets)
            {
                int neighborRow = row + dRow;
                int neighborCol = col + dCol;

                // Ensure the neighbor is within grid bounds
                if (neighborRow >= 0 && neighborCol >= 0 && neighborRow < rows && neighborCol < cols)
                {
                    // The bounds check above keeps this index inside the vertex list, so edge
                    // vertices simply have fewer neighbours.
                    int neighborIndex = neighborCol * rows + neighborRow;
                    double deltaElevation = vertexZ - mesh.Vertices[neighborIndex].Z;
                    // Diagonal steps are sqrt(2) grid units and straight steps are 1. Spacing is
                    // taken as equal in both directions, so slope is a height drop per grid step,
                    // not per model unit.
                    double distance = Math.Sqrt(dRow * dRow + dCol * dCol);

                    // For example, a drop of 2.0 to a diagonal neighbour gives a slope of 2.0 /
                    // 1.414, about 1.41.
                    double slope = deltaElevation / distance;

                    // Only consider downstream vertices (slope > 0)
                    if (slope > 0)
                    {
                        // Flat or uphill neighbours are dropped, so a vertex whose neighbours are
                        // all at least as high becomes a sink and passes nothing on.
                        downstreamVertices.Add((neighborIndex, slope));
                    }
                }
            }

            // Return the N steepest downstream vertices
            return downstreamVertices
                .OrderByDescending(n => n.slope) // Sort by slope (steepest first)
                .Take(flowDir) // Select only N vertices
                .ToList();
        }

        //Method for calculating flow accumulation per vertex using an input mesh, grid mesh columns count, and slope power to weight its influence
        private double[] CalculateFlowAccumulation(Mesh mesh, int cols, double slopePower, int flowDir)
        {
            // Every vertex starts with 1, so each output value counts the vertex itself plus the
            // weighted share of everything upstream.
            var vertexCount = mesh.Vertices.Count;

            // Initialize an array to store flow accumulation values at each vertex
            var flowAccumulation = new double[vertexCount];

            // Initialize all cells with a flow accumulation value of 1 (flow contribution from each vertex)
            for (var i = 0; i < vertexCount; i++)
            {
                flowAccumulation[i] = 1.0;  // Base value for flow length accumulation
            }

            // Step 1: Sort vertices by elevation (high to low) to respect terrain slope
            var sortedVertices = Enumerable.Range(0, vertexCount)
                                            .OrderByDescending(v => mesh.Vertices[v].Z)
                                            .ToList();

            // Step 2: Process each vertex in sorted order and use GetDownstreamVertices to propagate flow to downstream vertices
            foreach (var currentVertex in sortedVertices)
            {
                // Processing runs highest to lowest. Because flow only goes to strictly lower
                // neighbours, every upstream contribution has already arrived before a vertex
                // passes its total on.
                var downstreamVertices = GetDownstreamVertices(mesh, currentVertex, cols, flowDir);

                // Sinks, local minima and flat cells keep what they have received.
                if (downstreamVertices.Count == 0)
                {
                    continue;
                }

                // Calculate the total weight for downstream neighbors
                double totalWeight = downstreamVertices.Sum(n => Math.Pow(n.Item2, slopePower));

                // Propagate flow proportionally to downstream cells based on slope
                foreach (var (neighborIndex, weight) in downstreamVertices)
                {
                    // Propagate flow based on weight, proportional to the total weight of downstream vertices
                    flowAccumulation[neighborIndex] += flowAccumulation[currentVertex] * (Math.Pow(weight, slopePower) / totalWeight);
                }
            }

            // Shares sum to one per vertex, so total flow is conserved. For example, with slopes 2
            // and 1 and power 1, two thirds go to the first neighbour and one third to the second.
            return flowAccumulation;
        }
        /// <summary>
        /// Returns the exposure settings of the computational tool.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Returns the icon of the computational tool.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => new System.Drawing.Bitmap(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CastorPlugin.Resources.DrainNetMFD.png"));
        /// <summary>
        /// Returns the custom GUID of the computational tool.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("57d9ceb8-b96c-4772-86ad-a41b238637f9");
    }
}
