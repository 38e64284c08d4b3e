/*
 * Gathers the programs that start at logon from three Run registry keys and the two Startup
 * folders into StartupItem records, then reads each item's state from Explorer's StartupApproved
 * data and the company name of its target file. Disabling or enabling never touches the Run value
 * or the shortcut itself: SetEnabled only writes the StartupApproved value that Hive, ApprovedSub
 * and ApprovedName point to, so an item must come from List, which fills those fields, before it
 * is passed there. Failures while reading a key or folder are swallowed, so an unreadable source
 * simply contributes no items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace OptiCare
{
    /// <summary>
    /// Hive, ApprovedSub and ApprovedName locate the item's StartupApproved value; RunKey is set
    /// only for registry entries and FilePath only for Startup folder entries.
    /// </summary>
    internal class StartupItem
    {
        public string Name, Command, Location, Publisher, Target;
        public RegistryHive Hive;
        public string RunKey, FilePath, ApprovedSub, ApprovedName;
        public bool Enabled;
    }

    internal static class StartupEngine
    {
        private const string ApprovedRoot = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
        /// <summary>
        /// The 64-bit view is opened so that the plain SOFTWARE path reads the 64-bit Run key and
        /// the WOW6432Node path reads the 32-bit one, instead of both being redirected for a 32-bit
        /// process.
        /// </summary>
        private static RegistryKey Base(RegistryHive h) { return RegistryKey.OpenBaseKey(h, RegistryView.Registry64); }

        public static List<StartupItem> List()
        {
            var L = new List<StartupItem>();
            AddRun(L, RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", "Run", "Registre (utilisateur)");
            AddRun(L, RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "Run", "Registre (tous)");
            // Entries of the 32-bit Run key are approved under the "Run32" subkey, not "Run",
            // which is why ApprovedSub differs here.
            AddRun(L, RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Run32", "Registre 32 bits");
            AddFolder(L, Environment.GetFolderPath(Environment.SpecialFolder.Startup), RegistryHive.CurrentUser, "Dossier Démarrage (utilisateur)");
            AddFolder(L, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), RegistryHive.LocalMachine, "Dossier Démarrage (commun)");
            // Enabled and Publisher are filled only after every source has been read; if the
            // target is missing or has no version info, Publisher stays null.
            foreach (var it in L)
            {
                it.Enabled = IsEnabled(it);
                try { if (it.Target != null && File.Exists(it.Target)) it.Publisher = System.Diagnostics.FileVersionInfo.GetVersionInfo(it.Target).CompanyName; }
                catch { }
            }
            return L;
        }

        private static void AddRun(List<StartupItem> L, RegistryHive h, string path, string sub, string loc)
        {
            try
            {
                using (var k = Base(h).OpenSubKey(path))
                {
                    if (k == null) return;
                    foreach (var v in k.GetValueNames())
                    {
                        // The unnamed default value of a Run key is not a startup entry and is
                        // skipped.
                        if (v.Length == 0) continue;
                        // A value that is not a string, such as a binary one, gives an empty
                        // command instead of an exception.
                        string cmd = k.GetValue(v) as string ?? "";
                        L.Add(new StartupItem { Name = v, Command = cmd, Location = loc, Hive = h, RunKey = path,
                            ApprovedSub = sub, ApprovedName = v, Target = RegEngine.TargetOf(cmd) });
                    }
                }
            }
            catch { }
        }

        private static void AddFolder(List<StartupItem> L, string dir, RegistryHive h, string loc)
        {
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                foreach (var f in Directory.GetFiles(dir))
                {
                    // desktop.ini only holds folder display settings and is not a program to
                    // start.
                    var name = Path.GetFileName(f); if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    string target = f;
                    // When the shortcut cannot be resolved, the .lnk path itself serves as target.
                    if (f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                        target = ShortcutTarget(f) ?? f;
                    // ApprovedName keeps the extension (for example "App.lnk") because
                    // StartupApproved values for folder items are named by file name, while Name
                    // drops it for display.
                    L.Add(new StartupItem { Name = Path.GetFileNameWithoutExtension(f), Command = target, Location = loc, Hive = h,
                        FilePath = f, ApprovedSub = "StartupFolder", ApprovedName = name, Target = target });
                }
            }
            catch { }
        }

        // Cible d'un raccourci : OBLIGATOIRE pour juger le chemin de destination et non le .lnk
        // lui-même (les raccourcis du dossier Démarrage existent toujours).
        public static string ShortcutTarget(string lnk)
        {
            try
            {
                // WScript.Shell is reached by late-bound COM; where the ProgID is not registered,
                // t is null, CreateInstance throws and the catch returns null.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                string p = (string)sc.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, sc, null);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sc);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
                return string.IsNullOrEmpty(p) ? null : p;
            }
            catch { return null; }
        }

        private static bool IsEnabled(StartupItem it)
        {
            try
            {
                using (var k = Base(it.Hive).OpenSubKey(ApprovedRoot + it.ApprovedSub))
                {
                    // A missing StartupApproved key or value means the item was never switched
                    // off, so it counts as enabled.
                    if (k == null) return true;
                    var v = k.GetValue(it.ApprovedName) as byte[];
                    if (v == null || v.Length == 0) return true;
                    // Only bit 0 of the first byte matters: 0x03 gives 3 & 1 = 1, so disabled;
                    // 0x02 gives 0, so enabled.
                    return (v[0] & 1) == 0;
                }
            }
            catch { return true; }
        }

        public static void SetEnabled(StartupItem it, bool enable)
        {
            // The value is 12 bytes: byte 0 holds the flag read by IsEnabled, and when disabling,
            // bytes 4 to 11 hold the current time as a Windows file time; enabling leaves bytes 1
            // to 11 zero.
            var data = new byte[12];
            data[0] = enable ? (byte)0x02 : (byte)0x03;
            if (!enable) BitConverter.GetBytes(DateTime.Now.ToFileTime()).CopyTo(data, 4);
            // CreateSubKey creates the StartupApproved subkey if it is absent; writing under
            // LocalMachine can throw without admin rights, and nothing here catches it.
            using (var k = Base(it.Hive).CreateSubKey(ApprovedRoot + it.ApprovedSub))
                k.SetValue(it.ApprovedName, data, RegistryValueKind.Binary);
            // Enabled changes only after the registry write succeeded, so an exception leaves the
            // item's state as it was.
            it.Enabled = enable;
        }
    }
}
