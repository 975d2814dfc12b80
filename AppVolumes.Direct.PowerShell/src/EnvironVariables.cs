/*
 * Holds static settings: the log folder and file name that PowershellLogger joins into its path,
 * plus a service registry path, value name and default state.
 */
namespace AppVolumes.Direct.PowerShell
{
    internal class EnvironVariables
    {
        public static string strLogFileName                 = "AppVolumes.Direct.PowerShell.log";
        public static string strLogFolderName               = @"C:\ProgramData\Renvivan\AppVolumes\Logs\";
        
        public static string strSvserviceParamsRegPath      = @"SYSTEM\CurrentControlSet\Services\svservice\Parameters";
        public static string strAppChangeNotificationRegValueName = "EnableAppChangeNotification";

        public static int    nAppChangeNotificationDefaultState = 1;
    }
}
