using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace AppVolumes.Tests
{
    /// <summary>
    /// The jobs of AppVolumes.exe, started as a user starts it, against the svservice stand-in.
    /// </summary>
    public class ExeJobTests
    {
        /// <summary>
        /// Computes the product id the listing should show when a package is built without one. It
        /// hashes the uppercased app id, so ids that differ only in case give the same result.
        /// </summary>
        static string ExpectedProductId(string appId)
        {
            uint hash = 0;
            foreach (char c in appId.ToUpperInvariant())
            {
                // uint arithmetic wraps modulo 2^32. For "A", hash = 0 * 65599 + 65 = 0x41, and
                // for "AB", 65 * 65599 + 66 = 0x411041.
                hash = hash * 65599 + c;
            }
            // X12 pads to twelve hex digits, so "A" ends in 000000000041. The top four digits are
            // always 0, because a uint fits in eight.
            return "{000A9960-1C3E-5000-0000-" + hash.ToString("X12") + "}";
        }

        [Fact]
        public void StartWithoutArgumentsOrWithAnInvalidActionPrintsItsMessageAndLogs()
        {
            using (var agent = new Agent())
            {
                Assert.Contains("No command line arguments given.", agent.Run());
                Assert.Contains("Invalid action: frobnicate", agent.Run("frobnicate"));
                // The log line must start with a UTC timestamp with milliseconds, then the process
                // and thread ids. The thread id must start with 1-9, so T0 or a leading zero
                // fails.
                Assert.Matches(@"\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} UTC\] \[P\d+:T[1-9]\d*\] Invalid action: frobnicate", agent.Log(Agent.ExeLog));
            }
        }

        [Fact]
        public void InstallPackageDeliversNowOrSchedules()
        {
            using (var agent = new Agent())
            {
                string editor = agent.Package("Editor", "vol-1", "app-1");
                Assert.Contains("Application is successfully installed.", agent.Run("installpackage", "-path", editor));
                Assert.Contains(editor, agent.Record);

                string viewer = agent.Package("Viewer", "vol-2", "app-2");
                Assert.Contains("Application is scheduled for installation.", agent.Run("installpackage", "-path", viewer, "-deliverlater"));
                // A scheduled install is still expected to reach the record, under its volume id.
                Assert.Contains("vol-2", agent.Record);
            }
        }

        [Fact]
        public void ListPackagesShowsDeliveredPackagesAndWritesThemToAFile()
        {
            using (var agent = new Agent())
            {
                Assert.Contains("No AV Packages are entitled.", agent.Run("listpackages"));

                string editor = agent.Package("Editor", "vol-1", "app-1");
                agent.Run("installpackage", "-path", editor);
                string outputFile = Path.Combine(agent.WorkDir, "packages.json");
                string output = agent.Run("listpackages", "-outputfile", outputFile);

                // Both the console listing and the output file must carry exactly these columns.
                // The metadata path is the package path with a .json extension, and the product id
                // is the one derived from app-1.
                var expected = new Dictionary<string, object>
                {
                    { "Package Name", "Editor" }, { "Package Version", "2.0" }, { "Volume ID", "vol-1" }, { "App ID", "app-1" },
                    { "App Product ID", ExpectedProductId("app-1") },
                    { "Package File Path", editor }, { "Metadata File Path", Path.ChangeExtension(editor, ".json") },
                };
                foreach (var row in expected)
                {
                    // Escaped because the values hold backslashes and braces. The " *: " allows
                    // for the padding that lines up the names.
                    Assert.Matches(row.Key + @" *: " + System.Text.RegularExpressions.Regex.Escape((string)row.Value), output);
                }
                var written = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(outputFile));
                // The file must hold exactly one row, and that row must equal the expected
                // dictionary key for key.
                Assert.Equal(expected, Assert.Single(written));
            }
        }

        [Fact]
        public void UninstallPackageRemovesOnlyWhatIsDelivered()
        {
            using (var agent = new Agent())
            {
                string editor = agent.Package("Editor", "vol-1", "app-1");
                agent.Run("installpackage", "-path", editor);
                Assert.Contains("Successfully uninstalled application.", agent.Run("uninstallpackage", "-path", editor, "-forcenow"));
                Assert.Contains("No AV Packages are entitled.", agent.Run("listpackages"));

                // A second uninstall finds no delivered volume, so svservice answers with a
                // failure and no success text may appear.
                string output = agent.Run("uninstallpackage", "-path", editor);
                Assert.DoesNotContain("uninstalled", output);
                Assert.Contains("Failure Response from svservice", output);
            }
        }

        [Fact]
        public void SwapPackageReplacesTheOldPackageWithTheNew()
        {
            using (var agent = new Agent())
            {
                string editor = agent.Package("Editor", "vol-1", "app-1");
                // The explicit product id replaces the derived one, and the listing after the swap
                // must show it.
                string viewer = agent.Package("Viewer", "vol-2", "app-2", "{11111111-2222-3333-4444-555555555555}");
                agent.Run("installpackage", "-path", editor);
                Assert.Contains("Successfully updated applications.", agent.Run("swappackage", "-oldpath", editor, "-newpath", viewer, "-forcenow"));

                string list = agent.Run("listpackages");
                Assert.Contains(viewer, list);
                Assert.Contains("{11111111-2222-3333-4444-555555555555}", list);
                Assert.DoesNotContain(editor, list);
            }
        }

        [Fact]
        public void RunAppDeliversAndPicksTheShortcutByLaunchId()
        {
            using (var agent = new Agent())
            {
                string editor = agent.Package("Editor", "vol-1", "app-1", null,
                    Agent.Shortcut("{L0}", "/opt/editor/other"), Agent.Shortcut("{L1}", "/opt/editor/run"));
                // "l1" selects the shortcut {L1}, so the launch id matches without braces and
                // regardless of case. The log shows which shortcut path was picked.
                Assert.Contains("Application [" + editor + "] is successfully delivered.", agent.Run("runapp", "-path", editor, "-launchid", "l1"));
                Assert.Contains("Shortcut Path : /opt/editor/run", agent.Log(Agent.ExeLog));
                Assert.Contains("vol-1", agent.Record);

                // An unknown id is rejected, and the message shows the id as it was given.
                Assert.Contains("Invalid Launch ID : {LX}", agent.Run("runapp", "-path", editor, "-launchid", "{LX}"));

                // An MSIX shortcut runs through the package family name of the full name.
                string msix = agent.Package("Contoso.App_1.0.0.0_x64__8wekyb3d8bbwe", "vol-3", "app-3", null,
                    new Dictionary<string, object> { { "launch_id", "{M1}" }, { "msixappid", "App" } });
                // Rewrites every "appvol" in the metadata to "msix" so the package is handled as
                // MSIX.
                File.WriteAllText(Path.ChangeExtension(msix, ".json"), File.ReadAllText(Path.ChangeExtension(msix, ".json")).Replace("appvol", "msix"));
                agent.Run("runapp", "-path", msix, "-launchid", "M1");
                // The family name keeps the first and last underscore-separated fields of the full
                // name, dropping the version and architecture, and "!" plus the msixappid follows
                // it.
                Assert.Contains(@"Shortcut Path : shell:AppsFolder\Contoso.App_8wekyb3d8bbwe!App", agent.Log(Agent.ExeLog));
            }
        }

        [Fact]
        public void AMissingPackageOrMetadataFileStopsBeforeAnythingIsSent()
        {
            using (var agent = new Agent())
            {
                string missing = Path.Combine(agent.WorkDir, "Missing.vhd");
                Assert.Contains("Vhd file does not exist at : " + missing, agent.Run("installpackage", "-path", missing));

                string editor = agent.Package("Editor", "vol-1", "app-1");
                File.Delete(Path.ChangeExtension(editor, ".json"));
                Assert.Contains("Json file does not exist at : " + Path.ChangeExtension(editor, ".json"), agent.Run("runapp", "-path", editor));

                string notVhd = Path.ChangeExtension(editor, ".txt");
                File.WriteAllText(notVhd, "");
                Assert.Contains("Package is not a vhd file : " + notVhd, agent.Run("uninstallpackage", "-path", notVhd));

                // An empty record and no "Send payload" log line show that none of the three runs
                // reached svservice.
                Assert.Equal("", agent.Record);
                Assert.DoesNotContain("Send payload", agent.Log(Agent.ExeLog));
            }
        }
    }
}
