/*
 * Measures how steep each face of a mesh is and builds a copy that keeps only the faces at or
 * under a percent-slope limit. SolveInstance validates the limit and passes the mesh to
 * AnalyzeMeshSlope. That method returns the trimmed mesh plus one percent value and one degree
 * value per input face, in face order. Both lists cover every face, whether or not it survives the
 * cut.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;


namespace CastorPlugin
{
    public class CastorMeshSlopeAnalysisComponent : GH_Component
    {
        public CastorMeshSlopeAnalysisComponent()
          : base("Slope Analysis",
                "MeshSlope",
                "Calculate the percentage slope of each face of a mesh.",
                "Castor", "Analyze")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "Mesh", "Mesh for analysis.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Threshold", "Threshold", "Threshold percent slope for including faces.", GH_ParamAccess.item, 8);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Percent Slope", "Slope %", "Percentage slope of each mesh face.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Degree Slope", "Slope", "Angle of slope of each mesh face.", GH_ParamAccess.list);
            pManager.AddMeshParameter("Clipped Mesh", "Mesh", "Mesh with only faces equal to or below threshold.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh analysisMesh = new Mesh();
            double threshold = 0.0;

            if (!DA.GetData(0, ref analysisMesh)) return;
            if (!DA.GetData(1, ref threshold)) return;
            // A zero or negative limit stops the solve before any analysis, leaving all three
            // outputs unset.
            if (threshold <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Threshold must be greater than or equal to zero");
                return;
            }

            var (analysisResultMesh, percentSlopes, angleSlopes) = AnalyzeMeshSlope(analysisMesh, threshold);
            DA.SetDataList(0, percentSlopes);
            DA.SetDataList(1, angleSlopes);
            DA.SetData(2, analysisResultMesh);
        }

        public static (Mesh, List<double>, List<double>) AnalyzeMeshSlope(Mesh mesh, double threshold)
        {
            List<double> percentSlopes = new List<double>();
            List<double> angleSlopes = new List<double>();
            Mesh culledMesh = new Mesh();

            // A null, invalid or faceless mesh yields an empty mesh and two empty lists instead of
            // an exception.
            if (mesh == null || !mesh.IsValid || mesh.Faces.Count == 0)
                return (culledMesh, percentSlopes, angleSlopes);

            // Copy original mesh vertices
            foreach (var vertex in mesh.Vertices)
            {
                // Every vertex is copied in its original order so the source face indices stay
                // valid in culledMesh; unused vertices are dropped by Compact at the end.
                Point3d newVertex = new Point3d(vertex);
                culledMesh.Vertices.Add(newVertex);
            }

            // Iterate over each face, computing percent slope and optionally adding to culled mesh
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                MeshFace currentFace = mesh.Faces[i];
                Point3d cornerA = new Point3d(mesh.Vertices[currentFace.A]);
                Point3d cornerB = new Point3d(mesh.Vertices[currentFace.B]);
                Point3d cornerC = new Point3d(mesh.Vertices[currentFace.C]);
                Point3d cornerD = currentFace.IsQuad ? new Point3d(mesh.Vertices[currentFace.D]) : Point3d.Unset;

                // For a quad the normal is the cross product of its two diagonals, which gives one
                // tilt even for a non-planar quad. A triangle uses two edges leaving A.
                Vector3d faceNormal = currentFace.IsQuad
                    ? Vector3d.CrossProduct(cornerC - cornerA, cornerD - cornerB)
                    : Vector3d.CrossProduct(cornerB - cornerA, cornerC - cornerA);
                // After unitizing, Z is the cosine of the face's tilt, and its absolute value
                // below makes a downward-facing normal read the same tilt. A normal of (0, 0.6,
                // 0.8) gives acos(0.8) ≈ 36.87 degrees, and tan of that x 100 = 75 percent.
                faceNormal.Unitize();

                // Angle between normal and global Z axis
                double angleFromNormalToGlobal = Math.Acos(Math.Abs(faceNormal.Z)) * (180.0 / Math.PI);

                // Calculate percent slope
                double slopePercent = Math.Tan(angleFromNormalToGlobal * (Math.PI / 180.0)) * 100;

                // Add percent slope and angle slope for this face
                percentSlopes.Add(slopePercent);
                // Degrees run from 0 for a level face to 90 for a vertical one, where the percent
                // value grows without bound.
                angleSlopes.Add(angleFromNormalToGlobal);

                // Add face to culled mesh if below threshold
                if (slopePercent <= threshold)
                    culledMesh.Faces.AddFace(currentFace);
            }

            // Normals are recomputed for the kept faces only. Compact then removes vertices that
            // no kept face uses and renumbers the faces to match.
            culledMesh.Normals.ComputeNormals();
            culledMesh.Compact();

            return (culledMesh, percentSlopes, angleSlopes);
        }


        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon
            => new System.Drawing.Bitmap(
                System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("CastorPlugin.Resources.MeshSlope.png")!);


        /// <summary>
        /// Each component must have a unique Guid to identify it. 
        /// It is vital this Guid doesn't change otherwise old ghx files 
        /// that use the old ID will partially fail during loading.
        /// </summary>
        public override Guid ComponentGuid => new Guid("63127241-fb3d-4f11-8d40-67c9b334108e");
    }
}
