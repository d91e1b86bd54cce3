/*
 * Reads a single-band elevation GeoTIFF into a float grid, then builds a quad mesh of that terrain
 * in the raster's projected coordinates. SolveInstance gathers the inputs and clamps the crop
 * domains. ReadElevation decodes the raster through a strip or tile reader, and each sample is
 * converted to float. OpenGeoTIFFv3 opens the file again for its extent, replaces out-of-range
 * values, resamples to the chosen grid, and returns the mesh, a boundary polyline and the native
 * cell size. When georeferencing is off, the mesh is moved in plan to the origin and the frame by
 * the returned vector.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System.Linq;
using BitMiracle.LibTiff.Classic;
using GeoTiffElevationReader;
using static System.Math;

namespace CastorPlugin
{
    public class CastorImportProjectedGeoTIFFComponent2 : GH_Component
    {
        public CastorImportProjectedGeoTIFFComponent2()
          : base("Import Projected GeoTIFF", "ProjGeoTIFF",
              "Import a GeoTIFF file that uses a Projected Coordinate System (ex. UTM). ",
              "Castor", "GeoTIFF")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // SolveInstance reads inputs by position, so this registration order fixes indices 0
            // to 6. Inserting or reordering inputs means updating every DA.GetData index and the
            // Optional lines below.
            pManager.AddTextParameter("File Path", "File", "File path for GeoTIFF.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Target Resolution", "Resolution", "Target resolution for cell width/height. Uses larger of input resolution and native TIFF resolution.", GH_ParamAccess.item, 100);
            pManager.AddBooleanParameter("Georeference", "Georeference", "Toggle whether mesh is properly georeferenced (true) or shifted to origin (false).", GH_ParamAccess.item, true);
            pManager.AddIntervalParameter("X Domain", "X Domain", "Normalized domain of x values to include in mesh.", GH_ParamAccess.item);
            pManager.AddIntervalParameter("Y Domain", "Y Domain", "Normalized domain of y values to include in mesh.", GH_ParamAccess.item);
            // The domains have no default, so when they are left unconnected SolveInstance keeps
            // its own full 0 to 1 intervals.
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager.AddNumberParameter("Threshold Value", "Threshold Value", "Values exceeding this threshold (positive and negative) are replaced with the fill value.", GH_ParamAccess.item, 1e4);
            pManager.AddNumberParameter("Fill Value", "Fill Value", "Values that exceed the threshold are replaced with this value.", GH_ParamAccess.item, 0);
            pManager[5].Optional = true;
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // SolveInstance writes the outputs by index in this order: mesh, native resolution,
            // frame, translation vector.
            pManager.AddMeshParameter("GeoTIFF Mesh", "Mesh", "Mesh representing the GeoTIFF.", GH_ParamAccess.item);
            pManager.AddNumberParameter("TIFF Resolution", "Resolution", "Pixel size of the input GeoTIFF.", GH_ParamAccess.item);
            pManager.AddCurveParameter("GeoTIFF Frame", "Frame", "Polyline representing the boundaries of the GeoTIFF.", GH_ParamAccess.item);
            pManager.AddTransformParameter("Transform", "Transform", "Transform (when georeferencing is disabled).", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string path = "0";
            double resolution = 100;
            double resultingResolution = 0;
            bool georeference = true;
            double thresholdValue = 1e4;
            double fillValue = 0;
            // The full domain selects the whole raster when the optional domain inputs are
            // unconnected, because a failed GetData leaves the variable unchanged.
            Interval domainX = new Interval(0, 1);
            Interval domainY = new Interval(0, 1);

            // A missing path, resolution or georeference toggle ends the solve with no output. The
            // optional inputs below ignore the GetData result and keep their defaults.
            if (!DA.GetData(0, ref path)) return;
            if (!DA.GetData(1, ref resolution)) return;
            if (!DA.GetData(2, ref georeference)) return;
            DA.GetData(3, ref domainX);
            DA.GetData(4, ref domainY);
            DA.GetData(5, ref thresholdValue);
            DA.GetData(6, ref fillValue);

            // Clamps each domain to 0 to 1 so the index bounds computed from it stay inside the
            // resampled grid. For example, an X domain of -0.2 to 0.5 becomes 0 to 0.5.
            if (domainX.Min < 0)
            {
                double oldMax = domainX.Max;
                domainX = new Interval(0, oldMax);
            }
            if (domainX.Max > 1)
            {
                double oldMin = domainX.Min;
                domainX = new Interval(oldMin, 1);
            }
            if (domainY.Min < 0)
            {
                double oldMax = domainY.Max;
                domainY = new Interval(0, oldMax);
            }
            if (domainY.Max > 1)
            {
                double oldMin = domainY.Min;
                domainY = new Interval(oldMin, 1);
            }
            // The raster arrives as a row-major float array, first row first. OpenGeoTIFFv3 later
            // overwrites thresholded entries in this same array.
            float[] elevationArray = ReadElevation(path);
            var elevationList = new List<double>();

            for (int i = 0; i < elevationArray.Length; i++)
            {
                elevationList.Add(elevationArray[i]);
            }


            var mesh = new Mesh();
            var geoFrame = new Polyline();

            // Returns the mesh, and through the ref arguments also the boundary polyline and the
            // averaged native cell size.
            mesh = OpenGeoTIFFv3(path, resolution, ref geoFrame, ref resultingResolution, elevationList, elevationArray, domainX, domainY, thresholdValue, fillValue);
            var transform = new Vector3d(0, 0, 0);

            // The mesh translation zeroes the Z part, so elevations keep the values read from the
            // file. The frame moves by the full centre-to-origin vector, which is also the
            // Transform output.
            if (georeference == false)
            {
                var geoCenter = geoFrame.CenterPoint();
                var meshTranslation = new Point3d(0, 0, geoCenter.Z) - geoCenter;
                transform = new Point3d(0, 0, 0) - geoCenter;

                mesh.Transform(Transform.Translation(meshTranslation));
                geoFrame.Transform(Transform.Translation(transform));
            }

            DA.SetData(0, mesh);
            DA.SetData(1, resultingResolution);
            DA.SetData(2, geoFrame);
            DA.SetData(3, transform);
        }

        /// <summary>
        /// Builds the mesh on a grid whose spacing is the target resolution, or the native spacing
        /// when the raster is coarser. Grid column x maps to lon1 plus x spacings and row y to lat2
        /// minus y spacings, so raster row 0 sits at the lat2 edge.
        /// </summary>
        private Mesh OpenGeoTIFFv3(string filePath, double targetResolution, ref Polyline geoFrame, ref double nativeResolution, List<double> elevationList, float[] elevations, Interval domainX, Interval domainY, double thresholdValue, double fillValue)
        {
            Mesh mesh = new Mesh();

            GeoTiff geoTiff = new GeoTiff(filePath);
            double lat1 = geoTiff.metadata.DataStartLat;
            double lon1 = geoTiff.metadata.DataStartLon;
            double lat2 = geoTiff.metadata.DataEndLat;
            double lon2 = geoTiff.metadata.DataEndLon;
            int width = geoTiff.metadata.Width;
            int height = geoTiff.metadata.Height;

            // Spacing divides the extent by the sample count minus one, treating the start and end
            // values as the first and last sample positions. For example, 1001 samples over an
            // extent of 10000 give a spacing of 10.
            double xSpacing = Abs(lon2 - lon1) / (width - 1);
            double ySpacing = Abs(lat2 - lat1) / (height - 1);
            // The reported native resolution averages the two axis spacings, and that average also
            // decides below whether to resample at all.
            nativeResolution = (xSpacing + ySpacing) / 2;
            // Example: an extent of 1000 at target 100 gives 10 cells, so 11 samples and a target
            // spacing of 100.
            int targetWidth = Max(1, (int)Floor(Abs(lon2 - lon1) / targetResolution + 1e-9)) + 1;
            int targetHeight = Max(1, (int)Floor(Abs(lat2 - lat1) / targetResolution + 1e-9)) + 1;
            double targetXSpacing = Abs(lon2 - lon1) / (targetWidth - 1);
            double targetYSpacing = Abs(lat2 - lat1) / (targetHeight - 1);

            // When native cells are larger than requested, the native grid is kept, so the output
            // is never finer than the source. For example, native 30 with target 10 keeps the full
            // raster dimensions.
            if (nativeResolution > targetResolution)
            {
                targetWidth = width;
                targetHeight = height;
                targetXSpacing = xSpacing;
                targetYSpacing = ySpacing;
            }

            // Any raster value whose magnitude exceeds the threshold is treated as nodata and
            // replaced with the fill value before resampling, so large no-data markers do not
            // become spikes or pits.
            for (int i = 0; i < elevations.Length; i++)
            {
                if (Math.Abs(elevations[i]) > thresholdValue)
                {
                    elevations[i] = (float)fillValue;
                }
            }
            // Resampling reads the thresholded array in source dimensions and returns a row-major
            // grid of targetWidth by targetHeight values.
            var resampledElevations = ResampleBilinear(elevations, width, height, targetWidth, targetHeight).ToList();
            var geoList = new List<Point3d>();
            // The frame is grown by half a native pixel on each side, so it outlines the pixel
            // edges rather than the outer sample positions.
            double halfXSpacing = xSpacing / 2;
            double halfYSpacing = ySpacing / 2;

            geoList.Add(new Point3d(lon1 - halfXSpacing, lat1 - halfYSpacing, 0));
            geoList.Add(new Point3d(lon1 - halfXSpacing, lat2 + halfYSpacing, 0));
            geoList.Add(new Point3d(lon2 + halfXSpacing, lat2 + halfYSpacing, 0));
            geoList.Add(new Point3d(lon2 + halfXSpacing, lat1 - halfYSpacing, 0));
            // Repeating the first corner closes the polyline.
            geoList.Add(geoList[0]);

            geoFrame = new Polyline(geoList);

            List<Point3d> pointList = new List<Point3d>();

            // Domain fractions become grid index bounds, rounded outward. With targetWidth 11 and
            // an X domain of 0.25 to 0.75, xMin is 2 and xMax is 9, giving columns 2 to 8.
            int xMin = (int)Math.Floor(domainX.Min * targetWidth);
            int xMax = (int)Math.Ceiling(domainX.Max * targetWidth);
            int yMin = (int)Math.Floor(domainY.Min * targetHeight);
            int yMax = (int)Math.Ceiling(domainY.Max * targetHeight);

            // Vertices are stored column by column, and within each column from the largest row
            // index to the smallest. The face loop below relies on exactly this layout.
            for (int x = xMin; x < xMax; x++)
            {
                for (int y = yMax - 1; y >= yMin; y--)
                {
                    double xValue = lon1 + (x * targetXSpacing);
                    double yValue = lat2 - (y * targetYSpacing);
                    // Row-major lookup into the resampled grid, at index x plus y times
                    // targetWidth.
                    double zValue = resampledElevations[x + y * targetWidth];

                    pointList.Add(new Point3d(xValue, yValue, zValue));
                }
            }

            // Cropped grid dimensions; each column holds numberOfRows consecutive vertices.
            int numberOfRows = yMax - yMin;
            int numberOfColumns = xMax - xMin;

            foreach (var point in pointList)
            {
                mesh.Vertices.Add(point);
            }

            // Each quad joins two neighbouring vertices in column x with the matching pair in
            // column x+1, whose indices lie numberOfRows further on. For example, with 7 rows the
            // first quad uses vertices 0, 1, 8 and 7.
            for (int x = 0; x < numberOfColumns - 1; x++)
            {
                for (int y = 0; y < numberOfRows - 1; y++)
                {
                    int vertexIndex1 = x * numberOfRows + y;
                    int vertexIndex2 = vertexIndex1 + 1;
                    int vertexIndex3 = vertexIndex1 + numberOfRows;
                    int vertexIndex4 = vertexIndex3 + 1;

                    mesh.Faces.AddFace(vertexIndex1, vertexIndex2, vertexIndex4, vertexIndex3);
                }
            }
            // Normals are computed once all faces exist. Compact then drops unused vertices and
            // invalid faces before the mesh is returned.
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }

        /// <summary>
        /// Bilinear resampling that maps the first and last target samples onto the first and last
        /// source samples along each axis, so corner values are kept exactly.
        /// </summary>
        public static float[] ResampleBilinear(float[] source, int sourceWidth, int sourceHeight, int targetWidth, int targetHeight)
        {
            // Every index below assumes a row-major source of exactly these dimensions, so a
            // mismatched length is rejected up front.
            if (source.Length != sourceWidth * sourceHeight)
            {
                throw new ArgumentException("Source array size does not match dimensions.");
            }

            float[] target = new float[targetWidth * targetHeight];

            if (targetWidth == 1 || targetHeight == 1)
            {
                return source;
            }

            // Scale factors for mapping target pixels back to source
            float xScale = (float)(sourceWidth - 1) / (targetWidth - 1);
            // For a source 4 wide resampled to 3, the scale is 1.5, so target x 1 reads source
            // position 1.5.
            float yScale = (float)(sourceHeight - 1) / (targetHeight - 1);

            // Resample using bilinear interpolation
            for (int y = 0; y < targetHeight; y++)
            {
                float sourceY = y * yScale;
                int y0 = (int)sourceY;
                // The clamp on y1 only matters on the last row, where tY is zero, so the repeated
                // row adds nothing.
                int y1 = Math.Min(y0 + 1, sourceHeight - 1);
                float tY = sourceY - y0;

                for (int x = 0; x < targetWidth; x++)
                {
                    float sourceX = x * xScale;
                    int x0 = (int)sourceX;
                    int x1 = Math.Min(x0 + 1, sourceWidth - 1);
                    // Continuing the example, sourceX 1.5 gives x0 1, x1 2 and tX 0.5, an even
                    // blend of the two source columns.
                    float tX = sourceX - x0;

                    // Pixel values at the four corners
                    float v00 = source[y0 * sourceWidth + x0];
                    float v10 = source[y0 * sourceWidth + x1];
                    float v01 = source[y1 * sourceWidth + x0];
                    float v11 = source[y1 * sourceWidth + x1];

                    // Interpolate horizontally and vertically
                    float topInterp = v00 + (v10 - v00) * tX;
                    float bottomInterp = v01 + (v11 - v01) * tX;
                    // Blends the two horizontal results by the vertical fraction. When tX and tY
                    // are both 0, v00 is returned unchanged.
                    float finalInterp = topInterp + (bottomInterp - topInterp) * tY;

                    target[y * targetWidth + x] = finalInterp;
                }
            }

            return target;
        }

        /// <summary>
        /// Opens the file with LibTiff and checks for one sample per pixel. It then reads the bit
        /// depth and sample format and fills a row-major float array through the tiled or stripped
        /// path.
        /// </summary>
        public static float[] ReadElevation(string path)
        {
            // The using declaration closes the Tiff handle when the method returns or throws, and
            // a null from Open becomes an exception.
            using var tif_in = Tiff.Open(path, "r") ?? throw new Exception("Failed to open GeoTIFF");

            int width = tif_in.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
            int height = tif_in.GetField(TiffTag.IMAGELENGTH)[0].ToInt();

            // A missing SamplesPerPixel field is read as one band, matching the TIFF default.
            short numBands = tif_in.GetField(TiffTag.SAMPLESPERPIXEL)?[0].ToShort() ?? 1;
            if (numBands != 1)
            {
                throw new NotSupportedException(
                    $"Expected 1 band elevation GeoTIFF, found {numBands}"
                );
            }

            short bitsPerSample = tif_in.GetField(TiffTag.BITSPERSAMPLE)[0].ToShort();
            // Without a SampleFormat tag the samples are read as unsigned integers, the TIFF
            // default.
            var sampleFormat = SampleFormat.UINT;
            var sampleFormatField = tif_in.GetField(TiffTag.SAMPLEFORMAT);
            if (sampleFormatField != null)
            {
                sampleFormat = (SampleFormat)sampleFormatField[0].ToInt();
            }

            // Whole bytes per sample. ReadAsFloat accepts only 2, 4 or 8 of them, depending on the
            // format.
            int bytesPerSample = bitsPerSample / 8;

            // read raster image
            var dest = new float[width * height];
            // Tiled and stripped files store pixels in different blocks, so each layout has its
            // own reader writing into the same destination.
            if (tif_in.IsTiled())
            {
                ReadTiled(tif_in, dest, width, height, bytesPerSample, sampleFormat);
            }
            else
            {
                ReadStripped(tif_in, dest, width, height, bytesPerSample, sampleFormat);
            }

            if (dest.Length != width * height)
            {
                throw new Exception("Missing data, value array does not match width*height");
            }

            return dest;
        }

        /// <summary>
        /// Reads strips in order, assuming each decoded strip holds whole image rows, and places
        /// each strip's samples after the rows already written.
        /// </summary>
        static void ReadStripped(Tiff tif, float[] dest, int width, int height, int bytesPerSample, SampleFormat format)
        {

            // One buffer of the full strip size is reused for every strip.
            int stripSize = tif.StripSize();
            byte[] scanline = new byte[stripSize];
            int cursor = 0;

            int numStrips = tif.NumberOfStrips();
            for (int stripIndex = 0; stripIndex < numStrips; stripIndex++)
            {
                // The returned byte count can be smaller for the last strip. For example, width
                // 100, 2-byte samples and 16-row strips give 3200 bytes, 1600 pixels and a cursor
                // step of 16 rows.
                int len = tif.ReadEncodedStrip(stripIndex, scanline, 0, stripSize);
                int numPixels = len / bytesPerSample;

                ConvertToFloat(scanline, 0, dest, cursor * width, numPixels, format, bytesPerSample);
                cursor += (numPixels / width); // Since values are in row-major order, this works
            }
        }

        /// <summary>
        /// Walks the image one tile at a time, top to bottom and left to right. Each tile is
        /// decoded into one reused buffer, and only its part inside the image is copied to the
        /// destination.
        /// </summary>
        static void ReadTiled(Tiff tif, float[] dest, int width, int height, int bytesPerSample, SampleFormat format)
        {
            int tileWidth = tif.GetField(TiffTag.TILEWIDTH)[0].ToInt();
            int tileHeight = tif.GetField(TiffTag.TILELENGTH)[0].ToInt();
            int tileSize = tif.TileSize();
            byte[] tileBuffer = new byte[tileSize];

            for (int i = 0; i < height; i += tileHeight)
            {
                for (int j = 0; j < width; j += tileWidth)
                {
                    // ComputeTile turns the pixel position of the tile's top-left corner into the
                    // tile index for the first sample plane.
                    tif.ReadEncodedTile(tif.ComputeTile(j, i, 0, 0), tileBuffer, 0, tileSize);
                    CopyTile(tileBuffer, dest, j, i, tileWidth, tileHeight, width, height, format, bytesPerSample);
                }
            }
        }

        static void CopyTile(
            byte[] src,
            float[] dest,
            int tileX,
            int tileY,
            int tileWidth,
            int tileHeight,
            int imageWidth,
            int imageHeight,
            SampleFormat format,
            int bytesPerSample)
        {
            // Every tile row holds tileWidth samples, padding included, so srcOffset restarts at
            // the start of each row and the padding past the right edge of the image is skipped.
            for (int y = 0; y < tileHeight; y++)
            {
                int srcOffset = y * tileWidth * bytesPerSample;
                int ay = tileY + y;
                // Tiles on the bottom edge extend past the image, so the first row beyond the last
                // image row ends the copy for this tile.
                if (ay >= imageHeight)
                {
                    break;
                }

                for (int x = 0; x < tileWidth; x++)
                {
                    int ax = tileX + x;
                    if (ax >= imageWidth)
                    {
                        break;
                    }

                    dest[ay * imageWidth + ax] = ReadAsFloat(src, srcOffset, format, bytesPerSample);
                    srcOffset += bytesPerSample;
                }
            }
        }

        // Converts to float
        static void ConvertToFloat(
            byte[] src,
            int srcOffset,
            float[] dest,
            int destOffset,
            int count,
            SampleFormat format,
            int bytesPerSample)
        {
            // Converts count consecutive samples starting at srcOffset and writes them to
            // consecutive destination slots from destOffset.
            int currentSrcOffset = srcOffset;
            for (int i = 0; i < count; i++)
            {
                dest[destOffset + i] = ReadAsFloat(src, currentSrcOffset, format, bytesPerSample);
                currentSrcOffset += bytesPerSample;
            }
        }

        // Extracts value as float
        static float ReadAsFloat(
            byte[] buffer,
            int index,
            SampleFormat format,
            int bytesPerSample)
        {
            // Supported pairs are 32 or 64-bit floating point and 16 or 32-bit signed or unsigned
            // integers. Any other pair, including 8-bit data, falls through to the exception.
            // Doubles are narrowed to float, and 32-bit integers beyond 2^24 lose their lowest
            // digits.
            switch (format)
            {
                case SampleFormat.IEEEFP:
                    if (bytesPerSample == 4)
                    {
                        return BitConverter.ToSingle(buffer, index);
                    }
                    else if (bytesPerSample == 8)
                    {
                        return (float)BitConverter.ToDouble(buffer, index);
                    }
                    break;
                case SampleFormat.INT:
                    if (bytesPerSample == 2)
                    {
                        return BitConverter.ToInt16(buffer, index);
                    }
                    else if (bytesPerSample == 4)
                    {
                        return BitConverter.ToInt32(buffer, index);
                    }
                    break;
                case SampleFormat.UINT:
                    if (bytesPerSample == 2)
                    {
                        return BitConverter.ToUInt16(buffer, index);
                    }
                    else if (bytesPerSample == 4)
                    {
                        return BitConverter.ToUInt32(buffer, index);
                    }
                    break;
            }

            throw new NotSupportedException(
                $"Unsupported sample format: {format}, {bytesPerSample * 8} bits"
            );
        }

        /// <summary>
        /// Places the component in the first group of its subcategory's toolbar.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // Loads the icon from an embedded resource by manifest name, which must match the
                // resource's namespace and file path in the assembly.
                var iconStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CastorPlugin.Resources.ProjGeoTIFF.png");
                return new System.Drawing.Bitmap(iconStream);
            }
        }

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so it has to
        /// stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("4d2a3738-ce71-4d72-8e51-51f925375333");
    }
}
