using Microsoft.Win32;

namespace OptiCare
{
    /// <summary>One registry entry that points at something that no longer exists.</summary>
    class RegIssue
    {
        public string Category, Key, Value, Detail;
        public RegistryHive Hive;
        public bool DeleteKey;           // remove the whole key, not just the value
        /// <summary>
        /// Every hive other than LocalMachine is shown as HKCU.
        /// </summary>
        public string HiveName { get { return Hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU"; } }
        public string FullKey { get { return HiveName + "\\" + Key; } }
    }
}
