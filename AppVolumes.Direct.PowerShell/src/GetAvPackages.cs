/*
 * Implements the Get-AppVolumesPackages cmdlet, which fetches an entitlement spec through
 * Utils.GetPayloadFromSvservice and turns it into one record per entitled app. Execute checks the
 * spec: the mode must be agent, and disk and app entries must both be present. It then pairs each
 * app with the disk that shares its volume_id and reads the app's metadata JSON file for the
 * package name and version. It returns the records as a JSON string, or null when the spec is
 * rejected or parsing fails. ProcessRecord passes the OutputFile parameter to Execute and rebuilds
 * the JSON as PSObjects for the pipeline, while Execute also writes the JSON to OutputFile when
 * one is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Web.Script.Serialization;
using AppVolumes.Common.Logging;

namespace AppVolumes.Direct.PowerShell
{
    [Cmdlet("Get", "AppVolumesPackages", ConfirmImpact = ConfirmImpact.Low)]
    public class GetAvPackages : PSCmdlet
    {
        /// <summary>
        /// Optional. ValidateNotNullOrEmpty rejects an empty string passed explicitly, while
        /// omitting the parameter leaves it null, which Execute treats as no output file.
        /// </summary>
        [Parameter(Mandatory = false, Position = 0, HelpMessage = "Specify path to output all packages.")]
        [ValidateNotNullOrEmpty]
        public String OutputFile { get; set; }

        protected override void BeginProcessing()
        {
            Initialize(new PowershellLogger());
        }

        public void Initialize(Logger oLogger)
        {
        }

        protected override void ProcessRecord()
        {
            Logger.Log("Inside Get-AppVolumesPackages ProcessRecord()");

            // Collect Named Parameters into Dictionary
            var argDict = new Dictionary<string, string>();

            argDict["OutputFile"] = OutputFile;

            string strOut = Execute(argDict);

            // Execute returns null for every rejected or failed spec, so all those cases end here
            // and nothing is written to the pipeline.
            if (String.IsNullOrEmpty(strOut))
            {
                Logger.Log("Get-AppVolumesPackages Execute() returned empty");
                return;
            }

            JavaScriptSerializer js = new JavaScriptSerializer();
            // Each element is one app record whose keys are the labels assigned in Execute, such
            // as Volume ID and Package File Path.
            List<Dictionary<string, object>> packages = js.Deserialize<List<Dictionary<string, object>>>(strOut);

            List<PSObject> psPackages = new List<PSObject>();
            foreach (Dictionary<string, object> package in packages)
            {
                PSObject pkg = new PSObject();

                foreach (KeyValuePair<string, Object> val in package)
                {
                    // Each key becomes a note property under its exact label, so property names
                    // keep their spaces, e.g. 'Package File Path'.
                    pkg.Properties.Add(new PSNoteProperty(val.Key, val.Value));
                }

                psPackages.Add(pkg);
            }

            // WriteObject without enumeration sends the whole list as a single pipeline object
            // rather than one object per package.
            WriteObject(psPackages);
        }

        public string Execute(Dictionary<string, string> argDict)
        {
            Logger.Log("Inside Get-AppVolumesPackages Execute()");
            Logger.Log("Session ID : " + System.Diagnostics.Process.GetCurrentProcess().SessionId.ToString());


            // Get PowerShell arguments from Dictionary    
            string varOutputFile;
            argDict.TryGetValue("OutputFile", out varOutputFile);

            string strEntitlementsAvSpec;

            // A failed fetch is reported here, while a successful but empty payload is handled
            // next as having no entitlements.
            if (Utils.GetPayloadFromSvservice("GetEntitlementsAvSpecDirect", out strEntitlementsAvSpec))
            {
                // Passwords are masked before the spec reaches the log.
                Logger.Log("Entitlements AV Spec: " + Utils.MaskPasswords(strEntitlementsAvSpec));                
            }
            else
            {
                Logger.LogConsole("Failed to get AV Packages.");
                Logger.Log("Failed to get Entitlements AV Spec.");
                return null;
            }

            if (String.IsNullOrEmpty(strEntitlementsAvSpec))
            {
                Logger.LogConsole("No AV Packages are entitled.", true);
                Logger.Log("No Entitlements.");
                return null;
            }

            // Create list for formatted output
            List<Dictionary<string, string>> varFormattedOutput = new List<Dictionary<string, string>>();

            // Deserialize json and assemble list for formatted output
            var serializer = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
            // MaxJsonLength is raised so large specs can deserialize; JSON objects come back as
            // Dictionary<string, object> and arrays as object[], which the IsArray checks below
            // rely on.
            dynamic dataObject = serializer.DeserializeObject(strEntitlementsAvSpec);

            dynamic varMode = dataObject["mode"];
            // Only a mode equal to agent, ignoring case, continues; any other value rejects the
            // whole spec.
            if (false == String.Equals(varMode, "agent", StringComparison.OrdinalIgnoreCase))
            {
                Logger.LogConsole("Failed to get AV Packages.");
                Logger.Log("Failed to get valid Entitlements AV Spec: " + new AvSpecHashedSecureString(strEntitlementsAvSpec));
                return null;
            }

            // Missing keys or unexpected shapes throw inside the dynamic lookups below; the catch
            // at the end logs the message and returns null for the whole call.
            try
            {
                // Get Entitlements Mode Data
                dynamic varModeData = dataObject["mode_data"];
                // When mode_data is an array, e.g. [{...}, {...}], only its first element is used.
                if (varModeData.GetType().IsArray == true)
                {
                    varModeData = varModeData[0];
                }

                // Get Entitlements Disk(s)
                bool varHasDisks = (varModeData.ContainsKey("disks") == true && varModeData["disks"].Length > 0)
                                       || varModeData.ContainsKey("disk") == true;

                // Get Entitlements App(s)
                bool varHasApps = (varModeData.ContainsKey("apps") == true && varModeData["apps"].Length > 0)
                                      || varModeData.ContainsKey("app") == true;

                // Disks and apps must appear together: neither means nothing is entitled, and
                // exactly one means the spec is incomplete. A plural key counts only if its array
                // is non-empty, while a singular key counts just by being present.
                if ((!varHasDisks && !varHasApps))
                {
                    Logger.LogConsole("No AV Packages are entitled.", true);
                    Logger.Log("No Entitlements.");
                    return null;
                }
                else if (varHasDisks != varHasApps)
                {
                    Logger.LogConsole("Failed to get AV Packages.");
                    Logger.Log("Entitlements AV Spec is incomplete: " + new AvSpecHashedSecureString(strEntitlementsAvSpec));
                    return null;
                }

                if (varModeData.ContainsKey("disks") == false && varModeData.ContainsKey("disk") == false)
                {
                    Logger.LogConsole("Failed to get AV Packages.");
                    Logger.Log("Failed to get valid Disk(s) Entitlements AV Spec: " + new AvSpecHashedSecureString(strEntitlementsAvSpec));
                    return null;
                }

                if (varModeData.ContainsKey("apps") == false && varModeData.ContainsKey("app") == false)
                {
                    Logger.LogConsole("Failed to get AV Packages.");
                    Logger.Log("Failed to get valid App(s) Entitlements AV Spec: " + new AvSpecHashedSecureString(strEntitlementsAvSpec));
                    return null;
                }

                // The plural key wins whenever it exists, even when its array is empty and a
                // singular key is also present; in that case no app finds a disk and each package
                // path stays empty.
                dynamic varDisks = varModeData.ContainsKey("disks")
                                    ? varModeData["disks"]
                                    : varModeData["disk"];

                dynamic varApps = varModeData.ContainsKey("apps")
                                    ? varModeData["apps"]
                                    : varModeData["app"];

                // Builds one output record per app and appends it to varFormattedOutput. It runs
                // once per element of an apps array, or once for a single app object.
                Action<dynamic> processApp = varAppItem =>
                {
                    Dictionary<string, string> varFormattedOutputDictionary = new Dictionary<string, string>();

                    // Get Metadata File path
                    string strVolumeMetadataFile = varAppItem["app_metadata"]["path"];
                    string strPackageFilePath = "";
                    string strVolumeId = varAppItem["volume_id"];

                    // Scans every disk. When several disks share the app's volume_id, the last
                    // match wins; when none match, the package path stays empty.
                    Action<dynamic> processDisk = varDiskItem =>
                    {
                        if (true == String.Equals(varDiskItem["volume_id"], strVolumeId, StringComparison.OrdinalIgnoreCase))
                        {
                            strPackageFilePath = varDiskItem["path"];
                        }
                    };

                    // A disks entry may hold an array or a single object, so both shapes are
                    // handled.
                    if (varDisks.GetType().IsArray == true)
                    {
                        foreach (var varDisk in varDisks)
                        {
                            processDisk(varDisk);
                        }
                    }
                    else
                    {
                        processDisk(varDisks);
                    }

                    // Name and version start empty so the record stays complete even if reading
                    // the metadata fails.
                    varFormattedOutputDictionary["Package Name"] = "";
                    varFormattedOutputDictionary["Package Version"] = "";
                    varFormattedOutputDictionary["Volume ID"] = strVolumeId;
                    varFormattedOutputDictionary["App ID"] = (string)varAppItem["app_id"];
                    varFormattedOutputDictionary["App Product ID"] = (string)varAppItem["app_prod_id"];
                    varFormattedOutputDictionary["Package File Path"] = strPackageFilePath;
                    varFormattedOutputDictionary["Metadata File Path"] = strVolumeMetadataFile;

                    try
                    {
                        // A failure to read or parse the metadata file, or a missing key in it, is
                        // only logged, and the record is still added with empty name and version.
                        String strMetadata = File.ReadAllText(strVolumeMetadataFile);

                        dynamic varMetadata = serializer.DeserializeObject(strMetadata);
                        // Only applicationBundle0 is read, so a metadata file listing more bundles
                        // reports just the first.
                        varFormattedOutputDictionary["Package Name"] = (string)varMetadata["appstack"]["applicationBundles"]["applicationBundle0"]["name"];
                        varFormattedOutputDictionary["Package Version"] = (string)varMetadata["appstack"]["applicationBundles"]["applicationBundle0"]["version"];
                    }
                    catch (Exception ex)
                    {
                        Logger.LogConsole(ex.Message);
                        Logger.Log("Exception: " + new ExceptionHashedSecureString(ex.Message));
                    }
                    varFormattedOutput.Add(varFormattedOutputDictionary);
                };

                // This handles single and multi apps
                if (varApps.GetType().IsArray == true)
                {
                    // An exception thrown outside the inner try, such as a missing app_metadata
                    // key, stops the loop and discards records already built.
                    foreach (var varApp in varApps)
                    {
                        processApp(varApp);
                    }
                }
                else
                {
                    processApp(varApps);
                }
            }
            catch (Exception ex)
            {
                Logger.LogConsole(ex.Message);
                Logger.Log("Exception: " + new ExceptionHashedSecureString(ex.Message));
                return null;
            }



            // Convert the output to JSON
            JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
            // This is the same list ProcessRecord deserializes, so its keys become the PSObject
            // property names.
            string varOutput = javaScriptSerializer.Serialize(varFormattedOutput);

            // Write output to file if specified.
            if (!String.IsNullOrEmpty(varOutputFile))
            {
                try
                {
                    // Environment variables are expanded first, e.g. %TEMP%\packages.json becomes
                    // a path in the user's temp folder. A write failure is only logged, and the
                    // JSON is still returned.
                    varOutputFile = System.Environment.ExpandEnvironmentVariables(varOutputFile);
                    File.WriteAllText(varOutputFile, varOutput);
                }
                catch (Exception ex)
                {
                    Logger.LogConsole(ex.Message);
                    Logger.Log("Exception: " + new ExceptionHashedSecureString(ex.Message));
                }
            }

            return varOutput;
        }
    }
}
