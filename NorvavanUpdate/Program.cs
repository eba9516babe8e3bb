/*
 * Updates the NORVAVAN install in the current directory. It waits until no NORVAVAN process is
 * running, then downloads an archive with a 20 second timeout, saves it and opens it. It deletes
 * the listed old files, extracts every entry over any existing file and starts the new executable.
 * Any failure prints a message and waits for a key.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace NorvavanUpdate {
    internal static class Program {
        #region Variables
        /// <summary>
        /// An appSettings value named WebAddress, when present, replaces the built-in base address.
        /// </summary>
        internal static readonly string WebAddress = ConfigurationManager.AppSettings["WebAddress"] ?? "https://updates.example";

        /// <summary>
        /// These names are relative to the current directory and are deleted before extraction.
        /// </summary>
        private static readonly string[] Files = {
            "norvavan.exe", "epplus.dll"
        };
        #endregion

        private static void Main(string[] args) {
            Console.WriteLine("Waiting for NORVAVAN to be closed.");

            //Wait for NORVAVAN
            while (Process.GetProcessesByName("NORVAVAN").Length != 0) {
                // Polls once a second; the process name is matched without its .exe extension.
                Thread.Sleep(1000);
            }

            Console.WriteLine("Downloading latest NORVAVAN.");

            //Download file
            var (httpCode, fileData) = Helper.HttpRequest(WebAddress + "/update/getupdate/NORVAVAN?t=99&v=0", HttpMethod.Get, null, 20000);

            // Any other code, including Gone when no response came back, falls to the else branch.
            if (httpCode == HttpStatusCode.OK) {
                Console.WriteLine("Installing NORVAVAN.");

                try {
                    //Write file
                    File.WriteAllBytes(@".\Easi.zip", fileData);
                    //Open the new version first, so a broken download leaves the installed one in place
                    using var archive = ZipFile.OpenRead(@".\Easi.zip");
                    //Clean up any old files used by NORVAVAN
                    foreach (var file in Files) {
                        if (File.Exists(@".\" + file)) {
                            File.Delete(@".\" + file);
                        }
                    }

                    //Install new version, over the files that it replaces
                    foreach (var entry in archive.Entries) {
                        var path = Path.GetFullPath(entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // An entry with an empty Name is a directory entry, so only its folder
                        // gets created.
                        if (entry.Name.Length > 0) entry.ExtractToFile(path, true);
                    }

                    Console.WriteLine("NORVAVAN has been installed.");

                    //Start NORVAVAN and exit Updater
                    Process.Start("Norvavan.exe");
                    Thread.Sleep(1000);
                } catch (Exception ex) {
                    Console.WriteLine("NORVAVAN failed to install: " + ex.Message);
                    // Keeps the console open until a key is pressed, so the message can be read.
                    Console.ReadKey();
                }
            } else {
                Console.WriteLine("Unable to update NORVAVAN, check your internet connection.");
                Console.ReadKey();
            }
        }
    }
}
