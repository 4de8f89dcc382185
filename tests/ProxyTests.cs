/*
 * Checks the proxy by running Host.exe under mono in a fresh directory that holds the host, the
 * subassembly DLL and the proxy template, then inspecting its exit code, output and the proxy DLL
 * it leaves behind. The tests cover the first compile and call forwarding, recompiling only after
 * the template changes, and failing the run on a template that does not compile.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    // The proxy's static constructor runs once per process, so each test runs the stand-in host
    // in a directory of its own, as Civil 3D would load the subassembly.
    public class ProxyTests : IDisposable
    {
        private const string SubstitutedValues = " CH_DE_Randstein_RN_L15_mit_Schalenstein_V2020 030a7a1a02584c31a9c5f7644d6eff9c 13.0.613.0";

        /// <summary>
        /// Each test instance gets its own random directory under the temp path.
        /// </summary>
        private readonly string _hostDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProxyTests()
        {
            Directory.CreateDirectory(_hostDirectory);
            // The files are copied from the test output directory, so they must be built there
            // beforehand.
            foreach (string fileName in new[] { "Host.exe", "030a7a1a02584c31a9c5f7644d6eff9c.dll", "ProxyDllTemplate.tpl" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName), Path.Combine(_hostDirectory, fileName));
        }

        public void Dispose()
        {
            Directory.Delete(_hostDirectory, true);
        }

        private string ProxyDllPath => Path.Combine(_hostDirectory, "030a7a1a02584c31a9c5f7644d6eff9c_Proxy.dll");

        private string TemplatePath => Path.Combine(_hostDirectory, "ProxyDllTemplate.tpl");

        private (int ExitCode, string Output, string Error) RunHost(string interfaceFunctionNames)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "Host.exe " + interfaceFunctionNames)
            {
                WorkingDirectory = _hostDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process host = Process.Start(startInfo))
            {
                // Standard error is read asynchronously while standard output is read to its end,
                // so neither pipe can fill up and stall the host.
                Task<string> error = host.StandardError.ReadToEndAsync();
                string output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                return (host.ExitCode, output, error.Result);
            }
        }

        [Fact]
        public void FirstRunCompilesProxyAndForwardsEachCallInOrder()
        {
            var run = RunHost("Draw GetLogicalNames GetInputParameters GetOutputParameters");

            Assert.Equal(0, run.ExitCode);
            // Each forwarded call writes one line: its function name followed by these values.
            // Splitting with RemoveEmptyEntries drops the empty piece after the last newline.
            Assert.Equal(new[] { "Draw" + SubstitutedValues, "GetLogicalNames" + SubstitutedValues, "GetInputParameters" + SubstitutedValues, "GetOutputParameters" + SubstitutedValues },
                run.Output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            Assert.True(File.Exists(ProxyDllPath));
        }

        [Fact]
        public void ProxyIsCompiledAgainOnlyWhenTemplateIsNewer()
        {
            RunHost("Draw");
            DateTime proxyDllWriteTime = File.GetLastWriteTimeUtc(ProxyDllPath);

            RunHost("Draw");
            // An unchanged write time shows the second run reused the proxy DLL.
            Assert.Equal(proxyDllWriteTime, File.GetLastWriteTimeUtc(ProxyDllPath));

            File.WriteAllText(TemplatePath, File.ReadAllText(TemplatePath).Replace("WriteCall(\"Draw\")", "WriteCall(\"Redraw\")"));
            // Dating the edited template one minute after the DLL makes it count as newer. The
            // "Redraw" output then proves the proxy was compiled again.
            File.SetLastWriteTimeUtc(TemplatePath, proxyDllWriteTime.AddMinutes(1));
            Assert.Equal("Redraw" + SubstitutedValues + "\n", RunHost("Draw").Output);

            // Without a template the proxy DLL already there is used as it is.
            File.Delete(TemplatePath);
            Assert.Equal("Redraw" + SubstitutedValues + "\n", RunHost("Draw").Output);
        }

        [Fact]
        public void TemplateThatDoesNotCompileFailsTheRun()
        {
            File.WriteAllText(TemplatePath, "not C#");

            var run = RunHost("Draw");

            Assert.NotEqual(0, run.ExitCode);
            // The compile error reaches standard error and makes the exit code non-zero.
            Assert.Contains("Failed to compile assembly from source!", run.Error);
        }
    }
}
