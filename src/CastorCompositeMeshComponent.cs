/*
 * Builds a Grasshopper component that merges a grid terrain mesh with a triangulated mesh through
 * points sampled along input curves. SolveInstance divides each curve at a fixed spacing, keeps
 * the samples inside the mesh bounds, and then reshapes every grid vertex by its nearest sample in
 * plan: it limits the height difference to the given slope, sets vertices inside a closed curve to
 * the sample height, and cuts out vertices closer than the threshold. The remaining grid faces and
 * a tessellation of the samples plus a ring of nearby grid vertices are trimmed against each other
 * with vertical ray casts and welded into one mesh.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry.Intersect;

namespace CastorPlugin
{
    public class CastorCompositeMeshComponent : GH_Component
    {

        public CastorCompositeMeshComponent()
          : base("Generate Composite Mesh", "CompositeMesh",
              "Combines a grid mesh with a TIN mesh representing input curves at a given spacing.",
              "Castor", "Edit Mesh")
        {
        }

        /// <summary>
        /// The order of registration sets the input indices 0 to 5 that SolveInstance reads with
        /// GetData, so a new input must go at the end or those reads must be renumbered.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "Mesh", "Grid Mesh for analysis.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Curves", "Curves", "Curves to include in the composite mesh.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Spacing", "Spacing", "Spacing between control points of input curves.", GH_ParamAccess.item, 5);
            pManager.AddNumberParameter("Threshold", "Threshold", "Distance from grid point to curve control points to exclude. If the threshold exceeds the grid resolution, unexpected results may occur.", GH_ParamAccess.item, 10);
            pManager.AddNumberParameter("Slope Angle", "Slope", "Slope angle in degrees.", GH_ParamAccess.item, 30);
            pManager.AddNumberParameter("Max Distance", "Distance", "Maximum distance to search.", GH_ParamAccess.item, 100);
        }

        /// <summary>
        /// Output indices 0 to 2 match the three SetData calls at the end of SolveInstance.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Composite Mesh", "Composite Mesh", "Composite TIN mesh.", GH_ParamAccess.item);
            pManager.AddMeshParameter("TIN Mesh", "TIN Mesh", "TIN mesh.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Grid Mesh", "Grid Mesh", "Remaining grid mesh.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Any missing input or invalid value returns before anything is written, so the component
        /// leaves all three outputs empty.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh inputMesh = new Mesh();
            List<Curve> inputCurves = new List<Curve>();
            List<Curve> projected = new List<Curve>();
            double spacing = 0;
            double threshold = 0;
            double angle = 0;
            double maxRadius = 0;

            List<Point3d> curvePoints = new List<Point3d>();
            List<Point3d> projectedPoints = new List<Point3d>();
            List<int> curvePointsIndexes = new List<int>();
            List<int> projectedPointsIndexes = new List<int>();
            List<bool> closedCurves = new List<bool>();
            List<Curve> closedTIN = new List<Curve>();

            if (!DA.GetData(0, ref inputMesh)) return;
            if (!DA.GetDataList(1, inputCurves)) return;
            if (!DA.GetData(2, ref spacing)) return;
            if (!DA.GetData(3, ref threshold)) return;
            if (!DA.GetData(4, ref angle)) return;
            if (!DA.GetData(5, ref maxRadius)) return;

            BoundingBox meshBounds = inputMesh.GetBoundingBox(true);

            if (spacing < 0.1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Spacing must be greater than 0.1");
                return;
            }
            if (threshold < 0.1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Threshold must be greater than 0.1");
                return;
            }
            if (angle >= 90)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Slope angle must be less than 90.");
                return;
            }
            // This is the largest height change allowed per unit of plan distance from a curve
            // sample. For example, 30 degrees gives about 0.577, so a vertex 4 units away may
            // differ by at most about 2.31 in height. An angle of 90 or more is rejected above
            // because its tangent is undefined or would not give a usable limit.
            double maxHeightDif = Math.Tan(RhinoMath.ToRadians(angle));

            // Get all control points from curves with spacing, and project to world XY
            for (int a = 0; a < inputCurves.Count; a++)
            {
                // Division starts at the curve start and includes the ends, and each point is
                // tagged with the index of the curve it came from. A curve shorter than the
                // spacing gives no division, so its two ends stand in for it.
                inputCurves[a].DivideByLength(spacing, true, out Point3d[] points);
                if (points == null) points = new[] { inputCurves[a].PointAtStart, inputCurves[a].PointAtEnd };
                curvePoints.AddRange(points);
                closedCurves.Add(inputCurves[a].IsClosed);
                foreach (Point3d point in points)
                {
                    curvePointsIndexes.Add(a);
                }

                projected.Add(Curve.ProjectToPlane(inputCurves[a], Plane.WorldXY));

                if (inputCurves[a].IsClosed)
                {
                    closedTIN.Add(inputCurves[a]);
                }
            }

            // Get all control points within the input mesh bounds
            List<Point3d> inBounds = new List<Point3d>();
            // The X and Y sides of the box move inward by half the threshold and the Z sides move
            // outward by maxRadius. With a threshold of 10, each side moves in by 5, so samples
            // close to the mesh edge are not used. The enlarged Max.Z is reused later as the start
            // height for the ray casts.
            double reduction = threshold * -0.5;
            meshBounds.Inflate(reduction, reduction, maxRadius);
            for (int i = 0; i < curvePoints.Count; i++)
            {
                if (meshBounds.Contains(curvePoints[i], true))
                {
                    inBounds.Add(curvePoints[i]);
                }
            }

            // From the points near the mesh, add their 2D origin to a new list, and their original index to a reference list
            for (int i = 0; i < inBounds.Count; i++)
            {
                projectedPoints.Add(new Point3d(inBounds[i].X, inBounds[i].Y, 0));
                // The tag of the sample's curve is recovered by searching for the sample again in
                // the full list. If two curves share a point, the tag comes from whichever match
                // the search returns.
                int closestIndex = Point3dList.ClosestIndexInList(curvePoints, inBounds[i]);
                projectedPointsIndexes.Add(curvePointsIndexes[closestIndex]);
            }

            // With no curve point over the mesh there is nothing to combine with it.
            if (projectedPoints.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No curve points lie within the mesh bounds.");
                return;
            }

            // For each vertex of the input mesh, determine if it is close to one of the control points, and alter its height if below a threshold
            List<Point3d> newMeshPoints = new List<Point3d>();
            List<Point3d> keepPoints = new List<Point3d>();
            List<Point3d> meshPoints = new List<Point3d>();
            List<Point3d> ignorePoints = new List<Point3d>();
            List<int> newMeshIndexes = new List<int>();
            List<int> ignoreIndexes = new List<int>();
            for (int i = 0; i < inputMesh.Vertices.Count; i++)
            {
                Point3d pointOnMesh = inputMesh.Vertices[i];
                Point3d projectedPoint = new Point3d(pointOnMesh.X, pointOnMesh.Y, 0);
                // Distance is measured in plan only, so the nearest sample is chosen by X and Y,
                // whatever their heights.
                int closestIndex = Point3dList.ClosestIndexInList(projectedPoints, projectedPoint);
                int curveIndex = projectedPointsIndexes[closestIndex];
                Point3d controlPoint = inBounds[closestIndex];
                double dist = projectedPoint.DistanceTo(projectedPoints[closestIndex]);

                // The clamp fits the vertex height into a cone around the sample. For example,
                // with the sample at Z 10, a vertex at Z 5, dist 4 and a 30 degree slope, the
                // limit is about 2.31, so Z becomes about 7.69. A vertex already inside the cone
                // is left as it is.
                if (dist < maxRadius)
                {
                    double heightDif = dist * maxHeightDif;
                    double actualDif = Math.Abs(pointOnMesh.Z - controlPoint.Z);

                    if (controlPoint.Z > pointOnMesh.Z)
                    {
                        if (actualDif > heightDif)
                        {
                            pointOnMesh.Z = controlPoint.Z - heightDif;
                        }
                    }
                    else
                    {
                        if (actualDif > heightDif)
                        {
                            pointOnMesh.Z = controlPoint.Z + heightDif;
                        }
                    }
                }

                // The test only uses the curve of the nearest sample, and for a vertex inside that
                // closed curve it replaces the slope result with the sample's height, giving a
                // flat area.
                if (closedCurves[curveIndex] && projected[curveIndex].Contains(projectedPoint,
                    Plane.WorldXY, 0.1) == PointContainment.Inside)
                {
                    pointOnMesh.Z = controlPoint.Z;
                }

                // Vertices closer than the threshold are recorded for removal from the grid.
                // Vertices between the threshold and maxRadius stay in the grid and also become
                // TIN vertices, so the TIN shares them with the grid along its edge.
                if (dist < threshold)
                {
                    keepPoints.Add(pointOnMesh);
                    ignoreIndexes.Add(i);
                } else
                {
                    if (dist < maxRadius)
                    {
                        ignorePoints.Add(pointOnMesh);
                    }
                    newMeshPoints.Add(pointOnMesh);
                    newMeshIndexes.Add(i);
                }

                // meshPoints holds every vertex in input order, so the face indices of the input
                // mesh still point to the right adjusted vertices.
                meshPoints.Add(pointOnMesh);
            }

            Mesh compositeMesh = new Mesh();

            // Create a pruned mesh from the faces beyond the threshold
            foreach (var point in meshPoints)
            {
                compositeMesh.Vertices.Add(point);
            }
            // A face is kept only if at least three of its corners are kept. If exactly one quad
            // corner is cut, the face becomes a triangle of the other three. Faces with two or
            // more cut corners are dropped.
            for (int i = 0; i < inputMesh.Faces.Count; i++)
            {
                int a = inputMesh.Faces[i].A;
                int b = inputMesh.Faces[i].B;
                int c = inputMesh.Faces[i].C;
                int d = inputMesh.Faces[i].D;
                bool contOne = newMeshIndexes.Contains(a);
                bool contTwo = newMeshIndexes.Contains(b);
                bool contThree = newMeshIndexes.Contains(c);
                bool contFour = newMeshIndexes.Contains(d);
                if (contOne && contTwo && contThree && contFour)
                {
                    compositeMesh.Faces.AddFace(a, b, c, d);
                }
                else if (contOne && contTwo && contThree)
                {
                    compositeMesh.Faces.AddFace(a, b, c);
                }
                else if (contOne && contTwo && contFour)
                {
                    compositeMesh.Faces.AddFace(a, b, d);
                }
                else if (contOne && contThree && contFour)
                {
                    compositeMesh.Faces.AddFace(a, c, d);
                }
                else if (contTwo && contThree && contFour)
                {
                    compositeMesh.Faces.AddFace(b, c, d);
                }
            }
            compositeMesh.Normals.ComputeNormals();
            // Compact removes the vertices that no face uses any more, including the cut vertices,
            // so the vertex list below holds only the pruned grid's vertices.
            compositeMesh.Compact();

            // Replace deleted areas with a tessellated mesh of control points
            List<Point3d> pruned = new List<Point3d>();
            for (int i = 0; i < compositeMesh.Vertices.Count; i++)
            {
                pruned.Add(compositeMesh.Vertices[i]);
            }


            // Add deleted areas
            List<List<Point3d>> edges = new List<List<Point3d>>();
            List<Point3d> cutPoints = new List<Point3d>();
            foreach (Point3d point in ignorePoints)
            {
                cutPoints.Add(point);
            }
            foreach (Point3d point in inBounds)
            {
                cutPoints.Add(point);
            }
            
            // The edges list is empty, so no edges are forced into the tessellation. Passing false
            // allows no new vertices to be added.
            Mesh tinMesh = Mesh.CreateFromTessellation(cutPoints, edges, Plane.WorldXY, false);
            Mesh newTin = new Mesh();
            // The new mesh takes cutPoints as its vertices in the same order and reuses tinMesh's
            // face indices on them.
            foreach (var point in cutPoints)
            {
                newTin.Vertices.Add(point);
            }
            for (int i = 0; i < tinMesh.Faces.Count; i++)
            {
                Point3d cornerA = tinMesh.Vertices[tinMesh.Faces[i].A];
                Point3d cornerB = tinMesh.Vertices[tinMesh.Faces[i].B];
                Point3d cornerC = tinMesh.Vertices[tinMesh.Faces[i].C];
                // Triangles whose three corners all match vertices of the pruned grid exactly are
                // dropped, because the grid already covers that area. A triangle is kept if it has
                // at least one curve sample or a vertex that is no longer in the grid.
                if (!pruned.Contains(cornerA) || !pruned.Contains(cornerB) || !pruned.Contains(cornerC))
                {
                    newTin.Faces.AddFace(tinMesh.Faces[i].A, tinMesh.Faces[i].B, tinMesh.Faces[i].C);
                }
            }

            
            newTin.Compact();
            newTin.UnifyNormals();
            newTin.Normals.ComputeNormals();

            // A grid face is removed when a downward ray through its center hits the TIN. The ray
            // starts 100 above the bounds so that it starts above both meshes. After RemoveAt, i
            // is decremented because the next face has shifted into index i.
            for (int i=0; i < compositeMesh.Faces.Count; i++)
            {
                Point3d center = compositeMesh.Faces.GetFaceCenter(i);
                double x = center.X;
                double y = center.Y;
                double z = meshBounds.Max.Z;
                Point3d newPoint = new Point3d(x, y, z + 100);
                Ray3d ray = new Ray3d(newPoint, new Vector3d(0, 0, -1));
                double rayParameter = Intersection.MeshRay(newTin, ray);
                if (rayParameter >= 0)
                {
                    compositeMesh.Faces.RemoveAt(i);
                    i--;
                }
            }

            compositeMesh.Normals.ComputeNormals();
            compositeMesh.Compact();

            Mesh combinedMesh = new Mesh();
            combinedMesh.Append(newTin);
            combinedMesh.Append(compositeMesh);
            // An angle tolerance of about pi radians lets coincident vertices be merged whatever
            // their normals, joining the TIN and the grid where they share vertices.
            combinedMesh.Weld(3.14159);
            combinedMesh.Normals.ComputeNormals();
            combinedMesh.Compact();

            DA.SetData(0, combinedMesh);
            DA.SetData(1, newTin);
            DA.SetData(2, compositeMesh);
        }

        public override GH_Exposure Exposure
        {
            // Places the component in the third group of its panel in the Grasshopper toolbar.
            get { return GH_Exposure.tertiary; }
        }

        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // The resource name has to match the embedded PNG's namespace and file name, or no
                // stream is found and the bitmap cannot be created.
                return new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("CastorPlugin.Resources.CompositeMesh.png"));
            }
        }

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid
        {
            // Grasshopper uses this ID to identify the component in saved definitions, so changing
            // it breaks the link to existing instances.
            get { return new Guid("09eb5cfd-f42a-4569-9fa0-c814c0f3e526"); }
        }
    }
}
