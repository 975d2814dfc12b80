/*
 * Logger writing to EnvironVariables' log folder plus file name.
 */
namespace AppVolumes.Direct.PowerShell
{
    internal class PowershellLogger : Logger
    {
        public PowershellLogger() : base(EnvironVariables.strLogFolderName + EnvironVariables.strLogFileName){}
    }
}
