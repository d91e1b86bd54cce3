/*
 * Adjusts mesh vertex heights toward one or more curves to grade terrain. Curves are first sampled
 * into coarse points, so vertices far from every curve are skipped cheaply. Each remaining vertex
 * finds its nearest curve in plan. Inside a closed curve it takes that curve's elevation;
 * elsewhere it is cut or filled until its height difference from the curve fits the allowed slope
 * over its plan distance. A new mesh is built from the adjusted vertices, in the original order,
 * with the original faces.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace CastorPlugin
{
    public class CastorMeshEditCurveComponent : GH_Component
    {
        public CastorMeshEditCurveComponent()
          : base("Mesh Edit Curve", "EditMeshCurve",
              "Modify a mesh to match the grade of an input curve, cutting and filling at the input slope angle.",
              "Castor", "Edit Mesh")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // SolveInstance reads these six inputs by index, so their order must not change.
            pManager.AddMeshParameter("Mesh", "Mesh", "Input mesh.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Curves", "Curves", "Input curve.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Width", "Width", "Width of input curves.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Slope Angle", "Slope", "Slope angle in degrees.", GH_ParamAccess.item, 30);
            pManager.AddNumberParameter("Max Distance", "Distance", "Maximum distance to search.", GH_ParamAccess.item, 100);
            pManager.AddNumberParameter("Options", "Options", "Type of operation. 0 = cut and fill, 1 = cut, 2 = fill.", GH_ParamAccess.item, 0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Adjusted Mesh", "Mesh", "Mesh with adjusted vertex heights", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = null;
            List<Curve> curvesList = new List<Curve>();
            double curveWidth = 0;
            double slopeAngle = 0;
            double maxDistance = 0;
            double options = 0;

            if (!DA.GetData(0, ref mesh)) return;
            if (!DA.GetDataList(1, curvesList)) return;
            if (!DA.GetData(2, ref curveWidth)) return;
            if (!DA.GetData(3, ref slopeAngle)) return;
            if (!DA.GetData(4, ref maxDistance)) return;
            if (!DA.GetData(5, ref options)) return;

            // Distances below 1 are raised to 1.
            if (maxDistance < 1) maxDistance = 1;
            // The tangent of the angle is the allowed rise per unit distance, which is infinite at
            // 90 degrees and turns negative beyond it.
            if (slopeAngle >= 90)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Slope angle must be less than 90.");
                return;
            }
            else if (options != 0 && options != 1 && options != 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Options input must be 0, 1, or 2.");
                return;
            }

            // Allowed rise per unit of plan distance; 30 degrees gives about 0.577.
            double slopeTangent = Math.Tan(RhinoMath.ToRadians(slopeAngle));
            bool isClosed = false;
            List<Point3d> newControlPoints = new List<Point3d>();
            MeshVertexList meshVertices = mesh.Vertices;
            List<Point3d> curvePoints = new List<Point3d>();

            // Sample spacing for the coarse prefilter, at least 10. A max distance of 100 gives
            // 50, so a curve 230 long gets ceil(4.6) = 5 divisions and 6 points, both ends
            // included.
            double curvePointspacing = Math.Max(10, maxDistance / 2);

            for (int i = 0; i < curvesList.Count; i++)
            {
                int divisions = (int)Math.Ceiling(curvesList[i].GetLength() / curvePointspacing);
                var divisionParameters = curvesList[i].DivideByCount(divisions, true);
                foreach (var value in divisionParameters)
                {
                    curvePoints.Add(curvesList[i].PointAt(value));
                }
            }

            for (int i = 0; i < meshVertices.Count; i++)
            {
                Point3d meshVertex = meshVertices[i];
                Point3d closestPoint = FindClosestPoint(meshVertex, curvePoints);

                // The margin leaves room for half the curve width and for the coarse samples being
                // up to half a spacing from the true closest curve point. This test uses plan
                // distance only.
                if (new Point3d(meshVertex.X, meshVertex.Y, closestPoint.Z).DistanceTo(closestPoint) > maxDistance + curveWidth / 2 + curvePointspacing / 2)
                {
                    newControlPoints.Add(meshVertex);
                    continue;
                }

                Point3d newMeshVertex = new Point3d(meshVertex.X, meshVertex.Y, 0);
                Point3d targetPoint = newMeshVertex;
                // The large starting distance makes the first curve checked always replace it.
                double distance = 1000000;
                Curve closestCurve = curvesList[0];

                foreach (var curve in curvesList)
                {
                    // The closest parameter is found on a copy flattened to the world XY plane,
                    // then evaluated on the original curve, so the target keeps the curve's
                    // elevation.
                    Curve.ProjectToPlane(curve, Plane.WorldXY).ClosestPoint(newMeshVertex, out double closestParameter);
                    Point3d curveClosestPoint = curve.PointAt(closestParameter);

                    Point3d newCurveClosestPoint = new Point3d(curveClosestPoint.X, curveClosestPoint.Y, 0);
                    // Subtracting half the width makes vertices under the strip count as distance
                    // 0, so they take the curve's height exactly.
                    double candidateDistance = newMeshVertex.DistanceTo(newCurveClosestPoint) - (curveWidth / 2);
                    if (candidateDistance < 0) candidateDistance = 0;
                    if (candidateDistance < distance)
                    {
                        targetPoint = curveClosestPoint;
                        isClosed = Curve.ProjectToPlane(curve, Plane.WorldXY).IsClosed;
                        distance = candidateDistance;
                        closestCurve = curve;
                    }
                }

                // Inside a closed curve, the vertex is set to the height of the nearest curve
                // point. Option 1 skips raising and option 2 skips lowering.
                if (isClosed && closestCurve.Contains(newMeshVertex, Plane.WorldXY, 0.01) == PointContainment.Inside)
                    {
                    if (meshVertex.Z < targetPoint.Z && options != 1)
                    {
                        meshVertex.Z = targetPoint.Z;
                    }
                    if (meshVertex.Z > targetPoint.Z && options != 2)
                    {
                        meshVertex.Z = targetPoint.Z;
                    }
                }
                else
                {
                    // Outside, the vertex may differ from the target by at most distance times the
                    // slope tangent. At 30 degrees and distance 20 the limit is about 11.5, so a
                    // vertex 30 below the target rises to target minus 11.5.
                    if (distance <= maxDistance)
                    {
                        double newElevationChange = distance * slopeTangent;
                        double elevationChange = Math.Abs(meshVertex.Z - targetPoint.Z);

                        // A vertex below the curve means fill, which option 1 (cut) skips; a
                        // vertex above it means cut, which option 2 (fill) skips.
                        if (targetPoint.Z > meshVertex.Z)
                        {
                            if (elevationChange > newElevationChange && options != 1)
                            {
                                meshVertex.Z = targetPoint.Z - newElevationChange;
                            }
                        }
                        else
                        {
                            if (elevationChange > newElevationChange && options != 2)
                            {
                                meshVertex.Z = targetPoint.Z + newElevationChange;
                            }

                        }
                    }
                }
                // Every vertex is added in its original order, changed or not, so the copied faces
                // still index the right vertices.
                newControlPoints.Add(meshVertex);
            }

            Mesh newMesh = new Mesh();
            newMesh.Vertices.AddVertices(newControlPoints);
            newMesh.Faces.AddFaces(mesh.Faces);
            newMesh.Normals.ComputeNormals();
            newMesh.Compact();
            DA.SetData(0, newMesh);
        }

        /// <summary>
        /// Linear scan for the sample nearest in plan, ignoring Z. An empty list returns the
        /// origin.
        /// </summary>
        private Point3d FindClosestPoint(Point3d point, List<Point3d> controlPoints)
        {
            Point3d closestPoint = Point3d.Origin;
            double minDistance = double.MaxValue;
            foreach (var target in controlPoints)
            {
                double distance = Math.Sqrt((target.X - point.X) * (target.X - point.X) + (target.Y - point.Y) * (target.Y - point.Y));
                if (distance < minDistance)
                {
                    closestPoint = target;
                    minDistance = distance;
                }
            }
            return closestPoint;
        }

        /// <summary>
        /// Places the component in the second group of its subcategory's toolbar.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // Loads the icon from an embedded resource by manifest name, which must match the
                // resource's namespace and file path in the assembly.
                var iconStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CastorPlugin.Resources.MeshEditCurve.png");
                return new System.Drawing.Bitmap(iconStream);
            }
        }


        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so it has to
        /// stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("39041ef2-6edc-4e31-8b07-c305d2253ff0");
    }
}
