/*
 * Drapes plan curves onto a mesh like the Curve Relative to Mesh component, then shifts the draped
 * points up or down so each step between samples stays within a minimum and maximum percent slope.
 * SolveInstance orients each curve by its end heights and the Direction toggle, samples the
 * flattened curve at about Spacing and reads mesh heights with upward rays. It passes the list of
 * heights to applyHeightAdjustments, which returns one vertical offset per point.
 * applyHeightThreshold can then cap those offsets, and updateSequence re-centres runs of marked
 * steps for applyHeightAdjustments. Each curve that gets graded yields both a draped and an
 * adjusted polyline.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;

namespace CastorPlugin
{
    public class CastorMeshMatchCurveOptimizedComponent : GH_Component
    {
        public CastorMeshMatchCurveOptimizedComponent() : base("Constrained Curve Relative to Mesh", "ConstrainedCurve", "Set the grade of input curves based on relative height to a mesh. Constrain curve within a slope range.", "Castor", "Edit Curves") { }

        /// <summary>
        /// Registration order fixes the indices 0 to 8 read in SolveInstance. The slope limits are
        /// entered in percent.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "Mesh", "Input mesh.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Curves", "Curves", "Input curves.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Relative Height", "Height", "Height of curves relative to mesh.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Spacing", "Spacing", "Spacing between control points of graded curves.", GH_ParamAccess.item, 10);
            pManager.AddNumberParameter("Minimum Slope", "Minimum Slope", "Minimum percent slope allowed.", GH_ParamAccess.item, -10);
            pManager.AddNumberParameter("Maximum Slope", "Maximum Slope", "Maximum percent slope allowed.", GH_ParamAccess.item, 10);
            pManager.AddNumberParameter("Height Threshold", "Threshold", "Maximum deviation from mesh.", GH_ParamAccess.item, 10);
            pManager.AddBooleanParameter("Clamp to Threshold", "Clamp", "Toggle whether maximum deviation from mesh is applied.", GH_ParamAccess.item, true);
            // True makes each curve run from its lower end to its higher end, and false from
            // higher to lower. This follows from the two Reverse calls in SolveInstance.
            pManager.AddBooleanParameter("Direction", "Direction", "Toggle direction of curves.", GH_ParamAccess.item, true);
        }

        /// <summary>
        /// The two outputs are matched by index: entry k of each list comes from the same input
        /// curve.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Graded Curves", "Curves", "Graded curves.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Adjusted Curves", "Curves", "Adjusted curves.", GH_ParamAccess.list);
        }
        /// <summary>
        /// Curves are never split here, because a sample that misses the mesh falls back to the
        /// closest mesh point. Each curve with plan length gives one graded and one adjusted curve.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh inputMesh = null;
            List<Curve> inputCurves = new List<Curve>();
            double elevCorrection = 0;
            double spacing = 0;
            double min = 0;
            double max = 0;
            double threshold = 0;
            bool clamp = false;
            bool reverse = true;

            if (!DA.GetData(0, ref inputMesh)) { return; }
            if (!DA.GetDataList(1, inputCurves)) { return; }
            if (!DA.GetData(2, ref elevCorrection)) { return; }
            if (!DA.GetData(3, ref spacing)) { return; }
            if (!DA.GetData(4, ref min)) { return; }
            if (!DA.GetData(5, ref max)) { return; }
            if (!DA.GetData(6, ref threshold)) { return; }
            if (!DA.GetData(7, ref clamp)) { return; }
            if (!DA.GetData(8, ref reverse)) { return; }

            if (spacing <= 0.1)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Spacing must be 0.1 units or greater.");
                return;
            }
            

            //convert slope percent to decimal
            min /= 100;
            // The limits become rise-over-run ratios: −10 and 10 percent become −0.1 and 0.1.
            max /= 100;


            List<Curve> allNewgradedcurves = new List<Curve>();
            List<Curve> allNewadjustedcurves = new List<Curve>();
            // meshBottom lies one unit below the lowest mesh point. Upward rays start beneath the
            // mesh, and a hit's Z is the ray parameter plus meshBottom.
            double meshBottom = inputMesh.GetBoundingBox(true).Min.Z - 1;
            foreach (Curve componentCurve in inputCurves)
            {
                List<Point3d> drapedPoints = new List<Point3d>();
                //reverse order of curve if starting point is lower than ending point
                if (componentCurve.PointAtStart.Z < componentCurve.PointAtEnd.Z)
                {
                    // After this step the curve starts at its higher end. Equal end heights leave
                    // it as drawn.
                    componentCurve.Reverse();
                }
                //reverse curve to flip direction of slope (uphill vs downhill)
                if (reverse == true)
                {
                    // With Direction true this second reversal makes curves start at their lower
                    // end, so slopes are measured uphill from there.
                    componentCurve.Reverse();
                }
                Curve project2dcurve = Curve.ProjectToPlane(componentCurve, Rhino.Geometry.Plane.WorldXY);

                double length = project2dcurve.GetLength();
                // Example: a plan length of 25 with spacing 10 gives 3 divisions and samples about
                // 8.33 apart.
                int numPoints = (int)System.Math.Ceiling(length / spacing);
                // A curve with no length in plan, such as a vertical line, has nothing to grade.
                if (numPoints == 0) continue;
                foreach (double param in project2dcurve.DivideByCount(numPoints, true))
                {
                    Point3d linePoint = project2dcurve.PointAt(param);
                    // Rays start below the lowest mesh point and look upward; where the ray
                    // misses, the closest mesh point's Z is used instead.
                    Ray3d heightSnap = new Ray3d(new Point3d(linePoint.X, linePoint.Y, meshBottom), new Vector3d(0, 0, 1));
                    double heightOnMesh = Intersection.MeshRay(inputMesh, heightSnap) + meshBottom;
                    if (heightOnMesh < meshBottom)
                    {
                        // The flattened point sits at Z zero, so an off-mesh sample takes the
                        // height of the mesh point nearest to that plan position at zero
                        // elevation.
                        heightOnMesh = inputMesh.ClosestPoint(linePoint).Z;
                    }
                    // elevCorrection is added before any slope work. Both outputs therefore carry
                    // the offset, and the threshold limits deviation from the offset surface.
                    drapedPoints.Add(new Point3d(linePoint.X, linePoint.Y, heightOnMesh + elevCorrection));
                }
                // segmentLength is the real horizontal distance between samples, e.g. 25/3 ≈ 8.33.
                // With a maximum of 0.1 that allows a rise of about 0.83 per step.
                double segmentLength = length / numPoints;
                double maxElevationChange = max * segmentLength;
                double minElevationChange = min * segmentLength;
                List<double> adjustment = new List<double>();
                List<double> originalElevation = new List<double>();
                // originalElevation keeps the draped heights fixed, while adjustment holds the
                // per-point offsets. Every offset starts at zero.
                for (int i = 0; i < drapedPoints.Count; i++)
                {
                    originalElevation.Add(drapedPoints[i].Z);
                    adjustment.Add(0);
                }
                adjustment = applyHeightAdjustments(originalElevation, adjustment, segmentLength, maxElevationChange, minElevationChange);
                if (clamp == true)
                {
                    // Capping comes after the slope work, so a capped offset can make a step
                    // steeper than the limits again.
                    adjustment = applyHeightThreshold(originalElevation, adjustment, threshold);
                }
                List<Point3d> adjustedCurvePoints = new List<Point3d>();
                for (int i = 0; i < drapedPoints.Count; i++)
                {
                    adjustedCurvePoints.Add(new Point3d(drapedPoints[i].X, drapedPoints[i].Y, drapedPoints[i].Z + adjustment[i]));
                }
                // The adjusted points keep each draped X and Y and add only the offset to Z.
                Curve adjustedCurve = Curve.CreateInterpolatedCurve(adjustedCurvePoints, 1);
                Curve gradedCurve = Curve.CreateInterpolatedCurve(drapedPoints, 1);
                allNewgradedcurves.Add(gradedCurve);
                allNewadjustedcurves.Add(adjustedCurve);
            }
            DA.SetDataList(0, allNewgradedcurves);
            DA.SetDataList(1, allNewadjustedcurves);
        }
        /// <summary>
        /// Clamps each offset into the range from minus heightThreshold to heightThreshold in place
        /// and returns the same list. Example: threshold 10 turns 12 into 10 and −14 into −10.
        /// </summary>
        public static List<double> applyHeightThreshold(List<double> originalElevation, List<double> adjustment, double heightThreshold)
        {
            for (int i = 0; i < adjustment.Count; i++)
            {
                if (adjustment[i] > heightThreshold)
                {
                    adjustment[i] = heightThreshold;
                    continue;
                }
                else if (adjustment[i] < -heightThreshold)
                {
                    adjustment[i] = -heightThreshold;
                    continue;
                }
            }
            return adjustment;
        }
        /// <summary>
        /// Computes offsets so that each step's elevation change falls within minElevationChange
        /// and maxElevationChange, changing the adjustment list in place and returning it. It marks
        /// steep and shallow steps, moves the point after each marked step onto the limit,
        /// re-centres runs of marked points, repairs slopes outward from the longest run, and ends
        /// with a full forward and a backward pass. No step changes the first point's offset, so
        /// the adjusted curve starts on its draped height.
        /// </summary>
        public static List<double> applyHeightAdjustments(List<double> originalElevation, List<double> adjustment, double segmentLength, double maxElevationChange, double minElevationChange)
        {
            List<double> elevationChangeList = new List<double>();

            //define count elevation change between segments
            for (int i = 0; i < adjustment.Count - 1; i++)
            {
                // Entry i is the rise from point i to point i+1 with the current offsets, giving
                // Count minus 1 entries. With all offsets at zero this is just the draped rise.
                elevationChangeList.Add(originalElevation[i + 1] + adjustment[i + 1] - originalElevation[i] - adjustment[i]);
            }
            List<int> adjustmentAreaList = new List<int>();
            // adjustmentAreaList gets one entry per point: 1 when the step leaving that point is
            // too steep upward, −1 when it is below the minimum, and 0 otherwise. The first and
            // last points are always 0, so the first step is never marked.
            adjustmentAreaList.Add(0);
            // Both limits are moved 0.1% toward zero before comparing. For example, a limit of
            // 0.833 marks rises of 0.8322 or more, so steps that reach the limit within rounding
            // also count.
            double tolerance = 0.001;
            //define areas of adjustment
            for (int i = 1; i < adjustment.Count - 1; i++)
            {
                //elevation change is larger than slope threshold
                if (elevationChangeList[i] >= maxElevationChange * (1 - tolerance))
                {
                    adjustmentAreaList.Add(1);
                    continue;
                }
                else if (elevationChangeList[i] <= minElevationChange * (1 - tolerance))
                {
                    adjustmentAreaList.Add(-1);
                    continue;
                }
                else
                {
                    adjustmentAreaList.Add(0);
                }
            }
            adjustmentAreaList.Add(0);
            //adjust adjustmentArea to point as slope the point before it to avoid too steep slopes preceding too shallow slopes
            for (int i = 1; i < adjustment.Count - 1; i++)
            {
                if (adjustmentAreaList[i - 1] == 1)
                {
                    // When the step into point i is marked, point i is moved so that step equals
                    // the limit exactly; e.g. a rise of 2 against 0.833 gives an offset of −1.167.
                    // Point i's offset is still zero at this moment, which makes the step land on
                    // the limit even if point i−1 was already moved.
                    adjustment[i] = maxElevationChange - (elevationChangeList[i - 1]);
                    // The step leaving point i is recomputed so the next iteration sees the moved
                    // point. The markings themselves are not re-evaluated.
                    elevationChangeList[i] = originalElevation[i + 1] + adjustment[i + 1] - originalElevation[i] - adjustment[i];
                    continue;
                }
                else if (adjustmentAreaList[i - 1] == -1)
                {
                    adjustment[i] = minElevationChange - (elevationChangeList[i - 1]);
                    elevationChangeList[i] = originalElevation[i + 1] + adjustment[i + 1] - originalElevation[i] - adjustment[i];
                    continue;
                }
            }
            // A small state machine walks the markings. state is the sign of the current run of
            // equal markings, counter is its length, and sequenceDisplacement is the sum of its
            // offsets.
            double sequenceDisplacement = 0;
            int state = 0;
            int counter = 0;
            //track longest sequence
            int maximumCounter = 0;
            // maximumCounter and maxPosition record the longest run and the index after it, where
            // it was closed. Ties keep the earlier run.
            int maxPosition = 0;
            for (int i = 0; i < adjustment.Count; i++)
            {
                if (adjustmentAreaList[i] == 1)
                {
                    //add state if not set
                    if (state == 0)
                    {
                        sequenceDisplacement = adjustment[i];
                        state = 1;
                        counter = 1;
                    }
                    else if (state == 1)
                    {
                        sequenceDisplacement += adjustment[i];
                        counter += 1;
                    }
                    else
                    {
                        
                        // A run of the opposite sign closes the current run at index i, the first
                        // point of the new run. The new run then starts from point i's offset as
                        // it stands after that update.
                        adjustment = updateSequence(i, counter, sequenceDisplacement, adjustment);
                        if (counter > maximumCounter)
                        {
                            maximumCounter = counter;
                            maxPosition = i;
                        }
                        sequenceDisplacement = adjustment[i];
                        counter = 1;
                        state = 1;
                    }
                }
                else if (adjustmentAreaList[i] == -1)
                {
                    if (state == 0)
                    {
                        sequenceDisplacement = adjustment[i];
                        state = -1;
                        counter = 1;
                    }
                    else if (state == -1)
                    {
                        sequenceDisplacement += adjustment[i];
                        counter += 1;
                    }
                    else
                    {
                        
                        adjustment = updateSequence(i, counter, sequenceDisplacement, adjustment);
                        if (counter > maximumCounter)
                        {
                            maximumCounter = counter;
                            maxPosition = i;
                        }
                        sequenceDisplacement = adjustment[i];
                        counter = 1;
                        state = -1;
                    }

                }
                else if (adjustmentAreaList[i] == 0 && counter>0)
                {
                    
                    // A zero marking closes an open run. The last point's marking is always 0, so
                    // any run still open is closed there.
                    adjustment = updateSequence(i, counter, sequenceDisplacement, adjustment);
                    if (counter > maximumCounter)
                    {
                        maximumCounter = counter;
                        maxPosition = i;
                    }
                    counter = 0;
                    sequenceDisplacement = 0;
                    state = 0;
                }
                else
                {
                    counter = 0;
                    sequenceDisplacement = 0;
                }
            }
            if (maximumCounter > 0)
            {
                // Example: a run of marked points 3, 4 and 5 closes at i = 6, which gives
                // maxPosition 6 and longestRunStart 4.
                int longestRunStart = maxPosition - maximumCounter + 1;
                //ensure rest of curve is parallel to mesh but constrained to slope
                for (int i = maxPosition + 1; i < adjustment.Count; i++)
                {
                    double change = originalElevation[i] - originalElevation[i - 1] + adjustment[i] - adjustment[i - 1];
                    if (change > maxElevationChange)
                    {
                        // Only the later point of each step moves, so a correction carries on into
                        // the following steps. A rise of 1.2 against a limit of 0.833 lowers point
                        // i by 0.367.
                        adjustment[i] += maxElevationChange - change;
                        continue;
                    }
                    else if (change < minElevationChange)
                    {
                        adjustment[i] += minElevationChange - change;
                        continue;
                    }
                }
                //ensure start of curve is parallel to mesh but constrained to slope
                for (int i = longestRunStart; i > 0; i--)
                {
                    double change = originalElevation[i + 1] - originalElevation[i] + adjustment[i + 1] - adjustment[i];
                    if (change > maxElevationChange)
                    {
                        // Here the earlier point moves: a rise of 1.2 against 0.833 raises point i
                        // by 0.367 and shrinks the step to the limit. The loop stops before index
                        // 0.
                        adjustment[i] -= maxElevationChange - change;
                        continue;
                    }
                    else if (change < minElevationChange)
                    {
                        adjustment[i] -= minElevationChange - change;
                        continue;
                    }
                }
            }
            //ensure curve is parallel to mesh but constrained to slope
            for (int i = 1; i < adjustment.Count; i++)
            {
                // After this pass every step lies between the two limits whenever
                // minElevationChange is at most maxElevationChange. Fixing the step into point i
                // moves only point i, and no later step moves it again.
                double change = originalElevation[i] - originalElevation[i - 1] + adjustment[i] - adjustment[i - 1];
                if (change > maxElevationChange)
                {
                    adjustment[i] += maxElevationChange - change;
                    continue;
                }
                else if (change < minElevationChange)
                {
                    
                    adjustment[i] += minElevationChange - change;
                    continue;
                }
            }
            //ensure end of curve is parallel to mesh but constrained to slope
            for (int i = adjustment.Count - 2; i > 0; i--)
            {
                // This backward pass moves only the earlier point of each step and leaves both the
                // first and the last point as they are.
                double change = originalElevation[i + 1] - originalElevation[i] + adjustment[i + 1] - adjustment[i];
                if (change > maxElevationChange)
                {
                    adjustment[i] -= maxElevationChange - change;
                    continue;
                }
                else if (change < minElevationChange)
                {
                    adjustment[i] -= minElevationChange - change;
                    continue;
                }
            }
            return adjustment;
        }
        /// <summary>
        /// Subtracts the run's mean offset from the counter entries ending at index i, that is
        /// indices i−counter+1 through i. Runs of one are left unchanged. Example: counter 3 and a
        /// sum of −3.6 raise those three offsets by 1.2. The list is changed in place and returned.
        /// </summary>
        public static List<double> updateSequence(int i, int counter, double sequenceDisplacement, List<double> adjustment)
        {
            double sequenceAverage = sequenceDisplacement / counter;
            if (counter > 1)
            {
                for (int j = 0; j < counter; j++)
                {
                    adjustment[i - j] -= sequenceAverage;
                }
            }
            return adjustment;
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
                return new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream($"CastorPlugin.Resources.ConstrainedCurveRelativetoMesh.png"));
            }
        }
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must stay
        /// unchanged and distinct from the other component's.
        /// </summary>
        public override Guid ComponentGuid => new Guid("9c3f2d2b-1508-4916-a82f-0da83a760661");
    }
}
