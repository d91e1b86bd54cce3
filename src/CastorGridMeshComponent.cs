/*
 * Turns a source mesh into a regular grid mesh by sampling heights along vertical rays.
 * SolveInstance reads the mesh, spacing, offset and an optional context mesh, builds a
 * triangulated copy of the source's quad faces, then hands everything to SampleMeshWithRaycast.
 * That method lays a square XY grid over the bounding box of the source, or of source plus
 * context, and gives each grid point a Z from the first mesh its ray hits, in this order: source,
 * triangulated copy, context. If no ray hits, Z comes from the nearest point on the source. Points
 * are stored in x-major order, and the face indices rely on that order.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;

namespace CastorPlugin {
    public class CastorGridMeshComponent : GH_Component {

        public CastorGridMeshComponent()
          : base("Generate Grid Mesh", "GridMesh",
              "Samples an input mesh with a square grid of points, generating a grid mesh. Points beyond the input mesh match the elevation of the " +
              "nearest mesh point.", 
              "Castor", "Edit Mesh") {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager) {
            pManager.AddMeshParameter("Mesh", "Mesh", "Grid Mesh for analysis.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Resolution", "Resolution", "Resolution for point grid.", GH_ParamAccess.item, 100);
            pManager.AddNumberParameter("Offset", "Offset", "Offset from mesh boundary.", GH_ParamAccess.item, 0);
            pManager.AddMeshParameter("Context Mesh", "Context Mesh", "Optional context mesh to include.", GH_ParamAccess.item);
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager) {
            pManager.AddMeshParameter("Grid Mesh", "Mesh", "Mesh from square grid of points.", GH_ParamAccess.item);
            pManager.AddPointParameter("Grid Points", "Points", "Square grid of points.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA) {

            Mesh sourceMesh = new Mesh();
            double res = 0;
            double offset = 0;
            Mesh contextMesh = new Mesh();

            if (!DA.GetData(0, ref sourceMesh)) return;
            if (!DA.GetData(1, ref res)) return;
            if (!DA.GetData(2, ref offset)) return;
            // Optional input; when nothing is connected contextMesh stays the empty Mesh created
            // above, so SampleMeshWithRaycast sees zero faces and skips every context step.
            DA.GetData(3, ref contextMesh);

            // A negative offset is clamped to zero, so the grid is never pushed outside the
            // bounding box.
            if (offset < 0) offset = 0;

            // Passing true makes TriangulateMesh split each quad along its longer diagonal.
            Mesh triMesh = TriangulateMesh(sourceMesh, true);
            (List<Point3d> gridPoints, Mesh gridMesh) = SampleMeshWithRaycast(sourceMesh, triMesh, contextMesh, res, offset);

            DA.SetData(0, gridMesh);
            DA.SetDataList(1, gridPoints);
        }

        public static (List<Point3d>, Mesh) SampleMeshWithRaycast (Mesh inputMesh, Mesh triMesh, Mesh contextMesh, double gridSpacing, double offset) {

            //Generate Square Grid of Point
            bool hasContextMesh = contextMesh.Faces.Count > 0;
            BoundingBox bb = inputMesh.GetBoundingBox(true);
            if (hasContextMesh) {
                Mesh combinedMesh = new Mesh();
                combinedMesh.Append(contextMesh);
                combinedMesh.Append(inputMesh);
                bb = combinedMesh.GetBoundingBox(true);
            }

            //Creates square grid of points projected to mesh bounding box.
            List<Point3d> squareGrid = new List<Point3d>();
            // Counts of grid columns in X and rows in Y, both inclusive of the start point; e.g.
            // box width 250, offset 10, spacing 100 gives floor(230/100)+1 = 3 columns at
            // Min.X+10, +110 and +210.
            int width_num = (int)Math.Floor((bb.Max.X - bb.Min.X - 2 * offset) / gridSpacing) + 1;
            int length_num = (int)Math.Floor((bb.Max.Y - bb.Min.Y - 2 * offset) / gridSpacing) + 1;
            for (int i = 0; i < width_num; i++) {
                double x = bb.Min.X + offset + i * gridSpacing;
                for (int j = 0; j < length_num; j++) {
                    double y = bb.Min.Y + offset + j * gridSpacing;
                    squareGrid.Add(new Point3d(x, y, 0));
                }
            }

            //Creates sampling points by raycasting to input mesh. Marks sampling points outside or near edge for special treatment. 
            List<Point3d> sampledPts = new List<Point3d>();
            foreach (Point3d sqPt in squareGrid) {
                // Raycast upward from below the lowest point, so a mesh below zero is hit too
                Vector3d direction = new Vector3d(0, 0, 1);
                Ray3d raycaster = new Ray3d(new Point3d(sqPt.X, sqPt.Y, bb.Min.Z - 1), direction);

                double sourceT = Intersection.MeshRay(inputMesh, raycaster);
                // MeshRay returns a negative parameter on a miss, so a positive value means a hit;
                // the ray starts below the box, so any hit lies ahead of it.
                if (sourceT > 0) {
                    Point3d sampledParent = raycaster.PointAt(sourceT);
                    sampledPts.Add(sampledParent);
                }
                else {
                    //Raycast to Triangulated Mesh
                    double triT = Intersection.MeshRay(triMesh, raycaster);

                    // Reached only when the source mesh was missed; the triangulated copy is tried
                    // next, then the context mesh, then the closest-point fallback.
                    if (triT > 0) {
                        Point3d sampledTri = raycaster.PointAt(triT);
                        sampledPts.Add(sampledTri);
                    }
                    else if (hasContextMesh) {

                        //Raycast to Context Mesh
                        double contextT = Intersection.MeshRay(contextMesh, raycaster);
                        //Sample from context mesh
                        if (contextT > 0) {
                            Point3d sampledContext = raycaster.PointAt(contextT);
                            sampledPts.Add(sampledContext);
                        }
                        else {
                            // Closest point to the grid point at Z = 0 on the input mesh, not the
                            // context mesh; only its Z is kept, so the vertex stays on the grid's
                            // XY position.
                            Point3d closestPt = inputMesh.ClosestPoint(sqPt);
                            sampledPts.Add(new Point3d(sqPt.X, sqPt.Y, closestPt.Z));
                        }
                    }
                    else {
                        Point3d closestPt = inputMesh.ClosestPoint(sqPt);
                        sampledPts.Add(new Point3d(sqPt.X, sqPt.Y, closestPt.Z));
                    }
                }
            }
            //Construct new grid mesh from sampled points
            Mesh gridMesh = new Mesh();
            // Exactly one vertex is added per grid point in the same nested order, so vertex index
            // i * length_num + j is grid column i, row j.
            foreach (Point3d sampledPt in sampledPts) {
                gridMesh.Vertices.Add(sampledPt);
            }

            for (int i = 0; i < width_num - 1; i++) {
                for (int j = 0; j < length_num - 1; j++) {
                    // Example with length_num = 3, i = 1, j = 0: current 3, next 4, nextLine 6,
                    // nextLineNext 7, giving the quad 3-4-7-6 between columns 1 and 2.
                    int current = i * length_num + j;
                    int next = current + 1;
                    int nextLine = current + length_num;
                    int nextLineNext = current + length_num + 1;
                    gridMesh.Faces.AddFace(current, next, nextLineNext, nextLine);
                }
            }
            gridMesh.Normals.ComputeNormals();
            gridMesh.Compact();
            // The returned point list is in the same order as the mesh vertices.
            return (sampledPts, gridMesh);
        }

        /// <summary>
        /// Only quad faces are copied, each as two triangles that keep the source vertex indices;
        /// triangle faces of the source are not carried over.
        /// </summary>
        private Mesh TriangulateMesh(Mesh mesh, bool flipQuadTriFaces) {
            Mesh triMesh = new Mesh();

            for (int i = 0; i < mesh.Faces.Count; i++) {
                MeshFace face = mesh.Faces[i];
                if (face.IsQuad == true) {
                    Point3d pt1 = (Point3d)mesh.Vertices[face.A];
                    Point3d pt2 = (Point3d)mesh.Vertices[face.B];
                    Point3d pt3 = (Point3d)mesh.Vertices[face.C];
                    Point3d pt4 = (Point3d)mesh.Vertices[face.D];

                    double diagA = pt1.DistanceTo(pt3);
                    double diagB = pt2.DistanceTo(pt4);

                    // When diagA > diagB the XOR with true is false, so the else branch splits
                    // along A-C, the longer diagonal; otherwise the split runs along B-D, which is
                    // then at least as long. Passing false would pick the shorter diagonal.
                    if (diagA > diagB ^ flipQuadTriFaces) {
                        triMesh.Faces.AddFace(face.A, face.B, face.D);
                        triMesh.Faces.AddFace(face.B, face.C, face.D);
                    }
                    else {
                        triMesh.Faces.AddFace(face.A, face.B, face.C);
                        triMesh.Faces.AddFace(face.A, face.C, face.D);
                    }
                }
            }
            // Vertices are appended in the source's order, so the face indices added above point
            // at the matching positions.
            triMesh.Vertices.AddVertices(mesh.Vertices);
            // Face orientations are made consistent across the triangulated copy before it is used
            // for raycasting.
            triMesh.UnifyNormals();
            triMesh.Compact();
            return triMesh;
        }

        /// <summary>
        /// Provides the Icon for this component, loaded from the embedded resources.
        /// </summary>
        protected override Bitmap Icon {
            get { return new Bitmap(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CastorPlugin.Resources.GridMesh.png")); }
        }

        /// <summary>
        /// Places this component in the secondary group of its category tab.
        /// </summary>
        public override GH_Exposure Exposure {
            get { return GH_Exposure.secondary; }
        }
        /// <summary>
        /// Each component must have a unique Guid to identify it. 
        /// It is vital this Guid doesn't change otherwise old ghx files 
        /// that use the old ID will partially fail during loading.
        /// </summary>
        public override Guid ComponentGuid {
            get { return new Guid("880ab8b6-af49-4296-9135-40e74da2589e"); }
        }
    }
}
