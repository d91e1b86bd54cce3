using System;
using System.IO;
using System.Linq;
using BitMiracle.LibTiff.Classic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;

namespace CastorPlugin.Tests
{
    /// <summary>The GeoTIFF importers, Generate Grid Mesh and the library listing, on rasters written here.</summary>
    public class ImportTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "castor-import-" + Guid.NewGuid().ToString("N"));

        public ImportTests()
        {
            Directory.CreateDirectory(dir);
            // The reader stand-in's static constructor makes the GeoTIFF tags known to LibTiff for writing too.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(GeoTiffElevationReader.GeoTiff).TypeHandle);
        }

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Writes a w x h raster, value v(col, row) with row 0 at the top, pixel-is-area with its north-west corner at
        /// (west, north) and square pixels of size scale; tile > 0 writes tiles of that size, else strips of rowsPerStrip rows.
        /// </summary>
        private string Write(int w, int h, Func<int, int, double> v, double west = 0, double north = 0, double scale = 1,
            int bits = 32, SampleFormat format = SampleFormat.IEEEFP, int tile = 0, int rowsPerStrip = 1, int bands = 1)
        {
            string path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".tif");
            int bytes = bits / 8;
            Func<double, byte[]> encode =
                format == SampleFormat.IEEEFP ? (bits == 32 ? x => BitConverter.GetBytes((float)x) : (Func<double, byte[]>)(x => BitConverter.GetBytes(x))) :
                format == SampleFormat.INT ? (bits == 16 ? x => BitConverter.GetBytes((short)x) : (Func<double, byte[]>)(x => BitConverter.GetBytes((int)x))) :
                bits == 8 ? x => new[] { (byte)x } : bits == 16 ? x => BitConverter.GetBytes((ushort)x) : (Func<double, byte[]>)(x => BitConverter.GetBytes((uint)x));
            using (Tiff tif = Tiff.Open(path, "w"))
            {
                tif.SetField(TiffTag.IMAGEWIDTH, w);
                tif.SetField(TiffTag.IMAGELENGTH, h);
                tif.SetField(TiffTag.BITSPERSAMPLE, bits);
                tif.SetField(TiffTag.SAMPLESPERPIXEL, bands);
                tif.SetField(TiffTag.SAMPLEFORMAT, format);
                tif.SetField(TiffTag.PHOTOMETRIC, bands == 1 ? Photometric.MINISBLACK : Photometric.RGB);
                tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                tif.SetField(TiffTag.COMPRESSION, Compression.NONE);
                tif.SetField(TiffTag.GEOTIFF_MODELPIXELSCALETAG, 3, new[] { scale, scale, 0 });
                tif.SetField(TiffTag.GEOTIFF_MODELTIEPOINTTAG, 6, new[] { 0, 0, 0, west, north, 0 });
                int block = tile > 0 ? tile : w;
                Func<int, int, byte[]> rows = (x0, y0) => // one block of rows from (x0, y0), padded with zeros past the image
                {
                    var buffer = new byte[block * (tile > 0 ? tile : 1) * bands * bytes];
                    for (int y = 0; y < (tile > 0 ? tile : 1); y++)
                        for (int x = 0; x < block; x++)
                            if (x0 + x < w && y0 + y < h)
                                for (int b = 0; b < bands; b++)
                                    encode(v(x0 + x, y0 + y)).CopyTo(buffer, ((y * block + x) * bands + b) * bytes);
                    return buffer;
                };
                if (tile > 0)
                {
                    tif.SetField(TiffTag.TILEWIDTH, tile);
                    tif.SetField(TiffTag.TILELENGTH, tile);
                    for (int y = 0; y < h; y += tile)
                        for (int x = 0; x < w; x += tile)
                            tif.WriteTile(rows(x, y), x, y, 0, 0);
                }
                else
                {
                    tif.SetField(TiffTag.ROWSPERSTRIP, rowsPerStrip);
                    for (int y = 0; y < h; y++) tif.WriteScanline(rows(0, y), y);
                }
            }
            return path;
        }

        /// <summary>Asserts a mesh stored column by column, south to north: vertex (i, j) at (x0 + i dx, y0 + j dy, z(i, j)), with its quads.</summary>
        private static void AssertGrid(Mesh mesh, int cols, int rows, double x0, double y0, double dx, double dy, Func<int, int, double> z, double tol = 1e-6)
        {
            Assert.Equal(cols * rows, mesh.Vertices.Count);
            Assert.Equal((cols - 1) * (rows - 1), mesh.Faces.Count);
            for (int i = 0; i < cols; i++)
                for (int j = 0; j < rows; j++)
                {
                    Point3d p = mesh.Vertices[i * rows + j];
                    Assert.Equal(x0 + i * dx, p.X, tol);
                    Assert.Equal(y0 + j * dy, p.Y, tol);
                    Assert.Equal(z(i, j), p.Z, 1e-4);
                }
        }

        private static void AssertFrame(Curve frame, double w, double s, double e, double n)
        {
            var expected = new[] { new Point3d(w, s, 0), new Point3d(w, n, 0), new Point3d(e, n, 0), new Point3d(e, s, 0), new Point3d(w, s, 0) };
            for (int k = 0; k < 5; k++) Assert.True(frame.PointAt(k).DistanceTo(expected[k]) < 1e-9, $"frame corner {k}: {frame.PointAt(k)}");
        }

        // 3 x 3 pixels of 10 units from (1000, 2000) to (1030, 2030); value 1 + col + 10 row (row 0 north).
        private string Small() => Write(3, 3, (c, r) => 1 + c + 10 * r, 1000, 2030, 10);

        [Fact]
        public void ImportProjectedGeoTIFF_KeepsNativeGridWhenTargetIsFiner()
        {
            // Pixel centres 1005..1025 both ways; target 5 < native 10 so the 3 x 3 native grid is kept,
            // vertex (i, j) sampled at pixel column i, row 2 - j; the frame is the pixel boundary.
            var c = Host.Solve<CastorImportProjectedGeoTIFFComponent>(("File", Small()), ("Resolution", 5.0));
            AssertGrid(c.Item<Mesh>("Mesh"), 3, 3, 1005, 2005, 10, 10, (i, j) => 1 + i + 10 * (2 - j));
            Assert.Equal(10, c.Item<double>("Resolution"), 9);
            AssertFrame(c.Item<Curve>("Frame"), 1000, 2000, 1030, 2030);
        }

        [Fact]
        public void ImportProjectedGeoTIFF2_KeepsNativeGridWhenTargetIsFiner()
        {
            // Same raster and grid as the first class; no shift, so the Transform is zero.
            var c = Host.Solve<CastorImportProjectedGeoTIFFComponent2>(("File", Small()), ("Resolution", 5.0));
            Assert.Empty(c.Errors());
            AssertGrid(c.Item<Mesh>("Mesh"), 3, 3, 1005, 2005, 10, 10, (i, j) => 1 + i + 10 * (2 - j));
            Assert.Equal(10, c.Item<double>("Resolution"), 9);
            AssertFrame(c.Item<Curve>("Frame"), 1000, 2000, 1030, 2030);
            Assert.Equal(new Vector3d(0, 0, 0), c.Item<Vector3d>("Transform"));
        }

        // WGS84 in UTM zone 31 (central meridian 3 E): near (0 N, 3 E) one step d (radians) east is k0 a d metres,
        // one step north k0 a (1 - e^2) d metres (terms of order d^3 are far below a millimetre here).
        private const double K0A = 0.9996 * 6378137, E2 = (2 - 1 / 298.257223563) / 298.257223563, Step = 1.0 / 128;

        [Fact]
        public void ImportGeographicGeoTIFF_PlacesRasterInUtmWithBottomRowSouth()
        {
            // 2 x 3 pixels of 1/128 degree; the south-west pixel centre is (0 N, 3 E) = (500000, 0).
            // Vertex (i, j) holds pixel column i, row 2 - j, so the bottom raster row (210, 211) lies at northing 0.
            string file = Write(2, 3, (c, r) => 10 + c + 100 * r, 3 - Step / 2, 2.5 * Step, Step);
            var c1 = Host.Solve<CastorImportGeoTIFFComponent>(("File", file));
            double d = Step * Math.PI / 180;
            AssertGrid(c1.Item<Mesh>("Mesh"), 2, 3, 500000, 0, K0A * d, K0A * (1 - E2) * d, (i, j) => 10 + i + 100 * (2 - j), 0.01);
        }

        [Fact]
        public void ImportGeographicGeoTIFF_LeavesOutQuadsTouchingZeroElevation()
        {
            // 3 x 2 pixels; the south-east pixel is 0, so the east quad is dropped and Compact removes its two
            // unused vertices: 4 vertices and 1 face remain, the west column pair.
            string file = Write(3, 2, (c, r) => c == 2 && r == 1 ? 0 : 5 + c, 3 - Step / 2, 1.5 * Step, Step);
            var mesh = Host.Solve<CastorImportGeoTIFFComponent>(("File", file)).Item<Mesh>("Mesh");
            double d = Step * Math.PI / 180;
            AssertGrid(mesh, 2, 2, 500000, 0, K0A * d, K0A * (1 - E2) * d, (i, j) => 5 + i, 0.01);
        }

        [Fact]
        public void GenerateGridMesh_SamplesPlaneOnOffsetSquareGrid()
        {
            // Plane z = 5 + 0.1x + 0.2y over 0..20; spacing 7 with offset 1 gives floor(18/7) + 1 = 3 points a side
            // at 1, 8, 15, each raycast onto the plane; 4 quads; the points output is the same 9 points in order.
            var source = Host.Grid(3, 3, 10, (x, y) => 5 + 0.1 * x + 0.2 * y);
            var c = Host.Solve<CastorGridMeshComponent>(("Mesh", source), ("Resolution", 7.0), ("Offset", 1.0));
            var mesh = c.Item<Mesh>("Mesh");
            AssertGrid(mesh, 3, 3, 1, 1, 7, 7, (i, j) => 5 + 0.1 * (1 + 7 * i) + 0.2 * (1 + 7 * j));
            Assert.Equal(mesh.Vertices.ToList(), c.Items<Point3d>("Points"));
            // The same plane lowered below z 0 is sampled straight below each point too.
            source = Host.Grid(3, 3, 10, (x, y) => -10 + 0.1 * x + 0.2 * y);
            mesh = Host.Solve<CastorGridMeshComponent>(("Mesh", source), ("Resolution", 7.0), ("Offset", 1.0)).Item<Mesh>("Mesh");
            AssertGrid(mesh, 3, 3, 1, 1, 7, 7, (i, j) => -10 + 0.1 * (1 + 7 * i) + 0.2 * (1 + 7 * j));
        }

        [Fact]
        public void Library_ListsInfoAndAll24ComponentsWithIcons()
        {
            var info = new CastorInfo();
            Assert.Equal("CastorPlugin", info.Name);
            Assert.Equal("A toolkit for analyzing topography, built for landscape architects, urban designers, etc.", info.Description);
            Assert.Equal("1.0.0.0", info.AssemblyVersion);
            var components = typeof(CastorInfo).Assembly.GetTypes()
                .Where(t => typeof(GH_Component).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (GH_Component)Activator.CreateInstance(t)).ToList();
            Assert.Equal(24, components.Count);
            foreach (var c in components)
            {
                Assert.False(string.IsNullOrEmpty(c.Name));
                Assert.Equal("Castor", c.Category);
                Assert.False(string.IsNullOrEmpty(c.SubCategory), c.Name);
                var icon = c.Icon_24x24;
                Assert.True(icon != null && icon.Width == 24 && icon.Height == 24, c.Name);
            }
        }

        [Fact]
        public void ImportProjectedGeoTIFF2_ReadsSampleFormatsAndRefusesOthers()
        {
            // 2 x 2 rasters [a b; c d] (row 0 north): vertices run south to north per column, so z = c, a, d, b.
            // The threshold is raised so 32-bit magnitudes are kept.
            void Check(int bits, SampleFormat format, double a, double b, double cc, double d)
            {
                string file = Write(2, 2, (x, y) => new[] { a, b, cc, d }[y * 2 + x], bits: bits, format: format);
                var mesh = Host.Solve<CastorImportProjectedGeoTIFFComponent2>(("File", file), ("Resolution", 0.5), ("Threshold Value", 1e10)).Item<Mesh>("Mesh");
                Assert.Equal(new[] { cc, a, d, b }, mesh.Vertices.Select(p => p.Z).ToArray());
            }
            Check(16, SampleFormat.INT, -300, 7, 32767, -32768);
            Check(16, SampleFormat.UINT, 65535, 0, 1, 40000);
            Check(32, SampleFormat.INT, -2000000, 70000, 5, -1);
            Check(32, SampleFormat.UINT, 3000000000, 4, 100000, 0);
            Check(32, SampleFormat.IEEEFP, 1.5, -2.25, 1e6, 0.125);
            Check(64, SampleFormat.IEEEFP, 1.5, -2.25, 123456.5, 0.125);

            // 8-bit samples and a three-band file are refused by the component's own reader.
            var c8 = Host.Solve<CastorImportProjectedGeoTIFFComponent2>(("File", Write(2, 2, (x, y) => 1, bits: 8, format: SampleFormat.UINT)));
            Assert.Equal(new[] { "Solution exception:Unsupported sample format: UINT, 8 bits" }, c8.Errors());
            Assert.Empty(c8.Out("Mesh"));
            var rgb = Host.Solve<CastorImportProjectedGeoTIFFComponent2>(("File", Write(2, 2, (x, y) => 1, bits: 16, format: SampleFormat.UINT, bands: 3)));
            Assert.Equal(new[] { "Solution exception:Expected 1 band elevation GeoTIFF, found 3" }, rgb.Errors());
            Assert.Empty(rgb.Out("Mesh"));
        }

        [Fact]
        public void ImportProjectedGeoTIFF2_ReadsStripsAndTilesWithPartialEdges()
        {
            // 20 x 18 raster, value 100 row + col: strips of 5 rows (last one 3 rows) and 16 x 16 tiles
            // (the east and south tiles partial) give the same native grid, vertex (i, j) = pixel (i, 17 - j).
            Func<int, int, double> v = (c, r) => 100 * r + c;
            foreach (var file in new[] { Write(20, 18, v, rowsPerStrip: 5), Write(20, 18, v, tile: 16) })
            {
                var mesh = Host.Solve<CastorImportProjectedGeoTIFFComponent2>(("File", file), ("Resolution", 0.5)).Item<Mesh>("Mesh");
                AssertGrid(mesh, 20, 18, 0.5, -17.5, 1, 1, (i, j) => v(i, 17 - j));
            }
        }

        [Fact]
        public void ImportProjectedGeoTIFF2_ResamplesBilinearlyToCoarserTarget()
        {
            // 4 x 4 pixels of 10, value col^2 + 10 row^2; extent 30 at target 11 fits 2 whole cells, so 3 samples a side
            // spaced 15, at source positions 0, 1.5, 3: col part 0, 2.5, 9 and row part 0, 25, 90 (rows from north).
            string file = Write(4, 4, (c, r) => c * c + 10 * r * r, 0, 40, 10);
            var c1 = Host.Solve<CastorImportProjectedGeoTIFFComponent2>(("File", file), ("Resolution", 11.0));
            double[] f = { 0, 2.5, 9 }, g = { 0, 25, 90 };
            AssertGrid(c1.Item<Mesh>("Mesh"), 3, 3, 5, 5, 15, 15, (i, j) => f[i] + g[2 - j]);
            Assert.Equal(10, c1.Item<double>("Resolution"), 9);
        }

        [Fact]
        public void ImportProjectedGeoTIFF_TargetEqualToThePixelsKeepsTheNativeGrid()
        {
            // 7 x 7 pixels of 10 (centres 5..65, 60 apart), value 1 + col + 10 row: Resolution 10 fits 6 cells, so both
            // classes give the 7 x 7 native grid, 10 apart.
            string file = Write(7, 7, (c, r) => 1 + c + 10 * r, 0, 70, 10);
            AssertGrid(Host.Solve<CastorImportProjectedGeoTIFFComponent>(("File", file), ("Resolution", 10.0)).Item<Mesh>("Mesh"),
                7, 7, 5, 5, 10, 10, (i, j) => 1 + i + 10 * (6 - j));
            AssertGrid(Host.Solve<CastorImportProjectedGeoTIFFComponent2>(("File", file), ("Resolution", 10.0)).Item<Mesh>("Mesh"),
                7, 7, 5, 5, 10, 10, (i, j) => 1 + i + 10 * (6 - j));
        }

        [Fact]
        public void ImportProjectedGeoTIFF_GeoreferenceFalseMovesToOrigin()
        {
            // Frame centre (1015, 2015): both classes move mesh and frame by (-1015, -2015, 0); heights stay.
            var c2 = Host.Solve<CastorImportProjectedGeoTIFFComponent2>(("File", Small()), ("Resolution", 5.0), ("Georeference", false));
            AssertGrid(c2.Item<Mesh>("Mesh"), 3, 3, -10, -10, 10, 10, (i, j) => 1 + i + 10 * (2 - j));
            AssertFrame(c2.Item<Curve>("Frame"), -15, -15, 15, 15);
            Assert.Equal(new Vector3d(-1015, -2015, 0), c2.Item<Vector3d>("Transform"));
            var c1 = Host.Solve<CastorImportProjectedGeoTIFFComponent>(("File", Small()), ("Resolution", 5.0), ("Georeference", false));
            AssertGrid(c1.Item<Mesh>("Mesh"), 3, 3, -10, -10, 10, 10, (i, j) => 1 + i + 10 * (2 - j));
            AssertFrame(c1.Item<Curve>("Frame"), -15, -15, 15, 15);
        }

        [Fact]
        public void ImportProjectedGeoTIFF2_CropsToClampedDomains()
        {
            // 4 x 4 pixels of 10 (centres 5..35), value 1 + col + 10 row. X (0.25, 1.5) clamps to (0.25, 1): columns 1..3;
            // Y (-0.5, 0.5) clamps to (0, 0.5): rows 0..1 (the north ones), so 3 x 2 vertices from (15, 25).
            string file = Write(4, 4, (c, r) => 1 + c + 10 * r, 0, 40, 10);
            var c1 = Host.Solve<CastorImportProjectedGeoTIFFComponent2>(("File", file), ("Resolution", 5.0),
                ("X Domain", new Interval(0.25, 1.5)), ("Y Domain", new Interval(-0.5, 0.5)));
            AssertGrid(c1.Item<Mesh>("Mesh"), 3, 2, 15, 25, 10, 10, (i, j) => 1 + (i + 1) + 10 * (1 - j));
        }

        [Fact]
        public void ImportProjectedGeoTIFF2_ReplacesValuesBeyondThresholdWithFill()
        {
            // [10 -20; 30000 8], z order c, a, d, b. Threshold 10 / fill -1: |-20| and 30000 exceed, 10 does not.
            // Defaults 1e4 / 0: only 30000 is replaced.
            string file = Write(2, 2, (x, y) => new double[] { 10, -20, 30000, 8 }[y * 2 + x]);
            var set = Host.Solve<CastorImportProjectedGeoTIFFComponent2>(("File", file), ("Resolution", 0.5), ("Threshold Value", 10.0), ("Fill Value", -1.0));
            Assert.Equal(new double[] { -1, 10, 8, -1 }, set.Item<Mesh>("Mesh").Vertices.Select(p => p.Z).ToArray());
            var defaults = Host.Solve<CastorImportProjectedGeoTIFFComponent2>(("File", file), ("Resolution", 0.5));
            Assert.Equal(new double[] { 0, 10, 8, -20 }, defaults.Item<Mesh>("Mesh").Vertices.Select(p => p.Z).ToArray());
            // The raster's own values are replaced before resampling: 6 x 6 pixels of 10 at 50, one at -9999, Threshold
            // 5000, Fill 50, Resolution 20 (3 samples a side, one between pixels 2 and 3): every vertex at 50.
            file = Write(6, 6, (x, y) => x == 2 && y == 2 ? -9999 : 50, 0, 60, 10);
            var resampled = Host.Solve<CastorImportProjectedGeoTIFFComponent2>(("File", file), ("Resolution", 20.0), ("Threshold Value", 5000.0), ("Fill Value", 50.0));
            Assert.All(resampled.Item<Mesh>("Mesh").Vertices, p => Assert.Equal(50, p.Z, 6));
        }
    }
}
