/*
 * Runs each AppVolumes cmdlet through pshost.exe and checks what it prints, what reaches
 * agent.Record and what the module log holds. Each test builds its packages with agent.Package.
 * Where a cmdlet needs an installed package, the test first installs it with
 * Install-AppVolumesPackage. Answers to confirmation prompts go in through the input string, so
 * "n\n" answers no.
 */
using System.IO;
using Xunit;

namespace AppVolumes.Tests
{
    /// <summary>
    /// The cmdlets' own ProcessRecord paths, run by the PowerShell host example (stubs/pshost) in
    /// the agent folder against the svservice stand-in.
    /// </summary>
    public class PowerShellHostTests
    {
        /// <summary>
        /// Passes the input string, followed by the cmdlet name and its arguments.
        /// </summary>
        static string Cmdlet(Agent agent, string input, params string[] args) => agent.RunProgram("pshost.exe", input, args);

        /// <summary>
        /// A bare Editor.vhd must be resolved to the full package path, which is what agent.Record
        /// is expected to hold afterwards.
        /// </summary>
        [Fact]
        public void InstallResolvesARelativePathAndLogsToTheModuleLog()
        {
            using (var agent = new Agent())
            {
                string editor = agent.Package("Editor", "vol-1", "app-1");
                Assert.Contains("Application is successfully installed.", Cmdlet(agent, "", "Install-AppVolumesPackage", "Editor.vhd"));
                Assert.Contains(editor, agent.Record);
                Assert.Contains("Inside Install-AppVolumesPackage Execute()", agent.Log(Agent.ModuleLog));
            }
        }

        [Fact]
        public void GetPackagesWritesEachPackageAsAnObject()
        {
            using (var agent = new Agent())
            {
                string editor = agent.Package("Editor", "vol-1", "app-1");
                Cmdlet(agent, "", "Install-AppVolumesPackage", "-Path", editor);
                string output = Cmdlet(agent, "", "get-appvolumespackages");
                // The package arrives as an object listed one property per line, with its version
                // expected as 2.0.
                Assert.Matches(@"Package Name +: Editor\s+Package Version +: 2\.0\s+Volume ID +: vol-1", output);
            }
        }

        [Fact]
        public void SwapAsksFirstAndCancelsOnNoUnlessForced()
        {
            using (var agent = new Agent())
            {
                string editor = agent.Package("Editor", "vol-1", "app-1");
                agent.Package("Viewer", "vol-2", "app-2");
                Cmdlet(agent, "", "Install-AppVolumesPackage", editor);

                // Answering n cancels the swap: the prompt and the cancel message are printed, and
                // vol-1 is still recorded.
                string output = Cmdlet(agent, "n\n", "Swap-AppVolumesPackage", "-OldPath", "Editor.vhd", "-NewPath", "Viewer.vhd");
                Assert.Contains("Are you sure you want to swap applications?", output);
                Assert.Contains("User cancelled swap!", output);
                Assert.Contains("vol-1", agent.Record);

                // Positional old and new paths with -Force skip the prompt, and the record then
                // holds vol-2 in place of vol-1.
                output = Cmdlet(agent, "", "Swap-AppVolumesPackage", "Editor.vhd", "Viewer.vhd", "-Force");
                Assert.DoesNotContain("Are you sure", output);
                Assert.Contains("Successfully updated applications.", output);
                Assert.DoesNotContain("vol-1", agent.Record);
                Assert.Contains("vol-2", agent.Record);
            }
        }

        [Fact]
        public void UninstallAsksFirstAndCancelsOnNoUnlessForced()
        {
            using (var agent = new Agent())
            {
                agent.Package("Editor", "vol-1", "app-1");
                Cmdlet(agent, "", "Install-AppVolumesPackage", "Editor.vhd");
                // -ForceNow alone still asks; only -Force skips the question.
                string output = Cmdlet(agent, "n\n", "Uninstall-AppVolumesPackage", "Editor.vhd", "-ForceNow");
                Assert.Contains("Are you sure you want to uninstall application?", output);
                Assert.Contains("User cancelled uninstallation!", output);
                Assert.Contains("vol-1", agent.Record);

                Assert.Contains("Successfully uninstalled application.", Cmdlet(agent, "", "Uninstall-AppVolumesPackage", "Editor.vhd", "-ForceNow", "-Force"));
                Assert.DoesNotContain("vol-1", agent.Record);
            }
        }

        [Fact]
        public void RunAppDeliversEachPackageOfACommaSeparatedPath()
        {
            using (var agent = new Agent())
            {
                string editor = agent.Package("Editor", "vol-1", "app-1", null, Agent.Shortcut("{L1}", "/opt/editor/run"));
                string viewer = agent.Package("Viewer", "vol-2", "app-2");
                // Both packages of the comma-separated list are delivered. L1 given without braces
                // matches the {L1} launch id of the shortcut.
                string output = Cmdlet(agent, "", "Run-AppVolumesApp", "Editor.vhd,Viewer.vhd", "-LaunchId", "L1");
                Assert.Contains("Application [" + editor + "] is successfully delivered.", output);
                Assert.Contains("Application [" + viewer + "] is successfully delivered.", output);
                Assert.DoesNotContain("Invalid Launch ID", output);
            }
        }

        [Fact]
        public void ExtractShortcutsWritesEachShortcutAsAnObject()
        {
            using (var agent = new Agent())
            {
                agent.Package("Editor", "vol-1", "app-1", null, Agent.Shortcut("{L1}", "/opt/editor/run", "Editor", IconTests.PngIco));
                // With -IconFormat ico, the icon file keeps the launch id name with an .ico
                // extension in the work folder.
                string output = Cmdlet(agent, "", "Extract-AppVolumesPackageShortcuts", "Editor.vhd", "-IconFormat", "ico");
                string ico = Path.Combine(agent.WorkDir, "L1.ico");
                Assert.Matches(@"Shortcut Name +: Editor\s+Launch ID +: \{L1\}\s+Shortcut Path +: /opt/editor/run\s+Icon File +: " + ico.Replace(".", @"\."), output);
                Assert.True(File.Exists(ico));
            }
        }

        /// <summary>
        /// A path that does not resolve ends each cmdlet with the resolve message, and nothing is
        /// recorded, even for the swap and run calls that also name Editor.vhd. For
        /// Run-AppVolumesApp only the message prefix is checked, so which name it reports is left
        /// open.
        /// </summary>
        [Fact]
        public void APathThatDoesNotResolveStopsEachCmdlet()
        {
            using (var agent = new Agent())
            {
                agent.Package("Editor", "vol-1", "app-1");
                Assert.Contains("Failed to resolve path : Missing.vhd", Cmdlet(agent, "", "Install-AppVolumesPackage", "Missing.vhd"));
                Assert.Contains("Failed to resolve path : Missing.vhd", Cmdlet(agent, "", "Uninstall-AppVolumesPackage", "Missing.vhd"));
                Assert.Contains("Failed to resolve path : Missing.vhd", Cmdlet(agent, "", "Swap-AppVolumesPackage", "Editor.vhd", "Missing.vhd", "-Force"));
                Assert.Contains("Failed to resolve path : Missing.vhd", Cmdlet(agent, "", "Extract-AppVolumesPackageShortcuts", "Missing.vhd"));
                Assert.Contains("Failed to resolve path : ", Cmdlet(agent, "", "Run-AppVolumesApp", "Editor.vhd;Missing.vhd"));
                Assert.Equal("", agent.Record);
            }
        }
    }
}
