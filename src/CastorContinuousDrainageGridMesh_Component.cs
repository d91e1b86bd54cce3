/*
 * Treats a mesh as a regular grid of vertices stored column by column, and derives from it a D8
 * drainage network, flow accumulation, Strahler stream orders and optional catchment outlines.
 * SolveInstance recovers the grid size from the perimeter, points each vertex at its steepest
 * strictly lower 8-neighbour, and sorts the resulting pits into edge outlets and interior troughs.
 * When trough connection is on, ComputeLCPFlowDirections searches outward from the outlets in
 * order of elevation, reverses descent paths so interior basins drain toward them, and then breaks
 * any flow cycles. Vertices under the optional basin curves become sinks, and accumulation and
 * final outlets are computed on the resulting flow map. These feed both ComputeStrahlerNetwork and
 * the three-step catchment builder, and the curves are kept in fields so DrawViewportWires can
 * preview them after the solve.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Collections;


namespace CastorPlugin
{
    /// <summary>
    /// Holds the last completed solve's stream curves, their orders and catchment outlines in
    /// fields that persist between solves, so the viewport preview draws whatever the most recent
    /// successful SolveInstance produced.
    /// </summary>
    public class CastorContinuousDrainageGridMesh_Component : GH_Component
    {
        /// <summary>
        /// Parallel to drainageOrder: curve i is drawn with a pixel thickness equal to
        /// drainageOrder[i], so both lists must always be filled together and in the same order.
        /// </summary>
        private List<Curve> drainageNetwork = new List<Curve>();
        private List<int> drainageOrder = new List<int>();
        private List<Curve> catchmentCurves = new List<Curve>();
        /// <summary>
        /// Preview colours used while the component is not selected; catchment outlines are drawn
        /// catchmentWidth pixels wide after an int cast.
        /// </summary>
        private Color drainageColor = Color.CornflowerBlue;
        private Color catchmentColor = Color.Red;
        private double catchmentWidth = 1;
        /// <summary>
        /// Bound to the Display input; if that input yields no value, the previous setting is kept
        /// because the GetData result is not checked.
        /// </summary>
        private bool renderSetting = true;

        public CastorContinuousDrainageGridMesh_Component()
          : base("Continuous Drainage Network", "DrainNetContinuous",
              "Assesses drainage network and catchments for a grid mesh using D8 flow. Implements continuous drainage networks that breach depressions using a least cost path algorithm that minimizes elevation gain introduced, with options to constrain connections by spill height and basin size.",
              "Castor", "Analyze")
        {
        }

        /// <summary>
        /// SolveInstance reads these inputs by index 0 to 7, so inserting or reordering a parameter
        /// requires updating every GetData index. A value of zero for either maximum input means no
        /// limit.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "Mesh", "Grid Mesh for analysis.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Generate Catchments", "Generate Catchments", "Toggle to generate catchments for each stream draining to a common outlet/trough.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Connect Troughs", "Connect", "Connect endorheic troughs downstream along least cost spill path.", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Minimum Accumulation", "Accumulation", "Minimum flow accumulation value to draw streams.", GH_ParamAccess.item, 10);
            pManager.AddNumberParameter("Maximum Basin Size", "Max Basin Size", "Endorheic basins with more than this number of cells will not be connected.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Maximum Spill Height", "Max Spill Height", "Endorheic basins with a least cost path that ascends more than this height will not be connected.", GH_ParamAccess.item, 0);
            pManager.AddCurveParameter("Basins", "Basins", "Existing basins / water bodies to exclude from drainage network calculation.", GH_ParamAccess.list);
            // Index 6 is the Basins list; marking it optional lets the component solve without any
            // basin curves.
            pManager[6].Optional = true;
            pManager.AddBooleanParameter("Display", "Display", "Toggles display preview showing drainage network and catchment boundaries (if generated).", GH_ParamAccess.item, true);
        }

        /// <summary>
        /// Outputs 0 to 4 are filled by the SetDataList calls at the end of SolveInstance in this
        /// same order.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Strahler Segments", "Stream Segments", "Segments in the Strahler-ordered drainage network.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Strahler Order", "Stream Order", "Strahler Order of each drainage network segment.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Catchments", "Catchments", "Catchments based on continuous drainage streams and outlets/troughs.", GH_ParamAccess.list);
            // Each value is the final outlet vertex of the matching mesh vertex, or -100 for a
            // basin vertex that receives no flow.
            pManager.AddNumberParameter("Outlets", "Outlets", "Outlet vertex indices per vertex.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Accumulation Value", "Accumulation", "Number of vertices draining to each vertex.", GH_ParamAccess.list);
        }

        /// <summary>
        /// Runs the whole pipeline: grid size, D8 directions, pit classification, optional trough
        /// connection, basin masking, accumulation, catchments and the Strahler network. A missing
        /// required input 0–5 returns before the preview fields are cleared, so the previous
        /// preview stays visible.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = new Mesh();
            double minAccumulation = 0;
            double threshold = 0;
            double maxSpillHeight = 0;
            double maxBasinSize = 0;
            bool connectTroughs = true;
            bool generateCatchments = true;
            List<Curve> basins = new List<Curve>();

            if (!DA.GetData(0, ref mesh)) { return; }
            if (!DA.GetData(1, ref generateCatchments)) { return; }
            if (!DA.GetData(2, ref connectTroughs)) { return; }
            if (!DA.GetData(3, ref minAccumulation)) { return; }
            if (!DA.GetData(4, ref maxBasinSize)) { return; }
            if (!DA.GetData(5, ref maxSpillHeight)) { return; }
            DA.GetDataList(6, basins);
            DA.GetData(7, ref renderSetting);

            // Counts distinct perimeter X values rounded to 0.1, so grid columns must be more than
            // about 0.1 units apart or they merge into one and the check below fails.
            int cols = CalculateColumnsFromPerimeter(mesh, 0.1);
            // A true grid holds cols × rows vertices: 120 vertices with 12 distinct X values gives
            // 10 rows, while 121 vertices would throw here.
            if (mesh.Vertices.Count % cols != 0) { throw new ArgumentException("Error with mesh vertex count: Invalid grid mesh."); }
            int rows = mesh.Vertices.Count / cols;
            BoundingBox meshBox = mesh.GetBoundingBox(true);
            // Non-positive limits become 1e9 so the later size and height checks never reject a
            // basin; 1e9 still fits in an int for the maxBasinSize cast below.
            if (maxBasinSize <= 0) { maxBasinSize = 1e9; }
            if (maxSpillHeight <= 0) { maxSpillHeight = 1e9; }
            // Cell size comes from the X extent alone, so cells are treated as square: an X span
            // of 100 across 51 columns gives 2.0.
            double cellSize = (meshBox.Max.X - meshBox.Min.X) / (cols - 1);
            // Maps every vertex index to its steepest strictly lower 8-neighbour, or to -1 for a
            // pit that has no lower neighbour.
            var vertexDownstreamVertexLCP = CalculateDownstreamVertices(mesh, threshold, cols, rows);          

            var troughIndices = new List<int>();
            var outletIndices = new List<int>();
            // Only the first naked-edge polyline is used; for a hole-free grid mesh this is the
            // single outer boundary.
            var perimeterSegments = mesh.GetNakedEdges().First().ToList();
            foreach (var kvp in vertexDownstreamVertexLCP)
            {
                // Pits are split by distance to the nearest perimeter polyline vertex. With
                // cellSize 2, a pit within 1 unit of such a vertex is an outlet where water leaves
                // the grid, and a pit farther in is an interior trough.
                if (kvp.Value == -1)
                {
                    Point3d tempPt = mesh.Vertices[kvp.Key];
                    if(tempPt.DistanceTo(Point3dList.ClosestPointInList(perimeterSegments, tempPt))> cellSize/2)
                    {
                        troughIndices.Add(kvp.Key);
                    }
                    else
                    {
                        outletIndices.Add(kvp.Key);
                    }
                    
                }

            }
            // Connect troughs
            var vertexFlowVertexLCP = new Dictionary<int, int>();
            // Records, for every vertex, the pit its D8 path ends in, computed before any trough
            // connection.
            var vertexInitialOutlet = CalculateFlowOutlet(mesh, cols, rows, vertexDownstreamVertexLCP);
            // Determine outlets
            var depressionPoints = new List<int>();
            // Depression points are all vertices whose D8 path ends in an interior trough;
            // ComputeLCPFlowDirections removes them as their basin gets connected or rejected.
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                if (troughIndices.Contains(vertexInitialOutlet[i]))
                {
                    depressionPoints.Add(i);
                }
            }
            // Adds each trough itself if it is not yet listed, without creating duplicates.
            foreach (int trough in troughIndices)
            {
                if (!depressionPoints.Contains(trough))
                {
                    depressionPoints.Add(trough);
                }
            }
            // Drainage network
            vertexFlowVertexLCP = new Dictionary<int, int>();
            // Without trough connection, or with no interior troughs, the plain D8 map is copied
            // so that basin masking below does not alter vertexDownstreamVertexLCP.
            if (connectTroughs && troughIndices.Count > 0)
            {
                vertexFlowVertexLCP = ComputeLCPFlowDirections(mesh, vertexDownstreamVertexLCP, outletIndices, troughIndices, depressionPoints, vertexInitialOutlet, cols, (int)maxBasinSize, maxSpillHeight);
            }
            else
            {                
                vertexFlowVertexLCP = new Dictionary<int, int>(vertexDownstreamVertexLCP);
            }
            var outputVertexDownstreamVertexLCP = new List<int>();
            var outputVertexFlowVertexLCP = new List<int>();
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                outputVertexDownstreamVertexLCP.Add(vertexDownstreamVertexLCP[i]);
                outputVertexFlowVertexLCP.Add(vertexFlowVertexLCP[i]);
            }

            // Exclude existing basins from the drainage network.
            var forcedInternalVertices = new HashSet<int>();
            // Basin curves are flattened to Z = 0 through their control polygons and meshed; any
            // grid vertex whose vertical line passes through that mesh becomes a sink.
            if (basins.Count > 0 && basins!=null)
            {
                Mesh basinMesh = new Mesh();
                foreach (Curve crv in basins)
                {
                    if (crv != null && crv.IsClosed)
                    {
                        // The control polygon is used as the outline, so for a curved basin the
                        // outline follows its control points rather than the curve itself.
                        var controlPoints = crv.ControlPolygon().ToList();
                        List<Point3d> flatControlPoints = new List<Point3d>();
                        for (int i = 0; i < controlPoints.Count; i++)
                        {
                            flatControlPoints.Add(new Point3d(controlPoints[i].X, controlPoints[i].Y, 0));
                        }
                        Mesh tempMesh = Mesh.CreateFromClosedPolyline(new Polyline(flatControlPoints));
                        basinMesh.Append(tempMesh);
                    }
                }
                double zMeshBottom = meshBox.Min.Z;
                double rayOffset = 2.0;
                // The ray starts below the lowest point of both the terrain and the flattened
                // basin mesh at Z = 0. For example, Min.Z = -5 gives rayZ = -17, Min.Z = 5 gives
                // -7, and Min.Z = 0 gives -2.
                double rayZ = zMeshBottom -  rayOffset * System.Math.Abs(meshBox.Min.Z) - rayOffset;
                for (int i = 0; i < mesh.Vertices.Count; i++)
                {
                    Point3d originPt = new Point3d(mesh.Vertices[i].X, mesh.Vertices[i].Y, rayZ);
                    // The ray points straight up from below everything, so a hit depends only on
                    // the vertex's XY position.
                    Ray3d ray = new Ray3d(originPt, new Vector3d(0, 0, 1));
                    // MeshRay returns a negative parameter on a miss, so a positive value marks a
                    // vertex inside a basin outline; cutting its flow to -1 makes it a sink.
                    if (Intersection.MeshRay(basinMesh,ray)>0)
                    {
                        forcedInternalVertices.Add(i);
                        vertexFlowVertexLCP[i] = -1;
                    }
                }
            }

            // Collects every vertex that some other vertex flows into; this separates basin sinks
            // that collect water from isolated ones.
            var downstreamSet = new HashSet<int>();
            foreach (var kvp2 in vertexFlowVertexLCP)
            {
                downstreamSet.Add(kvp2.Value);
            }
            // Accumulation and final outlets are computed on the modified flow map, so they
            // reflect trough connections and basin sinks.
            var (accumulations, vertexFinalOutlet) = CalculateFlowAccumulation(mesh, cols, rows, vertexFlowVertexLCP);
            // A basin vertex that nothing flows into gets outlet -100; this excludes it from
            // catchment cells and from the boundary step.
            foreach (int vertexIndex in forcedInternalVertices)
            {
                if (!downstreamSet.Contains(vertexIndex))
                {
                    vertexFinalOutlet[vertexIndex] = -100;
                }
            }
            List<int> outputVertexFinalOutlet = new List<int>();
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                int finalOutlet = vertexFinalOutlet[i];
                // -1 means no outlet was recorded for the vertex; it is reported as its own outlet
                // instead. -100 markers pass through unchanged.
                if (finalOutlet == -1)
                {
                    finalOutlet = i;
                }
                outputVertexFinalOutlet.Add(finalOutlet);
            }
            var catchments = new List<Curve>();
            if (generateCatchments)
            {
                // Receives vertexFinalOutlet before the -1 substitution above, so the -100 markers
                // still exclude basin vertices.
                catchments = ComputeCatchmentBoundaries(mesh, vertexFinalOutlet, vertexFlowVertexLCP, cols, cellSize);
            }
            var (streamSegments, streamOrders) = ComputeStrahlerNetwork(mesh, vertexFlowVertexLCP, accumulations, minAccumulation);
            // The preview lists are replaced only after all computation has finished, so an
            // exception thrown earlier leaves the previous preview intact.
            drainageNetwork.Clear();
            drainageOrder.Clear();
            catchmentCurves.Clear();
            for (int i = 0; i < streamSegments.Count; i++)
            {
                drainageNetwork.Add(streamSegments[i]);
                drainageOrder.Add(streamOrders[i]);
            }
            foreach (var crv in catchments)
            {
                catchmentCurves.Add(crv);
            }
            DA.SetDataList(0, streamSegments);
            DA.SetDataList(1, streamOrders);
            DA.SetDataList(2, catchments);
            DA.SetDataList(3, outputVertexFinalOutlet);
            DA.SetDataList(4, accumulations);
        }
        /// <summary>
        /// Computes the Strahler stream network and orders.
        /// </summary>
        public static (List<Curve> streamSegments, List<int> streamOrders)
            ComputeStrahlerNetwork(
                Mesh mesh,
                Dictionary<int, int> vertexDownstreamVertexLCP,
                int[] vertexAccumulation,
                double minAccumulation)
        {
            int n = mesh.Vertices.Count;

            // 1. Vertices with accumulation > threshold
            var streamVertices = new HashSet<int>();
            // The threshold is strict: with minAccumulation 10, a vertex needs a count of at least
            // 11, itself included, to become a stream vertex.
            for (int i = 0; i < n; i++)
            {
                if (vertexAccumulation[i] > minAccumulation)
                    streamVertices.Add(i);
            }

            // 2. Build downstream->upstream dictionary (only within stream‐vertices)
            //    children[d] = list of u s.t. flow[u] = d AND both in streamVertices
            var children = new Dictionary<int, List<int>>();
            // Every stream vertex gets a child list, even an empty one, so the children[p] lookups
            // below never miss.
            foreach (int d in streamVertices)
                children[d] = new List<int>();

            foreach (int u in streamVertices)
            {
                // The map passed in is the final flow map, so child links follow connected troughs
                // and basin sinks rather than plain D8.
                if (!vertexDownstreamVertexLCP.TryGetValue(u, out int d))
                    continue;
                if (d < 0 || !streamVertices.Contains(d))
                    continue;  // pointing off‐mesh or into non‐stream

                children[d].Add(u);
            }

            // 3. Find all “segment‐start” vertices s.t.
            //      • #upstream_stream == 0, or
            //      • node does not drain into another stream vertex, or
            //      • #upstream_stream >= 2  (junction).
            var segmentStarts = new HashSet<int>();
            foreach (int p in streamVertices)
            {
                // A vertex with no stream children is a headwater, where a first-order segment
                // begins.
                int chCount = children[p].Count;
                if (chCount == 0)
                {
                    segmentStarts.Add(p);
                    continue;
                }

                // A stream vertex whose next vertex is -1, missing or not a stream vertex is where
                // the stream network ends.
                if (!vertexDownstreamVertexLCP.TryGetValue(p, out int dd) || dd < 0 || !streamVertices.Contains(dd))
                {
                    // node is drainage‐outlet
                    segmentStarts.Add(p);
                    continue;
                }

                // if multiple upstream streams feed this node, it's a junction
                if (chCount >= 2)
                {
                    segmentStarts.Add(p);
                    continue;
                }
            }

            // 4. Trace each segment‐start downstream until next start or outlet
            var segments = new List<List<int>>();
            foreach (var s in segmentStarts)
            {
                // Each segment begins at its start vertex and collects vertices downstream while
                // they stay stream vertices.
                var seg = new List<int> { s };
                int cur = s;

                while (true)
                {
                    if (!vertexDownstreamVertexLCP.TryGetValue(cur, out int nxt))
                        break;   // cur had no downstream entry
                    if (nxt < 0 || !streamVertices.Contains(nxt))
                        break;   // flowed off-mesh or into non‐stream

                    seg.Add(nxt);
                    cur = nxt;

                    // The next start vertex is kept as this segment's last vertex, so adjacent
                    // segments share their junction vertex and connect.
                    if (segmentStarts.Contains(nxt))
                        break;   // reached next segment start → stop
                }

                // A start whose downstream vertex is not a stream vertex yields a single-vertex
                // segment, which is dropped; outlet starts therefore own no segment.
                if (seg.Count >= 2)
                    segments.Add(seg);
            }

            int m = segments.Count;

            // 5. Build segIndex lookups
            //    upstreamOf[startVertex] = segment‐index (if that vertex is a start)
            //    downstreamOf[endVertex] = list of segment‐indices that end at that vertex
            var upstreamOf = new Dictionary<int, int>();
            var downstreamOf = new Dictionary<int, List<int>>();

            // Each vertex starts at most one segment, so upstreamOf is one-to-one, while several
            // segments can end at the same junction.
            for (int i = 0; i < m; i++)
            {
                int s0 = segments[i][0];
                int e0 = segments[i][segments[i].Count - 1];

                upstreamOf[s0] = i;
                if (!downstreamOf.ContainsKey(e0))
                    downstreamOf[e0] = new List<int>();

                downstreamOf[e0].Add(i);
            }

            // 6. Iteratively assign “Strahler” orders to each segment.
            //    Initially, any segment with no upstream → order = 1, and mark computed.
            var segOrder = new int[m];
            var computed = new bool[m];
            var countPending = new Dictionary<int, int>(); // startVertex → how many of its feeding segments remain unknown
            var countComputed = new Dictionary<int, int>();

            // Prepopulate countPending and countComputed for each segment‐start v
            foreach (var kvp in downstreamOf)
            {
                int startVtx = kvp.Key;
                // countPending is how many segments end at this vertex, which is the number of
                // feeders the segment starting there must wait for.
                countPending[startVtx] = kvp.Value.Count;
                countComputed[startVtx] = 0;
            }

            var queue = new Queue<int>();

            // Identify all “no-upstream of stream” segments → order 1
            for (int i = 0; i < m; i++)
            {
                int s0 = segments[i][0];
                // A segment is a leaf when no kept segment ends at its start vertex, as for a
                // headwater start.
                if (!(upstreamOf.ContainsKey(s0) && downstreamOf.ContainsKey(s0) && downstreamOf[s0].Count > 0))
                {
                    // no segment feeds into this segment → leaf
                    segOrder[i] = 1;
                    computed[i] = true;
                    queue.Enqueue(i);
                }
            }

            // BFS/queue‐driven Strahler computation
            while (queue.Count > 0)
            {
                int segIdx = queue.Dequeue();
                // Orders move downstream through the segment's last vertex, which is the start of
                // the next segment when one exists.
                int downVert = segments[segIdx][segments[segIdx].Count - 1];

                // Propagation needs a segment starting at this end vertex; at an outlet the end
                // vertex owns no kept segment, so the chain stops there.
                if (upstreamOf.TryGetValue(downVert, out int nextSeg) &&
                    downstreamOf.TryGetValue(downVert, out var feeders))
                {
                    // mark that one of the feeders is done
                    if (!countComputed.ContainsKey(downVert))
                        countComputed[downVert] = 0;
                    countComputed[downVert]++;

                    // The downstream segment is ordered only once the last of its feeders has been
                    // dequeued.
                    if (countComputed[downVert] >= countPending[downVert])
                    {
                        // all feeders are computed → compute this segment’s Strahler order
                        var feederOrders = feeders.Select(us => segOrder[us]).OrderByDescending(o => o).ToList();
                        int thisOrder;

                        if (feederOrders.Count == 1)
                        {
                            thisOrder = feederOrders[0];
                        }
                        else
                        {
                            if (feederOrders[0] == feederOrders[1])
                                thisOrder = feederOrders[0] + 1;
                            else
                                thisOrder = feederOrders[0];
                        }

                        segOrder[nextSeg] = thisOrder;
                        computed[nextSeg] = true;
                        queue.Enqueue(nextSeg);
                    }
                }
            }

            // 7. Any leftover segments that never got assigned → default to 1
            for (int i = 0; i < m; i++)
            {
                // Segments whose feeders never all finish would otherwise keep the array default
                // of 0; they are set to order 1 instead.
                if (!computed[i])
                    segOrder[i] = 1;
            }

            // 8. Build final lists: output polylines + their orders
            var streamSegments = new List<Curve>();
            var streamOrders = new List<int>();
            for (int i = 0; i < m; i++)
            {
                // Polylines use the 3D mesh vertex positions, so the streams follow the terrain
                // surface.
                var vertexPoints = segments[i]
                    .Select(v => (Point3d)mesh.Vertices[v])
                    .ToList();

                if (vertexPoints.Count >= 2)
                {
                    streamSegments.Add(new PolylineCurve(vertexPoints));
                    streamOrders.Add(segOrder[i]);
                }
            }

            return (streamSegments, streamOrders);
        }

        /// <summary>
        /// Builds one outline per outlet in three steps: classify cell centres and edge midpoints
        /// as ridge or internal points, merge them with the mesh vertices per outlet, then
        /// triangulate and trace each set. vertexOutlet uses -100 for excluded basin vertices, and
        /// those are skipped.
        /// </summary>
        public static List<Curve> ComputeCatchmentBoundaries(
            Mesh mesh,
            int[] vertexOutlet,
            Dictionary<int, int> vertexDownstreamVertexLCP,
            int cols,
            double cellSize)
        {
            int rows = mesh.Vertices.Count / cols;

            // ── 1) Build ridge‐points & internal points ─────────────────────────────
            var catchmentPointsDict = BuildRidgePoints(mesh, cols, rows, vertexOutlet, vertexDownstreamVertexLCP, out var internalPoints);

            // ── 2) Merge ridge + internal → full point set per outlet ──────────────
            var finalPoints = BuildCatchmentPoints(mesh, vertexOutlet, catchmentPointsDict, internalPoints);

            // ── 3) Triangulate & prune each catchment’s point set ───────────────────
            return BuildCatchmentBoundaries(finalPoints, cellSize);
        }

        //----------------------------------------------------------------
        // Step 1: Build ridge and internal points
        //----------------------------------------------------------------
        private static Dictionary<int, List<Point3d>> BuildRidgePoints(
            Mesh mesh,
            int cols,
            int rows,
            int[] vertexOutlets,
            Dictionary<int, int> vertexDownstreamVertexLCP,
            out Dictionary<int, List<Point3d>> internalPoints)
        {
            // Ridge points lie between catchments and go to every outlet they touch, so
            // neighbouring outlines share them; internal points belong to exactly one outlet.
            var catchmentPointsDict = new Dictionary<int, List<Point3d>>();

            internalPoints = new Dictionary<int, List<Point3d>>();
            // i walks columns and j walks rows, matching the column-major layout index = column ×
            // rows + row; each cell is the quad spanning columns i, i+1 and rows j, j+1.
            for (int i = 0; i < cols - 1; i++)
            {
                for (int j = 0; j < rows - 1; j++)
                {
                    // For example, with rows = 10 the cell i = 2, j = 3 has corners bl = 23, tl =
                    // 24, br = 33 and tr = 34.
                    int bl = i * rows + j;
                    int tl = i * rows + (j + 1);
                    int br = (i + 1) * rows + j;
                    int tr = (i + 1) * rows + (j + 1);

                    int outletBL = vertexOutlets[bl];
                    int outletTL = vertexOutlets[tl];
                    int outletBR = vertexOutlets[br];
                    int outletTR = vertexOutlets[tr];

                    // Corners marked -100 are ignored. A cell whose four corners are all -100 is
                    // skipped entirely, including its edge midpoints.
                    var quadOutlets = new[] { outletBL, outletTL, outletBR, outletTR }
                        .Where(o => o != -100).ToArray();
                    if (quadOutlets.Length == 0)
                        continue;

                    var unique = quadOutlets.Distinct().ToArray();
                    var center = new Point3d(
                        (mesh.Vertices[bl].X + mesh.Vertices[tl].X +
                         mesh.Vertices[br].X + mesh.Vertices[tr].X) / 4,
                        (mesh.Vertices[bl].Y + mesh.Vertices[tl].Y +
                         mesh.Vertices[br].Y + mesh.Vertices[tr].Y) / 4,
                        (mesh.Vertices[bl].Z + mesh.Vertices[tl].Z +
                         mesh.Vertices[br].Z + mesh.Vertices[tr].Z) / 4
                    );

                    // When every counted corner drains to one outlet, the cell centre lies inside
                    // that catchment.
                    if (unique.Length == 1)
                    {
                        AddInternal(internalPoints, center, unique[0]);
                    }
                    else
                    {
                        // three of the four corners share an outlet
                        if ((outletBL == outletTL && outletTL == outletBR) ||
                            (outletBL == outletTL && outletTL == outletTR) ||
                            (outletBL == outletBR && outletBR == outletTR) ||
                            (outletTL == outletBR && outletBR == outletTR))
                        {
                            // Reaching this point means at least two non -100 outlets are present,
                            // so a group of three equal corners is a real outlet; the largest
                            // group's key is that outlet, which takes the centre.
                            int chosen = quadOutlets.GroupBy(o => o)
                                                    .OrderByDescending(g => g.Count())
                                                    .First().Key;
                            AddInternal(internalPoints, center, chosen);
                        }
                        else
                        {
                            // With outlets split two and two, a flow link along either diagonal
                            // crosses the cell centre, so the centre goes to the catchment that
                            // link drains into. Otherwise the centre becomes a ridge point shared
                            // by every outlet present.
                            int interiorOutlet = -1;
                            if (vertexDownstreamVertexLCP.TryGetValue(bl, out int d1) && d1 == tr)
                                interiorOutlet = vertexOutlets[tr];
                            else if (vertexDownstreamVertexLCP.TryGetValue(tr, out int d2) && d2 == bl)
                                interiorOutlet = vertexOutlets[bl];
                            else if (vertexDownstreamVertexLCP.TryGetValue(tl, out int d3) && d3 == br)
                                interiorOutlet = vertexOutlets[br];
                            else if (vertexDownstreamVertexLCP.TryGetValue(br, out int d4) && d4 == tl)
                                interiorOutlet = vertexOutlets[tl];

                            if (interiorOutlet != -1)
                            {
                                AddInternal(internalPoints, center, interiorOutlet);
                            }
                            else
                            {
                                AddRidge(catchmentPointsDict, center, unique);
                            }
                        }
                    }

                    // Edge midpoints
                    var midRight = new Point3d(
                        (mesh.Vertices[br].X + mesh.Vertices[tr].X) / 2,
                        (mesh.Vertices[br].Y + mesh.Vertices[tr].Y) / 2,
                        (mesh.Vertices[br].Z + mesh.Vertices[tr].Z) / 2);
                    // Each cell adds its right and top edge midpoints, while bottom edges are
                    // added only in the first row and left edges only in the first column, so each
                    // grid edge midpoint is produced at most once. A midpoint between two
                    // different outlets is a ridge point for both; either outlet may be -100,
                    // which is skipped later.
                    if (outletBR != outletTR)
                        AddRidge(catchmentPointsDict, midRight, new[] { outletBR, outletTR });
                    else
                        AddInternal(internalPoints, midRight, outletBR);

                    var midTop = new Point3d(
                        (mesh.Vertices[tl].X + mesh.Vertices[tr].X) / 2,
                        (mesh.Vertices[tl].Y + mesh.Vertices[tr].Y) / 2,
                        (mesh.Vertices[tl].Z + mesh.Vertices[tr].Z) / 2);
                    if (outletTL != outletTR)
                        AddRidge(catchmentPointsDict, midTop, new[] { outletTL, outletTR });
                    else
                        AddInternal(internalPoints, midTop, outletTL);

                    // Only on the first row (j == 0), add “lower‐edge” midpoints
                    if (j == 0)
                    {
                        var midBottom = new Point3d(
                            (mesh.Vertices[bl].X + mesh.Vertices[br].X) / 2,
                            (mesh.Vertices[bl].Y + mesh.Vertices[br].Y) / 2,
                            (mesh.Vertices[bl].Z + mesh.Vertices[br].Z) / 2);
                        if (outletBL != outletBR)
                            AddRidge(catchmentPointsDict, midBottom, new[] { outletBL, outletBR });
                        else
                            AddInternal(internalPoints, midBottom, outletBL);
                    }

                    // Only on the first column (i == 0), add “left‐edge” midpoints
                    if (i == 0)
                    {
                        var midLeft = new Point3d(
                            (mesh.Vertices[bl].X + mesh.Vertices[tl].X) / 2,
                            (mesh.Vertices[bl].Y + mesh.Vertices[tl].Y) / 2,
                            (mesh.Vertices[bl].Z + mesh.Vertices[tl].Z) / 2);
                        if (outletBL != outletTL)
                            AddRidge(catchmentPointsDict, midLeft, new[] { outletBL, outletTL });
                        else
                            AddInternal(internalPoints, midLeft, outletBL);
                    }
                }
            }

            // Clean up internalPoints: remove any point also in ridge sets, and
            // remove zero‐length internal lists.
            var globalRidgePoints = new HashSet<Point3d>(
                catchmentPointsDict.Values.SelectMany(pts => pts)
            );

            // Ridge membership wins: any point found in a ridge list is removed from every
            // internal list, compared by exact coordinates.
            foreach (var kvp in internalPoints)
            {
                kvp.Value.RemoveAll(pt => globalRidgePoints.Contains(pt));
            }
            var keysToRemove = internalPoints
                .Where(kvp => kvp.Value.Count == 0)
                .Select(kvp => kvp.Key)
                .ToList();
            foreach (var key in keysToRemove)
            {
                internalPoints.Remove(key);
            }

            return catchmentPointsDict;
        }

        // ── Helper: AddRidge ────────────────────────────────────────────
        private static void AddRidge(
            Dictionary<int, List<Point3d>> map,
            Point3d pt,
            IEnumerable<int> outlets)
        {
            // The outlet's list is created on first use, and then the point is appended for each
            // outlet passed, so one ridge point can belong to several catchments.
            foreach (int o in outlets)
            {
                if (!map.ContainsKey(o))
                    map[o] = new List<Point3d>();
                map[o].Add(pt);
            }
        }

        // ── Helper: AddInternal ─────────────────────────────────────────
        private static void AddInternal(
            Dictionary<int, List<Point3d>> map,
            Point3d pt,
            int outlet)
        {
            // Creates the outlet's list on first use and appends the point to it alone.
            if (!map.ContainsKey(outlet))
                map[outlet] = new List<Point3d>();
            map[outlet].Add(pt);
        }


        //----------------------------------------------------------------
        // Step 2: Merge ridge points, internal points and mesh vertices per outlet
        //----------------------------------------------------------------
        private static Dictionary<int, List<Point3d>> BuildCatchmentPoints(
            Mesh mesh,
            int[] vertexFinalOutlet,
            Dictionary<int, List<Point3d>> outletRidgeMap,
            Dictionary<int, List<Point3d>> internalPoints)
        {
            // Fresh lists are built so that appending internal points and vertices does not grow
            // the lists inside outletRidgeMap.
            var catchmentPointsDict = new Dictionary<int, List<Point3d>>();

            // (a) Copy all ridge points
            foreach (var kvp in outletRidgeMap)
            {
                catchmentPointsDict[kvp.Key] = new List<Point3d>(kvp.Value);
            }

            // (b) Merge internalPoints
            foreach (var kvp in internalPoints)
            {
                if (!catchmentPointsDict.ContainsKey(kvp.Key))
                    catchmentPointsDict[kvp.Key] = new List<Point3d>();

                foreach (var pt in kvp.Value)
                {
                    catchmentPointsDict[kvp.Key].Add(pt);
                }
            }

            // (c) Add every mesh vertex into its final outlet bucket (no Distinct yet)
            for (int v = 0; v < mesh.Vertices.Count; v++)
            {
                // Every vertex lands in some bucket, including -100 for excluded basin vertices;
                // that bucket is skipped when boundaries are built.
                int outlet = vertexFinalOutlet[v];
                if (!catchmentPointsDict.ContainsKey(outlet))
                    catchmentPointsDict[outlet] = new List<Point3d>();
                catchmentPointsDict[outlet].Add((Point3d)mesh.Vertices[v]);
            }

            return catchmentPointsDict;
        }


        //----------------------------------------------------------------
        // Step 3: Triangulate each point set, drop “stray” long triangles,
        //         extract the largest naked edge as the catchment boundary.
        //----------------------------------------------------------------
        private static List<Curve> BuildCatchmentBoundaries(
            Dictionary<int, List<Point3d>> catchmentPointsDict,
            double cellSize)
        {
            var catchmentFrames = new List<Curve>();
            var emptyHoles = new List<List<Point3d>>(); // no holes for Delaunay
            // In the merged sets, a vertex and an edge midpoint are half a cell apart, and points
            // a diagonal step apart, such as a vertex and a cell centre, are about 0.707 cell
            // apart. With cellSize 2 the 1.5 limit keeps those triangles and drops any that span a
            // full 2-unit edge or a gap between patches.
            double maxTriEdgeLength = cellSize * 0.75;

            foreach (var kvp in catchmentPointsDict)
            {
                int outletKey = kvp.Key;
                if (outletKey == -100)
                    continue;

                // Exact-duplicate points are removed first; this distinct 3D list is also the
                // vertex list of the pruned mesh below.
                var ptsList = kvp.Value.Distinct().ToList();
                // compute 2D Delaunay mesh from these points (Z ignored, hole list empty)
                var flatPts = ptsList.Select(p => new Point3d(p.X, p.Y, 0)).ToList();
                // The false argument forbids the tessellator from adding vertices of its own.
                Mesh triMesh = Mesh.CreateFromTessellation(
                                              flatPts,
                                              emptyHoles,
                                              Plane.WorldXY,
                                              false
                                           );

     
                if (triMesh == null || triMesh.Faces.Count == 0)
                    continue;

                // Face indices from triMesh are applied to this mesh, whose vertices are the 3D
                // points in ptsList order, so the traced outline takes its heights from the
                // original points.
                Mesh prunedMesh = new Mesh();
                foreach (var pt in ptsList)
                    prunedMesh.Vertices.Add(pt);

                for (int i = 0; i < triMesh.Faces.Count; i++)
                {
                    var face = triMesh.Faces[i];
                    Point3d A = (Point3d)triMesh.Vertices[face.A];
                    Point3d B = (Point3d)triMesh.Vertices[face.B];
                    Point3d C = (Point3d)triMesh.Vertices[face.C];

                    // A face is kept only when all three of its flat edges are shorter than the
                    // limit.
                    if (A.DistanceTo(B) < maxTriEdgeLength &&
                        B.DistanceTo(C) < maxTriEdgeLength &&
                        C.DistanceTo(A) < maxTriEdgeLength)
                    {
                        prunedMesh.Faces.AddFace(face);
                    }
                }

                // The naked edges of the pruned mesh include the outer rim and also any hole or
                // island rims.
                var polylines = prunedMesh.GetNakedEdges();
                if (polylines == null || polylines.Length == 0)
                    continue;

                var curves = Curve.JoinCurves(
                                   polylines.Select(pl => new PolylineCurve(pl)).ToArray()
                               );
                if (curves == null || curves.Length == 0)
                    continue;

                // The longest joined curve is taken as the outline, so holes and small detached
                // islands of the same catchment are dropped.
                var boundaryFrame = curves.OrderByDescending(c => c.GetLength()).First();
                catchmentFrames.Add(boundaryFrame);
            }

            return catchmentFrames;
        }

        /// <summary>
        /// Reroutes interior basins so they drain to perimeter outlets. Starting from the lowest
        /// outlet, a search ordered by vertex elevation spreads over the grid; each time it reaches
        /// a depression vertex, the steepest-descent path from there to its trough is reversed and
        /// linked to the vertex it was reached from. Basins over maxBasinCells or deeper than
        /// maxSpillHeight stay unconnected, and a final pass redirects each flow cycle's lowest
        /// vertex.
        /// </summary>
        public static Dictionary<int, int> ComputeLCPFlowDirections(
        Mesh mesh,
        Dictionary<int, int> vertexDownstreamVertex,
        List<int> outletIndices,
        List<int> troughIndices,
        List<int> depressionPoints,
        int[] vertexInitialOutlet,
        int cols,
        int maxBasinCells,
        double maxSpillHeight)
        {

            // Starts from the D8 map; only reversed descent paths, spill-point links and cycle
            // breaks change it.
            var vertexFlowVertexLCP = new Dictionary<int, int>(vertexDownstreamVertex);
            var troughSet = new HashSet<int>(troughIndices);
            var depressionSet = new HashSet<int>(depressionPoints);

            // Maps each trough to the set of vertices whose D8 path ends there, which is its basin
            // measured in cells.
            var vertexInitialOutletDict = new Dictionary<int, HashSet<int>>();
            foreach (var trough in troughIndices) 
            { 
                vertexInitialOutletDict[trough] = new HashSet<int>();
            }
            for (int i = 0; i < vertexInitialOutlet.Length; i++)
            {
                int troughVertex = vertexInitialOutlet[i];
                if (troughSet.Contains(troughVertex))
                    vertexInitialOutletDict[troughVertex].Add(i);
            }
            // Oversized basins are dropped before the search: their cells leave depressionSet and
            // the trough leaves troughSet, so descent paths no longer stop at it. With
            // maxBasinCells 50, a trough reached by 51 vertices, itself included, stays
            // unconnected.
            foreach (var trough in troughIndices)
            {
                if (vertexInitialOutletDict[trough].Count > maxBasinCells)
                {
                    foreach (int vtx in vertexInitialOutletDict[trough])
                    {
                        depressionSet.Remove(vtx);
                    }
                    depressionSet.Remove(trough);
                    vertexInitialOutletDict.Remove(trough);
                    troughSet.Remove(trough);
                }
            }
            // Outlets are processed lowest first; an outlet already reached by an earlier search
            // is skipped, so one search can cover several outlets.
            var outletOrder = outletIndices
                .OrderBy(v => mesh.Vertices[v].Z)  
                .ToList();
            var visited = new HashSet<int>();
            var visitedFrom = new Dictionary<int, int>();
            foreach (int outletVertex in outletOrder)
            {
                // Searching ends as soon as every depression has been connected or rejected.
                if (depressionSet.Count == 0) { break; }
                if (visited.Contains(outletVertex))
                    continue;
                // Entries are ordered by Z and then by vertex index, so vertices of equal height
                // stay separate entries and ties resolve the same way on every run.
                var priority = new SortedSet<(double dist, int vert)>(Comparer<(double, int)>.Create((a, b) =>
                {
                    if (a.Item1 != b.Item1) return a.Item1.CompareTo(b.Item1);
                    return a.Item2.CompareTo(b.Item2);
                }));
                priority.Add((mesh.Vertices[outletVertex].Z, outletVertex));
                while (priority.Count > 0 && depressionSet.Count>0)
                {
                    var min = priority.Min;
                    priority.Remove(min);
                    int currentVertex = min.vert;
                    if (visited.Contains(currentVertex))
                        continue;
                    visited.Add(currentVertex);
                    // The first depression vertex popped for a basin is the lowest vertex on the
                    // search frontier at that moment, and it becomes the spill point through which
                    // the basin drains.
                    if (depressionSet.Contains(currentVertex))
                    {
                        // Follows steepest strictly lower neighbours from the spill point until a
                        // remaining trough is reached; if no lower unvisited neighbour exists, the
                        // path ends short of a trough.
                        var descentPath = TraceSteepestDescent(currentVertex, troughSet, mesh, cols);
                        int newOutlet = descentPath[descentPath.Count - 1];
                        double spillZ = mesh.Vertices[currentVertex].Z;
                        double newOutletZ = mesh.Vertices[newOutlet].Z;
                        // Spill height is the drop from the spill point to the path end. With
                        // maxSpillHeight 3, a spill point at Z 12 over a trough at Z 8 (a drop of
                        // 4) rejects the basin. The continue also skips queuing this vertex's
                        // neighbours.
                        if (spillZ - newOutletZ > maxSpillHeight)
                        {
                            if (vertexInitialOutletDict.TryGetValue(newOutlet, out var removeSet2))
                            {
                                foreach (int vtx in removeSet2)
                                {
                                    depressionSet.Remove(vtx);
                                }
                            }
                            depressionSet.Remove(newOutlet);                            
                            continue;
                        }
                        // Reverses the descent so each path vertex points to the one before it:
                        // for path [s, a, t] this sets t → a and a → s, so the trough now drains
                        // back up to the spill point s.
                        for (int i = descentPath.Count - 1; i > 0; i--)
                            vertexFlowVertexLCP[descentPath[i]] = descentPath[i - 1];

                        // The spill point then points to the vertex from which the search first
                        // reached it, tying the basin to the outlet side; without a recorded
                        // predecessor it keeps its D8 direction.
                        if (visitedFrom.TryGetValue(currentVertex, out var predecessor))
                            vertexFlowVertexLCP[currentVertex] = predecessor;
                        // Path vertices are queued so the search continues through the newly
                        // connected basin.
                        foreach (int vtx in descentPath)
                        {
                            if (!visited.Contains(vtx))
                                priority.Add((mesh.Vertices[vtx].Z, vtx));
                        }
                        // Once connected, the whole basin leaves depressionSet, so later pops
                        // inside it are not treated as new spill points.
                        if (vertexInitialOutletDict.TryGetValue(newOutlet, out var removeSet))
                        {
                            foreach (int vtx in removeSet)
                            {
                                depressionSet.Remove(vtx);
                            }
                        }
                        depressionSet.Remove(newOutlet);
                    }
                    // Neighbours are queued at their own elevation. visitedFrom keeps only the
                    // first vertex that discovered each neighbour, and spill points link to that
                    // vertex.
                    var neighbors = Get8ConnectedNeighbors(mesh, currentVertex, cols);
                    foreach (var nbr in neighbors)
                    {
                        if (!visited.Contains(nbr))
                        {
                            priority.Add((mesh.Vertices[nbr].Z, nbr));
                            if (!visitedFrom.ContainsKey(nbr))
                                visitedFrom[nbr] = currentVertex;
                        }
                    }
                }
            }
            // Cycle pass: follows each vertex's flow chain and marks vertices resolved once the
            // chain reaches -1, a missing entry or an already resolved vertex.
            var keysSnapshot = vertexDownstreamVertex.Keys.ToList();
            var resolved = new HashSet<int>();
            foreach (var start in keysSnapshot)
            {
                if (resolved.Contains(start))
                    continue;

                var path = new List<int>();
                var inPath = new HashSet<int>();
                int current = start;

                while (true)
                {
                    if (resolved.Contains(current))
                    {
                        foreach (var v in path)
                            resolved.Add(v);
                        break;
                    }
                    // A revisit within the current walk means a cycle; the cycle is the part of
                    // the path from the first occurrence of the repeated vertex onward.
                    if (inPath.Contains(current))
                    {
                        int cycleEntry = current;
                        var cycleList = new List<int>();
                        bool inCycle = false;
                        foreach (var v in path)
                        {
                            if (v == cycleEntry) inCycle = true;
                            if (inCycle) cycleList.Add(v);
                        }
                        var cycleSet = new HashSet<int>(cycleList);
                        // The cycle's lowest vertex is redirected to its lowest 8-neighbour
                        // outside the cycle. If every neighbour lies in the cycle, breakTo stays
                        // -1 and that vertex becomes a sink.
                        int lowest = cycleList.OrderBy(v2 => mesh.Vertices[v2].Z).First();
                        int breakTo = -1;
                        double minZ = double.MaxValue;
                        foreach (var nbr in Get8ConnectedNeighbors(mesh, lowest, cols))
                        {
                            if (cycleSet.Contains(nbr))
                                continue;
                            double nbrZ = mesh.Vertices[nbr].Z;
                            if (nbrZ < minZ)
                            {
                                minZ = nbrZ;
                                breakTo = nbr;
                            }
                        }
                        vertexFlowVertexLCP[lowest] = breakTo;
                        // After one break, the whole walked path is marked resolved without
                        // walking the redirected chain again.
                        foreach (var v in path)
                            resolved.Add(v);
                        break;
                    }
                    path.Add(current);
                    inPath.Add(current);

                    // A -1 or absent next vertex ends the chain at a sink.
                    if (!vertexFlowVertexLCP.TryGetValue(current, out int next) || next == -1)
                    {
                        foreach (var v in path)
                            resolved.Add(v);
                        resolved.Add(current);
                        break;
                    }
                    current = next;
                }
            }

            return vertexFlowVertexLCP;
        }

        /// <summary>
        /// Yields in-grid neighbours in the fixed order of GetNeighborIndex's offset tables; that
        /// order decides ties wherever the first neighbour found wins, as in TraceSteepestDescent
        /// and the cycle break.
        /// </summary>
        private static IEnumerable<int> Get8ConnectedNeighbors(Mesh mesh, int vertexIndex, int cols)
        {

            for (int direction = 0; direction < 8; direction++)
            {
                int neighbor = GetNeighborIndex(mesh, vertexIndex, cols, direction);
                if (neighbor != -1)
                    yield return neighbor;
            }
        }


        //--------------------------------------------------------------------
        // TraceSteepestDescent: follows the steepest downhill neighbours to a trough
        //--------------------------------------------------------------------
        private static List<int> TraceSteepestDescent(
            int entry,
            HashSet<int> troughSet,
            Mesh mesh,
            int cols)
        {
            // Start the path and record its vertices in a HashSet for O(1) lookup
            var path = new List<int> { entry };
            var pathSet = new HashSet<int> { entry };
            int current = entry;

            // Keep going until we hit a trough vertex
            while (!troughSet.Contains(current))
            {
                Point3d currentPt = mesh.Vertices[current];
                int bestNeighbor = -1;
                double bestSlope = 0.0;  // we only care about descents (positive slope)

                // Look at each of the 8 immediate neighbors
                foreach (var nbr in Get8ConnectedNeighbors(mesh, current, cols))
                {
                    if (pathSet.Contains(nbr))
                        continue;  // never revisit a vertex already in the path

                    Point3d nbrPt = mesh.Vertices[nbr];
                    double dz = currentPt.Z - nbrPt.Z;
                    if (dz <= 0)
                        continue;  // only allow neighbors that are strictly lower

                    // Compute 3D distance and slope = Δz / distance
                    double dist = currentPt.DistanceTo(nbrPt);
                    // Unlike GetDownstreamVertex, which measures distance in grid steps, this
                    // slope uses the true 3D distance. With 1-unit cells and a drop of 1, an
                    // orthogonal neighbour scores about 0.71 and a diagonal one about 0.58.
                    double slope = dz / dist;
                    if (slope > bestSlope)
                    {
                        bestSlope = slope;
                        bestNeighbor = nbr;
                    }
                }

                // If no lower neighbor exists, break out (avoid infinite loop)
                if (bestNeighbor == -1)
                {
                    break;
                }

                // Otherwise move “downhill” to that neighbor
                pathSet.Add(bestNeighbor);
                path.Add(bestNeighbor);
                current = bestNeighbor;
            }

            // The path ends at a trough, or otherwise at the last vertex with no lower unvisited
            // neighbour; callers read the last element as the new outlet in both cases.
            return path;
        }

        /// <summary>
        /// Fills the D8 map in index order; the map being built is passed along so
        /// GetDownstreamVertex can reuse an entry it already holds.
        /// </summary>
        private Dictionary<int, int> CalculateDownstreamVertices(Mesh mesh, double threshold, int cols, int rows)
        {
            Dictionary<int, int> vertexDownstreamVertex = new Dictionary<int, int>();
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                int downstreamVertex = GetDownstreamVertex(mesh, i, cols, rows, vertexDownstreamVertex);
                vertexDownstreamVertex.Add(i, downstreamVertex);
            }
            return vertexDownstreamVertex;
        }

        /// <summary>
        /// Infers the column count from how many distinct X positions the perimeter vertices occupy
        /// after rounding to multiples of tolerance. For example, X values 0.02, 0.98 and 1.04
        /// round to 0, 1.0 and 1.0, giving 2.
        /// </summary>
        private int CalculateColumnsFromPerimeter(Mesh mesh, double tolerance)
        {
            Polyline[] perimeters = mesh.GetNakedEdges();
            if (perimeters == null || perimeters.Length == 0)
                throw new ArgumentException("The mesh has no naked (perimeter) edges.");

            HashSet<double> uniqueXCoords = new HashSet<double>();
            foreach (var perimeter in perimeters)
            {
                foreach (var vertex in perimeter)
                {
                    double roundedX = Math.Round(vertex.X / tolerance) * tolerance;
                    uniqueXCoords.Add(roundedX);
                }
            }
            return uniqueXCoords.Count;
        }

        /// <summary>
        /// D8 rule: among in-grid neighbours, picks the largest drop per grid step, with distance 1
        /// for orthogonal and √2 for diagonal neighbours, ignoring the real cell size. Ties keep
        /// the first neighbour in offset order, and a vertex with no strictly lower neighbour
        /// returns -1.
        /// </summary>
        public static int GetDownstreamVertex(Mesh mesh, int vertexIndex, int cols, int rows, Dictionary<int, int> vertexDownstreamVertex)
        {
            // A cached answer is returned as it is, so an entry already in the dictionary is never
            // recomputed.
            if (vertexDownstreamVertex.TryGetValue(vertexIndex, out int existingDownstreamVertex))
            {
                return existingDownstreamVertex;
            }

            // Column-major layout: with rows = 10, vertex 37 is row 7 of column 3.
            int currentRow = vertexIndex % rows;
            int currentCol = vertexIndex / rows;
            int[] rowOffset = { -1, -1, -1, 0, 0, 1, 1, 1 };
            int[] colOffset = { -1, 0, 1, -1, 1, -1, 0, 1 };

            int downstreamVertex = -1;
            double currentZ = mesh.Vertices[vertexIndex].Z;
            double maxSlope = 0; // only strictly downhill neighbours qualify

            for (int i = 0; i < 8; i++)
            {
                int neighborRow = currentRow + rowOffset[i];
                int neighborCol = currentCol + colOffset[i];

                if (neighborRow >= 0 && neighborCol >= 0 && neighborRow < rows && neighborCol < cols)
                {
                    int neighborVertexIndex = neighborCol * rows + neighborRow;
                    // The grid bounds above already hold neighbours inside the grid; this also
                    // guards against indices past the vertex count.
                    if (neighborVertexIndex < mesh.Vertices.Count)
                    {
                        double neighborZ = mesh.Vertices[neighborVertexIndex].Z;
                        double deltaX = Math.Abs(neighborCol - currentCol);
                        double deltaY = Math.Abs(neighborRow - currentRow);

                        double zDifference = neighborZ - currentZ;
                        // Example: a diagonal neighbour 3 units lower scores -3 / 1.414 ≈ -2.12,
                        // steeper than an orthogonal neighbour 2 units lower at -2.
                        double distance = Math.Sqrt(Math.Pow(deltaX, 2) + Math.Pow(deltaY, 2));
                        double slope = zDifference / distance;

                        if (slope < maxSlope)
                        {
                            maxSlope = slope;
                            downstreamVertex = neighborVertexIndex;
                        }
                    }
                }
            }
            return downstreamVertex;
        }


        /// <summary>
        /// Walks the flow map from startVertex and returns the chain plus its end. The end is the
        /// last vertex before -1, or, on reaching a vertex already in the chain, the vertex just
        /// before the repeat. A start with no downstream vertex is its own end, and a walk cut off
        /// by the ten-million-step limit ends at -1.
        /// </summary>
        public static (List<int> path, int endPoint) FlowFromPoint(Mesh mesh, int startVertex, int cols, int rows, Dictionary<int, int> vertexDownstreamVertex)
        {
            var path = new List<int> { startVertex };
            // With a complete map every call is a dictionary lookup; the D8 computation runs only
            // for indices not yet in the map.
            int nextVertex = GetDownstreamVertex(mesh, startVertex, cols, rows, vertexDownstreamVertex);
            int endPoint = -1;
            while (nextVertex != -1)
            {
                // Terminate if maximum iterations are hit
                if (path.Count > 10000000)
                {
                    break;
                }
                // handling for sinks and loops
                if (path.Contains(nextVertex))
                {
                    endPoint = path.Last();
                    break;
                }
                path.Add(nextVertex);
                nextVertex = GetDownstreamVertex(mesh, nextVertex, cols, rows, vertexDownstreamVertex);
                if (nextVertex == -1)
                {
                    endPoint = path.Last();
                    break;
                }
            }
            if (path.Count == 1)
            {
                endPoint = startVertex;
            }
            return (path, endPoint);
        }

        /// <summary>
        /// Counts, for each vertex, itself plus every vertex whose flow passes through it, and
        /// records each vertex's end vertex. Each chain adds a running count of newly seen vertices
        /// along its length: for A → B → C with C already counted, A gains 1, B gains 2, and C and
        /// everything after it gain 2.
        /// </summary>
        public static (int[] vertexAccumulation, int[] vertexInitialOutlet) CalculateFlowAccumulation(Mesh mesh, int cols, int rows, Dictionary<int, int> vertexDownstreamVertex)
        {
            int numVertices = mesh.Vertices.Count;
            int[] vertexAccumulation = new int[numVertices];
            int[] initialOutlet = new int[numVertices];
            for (int i = 0; i < initialOutlet.Length; i++)
            {
                initialOutlet[i] = -1;
                vertexAccumulation[i] = 0;
            }
                
            // Highest first: in a pure D8 map every vertex draining into another is higher, so
            // each chain starts at a vertex nothing unprocessed flows into.
            List<int> sortedVertices = Enumerable.Range(0, numVertices)
                     .OrderByDescending(v => mesh.Vertices[v].Z)
                     .ToList();
            var flowAccumulated = new HashSet<int>();
            foreach (int vertex in sortedVertices)
            {
                if (flowAccumulated.Contains(vertex))
                    continue;

                var (path, endPoint) = FlowFromPoint(mesh, vertex, cols, rows, vertexDownstreamVertex);
                int accumulation = 0;
                foreach (int vert in path)
                {
                    // Only the first chain to reach a vertex counts it and sets its outlet.
                    if (!flowAccumulated.Contains(vert))
                    {
                        accumulation++;
                        initialOutlet[vert] = endPoint;
                    }
                    vertexAccumulation[vert] += accumulation;
                }
                flowAccumulated.UnionWith(path);
            }            
            return (vertexAccumulation, initialOutlet);
        }
        /// <summary>
        /// Uses the same traversal as CalculateFlowAccumulation but records only end vertices.
        /// Every vertex on a chain, including ones already seen, is overwritten with the chain's
        /// end, which for chains ending at a -1 pit is the same end as before.
        /// </summary>
        public static int[] CalculateFlowOutlet(Mesh mesh, int cols, int rows, Dictionary<int, int> vertexDownstreamVertex)
        {
            int numVertices = mesh.Vertices.Count;
            int[] vertexInitialOutlet = new int[numVertices];
            for (int i = 0; i < vertexInitialOutlet.Length; i++)
            {
                vertexInitialOutlet[i] = -1;
            }

            List<int> sortedVertices = Enumerable.Range(0, numVertices)
                     .OrderByDescending(v => mesh.Vertices[v].Z)
                     .ToList();
            var flowAccumulated = new HashSet<int>();
            foreach (int vertex in sortedVertices)
            {
                if (flowAccumulated.Contains(vertex))
                    continue;

                var (path, endPoint) = FlowFromPoint(mesh, vertex, cols, rows, vertexDownstreamVertex);
                foreach (int vert in path)
                {                    
                    vertexInitialOutlet[vert] = endPoint;                                        
                }
                flowAccumulated.UnionWith(path);
            }
            return vertexInitialOutlet;
        }
        /// <summary>
        /// Turns a direction 0 to 7 into a neighbour index using the same offset tables as
        /// GetDownstreamVertex, recomputing rows from the vertex count; -1 means the neighbour lies
        /// outside the grid.
        /// </summary>
        private static int GetNeighborIndex(Mesh mesh, int vertexIndex, int cols, int direction)
        {
            int[] rowOffset = { -1, -1, -1, 0, 0, 1, 1, 1 };
            int[] colOffset = { -1, 0, 1, -1, 1, -1, 0, 1 };

            int meshRows = mesh.Vertices.Count / cols;

            int currentRow = vertexIndex % meshRows;
            int currentCol = vertexIndex / meshRows;

            int neighborRow = currentRow + rowOffset[direction];
            int neighborCol = currentCol + colOffset[direction];

            if (neighborRow < 0 || neighborCol < 0 || neighborRow >= meshRows || neighborCol >= cols)
            {
                return -1; // Neighbor out of bounds
            }

            return neighborCol * meshRows + neighborRow; // Convert back to index
        }
        /// <summary>
        /// Draws the curves stored by the last solve; stream width in pixels equals the segment's
        /// Strahler order, so order-3 streams draw three times as thick as order-1 streams.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (Hidden) return;
            if (!renderSetting) return;

            // When the component is in no document, OnPingDocument returns null, and the == true
            // comparison treats that as not selected; selected components draw both sets in
            // translucent green.
            bool isSelected = OnPingDocument()?.SelectedObjects().Contains(this) == true;
            Color drawColorDrainage = isSelected ? Color.FromArgb(100, 0, 150, 0) : drainageColor;
            Color drawColorCatchments = isSelected ? Color.FromArgb(100, 0, 150, 0) : catchmentColor;

            for (int i = 0; i < drainageNetwork.Count; i++)
            {
                args.Display.DrawCurve(drainageNetwork[i], drawColorDrainage, drainageOrder[i]);
            }
            foreach (var curve in catchmentCurves)
            {
                args.Display.DrawCurve(curve, drawColorCatchments, (int)catchmentWidth);
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        /// <summary>
        /// Loads the icon from an embedded resource by its manifest name, so the resource name and
        /// namespace must match this string.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => new System.Drawing.Bitmap(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CastorPlugin.Resources.ContinuousDrainage.png"));
        /// <summary>
        /// This GUID identifies the component in saved definitions and must stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3e468ce4-65f5-4714-af52-2e12901bf68c");
    }
}
