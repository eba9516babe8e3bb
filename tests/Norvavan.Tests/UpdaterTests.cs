/*
 * Copies the built NorvavanUpdate.exe into a fresh temporary folder, next to a .exe.config whose
 * WebAddress points at a FakeServer. It then runs the updater as a separate process with its input
 * and output redirected. Each test chooses what the server answers and which files are already
 * installed, then checks the request path, the console output, and the folder's contents after
 * exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using Xunit;

namespace Norvavan.Tests
{
    /// <summary>
    /// Runs the built NorvavanUpdate.exe as its own process, in an empty folder whose .exe.config points it at a server on 127.0.0.1.
    /// </summary>
    public class UpdaterTests
    {
        /// <summary>
        /// Each installed file holds "installed &lt;name&gt;", so a test can tell whether the
        /// updater replaced it.
        /// </summary>
        private static (string Folder, Process Process) StartUpdater(string webAddress, params string[] installedFiles)
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            foreach (var name in installedFiles)
                File.WriteAllText(Path.Combine(folder, name), "installed " + name);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorvavanUpdate.exe"), Path.Combine(folder, "NorvavanUpdate.exe"));
            File.WriteAllText(Path.Combine(folder, "NorvavanUpdate.exe.config"),
                $"<configuration><appSettings><add key=\"WebAddress\" value=\"{webAddress}\" /></appSettings></configuration>");

            // Under Mono the executable is started through mono, with the exe name resolved
            // against WorkingDirectory. Elsewhere the exe is started directly.
            bool mono = Type.GetType("Mono.Runtime") != null;
            // Redirecting standard input and output requires UseShellExecute to be false.
            var process = Process.Start(new ProcessStartInfo(mono ? "mono" : Path.Combine(folder, "NorvavanUpdate.exe"), mono ? "NorvavanUpdate.exe" : "")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            return (folder, process);
        }

        [Fact]
        public void TheUpdaterInstallsTheReleaseThatTheServerSends()
        {
            byte[] release;
            using (var zip = new MemoryStream())
            {
                // Disposing the ZipArchive writes the archive's closing directory, so the bytes
                // are read only after this block.
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
                {
                    foreach (var name in new[] { "first.txt", "second.txt" })
                    {
                        using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                            writer.Write("release " + name);
                    }
                }
                release = zip.ToArray();
            }

            using (var server = new FakeServer(HttpStatusCode.OK, release))
            {
                // first.txt already exists to show the updater overwrites it, and second.txt shows
                // it adds new files.
                var (folder, updater) = StartUpdater(server.Url, "first.txt");
                // ReadToEnd returns once the process closes its output, which is normally when it
                // exits.
                string output = updater.StandardOutput.ReadToEnd();

                Assert.True(updater.WaitForExit(30000));
                // The request path and query must match exactly.
                Assert.Equal("/update/getupdate/NORVAVAN?t=99&v=0", server.RequestPath);
                Assert.Contains("NORVAVAN has been installed.", output);
                Assert.Equal("release first.txt", File.ReadAllText(Path.Combine(folder, "first.txt")));
                Assert.Equal("release second.txt", File.ReadAllText(Path.Combine(folder, "second.txt")));
            }
        }

        [Fact]
        public void TheUpdaterKeepsTheInstalledVersionWhenTheDownloadIsNoArchiveAndSaysWhy()
        {
            using (var server = new FakeServer(HttpStatusCode.OK, Encoding.UTF8.GetBytes("no archive")))
            {
                // .\norvavan.exe is the path that the updater removes before it installs
                var (folder, updater) = StartUpdater(server.Url, @".\norvavan.exe");
                // The line is written before output is read, so that if the updater reads a key
                // before exiting, ReadToEnd does not wait forever.
                updater.StandardInput.WriteLine("x");
                string output = updater.StandardOutput.ReadToEnd();

                Assert.True(updater.WaitForExit(30000));
                // The pattern needs at least one character after the colon, so a reason must be
                // printed.
                Assert.Matches("NORVAVAN failed to install: .+", output);
                // The file's content is unchanged, which shows it was not removed or replaced.
                Assert.Equal(@"installed .\norvavan.exe", File.ReadAllText(Path.Combine(folder, @".\norvavan.exe")));
            }
        }

        [Fact]
        public void TheUpdaterSaysWhenTheDownloadFailsAndEndsOnAKey()
        {
            using (var server = new FakeServer(HttpStatusCode.NotFound, Encoding.UTF8.GetBytes("no release")))
            {
                var (_, updater) = StartUpdater(server.Url);
                var output = new StringBuilder();
                // Output is read asynchronously while the test writes input. The final event
                // carries null Data, which appends an empty line.
                updater.OutputDataReceived += (s, e) => output.AppendLine(e.Data);
                updater.BeginOutputReadLine();

                updater.StandardInput.WriteLine("x");
                // Closing input means any further read by the updater sees end of input instead of
                // blocking.
                updater.StandardInput.Close();

                Assert.True(updater.WaitForExit(30000));
                Assert.Contains("Unable to update NORVAVAN, check your internet connection.", output.ToString());
                Assert.DoesNotContain("Installing NORVAVAN.", output.ToString());
            }
        }
    }
}
