using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;

namespace CastorPlugin.Tests
{
    /// <summary>The Analyze components (and every component's own input checks), run as the host runs them.</summary>
    public class AnalysisTests
    {
        private static void Near(IEnumerable<double> expected, IEnumerable<double> actual) => Host.Near(expected, actual, 9);

        // A 4 x 3 vertex grid (x 0..3, y 0..2), flat but for a bump of 4 at vertex 4 = (1,1); faces are
        // indexed r + 2c, and the four faces round the bump (0..3) have centre height 1, faces 4 and 5 height 0.
        private static Mesh Bump() => Host.Grid(4, 3, 1, (x, y) => x == 1 && y == 1 ? 4 : 0);

        // A 3 x 3 vertex grid (z = x) with each quad split into (A,B,C) and (A,C,D): face 2k has its centre
        // at (c + 1/3, r + 2/3), face 2k + 1 at (c + 2/3, r + 1/3), for quad k = r + 2c.
        private static Mesh Tin() => Host.Triangulated(Host.Grid(3, 3, 1, (x, y) => x));

        // Eleven columns by two rows along X (cell 1), flat but for a ridge of height 5 at x = 5; face i is
        // centred at (i + 0.5, 0.5), faces 4 and 5 (on the ridge's sides) at height 2.5.
        private static Mesh Ridge(double h) => Host.Grid(11, 2, 1, (x, y) => x == 5 ? h : 0);

        // A plateau quad (corners at (+-0.5, +-0.5), height 1, face 0, corner A first) ringed by eight
        // vertices at radius 2 and angles 22.5 + 45k, one in each of the eight wedges k, at the given heights.
        private static Mesh Fan(params double[] z)
        {
            var m = new Mesh();
            foreach (var (x, y) in new[] { (-0.5, -0.5), (0.5, -0.5), (0.5, 0.5), (-0.5, 0.5) }) m.Vertices.Add(new Point3d(x, y, 1));
            for (int k = 0; k < 8; k++)
            {
                double a = (22.5 + 45 * k) * Math.PI / 180;
                m.Vertices.Add(new Point3d(2 * Math.Cos(a), 2 * Math.Sin(a), z[k]));
            }
            m.Faces.AddFace(0, 1, 2, 3);
            for (int k = 0; k < 8; k++) m.Faces.AddFace((k / 2 + 2) % 4, 4 + k, 4 + (k + 1) % 8);
            return m;
        }

        [Fact]
        public void GeomorphonAnalysis_FindsThePlateauPeakAndMasksTheEdgeFaces()
        {
            // 4 x 4 grid, central face 4 a plateau at 1, all else 0: from its centre (1.5,1.5) every
            // wedge falls (steepest -1/1.58), so Peak = 7; every other face centre lies 0.5 from the box
            // edge, within the min radius 0.6, so it is masked -1 and white.
            var mesh = Host.Grid(4, 4, 1, (x, y) => x >= 1 && x <= 2 && y >= 1 && y <= 2 ? 1 : 0);
            var c = Host.Solve<CastorGeomorphonAnalysisComponent>(("Mesh", mesh), ("Max Radius", 10.0), ("Min Radius", 0.6), ("Threshold", 5.0));
            Assert.Equal(new[] { -1, -1, -1, -1, 7, -1, -1, -1, -1 }, c.Items<int>("Classifications"));
            var colors = c.Items<Color>("Colors");
            Assert.Equal(Color.DarkRed.ToArgb(), colors[4].ToArgb());
            Assert.All(colors.Where((_, i) => i != 4), col => Assert.Equal(Color.White.ToArgb(), col.ToArgb()));
        }

        [Fact]
        public void Geomorphon_ClassifiesPeakBasinFlatRidgeValley()
        {
            int Class(double threshold, params double[] z) =>
                Host.Solve<CastorGeomorphonAnalysisComponent>(("Mesh", Fan(z)), ("Max Radius", 10.0), ("Threshold", threshold)).Items<int>("Classifications")[0];
            // Slope to each ring vertex is (z - 1) / 2; the threshold is in percent (5 -> 0.05).
            Assert.Equal(7, Class(5, 0, 0, 0, 0, 0, 0, 0, 0));                 // all 8 wedges fall: Peak
            Assert.Equal(0, Class(5, 1.05, 1.05, 1.05, 1.05, 1.05, 1.05, 1.05, 1.05)); // rises of 0.025 < 0.05: Flat
            Assert.Equal(3, Class(1, 1.05, 1.05, 1.05, 1.05, 1.05, 1.05, 1.05, 1.05)); // same rises >= 0.01: Basin
            Assert.Equal(6, Class(5, 1, 0, 0, 0, 1, 0, 0, 0));                 // 6 fall, 2 level: Ridge
            Assert.Equal(2, Class(5, 1, 2, 2, 2, 1, 2, 2, 2));                 // 6 rise, 2 level: Valley

            // A flat 5 x 5 grid (cell 10) with a spike of 40 at (20,20): the four faces round it, 5, 6, 9 and 10 (whose
            // corner A is the spike), each see it and classify alike.
            var spike = Host.Grid(5, 5, 10, (x, y) => x == 20 && y == 20 ? 40 : 0);
            var classes = Host.Solve<CastorGeomorphonAnalysisComponent>(("Mesh", spike)).Items<int>("Classifications");
            Assert.Equal(new[] { 6, 6, 6, 6 }, new[] { 5, 6, 9, 10 }.Select(i => classes[i]));
        }

        [Fact]
        public void ShortestWalk_FollowsTheDiagonalOnAFlatGrid()
        {
            // 3 x 4 grid of cell 2: cols = ceil(6 / 2) + 1 = 4 (from the Y extent), so vertex 11 is row 2,
            // col 3. Two diagonals and a straight step, 2 + 2 x 2.83 long; of the walks that long, the search
            // takes the lower index first: 0 -> 5 -> 6 -> 11. The end 11.6 is truncated to 11.
            var mesh = Host.Grid(3, 4, 2, (x, y) => 0);
            var c = Host.Solve<CastorMeshShortestWalkComponent>(("Mesh", mesh), ("Threshold", 8.0), ("Resolution", 2.0), ("Start", 0.0), ("End", 11.6));
            Assert.Equal(new[] { 0.0, 5, 6, 11 }, c.Items<double>("Path Indices"));
        }

        [Fact]
        public void ShortestWalk_IsTheShortestWalkUnderTheThresholdOnRisingGround()
        {
            // 3 x 4 grid (cell 10), columns x = 0, 10, 20 at heights (0 0 0 0), (5 10 5 0), (0 0 10 10); Threshold 50.
            // The shortest walk 0 -> 11 is 0 -> 1 -> 6 -> 11, 10 + 2 x 14.14, not 44.14 through vertex 5 at 10.
            double[] z = { 0, 0, 0, 0, 5, 10, 5, 0, 0, 0, 10, 10 };
            var mesh = Host.Grid(3, 4, 10, (x, y) => z[(int)(x / 10) * 4 + (int)(y / 10)]);
            var c = Host.Solve<CastorMeshShortestWalkComponent>(("Mesh", mesh), ("Threshold", 50.0), ("Resolution", 10.0), ("Start", 0.0), ("End", 11.0));
            Assert.Equal(new[] { 0.0, 1, 6, 11 }, c.Items<double>("Path Indices"));
        }

        [Fact]
        public void ShortestWalk_IsBlockedByTheSlopeThreshold()
        {
            // Cell 10; each step's grade in percent, 100 x rise / plan run, against Threshold.
            List<double> Walk(Mesh m, double t, double start, double end) => Host.Solve<CastorMeshShortestWalkComponent>(("Mesh", m),
                ("Threshold", t), ("Resolution", 10.0), ("Start", start), ("End", end)).Items<double>("Path Indices");
            // A 5 x 3 ramp rising 2 a column (20 %, and 14 % on the diagonals): no walk keeps under 8 %.
            Assert.Empty(Walk(Host.Grid(5, 3, 10, (x, y) => x / 5), 8, 1, 13));
            // 3 x 3, a wall of 5 across x = 10 (vertices 3, 4, 5), walk 0 -> 6: 50 % straight, 35 % diagonally.
            var wall = Host.Grid(3, 3, 10, (x, y) => x == 10 ? 5 : 0);
            Assert.Equal(new[] { 0.0, 4, 6 }, Walk(wall, 40, 0, 6)); // only the diagonals climb
            Assert.Equal(new[] { 0.0, 3, 6 }, Walk(wall, 60, 0, 6)); // straight over
            // 9 x 5, a wall of 5 on column 4 open at the north row only: 0 -> 40 by the eight diagonals through the gap.
            var gap = Host.Grid(9, 5, 10, (x, y) => x == 40 && y < 40 ? 5 : 0);
            Assert.Equal(new[] { 0.0, 6, 12, 18, 24, 28, 32, 36, 40 }, Walk(gap, 8, 0, 40));
        }

        [Fact]
        public void SlopeAnalysis_GivesEachFaceSlopeAndClipsTheSteepOne()
        {
            // 3 x 2 grid: face 0 (x 0..1) flat, face 1 (x 1..2) rising 1 in 1: 0% / 0 deg and 100% / 45 deg.
            // Threshold 40 keeps face 0 only; Compact leaves its 4 vertices.
            var mesh = Host.Grid(3, 2, 1, (x, y) => x == 2 ? 1 : 0);
            var c = Host.Solve<CastorMeshSlopeAnalysisComponent>(("Mesh", mesh), ("Threshold", 40.0));
            Near(new[] { 0.0, 100 }, c.Items<double>("Percent Slope"));
            Near(new[] { 0.0, 45 }, c.Items<double>("Degree Slope"));
            var clipped = c.Item<Mesh>("Clipped Mesh");
            Assert.Equal(1, clipped.Faces.Count);
            Assert.Equal(4, clipped.Vertices.Count);
            Assert.All(clipped.Vertices, v => Assert.Equal(0, v.Z));
        }

        [Fact]
        public void SlopeAnalysis_ClipsAtTheThreshold_ReadsTriangles_AndSkipsAFacelessMesh()
        {
            var mesh = Host.Grid(3, 2, 1, (x, y) => x == 2 ? 1 : 0);
            int Kept(double t) => Host.Solve<CastorMeshSlopeAnalysisComponent>(("Mesh", mesh), ("Threshold", t)).Item<Mesh>("Clipped Mesh").Faces.Count;
            Assert.Equal(2, Kept(100 + 1e-9)); // the 100% face is kept at or below the threshold
            Assert.Equal(1, Kept(100 - 1e-9)); // and cut just above it

            // A triangle rising 3 over 4 (normal from AB x AC): 75%, atan(0.75) = 36.87 deg.
            var tri = new Mesh();
            tri.Vertices.Add(new Point3d(0, 0, 0)); tri.Vertices.Add(new Point3d(4, 0, 3)); tri.Vertices.Add(new Point3d(0, 4, 0));
            tri.Faces.AddFace(0, 1, 2);
            var c = Host.Solve<CastorMeshSlopeAnalysisComponent>(("Mesh", tri), ("Threshold", 80.0));
            Near(new[] { 75.0 }, c.Items<double>("Percent Slope"));
            Near(new[] { Math.Atan(0.75) * 180 / Math.PI }, c.Items<double>("Degree Slope"));
            Assert.Equal(1, c.Item<Mesh>("Clipped Mesh").Faces.Count);

            // No faces: empty slope lists and an empty mesh.
            var none = new Mesh();
            none.Vertices.Add(new Point3d(0, 0, 0));
            c = Host.Solve<CastorMeshSlopeAnalysisComponent>(("Mesh", none), ("Threshold", 8.0));
            Assert.Empty(c.Items<double>("Percent Slope"));
            Assert.Equal(0, c.Item<Mesh>("Clipped Mesh").Vertices.Count);
        }

        [Fact]
        public void RelativeElevation_ComparesEachFaceWithItsGridNeighbours()
        {
            // Bump grid: 4 columns, 3 rows, average spacing 5 / 5 = 1, distance 1 -> 1 cell.
            // Circle of faces (rows 2, cols 3): faces 0, 1, 4, 5 have 2 neighbours, 2 and 3 have 3.
            // Face 2 (height 1) sees faces 0 (1), 3 (1), 4 (0): mean 2/3; face 4 (0) sees 5 (0), 2 (1): mean 0.5.
            var c = Host.Solve<CastorRelativeElevationComponent>(("Mesh", Bump()), ("Distance", 1.0));
            Near(new[] { 2.0, 2, 3, 3, 2, 2 }, c.Items<double>("Count"));
            Near(new[] { 1.0, 1, 2 / 3.0, 2 / 3.0, 0.5, 0.5 }, c.Items<double>("Mean"));
            Near(new[] { 0.0, 0, 1 / 3.0, 1 / 3.0, -0.5, -0.5 }, c.Items<double>("Difference"));
            Near(new[] { 0.0, 0, 1, 1, 1, 1 }, c.Items<double>("Range"));
            Near(new[] { 1.0, 1, 1, 1, 1, 1 }, c.Items<double>("Max"));
            Near(new[] { 1.0, 1, 0, 0, 0, 0 }, c.Items<double>("Min"));
            // The bump a million units up, as in a model in millimetres: the same minima a million higher.
            c = Host.Solve<CastorRelativeElevationComponent>(("Mesh", Host.Grid(4, 3, 1, (x, y) => 1e6 + (x == 1 && y == 1 ? 4 : 0))), ("Distance", 1.0));
            Near(new[] { 1e6 + 1, 1e6 + 1, 1e6, 1e6, 1e6, 1e6 }, c.Items<double>("Min"));
        }

        [Fact]
        public void RelativeElevation_SearchesGridSquaresCirclesVerticesAndTinRings()
        {
            List<double> Run(Mesh m, string output, double d, bool faces, bool circle) =>
                Host.Solve<CastorRelativeElevationComponent>(("Mesh", m), ("Distance", d), ("Use Faces", faces), ("Neighborhood", circle)).Items<double>(output);

            // Square of faces: face 2 sees 0, 1, 3, 4, 5 (mean 3/5); face 0 sees 1, 2, 3 (mean 1).
            Assert.Equal(5, Run(Bump(), "Count", 1, true, false)[2]);
            Assert.Equal(0.6, Run(Bump(), "Mean", 1, true, false)[2], 9);
            Assert.Equal(3, Run(Bump(), "Count", 1, true, false)[0]);

            // Circle of vertices (index r + 3c): the bump (4) sees 1, 3, 5, 7 all 0 (difference 4);
            // vertex 1 sees 0, 2 and the bump (mean 4/3); corner 0 sees 1 and 3.
            var diff = Run(Bump(), "Difference", 1, false, true);
            var count = Run(Bump(), "Count", 1, false, true);
            Assert.Equal(new[] { 2.0, 3, 2, 3, 4, 3 }, count.Take(6));
            Assert.Equal(4, diff[4], 9);
            Assert.Equal(-4 / 3.0, diff[1], 9);

            // Square of vertices: corner 0 sees 1, 3 and the bump; the bump sees all 8 round it.
            count = Run(Bump(), "Count", 1, false, false);
            Assert.Equal(3, count[0]);
            Assert.Equal(8, count[4]);
            Assert.Equal(4 / 3.0, Run(Bump(), "Mean", 1, false, false)[0], 9);

            // A 7 x 7 grid of cell 10 (spacing 120 / 12 = 10), flat but for 24 at the centre vertex 24. Distance 30 is
            // 3 cells: the 28 vertices within 3 of it. Distance 100 is 10 cells, more than rows and columns: every
            // other vertex, 48, the centre left out, so its difference is 24.
            var spike = Host.Grid(7, 7, 10, (x, y) => x == 30 && y == 30 ? 24 : 0);
            Assert.Equal(28, Run(spike, "Count", 30, false, true)[24]);
            Assert.Equal(48, Run(spike, "Count", 100, false, true)[24]);
            Assert.Equal(24, Run(spike, "Difference", 100, false, true)[24], 9);
            // Distance 0.3 -> 0 cells: the point itself only.
            Assert.Equal(1, Run(Bump(), "Count", 0.3, true, true)[2]);
            Assert.Equal(0, Run(Bump(), "Difference", 0.3, true, true)[2], 9);

            // TIN (8 faces, not a 3 x 3 grid's 4), spacing 1, rings out to 1.2 in plan: face 0 (height 1/3)
            // reaches faces 1, 3 (2/3) and, a ring further, 2 (1/3) and 4 (4/3), but not 6, 1.41 away (mean 3/4);
            // face 1 (2/3) reaches 0 (1/3), 4 (4/3), 3 (2/3) and 5 (5/3) (mean 1).
            Near(new[] { 4.0, 4 }, Run(Tin(), "Count", 1.2, true, true).Take(2));
            Near(new[] { 0.75, 1 }, Run(Tin(), "Mean", 1.2, true, true).Take(2));
            // Within 0.3 nothing: count 0, the own height as mean, max and min, so range 0.
            Assert.Equal(0, Run(Tin(), "Count", 0.3, true, true)[0]);
            Assert.Equal(1 / 3.0, Run(Tin(), "Mean", 0.3, true, true)[0], 9);
            Assert.Equal(0, Run(Tin(), "Range", 0.3, true, true)[0], 9);
        }

        [Fact]
        public void Viewshed_SeesUpToTheRidgeAndNotBeyond()
        {
            // Eye at (0.5, 0.5) + 1.5, offset 0.5: face 0 is under the eye and skipped; faces 1-3 and
            // the near side of the ridge (face 4, centre height 2.5) are seen; faces 5-9 lie behind it.
            var c = Host.Solve<CastorViewshedComponent>(("Mesh", Ridge(5)), ("Point", new Point3d(0.5, 0.5, 0)), ("Offset", 0.5));
            var seen = c.Items<Point3d>("Visible_Points");
            Assert.Equal(new[] { new Point3d(1.5, 0.5, 0), new Point3d(2.5, 0.5, 0), new Point3d(3.5, 0.5, 0), new Point3d(4.5, 0.5, 2.5) }, seen);
            var visible = c.Item<Mesh>("Output Mesh");
            Assert.Equal(4, visible.Faces.Count);
            Assert.Equal(10, visible.Vertices.Count);
            Assert.Equal(20, c.Item<Mesh>("TIN Mesh").Faces.Count);
        }

        [Fact]
        public void Viewshed_IsClearOnFlatGround_WithinMaxDistance_AndShortLinesPass()
        {
            List<Point3d> Seen(Mesh m, params (string, object)[] more) => Host.Solve<CastorViewshedComponent>(
                new[] { ("Mesh", (object)m), ("Point", new Point3d(0.5, 0.5, 0)) }.Concat(more).ToArray()).Items<Point3d>("Visible_Points");
            Assert.Equal(9, Seen(Ridge(0), ("Offset", 0.5)).Count);               // flat: faces 1-9 all seen
            Assert.Equal(2, Seen(Ridge(0), ("Offset", 0.5), ("Distance", 3.2)).Count); // faces 1, 2 (3 is 3.35 away)
            Assert.Equal(9, Seen(Ridge(5), ("Offset", 5.0)).Count);               // every line under 2 x 5 is accepted unchecked

            // Vertices: x = 0..5 (both rows, ridge top included) are seen, none behind; no output mesh.
            var c = Host.Solve<CastorViewshedComponent>(("Mesh", Ridge(5)), ("Point", new Point3d(0.5, 0.5, 0)), ("Offset", 0.5), ("Use Faces", false));
            var seen = c.Items<Point3d>("Visible_Points");
            Assert.Equal(12, seen.Count);
            Assert.All(seen, p => Assert.True(p.X <= 5));
            Assert.Equal(0, c.Item<Mesh>("Output Mesh").Faces.Count);
        }

        // One search face centred at (1, 1); context 11 x 2 at cell 2 (x 0..20, y 0..2).
        private static CastorViewshedRangeComponent Range(double ridge, params (string, object)[] more)
        {
            var search = Host.Grid(2, 2, 2, (x, y) => 0);
            var context = Host.Grid(11, 2, 2, (x, y) => x == 10 ? ridge : 0);
            return Host.Solve<CastorViewshedRangeComponent>(new[] { ("Search Mesh", (object)search), ("Context Mesh", context) }.Concat(more).ToArray());
        }

        [Fact]
        public void VisibilityAtDistance_CountsTheRingAndScalesByTheBoundary()
        {
            // Ring 16 +- 3 from (1, 1) in plan: context vertices at x = 14, 16, 18 on both rows (6), all seen
            // on flat ground. Near the corner dX = dY = 1/16, so the factor is
            // 1 - (2 acos(1/16) + pi/2 cap) / 6.28318 = 0.2699; the counts stay unscaled.
            var c = Range(0, ("Distance", 16.0), ("Threshold", 3.0));
            double f = 1 - (2 * Math.Acos(1 / 16.0) + 1.570795) / 6.28318;
            Assert.Equal(0.2699, f, 4);
            Near(new[] { 6.0 }, c.Items<double>("NeighborCount"));
            Near(new[] { 6.0 }, c.Items<double>("VisibleNeighborCount"));
            Near(new[] { f }, c.Items<double>("BoundaryAdjustment"));
            Near(new[] { f }, c.Items<double>("Ratio"));
        }

        [Fact]
        public void VisibilityAtDistance_BlockedByARidge_ClearOtherwise_AndTheBoundaryFactor()
        {
            // A ridge of 10 at x = 10 hides all 6 ring vertices (the first hit is over 5 from each).
            var c = Range(10, ("Distance", 16.0), ("Threshold", 3.0));
            Near(new[] { 6.0 }, c.Items<double>("NeighborCount"));
            Near(new[] { 0.0 }, c.Items<double>("VisibleNeighborCount"));
            Near(new[] { 0.0 }, c.Items<double>("Ratio"));

            // Without the boundary adjustment the flat ring is fully seen and no factor is given.
            c = Range(0, ("Distance", 16.0), ("Threshold", 3.0), ("Adjust Boundary", false));
            Near(new[] { 1.0 }, c.Items<double>("Ratio"));
            Assert.Empty(c.Items<double>("BoundaryAdjustment"));

            // Flat 21 x 21 ground of cell 10, from its centre vertex, eye 1.5 up: the 56 vertices 95..105 away are all
            // seen, the ray meeting the ground at each.
            var flat = Host.Grid(21, 21, 10, (x, y) => 0);
            var centre = Host.Grid(2, 2, 1, (x, y) => 0);
            centre.Transform(Transform.Translation(new Vector3d(100, 100, 0)));
            c = Host.Solve<CastorViewshedRangeComponent>(("Search Mesh", centre), ("Context Mesh", flat), ("Distance", 100.0),
                ("Threshold", 5.0), ("Use Faces", false), ("Adjust Boundary", false));
            Near(new[] { 56.0 }, c.Items<double>("NeighborCount").Take(1));
            Near(new[] { 56.0 }, c.Items<double>("VisibleNeighborCount").Take(1));

            // Horizon 0.9 (ring 0.3..1.5): the 4 corners of the first cell, 1.41 away, all seen; the point is
            // over one horizon from every edge (1 / 0.9 clamps to 1), so the factor is 1.
            c = Range(0, ("Distance", 0.9), ("Threshold", 0.6));
            Near(new[] { 4.0 }, c.Items<double>("VisibleNeighborCount"));
            Near(new[] { 1.0 }, c.Items<double>("BoundaryAdjustment"));
            Near(new[] { 1.0 }, c.Items<double>("Ratio"));
        }

        [Fact]
        public void Twi_TakesLogOfFaceAccumulationOverSlope()
        {
            // 3 x 2 grid, faces (0,1,3,2) and (2,3,5,4): mean accumulations 2 and 4. Slope 45 gives
            // ln(2 / 1); slope 0 is raised to the 0.001 degree minimum. Normalised between them: 0 and 1.
            var mesh = Host.Grid(3, 2, 1, (x, y) => 0);
            var c = Host.Solve<TopographicWetnessIndexComponent>(("Mesh", mesh), ("Accumulation", new[] { 1.0, 1, 3, 3, 5, 5 }), ("Slope", new[] { 45.0, 0 }));
            Near(new[] { Math.Log(2), Math.Log(4 / Math.Tan(0.001 * Math.PI / 180)) }, c.Items<double>("TWI"));
            Near(new[] { 0.0, 1 }, c.Items<double>("Normalized TWI"));
            // A triangle averages its three corners: (1 + 9 + 2) / 3 = 4 at slope 45.
            var triangle = new Mesh();
            triangle.Vertices.AddVertices(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(0, 10, 10) });
            triangle.Faces.AddFace(0, 1, 2);
            c = Host.Solve<TopographicWetnessIndexComponent>(("Mesh", triangle), ("Accumulation", new[] { 1.0, 9, 2 }), ("Slope", new[] { 45.0 }));
            Near(new[] { Math.Log(4) }, c.Items<double>("TWI"));
        }

        [Fact]
        public void Twi_NormalisesBetweenThePercentiles()
        {
            // 5 x 2 grid, 4 faces, accumulation 1 everywhere; slopes atan(e^-k) give raw TWI k = 2, 0, 3, 1.
            var mesh = Host.Grid(5, 2, 1, (x, y) => 0);
            var slopes = new[] { 2.0, 0, 3, 1 }.Select(k => Math.Atan(Math.Exp(-k)) * 180 / Math.PI).ToList();
            List<double> Norm(Interval d) => Host.Solve<TopographicWetnessIndexComponent>(("Mesh", mesh),
                ("Accumulation", Enumerable.Repeat(1.0, 10).ToList()), ("Slope", slopes), ("Domain", d)).Items<double>("Normalized TWI");
            // 0.25..0.75 of 4: sorted[1] = 1 to sorted[3] = 3; 0 clamps to 0.
            Near(new[] { 0.5, 0, 1, 0 }, Norm(new Interval(0.25, 0.75)));
            // -1..2 reads as 0..1: sorted[0] = 0 to the last, sorted[3] = 3.
            Near(new[] { 2 / 3.0, 0, 1, 1 / 3.0 }, Norm(new Interval(-1, 2)));
        }

        private static void Rejects<T>(string message, params (string, object)[] inputs) where T : GH_Component, new()
        {
            var c = Host.Solve<T>(inputs);
            var level = c is CastorViewshedRangeComponent ? GH_RuntimeMessageLevel.Warning : GH_RuntimeMessageLevel.Error;
            Assert.Equal(new[] { message }, c.RuntimeMessages(level));
            Assert.All(c.Params.Output, p => Assert.Empty(p.VolatileData));
        }

        [Fact]
        public void EveryComponentRejectsItsOwnBadInputs_AndTheHostWarnsOfUnsetOnes()
        {
            var m = Host.Grid(2, 2, 10, (x, y) => 0);
            Curve crv = new PolylineCurve(new[] { new Point3d(1, 1, 0), new Point3d(9, 9, 0) });
            var curve = ("Curves", (object)crv);
            var mesh = ("Mesh", (object)m);

            Rejects<CastorCompositeMeshComponent>("Spacing must be greater than 0.1", mesh, curve, ("Spacing", 0.05));
            Rejects<CastorCompositeMeshComponent>("Threshold must be greater than 0.1", mesh, curve, ("Threshold", 0.05));
            Rejects<CastorCompositeMeshComponent>("Slope angle must be less than 90.", mesh, curve, ("Slope", 90.0));
            Rejects<CastorDisplayMeshComponent>("Number of colors must match the number of mesh faces.", mesh, ("Colors", new[] { Color.Red, Color.Blue }));
            Rejects<CastorGeomorphonAnalysisComponent>("Radius must be greater than zero", mesh, ("Max Radius", 0.0));
            Rejects<CastorGeomorphonAnalysisComponent>("Threshold must be greater than zero", mesh, ("Threshold", 0.0));
            Rejects<CastorGradeCurveComponent>("Resolution must be greater than zero", curve, ("Control Points", new Point3d(1, 1, 0)), ("Resolution", 0.0));
            Rejects<CastorMeshEditCurveComponent>("Slope angle must be less than 90.", mesh, curve, ("Slope", 90.0));
            Rejects<GenerateMeshFromCurvesComponent>("Resolution must be greater than zero", curve, ("Resolution", 0.0));
            Rejects<CastorMeshEditCurveComponent>("Options input must be 0, 1, or 2.", mesh, curve, ("Options", 3.0));
            Rejects<CastorMeshMatchCurveComponent>("Spacing must be 0.1 units or greater.", mesh, curve, ("Spacing", 0.1));
            Rejects<CastorMeshMatchCurveOptimizedComponent>("Spacing must be 0.1 units or greater.", mesh, curve, ("Spacing", 0.1));
            Rejects<CastorMeshShortestWalkComponent>("Threshold must be greater than or equal to zero", mesh, ("Threshold", 0.0), ("Resolution", 10.0), ("Start", 0.0), ("End", 3.0));
            Rejects<CastorMeshSlopeAnalysisComponent>("Threshold must be greater than or equal to zero", mesh, ("Threshold", 0.0));
            Rejects<CastorRelativeElevationComponent>("Search distance must be greater than zero", mesh, ("Distance", 0.0));
            var point = ("Point", (object)new Point3d(5, 5, 0));
            Rejects<CastorViewshedComponent>("View height must be greater than zero", mesh, point, ("Height", 0.05));
            Rejects<CastorViewshedComponent>("Max distance must be equal to or greater than zero", mesh, point, ("Distance", -1.0));
            Rejects<CastorViewshedComponent>("Mesh collision line offset must be equal to or greater than zero", mesh, point, ("Offset", -1.0));
            var meshes = new[] { ("Search Mesh", (object)m), ("Context Mesh", m) };
            Rejects<CastorViewshedRangeComponent>("Horizon distance must be greater than zero", meshes.Append(("Distance", 0.0)).ToArray());
            Rejects<CastorViewshedRangeComponent>("View height must be greater than or equal to zero", meshes.Append(("Height", -1.0)).ToArray());
            Rejects<CastorViewshedRangeComponent>("Threshold must be greater than zero", meshes.Append(("Threshold", 0.0)).ToArray());
            var twi = new[] { mesh, ("Accumulation", (object)new[] { 1.0, 1, 1, 1 }), ("Slope", new[] { 45.0 }) };
            Rejects<TopographicWetnessIndexComponent>("Domain is invalid.", twi.Append(("Domain", new Interval(0.5, 0.5))).ToArray());
            Rejects<TopographicWetnessIndexComponent>("Domain is invalid.", twi.Append(("Domain", new Interval(0.9, 0.1))).ToArray());

            // A required input left unset: the host's warning, no solve, no output.
            var c = Host.Solve<CastorMeshSlopeAnalysisComponent>(("Threshold", 8.0));
            Assert.Equal(new[] { "Input parameter Mesh failed to collect data" }, c.Warnings());
            Assert.Empty(c.Errors());
            Assert.All(c.Params.Output, p => Assert.Empty(p.VolatileData));
            var walk = Host.Solve<CastorMeshShortestWalkComponent>(mesh, ("Start", 0.0), ("End", 3.0));
            Assert.Equal(new[] { "Input parameter Resolution failed to collect data" }, walk.Warnings());
            Assert.Empty(walk.Out("Path"));
        }
    }
}
