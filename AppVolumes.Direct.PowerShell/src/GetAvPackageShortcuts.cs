/*
 * Lists the shortcuts stored in a package's metadata and extracts each shortcut's icon to an image
 * file. ProcessRecord resolves the Path parameter through the session, gathers the four parameters
 * into a dictionary and calls Execute, which can also be called directly with such a dictionary.
 * Execute checks the package and its metadata file, walks the shortcuts under appstack,
 * applicationBundles, applicationBundle0 and on_demand_data, writes icons through IconHandler, and
 * returns the rows as a JSON string or null. ProcessRecord turns that JSON back into PSObjects and
 * writes them as one list. Console messages show paths as given, while log-file entries wrap paths
 * and exception text in the hashed string types.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using System.Web.Script.Serialization;
using AppVolumes.Common.Logging;

namespace AppVolumes.Direct.PowerShell
{
    /// <summary>
    /// Extract-AppVolumesPackageShortcuts lists the shortcuts in a package's metadata and writes
    /// each shortcut's icon to a file named after its launch id.
    /// </summary>
    [Cmdlet("Extract", "AppVolumesPackageShortcuts", ConfirmImpact = ConfirmImpact.Low)]
    public class GetAvPackageShortcuts : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0, HelpMessage = "Specify path to the disk to extract shortcuts from.")]
        [ValidateNotNullOrEmpty]
        public string Path { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Specify folder to write the icon files to.")]
        [ValidateNotNullOrEmpty]
        public string OutputFolder { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Specify size of the icon images (default 32x32).")]
        [ValidateNotNullOrEmpty]
        public string IconSize { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Specify format of the icon files, png (default) or ico.")]
        [ValidateNotNullOrEmpty]
        public string IconFormat { get; set; }

        protected override void BeginProcessing()
        {
            Initialize(new PowershellLogger());
        }

        public void Initialize(Logger oLogger)
        {
        }

        protected override void ProcessRecord()
        {
            Logger.Log("Inside Extract-AppVolumesPackageShortcuts ProcessRecord()");
            string inPath = Path;
            try
            {
                // Resolves a relative path against the session's current location. If this throws
                // or finds nothing, the console gets the raw path and the log file gets it through
                // PathHashedSecureString, and the cmdlet writes no output.
                Collection<PathInfo> actPath = SessionState.Path.GetResolvedPSPathFromPSPath(inPath);
                if (actPath.Count == 0)
                {
                    Logger.LogConsole("Failed to resolve path : " + inPath, false);
                    Logger.Log("Failed to resolve path : " + new PathHashedSecureString(inPath).ToString() + ". Exiting Cmdlet processing.");
                    return;
                }

                // ProviderPath is the plain file-system form without the provider prefix, so
                // Execute's file calls can use it. Overwriting Path means the property holds the
                // resolved path from here on.
                Path = actPath[0].ProviderPath;
            }
            catch (Exception e)
            {
                Logger.LogConsole("Failed to resolve path : " + inPath, false);
                Logger.Log("Exception: " + new ExceptionHashedSecureString(e.Message));
                Logger.Log("Failed to resolve path : " + new PathHashedSecureString(inPath).ToString() + ". Exiting Cmdlet processing.");
                return;
            }

            // Collect Named Parameters into Dictionary
            var argDict = new Dictionary<string, string>();
            // Optional parameters that were not given go in as null. Execute treats null or empty
            // the same as a missing key and applies its defaults.
            argDict["Path"] = Path;
            argDict["OutputFolder"] = OutputFolder;
            argDict["IconSize"] = IconSize;
            argDict["IconFormat"] = IconFormat;

            // Execute returns null both on failure and when there are no shortcuts, and it has
            // already printed the reason, so this only logs and writes nothing.
            string strOut = Execute(argDict);
            if (String.IsNullOrEmpty(strOut))
            {
                Logger.Log("Extract-AppVolumesPackageShortcuts Execute() returned empty");
                return;
            }

            JavaScriptSerializer js = new JavaScriptSerializer();
            // Round-trips through JSON: Execute builds string-valued rows, and this turns each one
            // back into a dictionary keyed by the column names Shortcut Name, Launch ID, Shortcut
            // Path and Icon File.
            List<Dictionary<string, object>> shortcuts = js.Deserialize<List<Dictionary<string, object>>>(strOut);

            List<PSObject> psShortcuts = new List<PSObject>();
            foreach (Dictionary<string, object> shortcut in shortcuts)
            {
                PSObject obj = new PSObject();
                foreach (KeyValuePair<string, Object> val in shortcut)
                {
                    // Each key becomes a note property, so one row shows as four name and value
                    // pairs.
                    obj.Properties.Add(new PSNoteProperty(val.Key, val.Value));
                }
                psShortcuts.Add(obj);
            }

            // The whole list goes out as a single pipeline object, not one object per shortcut.
            WriteObject(psShortcuts);
        }

        /// <summary>
        /// "Path" is required; OutputFolder defaults to the package's folder, IconSize to 32x32 and
        /// IconFormat to png. Returns the rows as a JSON array, or null after a console message.
        /// </summary>
        public string Execute(Dictionary<string, string> argDict)
        {
            Logger.Log("Inside Extract-AppVolumesPackageShortcuts Execute()");
            string argPath;
            if (!argDict.TryGetValue("Path", out argPath))
            {
                Logger.LogConsole("Argument is missing - Path", false);
                Logger.Log("Argument is missing - Path");
                return null;
            }

            // Expands %NAME% references before validation, so %USERPROFILE%\app.vhd resolves to
            // that user's folder.
            argPath = Environment.ExpandEnvironmentVariables(argPath);

            string metadataPath = string.Empty;
            // metadataPath is only filled through this call, which takes both paths by ref. On
            // false, this returns null without writing its own message.
            if (!Utils.ValidatePackageAndJson(ref argPath, ref metadataPath))
            {
                return null;
            }

            string outputFolder;
            if (argDict.TryGetValue("OutputFolder", out outputFolder) && !String.IsNullOrEmpty(outputFolder))
            {
                outputFolder = Environment.ExpandEnvironmentVariables(outputFolder);
            }
            else
            {
                // Without an OutputFolder, icons go beside the package: C:\pk\app.vhd gives C:\pk.
                outputFolder = System.IO.Path.GetDirectoryName(argPath);
            }

            string iconSize;
            if (!argDict.TryGetValue("IconSize", out iconSize) || String.IsNullOrEmpty(iconSize))
            {
                iconSize = "32x32";
            }

            string iconFormat;
            if (!argDict.TryGetValue("IconFormat", out iconFormat) || String.IsNullOrEmpty(iconFormat))
            {
                iconFormat = "png";
            }

            Logger.Log("Extract shortcuts of package : " + new PathHashedSecureString(argPath));
            Logger.Log("Use Metadata File : " + new PathHashedSecureString(metadataPath));
            Logger.Log("Icon Folder : " + new PathHashedSecureString(outputFolder));
            Logger.Log("Icon Size : " + iconSize + ", Icon Format : " + iconFormat);

            List<Dictionary<string, string>> varFormattedOutput = new List<Dictionary<string, string>>();
            try
            {
                // MaxJsonLength is raised to Int32.MaxValue so that a large metadata file does not
                // exceed the serializer's default length limit.
                var serializer = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
                dynamic varMetadata = serializer.DeserializeObject(File.ReadAllText(metadataPath));
                // These dynamic lookups throw if appstack, applicationBundles or
                // applicationBundle0 is missing. The catch below turns that into a console message
                // and a null result.
                dynamic varBundle = varMetadata["appstack"]["applicationBundles"]["applicationBundle0"];
                // A bundle without on_demand_data or shortcuts leaves the list empty, which ends
                // in the "No shortcuts found" branch.
                if (varBundle.ContainsKey("on_demand_data") && varBundle["on_demand_data"].ContainsKey("shortcuts"))
                {
                    foreach (dynamic item in varBundle["on_demand_data"]["shortcuts"])
                    {
                        // A shortcut without launch_id gets an empty id, so its icon file would be
                        // named by the extension alone, such as ".png".
                        string strLaunchId = item.ContainsKey("launch_id") ? (string)item["launch_id"] : "";
                        string strIconFile = "";
                        if (item.ContainsKey("icon") && !String.IsNullOrEmpty(item["icon"]))
                        {
                            // Braces are trimmed from both ends of the launch id and the extension
                            // is lowercased: {AB12} with format PNG gives <outputFolder>\AB12.png.
                            string strIconPath = System.IO.Path.Combine(outputFolder, strLaunchId.Trim('{', '}') + "." + iconFormat.ToLowerInvariant());
                            // Icon File stays empty when extraction reports failure, so the row is
                            // still listed without an icon.
                            if (IconHandler.ExtractIconImage(item["icon"], strIconPath, iconSize, iconFormat))
                            {
                                strIconFile = strIconPath;
                            }
                        }

                        Dictionary<string, string> varShortcut = new Dictionary<string, string>();
                        varShortcut["Shortcut Name"] = item.ContainsKey("name") ? (string)item["name"] : "";
                        varShortcut["Launch ID"] = strLaunchId;
                        varShortcut["Shortcut Path"] = item.ContainsKey("path") ? (string)item["path"] : "";
                        varShortcut["Icon File"] = strIconFile;
                        varFormattedOutput.Add(varShortcut);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogConsole(ex.Message);
                Logger.Log("Exception: " + new ExceptionHashedSecureString(ex.Message));
                return null;
            }

            // Reaching here with no rows means the metadata parsed but held no shortcuts; a read
            // failure has already returned null in the catch above.
            if (varFormattedOutput.Count == 0)
            {
                Logger.LogConsole("No shortcuts found in the package.");
                Logger.Log("No shortcuts found in package : " + new PathHashedSecureString(argPath));
                return null;
            }

            JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
            return javaScriptSerializer.Serialize(varFormattedOutput);
        }
    }
}
