/*
 * Reads a GeoTIFF whose corner positions are latitude/longitude, converts the start and end
 * corners to UTM with CoordinateSharp, and builds a Rhino mesh of the elevation samples on an
 * evenly spaced UTM grid. SolveInstance takes a file path, calls OpenGeoTIFF and outputs only the
 * mesh; the point list returned with it is dropped. Points are stored column by column, and a quad
 * is added only where all four of its corners lie above zero elevation.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Grasshopper.Kernel;
using GeoTiffElevationReader;
using CoordinateSharp;
using System.Drawing;

namespace CastorPlugin
{
    public class CastorImportGeoTIFFComponent : GH_Component
    {
        public CastorImportGeoTIFFComponent()
          : base("Import Geographic GeoTIFF", "GeoTIFF", "Import a GeoTIFF file that uses a Geographic Coordinate System (Lat/Long). Use Projected GeoTIFF for greater accuracy.", "Castor", "GeoTIFF")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("File Path", "File", "File path for GeoTIFF", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("GeoTIFF Mesh", "Mesh", "Mesh representing the GeoTIFF", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var fileTemp = "0";
            // With no path input the component stops with no output, so the placeholder "0" is
            // never opened.
            if (!DA.GetData(0, ref fileTemp)) { return; }
            var result = OpenGeoTIFF(fileTemp);

            // Only the mesh, the tuple's second item, is sent out.
            DA.SetData(0, result.Item2);

        }

        private (List<Point3d>, Mesh) OpenGeoTIFF(string filePath)
        {
            GeoTiff geoTiff = new GeoTiff(filePath);
            var lat1 = geoTiff.metadata.DataStartLat;
            var lon1 = geoTiff.metadata.DataStartLon;
            var lat2 = geoTiff.metadata.DataEndLat;
            var lon2 = geoTiff.metadata.DataEndLon;

            var first = new Coordinate(lat1, lon1).UTM;
            var second = new Coordinate(lat2, lon2).UTM;

            var Started_Northing = first.Northing;
            var Started_Easting = first.Easting;

            var Ended_Northing = second.Northing;
            var Ended_Easting = second.Easting;

            var Width = geoTiff.metadata.Width;
            var Height = geoTiff.metadata.Height;

            // The UTM span is split over Width - 1 gaps so the first and last columns land exactly
            // on the two corners, e.g. 1000 m across 11 columns gives 100 m.
            var XIncrement = (Ended_Easting - Started_Easting) / (Width - 1);
            var YIncrement = (Ended_Northing - Started_Northing) / (Height - 1);

            List<Point3d> points = new List<Point3d>();

            for (int x = 0; x < Width; x++)
            {
                for (int y = 0; y < Height; y++)
                {
                    double UTMX = Started_Easting + (x * XIncrement);
                    double UTMY = Started_Northing + (y * YIncrement);
                    // y counts up from the start northing while the raster row is read from the
                    // other end, Height - 1 - y.
                    double Elevation = geoTiff.GetElevationAtPoint(x, Height - 1 - y);

                    // x is the outer loop, so a point's index is x * Height + y, which the face
                    // loop relies on.
                    points.Add(new Point3d(UTMX, UTMY, Elevation));
                }
            }
            Mesh mesh = new Mesh();
            foreach (Point3d vertex in points)
            {
                mesh.Vertices.Add(vertex);
            }

            int step = Height;
            for (int i = 0; i < Width - 1; i++)
            {
                for (int j = 0; j < step - 1; j++)
                {
                    // With Height 3, i = 1, j = 0 gives vertices 3, 4, 6 and 7: the next sample in
                    // the same column and the matching pair in the next column.
                    int vertex1 = i * step + j;
                    int vertex2 = vertex1 + 1;
                    int vertex3 = vertex1 + step;
                    int vertex4 = vertex3 + 1;
                    // A cell with any corner at zero or below gets no face and leaves a hole.
                    if (points[vertex1].Z > 0)
                    {
                        if (points[vertex2].Z > 0)
                        {
                            if (points[vertex3].Z > 0)
                            {
                                if (points[vertex4].Z > 0)
                                {
                                    mesh.Faces.AddFace(vertex1, vertex2, vertex4, vertex3);
                                }
                            }
                        }
                    }
                }
            }
            mesh.Normals.ComputeNormals();
            // Compact drops vertices used by no face, so the mesh's vertex indices can differ from
            // the points list.
            mesh.Compact();
            return (points, mesh);
        }


        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override Bitmap Icon
        {
            get
            {
                // The icon is read from an embedded resource each time the getter runs.
                return new System.Drawing.Bitmap(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CastorPlugin.Resources.GeoTIFF.png"));
            }
        }
        /// <summary>
        /// Each component must have a unique Guid to identify it. 
        /// It is vital this Guid doesn't change otherwise old ghx files 
        /// that use the old ID will partially fail during loading.
        /// </summary>
        public override Guid ComponentGuid => new Guid("6937cf60-fc6c-4d48-adb9-9f94d2e98d16");
    }
}
