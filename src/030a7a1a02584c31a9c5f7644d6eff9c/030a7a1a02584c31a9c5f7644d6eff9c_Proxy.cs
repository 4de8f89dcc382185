/*
 * Forwards four parameterless calls to a class that is compiled at run time from a text template.
 * On first use, the static constructor checks whether the proxy DLL beside this assembly is
 * missing or older than the template next to the host executable. If so, it fills the template's
 * placeholders and compiles it with the C# code provider. It then loads the DLL and looks up the
 * target type's methods by name. One shared instance and the cached MethodInfo objects serve every
 * instance of this class, so the interface methods depend on that static setup having finished.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using Microsoft.CSharp;

namespace Subassembly
{
    internal class CH_DE_Randstein_RN_L15_mit_Schalenstein_V2020
    {
        #region > Static members <

        /// <summary>
        /// Single instance of the compiled type, shared by all instances of this class; every
        /// forwarded call targets it.
        /// </summary>
        private static object _subassemblyProxy;

        /// <summary>
        /// These are looked up by name on the compiled type and stay null until InitializeMethods
        /// succeeds.
        /// </summary>
        private static MethodInfo _DrawMethod;
        private static MethodInfo _GetLogicalNamesMethod;
        private static MethodInfo _GetInputParametersMethod;
        private static MethodInfo _GetOutputParametersMethod;

        static CH_DE_Randstein_RN_L15_mit_Schalenstein_V2020()
        {
            _subassemblyProxy = null;

            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;
            
            // Create an assembly to contain the proxy class
            string thisDllDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The DLL is written beside the running assembly, while the template is read from the
            // host executable's folder.
            string dllName = "030a7a1a02584c31a9c5f7644d6eff9c_Proxy.dll";
            string proxyDllPath = Path.Combine(thisDllDirectory, dllName);
            string exeDirectory = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string templateFilePath = Path.Combine(exeDirectory, "ProxyDllTemplate.tpl");
            
            bool neetToCompile = false;
            
            if (!File.Exists(proxyDllPath))
                neetToCompile = true;
            else
            {
                // Check if the timestamp of the DLL is earlier than the template file.
                // If yes, source code has been changed since generating the same subassembly.
                // Then we need to re-compile the DLL.
                if (File.Exists(templateFilePath))
                {
                    DateTime proxyDllLastWriteTime = File.GetLastWriteTime(proxyDllPath);
                    DateTime templateFileLastWriteTime = File.GetLastWriteTime(templateFilePath);
                    // Example: a DLL last written before the template's last write time means the
                    // template changed after generation, so the DLL is rebuilt; equal times count
                    // as current.
                    if (proxyDllLastWriteTime < templateFileLastWriteTime)
                        neetToCompile = true;
                }
            }
            
            if (neetToCompile)
            {
                string sourceCodes = File.ReadAllText(templateFilePath);
                // Each placeholder is replaced with this class's name, its file key and a version
                // string, so the generated type name matches the one InitializeMethods requests.
                sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%", "CH_DE_Randstein_RN_L15_mit_Schalenstein_V2020");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "030a7a1a02584c31a9c5f7644d6eff9c");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "13.0.613.0");
                
                string[] referringDlls = { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };
            
                // The old output is removed before the compiler writes the new one.
                if (File.Exists(proxyDllPath))
                    File.Delete(proxyDllPath);
                CompileCodes(sourceCodes, referringDlls, proxyDllPath);
            }
            
            // This runs whether or not compilation happened, so an existing current DLL is simply
            // loaded.
            InitializeMethods(proxyDllPath);
        }

        private static void InitializeMethods(string dllFile)
        {   
            try
            {
                Assembly dllAssembly = Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw when the type is absent; that error, and any
                // load or activation error, is caught below, leaving the fields null.
                Type subassemblyCustomCodesType = dllAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.CH_DE_Randstein_RN_L15_mit_Schalenstein_V2020", true);
                
                // A lookup by name alone matches public methods only.
                _DrawMethod = subassemblyCustomCodesType.GetMethod("Draw");
                _GetLogicalNamesMethod = subassemblyCustomCodesType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = subassemblyCustomCodesType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = subassemblyCustomCodesType.GetMethod("GetOutputParameters");
                
                // Create a proxy object.
                _subassemblyProxy = Activator.CreateInstance(subassemblyCustomCodesType);
            }
            catch (Exception)
            {
            }
        }
        
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument requests debug information, and GenerateExecutable false makes
            // the output a class library.
            CompilerParameters cp = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            cp.GenerateExecutable = false;
            
            using (CSharpCodeProvider objCSharpCodePrivoder = new CSharpCodeProvider())
            {
                CompilerResults compilerResults = objCSharpCodePrivoder.CompileAssemblyFromSource(cp, sourceCodes);
                // Any compiler error aborts the static constructor, with the error list appended
                // to the exception message.
                if (compilerResults.Errors.HasErrors)
                {
                    string errorsInfo = compilerResults.Errors.ToString();
                    throw new ApplicationException("Failed to compile assembly from source!" + errorsInfo);
                }   
            }
        }
        
        #endregion

        #region > Interface functions <
        
        public void Draw()
        {
            // Invokes the method with no arguments on the shared proxy; any return value is
            // discarded.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        #endregion
    }
}
