using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;
using Xunit;

namespace CastorPlugin.Tests
{
    /// <summary>The four drainage components, on small grids whose flow is worked out by hand.</summary>
    public class DrainageTests
    {
        // A vertex (or segment) named by its plan position "x,y", which is its grid column and row (cell 1).
        private static string Key(Point3d p) => $"{p.X:0.##},{p.Y:0.##}";
        private static string Key(Line l) => Key(l.From) + ">" + Key(l.To);
        private static string Key(Curve c) => Key(c.PointAtStart) + ">" + Key(c.PointAtEnd);

        // V-shaped valley along column 1 of a 3 x 4 grid (index = row + 4 * col), falling to (1,0):
        // every side vertex (0|2, r) drops 3 over a diagonal step to (1, r-1) (slope 2.12, steeper than 2
        // straight across), the valley falls 1 per row, and (1,0) is the only sink.
        private static Mesh Valley() => Host.Grid(3, 4, 1, (x, y) => 2 * System.Math.Abs(x - 1) + y);

        // Fishbone on a 6 x 5 grid (index = row + 5 * col): a valley along row 2 falling to (0,2), each side
        // vertex draining diagonally toward it (drop 3 / sqrt 2 beats drop 2 straight).
        private static Mesh Fishbone() => Host.Grid(6, 5, 1, (x, y) => 2 * System.Math.Abs(y - 2) + x);

        // 5 x 3 grid (index = row + 3 * col), heights by [col, row]: an outlet (0,1) at 1 on the left edge and an
        // enclosed trough (3,1) at 2, parted by (2,1) at 4; the rims at 6.
        private static readonly double[,] TroughHeights = { { 6, 1, 6 }, { 6, 3, 6 }, { 6, 4, 6 }, { 6, 2, 6 }, { 6, 6, 6 } };
        private static Mesh Trough() => Host.Grid(5, 3, 1, (x, y) => TroughHeights[(int)x, (int)y]);

        // 3 x 3 grid, each quad split along (c,r)-(c+1,r+1); z = 2|x-1| + y + 0.1x, all heights distinct.
        private static Mesh Tin() => Host.Triangulated(Host.Grid(3, 3, 1, (x, y) => 2 * System.Math.Abs(x - 1) + y + 0.1 * x));

        [Fact]
        public void TinDrainageFollowsLowestNeighbourToOutlet()
        {
            var c = Host.Solve<CastorDrainageNetworkComponent>(("Mesh", Tin()));
            Assert.Empty(c.Errors());
            // Each vertex steps to its lowest edge neighbour: (1,0) (index 3, z 0.1) is the one pit; (1,1) gathers
            // (0,1), (1,2) (fed by (0,2)) and (2,2); (0,0), (2,0), (2,1) go straight to (1,0).
            var lines = c.Items<Line>("Drainage").Select(Key).OrderBy(k => k).ToList();
            var expected = new[] { "0,0>1,0", "0,1>1,1", "0,2>1,2", "1,1>1,0", "1,2>1,1", "2,0>1,0", "2,1>1,0", "2,2>1,1" };
            Assert.Equal(expected.OrderBy(k => k), lines);
            Assert.All(c.Items<double>("Outlets"), o => Assert.Equal(3, o));
            Assert.Equal(new double[] { 1, 1, 1, 9, 5, 2, 1, 1, 1 }, c.Items<double>("Accumulation"));
        }

        [Fact]
        public void TinDrainageIsTheSameWeldedAndUnwelded()
        {
            // Display Mesh gives each face of the TIN its own vertices (24 at 9 places): the same lines, and for each
            // topology vertex, named by its place, the same accumulation and outlet.
            var tin = Tin();
            var loose = Host.Solve<CastorDisplayMeshComponent>(("Mesh", tin), ("Colors", Enumerable.Repeat(Color.Red, 8).ToList())).Item<Mesh>("Mesh");
            Assert.Equal(24, loose.Vertices.Count);
            List<string> Network(Mesh m)
            {
                var c = Host.Solve<CastorDrainageNetworkComponent>(("Mesh", m));
                Assert.Empty(c.Errors());
                var accumulation = c.Items<double>("Accumulation");
                var outlets = c.Items<double>("Outlets");
                string Place(int t) => Key(m.Vertices[m.TopologyVertices.MeshVertexIndices(t)[0]]);
                return c.Items<Line>("Drainage").Select(Key).Concat(accumulation.Select((a, t) => $"{Place(t)}:{a}>{Place((int)outlets[t])}"))
                    .OrderBy(k => k).ToList();
            }
            Assert.Equal(Network(tin), Network(loose));
        }

        [Fact]
        public void GridMeshDrainageReadsColumnsAndTracesTheValley()
        {
            var c = Host.Solve<CastorDrainageNetworkGridMeshComponent>(("Mesh", Valley()), ("Minimum Accumulation", 4.0), ("Minimum Subcatchment", 5.0));
            Assert.Empty(c.Errors());
            // Upstream counts, self included: valley (1,3..0) = 1, 4, 7, 12; every side vertex 1.
            Assert.Equal(new double[] { 1, 1, 1, 1, 12, 7, 4, 1, 1, 1, 1, 1 }, c.Items<double>("Accumulation"));
            Assert.All(c.Items<double>("Outlets"), o => Assert.Equal(4, o));
            // Edges from vertices of accumulation >= 4 that have a downstream vertex: (1,2)>(1,1) and (1,1)>(1,0).
            Assert.Equal(new[] { "1,1>1,0", "1,2>1,1" }, c.Items<Line>("Drainage").Select(Key).OrderBy(k => k));
            // Subcatchments of at least 5: (1,1) (index 5, 7 vertices) claims its area first, then (1,0) (12 - 7 = 5
            // left) takes the rest: rows 0-1 of every column.
            Assert.Equal(new double[] { 4, 4, 5, 5, 4, 5, 5, 5, 4, 4, 5, 5 }, c.Items<double>("Subcatchments"));
        }

        [Fact]
        public void MfdDrainageSharesFlowByColumnOnANonSquareGrid()
        {
            // 5 columns by 8 rows tilted toward row 0 (z = y); index = row + 8 * col. Power 2, three directions:
            // weights slope^2 = 1 straight down, 1/2 per diagonal, so an inner vertex passes 1/2 straight down and
            // 1/4 to each lower diagonal; an edge column (one diagonal) passes 2/3 down and 1/3 inward.
            var c = Host.Solve<CastorMFDDrainageNetworkComponent>(("Mesh", Host.Grid(5, 8, 1, (x, y) => y)), ("Power", 2.0), ("Directions", 3.0));
            Assert.Empty(c.Errors());
            var acc = c.Items<double>("Accumulation");
            Assert.Equal(40, acc.Count);
            double At(int col, int row) => acc[row + 8 * col];
            // Top row: nothing upslope, and nothing comes across from the bottom of the next column.
            for (int col = 0; col < 5; col++) Assert.Equal(1, At(col, 7), 9);
            // Row 6: edges 1 + 2/3 + 1/4 = 23/12, next in 1 + 1/2 + 1/3 + 1/4 = 25/12, middle 1 + 1/2 + 1/4 + 1/4 = 2.
            double[] row6 = { 23 / 12.0, 25 / 12.0, 2, 25 / 12.0, 23 / 12.0 };
            for (int col = 0; col < 5; col++) Assert.Equal(row6[col], At(col, 6), 9);
            // The same shares carried row by row down to the edge row 0, which holds all 40 vertices' flow.
            var expected = new double[] { 1, 1, 1, 1, 1 };
            for (int row = 6; row >= 0; row--)
            {
                var next = new double[] { 1, 1, 1, 1, 1 };
                for (int col = 0; col < 5; col++)
                {
                    bool edge = col == 0 || col == 4;
                    next[col] += expected[col] * (edge ? 2 / 3.0 : 0.5);
                    if (col > 0) next[col - 1] += expected[col] * (edge ? 1 / 3.0 : 0.25);
                    if (col < 4) next[col + 1] += expected[col] * (edge ? 1 / 3.0 : 0.25);
                }
                expected = next;
            }
            for (int col = 0; col < 5; col++) Assert.Equal(expected[col], At(col, 0), 9);
            Assert.Equal(40, Enumerable.Range(0, 5).Sum(col => At(col, 0)), 9);
        }

        [Fact]
        public void ContinuousDrainageGivesStreamsOutletsAndPreview()
        {
            var c = Host.Solve<CastorContinuousDrainageGridMesh_Component>(("Mesh", Fishbone()));
            Assert.Empty(c.Errors());
            // Upstream counts (index = row + 5 * col): valley (5..0,2) = 1, 4, 9, 14, 19, 30; row 1/3 vertices
            // 2 each for columns 1-4 (one diagonal feeder), 3 in column 0; rows 0/4 and column 5 otherwise 1.
            Assert.Equal(new double[] { 1, 3, 30, 3, 1, 1, 2, 19, 2, 1, 1, 2, 14, 2, 1, 1, 2, 9, 2, 1, 1, 2, 4, 2, 1, 1, 1, 1, 1, 1 },
                c.Items<double>("Accumulation"));
            Assert.All(c.Items<double>("Outlets"), o => Assert.Equal(2, o));
            // Default minimum 10: stream vertices (2,2), (1,2), (0,2) (accumulation > 10), one first-order segment.
            var segment = c.Items<Curve>("Stream Segments").Single();
            Assert.Equal(new[] { "2,2", "1,2", "0,2" }, segment.ControlPolygon().Select(Key));
            Assert.Equal(1, c.Items<double>("Stream Order").Single());
            Assert.Empty(c.Out("Catchments"));

            // Preview: each segment in cornflower blue, its order as thickness; green while selected; none when
            // Display is off or the component is hidden.
            var d = new DisplayPipeline();
            c.DrawViewportWires(new GH_PreviewArgs(d));
            Assert.Equal(segment, d.DrawnCurves.Single().Curve);
            Assert.Equal(Color.CornflowerBlue, d.DrawnCurves[0].Color);
            Assert.Equal(1, d.DrawnCurves[0].Thickness);
            var doc = new GH_Document();
            doc.AddObject(c, false);
            c.Attributes.Selected = true;
            d = new DisplayPipeline();
            c.DrawViewportWires(new GH_PreviewArgs(d));
            Assert.Equal(Color.FromArgb(100, 0, 150, 0), d.DrawnCurves.Single().Color);
            c.Hidden = true;
            d = new DisplayPipeline();
            c.DrawViewportWires(new GH_PreviewArgs(d));
            Assert.Empty(d.DrawnCurves);
            var off = Host.Solve<CastorContinuousDrainageGridMesh_Component>(("Mesh", Fishbone()), ("Display", false));
            Assert.Single(off.Out("Stream Segments"));
            d = new DisplayPipeline();
            off.DrawViewportWires(new GH_PreviewArgs(d));
            Assert.Empty(d.DrawnCurves);
        }

        [Fact]
        public void D8AndMfdAccumulationAndOutlets()
        {
            // 4 x 3 grid (index = row + 3 * col), heights by [col, row]. (1,1) at 2 drops 1.0 straight to (0,1) and
            // 1.4 diagonally to (0,0): slope 1.0 beats 1.4 / sqrt 2 = 0.99, so it goes to (0,1). Column 2 falls to
            // column 1; column 3 is flat with column 2, so each of its vertices is its own outlet.
            double[,] h = { { 0.6, 1, 2 }, { 1.2, 2, 3 }, { 5, 5, 5 }, { 5, 5, 5 } };
            var mesh = Host.Grid(4, 3, 1, (x, y) => h[(int)x, (int)y]);
            // (0,0) = 9: (0,1) = 6 [itself, (0,2), (1,2), (1,1) = 3 with (2,1), (2,2)] + (1,0) = 2 [with (2,0)] + itself.
            var acc = new double[] { 9, 6, 1, 2, 3, 1, 1, 1, 1, 1, 1, 1 };
            var outlets = new double[] { 0, 0, 0, 0, 0, 0, 0, 0, 0, 9, 10, 11 };

            var legacy = Host.Solve<CastorDrainageNetworkGridMeshComponent>(("Mesh", mesh), ("Minimum Accumulation", 2.0));
            Assert.Equal(acc, legacy.Items<double>("Accumulation"));
            Assert.Equal(outlets, legacy.Items<double>("Outlets"));
            // Legacy edges are kept from accumulation >= 2.
            Assert.Equal(new[] { "0,1>0,0", "1,0>0,0", "1,1>0,1" }, legacy.Items<Line>("Drainage").Select(Key).OrderBy(k => k));

            var continuous = Host.Solve<CastorContinuousDrainageGridMesh_Component>(("Mesh", mesh), ("Minimum Accumulation", 2.0));
            Assert.Equal(acc, continuous.Items<double>("Accumulation"));
            Assert.Equal(outlets, continuous.Items<double>("Outlets"));
            // Continuous streams need accumulation > 2: (1,1) > (0,1) > (0,0) in one segment; (1,0) is left out.
            Assert.Equal(new[] { "1,1", "0,1", "0,0" }, continuous.Items<Curve>("Stream Segments").Single().ControlPolygon().Select(Key));

            // MFD with 0 directions is clamped to 1: the steepest neighbour only, so D8's counts; flats keep their 1.
            var mfd = Host.Solve<CastorMFDDrainageNetworkComponent>(("Mesh", mesh), ("Directions", 0.0));
            Assert.Equal(acc, mfd.Items<double>("Accumulation"));
        }

        [Fact]
        public void StrahlerOrderRisesWhereEqualOrdersMeet()
        {
            var c = Host.Solve<CastorContinuousDrainageGridMesh_Component>(("Mesh", Fishbone()), ("Minimum Accumulation", 1.0));
            // Stream vertices: accumulation > 1 (row 2 columns 0-4, rows 1 and 3 columns 0-4). Each junction on the
            // valley starts a segment: (3,2) takes first-order (4,2), (4,1), (4,3) and rises to 2; (2,2) and (1,2)
            // take order 2 plus two first-order side streams and stay 2. Fourteen 2-point segments in all.
            var segments = c.Items<Curve>("Stream Segments");
            var orders = c.Items<double>("Stream Order");
            Assert.Equal(14, segments.Count);
            Assert.All(segments, s => Assert.Equal(2, s.ControlPolygon().Count));
            var second = Enumerable.Range(0, 14).Where(i => orders[i] == 2).Select(i => Key(segments[i])).OrderBy(k => k);
            Assert.Equal(new[] { "1,2>0,2", "2,2>1,2", "3,2>2,2" }, second);
            Assert.Equal(11, orders.Count(o => o == 1));
            Assert.Contains("4,3>3,2", segments.Select(Key));
            Assert.Contains("0,1>0,2", segments.Select(Key));
            // The preview draws each with its order as thickness.
            var d = new DisplayPipeline();
            c.DrawViewportWires(new GH_PreviewArgs(d));
            Assert.Equal(orders.Select(o => (int)o), d.DrawnCurves.Select(x => x.Thickness));
        }

        [Fact]
        public void TroughConnectionLimitsAndBasins()
        {
            // Unconnected, the trough (3,1) (index 10) holds its 9-vertex basin, columns 2-4; the outlet (0,1)
            // (index 1) holds columns 0-1.
            var unconnected = new double[] { 1, 6, 1, 1, 1, 1, 1, 1, 1, 1, 9, 1, 1, 1, 1 };
            var split = new double[] { 1, 1, 1, 1, 1, 1, 10, 10, 10, 10, 10, 10, 10, 10, 10 };
            // Connected: the flood from (0,1) reaches the basin first at (2,1) (z 4); the descent (2,1) > (3,1) is
            // reversed, so (3,1) > (2,1) > (1,1) > (0,1): 8, 9, 10 and 15, all to outlet 1. Spill 4 - 2 = 2.
            var connected = new double[] { 1, 15, 1, 1, 10, 1, 1, 9, 1, 1, 8, 1, 1, 1, 1 };
            void Check(double[] acc, double[] outlets, params (string, object)[] inputs)
            {
                var c = Host.Solve<CastorContinuousDrainageGridMesh_Component>(new[] { ("Mesh", (object)Trough()) }.Concat(inputs).ToArray());
                Assert.Empty(c.Errors());
                Assert.Equal(acc, c.Items<double>("Accumulation"));
                Assert.Equal(outlets, c.Items<double>("Outlets"));
            }
            Check(unconnected, split);
            Check(connected, Enumerable.Repeat(1.0, 15).ToArray(), ("Connect", true));
            // The basin counts 9 cells with its trough: a limit of 8 leaves it, 9 connects it.
            Check(unconnected, split, ("Connect", true), ("Maximum Basin Size", 8.0));
            Check(connected, Enumerable.Repeat(1.0, 15).ToArray(), ("Connect", true), ("Maximum Basin Size", 9.0));
            // Spill height 2: a limit of 1.5 leaves it, 2 connects it.
            Check(unconnected, split, ("Connect", true), ("Maximum Spill Height", 1.5));
            Check(connected, Enumerable.Repeat(1.0, 15).ToArray(), ("Connect", true), ("Maximum Spill Height", 2.0));

            // A water body over (3,1) and (4,1) makes both sinks: (3,1) keeps what drains to it (7: itself and
            // columns 2-4 of rows 0 and 2), the link through (2,1) now carries only itself, and (4,1), which nothing
            // drains into, is excluded (-100).
            var basin = new PolylineCurve(new[] { new Point3d(2.5, 0.5, 0), new Point3d(4.5, 0.5, 0), new Point3d(4.5, 1.5, 0), new Point3d(2.5, 1.5, 0), new Point3d(2.5, 0.5, 0) });
            Check(new double[] { 1, 7, 1, 1, 2, 1, 1, 1, 1, 1, 7, 1, 1, 1, 1 },
                new double[] { 1, 1, 1, 1, 1, 1, 10, 1, 10, 10, 10, 10, 10, -100, 10 },
                ("Connect", true), ("Basins", new List<Curve> { basin }));
            // The same with the terrain lowered by 1, so that its lowest point is 0: the basin still stops the flow.
            var low = Host.Solve<CastorContinuousDrainageGridMesh_Component>(("Mesh", Host.Grid(5, 3, 1, (x, y) => TroughHeights[(int)x, (int)y] - 1)),
                ("Connect", true), ("Basins", new List<Curve> { basin }));
            Assert.Equal(new double[] { 1, 7, 1, 1, 2, 1, 1, 1, 1, 1, 7, 1, 1, 1, 1 }, low.Items<double>("Accumulation"));
        }

        [Fact]
        public void CatchmentOutlinesMeetOnTheRidge()
        {
            // 4 x 3 grid, a ridge between columns 1 and 2, each side falling outward and toward row 0: columns 0-1
            // drain to (0,0), columns 2-3 to (3,0). Each outline runs round its vertices, the half-cell points
            // inside, and the ridge points on x = 1.5 shared by both: x 0..1.5 and 1.5..3, y 0..2, 14 points round.
            var mesh = Host.Grid(4, 3, 1, (x, y) => -System.Math.Abs(x - 1.5) + 0.1 * y);
            var c = Host.Solve<CastorContinuousDrainageGridMesh_Component>(("Mesh", mesh), ("Generate Catchments", true));
            Assert.Equal(new double[] { 0, 0, 0, 0, 0, 0, 9, 9, 9, 9, 9, 9 }, c.Items<double>("Outlets"));
            var outlines = c.Items<Curve>("Catchments").OrderBy(o => o.ControlPolygon().Min(p => p.X)).ToList();
            Assert.Equal(2, outlines.Count);
            for (int i = 0; i < 2; i++)
            {
                var pts = outlines[i].ControlPolygon();
                Assert.True(outlines[i].IsClosed);
                Assert.Equal(15, pts.Count);
                Assert.Equal(1.5 * i, pts.Min(p => p.X), 9);
                Assert.Equal(1.5 * i + 1.5, pts.Max(p => p.X), 9);
                Assert.Equal(0, pts.Min(p => p.Y), 9);
                Assert.Equal(2, pts.Max(p => p.Y), 9);
                Assert.Equal(5, pts.Take(14).Count(p => System.Math.Abs(p.X - 1.5) < 1e-9));
            }
            // No stream reaches the default minimum of 10; the preview draws the two outlines in red, 1 pixel.
            var d = new DisplayPipeline();
            c.DrawViewportWires(new GH_PreviewArgs(d));
            Assert.Equal(2, d.DrawnCurves.Count);
            Assert.All(d.DrawnCurves, x => { Assert.Equal(Color.Red, x.Color); Assert.Equal(1, x.Thickness); });
        }

        [Fact]
        public void SubcatchmentsClaimSmallestFirst()
        {
            // Minimum 4: (1,2) (index 6, accumulation 4) claims itself and row 3; 4 is then deducted downstream,
            // leaving (1,1) 3 (too small) and (1,0) 8, which claims all the rest.
            var c = Host.Solve<CastorDrainageNetworkGridMeshComponent>(("Mesh", Valley()), ("Minimum Subcatchment", 4.0));
            Assert.Equal(new double[] { 4, 4, 4, 6, 4, 4, 6, 6, 4, 4, 4, 6 }, c.Items<double>("Subcatchments"));
            // The default minimum, 1000, exceeds every accumulation: no vertex is claimed.
            c = Host.Solve<CastorDrainageNetworkGridMeshComponent>(("Mesh", Valley()));
            Assert.All(c.Items<double>("Subcatchments"), s => Assert.Equal(-1, s));
        }
    }
}
