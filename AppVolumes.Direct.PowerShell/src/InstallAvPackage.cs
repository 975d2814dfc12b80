/*
 * Runs the Install-AppVolumesPackage cmdlet: a disk path becomes a JSON install request handed to
 * Utils.SendPayloadToSvservice. ProcessRecord resolves the PowerShell path to a file-system path
 * and packs the switches into a string dictionary. Execute reads only that dictionary, so it can
 * be driven directly with the same keys. Execute validates the package, reads its metadata, maps
 * the switches to payload strings, serializes a Vht_Payload tree and reports the outcome.
 */
using System;
using System.Management.Automation;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AppVolumes.Common.Logging;

namespace AppVolumes.Direct.PowerShell
{
    [Cmdlet(VerbsLifecycle.Install, "AppVolumesPackage", ConfirmImpact = ConfirmImpact.Medium)]
    public class InstallAvPackage : PSCmdlet
    {
        [Parameter(Mandatory=true, Position=0, HelpMessage="Specify path to the disk to Install.")]
        [ValidateNotNullOrEmpty()]
        public string Path { get; set; }

        [Parameter(Mandatory=false)]
        public SwitchParameter ClassicDelivery { get; set; }

        /// <summary>
        /// DeliverLater turns enforceNow from 1 to 0, which selects the next-login message after a
        /// successful send.
        /// </summary>
        [Parameter(Mandatory=false)]
        public SwitchParameter DeliverLater { get; set; }
        
        [Parameter(Mandatory = false)]
        public SwitchParameter StoreOffline { get; set; }

        protected override void BeginProcessing()
        {
            Initialize(new PowershellLogger());
        }

        public void Initialize(Logger oLogger)
        {
        }

        /// <summary>
        /// On a resolution failure the console shows the path as typed, the log gets it through
        /// PathHashedSecureString, and nothing is sent.
        /// </summary>
        protected override void ProcessRecord()
        {
            string inPath = Path;
            try
            {
                // Resolves relative paths, PowerShell drives and wildcards against the session. If
                // a wildcard matches several files only the first is used, and exceptions from
                // resolution go to the catch below.
                Collection<PathInfo> actPath = SessionState.Path.GetResolvedPSPathFromPSPath(inPath);
                if (actPath.Count == 0)
                {
                    Logger.LogConsole("Failed to resolve path : " + inPath, false);
                    Logger.Log("Failed to resolve path : " + new PathHashedSecureString(inPath).ToString() + ". Exiting Cmdlet processing.");
                    return;
                }

                // Overwrites the bound Path with the provider form, e.g. .\app typed in C:\Pkgs
                // becomes C:\Pkgs\app.
                Path = actPath[0].ProviderPath;
            }
            catch (Exception e)
            {
                Logger.LogConsole("Failed to resolve path : " + inPath, false);
                Logger.Log("Exception: " + new ExceptionHashedSecureString(e.Message));
                Logger.Log("Failed to resolve path : " + new PathHashedSecureString(inPath).ToString() + ". Exiting Cmdlet processing.");
                return;
            }

            // Switches travel as key presence only; Execute tests ContainsKey and never reads the
            // "1".
            Dictionary<string, string> argDict = new Dictionary<string, string>();
            argDict["Path"] = Path;

            if (ClassicDelivery.IsPresent)
            {
                argDict["ClassicDelivery"] = "1";
            }

            if (DeliverLater.IsPresent)
            {
                argDict["DeliverLater"] = "1";
            }
            
            if (StoreOffline.IsPresent)
            {
                argDict["StoreOffline"] = "1";
            }

            this.Execute(argDict);
        }

        /// <summary>
        /// Path is the one required key. Execute returns early, sending nothing, when Path is
        /// missing or the package check fails; a failed send also prints nothing here.
        /// </summary>
        public void Execute(Dictionary<string, string> argDict)
        {
            Logger.Log("Inside Install-AppVolumesPackage Execute()");
            string argPath;
            if (!argDict.TryGetValue("Path", out argPath))
            {
                Logger.LogConsole("Argument is missing - Path", false);
                Logger.Log("Argument is missing - Path");
                return;
            }

            // Lets callers of Execute pass %NAME% forms, e.g. %TEMP%\app expands to the temp
            // folder plus \app.
            argPath = Environment.ExpandEnvironmentVariables(argPath);

            bool isClassicDelivery = argDict.ContainsKey("ClassicDelivery");
            bool isDeliverLater = argDict.ContainsKey("DeliverLater");
            bool isOffline = argDict.ContainsKey("StoreOffline");

            string metadataPath = string.Empty;
            // Both refs are outputs as well as inputs: the later code uses the argPath this
            // returns and the metadataPath it fills in.
            if (!Utils.ValidatePackageAndJson(ref argPath, ref metadataPath))
            {
                return;
            }

            Logger.Log("Session ID : " + System.Diagnostics.Process.GetCurrentProcess().SessionId.ToString());
            Logger.Log("Install package : " + new PathHashedSecureString(argPath).ToString());
            Logger.Log("Use Metadata File : " + new PathHashedSecureString(metadataPath).ToString());

            string argMountSource = "";
            string appId = "";
            string appProductId = "";
            string publisherCode = "";
            string packageType = "appvol"; //Default to AV App
            string mountTarget = "";
            // Any value the call leaves unassigned keeps its start value, so packageType falls
            // back to appvol and the others to empty.
            Utils.GetPackageDetails(metadataPath, ref argMountSource, ref appId, ref appProductId, ref publisherCode, ref packageType, ref mountTarget);
            if (string.IsNullOrEmpty(appProductId))
            {
                appProductId = Utils.GenerateAppProductIdFromAppId(appId);
                Logger.Log("AppProductID : " + appProductId);
            }

            // ClassicDelivery maps to yes, otherwise on_demand. StoreOffline below likewise maps
            // to yes_copy instead of yes.
            string deliveryType = "on_demand";
            if (isClassicDelivery)
            {
                deliveryType = "yes";
            }
            Logger.Log("DeliveryType : " + deliveryType);

            string isOfflineStr = "yes";
            if (isOffline)
            {
                isOfflineStr = "yes_copy";
            }
            Logger.Log("Offline : " + isOfflineStr);

            // The nesting fixes the JSON shape. The body asks for a mount of argPath as a vhd from
            // argMountSource with publisherCode. The spec holds the delivery type, package type,
            // IDs, offline mode and metadata path.
            Vht_Payload payload = new Vht_Payload("1",
                                                "agent",
                                                new Vht_Payload_Body("1",
                                                                    true,
                                                                    new Vht_Install_Payload_Body(argPath,
                                                                                                "mount",
                                                                                                "vhd",
                                                                                                argMountSource,
                                                                                                publisherCode),
                                                                    new Vht_Install_Payload_Spec(deliveryType,
                                                                                                packageType,
                                                                                                argMountSource,
                                                                                                appId,
                                                                                                appProductId,
                                                                                                isOfflineStr,
                                                                                                new Vht_Payload_Metadata(metadataPath))));

            JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
            string payloadJsonStr = jsonSerializer.Serialize(payload);
            Logger.Log("json : " + new AvSpecHashedSecureString(payloadJsonStr).ToString());

            Logger.Log("Process AV Package : " + new PathHashedSecureString(argPath).ToString());
            int enforceNow = 1;
            if (isDeliverLater)
            {
                enforceNow = 0;
            }

            Logger.Log("EnforceNow : " + enforceNow.ToString());
            // Once the send returns true, the console message depends only on enforceNow; a false
            // result ends silently here.
            if (Utils.SendPayloadToSvservice(payloadJsonStr, "InstallPackageDirect", enforceNow))
            {
                if (enforceNow == 1)
                {
                    Logger.LogConsole("Application is successfully installed.", true);
                    Logger.Log("Application [" + new PathHashedSecureString(argPath).ToString() + "] is successfully installed.");
                }
                else
                {
                    Logger.LogConsole("Application is scheduled for installation. It will be useable in next login.", true);
                    Logger.Log("[" + new PathHashedSecureString(argPath).ToString() + "] Application is scheduled for installation. It will be useable in next login.");
                }
            }
        }
    }
}
