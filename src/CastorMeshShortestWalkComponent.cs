/*
 * Finds a walkable route across a mesh whose vertices are laid out as a row-major grid, and
 * returns the vertex indices from start to end. SolveInstance reads the mesh, slope limit, grid
 * spacing and the two indices. It derives a column count from the mesh's Y extent and the spacing,
 * then hands everything to FindShortestPath. That method runs an A* search over the eight grid
 * neighbours of each vertex, skipping any step steeper than the limit, and ReconstructPath walks
 * the recorded predecessors back from the goal. An empty list means no route within the slope
 * limit reached the end index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace CastorPlugin
{
    public class CastorMeshShortestWalkComponent : GH_Component
    {
        public CastorMeshShortestWalkComponent()
        : base("Shortest Walk", "ShortWalk",
            "On a grid mesh, find the shortest path between two vertex indices given a max slope threshold.",
            "Castor", "Analyze")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "Mesh", "Mesh for analysis.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Threshold", "Threshold", "Threshold percent slope.", GH_ParamAccess.item, 8.0);
            pManager.AddNumberParameter("Resolution", "Resolution", "Resolution.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Start Index", "Start", "Start index.", GH_ParamAccess.item);
            pManager.AddNumberParameter("End Index", "End", "End index.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Path Indices", "Path", "Indices of shortest path", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = new Mesh();
            double threshold = 0.0;
            double resolution = 0.0;
            double start = 0.0;
            double end = 0.0;

            if (!DA.GetData(0, ref mesh)) return;
            if (!DA.GetData(1, ref threshold)) return;
            if (!DA.GetData(2, ref resolution)) return;
            if (!DA.GetData(3, ref start)) return;
            if (!DA.GetData(4, ref end)) return;

            BoundingBox bounds = mesh.GetBoundingBox(true);
            // Columns per row, counting both edges: a Y span of 100 at resolution 10 gives
            // ceil(10) + 1 = 11. FindShortestPath uses this value to turn an index into a row and
            // column.
            int cols = (int)Math.Ceiling((bounds.Max.Y - bounds.Min.Y) / resolution) + 1;

            // HeuristicCost divides by this limit, so a zero or negative value stops the solve
            // here and leaves the output unset.
            if (threshold <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Threshold must be greater than or equal to zero");
                return;
            }

            // Start and end arrive as numbers and are truncated to ints, so 4.9 becomes vertex 4.
            List<int> path = FindShortestPath(mesh, (int)start, (int)end, cols, threshold);
            DA.SetDataList(0, path);
        }

        public static List<int> FindShortestPath(Mesh mesh, int startIndex, int endIndex, int cols, double maxSlope)
        {
            // Entries are ordered by fScore, then by index, so two vertices with equal scores stay
            // separate entries instead of collapsing as duplicates in the set.
            var openSet = new SortedSet<(double fScore, int idx)>(Comparer<(double, int)>.Create(
                (a, b) => a.Item1.CompareTo(b.Item1) == 0 ? a.Item2.CompareTo(b.Item2) : a.Item1.CompareTo(b.Item1)));

            var cameFrom = new Dictionary<int, int>();
            var gScore = new Dictionary<int, double>();
            var fScore = new Dictionary<int, double>();

            // Every vertex starts unreached, and any real route beats double.MaxValue in the
            // comparison below.
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                gScore[i] = double.MaxValue;
                fScore[i] = double.MaxValue;
            }

            gScore[startIndex] = 0;
            fScore[startIndex] = HeuristicCost(mesh.Vertices[startIndex], mesh.Vertices[endIndex], maxSlope);
            openSet.Add((fScore[startIndex], startIndex));

            // Row and column deltas for the eight neighbours, read in pairs: index i gives
            // (rowOffsets[i], colOffsets[i]).
            var rowOffsets = new int[] { -1, -1, -1, 0, 0, 1, 1, 1 };
            var colOffsets = new int[] { -1, 0, 1, -1, 1, -1, 0, 1 };

            while (openSet.Count > 0)
            {
                // Min is the entry with the lowest fScore; removing it means each entry is
                // expanded once.
                var current = openSet.Min;
                openSet.Remove(current);

                int currentIndex = current.idx;
                // The goal is accepted only when it is taken off the set, not when it is first
                // reached, so a cheaper route found in the meantime can still replace it.
                if (currentIndex == endIndex)
                    return ReconstructPath(cameFrom, currentIndex);

                // Row-major layout: with cols 11, index 25 is row 2, column 3.
                int currentRow = currentIndex / cols;
                int currentCol = currentIndex % cols;

                for (int i = 0; i < 8; i++)
                {
                    int neighborRow = currentRow + rowOffsets[i];
                    int neighborCol = currentCol + colOffsets[i];

                    // Neighbours off the grid edge are skipped. The row count is the vertex count
                    // divided by cols, so a 121-vertex grid with 11 columns has rows 0 to 10.
                    if (neighborRow < 0 || neighborCol < 0 || neighborRow >= mesh.Vertices.Count / cols || neighborCol >= cols)
                        continue;

                    int neighborIndex = neighborRow * cols + neighborCol;

                    // A step's run is the plan distance between its two vertices, in the mesh's
                    // units: on a 10-unit grid a straight step costs 10 and a diagonal about 14.14.
                    double deltaX = mesh.Vertices[neighborIndex].X - mesh.Vertices[currentIndex].X;
                    double deltaY = mesh.Vertices[neighborIndex].Y - mesh.Vertices[currentIndex].Y;

                    double rise = Math.Abs(mesh.Vertices[neighborIndex].Z - mesh.Vertices[currentIndex].Z);
                    double dist = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);

                    // The grade in percent, 100 x rise / run, is compared with maxSlope. A rise of
                    // 1 on a 10-unit straight step gives 10.
                    if ((100 * rise / dist) > maxSlope)
                        continue;

                    // Cost is plan distance only: rise decides which steps are allowed but adds
                    // nothing to the cost.
                    double tentativeGScore = gScore[currentIndex] + dist;

                    // Only a strictly shorter route updates the neighbour, so on a tie the first
                    // predecessor found is kept.
                    if (tentativeGScore < gScore[neighborIndex])
                    {
                        cameFrom[neighborIndex] = currentIndex;
                        gScore[neighborIndex] = tentativeGScore;
                        fScore[neighborIndex] = tentativeGScore + HeuristicCost(mesh.Vertices[neighborIndex], mesh.Vertices[endIndex], maxSlope);

                        // The tuple carries the new fScore. An older entry for the same vertex
                        // with a higher score may stay in the set; popping it later re-expands the
                        // vertex using its current gScore.
                        var neighborNode = (fScore[neighborIndex], neighborIndex);
                        if (!openSet.Contains(neighborNode))
                            openSet.Add(neighborNode);
                    }
                }
            }

            // Reached when the open set runs dry before the end index is taken off it.
            return new List<int>();
        }

        /// <summary>
        /// Plan distance, raised to the run that the rise needs at a grade of maxSlope percent
        /// where that is longer, so it never overstates the walk left. Zero when a and b coincide.
        /// </summary>
        private static double HeuristicCost(Point3d a, Point3d b, double maxSlope)
        {
            double dist = new Point3d(a.X, a.Y, 0).DistanceTo(new Point3d(b.X, b.Y, 0));
            double rise = Math.Abs(b.Z - a.Z);
            // Run needed to climb the rise at the limit grade: a rise of 2 at 8 percent needs 100
            // x 2 / 8 = 25 units, which beats a plan distance of 20.
            double slopePenalty = 100 * rise / maxSlope;
            return Math.Max(dist, slopePenalty);
        }


        /// <summary>
        /// Follows cameFrom back from the goal to the start, which has no entry, then reverses the
        /// list so it runs from start to end. When start equals end the result is just that one
        /// index.
        /// </summary>
        private static List<int> ReconstructPath(Dictionary<int, int> cameFrom, int currentIndex)
        {
            var path = new List<int> { currentIndex };
            while (cameFrom.ContainsKey(currentIndex))
            {
                currentIndex = cameFrom[currentIndex];
                path.Add(currentIndex);
            }
            path.Reverse();
            return path;
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon
            => new System.Drawing.Bitmap(
                System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("CastorPlugin.Resources.ShortWalk.png")!);


        public override Guid ComponentGuid => new Guid("e7975e61-5378-44fe-b360-88e28e9b590d");
    }
}
