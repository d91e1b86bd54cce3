using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System.Diagnostics.Contracts;
using System.Diagnostics;
using System.Transactions;
using System.Linq.Expressions;

namespace CastorPlugin
{
    /// <summary>
    /// Computational tool for assessing the relative elevation of a provided input mesh and its vertices.
    /// </summary>
    public class CastorRelativeElevationComponent : GH_Component
    {
        //Constructor method
        public CastorRelativeElevationComponent() : base("Relative Elevation", "Relative Elevation", "Assess the elevation relative to a surrounding search window. Outputs various statistics.", "Castor", "Analyze") { }


        /// <summary>
        /// Registers the inputs of the computational tool.
        /// </summary>
        /// <param name="pManager">The input parameter manager for the component.</param>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "Mesh", "Analysis Mesh.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Search Distance", "Distance", "Search distance from starting vertex/face center, measured in model units.", GH_ParamAccess.item, 100);
            pManager.AddBooleanParameter("Use Faces", "Use Faces", "Toggle whether face centers (true) or mesh vertices (false) are used for calculation. If a TIN mesh is provided as input, face centers are used.", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Circle Neighborhood", "Neighborhood", "Toggle whether neighborhood is circular (true) or square (false). Only applies if a grid mesh is provided as input.", GH_ParamAccess.item, true);
        }

        /// <summary>
        /// Registers the outputs of the computational tool.
        /// </summary>
        /// <param name="pManager">The output parameter manager for the component.</param>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Mean Elevation Difference", "Difference", "Difference of search point elevation with mean neighborhood elevation. Positive values are higher than surroundings.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Mean Elevation Range", "Range", "Difference between maximum and minimum elevation found within neighborhood.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Mean Elevation", "Mean", "Mean neighborhood elevation, excluding search point.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Max Elevation", "Max", "Maximum elevation found within neighborhood.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Min Elevation", "Min", "Minimum elevation found within neighborhood.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Neighbor Point Count", "Count", "Count of neighbor points to search.", GH_ParamAccess.list);
        }

        /// <summary>
        /// The main method for computation.
        /// </summary>
        /// <param name="DA">The data access parameter for getting inputs and reporting outputs.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            //Initialize inputs and set defaults
            var inputMesh = new Mesh();
            // Zero is a placeholder here; the input default is 100.
            double searchDistance = 0.0;
            var useFaces = true;
            var circleNeighborhood = true;
            // Stays false unless the vertex and face counts match a full rows by columns grid.
            // Otherwise the mesh is treated as a TIN.
            var gridMesh = false;

            //Get inputs
            if (!DA.GetData(0, ref inputMesh)) { return; }
            if (!DA.GetData(1, ref searchDistance)) { return; }
            if (!DA.GetData(2, ref useFaces)) { return; }
            if (!DA.GetData(3, ref circleNeighborhood)) { return; }

            //Create error message if search distance is not greater than 0
            if (searchDistance <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Search distance must be greater than zero");
                return;
            }

            //Create lists for outputs
            var meanElevationDifferences = new List<double>();
            var meanElevationRanges = new List<double>();
            var meanElevations = new List<double>();
            var maxElevations = new List<double>();
            var minElevations = new List<double>();
            var neighborPointCount = new List<double>();

            //Get desired bounding box of mesh and the size of its theoretical grid if applicable
            BoundingBox bbox = inputMesh.GetBoundingBox(true);

            //Get columns, rows and resolved average gsd
            var (columns, rows) = Core.CalculateColumnsRowsFromPerimeter(inputMesh, 0.01); //Calculate columns and rows from input mesh's perimeter

            double bboxX = bbox.Max.X - bbox.Min.X;
            double bboxY = bbox.Max.Y - bbox.Min.Y;
            // This is the average grid spacing over the intervals. For example, a 100 x 50 box
            // with 11 columns and 6 rows gives 150 / 15 = 10.
            double averageGSD = Math.Round((bboxX + bboxY) / (columns + rows - 2), 2);

            // A grid of rows x columns vertices has (rows - 1) x (columns - 1) quad faces. Any
            // mismatch falls back to the TIN search.
            if (inputMesh.Vertices.Count % columns == 0 && inputMesh.Vertices.Count % rows == 0 && inputMesh.Faces.Count == (rows - 1) * (columns - 1)) //Conditional to determine if input mesh is a grid mesh
            {
                gridMesh = true;
            }

            //Populate center points
            var centerPoints = new List<Point3d>();
            // On a grid, face centers index a grid one row and one column smaller than the vertex
            // grid. That is why the face branch below passes rows - 1 and columns - 1.
            if (useFaces) //Use face centers
            {
                for (var i = 0; i < inputMesh.Faces.Count; i++)
                {
                    centerPoints.Add(inputMesh.Faces.GetFaceCenter(i));
                }
            }
            else //Use vertices
            {
                for (var i = 0; i < inputMesh.Vertices.Count; i++)
                {
                    centerPoints.Add(inputMesh.Vertices[i]);
                }
            }

            //Iterate over all center points and get their mean neighbor elevation
            for (var i = 0; i < centerPoints.Count; i++)
            {
                var neighborPoints = new List<Point3d>();

                //Get list of neighbor points
                if (gridMesh) //Process if input mesh is a grid mesh
                {
                    if (useFaces) //Use face centers for grid mesh
                    {
                        // The search distance is converted to a radius in grid cells. For example,
                        // 100 / 10 gives 10 cells.
                        neighborPoints.AddRange(Core.GetNeighborPointsGrid(inputMesh, i, (int)Math.Round(searchDistance / averageGSD), rows - 1, columns - 1, circleNeighborhood));
                    }
                    else //Use mesh vertices for grid mesh
                    {
                        neighborPoints.AddRange(Core.GetNeighborVerticesGrid(inputMesh, i, (int)Math.Round(searchDistance / averageGSD), rows, columns, circleNeighborhood));
                    }
                }
                else //Process if input mesh is a TIN mesh
                {
                    // The TIN search works in model units and uses the raw search distance rather
                    // than a cell count.
                    neighborPoints.AddRange(Core.GetTINMeshNeighborPoints(inputMesh, i, 0.0, searchDistance, averageGSD));
                }


                //Get relative elevation stats of each face center in reference to its neighbors
                var neighborTotalElevation = 0.0;
                // These sentinels lie beyond any terrain height, and with no neighbours they give
                // way to the point's own height below.
                var maxElevation = double.MinValue;
                var minElevation = double.MaxValue;
                for (var j = 0; j < neighborPoints.Count; j++)
                {
                    var neighborPoint = neighborPoints[j];
                    var neighborElevation = neighborPoint.Z;

                    //Obtain sums of elevations for mean calculation
                    neighborTotalElevation += neighborElevation;

                    //Check if elevation is less than min
                    if (neighborElevation < minElevation) { minElevation = neighborElevation; }

                    //Check if elevation is greater than max
                    if (neighborElevation > maxElevation) { maxElevation = neighborElevation; }
                }


                //Calc mean neighbor Elevation
                if (neighborPoints.Count > 0)
                {
                    // The center point is never included, so this is the mean of its surroundings
                    // only.
                    neighborTotalElevation = neighborTotalElevation / neighborPoints.Count;
                }
                else
                {
                    // With no neighbours, the mean, max and min fall back to the point's own
                    // height, so the difference and range outputs are 0.
                    neighborTotalElevation = centerPoints[i].Z;
                    maxElevation = minElevation = centerPoints[i].Z;
                }
                meanElevationDifferences.Add(centerPoints[i].Z - neighborTotalElevation);

                //Calc mean neighbor elevation range
                var meanElevationRange = maxElevation - minElevation;
                meanElevationRanges.Add(meanElevationRange);

                // This variable now holds the mean, not the total, after the division above.
                meanElevations.Add(neighborTotalElevation);

                //Return max neighbor elevation
                maxElevations.Add(maxElevation);

                //Return min neighbor elevation
                minElevations.Add(minElevation);

                //Return count of neighbor points searched
                neighborPointCount.Add(neighborPoints.Count);
            }

            DA.SetDataList(0, meanElevationDifferences); //Set mean elevation diff
            DA.SetDataList(1, meanElevationRanges); //Set mean elevation range
            DA.SetDataList(2, meanElevations); //Set mean elevation
            DA.SetDataList(3, maxElevations); //Set max elevation
            DA.SetDataList(4, minElevations); //Set min elevation
            DA.SetDataList(5, neighborPointCount); //Set neighbor count
        }

        /// <summary>
        /// Returns the exposure settings of the computational tool.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        /// <summary>
        /// Returns the icon of the computational tool.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => new System.Drawing.Bitmap(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CastorPlugin.Resources.RelativeElevation.png"));
        /// <summary>
        /// Returns the custom GUID of the computational tool.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("8f26cc0f-6b89-4473-8265-227cc044e86d");
    }
}
