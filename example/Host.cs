// Stand-in for Autodesk Civil 3D, the host that loads the subassembly: it creates the
// subassembly's class and calls the interface functions named on the command line, in that order.
using System;

namespace Host
{
    internal static class Program
    {
        private static void Main(string[] interfaceFunctionNames)
        {
            // Passing true makes a missing type or assembly throw here instead of returning null.
            Type subassemblyType = Type.GetType("Subassembly.CH_DE_Randstein_RN_L15_mit_Schalenstein_V2020, 030a7a1a02584c31a9c5f7644d6eff9c", true);
            // True allows a non-public parameterless constructor.
            object subassembly = Activator.CreateInstance(subassemblyType, true);
            foreach (string interfaceFunctionName in interfaceFunctionNames)
                subassemblyType.GetMethod(interfaceFunctionName).Invoke(subassembly, null);
        }
    }
}
