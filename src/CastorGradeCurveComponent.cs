using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace CastorPlugin {
    /// <summary>
    /// Grasshopper component that drapes curves between Grading Control Points, ignoring Z when
    /// matching points to curves.
    /// </summary>
    public class CastorGradeCurveComponent : GH_Component {

        public CastorGradeCurveComponent()
          : base("Grade Curve", "CurveGrade",
              "Set the elevation of input curves to match the elevation of Grading Control Points within a snapping radius.",
              "Castor", "Edit Curves") {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager) {
            pManager.AddCurveParameter("Curves", "Curves", "Input curves.", GH_ParamAccess.list);
            pManager.AddPointParameter("Grading Control Points", "Control Points", "Grading Control Points to assign elevation to Curves.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Snap Radius", "Snap Radius", "Snap end points of curves to GCP within radius.",
                GH_ParamAccess.item, 5);
            pManager.AddNumberParameter("Resolution", "Resolution", "Spacing between control points of graded curves.",
                GH_ParamAccess.item, 10);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager) {
            pManager.AddCurveParameter("Graded Curves", "Curves", "Graded curves", GH_ParamAccess.list);
            pManager.AddCurveParameter("Curves Missing GCP", "Missing Curves", "Curves missing a Grading Control Point within Snap Radius.", GH_ParamAccess.list);
        }

        /// <summary>
        /// Curves whose ends both lie within Snap Radius (XY distance) of a control point are
        /// resampled and sloped linearly; all others go to the second output.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA) {

            List<Curve> curves = new List<Curve>();
            List<Point3d> controlPoints = new List<Point3d>();
            double snapRadius = 0;
            double resolution = 0;
            List<Curve> missingCurves = new List<Curve>();

            if (!DA.GetDataList(0, curves)) return;
            if (!DA.GetDataList(1, controlPoints)) return;
            if (!DA.GetData(2, ref snapRadius)) return;
            if (!DA.GetData(3, ref resolution)) return;

            if (resolution <= 0) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Resolution must be greater than zero");
                return;
            }

            //Split the input curve at each GCP. 
            List<Curve> splitCurves = splitCurvesByGCP(curves, controlPoints, snapRadius);
            List<Curve> gradedCurves = new List<Curve>();

            //Attribute Curves with GCP. 
            foreach(Curve curve in splitCurves) {
                // Each end takes the nearest control point in XY, so the graded end snaps to that
                // point's full position, Z included.
                Point3d splitCurveStart = FindClosestPoint(curve.PointAtStart, controlPoints);
                Point3d splitCurveEnd = FindClosestPoint(curve.PointAtEnd, controlPoints);
                double startX = curve.PointAtStart.X;
                double startY = curve.PointAtStart.Y;
                double endX = curve.PointAtEnd.X;
                double endY = curve.PointAtEnd.Y;
                // Plan (XY) distance only, matching FindClosestPoint, so a point far above or
                // below the curve still counts as in reach.
                double startSnapDistance = Math.Sqrt((startX - splitCurveStart.X) * (startX - splitCurveStart.X)
                    + (startY - splitCurveStart.Y) * (startY - splitCurveStart.Y));
                double endSnapDistance = Math.Sqrt((endX - splitCurveEnd.X) * (endX - splitCurveEnd.X)
                    + (endY - splitCurveEnd.Y) * (endY - splitCurveEnd.Y));

                //Sort out curves without GCP.
                if (startSnapDistance > snapRadius || endSnapDistance > snapRadius) {
                    missingCurves.Add(curve);
                    continue;
                }

                // Reparameterizing to 0..1 mutates the split piece in place; it is a new curve
                // from Split, or the input curve itself when no split happened.
                curve.Domain = new Interval(0, 1);
                List<Point3d> gradedCurveControlPts = new List<Point3d>();
                // Step as a fraction of length: a 50 long curve with Resolution 10 gives spacing
                // 0.2, about five interior samples. Zero length divides by zero.
                double spacing = resolution / curve.GetLength();
                // Elevation rise from start GCP to end GCP, spread linearly over normalized
                // length.
                double elevationRise = splitCurveEnd.Z - splitCurveStart.Z;

                //Draw Control Points.
                gradedCurveControlPts.Add(splitCurveStart);
                // Floating-point accumulation can leave the last step just under or over 1, so the
                // sample at p = 1 may or may not be added before the end point is appended again.
                for (double p = spacing; p <= 1; p += spacing) {
                    Point3d curvePoint = curve.PointAtNormalizedLength(p);
                    // Z follows arc-length fraction: with start Z 10, end Z 14 and p 0.25, Z is
                    // 11.
                    curvePoint.Z = splitCurveStart.Z + elevationRise*p;
                    gradedCurveControlPts.Add(curvePoint);
                }
                gradedCurveControlPts.Add(splitCurveEnd);

                //Add graded curve to list.
                gradedCurves.Add(Curve.CreateInterpolatedCurve(gradedCurveControlPts, 1)); 
            }
            DA.SetDataList(0, gradedCurves);
            DA.SetDataList(1, missingCurves);
        }

        //Splits a list of curves by intersections with control points.
        private List<Curve> splitCurvesByGCP(List<Curve> curves, List<Point3d> controlPoints, double snapRadius) {
            // Compared against the parameter's normalized place in the curve's own domain.
            double tol = 0.001;
            List<Curve> splitCurves = new List<Curve>();

            foreach (Curve curve in curves) {

                // Project curve to XY plane to facilitate closest point calculation
                Curve curveProject = Curve.ProjectToPlane(curve, Plane.WorldXY);
                List<double> splitParams = new List<double>();

                foreach (Point3d pt in controlPoints) {
                    //Project point to XY plane
                    Point3d projectedPt = new Point3d(pt.X, pt.Y, 0);
                    double param;
                    // The parameter is on the projected curve but is reused to split the original
                    // curve, which assumes projection keeps the parameterization.
                    if (curveProject.ClosestPoint(projectedPt, out param)) {
                        //Distance from closest point on the curve to source gcp
                        double distToGCP = projectedPt.DistanceTo(curveProject.PointAt(param));

                        //Filter out points too close to curve ends
                        double nParam = curveProject.Domain.NormalizedParameterAt(param);
                        if (nParam <= tol || nParam >= 1 - tol) {
                            continue;
                        }

                        //Filter out points far from the curve
                        if (distToGCP > snapRadius) { continue; }
                        splitParams.Add(param);
                    }
                }

                if (splitParams.Count > 0) {
                    // Split expects ascending parameters; duplicates from two nearby points are
                    // not removed.
                    splitParams.Sort();
                    Curve[] splitRegions = curve.Split(splitParams);
                    splitCurves.AddRange(splitRegions);
                }
                else {
                    splitCurves.Add(curve);
                }
            }
            return splitCurves;
        }

        //Finds the closest point in a set of points to a given point.
        private Point3d FindClosestPoint(Point3d point, List<Point3d> controlPoints) {
            Point3d closestPt = Point3d.Origin; //Initialize closestPt to world origin.
            // Points 10000 or more units away in plan are never chosen; with none chosen, or an
            // empty list, the world origin is returned.
            double minDist = 10000; //Set minDist to arbitrary max value.
            foreach (Point3d controlPoint in controlPoints) {
                double distToPoint = Math.Sqrt((controlPoint.X - point.X) * (controlPoint.X - point.X)
                    + (controlPoint.Y - point.Y) * (controlPoint.Y - point.Y));
                if (distToPoint < minDist) {
                    closestPt = controlPoint;
                    minDist = distToPoint;
                }
            }
            return closestPt;
        }

        /// <summary>
        /// Provides the Icon for this component, loaded from the embedded resources.
        /// </summary>
        protected override Bitmap Icon {
            get { return new Bitmap(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CastorPlugin.Resources.GradeCurves.png")); }
        }

        public override GH_Exposure Exposure {
            get { return GH_Exposure.secondary; }
        }

        /// <summary>
        /// Each component must have a unique Guid to identify it. 
        /// It is vital this Guid doesn't change otherwise old ghx files 
        /// that use the old ID will partially fail during loading.
        /// </summary>
        public override Guid ComponentGuid {
            get { return new Guid("4c9bbaa8-8de2-4cdc-af1b-7aeb37179e1a"); }
        }
    }
}
