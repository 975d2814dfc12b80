/*
 * Test helper that finds the agent folder by walking up from the test assembly and gives each
 * instance its own temporary working folder. Tests write package pairs there, run agent programs
 * under mono with redirected streams, and read logs or the shared svservice record. The
 * constructor and Dispose both delete that record, so each test starts without one left by another
 * test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

// The jobs share the agent folder and its svservice record, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppVolumes.Tests
{
    /// <summary>
    /// The agent folder that build.sh lays out (out/agent), a fresh working folder for each test
    /// with package files made there, and process starts as a user runs the programs.
    /// </summary>
    internal sealed class Agent : IDisposable
    {
        /// <summary>
        /// Set once, on first use of the class, by searching the folders above the test assembly.
        /// </summary>
        public static readonly string Folder = FindAgentFolder();
        public static readonly string ExeLog = @"C:\ProgramData\Renvivan\AppVolumes\Logs\AppVolumes.log";
        public static readonly string ModuleLog = @"C:\ProgramData\Renvivan\AppVolumes\Logs\AppVolumes.Direct.PowerShell.log";

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each instance gets a distinct
        /// folder name.
        /// </summary>
        public readonly string WorkDir = Path.Combine(Path.GetTempPath(), "avtest-" + Guid.NewGuid().ToString("N"));

        public Agent()
        {
            Directory.CreateDirectory(WorkDir);
            // File.Delete does not throw when the file is absent, so no existence check is needed
            // here.
            File.Delete(RecordPath);
        }

        public static string RecordPath => Path.Combine(Folder, "svservice.record.json");

        /// <summary>
        /// Empty rather than null when no record exists, so tests can search or compare it
        /// directly.
        /// </summary>
        public string Record => File.Exists(RecordPath) ? File.ReadAllText(RecordPath) : "";

        static string FindAgentFolder()
        {
            string dir = Path.GetDirectoryName(typeof(Agent).Assembly.Location);
            // Climbs one parent at a time until a folder holding out/agent is found, e.g. from
            // bin/Debug up to the repository root.
            while (!Directory.Exists(Path.Combine(dir, "out", "agent")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return Path.Combine(dir, "out", "agent");
        }

        /// <summary>
        /// Writes name.vhd and name.json (the shape of shared/DESIGN.md) and returns the .vhd path.
        /// </summary>
        public string Package(string name, string volumeId, string appId, string productId = null, params Dictionary<string, object>[] shortcuts)
        {
            var bundle = new Dictionary<string, object>
            {
                { "guid", appId }, { "name", name }, { "version", "2.0" }, { "type", "appvol" },
                { "on_demand_data", new Dictionary<string, object> { { "shortcuts", shortcuts } } },
            };
            // Without a productId the app_product_guid key is left out entirely rather than set to
            // null.
            if (productId != null)
            {
                bundle["app_product_guid"] = productId;
            }
            var metadata = new Dictionary<string, object>
            {
                { "appstack", new Dictionary<string, object>
                    {
                        { "volumeID", volumeId },
                        { "disk", new Dictionary<string, object> { { "uniqueId", "disk-" + volumeId } } },
                        { "applicationBundles", new Dictionary<string, object> { { "applicationBundle0", bundle } } },
                    }
                },
            };
            // Both files share the base name, e.g. name "App" gives App.vhd and App.json in the
            // working folder.
            string vhd = Path.Combine(WorkDir, name + ".vhd");
            // The .vhd holds only the text "vhd"; the metadata goes to the .json beside it.
            File.WriteAllText(vhd, "vhd");
            File.WriteAllText(Path.ChangeExtension(vhd, ".json"), new JavaScriptSerializer().Serialize(metadata));
            return vhd;
        }

        public static Dictionary<string, object> Shortcut(string launchId, string path, string name = null, string icon = null)
        {
            var shortcut = new Dictionary<string, object> { { "launch_id", launchId }, { "path", path } };
            if (name != null) shortcut["name"] = name;
            if (icon != null) shortcut["icon"] = icon;
            return shortcut;
        }

        /// <summary>
        /// Runs AppVolumes.exe (or another program of the agent folder) under Mono in the working
        /// folder, with input on standard input, and returns standard output and error.
        /// </summary>
        public string Run(params string[] args) => RunProgram("AppVolumes.exe", "", args);

        public string RunProgram(string program, string input, params string[] args)
        {
            // Each argument is wrapped in double quotes so one with spaces stays one argument,
            // e.g. Run("add", "a b") passes "<Folder>/AppVolumes.exe" "add" "a b".
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Folder, program) }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = WorkDir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                // Closing standard input marks its end, so a program that reads input to the end
                // stops waiting.
                process.StandardInput.Close();
                // Standard error is drained in the background while standard output is read, so
                // neither pipe can fill and stall the child.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Output comes first, then all of standard error, not interleaved.
                return output + error.Result;
            }
        }

        public string Log(string name)
        {
            string path = Path.Combine(WorkDir, name);
            // Logs in the working folder are read as UTF-16; a missing log gives an empty string.
            return File.Exists(path) ? File.ReadAllText(path, Encoding.Unicode) : "";
        }

        public void Dispose()
        {
            File.Delete(RecordPath);
            // Recursive, so the package files made by Package are removed with the folder.
            Directory.Delete(WorkDir, true);
        }
    }
}
