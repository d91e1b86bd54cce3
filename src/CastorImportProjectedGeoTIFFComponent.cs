/*
 * Reads a GeoTIFF elevation raster into a Rhino mesh, a boundary polyline and the raster's pixel
 * size, as a Grasshopper component. SolveInstance reads the three inputs and calls OpenGeoTIFFv2,
 * which returns the mesh and fills the frame and native resolution through ref parameters. When
 * georeferencing is off, it then moves both geometries toward the origin. The mesh samples
 * elevation on a regular grid whose spacing is the larger of the requested and native pixel sizes.
 * Vertices are stored column by column, and the face indexing relies on that layout.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System.Drawing;
using GeoTiffElevationReader;
using System.Reflection;

namespace CastorPlugin
{
    public class CastorImportProjectedGeoTIFFComponent : GH_Component
    {
        public CastorImportProjectedGeoTIFFComponent()
          : base("Import Projected GeoTIFF", "ProjGeoTIFF",
              "Import a GeoTIFF file that uses a Projected Coordinate System (UTM).",
              "Castor", "GeoTIFF")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("File Path", "File", "File path for GeoTIFF", GH_ParamAccess.item);
            // The default of 100 is in the raster's own coordinate units, which are compared
            // directly against the native pixel spacing.
            pManager.AddNumberParameter("Target Resolution", "Resolution", "Target resolution for cell width/height. Uses larger of input resolution and native TIFF resolution.", GH_ParamAccess.item, 100);
            pManager.AddBooleanParameter("Georeference", "Georeference", "Toggle whether mesh is properly georeferenced (true) or shifted to origin (false)", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("GeoTIFF Mesh", "Mesh", "Mesh representing the GeoTIFF", GH_ParamAccess.item);
            pManager.AddNumberParameter("TIFF Resolution", "Resolution", "Pixel size of the input GeoTIFF.", GH_ParamAccess.item);
            pManager.AddCurveParameter("GeoTIFF Frame", "Frame", "Polyline representing the boundaries of the GeoTIFF", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Input
            string filePath = "0";
            double resolution = 100;
            double nativeResolution = 0;
            bool georef = true;

            // If any input fails to read, the method returns before any output is set.
            if (!DA.GetData(0, ref filePath)) { return; }
            if (!DA.GetData(1, ref resolution)) { return; }
            if (!DA.GetData(2, ref georef)) { return; }

            List<Point3d> pointList = new List<Point3d>();
            Mesh geoTIFF = new Mesh();
            Polyline boundaryFrame = new Polyline();

            // The mesh built above is replaced here, and the frame and native resolution come back
            // through the ref arguments.
            geoTIFF = OpenGeoTIFFv2(filePath, resolution, ref boundaryFrame, ref nativeResolution);

            if (!georef)
            {
                BoundingBox bounds = geoTIFF.GetBoundingBox(true);
                Point3d boundCenter = bounds.Center;
                // This vector moves the mesh only horizontally, so its bounding-box centre lands
                // on the Z axis and elevations are kept. For example, a centre of (500000,
                // 4000000, 120) gives the vector (-500000, -4000000, 0).
                Vector3d boundsTransform = new Point3d(0, 0, boundCenter.Z) - boundCenter;

                Point3d frameCenter = boundaryFrame.CenterPoint();
                // The frame lies at Z 0, so moving its centre to the origin shifts it only in
                // plan.
                Vector3d frameTransform = new Point3d(0, 0, 0) - frameCenter;

                geoTIFF.Transform(Transform.Translation(boundsTransform));
                boundaryFrame.Transform(Transform.Translation(frameTransform));
            }

            DA.SetData(0, geoTIFF);
            DA.SetData(1, nativeResolution);
            DA.SetData(2, boundaryFrame);
        }

        private Mesh OpenGeoTIFFv2(string filePath, double targetResolution, ref Polyline geoFrame, ref double nativeResolution)
        {
            // Create a GeoTIFF object from the reader library
            var geoTIFF = new GeoTiffElevationReader.GeoTiff(filePath);

            // Extract metadata
            double startLat = geoTIFF.metadata.DataStartLat;
            double startLon = geoTIFF.metadata.DataStartLon;
            double endLat = geoTIFF.metadata.DataEndLat;
            double endLon = geoTIFF.metadata.DataEndLon;
            int width = geoTIFF.metadata.Width;
            int height = geoTIFF.metadata.Height;

            // Native resolution calculation
            double nativeResoX = Math.Abs(endLon - startLon) / (width - 1);
            // The start and end coordinates are sample centres, so the extent is divided by count
            // minus one. For example, an extent of 1000 over 11 samples gives a spacing of 100.
            double nativeResoY = Math.Abs(endLat - startLat) / (height - 1);
            // The X and Y spacings are averaged into one value, which is both reported as an
            // output and compared with the target.
            nativeResolution = (nativeResoX + nativeResoY) / 2;

            // Target resolution calculation
            int targetWidth = Math.Max(1, (int)Math.Floor(Math.Abs(endLon - startLon) / targetResolution + 1e-9)) + 1;
            // Grid step is the extent over (count - 1) so the first and last samples land on the
            // start and end coordinates; the count is one more than the whole cells that fit.
            // Example: extent 1000 at resolution 100 gives 11 samples spaced 100 apart.
            int targetHeight = Math.Max(1, (int)Math.Floor(Math.Abs(endLat - startLat) / targetResolution + 1e-9)) + 1;
            double targetResoX = Math.Abs(endLon - startLon) / (targetWidth - 1);
            double targetResoY = Math.Abs(endLat - startLat) / (targetHeight - 1);

            // Revert to native resolution if native is higher
            if (nativeResolution > targetResolution)
            {
                // When the native pixel is coarser than the target, the grid takes the raster's
                // own sample count and spacing. For example, a native spacing of 30 with a target
                // of 10 keeps 30.
                targetWidth = width;
                targetHeight = height;
                targetResoX = nativeResoX;
                targetResoY = nativeResoY;
            }

            // Create points for the mesh grid based on lat and lon pixel information and elevation
            List<Point3d> pointList = new List<Point3d>();

            // Create boundary box that follows pixel boundary frame
            double halfResoX = nativeResoX / 2;
            // The frame extends half a native pixel beyond the outer sample centres so that it
            // follows the outer pixel edges, even when the mesh grid is coarser.
            double halfResoY = nativeResoY / 2;
            pointList.Add(new Point3d(startLon - halfResoX, startLat - halfResoY, 0));
            pointList.Add(new Point3d(startLon - halfResoX, endLat + halfResoY, 0));
            pointList.Add(new Point3d(endLon + halfResoX, endLat + halfResoY, 0));
            pointList.Add(new Point3d(endLon + halfResoX, startLat - halfResoY, 0));
            // Repeating the first corner closes the polyline.
            pointList.Add(pointList[0]);

            geoFrame = new Polyline(pointList);

            // The list is reused for the grid vertices, so the frame corners must already have
            // been consumed.
            pointList = new List<Point3d>();

            // Longitude is the outer loop, so the vertex for column i and row j ends up at index i
            // * targetHeight + j.
            for (int i = 0; i < targetWidth; i++)
            {
                for (int j = 0; j < targetHeight; j++)
                {
                    double lon = startLon + i * targetResoX;
                    double lat = startLat + j * targetResoY;
                    // The projected X and Y values are passed as the lon and lat arguments of the
                    // reader's lookup.
                    double elevation = geoTIFF.GetElevationAtLatLon(lat, lon);
                    pointList.Add(new Point3d(lon, lat, elevation));
                }
            }

            // Create Mesh object
            Mesh gridMesh = new Mesh();

            // Add points to the grid mesh
            foreach (Point3d pt in pointList)
            {
                gridMesh.Vertices.Add(pt);
            }

            // Create faces for the grid mesh
            int rows = targetHeight; // Assuming y represents latitude
            int cols = targetWidth;  // Assuming x represents longitude

            for (int i = 0; i < cols - 1; i++)
            {
                for (int j = 0; j < rows - 1; j++)
                {
                    // These are the four corners of one grid cell, using the column-major layout.
                    // For example, with rows 3, i 1 and j 0, the face is (3, 4, 7, 6).
                    int index = i * rows + j;
                    int index2 = index + 1;
                    int index3 = index + rows;
                    int index4 = index3 + 1;

                    gridMesh.Faces.AddFace(index, index2, index4, index3);
                }
            }

            // Compute normals
            gridMesh.Normals.ComputeNormals();

            // Compact the mesh
            gridMesh.Compact();

            return gridMesh;
        }
        protected override Bitmap Icon
        {
            // The icon is read from an embedded resource, and a new bitmap is created on every
            // access.
            get
            { return new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("CastorPlugin.Resources.ProjGeoTIFF.png")); }
        }
        public override Guid ComponentGuid
        {
            // This fixed GUID identifies the component in saved definitions, so changing it would
            // break existing files that use the component.
            get { return new Guid("4d2a3738-ce71-4d72-8e51-51f925375333"); }
        }
        public override GH_Exposure Exposure => GH_Exposure.primary;
    }

}
