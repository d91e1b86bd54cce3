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
    /// <summary>
    /// Contours are kept in fields so DrawViewportWires can draw the result of the last solve.
    /// </summary>
    public class CastorGenerateMeshContoursComponent : Grasshopper.Kernel.GH_Component
    {
        // Outputs
        List<Curve> majorContours = new List<Curve>();
        List<Curve> minorContours = new List<Curve>();

        Color majorColor = Color.DarkSlateGray;
        Color minorColor = Color.Gray;
        double majorWidth = 2, minorWidth = 1;
        bool renderSetting = true;

        /// <summary>
        /// Each implementation of GH_Component must provide a public 
        /// constructor without any arguments.
        /// Category represents the Tab in which the component will appear, 
        /// Subcategory the panel. If you use non-existing tab or panel names, 
        /// new tabs/panels will automatically be created.
        /// </summary>
        public CastorGenerateMeshContoursComponent() : base("Generate Mesh Contours", "MeshContours", "Generate major and minor contours from a mesh.", "Castor", "Visualize")
        {
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(Grasshopper.Kernel.GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "Mesh", "Input mesh.", GH_ParamAccess.item);
            // Despite the description, this value is a multiplier: a major contour falls every
            // Major × Minor units of height above zmin, or above 0 when no Base Elevation is given.
            pManager.AddNumberParameter("Major Contour Interval", "Major Contour Interval", "Every Nth contour will be a major contour.", GH_ParamAccess.item, 5);
            pManager.AddNumberParameter("Minor Contour Interval", "Contour Interval", "Distance between each contour.", GH_ParamAccess.item, 5);
            pManager.AddColourParameter("Major Contour Color", "Major Color", "Major contour color swatch.", GH_ParamAccess.item, Color.DarkSlateGray);
            pManager.AddColourParameter("Minor Contour Color", "Minor Color", "Minor contour color swatch.", GH_ParamAccess.item, Color.Gray);
            pManager.AddNumberParameter("Major Contour Width", "Major Width", "Major contour lineweight.", GH_ParamAccess.item, 2);
            pManager.AddNumberParameter("Minor Contour Width", "Minor Width", "Minor contour lineweight.", GH_ParamAccess.item, 1);
            pManager.AddNumberParameter("Base Elevation", "Base Elevation", "Base Elevation to generate contours. Contours will only generate above this value.", GH_ParamAccess.item);
            pManager[7].Optional = true;
            pManager.AddNumberParameter("Max Elevation", "Max Elevation", "Max Elevation to generate contours. Contours will only generate below this value.", GH_ParamAccess.item);
            pManager[8].Optional = true;
            pManager.AddBooleanParameter("Display Contours", "Display", "Toggle whether contours are previewed with the component.", GH_ParamAccess.item, true);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(Grasshopper.Kernel.GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Major Contours", "Major", "Major Contours.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Minor Contours", "Minor", "Minor Contours.", GH_ParamAccess.list);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object can be used to retrieve data from input parameters and 
        /// to store data in output parameters.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Variable input
            Mesh m_Mesh = null;
            double m_MajorTick = 0;
            double m_MinorTick = 0;
            // -10001 and 10001 are sentinels for unconnected optional inputs and are compared
            // against below. Real limits equal to them are ignored.
            double m_MinElev = -10001;
            double m_MaxElev = 10001;

            // Get input data
            if (!DA.GetData(0, ref m_Mesh)) { return; }
            if (!DA.GetData(1, ref m_MajorTick)) { return; }
            if (!DA.GetData(2, ref m_MinorTick)) { return; }
            if (!DA.GetData(3, ref majorColor)) { return; }
            if (!DA.GetData(4, ref minorColor)) { return; }
            if (!DA.GetData(5, ref majorWidth)) { return; }
            if (!DA.GetData(6, ref minorWidth)) { return; }
            DA.GetData(7, ref m_MinElev);
            DA.GetData(8, ref m_MaxElev);
            DA.GetData(9, ref renderSetting);

            // Reset variables to draw
            majorContours.Clear(); minorContours.Clear();

            // Declare tolerance and assess contour options
            double tolerance = 0.1;
            // A non-positive interval would make the contour count divide by zero or go negative,
            // so it falls back to 1.
            if (m_MinorTick <= 0) m_MinorTick = 1;
            if (m_MaxElev <= m_MinElev) return;

            // Helper variables
            BoundingBox brect = m_Mesh.GetBoundingBox(true);
            double maxZ = Math.Ceiling(brect.Max.Z);
            if (m_MaxElev != 10001 && m_MaxElev < maxZ) maxZ = m_MaxElev;
            // The range is widened to whole numbers on both ends. For example, Z from 2.3 to 17.6
            // with interval 5 gives maxZ 18, zcount ceil(16 / 5) = 4, and zmin floor(2 / 5) * 5 =
            // 0.
            int zcount = (int)(Math.Ceiling((maxZ - Math.Floor(brect.Min.Z)) / m_MinorTick));
            double zmin = Math.Floor(Math.Floor(brect.Min.Z) / m_MinorTick) * m_MinorTick;
            // When a base elevation is given it replaces the snapped minimum, so contour levels
            // are measured from floor(m_MinElev) rather than from a multiple of the interval.
            if (m_MinElev != -10001) { zmin = (int)Math.Floor(m_MinElev); zcount = (int)Math.Ceiling((maxZ - zmin) / m_MinorTick); }
            // A given Max Elevation rounds the level count down instead, so no level lies above it.
            if (m_MaxElev != 10001 && zmin + zcount * m_MinorTick > m_MaxElev) zcount = (int)Math.Floor((m_MaxElev - zmin) / m_MinorTick);
            Point3d from = new Point3d(brect.Min.X, brect.Min.Y, zmin);
            Point3d to = new Point3d(brect.Min.X, brect.Min.Y, zmin + zcount * m_MinorTick);

            // Generate contours, check if major
            Curve[] contours_generated = Mesh.CreateContourCurves(m_Mesh, from, to, m_MinorTick, tolerance);
            foreach (Curve contour in contours_generated)
            {
                // Height is taken from the curve end point relative to the major test's reference
                // level: zmin when a Base Elevation is given, else 0. It is taken as a distance, so
                // the test below holds for levels below 0 as well.
                double contourHeight = Math.Abs(contour.PointAtEnd.Z - (m_MinElev != -10001 ? zmin : 0));
                if (m_MajorTick <= 1) { majorContours.Add(contour); continue; }
                else if ((Math.Abs(contourHeight % (m_MajorTick * m_MinorTick)) < tolerance) || Math.Abs((contourHeight % (m_MajorTick * m_MinorTick)) - (m_MajorTick * m_MinorTick)) < tolerance) { majorContours.Add(contour); continue; }
                minorContours.Add(contour);
            }

            // Set output data
            DA.SetDataList(0, majorContours);
            DA.SetDataList(1, minorContours);
            // Redraws the preview with the new contour lists.
            ExpirePreview(true);
        }

        /// <summary>
        /// Draws the major and minor contours in the viewport
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // Do not draw if component is hidden
            if (Hidden)
            {
                return;
            }
            // Do not draw if disabled
            if (!renderSetting)
            {
                return;
            }
            // Define output colors variables as selected or not
            Color majorOutput = (OnPingDocument() != null && OnPingDocument().SelectedObjects().Contains(this)) ? Color.FromArgb(100, 0, 150, 0) : majorColor;
            Color minorOutput = (OnPingDocument() != null && OnPingDocument().SelectedObjects().Contains(this)) ? Color.FromArgb(100, 0, 150, 0) : minorColor;
            // Draw all contours
            foreach (var majorContour in majorContours)
            {
                // Line widths are truncated to whole pixels, so a width of 1.9 draws as 1.
                args.Display.DrawCurve(majorContour, majorOutput, (int)majorWidth);
            }
            foreach (var minorContour in minorContours)
            {
                args.Display.DrawCurve(minorContour, minorOutput, (int)minorWidth);
            }
        }

        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.primary; }
        }

        /// <summary>
        /// Provides an Icon for every component that will be visible in the User Interface.
        /// Icons need to be 24x24 pixels.
        /// </summary>
        protected override Bitmap Icon
        {
            get
            {
                return new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("CastorPlugin.Resources.MeshContours.png"));
            }
        }

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("2794e539-c1a3-4195-b012-0367a9ee33a2"); }
        }
    }
}
