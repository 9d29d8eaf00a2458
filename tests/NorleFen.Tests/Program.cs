using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NorleFen.Tests {
    public static class Program {
        public static string TempDir() {
            // A fresh GUID folder per call keeps runs from seeing each other's files.
            var dir = Path.Combine(Path.GetTempPath(), "NorleFen.Tests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Runs NorleFen.exe as users do, in dir, with stdin closed, under a locale that writes decimal commas; returns what it printed.
        public static string Run(string dir, string args) {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorleFen.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["LC_ALL"] = "de_DE.UTF-8";
            using (var process = Process.Start(info)) {
                // Closing stdin gives the child end-of-input at once, so a console read cannot
                // hang.
                process.StandardInput.Close();
                // Read all output before waiting, since waiting first can deadlock once the child
                // fills the pipe buffer.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }
    }

    public class StartTests {
        [Fact]
        public void NoArgumentOrMissingPathExitsQuietly() {
            var dir = Program.TempDir();
            Assert.Equal("", Program.Run(dir, ""));
            Assert.Equal("", Program.Run(dir, "missing.kn5"));
            // Neither run may create any file or folder.
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }
    }
}
