/*
 * Runs the Uninstall-AppVolumesPackage cmdlet, which sends a JSON unmount request for one disk to
 * Utils.SendPayloadToSvservice. ProcessRecord resolves the PowerShell path and packs it with the
 * ForceNow and Force switches into a string dictionary; Execute works only from that dictionary.
 * Execute validates the package, confirms with the user unless skipped, reads the package
 * metadata, serializes a Vht_Payload and reports success as done or deferred.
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
    [Cmdlet(VerbsLifecycle.Uninstall, "AppVolumesPackage", ConfirmImpact = ConfirmImpact.Medium)]
    public class UninstallAvPackage : PSCmdlet
    {
        [Parameter(Mandatory=true, Position=0, HelpMessage="Specify path to the disk to Uninstall.")]
        [ValidateNotNullOrEmpty()]
        public string Path { get; set; }

        /// <summary>
        /// ForceNow sets enforceNow to 1; by default the request goes with 0.
        /// </summary>
        [Parameter(Mandatory = false)]
        public SwitchParameter ForceNow { get; set; }

        /// <summary>
        /// Force skips the confirmation prompt.
        /// </summary>
        [Parameter(Mandatory = false)]
        public SwitchParameter Force { get; set; }

        protected override void BeginProcessing()
        {
            Initialize(new PowershellLogger());
        }

        public void Initialize(Logger oLogger)
        {
        }

        /// <summary>
        /// A resolution failure prints the typed path, logs it through PathHashedSecureString and
        /// ends the record with nothing sent.
        /// </summary>
        protected override void ProcessRecord()
        {
            Logger.Log("Inside Uninstall-AppVolumesPackage ProcessRecord()");
            string inPath = Path;
            try
            {
                // Resolves relative paths, drives and wildcards against the session; only the
                // first match is used and exceptions fall to the catch below.
                Collection<PathInfo> actPath = SessionState.Path.GetResolvedPSPathFromPSPath(inPath);
                if (actPath.Count == 0)
                {
                    Logger.LogConsole("Failed to resolve path : " + inPath, false);
                    Logger.Log("Failed to resolve path : " + new PathHashedSecureString(inPath).ToString() + ". Exiting Cmdlet processing.");
                    return;
                }

                // Only the local changes; the Path property keeps the value as bound.
                inPath = actPath[0].ProviderPath;
            }
            catch (Exception e)
            {
                Logger.LogConsole("Failed to resolve path : " + inPath, false);
                Logger.Log("Exception: " + new ExceptionHashedSecureString(e.Message));
                Logger.Log("Failed to resolve path : " + new PathHashedSecureString(inPath).ToString() + ". Exiting Cmdlet processing.");
                return;
            }

            Dictionary<string, string> argDict = new Dictionary<string, string>();
            // ForceNow becomes a key with value "1" only when the switch is present. The "Force"
            // key is always added, "1" with the switch and "0" without, which asks first.
            argDict["Path"] = inPath;
            if (ForceNow.IsPresent)
            {
                argDict["ForceNow"] = "1";
            }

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
        /// Path is required; ForceNow counts by presence and Force by value. Execute returns with
        /// nothing sent on a missing Path, a failed package check or a No answer.
        /// </summary>
        public void Execute(Dictionary<string, string> argDict)
        {
            Logger.Log("Inside Uninstall-AppVolumesPackage Execute()");
            string argPath;
            if (!argDict.TryGetValue("Path", out argPath))
            {
                Logger.LogConsole("Argument is missing - Path", false);
                Logger.Log("Argument is missing - Path");
                return;
            }

            // Expands %NAME% forms, e.g. %TEMP%\app becomes the temp folder plus \app.
            argPath = Environment.ExpandEnvironmentVariables(argPath);

            bool isForceNow = argDict.ContainsKey("ForceNow");
            string ForceValue;
            // True unless Force is exactly "0", so a dictionary without Force uninstalls without
            // asking.
            bool bSkipPrompt = true;
            if (argDict.TryGetValue("Force", out ForceValue) && ForceValue == "0")
            {
                bSkipPrompt = false;
            }

            string metadataPath = string.Empty;
            // Validation runs before the prompt and may rewrite argPath; it also supplies
            // metadataPath for GetPackageDetails.
            if (!Utils.ValidatePackageAndJson(ref argPath, ref metadataPath))
            {
                return;
            }

            Collection<ChoiceDescription> yesNoChoices = new Collection<ChoiceDescription>() { new ChoiceDescription("&Yes"), new ChoiceDescription("&No") };
            // PromptForChoice returns the chosen index with No (1) as the default, so Enter
            // cancels. The && keeps the host from being touched when the prompt is skipped.
            if (!bSkipPrompt && 1 == Host.UI.PromptForChoice("Confirmation", "Are you sure you want to uninstall application?", yesNoChoices, 1))
            {
                Logger.LogConsole("User cancelled uninstallation!", true);
                Logger.Log("User cancelled uninstallation!");
                return;
            }

            Logger.Log("Session ID : " + System.Diagnostics.Process.GetCurrentProcess().SessionId.ToString());
            Logger.Log("Uninstall package : " + new PathHashedSecureString(argPath).ToString());
            Logger.Log("Use Metadata File : " + new PathHashedSecureString(metadataPath).ToString());

            string argMountSource = "";
            string appId = "";
            string appProductId = "";
            string packageType = "appvol";
            string publisherCode = "";
            string mountTarget = "";
            // Values the call leaves unassigned keep their start values, e.g. packageType stays
            // appvol.
            Utils.GetPackageDetails(metadataPath, ref argMountSource, ref appId, ref appProductId, ref publisherCode, ref packageType, ref mountTarget);
            if (string.IsNullOrEmpty(appProductId))
            {
                appProductId = Utils.GenerateAppProductIdFromAppId(appId);
                Logger.Log("AppProductID : " + appProductId);
            }

            // The body asks for an unmount of argPath as a vhd from argMountSource. The spec fixes
            // delivery to no and offline to yes, and unlike Install and Swap it carries no
            // metadata path.
            Vht_Payload payload = new Vht_Payload("1",
                                                "agent",
                                                new Vht_Payload_Body("1",
                                                                    true,
                                                                    new Vht_Uninstall_Payload_Body(argPath,
                                                                                                "unmount",
                                                                                                "vhd",
                                                                                                argMountSource),
                                                                    new Vht_Uninstall_Payload_Spec("no",
                                                                                                packageType,
                                                                                                argMountSource,
                                                                                                appId,
                                                                                                appProductId,
                                                                                                "yes")));
            // The JSON goes to the log only through AvSpecHashedSecureString; the plain string is
            // what is sent.
            JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
            string payloadJsonStr = jsonSerializer.Serialize(payload);
            Logger.Log("json : " + new AvSpecHashedSecureString(payloadJsonStr).ToString());

            Logger.Log("Process AV Package : " + new PathHashedSecureString(argPath).ToString());
            // Uninstall defaults to deferred (0); ForceNow makes it 1.
            int enforceNow = 0;
            if (isForceNow)
            {
                enforceNow = 1;
            }

            Logger.Log("EnforceNow : " + enforceNow.ToString());
            int nAppChangeNotification = 0;
            // When the registry read fails, the default from EnvironVariables applies; the result
            // only chooses the console wording.
            if (!Utils.GetRegConfigDWord(EnvironVariables.strSvserviceParamsRegPath, EnvironVariables.strAppChangeNotificationRegValueName, out nAppChangeNotification))
            {
                nAppChangeNotification = EnvironVariables.nAppChangeNotificationDefaultState;
            }

            if (Utils.SendPayloadToSvservice(payloadJsonStr, "UninstallPackageDirect", enforceNow))
            {
                // Either immediate enforcement or a notification value of 1 gives the finished
                // message; with both 0 the user is told removal completes at log off. A false send
                // prints nothing.
                if (enforceNow == 1 || nAppChangeNotification == 1)
                {
                    Logger.LogConsole("Successfully uninstalled application.", true);
                    Logger.Log("Successfully uninstalled [" + new PathHashedSecureString(argPath).ToString() + "] application.");
                }
                else
                {
                    Logger.LogConsole("Application is scheduled for uninstallation. It will be fully removed after you log off.", true);
                    Logger.Log("[" + new PathHashedSecureString(argPath).ToString() + "] Application is scheduled for uninstallation. It will be fully removed after you log off.");
                }
            }
        }
    }
}
