using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;

namespace CastorPlugin.Tests
{
    /// <summary>Runs a component as the host does: inputs given by name, one solve, outputs read back by name.</summary>
    internal static class Host
    {
        public static T Solve<T>(params (string input, object value)[] inputs) where T : GH_Component, new()
        {
            var component = new T();
            foreach (var (input, value) in inputs)
            {
                var param = component.Params.Input.Single(p => p.Name == input || p.NickName == input);
                if (value is System.Collections.IEnumerable items && !(value is string) && !(value is Polyline))
                    param.AddVolatileDataList(items);
                else
                    param.AddVolatileData(value);
            }
            component.ComputeData();
            return component;
        }

        public static List<object> Out(this GH_Component component, string output) =>
            component.Params.Output.Single(p => p.Name == output || p.NickName == output).VolatileData;

        public static T Item<T>(this GH_Component component, string output) => (T)component.Out(output).Single();

        public static List<T> Items<T>(this GH_Component component, string output) => component.Out(output).Cast<T>().ToList();

        /// <summary>Asserts the same count and each value equal to the given number of decimal digits.</summary>
        public static void Near(IEnumerable<double> expected, IEnumerable<double> actual, int digits)
        {
            var e = expected.ToList(); var a = actual.ToList();
            Assert.Equal(e.Count, a.Count);
            for (int i = 0; i < e.Count; i++) Assert.Equal(e[i], a[i], digits);
        }

        public static IList<string> Errors(this GH_Component component) => component.RuntimeMessages(GH_RuntimeMessageLevel.Error);

        public static IList<string> Warnings(this GH_Component component) => component.RuntimeMessages(GH_RuntimeMessageLevel.Warning);

        /// <summary>
        /// A grid mesh laid out as the plug-in's importers make it: vertices column by column with Y varying
        /// fastest (index = row + col * rows), quads wound as the importers wind them; z(x, y) gives each height.
        /// </summary>
        public static Mesh Grid(int cols, int rows, double cell, Func<double, double, double> z)
        {
            var mesh = new Mesh();
            for (int c = 0; c < cols; c++)
                for (int r = 0; r < rows; r++)
                    mesh.Vertices.Add(new Point3d(c * cell, r * cell, z(c * cell, r * cell)));
            for (int c = 0; c < cols - 1; c++)
                for (int r = 0; r < rows - 1; r++)
                    mesh.Faces.AddFace(r + c * rows, r + 1 + c * rows, r + 1 + (c + 1) * rows, r + (c + 1) * rows);
            return mesh;
        }

        /// <summary>The same vertices with each quad of the grid split into (A,B,C) and (A,C,D).</summary>
        public static Mesh Triangulated(Mesh grid)
        {
            var tin = new Mesh();
            tin.Vertices.AddVertices(grid.Vertices);
            foreach (var f in grid.Faces) { tin.Faces.AddFace(f.A, f.B, f.C); tin.Faces.AddFace(f.A, f.C, f.D); }
            return tin;
        }
    }
}
