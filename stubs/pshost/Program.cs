// PowerShell host example: does PowerShell's part for the module's cmdlets, and no more. It loads
// the module from psmodules/, finds the cmdlet by its name, binds the command-line arguments to
// its [Parameter] properties, hands it a SessionState and a console Host, runs it and prints what
// it wrote. Usage: pshost.exe <Cmdlet-Name> [-Name value] [-Switch] [positional values]
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Reflection;

namespace PSHostExample
{
    class Program
    {
        const string ModuleName = "AppVolumes.Direct.PowerShell";

        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: pshost.exe <Cmdlet-Name> [-Name value] [-Switch] [positional values]");
                return 1;
            }

            string strAgentFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Assembly module = Assembly.LoadFrom(Path.Combine(strAgentFolder, "psmodules", ModuleName, ModuleName + ".dll"));
            Type cmdletType = module.GetTypes().FirstOrDefault(type =>
            {
                CmdletAttribute attribute = type.GetCustomAttribute<CmdletAttribute>();
                return attribute != null && string.Equals(attribute.VerbName + "-" + attribute.NounName, args[0], StringComparison.OrdinalIgnoreCase);
            });
            if (cmdletType == null)
            {
                Console.Error.WriteLine("The term '" + args[0] + "' is not recognized as the name of a cmdlet.");
                return 1;
            }

            PSCmdlet cmdlet = (PSCmdlet)Activator.CreateInstance(cmdletType);
            if (!BindParameters(cmdlet, args))
            {
                return 1;
            }
            cmdlet.SessionState = new SessionState();
            cmdlet.Host = new ConsoleHost();

            foreach (object output in cmdlet.Invoke())
            {
                // A collection written as one object is shown item by item, as PowerShell does.
                IEnumerable items = output as IEnumerable ?? new[] { output };
                foreach (object item in items)
                {
                    PrintObject(item);
                }
            }
            return 0;
        }

        /// <summary>
        /// Named parameters match case-insensitively, a SwitchParameter takes no value, and other
        /// values fill the positional parameters in Position order.
        /// </summary>
        static bool BindParameters(PSCmdlet cmdlet, string[] args)
        {
            var parameters = cmdlet.GetType().GetProperties().Where(p => p.GetCustomAttribute<ParameterAttribute>() != null).ToList();
            var positional = parameters.Where(p => p.GetCustomAttribute<ParameterAttribute>().Position >= 0)
                                       .OrderBy(p => p.GetCustomAttribute<ParameterAttribute>().Position).ToList();
            var bound = new HashSet<PropertyInfo>();

            for (int i = 1; i < args.Length; i++)
            {
                PropertyInfo parameter;
                if (args[i].StartsWith("-"))
                {
                    string strName = args[i].Substring(1);
                    // Names must match in full. PowerShell also accepts any unambiguous prefix and
                    // the -Name:value form, and neither of these binds here.
                    parameter = parameters.FirstOrDefault(p => string.Equals(p.Name, strName, StringComparison.OrdinalIgnoreCase));
                    if (parameter == null)
                    {
                        Console.Error.WriteLine("A parameter cannot be found that matches parameter name '" + strName + "'.");
                        return false;
                    }
                    if (parameter.PropertyType == typeof(SwitchParameter))
                    {
                        parameter.SetValue(cmdlet, new SwitchParameter(true));
                    }
                    else if (i + 1 < args.Length)
                    {
                        // The string is set without type conversion, and ValidateNotNullOrEmpty is
                        // never checked, so an empty value binds here where PowerShell would
                        // reject it.
                        parameter.SetValue(cmdlet, args[++i]);
                    }
                    else
                    {
                        Console.Error.WriteLine("Missing an argument for parameter '" + strName + "'.");
                        return false;
                    }
                }
                else
                {
                    parameter = positional.FirstOrDefault(p => !bound.Contains(p));
                    if (parameter == null)
                    {
                        Console.Error.WriteLine("A positional parameter cannot be found that accepts argument '" + args[i] + "'.");
                        return false;
                    }
                    parameter.SetValue(cmdlet, args[i]);
                }
                bound.Add(parameter);
            }

            foreach (PropertyInfo parameter in parameters)
            {
                // PowerShell prompts for a missing mandatory parameter in an interactive session,
                // while this host reports it and stops.
                if (parameter.GetCustomAttribute<ParameterAttribute>().Mandatory && !bound.Contains(parameter))
                {
                    Console.Error.WriteLine("Missing mandatory parameter '" + parameter.Name + "'.");
                    return false;
                }
            }
            return true;
        }

        static void PrintObject(object item)
        {
            PSObject psObject = item as PSObject;
            if (psObject == null)
            {
                Console.WriteLine(item);
            }
            else
            {
                // Every PSObject prints as name : value lines padded to the longest name.
                // PowerShell shows an object with four or fewer properties and no format data as a
                // table instead.
                int nWidth = psObject.Properties.Select(p => p.Name.Length).DefaultIfEmpty(0).Max();
                foreach (PSPropertyInfo property in psObject.Properties)
                {
                    Console.WriteLine("{0,-" + nWidth + "} : {1}", property.Name, property.Value);
                }
            }
            Console.WriteLine();
        }
    }

    class ConsoleHost : PSHost
    {
        public override PSHostUserInterface UI { get; } = new ConsoleUI();
    }

    class ConsoleUI : PSHostUserInterface
    {
        /// <summary>
        /// Asks on the console until an answer matches a choice's hot key or label; an empty answer,
        /// or the end of standard input, takes the default.
        /// </summary>
        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            Console.WriteLine(caption);
            Console.WriteLine(message);
            string strPrompt = string.Join("  ", choices.Select(c => "[" + HotKey(c) + "] " + c.Label.Replace("&", "")))
                               + "  (default is \"" + HotKey(choices[defaultChoice]) + "\"): ";
            while (true)
            {
                Console.Write(strPrompt);
                string strAnswer = Console.ReadLine();
                if (string.IsNullOrWhiteSpace(strAnswer))
                {
                    Console.WriteLine();
                    return defaultChoice;
                }
                for (int i = 0; i < choices.Count; i++)
                {
                    if (string.Equals(strAnswer.Trim(), HotKey(choices[i]), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(strAnswer.Trim(), choices[i].Label.Replace("&", ""), StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
            }
        }

        static string HotKey(ChoiceDescription choice)
        {
            int nIndex = choice.Label.IndexOf('&');
            return nIndex >= 0 && nIndex + 1 < choice.Label.Length ? choice.Label.Substring(nIndex + 1, 1) : choice.Label;
        }
    }
}
