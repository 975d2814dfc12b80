namespace AppVolumes.Direct.PowerShell
{
    /// <summary>
    /// The request sent to svservice. The field names are the JSON keys that JavaScriptSerializer
    /// writes, the same shape as the anonymous request in LaunchAvPackage.Execute.
    /// </summary>
    public class Vht_Payload
    {
        public string version;
        public string source;
        /// <summary>
        /// The @ lets the keyword params serve as a field name, and the serializer writes it as
        /// "params", the key that svservice reads the body from.
        /// </summary>
        public Vht_Payload_Body @params;

        public Vht_Payload(string version, string source, Vht_Payload_Body @params)
        {
            this.version = version;
            this.source = source;
            this.@params = @params;
        }
    }

    /// <summary>
    /// json_based and args hold one body and one spec, or an array of each for a swap.
    /// </summary>
    public class Vht_Payload_Body
    {
        public string version;
        public bool changedrives;
        public object json_based;
        public object args;

        public Vht_Payload_Body(string version, bool changedrives, object json_based, object args)
        {
            this.version = version;
            this.changedrives = changedrives;
            this.json_based = json_based;
            this.args = args;
        }
    }

    public class Vht_Uninstall_Payload_Body
    {
        public string package_path;
        public string action;
        public string type;
        public string appstack;

        public Vht_Uninstall_Payload_Body(string package_path, string action, string type, string appstack)
        {
            this.package_path = package_path;
            this.action = action;
            this.type = type;
            this.appstack = appstack;
        }
    }

    public class Vht_Install_Payload_Body : Vht_Uninstall_Payload_Body
    {
        public string publisher;

        public Vht_Install_Payload_Body(string package_path, string action, string type, string appstack, string publisher)
            : base(package_path, action, type, appstack)
        {
            this.publisher = publisher;
        }
    }

    /// <summary>
    /// Serializes exactly like the uninstall body; only the class differs.
    /// </summary>
    public class Vht_Swap_Payload_Body : Vht_Uninstall_Payload_Body
    {
        public Vht_Swap_Payload_Body(string package_path, string action, string type, string appstack)
            : base(package_path, action, type, appstack) { }
    }

    public class Vht_Uninstall_Payload_Spec
    {
        public string msiexec_flags;
        public string type;
        public string appstack;
        public string app_id;
        public string appproductid;
        public string cleanupappid;

        public Vht_Uninstall_Payload_Spec(string msiexec_flags, string type, string appstack, string app_id, string appproductid, string cleanupappid)
        {
            this.msiexec_flags = msiexec_flags;
            this.type = type;
            this.appstack = appstack;
            this.app_id = app_id;
            this.appproductid = appproductid;
            this.cleanupappid = cleanupappid;
        }
    }

    public class Vht_Install_Payload_Spec : Vht_Uninstall_Payload_Spec
    {
        public Vht_Payload_Metadata config;

        public Vht_Install_Payload_Spec(string msiexec_flags, string type, string appstack, string app_id, string appproductid, string cleanupappid, Vht_Payload_Metadata config)
            : base(msiexec_flags, type, appstack, app_id, appproductid, cleanupappid)
        {
            this.config = config;
        }
    }

    /// <summary>
    /// Keeps the install spec's config, so the new package's metadata path reaches the mount half
    /// of a swap.
    /// </summary>
    public class Vht_Swap_Payload_Spec : Vht_Install_Payload_Spec
    {
        public Vht_Swap_Payload_Spec(string msiexec_flags, string type, string appstack, string app_id, string appproductid, string cleanupappid, Vht_Payload_Metadata config)
            : base(msiexec_flags, type, appstack, app_id, appproductid, cleanupappid, config) { }
    }

    public class Vht_Payload_Metadata
    {
        public string datafilepath;

        public Vht_Payload_Metadata(string datafilepath)
        {
            this.datafilepath = datafilepath;
        }
    }
}
