/*
 * Implements the Run-AppVolumesApp PowerShell cmdlet, which delivers one or more App Volumes
 * packages and can then start a shortcut from one of them. ProcessRecord resolves the Path
 * argument through the PowerShell session and passes a small dictionary to Execute. For each path,
 * Execute validates the package and its metadata file, reads package details, and looks up the
 * shortcut for the LaunchId if one was given. It then serializes a mount request to JSON and sends
 * it to the service. After a delivery succeeds it starts the shortcut, unless the process is
 * running in Session 0.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using System.Collections.ObjectModel;
using AppVolumes.Common.Logging;
using System.Diagnostics.CodeAnalysis;
using System.Management.Automation.Runspaces;
using AppVolumes; 

namespace AppVolumes.Direct.PowerShell
{
    /// <summary>
    /// Registers the cmdlet under the verb-noun name Run-AppVolumesApp.
    /// </summary>
    [Cmdlet("Run", "AppVolumesApp", ConfirmImpact = ConfirmImpact.Low)]
    public class LaunchAvPackage : PSCmdlet
    {
        #region Mandatory Parameters

        /// <summary>
        /// May hold several package paths separated by ';' or ','. PowerShell wildcards and drives
        /// are resolved before use.
        /// </summary>
        [Parameter(Mandatory = true,
            Position = 0,
            HelpMessage = "Specify path to the disk to Launch.")]
        [ValidateNotNullOrEmpty]
        public string Path { get; set; }

        #endregion Mandatory Parameters

        #region Optional Parameters

        /// <summary>
        /// Optional shortcut identifier, with or without surrounding braces. It is matched against
        /// launch_id entries in the package metadata.
        /// </summary>
        [Parameter(Mandatory = false,
            Position = 1,
            HelpMessage = "Specify the Launch ID of the Shortcut.")]
        [ValidateNotNullOrEmpty]
        public string LaunchId { get; set; }
        
        #endregion Optional Parameters
        protected override void BeginProcessing()
        {
            // Creates the PowerShell logger once, before any records are processed.
            this.Initialize(new PowershellLogger());
        }

        public void Initialize(Logger oLogger)
        {
        }

        protected override void ProcessRecord()
        {
            Logger.Log("Inside Run-AppVolumesApp ProcessRecord()");
            
            string localPath = Path;
            string[] paths = null;
            try
            {
                string[] delimiters = { ";", "," };
                // RemoveEmptyEntries drops blank pieces, so "a;;b,c" yields three paths. Input
                // made only of delimiters, such as ";", yields none and falls through to the check
                // below.
                paths = localPath.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
                if (paths.Length == 0)
                {
                    if (localPath.Length > 0)
                    {
                        // Keeps the raw string as the single path when splitting left nothing but
                        // the input itself is not empty.
                        paths = new string[] { localPath };
                    }
                    else
                    {
                        Logger.LogConsole("Invalid Path : " + localPath, false);
                        Logger.Log("Invalid Path : " + localPath + ". Exiting Cmdlet processing.");
                        return;
                    }
                }
                List<string> resolvedPaths = new List<string>();
                foreach (var path in paths)
                {
                    // Resolves wildcards and PowerShell drive paths against the session. If any
                    // path resolves to nothing, the whole command stops before anything is
                    // delivered.
                    Collection<PathInfo> providerPaths = this.SessionState.Path.GetResolvedPSPathFromPSPath(path);
                    if (providerPaths.Count == 0)
                    {
                        Logger.LogConsole("Failed to resolve path : " + path, false);
                        Logger.Log("Failed to resolve path : " + new PathHashedSecureString(path) + ". Exiting Cmdlet processing.");
                        return;
                    }
                    // Only the first match of a wildcard is kept, as a file-system provider path.
                    resolvedPaths.Add(providerPaths[0].ProviderPath);
                }
                // The resolved paths are rejoined with ';' so that Execute can split them again in
                // the same way.
                localPath = string.Join(";", resolvedPaths);
            }
            catch (Exception ex)
            {
                // Builds a ';'-joined list of hashed path forms for the log. If the split itself
                // threw, paths is still null, and only the exception message is logged.
                string invalidPath = "";
                if (paths != null)
                {
                    for (int idx = 0; idx < paths.Length; idx++)
                    {
                        var path = paths[idx];
                        if (idx > 0)
                        {
                            invalidPath += ";";
                        }
                        invalidPath += new PathHashedSecureString(path);
                    }
                    Logger.LogConsole("Failed to resolve path : " + invalidPath, false);
                    Logger.Log("Failed to resolve path : " + invalidPath + ". Exiting Cmdlet processing.");
                }
                Logger.Log("Exception: " + new ExceptionHashedSecureString(ex.Message));
                return;
            }

            // The keys "Path" and "LaunchId" must match the names Execute looks up. A caller can
            // therefore invoke Execute directly with a dictionary built the same way.
            var argDict = new Dictionary<string, string>();
            argDict["Path"] = localPath;
            if (!string.IsNullOrEmpty(LaunchId))
            {
                argDict["LaunchId"] = LaunchId;
            }

            this.Execute(argDict);
        }
        
        /// <summary>
        /// Processes each path in turn: validate, read metadata, find the shortcut, send the mount
        /// payload, then launch. A validation or metadata failure on any path ends the method, so
        /// later paths are not processed.
        /// </summary>
        public void Execute(Dictionary<string, string> argDict)
        {
            Logger.Log("Inside Launch-AppVolumesPackage Execute()");

            string localPath;
            if (!argDict.TryGetValue(/*PARAM PATH*/"Path", out localPath))
            {
                Logger.LogConsole("Argument is missing - Path", false);
                Logger.Log("Argument is missing - Path");
                return;
            }
            // Expands variables such as %TEMP% here, since callers of Execute may pass paths that
            // were never resolved by PowerShell.
            localPath = System.Environment.ExpandEnvironmentVariables(localPath);
            string[] delimiters = { ";", "," };
            string[] paths = localPath.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
            if (paths.Length == 0)
            {
                if (localPath.Length > 0)
                {
                    paths = new string[] { localPath };
                }
                else
                {
                    Logger.LogConsole("Invalid Path : " + localPath, false);
                    Logger.Log("Invalid Path : " + localPath + ". Exiting Cmdlet processing.");
                    return;
                }
            }

            string launchId;
            // When the key is absent, launchId stays null and the shortcut lookup below is skipped
            // for every path.
            if (!argDict.TryGetValue(/*PARAM LaunchID */"LaunchId", out launchId))
            {
                Logger.Log("LaunchId is not provided.");
            }

            // Shared across all paths, so a launch id counts as valid if any package contains it.
            bool shortcutFound = false;
            foreach (var eachPath in paths)
            {
                // ValidatePackageAndJson takes both values by reference. It may rewrite
                // packagePath and fills jsonFilePath with the metadata file that later steps read.
                string packagePath = eachPath;
                string jsonFilePath = string.Empty;

                //Validate the package
                if (!Utils.ValidatePackageAndJson(ref packagePath, ref jsonFilePath))
                    return;

                // print arguments
                Logger.Log("Session ID : " + Process.GetCurrentProcess().SessionId.ToString());
                Logger.Log("Launch package : " + new PathHashedSecureString(packagePath));
                Logger.Log("Launch ID : " + launchId);
                Logger.Log("Use Metadata File : " + new PathHashedSecureString(jsonFilePath));
                var appstack = "";
                var appId = "";
                var appProductId = "";
                var appPublisher = "";
                var appType = "appvol";
                var msixFullName = "";
                // Fills the ref locals from the metadata file. appType keeps "appvol" unless the
                // metadata overrides it. A null result means the metadata could not be used.
                dynamic appPackageInfo = Utils.GetPackageDetails(jsonFilePath, ref appstack, ref appId, ref appProductId, ref appPublisher, ref appType, ref msixFullName);
                
                if (appPackageInfo == null)
                {
                    Logger.LogConsole("Invalid Json file at : " + jsonFilePath, false);
                    Logger.Log("Invalid Json file at : " + new PathHashedSecureString(jsonFilePath) + ". Exiting Cmdlet processing.");
                    return;
                }
                string shortcutPath = "";
                if (!string.IsNullOrEmpty(launchId))
                {
                    // Normalizes braces, so "abc" and "{abc}" both become "{abc}". Repeating this
                    // on later paths leaves the value unchanged.
                    launchId = "{" + launchId.TrimStart('{').TrimEnd('}') + "}";
                    Logger.Log("Launch ID : " + launchId);
                    // Walks appstack → applicationBundles → applicationBundle0 → on_demand_data in
                    // the parsed metadata before reading any shortcuts.
                    if (appPackageInfo?["appstack"]?["applicationBundles"]?["applicationBundle0"]?.ContainsKey("on_demand_data"))
                    {
                        dynamic onDemandData = appPackageInfo["appstack"]["applicationBundles"]["applicationBundle0"]["on_demand_data"];
                        if (onDemandData?.ContainsKey("shortcuts"))
                        {
                            IEnumerable shortcuts = onDemandData["shortcuts"];
                            foreach (dynamic item in shortcuts)
                            {
                                // Takes the first shortcut whose launch_id equals the normalized
                                // id, ignoring case.
                                if (item != null 
                                    && item.ContainsKey("launch_id") 
                                        && launchId.Equals(item["launch_id"], StringComparison.OrdinalIgnoreCase))
                                {
                                    // An MSIX entry is skipped unless the package type is msix and
                                    // a full package name is known. The loop then looks for a
                                    // later matching entry.
                                    if (item.ContainsKey("msixappid") == true)
                                    {
                                        if (!appType.Equals("msix", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(msixFullName))
                                        {
                                            continue;
                                        }
                                
                                        string msixPackagefamilyName = Utils.GetPackageFamilyName(msixFullName);
                                        Logger.Log("MSIX Package Family Name: [" + msixPackagefamilyName + "] from Full Name: [" + msixFullName + "]");
                                        if (!string.IsNullOrEmpty(msixPackagefamilyName))
                                        {
                                            // Builds a shell activation target, for example family
                                            // "Pkg_x" with app id "Main" gives
                                            // "shell:AppsFolder\Pkg_x!Main".
                                            shortcutPath = "shell:AppsFolder\\" + msixPackagefamilyName + "!" + item["msixappid"];
                                            shortcutFound = true;
                                            Logger.Log("Shortcut Path : " + shortcutPath);
                                            break;
                                        }
                                        else
                                        {
                                            Logger.LogConsole("Failed to get MSIX Package Family Name from Full Name: [" + msixFullName + "]", false);
                                            Logger.Log("Failed to get MSIX Package Family Name from Full Name: [" + msixFullName + "]");
                                            // Stops searching with shortcutFound still false.
                                            // Unless another path matches, the check after the
                                            // loop reports an invalid launch id.
                                            break;
                                        }

                                    }
                                    else if (item.ContainsKey("path") == true)
                                    {
                                        // A non-MSIX entry supplies a file path, which is later
                                        // started directly.
                                        shortcutPath = item["path"];
                                        shortcutFound = true;
                                        Logger.Log("Shortcut Path : " + shortcutPath);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    
                }

                if (String.IsNullOrEmpty(appProductId))
                {
                    // Derives the product id from appId when the metadata provides none.
                    appProductId = Utils.GenerateAppProductIdFromAppId(appId);
                    Logger.Log("AppProductID : " + appProductId);
                }
                // The anonymous type's property names become the JSON keys, and @params serializes
                // as "params". The action and type values are constant, so every request asks the
                // service to mount the package as a vhd.
                var package = new
                {
                    version = "1",
                    source = "agent",
                    @params = new
                    {
                        version = "1",
                        changedrives = true,
                        json_based = new
                        {
                            package_path = packagePath,
                            action = "mount",    //hardcoded
                            type = "vhd",        //Simply pass vhd
                            appstack = appstack,
                            publisher = appPublisher
                        },
                        args = new
                        {
                            msiexec_flags = "yes",
                            type = appType,
                            appstack = appstack,
                            app_id = appId,
                            appproductid = appProductId,
                            cleanupappid = "no",
                            config = new
                            {
                                datafilepath = jsonFilePath
                            }
                        }
                    }
                };
                //Serialize the above type
                var serializer = new JavaScriptSerializer();
                // JavaScriptSerializer writes the nested anonymous objects as nested JSON objects.
                string json = serializer.Serialize(package);
                Logger.Log("json : " + new AvSpecHashedSecureString(json));
                Logger.Log("Process AV Package : " + new PathHashedSecureString(packagePath));
                
                // Sends the payload with the "InstallPackageDirect" command. The shortcut is
                // launched only when this returns true, and a false result prints nothing here.
                if (Utils.SendPayloadToSvservice(json, "InstallPackageDirect", 1))
                {
                    Logger.LogConsole("Application [" + packagePath + "] is successfully delivered.", true);
                    Logger.Log("Application [" + packagePath + "] is successfully delivered.");
                    if (!string.IsNullOrEmpty(shortcutPath))
                    {
                        // Session 0 is the non-interactive services session, so no shortcut can be
                        // shown to a user from it.
                        if (Process.GetCurrentProcess().SessionId == 0)
                        {
                            Logger.Log("Shortcut : [" + new PathHashedSecureString(shortcutPath) + "] in AV Package : [" + new PathHashedSecureString(packagePath) + "] can not be launched in Session 0.");
                        }
                        else
                        {
                            Logger.Log("Launching Shortcut : [" + new PathHashedSecureString(shortcutPath) + "] in AV Package : [" + new PathHashedSecureString(packagePath) + "].");
                            // On .NET Framework, Process.Start(string) goes through the shell,
                            // which resolves both "shell:AppsFolder" targets and plain file paths.
                            Process.Start(shortcutPath);
                        }

                    }
                }
            }
            // Runs after every path is processed, so packages already delivered stay delivered
            // even when the launch id matched nothing.
            if (!string.IsNullOrEmpty(launchId) && !shortcutFound)
            {
                Logger.LogConsole("Invalid Launch ID : " + launchId, false);
                Logger.Log("Invalid Launch ID : " + launchId + ".");
                return;
            }
        }
    }
}
