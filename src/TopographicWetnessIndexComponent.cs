/*
 * Computes a wetness index per mesh face as the natural log of upstream accumulation over the
 * tangent of slope, then rescales it to 0 to 1 between two percentiles. AssignFaceValues averages
 * the per-vertex accumulation onto faces. Slope is supplied per face in degrees, raised to the
 * minimum slope and converted to radians. Face i of the mesh is paired with slope i, so the slope
 * list needs at least as many entries as the mesh has faces.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace CastorPlugin
{
    public class TopographicWetnessIndexComponent : GH_Component
    {
        public TopographicWetnessIndexComponent()
        : base("TWI", "TWI",
            "Topographic Wetness Index based on upstream catchment area (flow accumulation) and slope.",
            "Castor", "Analyze")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "Mesh", "Mesh for analysis.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Flow Accumulation", "Accumulation",
                "Accumulation for each Mesh vertex, using either MFD or Continuous Drainage outputs.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Slope", "Slope",
                "Slope of cell or cell neighborhood expressed in degrees.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Minimum Slope", "Min Slope",
                "Minimum slope value in degrees. Values of zero result in NaN (division by zero).",
                GH_ParamAccess.item, 0.001);
            pManager.AddIntervalParameter("Domain", "Domain",
                "Domain representing percentiles used for Normalized TPI. For example, [0.01 to 0.99] " +
                "will normalize values from 0 to 1 between the 1st percentile and 99th percentile.",
                GH_ParamAccess.item, new Interval(0.01, 0.99));
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("TWI", "TWI",
                "Raw Topographic Wetness Index of each cell face. Faces of similar values are likely to become saturated under similar conditions.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Normalized TWI", "Normalized TWI",
                "Normalized Topographic Wetness Index of each cell face. Faces of similar values are likely to become saturated under similar conditions.",
                GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = new Mesh();
            List<double> accumulation = new List<double>();
            List<double> slope = new List<double>();
            double minSlope = 0.001;
            Interval domain = new Interval(0, 1);


            if (!DA.GetData(0, ref mesh)) return;
            if (!DA.GetDataList(1, accumulation)) return;
            if (!DA.GetDataList(2, slope)) return;
            if (!DA.GetData(3, ref minSlope)) return;
            if (!DA.GetData(4, ref domain)) return;

            // Validate and fix domain
            if (domain.T0 == domain.T1 || domain.IsDecreasing)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Domain is invalid.");
                return;
            }

            // Bounds outside 0 to 1 are clamped rather than rejected, so [-0.5, 2] becomes [0, 1].
            if (domain.T0 < 0) domain.T0 = 0;
            if (domain.T1 > 1) domain.T1 = 1;

            // Corner averaging is used here; the maximum branch of AssignFaceValues is never taken
            // from this component.
            bool useAverage = true;
            List<double> facedAccumulations = AssignFaceValues(mesh, accumulation, useAverage);

            // Set slope to minimum acceptable value if needed
            List<double> fixedSlope = new List<double>();
            // Converts degrees to radians and raises any slope below the minimum to it. With the
            // default 0.001, a flat face uses 0.001 degrees, which keeps tan above zero.
            foreach (double s in slope)
                fixedSlope.Add(Math.Max(s * (Math.PI / 180), minSlope * (Math.PI / 180)));

            // Calculate Raw TWI
            List<double> rawTwi = new List<double>();
            // Example: accumulation 50 on a 45 degree face gives ln(50 / 1) ≈ 3.91.
            for (int i = 0; i < facedAccumulations.Count; i++)
                rawTwi.Add(Math.Log(facedAccumulations[i] / Math.Tan(fixedSlope[i])));

            // Get lower and upper percentile values from the domain
            List<double> normTwi = new List<double>();
            // The sorted copy is used only to find percentiles; rawTwi stays in face order.
            List<double> sortedTwi = new List<double>(rawTwi);
            sortedTwi.Sort();
            // With 200 faces and the default [0.01, 0.99], p0 = 2 and p1 = 198.
            int p0 = (int)Math.Floor(domain.T0 * sortedTwi.Count);
            int p1 = (int)Math.Floor(domain.T1 * sortedTwi.Count);

            // Bounding
            if (p0 < 0)
                p0 = 0;
            // A T1 of 1 would index one past the end, so p1 is held to the last element.
            if (p1 >= rawTwi.Count)
                p1 = rawTwi.Count - 1;

            double lowerTwi = sortedTwi[p0];
            double range = sortedTwi[p1] - lowerTwi;

            // Calculate Normalized TWI
            for (int i = 0; i < rawTwi.Count; i++)
            {
                // Values below the lower percentile clamp to 0 and values above the upper one
                // clamp to 1.
                double adjustedTwi = (rawTwi[i] - lowerTwi) / range;
                if (adjustedTwi < 0)
                    adjustedTwi = 0;
                if (adjustedTwi > 1)
                    adjustedTwi = 1;
                normTwi.Add(adjustedTwi);
            }

            DA.SetDataList(0, rawTwi);
            DA.SetDataList(1, normTwi);
        }

        /// <summary>
        /// Collapses per-vertex scores onto faces using either the mean or the maximum of the A, B,
        /// C and D corners. For a triangle D repeats C, so the mean is of A, B and C.
        /// </summary>
        public static List<double> AssignFaceValues(Mesh searchMesh, List<double> vertexScores, bool useAverage)
        {
            // Assign face scores based on vertex scores
            List<double> faceScores = new List<double>();
            // Faces are visited in mesh order, so result i belongs to face i. Every vertex index a
            // face uses must fall inside vertexScores.
            if (useAverage)
            {
                for (int i = 0; i < searchMesh.Faces.Count; i++)
                {
                    double total = vertexScores[searchMesh.Faces[i].A];
                    total += vertexScores[searchMesh.Faces[i].B];
                    total += vertexScores[searchMesh.Faces[i].C];
                    if (searchMesh.Faces[i].IsQuad) total += vertexScores[searchMesh.Faces[i].D];
                    total /= searchMesh.Faces[i].IsQuad ? 4.0 : 3.0;
                    faceScores.Add(total);
                }
            }
            else // Uses the maximum
            {
                for (int i = 0; i < searchMesh.Faces.Count; i++)
                {
                    double scoreA = vertexScores[searchMesh.Faces[i].A];
                    double scoreB = vertexScores[searchMesh.Faces[i].B];
                    double scoreC = vertexScores[searchMesh.Faces[i].C];
                    double scoreD = vertexScores[searchMesh.Faces[i].D];
                    double maxScore = Math.Max(Math.Max(scoreA, scoreB), Math.Max(scoreC, scoreD));
                    faceScores.Add(maxScore);
                }
            }
            return faceScores;
        }


        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon
            => new Bitmap(
                System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("CastorPlugin.Resources.TWI.png")!);


        public override Guid ComponentGuid => new Guid("eea64248-cc69-44c1-8ded-706021c1acfc");
    }
}
