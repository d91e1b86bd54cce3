using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace CastorPlugin
{
    /// <summary>
    /// Assembly description that Grasshopper reads to list this library.
    /// </summary>
    public class CastorInfo : GH_AssemblyInfo
    {
        public override string Name => "CastorPlugin";

        //Return a 24x24 pixel bitmap to represent this GHA library.
        public override Bitmap Icon => null;

        //Return a short string describing the purpose of this GHA library.
        public override string Description => "A toolkit for analyzing topography, built for landscape architects, urban designers, etc.";

        /// <summary>
        /// This identifier marks the library to Grasshopper and has to stay the same across builds.
        /// </summary>
        public override Guid Id => new Guid("24aa94c0-028c-4a4b-a637-d6c10ec320aa");

        //Return a string identifying you or your company.
        public override string AuthorName => "Example Author";

        //Return a string representing your preferred contact details.
        public override string AuthorContact => "contact@plugin.example";

        //Return a string representing the version.
        public override string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
    }
}
