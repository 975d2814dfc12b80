/*
 * Writes timestamped lines to one log file for whichever Logger subclass was constructed last, and
 * prints colored messages to the console. The protected constructor makes the new instance the
 * shared current logger and closes the previous one's file, then opens its own file for appending.
 * The static Log and LogConsole methods forward to that instance and do nothing before any logger
 * exists. Writes from different processes using the same logger type are serialized by a named
 * mutex built from the concrete type name, and each line is appended at the file's current end.
 */
using AppVolumes.Common.Logging;

using System;
using System.IO;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security;


namespace AppVolumes.Direct
{
    /// <summary>
    /// Only subclasses can construct it, and each construction replaces the shared instance that
    /// the static methods use.
    /// </summary>
    public class Logger
    {
        #region VARIABLES
        /// <summary>
        /// The most recently constructed logger; it is reassigned on every construction without
        /// locking.
        /// </summary>
        private static Logger oLogger;

        /// <summary>
        /// Set only after the file opened successfully; while false, LogInternal writes nothing.
        /// </summary>
        private bool bInitialized;
        /// <summary>
        /// The "Global\" prefix puts the mutex in the machine-wide namespace, so every process
        /// using the same logger type shares it, e.g.
        /// "Global\AV-AppVolumes.Direct.PowerShell.PowershellLogger".
        /// </summary>
        private string mutexName;
        #endregion //VARIABLES

        #region INTERNAL_STATIC_METHODS

        /// <summary>
        /// Supplies the native OS thread id shown as T{n} in each log line.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern uint GetCurrentThreadId();

        #endregion // INTERNAL_STATIC_METHODS

        #region PUBLIC_STATIC_METHODS

        public static Logger Instance
        {
            get
            {
                return oLogger;
            }
        }

        #endregion //PUBLIC_STATIC_METHODS

        #region PROTECTED_METHODS

        protected string FilePath { get; set; }
        protected FileStream FileStream { get; set; }
        /// <summary>
        /// Closes the file but keeps the property set; clearing bInitialized is what stops
        /// LogInternal from using the closed stream.
        /// </summary>
        protected void CleanUp()
        {
            this.FileStream.Close();
            this.bInitialized = false;
        }
        #endregion

        #region CONSTRUCTOR

        protected Logger(string strPath)
        {
            // The logger being replaced is no longer written to, so its file is closed.
            if (oLogger != null && oLogger.bInitialized)
            {
                oLogger.CleanUp();
            }
            // Assigned before the file is opened, so even if opening fails this instance becomes
            // current and the LogConsole call in the catch reaches it.
            oLogger = this;
            mutexName = "Global\\AV-" + this.GetType().ToString();
            FilePath = strPath;
            try
            {
                // The directory is everything before the last backslash, e.g. "...\Logs\x.log"
                // gives "...\Logs"; a path with no backslash gives -1, Substring throws, and the
                // logger stays uninitialized.
                int lastPathIndex = FilePath.Trim().LastIndexOf("\\");
                string strLogDir = FilePath.Trim().Substring(0, lastPathIndex);

                if (!System.IO.Directory.Exists(strLogDir))
                {
                    System.IO.Directory.CreateDirectory(strLogDir);
                }


                // Append mode opens write-only at the end, and FileShare.ReadWrite lets other
                // handles and processes keep the same file open at the same time.
                FileStream = System.IO.File.Open(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);

                if (FileStream == null)
                {
                    throw new System.Exception("FileStream is not initialized");
                }

                this.bInitialized = true;
            }
            catch (System.Exception e)
            {
                // Failure is shown only on the console; afterwards Log calls silently write
                // nothing because bInitialized stays false.
                LogConsole(e.Message, false);
            }
        }

        #endregion //CONSTRUCTOR

        #region PUBLIC_STATIC_INTERNAL_METHODS

        /// <summary>
        /// Accepts only a string or one of the four hashed wrapper types; any other class throws
        /// ArgumentException, unless logging is off.
        /// </summary>
        protected void LogInternal<T>(T input) where T : class
        {
            // return immediately if logging is not enabled based on log level
            if (GlobalLogSettings.nLogLevel == (int)eLogLevels.LOG_LEVEL_OFF)
                return;

            // A null input matches none of the type patterns below, so it reaches the
            // ArgumentException.
            string strInput;

            // Determine if the input is a string or another object
            if (input is string stringInput) {
                strInput = stringInput;
            }
            else if (input is HashedSecureString hashedStringInput) {
                strInput = hashedStringInput.ToString();
            }
            else if (input is PathHashedSecureString hashedPathInput) {
                strInput = hashedPathInput.ToString();
            }
            else if (input is AvSpecHashedSecureString hashedAvSpecInput) {
                strInput = hashedAvSpecInput.ToString();
            }
            else if (input is ExceptionHashedSecureString exceptHashedInput) {
                strInput = exceptHashedInput.ToString();
            }
            else {
                throw new ArgumentException("Invalid type. Supported types are `string`, `HashedSecureString`, " +
                    "`PathHashedSecureString`, `AvSpecHashedSecureString`, and `ExceptionHashedSecureString`.");
            }

            // Empty strings are skipped, and nothing is written after CleanUp or a failed open.
            if (FileStream != null && bInitialized == true && strInput.Length > 0)
            {
                using (Mutex mutex = new Mutex(false, mutexName))
                {
                    mutex.WaitOne();
                    try
                    {
                        // Another process may have written since this stream last did, so each
                        // line goes to the current end of the file.
                        FileStream.Seek(0, SeekOrigin.End);
                        // leaveOpen is true, so disposing the writer flushes it but leaves the
                        // shared FileStream open for later lines; text is UTF-16.
                        using (StreamWriter sw = new StreamWriter(FileStream, UnicodeEncoding.Unicode, 4096, true))
                        {
                            // Each line carries a UTC timestamp to milliseconds, the process id
                            // and the native thread id, followed by the message.
                            sw.WriteLine("[{0} UTC] [P{1}:T{2}] {3}", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                                Process.GetCurrentProcess().Id, GetCurrentThreadId(),
                                strInput);
                            sw.Flush();
                        }
                    }
                    catch (Exception e)
                    {
                        // Write errors go only to the console and are not rethrown; the finally
                        // block still releases the mutex.
                        LogConsole("Exception while writing log file: " + e.Message, false);
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        /// <summary>
        /// Green marks success and red everything else; any console exception is swallowed, so
        /// console output never fails the caller.
        /// </summary>
        protected void LogConsoleInternal(string strMsg, bool bSuccessLog)
        {
            try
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
                Console.ResetColor();
            }
            catch (Exception){}
        }

        /// <summary>
        /// Does nothing until some Logger subclass has been constructed.
        /// </summary>
        public static void Log<T>(T input) where T : class
        {
            if (Logger.oLogger != null)
                Logger.oLogger.LogInternal<T>(input);
        }

        public static void LogConsole(string strMsg, bool bSuccessLog = false)
        {
            if (Logger.oLogger != null)
                Logger.oLogger.LogConsoleInternal(strMsg, bSuccessLog);
        }

        #endregion // PUBLIC_METHODS
    }
}
