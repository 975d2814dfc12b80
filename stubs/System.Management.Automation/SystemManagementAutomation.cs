// Stand-in for System.Management.Automation, PowerShell's engine, which NuGet serves only for
// .NET 7 and later. It holds the types and members that the module's cmdlets call, and what
// stubs/pshost needs to hand a cmdlet its SessionState and Host and to collect its output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation.Host;

namespace System.Management.Automation
{
    public enum ConfirmImpact { None, Low, Medium, High }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CmdletAttribute : Attribute
    {
        public CmdletAttribute(string verbName, string nounName)
        {
            VerbName = verbName;
            NounName = nounName;
        }

        public string VerbName { get; }
        public string NounName { get; }
        public ConfirmImpact ConfirmImpact { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ParameterAttribute : Attribute
    {
        public bool Mandatory { get; set; }
        public int Position { get; set; } = int.MinValue;
        public string HelpMessage { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ValidateNotNullOrEmptyAttribute : Attribute { }

    public struct SwitchParameter
    {
        public SwitchParameter(bool isPresent)
        {
            IsPresent = isPresent;
        }

        public bool IsPresent { get; }
    }

    public static class VerbsLifecycle
    {
        public const string Install = "Install";
        public const string Uninstall = "Uninstall";
    }

    public static class VerbsCommon
    {
        public const string Swap = "Swap";
    }

    public abstract class Cmdlet
    {
        private List<object> output;

        protected virtual void BeginProcessing() { }
        protected virtual void ProcessRecord() { }
        protected virtual void EndProcessing() { }

        public void WriteObject(object sendToPipeline)
        {
            output.Add(sendToPipeline);
        }

        /// <summary>
        /// Runs the cmdlet once and returns what it wrote with WriteObject.
        /// </summary>
        public IEnumerable Invoke()
        {
            // PowerShell's Cmdlet.Invoke throws for a class derived from PSCmdlet, while this stub
            // runs such a cmdlet anyway.
            output = new List<object>();
            BeginProcessing();
            ProcessRecord();
            EndProcessing();
            return output;
        }
    }

    public abstract class PSCmdlet : Cmdlet
    {
        /// <summary>
        /// Settable here so that a host can hand one in. In PowerShell, SessionState and Host are
        /// read-only and supplied by the engine.
        /// </summary>
        public SessionState SessionState { get; set; }
        public PSHost Host { get; set; }
    }

    public class SessionState
    {
        public PathIntrinsics Path { get; } = new PathIntrinsics();
    }

    public class PathIntrinsics
    {
        /// <summary>
        /// Resolves a file-system path against the current folder and returns it
        /// provider-qualified, with its plain file-system form; throws when nothing is there.
        /// </summary>
        public Collection<PathInfo> GetResolvedPSPathFromPSPath(string path)
        {
            // Unlike PowerShell, this resolves against the process's current folder, expands no
            // wildcards and gives at most one result. A missing path throws FileNotFoundException
            // rather than ItemNotFoundException.
            string fullPath = System.IO.Path.GetFullPath(path);
            if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
            {
                throw new FileNotFoundException("Cannot find path '" + fullPath + "' because it does not exist.", fullPath);
            }
            return new Collection<PathInfo> { new PathInfo("Microsoft.PowerShell.Core\\FileSystem::" + fullPath, fullPath) };
        }
    }

    public sealed class PathInfo
    {
        public PathInfo(string path, string providerPath)
        {
            Path = path;
            ProviderPath = providerPath;
        }

        public string Path { get; }
        public string ProviderPath { get; }
    }

    public abstract class PSPropertyInfo
    {
        public string Name { get; protected set; }
        public object Value { get; protected set; }
    }

    public class PSNoteProperty : PSPropertyInfo
    {
        public PSNoteProperty(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    public class PSObject
    {
        public Collection<PSPropertyInfo> Properties { get; } = new Collection<PSPropertyInfo>();
    }
}

namespace System.Management.Automation.Host
{
    public class ChoiceDescription
    {
        public ChoiceDescription(string label)
        {
            Label = label;
        }

        public string Label { get; }
    }

    public abstract class PSHost
    {
        public abstract PSHostUserInterface UI { get; }
    }

    public abstract class PSHostUserInterface
    {
        public abstract int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice);
    }
}

namespace System.Management.Automation.Runspaces
{
    public abstract class Runspace { }
}
