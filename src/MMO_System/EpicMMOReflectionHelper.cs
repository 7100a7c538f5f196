using System;
using System.Reflection;

namespace JaldaRel.MMO_System
{
    /// <summary>Tells whether EpicMMOSystem's assembly is loaded, for the bridges that reach it by reflection.</summary>
    internal static class EpicMMOReflectionHelper
    {
        internal const string AssemblyName = "EpicMMOSystem";

        /// <summary>
        /// True once an assembly named EpicMMOSystem is loaded. Only loaded assemblies count, so a
        /// copy lying beside the game is not loaded by asking.
        /// </summary>
        internal static bool IsAvailable
        {
            get
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.GetName().Name == AssemblyName) return true;
                }
                return false;
            }
        }
    }
}
