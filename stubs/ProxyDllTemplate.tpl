// Stand-in for ProxyDllTemplate.tpl, the template that Civil 3D installs beside its executable.
// In Civil 3D these calls hand the subassembly's XAML definition to the Subassembly Composer runtime;
// here each call only prints its name and the three values that the proxy substitutes.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        public void Draw()
        {
            WriteCall("Draw");
        }

        public void GetLogicalNames()
        {
            WriteCall("GetLogicalNames");
        }

        public void GetInputParameters()
        {
            WriteCall("GetInputParameters");
        }

        public void GetOutputParameters()
        {
            WriteCall("GetOutputParameters");
        }

        private static void WriteCall(string callName)
        {
            Console.WriteLine(callName + " %SubassemblyClassName_Proxy% %XamlFileName_Proxy% %Version_Proxy%");
        }
    }
}
