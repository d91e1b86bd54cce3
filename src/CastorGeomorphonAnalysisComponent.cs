/*
 * Classifies a grid mesh into landform types by passing it, the min and max search radii and the
 * slope threshold to Morphon.Generate, then outputs each result's class as an integer and its
 * display colour in result order. Max radius and threshold must be above zero, or the component
 * reports an error and sets no output. When the min radius is positive, results whose centre lies
 * within that distance of the mesh's XY bounding box edge are masked to -1 and coloured white.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Geomorphon2;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace CastorPlugin
{
    public class CastorGeomorphonAnalysisComponent : Grasshopper.Kernel.GH_Component
    {

        public CastorGeomorphonAnalysisComponent()
          : base("Geomorphon Analysis", "Geomorphon",
              "Landform classification using geomorphon approach (Jasiewicz & Stepinski, 2013). Landform classification based on local curvature within a search window. Classification into 10 landform types (Flat = 0; Footslope = 1; Valley = 2; Basin = 3; Hollow = 4; Shoulder = 5; Ridge = 6; Peak = 7; Spur = 8; Slope = 9)",
              "Castor", "Analyze")
        {
        }

        protected override void RegisterInputParams(Grasshopper.Kernel.GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "Mesh", "Grid Mesh for analysis.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Max Radius", "Max Radius", "Maximum distance to include point in Search Window.", GH_ParamAccess.item, 100);
            pManager.AddNumberParameter("Min Radius", "Min Radius", "Minimum distance to include point in Search Window.", GH_ParamAccess.item, 0);
            // Entered in percent; the default of 5 reaches Morphon.Generate as 0.05 after the
            // multiply by 0.01.
            pManager.AddNumberParameter("Threshold Slope", "Threshold", "Slope Threshold in percent.", GH_ParamAccess.item, 5);
        }


        protected override void RegisterOutputParams(Grasshopper.Kernel.GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddIntegerParameter("Classifications", "Classifications", "Classifications.", GH_ParamAccess.list);
            pManager.AddColourParameter("Colors", "Colors", "Colors.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Variable input
            Mesh mesh = new Mesh();
            double searchRadius = 100;
            double minSearchRadius = 0;
            double m_Thresh = 1;

            // Get input data
            if (!DA.GetData(0, ref mesh)) { return; }
            if (!DA.GetData(1, ref searchRadius)) { return; }
            if (!DA.GetData(2, ref minSearchRadius)) { return; }
            if (!DA.GetData(3, ref m_Thresh)) { return; }
            // Only the max radius and the threshold are checked here; the min radius goes to
            // Morphon.Generate as entered.
            if (searchRadius <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Radius must be greater than zero");
                return;
            }

            if (m_Thresh <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Threshold must be greater than zero");
                return;
            }

            // Generate
            List<Morphon> m_Morphon = Morphon.Generate(mesh, minSearchRadius, searchRadius, m_Thresh * 0.01);

            // Obscure boundary colors
            var bbox = mesh.GetBoundingBox(true);
            // The three lists are pre-sized to the result count so each entry can be set by index;
            // the points list only feeds the boundary test and is never output.
            var m_Mask = new List<int>(new int[m_Morphon.Count]);
            var m_Colors = new List<Color>(new Color[m_Morphon.Count]);
            var m_Points = new List<Point3d>(new Point3d[m_Morphon.Count]);
            for (int i = 0; i < m_Morphon.Count; i++)
            {
                m_Mask[i] = (int)m_Morphon[i].GeoClass;
                m_Colors[i] = m_Morphon[i].DisplayColor;
                m_Points[i] = m_Morphon[i].Center;
                // Results are masked only when the min radius is positive. The distance is the
                // smallest gap from the centre to the four XY sides of the box: a centre at X = 3
                // in a box from 0 to 100, with Y well inside, gives 3, so a min radius of 5 masks
                // it.
                if (minSearchRadius > 0)
                {
                    var distToBoundary = Math.Min(Math.Min(m_Points[i].X - bbox.Min.X, bbox.Max.X - m_Points[i].X), Math.Min(m_Points[i].Y - bbox.Min.Y, bbox.Max.Y - m_Points[i].Y));
                    if (distToBoundary <= minSearchRadius)
                    {
                        m_Mask[i] = -1;
                        m_Colors[i] = Color.White;
                        continue;
                    }
                }
            }

            // Set output data
            DA.SetDataList(0, m_Mask);
            DA.SetDataList(1, m_Colors);
        }


        public override GH_Exposure Exposure { get { return GH_Exposure.tertiary; } }


        protected override Bitmap Icon
        {
            get
            {
                return new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("CastorPlugin.Resources.Geomorphon.png"));
            }
        }

        /// <summary>
        /// Grasshopper uses this ID to match the component in saved documents, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("658b9052-7ca4-4c15-bbe7-90155e44015b"); }
        }
    }
}
