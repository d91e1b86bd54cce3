using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace CastorPlugin
{
    /// <summary>
    /// Builds a Delaunay mesh in the XY plane from points sampled along the input curves.
    /// Breaklines and contours only add points. An optional boundary is passed as an edge
    /// constraint.
    /// </summary>
    public class GenerateMeshFromCurvesComponent : GH_Component
    {
        /// <summary>
        /// Each implementation of GH_Component must provide a public 
        /// constructor without any arguments.
        /// Category represents the Tab in which the component will appear, 
        /// Subcategory the panel. If you use non-existing tab or panel names, 
        /// new tabs/panels will automatically be created.
        /// </summary>
        public GenerateMeshFromCurvesComponent() : base("Generate Mesh From Curves", "Mesh From Curves", "Generate a topography mesh from input curves.", "Castor", "Edit Mesh")
        {
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(Grasshopper.Kernel.GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "Curves", "Curves representing contours and breaklines of topography.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Resolution", "Resolution", "Resolution of input curves.", GH_ParamAccess.item, 5);
            pManager.AddNumberParameter("Precision", "Precision", "Number of decimal points used for removing duplicate vertices.", GH_ParamAccess.item, 1);
            pManager.AddBooleanParameter("Use Control Points", "Control Points", "Toggle whether control points are included as vertices.", GH_ParamAccess.item, false);
            pManager.AddCurveParameter("Boundary", "Boundary", "Closed polyline representing boundary of topography mesh.", GH_ParamAccess.list);
            pManager[4].Optional = true;
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(Grasshopper.Kernel.GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "Mesh", "Delaunay mesh representing topography.", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object can be used to retrieve data from input parameters and 
        /// to store data in output parameters.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Input variables
            List<Curve> m_Curves = new List<Curve>();
            double m_Resolution = 0;
            double m_Precision = 1;
            bool m_VertexControl = true;
            Mesh m_mesh = new Mesh();
            List<Curve> m_Boundary = new List<Curve>();

            // Get input data
            if (!DA.GetDataList(0, m_Curves)) { return; }
            if (!DA.GetData(1, ref m_Resolution)) { return; }
            if (!DA.GetData(2, ref m_Precision)) { return; }
            if (!DA.GetData(3, ref m_VertexControl)) { return; }
            DA.GetDataList(4, m_Boundary);

            // Correct negative numbers
            if (m_Precision < 0)
            {
                m_Precision = 0;
            }
            if (m_Resolution <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Resolution must be greater than zero");
                return;
            }

            // Generate polylines from curves, remove duplicates
            List<Point3d> vertices = new List<Point3d>();
            for (int i = 0; i < m_Curves.Count; i++)
            {
                // Rebuilding to degree 1 with about length / Resolution control points gives
                // points roughly Resolution apart; a curve shorter than that keeps its two ends.
                Curve resampledCurve = m_Curves[i].Rebuild(Math.Max(2, (int)(m_Curves[i].GetLength() / m_Resolution)), 1, false);
                vertices.AddRange(resampledCurve.ControlPolygon());
            }
            // Add control vertices to vertices
            if (m_VertexControl)
            {
                for (int i = 0; i < m_Curves.Count; i++)
                {
                    vertices.AddRange(m_Curves[i].ControlPolygon());
                }
            }

            // Convert boundary into polylines
            List<Polyline> boundaryPoly = new List<Polyline>();
            for (int i = 0; i < m_Boundary.Count; i++)
            {
                boundaryPoly.Add(m_Boundary[i].ControlPolygon());
            }

            // Remove duplicate vertices within tolerance
            List<Point3d> roundedVertices = new List<Point3d>();
            // Only X and Y are rounded, to at most the 15 decimals Math.Round takes; of points at
            // the same rounded XY, the first one's Z is kept.
            var decimals = Math.Min(15, (int)Math.Round(m_Precision));
            for (int i = 0; i < vertices.Count; i++)
            {
                var x = Math.Round(vertices[i].X, decimals);
                var y = Math.Round(vertices[i].Y, decimals);
                roundedVertices.Add(new Point3d(x, y, vertices[i].Z));
            }

            // Remove duplicate control points
            List<List<Point3d>> boundaryEdges = new List<List<Point3d>>();

            List<Point3d> uniqueXY = roundedVertices.GroupBy(v => (v.X, v.Y)).Select(g => g.First()).ToList();
            List<Point3d> uniqueXYz0 = new List<Point3d>();
            // Boundary vertices take Z from the nearest curve point measured in plan. The
            // flattened copy exists so this lookup ignores height differences.
            if (boundaryPoly.Count > 0)
            {
                foreach (var vertex in uniqueXY)
                {
                    uniqueXYz0.Add(new Point3d(vertex.X, vertex.Y, 0));
                }
            }

            for (int i = 0; i < boundaryPoly.Count; i++)
            {
                List<Point3d> boundaryPolyVertices = boundaryPoly[i].ToList();
                { 
                    List<Point3d> boundaryEdge = new List<Point3d>();
                    for (int j = 0; j < boundaryPolyVertices.Count; j++)
                    {
                        // ClosestIndexInList returns an index into the flattened list, which
                        // shares its order with uniqueXY, so the index picks the original point
                        // with its Z.
                        var closest = uniqueXY[Point3dList.ClosestIndexInList(uniqueXYz0, boundaryPolyVertices[j])];
                        boundaryEdge.Add(new Point3d(boundaryPolyVertices[j].X, boundaryPolyVertices[j].Y, closest.Z));
                    }
                    boundaryEdges.Add(boundaryEdge);
                }
            }

            // Delaunay mesh vertices
            m_mesh = Mesh.CreateFromTessellation(uniqueXY, boundaryEdges, Plane.WorldXY, false);
            if (m_mesh == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The curves could not be triangulated");
                return;
            }
            // Normals are rebuilt after tessellation so the output shades consistently.
            m_mesh.RebuildNormals();
            m_mesh.Compact();

            // Set output data
            DA.SetData(0, m_mesh);
        }

        /// <summary>
        /// Provides an Icon for every component that will be visible in the User Interface.
        /// Icons need to be 24x24 pixels.
        /// </summary>
        protected override Bitmap Icon
        {
            get
            {
                return new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("CastorPlugin.Resources.GenerateMeshfromContours.png"));
            }
        }

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("2d5ecd3b-ca81-4170-af7a-4f8c1a95f8da"); }
        }

        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.primary; }
        }
    }
}
