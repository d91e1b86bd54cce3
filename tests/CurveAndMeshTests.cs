using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;
using Xunit;

namespace CastorPlugin.Tests
{
    /// <summary>The curve and mesh editing components, with results worked out by hand from their code.</summary>
    public class CurveAndMeshTests
    {
        /// <summary>A polyline curve through the points given as x, y, z triples.</summary>
        private static PolylineCurve Pl(params double[] c) =>
            new PolylineCurve(Enumerable.Range(0, c.Length / 3).Select(i => new Point3d(c[3 * i], c[3 * i + 1], c[3 * i + 2])).ToArray());

        private static List<Point3d> Pts(Curve curve) => curve.ControlPolygon().ToList();

        private static void Close(IEnumerable<double> actual, params double[] expected) => Host.Near(expected, actual, 6);

        private static void Close(Point3d actual, double x, double y, double z)
        {
            Assert.Equal(x, actual.X, 6); Assert.Equal(y, actual.Y, 6); Assert.Equal(z, actual.Z, 6);
        }

        [Fact]
        public void CompositeMesh_ReplacesTheGridNearTheCurveWithATin()
        {
            // Flat 5x5 grid (cell 10) and a curve at z 11 from (20,15) to (20,25), spaced 5: points y = 15, 20, 25.
            // Threshold 6 drops (20,10), (20,20), (20,30); vertices 6 to 12 (Distance) from a curve point join the TIN,
            // clamped to a 45 degree cone: (10,20) and (30,20), 10 away, rise to 11 - 10 = 1; the corners, 11.18 away, stay at 0.
            var c = Host.Solve<CastorCompositeMeshComponent>(("Mesh", Host.Grid(5, 5, 10, (x, y) => 0)),
                ("Curves", Pl(20, 15, 11, 20, 25, 11)), ("Spacing", 5.0), ("Threshold", 6.0), ("Slope", 45.0), ("Distance", 12.0));
            Assert.Empty(c.Errors());
            var tin = c.Item<Mesh>("TIN Mesh");
            Close(tin.Vertices.Select(p => p.Z), 0, 1, 0, 0, 1, 0, 11, 11, 11);
            Assert.Equal(10, tin.Faces.Count);
            // The grid keeps 22 vertices: 8 whole quads and 4 triangles where one corner went.
            var grid = c.Item<Mesh>("Grid Mesh");
            Assert.Equal(22, grid.Vertices.Count);
            Assert.Equal(8, grid.Faces.Count(f => f.IsQuad));
            Assert.Equal(4, grid.Faces.Count(f => f.IsTriangle));
            Assert.Equal(1, grid.Vertices.First(p => p.X == 10 && p.Y == 20).Z, 6);
            // Combined: the six border vertices shared by TIN and grid are welded: 9 + 22 - 6 vertices, 10 + 12 faces.
            var combined = c.Item<Mesh>("Composite Mesh");
            Assert.Equal(25, combined.Vertices.Count);
            Assert.Equal(22, combined.Faces.Count);
        }

        [Fact]
        public void CompositeMesh_ACurveShorterThanSpacingGivesItsEnds_AndCurvesOffTheMeshWarn()
        {
            // A curve 3 long at Spacing 5 stands as its two ends, both in the TIN.
            var c = Host.Solve<CastorCompositeMeshComponent>(("Mesh", Host.Grid(5, 5, 10, (x, y) => 0)),
                ("Curves", Pl(20, 15, 11, 20, 18, 11)), ("Spacing", 5.0), ("Threshold", 6.0), ("Slope", 45.0), ("Distance", 12.0));
            Assert.Empty(c.Errors());
            var tin = c.Item<Mesh>("TIN Mesh").Vertices.ToList();
            Assert.Contains(new Point3d(20, 15, 11), tin);
            Assert.Contains(new Point3d(20, 18, 11), tin);
            // A curve beyond the mesh has no point to combine with it.
            c = Host.Solve<CastorCompositeMeshComponent>(("Mesh", Host.Grid(5, 5, 10, (x, y) => 0)), ("Curves", Pl(100, 100, 0, 110, 100, 0)));
            Assert.Empty(c.Errors());
            Assert.Equal(new[] { "No curve points lie within the mesh bounds." }, c.Warnings());
        }

        [Fact]
        public void MeshFromCurves_TriangulatesTheResampledCurves()
        {
            // Two 20-long contours, Resolution 4: 5 points each, x = 0..20 at z 0 and x = 2.5..22.5 at z 5.
            // Two staggered rows of five points: 2 * 10 - 2 - 10 (all on the hull) = 8 triangles.
            var c = Host.Solve<GenerateMeshFromCurvesComponent>(
                ("Curves", new List<Curve> { Pl(0, 0, 0, 20, 0, 0), Pl(2.5, 10, 5, 22.5, 10, 5) }), ("Resolution", 4.0));
            var mesh = c.Item<Mesh>("Mesh");
            Assert.Equal(10, mesh.Vertices.Count);
            Assert.Equal(8, mesh.Faces.Count);
            Assert.Equal(5, mesh.Vertices.Count(p => p.Y == 0 && p.Z == 0));
            Assert.Equal(5, mesh.Vertices.Count(p => p.Y == 10 && p.Z == 5));
            // A curve 3 long, under Resolution 4, keeps its two ends.
            c = Host.Solve<GenerateMeshFromCurvesComponent>(("Curves", new List<Curve> { Pl(0, 0, 0, 20, 0, 0), Pl(2.5, 10, 5, 22.5, 10, 5),
                Pl(10, 20, 8, 13, 20, 8) }), ("Resolution", 4.0));
            Assert.Empty(c.Errors());
            Assert.Equal(12, c.Item<Mesh>("Mesh").Vertices.Count);
            Assert.Contains(new Point3d(13, 20, 8), c.Item<Mesh>("Mesh").Vertices);
        }

        [Fact]
        public void MeshEditCurve_CutsAndFillsAlongTheCurveAtTheSlope()
        {
            // Columns x = 0..60 at heights 0, 25, 30, -6, 40, 30, 100; a curve at z 10 along x = 20, slope 45 degrees
            // (rise 1 per unit), Distance 30. Allowed difference = |x - 20|: 0 stays (10 < 20), 25 cut to 20, 30 to 10,
            // -6 filled to 0, 40 cut to 30 (20 away in plan, though 36 away in 3D), 30 stays (20 < 30); x = 60 is
            // beyond the distance and keeps 100.
            double[] h = { 0, 25, 30, -6, 40, 30, 100 };
            var c = Host.Solve<CastorMeshEditCurveComponent>(("Mesh", Host.Grid(7, 2, 10, (x, y) => h[(int)(x / 10)])),
                ("Curves", Pl(20, -10, 10, 20, 20, 10)), ("Slope", 45.0), ("Distance", 30.0));
            var mesh = c.Item<Mesh>("Mesh");
            Assert.Equal(14, mesh.Vertices.Count);
            Assert.Equal(6, mesh.Faces.Count);
            Close(mesh.Vertices.Where(p => p.Y == 0).Select(p => p.Z), 0, 20, 10, 0, 30, 30, 100);
            Close(mesh.Vertices.Where(p => p.Y == 10).Select(p => p.Z), 0, 20, 10, 0, 30, 30, 100);
        }

        [Fact]
        public void MeshEditCurve_ReachesVerticesBetweenTheCurveSamplesAndWithinItsWidth()
        {
            // Flat grid at 0 (cell 10), Distance 3, slope 45: the curve samples lie 10 apart. A curve at z 10 along
            // y = 2 from x 5 to 55 is 2 from the vertices x = 10..50 of row 0, though 5.4 from its nearest sample:
            // they rise to 10 - 2 = 8.
            var c = Host.Solve<CastorMeshEditCurveComponent>(("Mesh", Host.Grid(7, 2, 10, (x, y) => 0)),
                ("Curves", Pl(5, 2, 10, 55, 2, 10)), ("Slope", 45.0), ("Distance", 3.0));
            Close(c.Item<Mesh>("Mesh").Vertices.Select(p => p.Z), 0, 0, 8, 0, 8, 0, 8, 0, 8, 0, 8, 0, 0, 0);
            // A curve 20 wide along y = -10 takes row 0, at the edge of its width, to its own height.
            c = Host.Solve<CastorMeshEditCurveComponent>(("Mesh", Host.Grid(7, 2, 10, (x, y) => 0)),
                ("Curves", Pl(0, -10, 10, 60, -10, 10)), ("Width", 20.0), ("Slope", 45.0), ("Distance", 3.0));
            Close(c.Item<Mesh>("Mesh").Vertices.Select(p => p.Z), 10, 0, 10, 0, 10, 0, 10, 0, 10, 0, 10, 0, 10, 0);
        }

        [Fact]
        public void MeshEditCurve_VerticesUnderASlopedCurveTakeItsHeight()
        {
            // A flat 9 x 9 grid at 100 (cell 10) under the line (5,40,100)-(85,40,140), a 50 % grade: each vertex on the
            // line's row takes the line's height above it, 100 + (x - 5) / 2, found in plan.
            var c = Host.Solve<CastorMeshEditCurveComponent>(("Mesh", Host.Grid(9, 9, 10, (x, y) => 100)),
                ("Curves", Pl(5, 40, 100, 85, 40, 140)), ("Slope", 30.0), ("Distance", 20.0));
            var row = c.Item<Mesh>("Mesh").Vertices.Where(p => p.Y == 40 && p.X > 0).ToList();
            Close(row.Select(p => p.Z), row.Select(p => 100 + (p.X - 5) / 2).ToArray());
        }

        [Fact]
        public void DisplayMesh_GivesEachFaceItsOwnVerticesAndColour()
        {
            // Two quads and a triangle: 4 + 4 + 3 unshared vertices, each face's vertices in its colour.
            var mesh = Host.Grid(3, 2, 1, (x, y) => x);
            mesh.Faces.AddFace(0, 3, 4);
            var colours = new List<Color> { Color.Red, Color.Lime, Color.Blue };
            var c = Host.Solve<CastorDisplayMeshComponent>(("Mesh", mesh), ("Colors", colours));
            var shown = c.Item<Mesh>("Mesh");
            Assert.Equal(11, shown.Vertices.Count);
            Assert.Equal(3, shown.Faces.Count);
            Assert.Equal(11, shown.VertexColors.Count);
            var expected = new[] { 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2 }.Select(i => colours[i].ToArgb());
            Assert.Equal(expected, Enumerable.Range(0, 11).Select(i => shown.VertexColors[i].ToArgb()));
            Assert.Equal(new[] { mesh.Vertices[0], mesh.Vertices[3], mesh.Vertices[4] }, shown.Vertices.Skip(8));
            // One colour short: the component's own error, no mesh.
            c = Host.Solve<CastorDisplayMeshComponent>(("Mesh", mesh), ("Colors", colours.Take(2).ToList()));
            Assert.Equal(new[] { "Number of colors must match the number of mesh faces." }, c.Errors());
            Assert.Empty(c.Out("Mesh"));
        }

        [Fact]
        public void MeshContours_GiveClosedRingsOnAPyramidAndDrawThem()
        {
            // Pyramid on a 5x5 grid (cell 10): apex 20 at (20,20), inner ring 10, rim 0. Interval 5, every 2nd major:
            // levels 0, 5, 10, 15, 20. Level 0 runs along the rim (cutting the corners): 12 nodes; 5: 12 nodes;
            // 10: the diamond through the inner ring's edge midpoints: 4 nodes; 15: 4 nodes; 20 touches the apex only.
            var pyramid = Host.Grid(5, 5, 10, (x, y) => 20 - Math.Max(Math.Abs(x - 20), Math.Abs(y - 20)));
            var c = Host.Solve<CastorGenerateMeshContoursComponent>(("Mesh", pyramid), ("Major Contour Interval", 2.0),
                ("Contour Interval", 5.0));
            var major = c.Items<Curve>("Major");
            var minor = c.Items<Curve>("Minor");
            Assert.Equal(new[] { 0.0, 10 }, major.Select(k => k.PointAtEnd.Z));
            Assert.Equal(new[] { 5.0, 15 }, minor.Select(k => k.PointAtEnd.Z));
            Assert.All(major.Concat(minor), k => Assert.True(k.IsClosed));
            Assert.Equal(new[] { 13, 5 }, major.Select(k => Pts(k).Count));
            Assert.Equal(new[] { 13, 5 }, minor.Select(k => Pts(k).Count));
            Assert.All(Pts(minor[1]), p => Assert.Equal(5, Math.Abs(p.X - 20) + Math.Abs(p.Y - 20), 9));
            // The preview draws majors in dark slate grey at width 2 and minors in grey at width 1 ...
            var d = new DisplayPipeline();
            c.DrawViewportWires(new GH_PreviewArgs(d));
            Assert.Equal(major.Concat(minor), d.DrawnCurves.Select(k => k.Curve));
            Assert.Equal(new[] { (Color.DarkSlateGray, 2), (Color.DarkSlateGray, 2), (Color.Gray, 1), (Color.Gray, 1) },
                d.DrawnCurves.Select(k => (k.Color, k.Thickness)));
            // ... and all in translucent green while selected.
            var doc = new GH_Document();
            doc.AddObject(c, false);
            c.Attributes.Selected = true;
            d = new DisplayPipeline();
            c.DrawViewportWires(new GH_PreviewArgs(d));
            Assert.All(d.DrawnCurves, k => Assert.Equal(Color.FromArgb(100, 0, 150, 0), k.Color));
        }

        [Fact]
        public void MeshContours_NoneAboveTheMaxElevation_AndWithNoBaseElevationTheLevelsCountFromZero()
        {
            // The pyramid raised to 103..123 with Max Elevation 112: levels from 100 every 5 up to 110 only, so the
            // contours at 105 and 110 and none at 115.
            var pyramid = Host.Grid(5, 5, 10, (x, y) => 123 - Math.Max(Math.Abs(x - 20), Math.Abs(y - 20)));
            var c = Host.Solve<CastorGenerateMeshContoursComponent>(("Mesh", pyramid), ("Contour Interval", 5.0), ("Max Elevation", 112.0));
            Assert.Equal(new[] { 105.0, 110 }, c.Items<Curve>("Major").Concat(c.Items<Curve>("Minor")).Select(k => k.PointAtEnd.Z).OrderBy(z => z));
            // Lowered to -20..0 with no Base Elevation, the levels start at -20 (the apex level 0 only touches it).
            pyramid = Host.Grid(5, 5, 10, (x, y) => -Math.Max(Math.Abs(x - 20), Math.Abs(y - 20)));
            c = Host.Solve<CastorGenerateMeshContoursComponent>(("Mesh", pyramid), ("Contour Interval", 5.0));
            Assert.Equal(new[] { -20.0, -15, -10, -5 }, c.Items<Curve>("Major").Concat(c.Items<Curve>("Minor")).Select(k => k.PointAtEnd.Z).OrderBy(z => z));
            // With no Base Elevation the levels are multiples of the interval and every Nth of them counted from 0 is
            // major: at 103..123 every 2.5 with every 4th major, and at 107..133 (inner ring 120) every 5, every 2nd.
            pyramid = Host.Grid(5, 5, 10, (x, y) => 123 - Math.Max(Math.Abs(x - 20), Math.Abs(y - 20)));
            c = Host.Solve<CastorGenerateMeshContoursComponent>(("Mesh", pyramid), ("Major Contour Interval", 4.0), ("Contour Interval", 2.5));
            Assert.Equal(new[] { 110.0, 120 }, c.Items<Curve>("Major").Select(k => k.PointAtEnd.Z));
            Assert.Equal(new[] { 105.0, 107.5, 112.5, 115, 117.5, 122.5 }, c.Items<Curve>("Minor").Select(k => k.PointAtEnd.Z));
            pyramid = Host.Grid(5, 5, 10, (x, y) => 133 - 1.3 * Math.Max(Math.Abs(x - 20), Math.Abs(y - 20)));
            c = Host.Solve<CastorGenerateMeshContoursComponent>(("Mesh", pyramid), ("Major Contour Interval", 2.0), ("Contour Interval", 5.0));
            Assert.Equal(new[] { 110.0, 120, 130 }, c.Items<Curve>("Major").Select(k => k.PointAtEnd.Z));
            Assert.Equal(new[] { 115.0, 125 }, c.Items<Curve>("Minor").Select(k => k.PointAtEnd.Z));
        }

        [Fact]
        public void CurveRelativeToCurve_TakesTheHeightOfTheNearestMatchSample()
        {
            // Match curve (0,0,0)-(30,0,40), 50 long, sampled every 10: x = 0, 6, .., 30 at z = 0, 8, .., 40.
            // Graded curve (2,1)-(22,1) every 5: x = 2, 7, 12, 17, 22 nearest 0, 6, 12, 18, 24; plus height 0.5.
            var c = Host.Solve<CastorCurveMatchGradeComponent>(("Match Curves", Pl(0, 0, 0, 30, 0, 40)),
                ("Curves", Pl(2, 1, 0, 22, 1, 0)), ("Height", 0.5), ("Resolution", 10.0), ("Spacing", 5.0));
            var graded = Pts(c.Item<Curve>("Curves"));
            Close(graded.Select(p => p.X), 2, 7, 12, 17, 22);
            Close(graded.Select(p => p.Z), 0.5, 8.5, 16.5, 24.5, 32.5);
        }

        [Fact]
        public void CurveRelativeToCurve_SamplesReachTheCurveEnd_AndAClosedCurveClosesOnce()
        {
            // Match curve (0,0,0)-(120,0,160), 200 long, sampled every 5: x = 3k at z = 4k. Height 2, Spacing 5: the
            // 100-long line (steps of 0.05 that add up past 1) and the 12-long one (samples at 0, 5, 10, then 12) end at
            // their curve's end, at the height of the nearest sample (x = 99 and 12) plus 2.
            var square = Pl(0, 20, 0, 10, 20, 0, 10, 30, 0, 0, 30, 0, 0, 20, 0);
            var c = Host.Solve<CastorCurveMatchGradeComponent>(("Match Curves", Pl(0, 0, 0, 120, 0, 160)),
                ("Curves", new List<Curve> { Pl(0, 10, 0, 100, 10, 0), Pl(0, 10, 0, 12, 10, 0), square }),
                ("Height", 2.0), ("Resolution", 5.0), ("Spacing", 5.0));
            var graded = c.Items<Curve>("Curves").Select(Pts).ToList();
            Assert.Equal(21, graded[0].Count);
            Close(graded[0].Last(), 100, 10, 134);
            Close(graded[1].Select(p => p.X), 0, 5, 10, 12);
            Close(graded[1].Last(), 12, 10, 18);
            // The closed 40-long square, in steps of 1/8: eight samples, then its first point once, closing it.
            Assert.Equal(9, graded[2].Count);
            Assert.Equal(graded[2][0], graded[2][8]);
        }

        [Fact]
        public void GradeCurve_SplitsAtAMiddleControlPointAndSlopesEachPiece()
        {
            // (0,0)-(20,0) with control points A (0,0,10), M (10,1,14), B (20,0,6): M is 1 off the middle, so the curve
            // splits at 0.5. Each 10-long piece, Resolution 2.5: its start GCP, four samples at 1/4 steps rising
            // linearly, then its end GCP. A curve far from every control point is returned as missing.
            var c = Host.Solve<CastorGradeCurveComponent>(("Curves", new List<Curve> { Pl(0, 0, 0, 20, 0, 0), Pl(0, 50, 0, 20, 50, 0) }),
                ("Control Points", new List<Point3d> { new Point3d(0, 0, 10), new Point3d(10, 1, 14), new Point3d(20, 0, 6) }),
                ("Snap Radius", 5.0), ("Resolution", 2.5));
            var graded = c.Items<Curve>("Curves").Select(Pts).ToList();
            Assert.Equal(2, graded.Count);
            Close(graded[0].Select(p => p.X), 0, 2.5, 5, 7.5, 10, 10);
            Close(graded[0].Select(p => p.Z), 10, 11, 12, 13, 14, 14);
            Close(graded[0].Last(), 10, 1, 14);
            Close(graded[1].Select(p => p.X), 10, 12.5, 15, 17.5, 20, 20);
            Close(graded[1].Select(p => p.Z), 14, 12, 10, 8, 6, 6);
            Assert.Equal(50, c.Item<Curve>("Missing Curves").PointAtStart.Y);
        }

        [Fact]
        public void GradeCurve_SplitsAtAControlPointOnALaterSegment()
        {
            // The flat polyline (0,100)-(50,100)-(100,100) has the domain 0..2; the control point (75,100,30) lies at 1.5,
            // three quarters along, so the curve splits there and each piece rises or falls to it from its end's point.
            var c = Host.Solve<CastorGradeCurveComponent>(("Curves", Pl(0, 100, 0, 50, 100, 0, 100, 100, 0)),
                ("Control Points", new List<Point3d> { new Point3d(0, 100, 0), new Point3d(75, 100, 30), new Point3d(100, 100, 0) }),
                ("Snap Radius", 5.0), ("Resolution", 10.0));
            var graded = c.Items<Curve>("Curves").Select(Pts).ToList();
            Assert.Equal(2, graded.Count);
            Close(graded[0].First(), 0, 100, 0);
            Close(graded[0].Last(), 75, 100, 30);
            Assert.All(graded[0], p => Assert.Equal(p.X * 0.4, p.Z, 6));
            Close(graded[1].Last(), 100, 100, 0);
            Assert.All(graded[1], p => Assert.Equal((100 - p.X) * 1.2, p.Z, 6));
        }

        [Fact]
        public void CurveRelativeToMesh_DrapesCurvesAndPolylines()
        {
            // Plane z = 1 + x/5 + y/10 on a 3x3 grid (cell 10).
            var mesh = Host.Grid(3, 3, 10, (x, y) => 1 + x / 5 + y / 10);
            // Curve mode: (1,5)-(19,5), 18 long at spacing 5: 4 divisions, x = 1, 5.5, 10, 14.5, 19; plus height 2.
            var c = Host.Solve<CastorMeshMatchCurveComponent>(("Mesh", mesh), ("Curves", Pl(1, 5, 0, 19, 5, 0)),
                ("Height", 2.0), ("Spacing", 5.0));
            var curve = Pts(c.Item<Curve>("Curves"));
            Close(curve.Select(p => p.X), 1, 5.5, 10, 14.5, 19);
            Close(curve.Select(p => p.Z), 3.7, 4.6, 5.5, 6.4, 7.3);
            // Polyline mode keeps the corner: the 18-long segment gets 3 interior points, the 3-long one none,
            // and the last vertex closes it: 6 points.
            c = Host.Solve<CastorMeshMatchCurveComponent>(("Mesh", mesh), ("Curves", Pl(1, 1, 0, 19, 1, 0, 19, 4, 0)),
                ("Spacing", 5.0), ("Polyline", true));
            curve = Pts(c.Item<Curve>("Curves"));
            Close(curve.Select(p => p.X), 1, 5.5, 10, 14.5, 19, 19);
            Close(curve.Select(p => p.Z), 1.3, 2.2, 3.1, 4.0, 4.9, 5.2);
            // Over two patches, x 0..10 and 30..50: of the samples x = 5, 15, .., 45, the lone hit at 5 is dropped
            // at the miss after it, so one curve runs 35..45 and none bridges the gap.
            var patches = Host.Grid(2, 2, 10, (x, y) => 0);
            var second = Host.Grid(3, 2, 10, (x, y) => 0);
            second.Transform(Transform.Translation(new Vector3d(30, 0, 0)));
            patches.Append(second);
            c = Host.Solve<CastorMeshMatchCurveComponent>(("Mesh", patches), ("Curves", Pl(5, 5, 0, 45, 5, 0)), ("Spacing", 10.0));
            Close(Pts(c.Item<Curve>("Curves")).Select(p => p.X), 35, 45);
        }

        [Fact]
        public void ConstrainedCurveRelativeToMesh_HoldsTheGradeToTheMaximum()
        {
            // Plane z = 1 + x/5 (20 %); the curve drawn (40,5)-(0,5) is turned by Direction to run x = 0..40, spacing
            // 10: draped at 1, 3, 5, 7, 9 plus 0.5. Limit 10 % = 1 per step: from the start it climbs 1 a step.
            var c = Host.Solve<CastorMeshMatchCurveOptimizedComponent>(("Mesh", Host.Grid(5, 2, 10, (x, y) => 1 + x / 5)),
                ("Curves", Pl(40, 5, 0, 0, 5, 0)), ("Height", 0.5));
            var graded = Pts(c.Item<Curve>("Graded Curves"));
            Close(graded.Select(p => p.X), 0, 10, 20, 30, 40);
            Close(graded.Select(p => p.Z), 1.5, 3.5, 5.5, 7.5, 9.5);
            Close(Pts(c.Item<Curve>("Adjusted Curves")).Select(p => p.Z), 1.5, 2.5, 3.5, 4.5, 5.5);
        }


        /// <summary>The faces as sorted corner triples, in sorted order, to compare triangulations.</summary>
        private static string[] Triangles(Mesh mesh) =>
            mesh.Faces.Select(f => string.Join(",", new[] { f.A, f.B, f.C }.OrderBy(i => i))).OrderBy(t => t).ToArray();

        private static string[] Triangles(params int[][] faces) =>
            faces.Select(f => string.Join(",", f.OrderBy(i => i))).OrderBy(t => t).ToArray();

        [Fact]
        public void CompositeMeshAndMeshFromCurves_KeepTheirInputOrderInTheDelaunayMesh()
        {
            // Composite (as in its job test): the TIN's vertices are the six border vertices in grid order, then the
            // curve points; its Delaunay triangles: one below and one above the curve, four on each side.
            var c = Host.Solve<CastorCompositeMeshComponent>(("Mesh", Host.Grid(5, 5, 10, (x, y) => 0)),
                ("Curves", Pl(20, 15, 11, 20, 25, 11)), ("Spacing", 5.0), ("Threshold", 6.0), ("Slope", 45.0), ("Distance", 12.0));
            var tin = c.Item<Mesh>("TIN Mesh");
            double[,] expected = { { 10, 10, 0 }, { 10, 20, 1 }, { 10, 30, 0 }, { 30, 10, 0 }, { 30, 20, 1 }, { 30, 30, 0 },
                { 20, 15, 11 }, { 20, 20, 11 }, { 20, 25, 11 } };
            for (int i = 0; i < 9; i++) Close(tin.Vertices[i], expected[i, 0], expected[i, 1], expected[i, 2]);
            Assert.Equal(Triangles(new[] { 0, 3, 6 }, new[] { 2, 5, 8 }, new[] { 0, 1, 6 }, new[] { 1, 6, 7 }, new[] { 1, 7, 8 },
                new[] { 1, 2, 8 }, new[] { 3, 4, 6 }, new[] { 4, 6, 7 }, new[] { 4, 7, 8 }, new[] { 4, 5, 8 }), Triangles(tin));
            // The composite mesh starts with the TIN's vertices: the grid's copies of the border are welded onto them.
            Assert.Equal(tin.Vertices, c.Item<Mesh>("Composite Mesh").Vertices.Take(9));

            // Mesh From Curves: the lower row's points then the upper row's; each lower pair with the upper point
            // between them, each upper pair with the lower point between them.
            var curves = new List<Curve> { Pl(0, 0, 0, 20, 0, 0), Pl(2.5, 10, 5, 22.5, 10, 5) };
            var mesh = Host.Solve<GenerateMeshFromCurvesComponent>(("Curves", curves), ("Resolution", 4.0)).Item<Mesh>("Mesh");
            Assert.Equal(new[] { 0, 5, 10, 15, 20, 2.5, 7.5, 12.5, 17.5, 22.5 }, mesh.Vertices.Select(p => p.X));
            Assert.Equal(Triangles(Enumerable.Range(0, 4).SelectMany(i => new[] { new[] { i, i + 1, i + 5 }, new[] { i + 5, i + 6, i + 1 } })
                .ToArray()), Triangles(mesh));
            // A closed boundary (5,0)-(15,0)-(10,8) bounds it: its new corner (10,8) comes after the curve points and
            // takes z 5 from the nearest curve point in plan; the unused vertices are dropped.
            curves = new List<Curve> { Pl(0, 0, 0, 20, 0, 0), Pl(2.5, 10, 5, 22.5, 10, 5) };
            mesh = Host.Solve<GenerateMeshFromCurvesComponent>(("Curves", curves), ("Resolution", 4.0),
                ("Boundary", Pl(5, 0, 0, 15, 0, 0, 10, 8, 0, 5, 0, 0))).Item<Mesh>("Mesh");
            Assert.Equal(new[] { new Point3d(5, 0, 0), new Point3d(10, 0, 0), new Point3d(15, 0, 0), new Point3d(10, 8, 5) }, mesh.Vertices);
            Assert.Equal(Triangles(new[] { 0, 1, 3 }, new[] { 1, 2, 3 }), Triangles(mesh));
        }

        [Fact]
        public void MeshEditCurve_CutAndFillOptionsInsideAndOutsideAClosedCurve()
        {
            // Left half of a 5x5 grid at 0, right half at 20; a closed square (5,5)-(35,35) at z 10, slope 45, Distance 20.
            // Checked vertices: (10,20) inside and below, (30,20) inside and above (both flattened to 10),
            // (0,20) outside below and (40,20) outside above, 5 from the curve (held within 5 of it: 5 and 15).
            var mesh = Host.Grid(5, 5, 10, (x, y) => x < 20 ? 0 : 20);
            int[] checkedVertices = { 7, 17, 2, 22 };
            double[] Solve(double options)
            {
                var c = Host.Solve<CastorMeshEditCurveComponent>(("Mesh", mesh), ("Curves", Pl(5, 5, 10, 35, 5, 10, 35, 35, 10, 5, 35, 10, 5, 5, 10)),
                    ("Slope", 45.0), ("Distance", 20.0), ("Options", options));
                return checkedVertices.Select(i => c.Item<Mesh>("Mesh").Vertices[i].Z).ToArray();
            }
            Close(Solve(0), 10, 10, 5, 15);
            // 1 = cut only: nothing is raised.
            Close(Solve(1), 0, 10, 0, 15);
            // 2 = fill only: nothing is lowered.
            Close(Solve(2), 10, 20, 5, 20);
            // Other options, and a slope of 90 degrees, are refused.
            var e = Host.Solve<CastorMeshEditCurveComponent>(("Mesh", mesh), ("Curves", Pl(0, 0, 0, 10, 0, 0)), ("Options", 3.0));
            Assert.Equal(new[] { "Options input must be 0, 1, or 2." }, e.Errors());
            e = Host.Solve<CastorMeshEditCurveComponent>(("Mesh", mesh), ("Curves", Pl(0, 0, 0, 10, 0, 0)), ("Slope", 90.0));
            Assert.Equal(new[] { "Slope angle must be less than 90." }, e.Errors());
            Assert.Empty(e.Out("Mesh"));
        }

        [Fact]
        public void CurveRelativeToMesh_SmoothingAndEndClamping()
        {
            // Columns x = 0..60 at 6, 0, 0, 12, 0, 0, 3; the curve (0,5)-(60,5) samples them at spacing 10, height 1.
            double[] h = { 6, 0, 0, 12, 0, 0, 3 };
            var mesh = Host.Grid(7, 2, 10, (x, y) => h[(int)(x / 10)]);
            double[] Solve(double smoothing, double clamp, Curve curve = null) =>
                Pts(Host.Solve<CastorMeshMatchCurveComponent>(("Mesh", mesh), ("Curves", curve ?? Pl(0, 5, 0, 60, 5, 0)),
                    ("Height", 1.0), ("Spacing", 10.0), ("Smoothing", smoothing), ("Clamp", clamp)).Item<Curve>("Curves"))
                    .Select(p => p.Z).ToArray();
            // Smoothing 20 = 2 neighbours each side, the point itself left out, the window cut short at the ends:
            // averages 0, 6, 4.5, 0, 3.75, 5, 0.
            Close(Solve(20, 0), 1, 7, 5.5, 1, 4.75, 6, 1);
            // Clamp 1: within 2 points of an end, blend back to the mesh by (2 - i) / 2: ends 6 and 3, next 3 and 2.5.
            Close(Solve(20, 1), 7, 4, 5.5, 1, 4.75, 3.5, 4);
            // Clamp 2: the same blend also takes back that share of the height: the ends sit on the mesh.
            Close(Solve(20, 2), 6, 3.5, 5.5, 1, 4.75, 3, 3);
            // A window wider than the curve gives every point the mean, 3.
            Close(Solve(100, 0), 4, 4, 4, 4, 4, 4, 4);
            // No smoothing: the mesh plus 1; beyond the mesh (x = 70..90) the samples miss and are dropped.
            Close(Solve(0, 2, Pl(0, 5, 0, 90, 5, 0)), 7, 1, 1, 13, 1, 1, 4);
            // A curve of two samples gets the height too: 6 and 6 + (0 - 6) * 0.8, plus 1.
            Close(Solve(0, 2, Pl(0, 5, 0, 8, 5, 0)), 7, 2.2);
        }

        [Fact]
        public void ConstrainedCurveRelativeToMesh_GradeAdjustmentsAndThreshold()
        {
            // A step: columns x = 0, 10 at 1 and x = 20..40 at 5; limits +-10 % = +-1 per 10 step.
            var mesh = Host.Grid(5, 2, 10, (x, y) => x >= 20 ? 5 : 1);
            double[] Solve(Curve curve, params (string, object)[] more) =>
                Pts(Host.Solve<CastorMeshMatchCurveOptimizedComponent>(new[] { ("Mesh", (object)mesh), ("Curves", curve) }
                    .Concat(more).ToArray()).Item<Curve>("Adjusted Curves")).Select(p => p.Z).ToArray();
            // Uphill 1, 1, 5, 5, 5: the step flags the point after it, which is lowered to the limit (-3), and the
            // rest follows at the limit: 1, 1, 2, 3, 4.
            Close(Solve(Pl(40, 5, 0, 0, 5, 0)), 1, 1, 2, 3, 4);
            // A curve drawn rising is first turned to start high, so Direction gives the same run.
            Close(Solve(Pl(0, 5, 0, 40, 5, 3)), 1, 1, 2, 3, 4);
            // Direction false runs downhill 5, 5, 5, 1, 1: the point after the drop is raised (+3): 5, 5, 5, 4, 3.
            Close(Solve(Pl(40, 5, 0, 0, 5, 0), ("Direction", false)), 5, 5, 5, 4, 3);
            // Threshold 2 caps the change from the mesh at 2 (overriding the grade), unless Clamp is off.
            Close(Solve(Pl(40, 5, 0, 0, 5, 0), ("Threshold", 2.0)), 1, 1, 3, 3, 4);
            Close(Solve(Pl(40, 5, 0, 0, 5, 0), ("Threshold", 2.0), ("Clamp", false)), 1, 1, 2, 3, 4);
            // Spacing 0.1 or less is refused.
            var c = Host.Solve<CastorMeshMatchCurveOptimizedComponent>(("Mesh", mesh), ("Curves", Pl(0, 0, 0, 10, 0, 0)), ("Spacing", 0.1));
            Assert.Equal(new[] { "Spacing must be 0.1 units or greater." }, c.Errors());
        }
    }
}
