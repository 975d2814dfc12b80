/*
 * Runs the Swap-AppVolumesPackage cmdlet, which replaces one installed package with another
 * through a single JSON request to Utils.SendPayloadToSvservice. ProcessRecord resolves both
 * PowerShell paths into locals and packs them and the switches into a string dictionary; Execute
 * works only from that dictionary. Execute validates the old package, asks for confirmation unless
 * told not to, validates the new package and reads both metadata files. It then builds one payload
 * that unmounts the old disk and mounts the new one. The console message after a successful send
 * depends on ForceNow and a registry setting.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AppVolumes.Common.Logging;

namespace AppVolumes.Direct.PowerShell
{
    [Cmdlet(VerbsCommon.Swap, "AppVolumesPackage", ConfirmImpact = ConfirmImpact.Medium)]
    public class SwapAvPackage : PSCmdlet
    {
        /// <summary>
        /// OldPath is the disk being replaced. ProcessRecord resolves it into a local and leaves
        /// the property as bound.
        /// </summary>
        [Parameter(Mandatory=true, Position=0, HelpMessage="Specify current path to the disk to be Swapped.")]
        [ValidateNotNullOrEmpty()]
        public string OldPath { get; set; }
        
        [Parameter(Mandatory=true, Position=1, HelpMessage="Specify new path to the disk to be Swapped.")]
        [ValidateNotNullOrEmpty()]
        public string NewPath { get; set; }

        /// <summary>
        /// ForceNow sets enforceNow to 1; without it the swap is sent with 0.
        /// </summary>
        [Parameter(Mandatory = false)]
        public SwitchParameter ForceNow { get; set; }

        /// <summary>
        /// ClassicDelivery sets the new package's delivery type to yes instead of on_demand; the
        /// old package's spec ignores it.
        /// </summary>
        [Parameter(Mandatory = false)]
        public SwitchParameter ClassicDelivery { get; set; }

        /// <summary>
        /// Force suppresses the confirmation prompt; its absence is encoded as Force=0.
        /// </summary>
        [Parameter(Mandatory = false)]
        public SwitchParameter Force { get; set; }

        /// <summary>
        /// StoreOffline affects only the new package's spec, changing its offline value from yes to
        /// yes_copy.
        /// </summary>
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
        /// Each path is resolved separately, and a failure on either ends the record before
        /// anything is validated or sent. The old path is checked first, so a bad new path is
        /// reported only after the old one resolves.
        /// </summary>
        protected override void ProcessRecord()
        {
            Logger.Log("Inside Swap-AppVolumesPackage ProcessRecord()");

            string inPath = OldPath;
            try
            {
                // Resolves relative paths, drives and wildcards; only the first match is kept, and
                // any exception is handled by the catch below.
                Collection<PathInfo> actPath = SessionState.Path.GetResolvedPSPathFromPSPath(inPath);
                if (actPath.Count == 0)
                {
                    Logger.LogConsole("Failed to resolve path : " + inPath, false);
                    Logger.Log("Failed to resolve path : " + new PathHashedSecureString(inPath).ToString() + ". Exiting Cmdlet processing.");
                    return;
                }

                inPath = actPath[0].ProviderPath;
            }
            catch (Exception e)
            {
                Logger.LogConsole("Failed to resolve path : " + inPath, false);
                Logger.Log("Exception: " + new ExceptionHashedSecureString(e.Message));
                Logger.Log("Failed to resolve path : " + new PathHashedSecureString(inPath).ToString() + ". Exiting Cmdlet processing.");
                return;
            }
            
            string inNewPath = NewPath;
            try
            {
                // Same resolution for the new path. inNewPath is replaced only on success, so the
                // failure messages show the text as typed.
                Collection<PathInfo> actPath = SessionState.Path.GetResolvedPSPathFromPSPath(inNewPath);
                if (actPath.Count == 0)
                {
                    Logger.LogConsole("Failed to resolve path : " + inNewPath, false);
                    Logger.Log("Failed to resolve path : " + new PathHashedSecureString(inNewPath).ToString() + ". Exiting Cmdlet processing.");
                    return;
                }

                inNewPath = actPath[0].ProviderPath;
            }
            catch (Exception e)
            {
                Logger.LogConsole("Failed to resolve path : " + inNewPath, false);
                Logger.Log("Exception: " + new ExceptionHashedSecureString(e.Message));
                Logger.Log("Failed to resolve path : " + new PathHashedSecureString(inNewPath).ToString() + ". Exiting Cmdlet processing.");
                return;
            }

            Dictionary<string, string> argDict = new Dictionary<string, string>();
            argDict["OldPath"] = inPath;
            argDict["NewPath"] = inNewPath;

            if (ClassicDelivery.IsPresent)
            {
                argDict["ClassicDelivery"] = "1";
            }

            if (ForceNow.IsPresent)
            {
                argDict["ForceNow"] = "1";
            }
            
            if (StoreOffline.IsPresent)
            {
                argDict["StoreOffline"] = "1";
            }
            
            // As in Uninstall, the "Force" key is always present here, with "1" when the switch
            // is given and "0" when it is not.
            if (Force.IsPresent)
            {
                argDict["Force"] = "1";
            }
            else
            {
                argDict["Force"] = "0";
            }

            this.Execute(argDict);
        }

        /// <summary>
        /// Both path keys are required. Force is read by value: only Force=0 enables the prompt, so
        /// a dictionary without a Force key swaps without asking. Every other flag counts by
        /// presence.
        /// </summary>
        public void Execute(Dictionary<string, string> argDict)
        {
            Logger.Log("Inside Swap-AppVolumesPackage Execute()");
            string argPath;
            if (!argDict.TryGetValue("OldPath", out argPath))
            {
                Logger.LogConsole("Argument is missing - OldPath", false);
                Logger.Log("Argument is missing - OldPath");
                return;
            }

            // Expands %NAME% forms in each path, e.g. %TEMP%\old becomes the temp folder plus
            // \old.
            argPath = Environment.ExpandEnvironmentVariables(argPath);

            string argNewPath;
            if (!argDict.TryGetValue("NewPath", out argNewPath))
            {
                Logger.LogConsole("Argument is missing - NewPath", false);
                Logger.Log("Argument is missing - NewPath");
                return;
            }

            argNewPath = Environment.ExpandEnvironmentVariables(argNewPath);

            bool isClassicDelivery = argDict.ContainsKey("ClassicDelivery");
            bool isForceNow = argDict.ContainsKey("ForceNow");
            bool isOffline = argDict.ContainsKey("StoreOffline");

            string ForceValue;
            // Starts true so that only an explicit Force value of 0 turns the prompt on; Force=1
            // or any other value keeps it off.
            bool bSkipPrompt = true;
            if (argDict.TryGetValue("Force", out ForceValue) && ForceValue == "0")
            {
                bSkipPrompt = false;
            }

            string metadataPath = string.Empty;
            // Validates the old package before any prompt; the returned argPath and metadataPath
            // replace the inputs.
            if (!Utils.ValidatePackageAndJson(ref argPath, ref metadataPath))
            {
                return;
            }

            Collection<ChoiceDescription> yesNoChoices = new Collection<ChoiceDescription>() { new ChoiceDescription("&Yes"), new ChoiceDescription("&No") };
            // PromptForChoice returns the chosen index. The default is 1 (No) and the & marks each
            // hotkey, so pressing Enter or N cancels. With bSkipPrompt true, the && skips the call
            // and no host UI is needed.
            if (!bSkipPrompt && 1 == Host.UI.PromptForChoice("Confirmation", "Are you sure you want to swap applications?", yesNoChoices, 1))
            {
                Logger.LogConsole("User cancelled swap!", true);
                Logger.Log("User cancelled swap!");
                return;
            }

            Logger.Log("Session ID : " + System.Diagnostics.Process.GetCurrentProcess().SessionId.ToString());
            Logger.Log("Installed package : " + new PathHashedSecureString(argPath).ToString());
            Logger.Log("Installed package Metadata File : " + new PathHashedSecureString(metadataPath).ToString());

            string newMetadataPath = string.Empty;
            // The new package is validated only after confirmation, so a user may confirm and then
            // see the swap stop here with nothing sent.
            if (!Utils.ValidatePackageAndJson(ref argNewPath, ref newMetadataPath))
            {
                return;
            }

            Logger.Log("Upgrade package : " + new PathHashedSecureString(argNewPath).ToString());
            Logger.Log("Upgrade package Metadata File : " + new PathHashedSecureString(newMetadataPath).ToString());

            string srcArgMountSource = "";
            string srcAppId = "";
            string srcAppProductId = "";
            string srcPublisherCode = "";
            string srcPackageType = "appvol"; //Default to AV App
            string srcMountTarget = "";
            // Fills the source-side locals from the old metadata; values left unassigned keep
            // their start values, such as appvol for the package type.
            Utils.GetPackageDetails(metadataPath, ref srcArgMountSource, ref srcAppId, ref srcAppProductId, ref srcPublisherCode, ref srcPackageType, ref srcMountTarget);
            if (string.IsNullOrEmpty(srcAppProductId))
            {
                srcAppProductId = Utils.GenerateAppProductIdFromAppId(srcAppId);
                Logger.Log("Installed Package AppProductID : " + new PathHashedSecureString(srcAppProductId).ToString());
            }

            string destArgMountSource = "";
            string destAppId = "";
            string destAppProductId = "";
            string destPublisherCode = "";
            string destPackageType = "appvol"; //Default to AV App
            string destMountTarget = "";
            Utils.GetPackageDetails(newMetadataPath, ref destArgMountSource, ref destAppId, ref destAppProductId, ref destPublisherCode, ref destPackageType, ref destMountTarget);
            // Each side derives its own product ID from its appId when its metadata has none.
            if (string.IsNullOrEmpty(destAppProductId))
            {
                destAppProductId = Utils.GenerateAppProductIdFromAppId(destAppId);
                Logger.Log("Upgrade Package AppProductID : " + new PathHashedSecureString(destAppProductId).ToString());
            }

            // Swap defaults to a deferred request (0), the reverse of Install, which enforces
            // unless DeliverLater is given.
            int enforceNow = 0;
            if (isForceNow)
            {
                enforceNow = 1;
            }

            Logger.Log("Enforce : " + enforceNow.ToString());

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


            // Each array holds two entries in matching order: index 0 unmounts the old disk and
            // index 1 mounts the new one. The old spec is fixed to delivery no and offline yes and
            // takes no switch; only the new spec uses deliveryType and isOfflineStr.
            Vht_Payload payload = new Vht_Payload("1",
                                                "agent",
                                                new Vht_Payload_Body("1",
                                                                    true,
                                                                    new Vht_Swap_Payload_Body[]{new Vht_Swap_Payload_Body(argPath,
                                                                                                                        "unmount",
                                                                                                                        "vhd",
                                                                                                                        srcArgMountSource),
                                                                                                new Vht_Swap_Payload_Body(argNewPath,
                                                                                                                        "mount",
                                                                                                                        "vhd",
                                                                                                                        destArgMountSource)},
                                                                    new Vht_Swap_Payload_Spec[]{new Vht_Swap_Payload_Spec("no",
                                                                                                                            srcPackageType,
                                                                                                                            srcArgMountSource,
                                                                                                                            srcAppId,
                                                                                                                            srcAppProductId,
                                                                                                                            "yes",
                                                                                                                            new Vht_Payload_Metadata(metadataPath)),
                                                                                                new Vht_Swap_Payload_Spec(deliveryType,
                                                                                                                        destPackageType,
                                                                                                                        destArgMountSource,
                                                                                                                        destAppId,
                                                                                                                        destAppProductId,
                                                                                                                        isOfflineStr,
                                                                                                                        new Vht_Payload_Metadata(newMetadataPath))}));
            // JavaScriptSerializer writes the public members of the payload objects as JSON; the
            // log receives it only through AvSpecHashedSecureString.
            JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
            string payloadJsonStr = jsonSerializer.Serialize(payload);
            Logger.Log("json : " + new AvSpecHashedSecureString(payloadJsonStr).ToString());

            Logger.Log("Swap AV Package : [" + new PathHashedSecureString(argPath).ToString() + "] With : [" + new PathHashedSecureString(argNewPath).ToString() + "]");
            int nAppChangeNotification = 0;
            // Reads a DWORD from the service parameters key; when the read returns false, the
            // value from EnvironVariables is used instead.
            if (!Utils.GetRegConfigDWord(EnvironVariables.strSvserviceParamsRegPath, EnvironVariables.strAppChangeNotificationRegValueName, out nAppChangeNotification))
            {
                nAppChangeNotification = EnvironVariables.nAppChangeNotificationDefaultState;
            }

            if (Utils.SendPayloadToSvservice(payloadJsonStr, "SwapPackageDirect", enforceNow))
            {
                // Success is shown as complete when enforcement was requested or the notification
                // value is 1. For example, enforceNow 0 with notification 0 gives the log-off
                // message. A false send prints nothing at all.
                if (enforceNow == 1 || nAppChangeNotification == 1)
                {
                    Logger.LogConsole("Successfully updated applications.\n", true);
                    Logger.Log("Successfully uninstalled [" + new PathHashedSecureString(argPath).ToString() + "] application.\nSuccessfully installed [" + new PathHashedSecureString(argNewPath).ToString() + "] application.");
                }
                else
                {
                    Logger.LogConsole("Applications are scheduled to be updated. The changes will take full effect after you log off.", true);
                    Logger.Log("Application [" + new PathHashedSecureString(argPath).ToString() + "] is scheduled for swap with [" + new PathHashedSecureString(argNewPath).ToString() + "]. It will be fully applicable after you log off.");
                }
            }
        }
    }
}
