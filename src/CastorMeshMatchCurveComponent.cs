/*
 * Drapes plan curves onto a mesh and lifts them to a chosen height above it, as a Grasshopper
 * component. SolveInstance flattens each input curve to the world XY plane and samples it at about
 * the Spacing distance, along the whole curve or per control-polygon segment in Polyline mode. At
 * every sample it fires an upward ray from below the mesh to read the surface height. Unbroken
 * runs of samples that hit the mesh become degree-1 curves, and a miss ends the current run.
 * SmoothCurve then replaces each piece's heights with neighbourhood averages, can ramp the ends
 * back toward the mesh, and adds Relative Height.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;

namespace CastorPlugin
{
    public class CastorMeshMatchCurveComponent : GH_Component
    {
        public CastorMeshMatchCurveComponent() : base("Curve Relative to Mesh", "MeshMatchCurve", "Set the grade of input curves based on relative height to a mesh.", "Castor", "Edit Curves") { }

        /// <summary>
        /// Registration order fixes the indices 0 to 6 that SolveInstance reads with DA.GetData, so
        /// reordering these calls needs matching changes there. Every input except the mesh and the
        /// curves has a default, so only those two must be connected.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "Mesh", "Input mesh.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Curves", "Curves", "Input curve.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Relative Height", "Height", "Height of curves relative to mesh.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Spacing", "Spacing", "Spacing between control points of graded curves.", GH_ParamAccess.item, 10);
            pManager.AddNumberParameter("Smoothing Window", "Smoothing", "Distance along curve to calculate average height of mesh.", GH_ParamAccess.item, 0);
            // Clamp is read as a number rather than an integer. SmoothCurve treats any value above
            // zero as clamping and only exactly 2 as clamping at mesh grade, so 1.5 behaves like
            // 1.
            pManager.AddNumberParameter("Clamp End Points", "Clamp", "Toggle whether end points of curves are clamped to the mesh at relative height (1), at mesh grade (2), or not clamped (0).", GH_ParamAccess.item, 2);
            pManager.AddBooleanParameter("Polyline", "Polyline", "Toggle whether curves are treated as polylines.", GH_ParamAccess.item, false);
        }
        /// <summary>
        /// Index 0 receives one flat list with the smoothed pieces of all input curves, in the
        /// order the pieces were completed.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Graded Curves", "Curves", "Graded curves", GH_ParamAccess.list);
        }
        /// <summary>
        /// Any missing input returns before SetDataList, which leaves the output empty for this
        /// solution.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh inputMesh = null;
            List<Curve> inputCurves = new List<Curve>();
            double relHeight = 0;
            double spacing = 0;
            double smoothing = 0;
            double clamp = 0;
            bool polyline = false;
            if (!DA.GetData(0, ref inputMesh)) { return; }
            if (!DA.GetDataList(1, inputCurves)) { return; }
            if (!DA.GetData(2, ref relHeight)) { return; }
            if (!DA.GetData(3, ref spacing)) { return; }
            if (!DA.GetData(4, ref smoothing)) { return; }
            if (!DA.GetData(5, ref clamp)) { return; }
            if (!DA.GetData(6, ref polyline)) { return; }

            // Spacing divides the plan length to get the sample count, so zero and negative values
            // must be stopped before the loops run.
            if (spacing <= 0.1)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Spacing must be 0.1 units or greater.");
                return;
            }
            // A negative window is treated as no smoothing, which gives SmoothCurve a
            // numPointsSmoothed of zero.
            if (smoothing < 0)
            {
                smoothing = 0;
            }

            // The accurate bounding box minimum Z is the lowest point of the mesh. Starting rays
            // downwardSearchRange (5 units) below it puts every ray origin under the whole mesh.
            BoundingBox meshBbox = inputMesh.GetBoundingBox(true);
            double meshElevation;
            double downwardSearchRange = 5;
            //Find the lowest point of the mesh
            meshElevation = meshBbox.Min.Z;

            // Every unsmoothed piece from all input curves is collected here before smoothing
            // starts.
            List<Curve> allNewcurves = new List<Curve>();
            // Each curve is graded on its own and null entries are skipped. graded3DCurvePoints
            // holds the current unbroken run of samples that hit the mesh.
            foreach (Curve inputCurve in inputCurves)
            {
                if (inputCurve != null)
                {
                    List<Point3d> graded3DCurvePoints = new List<Point3d>();
                    // Grading works in plan. The flattened curve lies at Z zero, so the input's
                    // own heights are ignored and spacing is measured horizontally.
                    Curve project2dcurve = Curve.ProjectToPlane(inputCurve, Rhino.Geometry.Plane.WorldXY);
                    // isClosed starts from the input and is cleared by any miss, because a curve
                    // broken at the mesh edge cannot close.
                    bool isClosed = inputCurve.IsClosed;
                    if (!polyline)
                    {
                        // Example: a plan length of 25 with spacing 10 gives 3 divisions, and
                        // DivideByCount with ends included returns samples about 8.33 apart. The
                        // real spacing, length divided by the rounded-up count, is therefore never
                        // more than Spacing.
                        int numPoints = (int)System.Math.Ceiling(project2dcurve.GetLength() / spacing);
                        // A curve with no length in plan, such as a vertical line, has nothing to grade.
                        if (numPoints == 0) continue;
                        foreach (double param in project2dcurve.DivideByCount(numPoints, true))
                        {
                            Point3d linePoint = project2dcurve.PointAt(param);
                            Point3d lineElev = new Point3d(linePoint.X, linePoint.Y, meshElevation - downwardSearchRange);
                            Ray3d heightSnap = new Ray3d(lineElev, new Vector3d(0, 0, 1));
                            // MeshRay returns the distance along the unit-length upward ray to the
                            // first hit, or a negative value on a miss. Adding the start elevation
                            // turns a hit into a world Z, and where the mesh overlaps itself the
                            // lowest surface wins. A miss lands below the start elevation, which
                            // the next test catches.
                            double heightOnMesh = Intersection.MeshRay(inputMesh, heightSnap) + meshElevation - downwardSearchRange;
                            // A miss means the point lies outside the mesh footprint. The run
                            // gathered so far is emitted as its own curve when it holds two or
                            // more points, the point is dropped, and the result can no longer be
                            // treated as closed.
                            if (heightOnMesh < meshElevation - downwardSearchRange)
                            {
                                isClosed = false;
                                if (graded3DCurvePoints.Count > 1)
                                {
                                    // A degree-1 interpolated curve runs straight between the
                                    // points, so the run becomes a polyline through exactly these
                                    // samples. An invalid result is dropped.
                                    Curve testCurve = Curve.CreateInterpolatedCurve(graded3DCurvePoints, 1);
                                    if (testCurve.IsValid)
                                    {
                                        allNewcurves.Add(testCurve);
                                    }
                                }
                                // Clearing starts a new run at the next hit, so one input curve
                                // can yield several output pieces.
                                graded3DCurvePoints.Clear();
                                continue;
                            }
                            graded3DCurvePoints.Add(new Point3d(linePoint.X, linePoint.Y, heightOnMesh));
                        }
                    }
                    else
                    {
                        // In Polyline mode the flattened curve's control polygon supplies the
                        // vertices, and spacing is applied per segment. For a smooth curve these
                        // vertices are control points, which need not lie on the curve.
                        List<Line> projectedCurveSegments = project2dcurve.ControlPolygon().GetSegments().ToList();

                        for (int g = 0; g < projectedCurveSegments.Count; g++)
                        {
                            // Each segment contributes its start vertex. Its end vertex is added
                            // only for the last segment, since every other end vertex is the next
                            // segment's start.
                            Point3d linePoint = projectedCurveSegments[g].From;
                            Point3d lineElev = new Point3d(linePoint.X, linePoint.Y, meshElevation - downwardSearchRange);
                            Ray3d heightSnap = new Ray3d(lineElev, new Vector3d(0, 0, 1));
                            double heightOnMesh = Intersection.MeshRay(inputMesh, heightSnap) + meshElevation - downwardSearchRange;
                            // A miss is handled as in the smooth branch: the run is flushed when
                            // it holds two or more points, and the vertex is dropped.
                            if (heightOnMesh < meshElevation - downwardSearchRange)
                            {
                                isClosed = false;
                                if (graded3DCurvePoints.Count > 1)
                                {
                                    Curve testCurve = Curve.CreateInterpolatedCurve(graded3DCurvePoints, 1);
                                    if (testCurve.IsValid)
                                    {
                                        allNewcurves.Add(testCurve);
                                    }
                                }
                                graded3DCurvePoints.Clear();
                                continue;
                            }

                            graded3DCurvePoints.Add(new Point3d(linePoint.X, linePoint.Y, heightOnMesh));

                            var segmentLength = projectedCurveSegments[g].Length;
                            // Example: a segment of 25 with spacing 10 gives 3. A segment no
                            // longer than Spacing gives 1, or 0 for zero length, and gets no
                            // interior points.
                            int numPoints = (int)System.Math.Ceiling(segmentLength / spacing);

                            if (numPoints <2)
                            {
                                if (g == projectedCurveSegments.Count - 1)
                                {
                                    // This is the final end vertex. It goes through the same miss
                                    // test, without continue, because the segment loop ends after
                                    // it.
                                    linePoint = projectedCurveSegments[g].To;
                                    lineElev = new Point3d(linePoint.X, linePoint.Y, meshElevation - downwardSearchRange);
                                    heightSnap = new Ray3d(lineElev, new Vector3d(0, 0, 1));
                                    heightOnMesh = Intersection.MeshRay(inputMesh, heightSnap) + meshElevation - downwardSearchRange;
                                    if (heightOnMesh < meshElevation - downwardSearchRange)
                                    {
                                        isClosed = false;
                                        if (graded3DCurvePoints.Count > 1)
                                        {
                                            Curve testCurve = Curve.CreateInterpolatedCurve(graded3DCurvePoints, 1);
                                            if (testCurve.IsValid)
                                            {
                                                allNewcurves.Add(testCurve);
                                            }
                                        }
                                        graded3DCurvePoints.Clear();
                                    }
                                    else
                                    {
                                        graded3DCurvePoints.Add(new Point3d(lineElev.X, lineElev.Y, heightOnMesh));
                                    }
                                }

                                continue;
                            }

                            else
                            {
                                Line line = projectedCurveSegments[g];
                                // Dividing without ends gives numPoints minus 1 interior
                                // parameters, e.g. 2 for a 25-long segment at spacing 10.
                                foreach (double param in line.ToNurbsCurve().DivideByCount(numPoints, false))
                                {
                                    // Dividing by segmentLength turns the curve parameter into the
                                    // 0-to-1 parameter that Line.PointAt takes, given a domain
                                    // that runs from zero to the segment's length.
                                    Point3d interiorPoint = projectedCurveSegments[g].PointAt(param / segmentLength);
                                    lineElev = new Point3d(interiorPoint.X, interiorPoint.Y, meshElevation - downwardSearchRange);
                                    heightSnap = new Ray3d(lineElev, new Vector3d(0, 0, 1));
                                    heightOnMesh = Intersection.MeshRay(inputMesh, heightSnap) + meshElevation - downwardSearchRange;
                                    // On a miss, continue moves to the next interior point, not to
                                    // the next segment.
                                    if (heightOnMesh < meshElevation - downwardSearchRange)
                                    {
                                        isClosed = false;
                                        if (graded3DCurvePoints.Count > 1)
                                        {
                                            Curve testCurve = Curve.CreateInterpolatedCurve(graded3DCurvePoints, 1);
                                            if (testCurve.IsValid)
                                            {
                                                allNewcurves.Add(testCurve);
                                            }
                                        }
                                        graded3DCurvePoints.Clear();
                                        continue;
                                    }
                                    graded3DCurvePoints.Add(new Point3d(interiorPoint.X, interiorPoint.Y, heightOnMesh));
                                }
                                // This repeats the final end-vertex step of the short-segment
                                // branch. It runs after the interior points so the samples stay in
                                // order along the segment.
                                if (g == projectedCurveSegments.Count - 1)
                                {
                                    linePoint = projectedCurveSegments[g].To;
                                    lineElev = new Point3d(linePoint.X, linePoint.Y, meshElevation - downwardSearchRange);
                                    heightSnap = new Ray3d(lineElev, new Vector3d(0, 0, 1));
                                    heightOnMesh = Intersection.MeshRay(inputMesh, heightSnap) + meshElevation - downwardSearchRange;
                                    if (heightOnMesh < meshElevation - downwardSearchRange)
                                    {
                                        isClosed = false;
                                        if (graded3DCurvePoints.Count > 1)
                                        {
                                            Curve testCurve = Curve.CreateInterpolatedCurve(graded3DCurvePoints, 1);
                                            if (testCurve.IsValid)
                                            {
                                                allNewcurves.Add(testCurve);
                                            }
                                        }
                                        graded3DCurvePoints.Clear();
                                    }
                                    else
                                    {
                                        graded3DCurvePoints.Add(new Point3d(lineElev.X, lineElev.Y, heightOnMesh));
                                    }
                                }
                                
                            }
                        }
                    }

                    // Whatever run is left after the last sample becomes the final piece. Fewer
                    // than two points cannot form a curve and are dropped.
                    if (graded3DCurvePoints.Count > 1)
                    {
                        // For a closed input sampled in smooth mode, the first sample is repeated
                        // at the end when the last one differs, so the degree-1 curve closes.
                        // Polyline mode is left as sampled.
                        if (isClosed && graded3DCurvePoints.Count > 0 && polyline == false && graded3DCurvePoints[0] != graded3DCurvePoints[graded3DCurvePoints.Count - 1])
                        {
                            graded3DCurvePoints.Add(graded3DCurvePoints[0]);
                        }

                        Curve newCurve = Curve.CreateInterpolatedCurve(graded3DCurvePoints, 1);
                        if (newCurve.IsValid)
                        {
                            allNewcurves.Add(newCurve);
                        }
                    }
                }
            }
            //take unrefined curve and generate height of points windowed by input (int) argument. 
            //Generate new points at relative height for each point +/- previous number of points
            //Handle ends differently windowed to middle based on smoothing argument
            List<Curve> smoothedCurves = new List<Curve>();
            // For these degree-1 pieces the control polygon's points are the graded samples, so
            // smoothing works on exactly the heights read from the mesh. Closure is read from each
            // piece itself.
            foreach (Curve componentCurve in allNewcurves)
            {
                List<Point3d> allUngradedCurvePoints = componentCurve.ControlPolygon().ToList();
                Curve smoothGradedCurve =  SmoothCurve(smoothing, spacing, allUngradedCurvePoints, componentCurve.IsClosed, clamp, relHeight);
                smoothedCurves.Add(smoothGradedCurve);
            }
            DA.SetDataList(0, smoothedCurves);
        }

        /// <summary>
        /// Rebuilds a degree-1 curve through curvePoints with each Z replaced by a neighbourhood
        /// average plus relHeight. numPointsSmoothed is the number of neighbours taken on each
        /// side: smoothing 35 with spacing 10 gives 3, and any smoothing below spacing gives 0.
        /// </summary>
        private Curve SmoothCurve(double smoothing, double spacing, List<Point3d> curvePoints, bool closedCurve, double clamp, double relHeight)
        {
            Curve interpolateCurve = Curve.CreateInterpolatedCurve(curvePoints, 1);
            List<Point3d> adjustedCurvePoints = new List<Point3d>();
            int numPointsSmoothed = (int)(smoothing / spacing);


            for (int a = 0; a < curvePoints.Count; a++)
            {
                List<double> windowElevations = new List<double>();
                double combinedElevationAvg;
                // A window wider than the whole point list averages all points, so every point
                // gets the same height. A window equal to the point count still uses the per-point
                // branch.
                if (numPointsSmoothed > curvePoints.Count)
                {
                    for (int b = 0; b < curvePoints.Count; b++)
                    {
                        windowElevations.Add(curvePoints[b].Z);
                    }
                    combinedElevationAvg = windowElevations.Average();
                }
                else if (numPointsSmoothed > 0)
                {
                    // Up to numPointsSmoothed neighbours are taken on each side, and the point's
                    // own Z is not among them. On open curves the neighbours past an end are
                    // simply missing, so points near the ends average fewer values.
                    for (int c = 1; c <= numPointsSmoothed; c++)
                    {
                        if (a + c < curvePoints.Count)
                        {
                            windowElevations.Add(curvePoints[a + c].Z);
                        }
                        else if (closedCurve == true)
                        {
                            // Forward wrap on closed curves: index a+c past the end maps to a+c
                            // minus Count, e.g. a=8, c=3, Count 10 gives 1.
                            windowElevations.Add(curvePoints[a + c - (curvePoints.Count)].Z);
                        }
                        if (a - c >= 0)
                        {
                            windowElevations.Add(curvePoints[a - c].Z);

                        }
                        else if (closedCurve == true)
                        {
                            windowElevations.Add(curvePoints[curvePoints.Count - c].Z);
                        }
                    }
                    combinedElevationAvg = windowElevations.Average();
                }
                else
                {
                    // With no window each point keeps its own mesh height.
                    combinedElevationAvg = curvePoints[a].Z;

                }
                // End clamping applies only to open curves with a non-zero window. Within
                // numPointsSmoothed points of either end, the height blends from the point's own Z
                // toward the average. Example with window 3: the end point takes its own Z, the
                // next two-thirds own Z and one-third average, the next one-third own Z, and the
                // fourth point the plain average.
                if (numPointsSmoothed > 0 && clamp > 0 && closedCurve != true)
                {
                    double pointsFromEnd = System.Math.Min(a, curvePoints.Count - 1 - a);
                    if (pointsFromEnd <= numPointsSmoothed)
                    {
                        double rampValue = ((double)numPointsSmoothed - pointsFromEnd) / (double)numPointsSmoothed;
                        double blendedValue = rampValue * curvePoints[a].Z + (1 - rampValue) * combinedElevationAvg;
                        if(clamp == 2)
                        {
                            // Mode 2 removes ramp times relHeight, so once relHeight is added
                            // below, the end point sits exactly on its mesh height and the offset
                            // grows back across the window. Other positive values keep the full
                            // offset, holding the end relHeight above its mesh point.
                            blendedValue -= rampValue * relHeight;
                        }
                        combinedElevationAvg = blendedValue;
                    }
                }

                // Only Z changes. X and Y stay at the graded sample positions.
                adjustedCurvePoints.Add(new Point3d(curvePoints[a].X, curvePoints[a].Y, combinedElevationAvg + relHeight));


            }
            // A single point leaves the curve built from the unsmoothed input.
            if (adjustedCurvePoints.Count > 1)
            {
                interpolateCurve = Curve.CreateInterpolatedCurve(adjustedCurvePoints, 1);
            }
            // When a closed input's rebuilt curve does not close, for example because its first
            // and last points were smoothed to different heights, the first adjusted point is
            // appended so the result stays closed.
            if (closedCurve && interpolateCurve.IsClosed == false)
            {
                adjustedCurvePoints.Add(adjustedCurvePoints[0]);
                interpolateCurve = Curve.CreateInterpolatedCurve(adjustedCurvePoints, 1);
            }

            return interpolateCurve;
        }

        /// <summary>
        /// Tertiary exposure places the component in the third group of its panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        protected override Bitmap Icon
        {
            get
            {
                // The image is read from an embedded resource by its full manifest name. If that
                // name does not match, the stream is null and the Bitmap cannot be built.
                return new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream($"CastorPlugin.Resources.CurveRelativetoMesh.png"));
            }
        }
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must stay
        /// unchanged and unique.
        /// </summary>
        public override Guid ComponentGuid => new Guid("94ca9ffc-2bda-44a3-99f9-6a9dc93c8233");
    }
}
