// The command-line modes, run as the user runs them: the real Jigglr.exe in its own process.
using System;
using System.Diagnostics;
using System.IO;
using Jigglr.Platform;
using Xunit;

namespace Jigglr.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Starts the built Jigglr.exe with args and returns its exit code with stdout and stderr
        /// joined. Stderr is read asynchronously while stdout is read to the end, so neither full
        /// pipe can stall the child.
        /// </summary>
        static (int code, string output) Run(string args)
        {
            var start = new ProcessStartInfo(typeof(Program).Assembly.Location, args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output + error.Result);
            }
        }

        [Fact]
        public void SelfTestPrintsTheOkLine()
        {
            var (code, output) = Run("--selftest");
            Assert.Equal(0, code);
            Assert.Contains("Jigglr 1.0.0 selftest OK", output);
        }

        [Fact]
        public void SelfTestInstallLeavesNothingBehind()
        {
            // The child runs the install mode; the checks below expect the shortcut, the copied
            // exe and both registry entries to be gone afterwards.
            Assert.Equal(0, Run("--selftest-install").code);
            Assert.False(File.Exists(Installer.ShortcutPath));
            Assert.False(File.Exists(Installer.InstalledExe));
            // The child process wrote Mono's registry files; this process caches keys it has read.
            string registry = Path.Combine(Environment.GetEnvironmentVariable("HOME"),
                ".mono/registry/CurrentUser/software/microsoft/windows/currentversion");
            Assert.False(Directory.Exists(Path.Combine(registry, "uninstall/jigglr")));
            // Only the quoted value name is searched: the Run value that Autostart writes.
            Assert.DoesNotContain("\"Jigglr\"", File.ReadAllText(Path.Combine(registry, "run/values.xml")));
        }
    }
}
