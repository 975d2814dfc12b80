/*
 * Command-line entry point that maps a first-argument action name onto one of the package command
 * classes and prints their JSON results as aligned key/value blocks. Main registers an assembly
 * resolver before anything else runs. The program then attaches to the parent console and turns
 * the arguments into a case-insensitive dictionary. ExecuteAction dispatches on that dictionary,
 * and a finally block sends Enter and detaches whenever attaching succeeded. Dependent assemblies
 * are loaded from psmodules subfolders through ResolveAssembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using AppVolumes;
using AppVolumes.Direct;
using AppVolumes.Direct.Exe;
using AppVolumes.Direct.PowerShell;

namespace AppVolumes.Direct.Exe
{
    /// <summary>
    /// The folder ends in a backslash, so ExeLogger's concatenation gives ...\Logs\AppVolumes.log.
    /// </summary>
    internal class ExeEnvironVariables
    {
        public static string strLogFileName   = string.Format("{0}.log", "AppVolumes");
        public static string strLogFolderName = @"C:\ProgramData\Renvivan\AppVolumes\Logs\";
    }
}

namespace AppVolumes.Direct.Exe
{
    class ExeLogger : Logger
    {
        public ExeLogger() :
            base(ExeEnvironVariables.strLogFolderName + ExeEnvironVariables.strLogFileName)
        { }
    }
}


namespace AppVolumes.Direct.Exe
{
    class Program
    {
        /// <summary>
        /// Main itself references only these two methods, so the resolver is registered before any
        /// method that uses types from the module assemblies is compiled and run.
        /// </summary>
        static void Main(string[] args)
        {
            Initialize();
            MainInternal(args);
        }

        static void MainInternal(string[] args)
        {
            ExeLogger logger = new ExeLogger();
            // When output is redirected this is false, so the finally block neither injects Enter
            // nor detaches.
            bool consoleAttached = AppVolumes.ConsoleUtils.AttachToParentConsole();
            try
            { 
                Dictionary<string, string> argDict = ParseArguments(args);

                // An empty dictionary means no arguments were given; otherwise ParseArguments
                // always stored an "action" entry, so ExecuteAction can index it directly.
                if (argDict.Keys.Count > 0)
                { 
                    ExecuteAction(argDict);
                }
            }
            finally
            {
                // Runs even when an action throws, so an attached console is always handed back.
                if (consoleAttached)
                {
                    // Must come before DetachConsole, because opening CONIN$ needs the console to
                    // still be attached.
                    AppVolumes.ConsoleUtils.SendEnterToConsoleInput();
                    AppVolumes.ConsoleUtils.DetachConsole();
                }
            }
        }

        static void Initialize()
        {
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
        /// <summary>
        /// The key width is the longest key across every record, so colons line up in all blocks;
        /// with no keys at all the width is 0, which is still a valid format.
        /// </summary>
        static void PrintDictList(List<Dictionary<string, object>> listOfDicts)
        { 
            int maxKeyLength = 0;
            foreach (var dict in listOfDicts)
            { 
                foreach (var key in dict.Keys)
                { 
                    if (key.Length > maxKeyLength)
                    { 
                        maxKeyLength = key.Length;                    
                    }                 
                }           
            }
            foreach (var dict in listOfDicts)
            {
                foreach (var kvp in dict)
                { 
                    // With keys "Name" and "Version" the width is 7, so a row prints as "Name    :
                    // value"; a blank line follows each record.
                    Console.WriteLine("{0,-" + maxKeyLength + "} : {1}", kvp.Key, kvp.Value);
                }
                Console.WriteLine();            
            }
        }

        /// <summary>
        /// Matching is case-insensitive through ToLower. Each command receives the whole argument
        /// dictionary, including the "action" entry.
        /// </summary>
        static void ExecuteAction(Dictionary<string, string> argDict)
        {
            string action = argDict["action"];
            switch (action.ToLower())
            { 
                case "installpackage":
                    InstallAvPackage installAvCmd = new InstallAvPackage();
                    installAvCmd.Initialize(Logger.Instance);
                    installAvCmd.Execute(argDict);
                    break;

                case "uninstallpackage":
                    UninstallAvPackage uninstallAvPackage = new UninstallAvPackage();
                    uninstallAvPackage.Initialize(Logger.Instance);
                    uninstallAvPackage.Execute(argDict);
                    break;

                case "swappackage":
                    SwapAvPackage swapAvApp = new SwapAvPackage();
                    swapAvApp.Initialize(Logger.Instance);
                    swapAvApp.Execute(argDict);
                    break;

                case "listpackages":
                    GetAvPackages getAvPackages = new GetAvPackages();
                    getAvPackages.Initialize(Logger.Instance);
                    string pkgJson = getAvPackages.Execute(argDict);
                    // An empty result here is only written to the log, whereas the
                    // extractshortcuts branch prints its message to the console.
                    if (string.IsNullOrEmpty(pkgJson))
                    { 
                        Logger.Log("Get-AppVolumesPackages Execute() returned empty string");
                        break;
                    }
                    JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                    // The JSON must be an array of objects; each object becomes one printed block.
                    List<Dictionary<string, object>> pkgList = jsSerializer.Deserialize<List<Dictionary<string, object>>>(pkgJson);                           
                    PrintDictList(pkgList);
                    break;

                case "extractshortcuts":
                    GetAvPackageShortcuts getAvPkgShortcuts = new GetAvPackageShortcuts();
                    getAvPkgShortcuts.Initialize(Logger.Instance);
                    string shortcutsJson = getAvPkgShortcuts.Execute(argDict);
                    if (string.IsNullOrEmpty(shortcutsJson))
                    {
                        Console.WriteLine("Extract-AppVolumesPackageShortcuts Execute() returned empty string");
                        break;
                    }
                    JavaScriptSerializer jsSerializer1 = new JavaScriptSerializer();
                    List<Dictionary<string, object>> shortcutsList = jsSerializer1.Deserialize<List<Dictionary<string, object>>>(shortcutsJson);                    
                    PrintDictList(shortcutsList);
                    break;

                case "runapp":
                    LaunchAvPackage launchAvPackage = new LaunchAvPackage();
                    launchAvPackage.Initialize(Logger.Instance);
                    launchAvPackage.Execute(argDict);
                    break;

                default:
                    Logger.LogConsole("Invalid action: " + action, false);
                    Logger.Log("Invalid action: " + action);
                    break;
            }
        }

        // Resolves references not found next to the exe from psmodules\<name>\ under the exe folder, falling back to the SVAGENT environment variable as base folder.
        static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            string assemblyName = new AssemblyName(args.Name).Name + ".dll";
           
            // Potential locations for DLLs in AppVolumes environment
            string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);          
            // SVAGENT is used only when the executing assembly's folder comes back empty.
            if (string.IsNullOrEmpty(assemblyPath))
            {
                assemblyPath = Environment.GetEnvironmentVariable("SVAGENT");
            }

            if (string.IsNullOrEmpty(assemblyPath))
            {
                Console.WriteLine("Unable to resolve the agent module path: the executing assembly directory could not be determined, and the SVAGENT environment variable fallback is not set.");
                return null;
            }

            // Example: exe folder C:\Agent and name Foo give C:\Agent\psmodules\Foo\Foo.dll; when
            // that file is missing, null lets the load fail as usual.
            string modulePath = Path.Combine(Path.Combine(Path.Combine(assemblyPath, "psmodules"), new AssemblyName(args.Name).Name), assemblyName);
            if (File.Exists(modulePath))
            { 
                return Assembly.LoadFrom(modulePath);
            }
           
            return null;
        }

        /// <summary>
        /// The first argument is always the action, even when it starts with "-". After that, "-key
        /// value" pairs fill the dictionary, and tokens with no pending key are ignored. Example:
        /// listpackages -verbose -name 'App A' extra gives action=listpackages, verbose=null and
        /// name=App A, while extra is dropped.
        /// </summary>
        static Dictionary<string, string> ParseArguments(string[] args)
        { 
            Dictionary<string, string> argDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (args.Length == 0)
            {
                Logger.LogConsole("No command line arguments given.", false);
                return argDict;
            }

            // Keys compare without regard to case, so a later "-Action value" replaces this entry;
            // for repeated keys the last value wins.
            argDict["action"] = args[0];
            string argKey = null;
            for (int i = 1; i < args.Length; ++i)
            {
                if (args[i].StartsWith("-"))
                { 
                    // A dash token right after another one leaves the earlier key with no value,
                    // so it is stored as a null flag. Any value beginning with "-" is read as a
                    // new key.
                    if (argKey != null)
                    {
                        // Handle flag arguments(i.e. no value)
                        argDict[argKey] = null;
                    }
                    argKey = args[i].Substring(1);
                }
                else if (argKey != null)
                {
                    // Quote characters are removed from both ends only; inner quotes stay.
                    argDict[argKey] = args[i].Trim('"', '\'');
                    argKey = null;
                }
            }

            // A key at the very end of the arguments becomes a null flag.
            if (argKey != null)
            {
                argDict[argKey] = null;
            }

            return argDict;
        }
    }                       
}
