/*
 * Tests which sample points on a terrain mesh can be seen from an eye point set a given height
 * above a search point. SolveInstance validates the inputs and builds one or two all-triangle
 * copies of the mesh that split quads along opposite diagonals. It takes samples either as face
 * centres or as vertices. ViewshedByMeshCollision runs once per copy: for each sample it trims the
 * sight line by the offset at both ends and rejects the sample if that line hits the mesh. It also
 * rejects the sample if a vertical line up from the line's midpoint hits the mesh. Visible points
 * from both passes are merged, and with face centres the matching faces are gathered into a mesh
 * of visible faces.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CastorPlugin
{
    public class CastorViewshedComponent : GH_Component
    {
        public CastorViewshedComponent()
          : base("Viewshed", "Viewshed",
            "Assess which vertices or face centers on a mesh are visible from a point.",
            "Castor", "Analyze")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "Mesh", "Mesh for analysis.", GH_ParamAccess.item);
            pManager.AddPointParameter("Search Point", "Point", "Search point for viewshed analysis.", GH_ParamAccess.item);
            pManager.AddNumberParameter("View Height", "Height", "Height above search point for viewshed analysis.", GH_ParamAccess.item, 1.5);
            pManager.AddNumberParameter("Max Distance", "Distance", "Distance threshold for calculating viewshed. Set to 0 to analyze full mesh.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Mesh Offset", "Offset", "Distance to offset collision line from mesh.", GH_ParamAccess.item, 5);
            pManager.AddBooleanParameter("Use Faces", "Use Faces", "Toggle whether mesh vertices or face centers are used for calculation. True = face centers.", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Flip Quads", "Flip Quads", "Toggle whether quad faces are triangulated using the min or max height deviation along diagonals.", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Use Both Quads", "Both Quads", "Toggle whether both TIN meshes are used for collisions.", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Visible_Points", "Visible", "Vertices visible from given height above search point.", GH_ParamAccess.list);
            pManager.AddMeshParameter("Output Mesh", "Output Mesh", "If using face centers for calculation, output mesh includes only visible faces. Not generated if using vertices.", GH_ParamAccess.item);
            pManager.AddMeshParameter("TIN Mesh", "TIN Mesh", "Mesh with triangulated quads for mesh collision accuracy.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Initalize inputs
            Mesh mesh = new Mesh();
            Point3d searchPoint = default;
            double viewHeight = 0.0;
            double maxDistance = 0.0;
            double meshOffset = 5.0;
            bool useFaceCenters = true;
            bool flipQuadTriFaces = true;
            bool useBothTriQuadFaces = true;

            if (!DA.GetData(0, ref mesh)) return;
            if (!DA.GetData(1, ref searchPoint)) return;
            if (!DA.GetData(2, ref viewHeight)) return;
            if (!DA.GetData(3, ref maxDistance)) return;
            if (!DA.GetData(4, ref meshOffset)) return;
            if (!DA.GetData(5, ref useFaceCenters)) return;
            if (!DA.GetData(6, ref flipQuadTriFaces)) return;
            if (!DA.GetData(7, ref useBothTriQuadFaces)) return;

            // Sanity checks
            if (viewHeight < 0.1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "View height must be greater than zero");
                return;
            }
            if (maxDistance < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Max distance must be equal to or greater than zero");
                return;
            }
            if (meshOffset < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Mesh collision line offset must be equal to or greater than zero");
                return;
            }

            // Create TIN mesh for collision detection
            Mesh TIN_1 = TriangulateMesh(mesh, flipQuadTriFaces);
            // Stays empty when only one triangulation is wanted; it is then never tested.
            Mesh TIN_2 = new Mesh();
            if (useBothTriQuadFaces)
            {
                TIN_2 = TriangulateMesh(mesh, !flipQuadTriFaces);
            }

            // Get search points to explore for viewshed
            List<Point3d> searchPoints = new List<Point3d>();

            // Vertices or face centers
            if (useFaceCenters)
            {
                // Sample i here is face i, which lets a pass record i directly as a face index.
                for (int i = 0; i < mesh.Faces.Count; i++)
                {
                    searchPoints.Add(mesh.Faces.GetFaceCenter(i));
                }
            }
            else
            {
                for (int i = 0; i < mesh.Vertices.Count; i++)
                {
                    searchPoints.Add(mesh.Vertices[i]);
                }
            }

            // Run viewshed analysis
            List<int> faceIndices = new List<int>();
            // faceIndices is shared by both passes, so a face seen in both is listed twice until
            // Distinct below.
            List<Point3d> viewshedPoints = ViewshedByMeshCollision(TIN_1, searchPoints, searchPoint, viewHeight, maxDistance, meshOffset, useFaceCenters, ref faceIndices);
            if (useBothTriQuadFaces)
            {
                viewshedPoints.AddRange(ViewshedByMeshCollision(TIN_2, searchPoints, searchPoint, viewHeight, maxDistance, meshOffset, useFaceCenters, ref faceIndices));
            }

            // Reconstruct simple visibilty mesh from visible faces
            Mesh visibilityMesh = new Mesh();
            // Distinct keeps first-seen order, so faces follow the order in which they were first
            // found visible.
            faceIndices = faceIndices.Distinct().ToList();
            if (useFaceCenters && faceIndices.Count > 0)
            {
                // Faces are added with their original vertex indices and the full vertex list is
                // attached afterwards. Compact then drops every vertex that no visible face uses.
                for(int i = 0; i < faceIndices.Count; i++)
                {
                    visibilityMesh.Faces.AddFace(mesh.Faces[faceIndices[i]]);
                }

                visibilityMesh.Vertices.AddVertices(mesh.Vertices);
                visibilityMesh.Normals.ComputeNormals();
                visibilityMesh.Compact();
            }

            // Set Outputs
            DA.SetDataList(0, viewshedPoints.Distinct());
            DA.SetData(1, visibilityMesh);
            // Only the first triangulation is output, even when two were tested.
            DA.SetData(2, TIN_1);
        }

        /// <summary>
        /// Calculates viewshed points for a given mesh and search points based on mesh collision.
        /// </summary>
        /// <param name="searchPoints"> Search points to iterate viewshed calculation </param>

        private List<Point3d> ViewshedByMeshCollision(Mesh mesh, List<Point3d> searchPoints, Point3d searchPoint, double viewHeight,
            double maxDistance, double meshOffset, bool useFaceCenters, ref List<int> visibleFaces)
        {
            // Only the eye is raised; the samples stay on the mesh surface.
            Point3d viewPoint = new Point3d(searchPoint.X, searchPoint.Y, searchPoint.Z + viewHeight);
            List<Point3d> visiblePoints = new List<Point3d>();

            // Iterate over each search point
            for (int i = 0; i < searchPoints.Count; i++)
            {
                // A sample with the eye's exact X and Y is skipped, so the ground straight below
                // the eye is never reported.
                Point3d sp = searchPoints[i];

                // Avoid points directly over search point
                if ((viewPoint.X == sp.X) && (viewPoint.Y == sp.Y))
                    continue;

                // Create line from view point to search point
                Line viewLine = new Line(viewPoint, sp);
                // Length is measured from the raised eye, so the view height counts toward Max
                // Distance.
                double curMaxDist = viewLine.Length;

                // Avoid points outside of distance threshold if desired
                if ((maxDistance > 0) && (curMaxDist > maxDistance))
                    continue;

                // With the default offset of 5, a sample closer than 10 to the eye skips both mesh
                // tests and counts as visible.
                double collisionOffset = meshOffset;

                // If dist < 2 * offset no need to perform intersect, just accept the view
                if (curMaxDist < collisionOffset * 2)
                {
                    visiblePoints.Add(sp);
                    if (useFaceCenters) // Avoid index out of range exceptions
                        visibleFaces.Add(i);
                    continue;
                }

                // Offset the Line from mesh by given value
                double tStart = Math.Max(0.005, collisionOffset / curMaxDist);
                double tEnd = Math.Min(0.995, (curMaxDist - collisionOffset) / curMaxDist);
                Line offsetLine = new Line(viewLine.PointAt(tStart), viewLine.PointAt(tEnd));

                // Check for intersection with the offset line
                if (Intersection.MeshLine(mesh, offsetLine).Length != 0)
                {
                    continue;
                }

                // Create an upward-pointing line from the midpoint of the offset line
                Point3d offsetMid = offsetLine.PointAt(0.5);
                // The 10000-unit vertical line tests for mesh overhead at the midpoint. The sample
                // passes only if nothing of the mesh lies above that point within that height.
                Point3d upwardEndPoint = new Point3d(offsetMid.X, offsetMid.Y, offsetMid.Z + 10000);
                Line upwardLine = new Line(offsetMid, upwardEndPoint);

                // Check if the upward-pointing line intersects with the mesh
                if (Intersection.MeshLine(mesh, upwardLine).Length == 0)
                {
                    visiblePoints.Add(sp);
                    if (useFaceCenters) // Avoid index out of range exceptions
                        visibleFaces.Add(i);
                }
            }
            // Points come back in sample order, and visibleFaces gains the matching indices as a
            // side effect.
            return visiblePoints;
        }


        /// <summary>
        /// Triangulates a mesh. Only quad faces are affected.
        /// </summary>
        private Mesh TriangulateMesh(Mesh mesh, bool flipQuadTriFaces)
        {
            Mesh triMesh = new Mesh();

            // Faces go in first, using the source mesh's vertex indices; the vertex list is
            // appended after the loop.
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                MeshFace curFace = mesh.Faces[i];

                if (curFace.IsQuad)
                {
                    Point3d a = mesh.Vertices[curFace.A];
                    Point3d b = mesh.Vertices[curFace.B];
                    Point3d c = mesh.Vertices[curFace.C];
                    Point3d d = mesh.Vertices[curFace.D];

                    // Distance comparison (a-c vs b-d)
                    double a_to_c_dist = a.DistanceTo(c);
                    double b_to_d_dist = b.DistanceTo(d);

                    // The XOR with the flag picks the diagonal. With the flag false, a longer A-C
                    // diagonal splits the quad along B-D, so it is cut along its shorter diagonal;
                    // with the flag true it is cut along the longer one. On equal lengths, false
                    // splits along A-C and true along B-D, so negating the flag always gives the
                    // other split.
                    if (a_to_c_dist > b_to_d_dist ^ flipQuadTriFaces)
                    {
                        triMesh.Faces.AddFace(curFace.A, curFace.B, curFace.D);
                        triMesh.Faces.AddFace(curFace.B, curFace.C, curFace.D);
                    }
                    else
                    {
                        triMesh.Faces.AddFace(curFace.A, curFace.B, curFace.C);
                        triMesh.Faces.AddFace(curFace.A, curFace.C, curFace.D);
                    }
                }
                else
                {
                    // Triangles pass through unchanged.
                    triMesh.Faces.AddFace(curFace);
                }
            }

            triMesh.Vertices.AddVertices(mesh.Vertices);
            // UnifyNormals orients the faces consistently, and Compact drops vertices that no face
            // references.
            triMesh.UnifyNormals();
            triMesh.Compact();

            return triMesh;
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;


        protected override System.Drawing.Bitmap Icon
            => new System.Drawing.Bitmap(
                System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("CastorPlugin.Resources.Viewshed.png")!);


        public override Guid ComponentGuid => new Guid("26d571cc-4bb6-4a29-ad8f-921d83b462ae");
    }
}
