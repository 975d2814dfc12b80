/*
 * A static logger that appends timestamped lines to one file and prints coloured messages to the
 * console. One of the two Initialise overloads must run first: it stores the path, creates the
 * folder and an empty file, then sets the flag that Log checks. Until then, or after CleanUp
 * clears the flag, Log drops every message. Setup errors always reach the console, and reach the
 * file only if an earlier initialisation succeeded.
 */
using System;
using System.IO;
using System.Text;

namespace AppVolumes.Direct.PowerShell
{
    class Logger
    {
        static private string strLogFilePath;
        static bool bInitialised = false;

        static private string strFilePath
        {
            get
            {
                return strLogFilePath;
            }
            set
            {
                // An empty path is ignored, so the previous path is kept.
                if (value.Length > 0)
                {
                    strLogFilePath = value;
                }
            }
        }
        public static void flush()
        {
            // Empties the log file rather than flushing a buffer.
            File.WriteAllText(strFilePath, String.Empty);
        }

        public static void Initialise(string strPath)
        {
            strFilePath = strPath;

            try
            {
                Utils.CreateDirectoryForFilePath(strFilePath);

                if(!File.Exists(strPath))
                {
                    // File.Create returns an open stream; closing it lets Log open the file later.
                    File.Create(strPath).Close();
                }
                bInitialised = true;
            }
            catch (Exception e)
            {
                LogConsole(e.Message, false);
                Log(e.Message);
            }
        }

        public static void CleanUp()
        {
            bInitialised = false;
        }

        static private string GetLogFileLocation()
        {
            // The two values are joined with no separator, so the folder value must end with one.
            return EnvironVariables.strLogFolderName + EnvironVariables.strLogFileName;
        }

        public static void Initialise()
        {
            try
            {
                strFilePath = GetLogFileLocation();

                Utils.CreateDirectoryForFilePath(strFilePath);
  
                if (!File.Exists(strFilePath))
                {
                    File.Create(strFilePath).Close();
                }

                bInitialised = true;
            }
            catch (Exception e)
            {
                LogConsole(e.Message, false);
                Log(e.Message);
            }
        }

        static public void Log(string strMsg)
        {
            if (bInitialised && strMsg.Length > 0)
            {
                try
                {
                    // Opens the file in append mode with UTF-16 on each call, so the file is not
                    // held open between messages.
                    StreamWriter Sw = new StreamWriter(strFilePath, true, Encoding.Unicode);

                    Sw.WriteLine("POWERSHELL:- {0} {1}: {2}", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(), strMsg);
                    Sw.Flush();
                    Sw.Close();
                }
                catch(Exception e)
                {
                    LogConsole("Exception while writing log file" + e.Message,false);
                }
            }
        }

        static public void LogConsole(string strMsg, bool bSuccessLog)
        {
            if (bSuccessLog)
            {
                Console.ForegroundColor = ConsoleColor.Green;
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Red;
            }
            Console.WriteLine(strMsg);
            // Restores the default colours so later console output is not tinted.
            Console.ResetColor();         
        }
    }
}
