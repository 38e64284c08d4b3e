/*
 * Finds registry entries whose target file no longer exists on disk, and deletes them after saving
 * each key with reg.exe. Scan runs a series of walkers over uninstall entries, shared DLLs, App
 * Paths, Run keys, the MUI cache and fonts. Each walker turns a command or path into a file path,
 * usually through TargetOf, and checks it with Missing, which gives true only when every check it
 * makes points to real absence. Fix exports each distinct key to a numbered .reg file in a
 * timestamped folder before deleting it, and Restore imports that folder again in name order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace OptiCare
{
    internal static class RegEngine
    {
        // Hôtes d'exécution : un fichier réellement absent après leur nom ne prouve RIEN.
        private static readonly string[] Hosts = { "rundll32", "msiexec", "cmd", "powershell", "pwsh",
            "wscript", "cscript", "explorer", "regsvr32", "mshta", "conhost" };
        /// <summary>
        /// Every key is opened in the 64-bit view, so the WOW6432Node paths in Scan name the 32-bit
        /// branch explicitly, even when this runs as a 32-bit process.
        /// </summary>
        private static RegistryKey Base(RegistryHive h) { return RegistryKey.OpenBaseKey(h, RegistryView.Registry64); }

        public static string BackupRoot
        {
            // Reading the property also creates the folder, so callers can write to it at once.
            get { var d = Path.Combine(Sys.DataDir, "Sauvegardes registre"); Directory.CreateDirectory(d); return d; }
        }

        // ============ CIBLE D'UNE COMMANDE ==========================================
        public static string TargetOf(string cmd)
        {
            try
            {
                // A null result means "no provable target", and Missing(null) returns false, so
                // the entry is never reported.
                if (string.IsNullOrWhiteSpace(cmd)) return null;
                // Borne au *.exe : les /i, /s et arguments qui suivent n'appartiennent pas au chemin.
                string s = Environment.ExpandEnvironmentVariables(cmd.Trim()), p;
                if (s.StartsWith("\""))
                {
                    int e = s.IndexOf('"', 1); if (e < 0) return null;
                    p = s.Substring(1, e - 1);
                }
                else
                {
                    // Unquoted, the path runs to the first ".exe", so C:\Tools\setup.exe /i
                    // becomes C:\Tools\setup.exe.
                    int ex = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    if (ex >= 0) p = s.Substring(0, ex + 4);
                    else
                    {
                        // Folder names may hold spaces: as Windows does, the path ends at the first
                        // space whose prefix names a file, or is the whole command when that names
                        // one; else the first space ends it.
                        int sp = s.IndexOf(' ');
                        // Example: for C:\My Tools\run.bat -q, the prefix "C:\My" is not a file,
                        // but "C:\My Tools\run.bat" is, so sp moves to the space after it. If
                        // there is no space, sp is -1 and the loop never runs.
                        for (int n = sp; n > 0; n = s.IndexOf(' ', n + 1)) if (File.Exists(s.Substring(0, n))) { sp = n; break; }
                        p = sp > 0 && !File.Exists(s) ? s.Substring(0, sp) : s;
                    }
                }
                p = p.Trim();
                // Only drive-absolute paths such as C:\... pass. Relative, UNC or malformed paths
                // give null and are never reported.
                if (p.Length < 3 || p[1] != ':' || p[2] != '\\') return null;
                // Runner commun d'applications COMPLÈTES : un fichier absent après lui ne prouve rien.
                if (Array.Exists(Hosts, n => string.Equals(Path.GetFileNameWithoutExtension(p), n,
                    StringComparison.OrdinalIgnoreCase))) return null;
                // Any exception while parsing, such as from Substring, also ends in null through
                // the catch below.
                return p;
            }
            catch { return null; }
        }

        // ============ FICHIER VRAIMENT ABSENT, PAS DÉMONTÉ =========================
        public static bool Missing(string path)
        {
            // Every doubtful case below returns false, so an entry is reported only when all the
            // checks agree that the file is gone.
            if (path == null) return false;
            try
            {
                if (File.Exists(path) || Directory.Exists(path)) return false;
                // AppX : chemin réel variable, jamais interrogeable.
                if (path.IndexOf("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                // Éditions 64 bits : un processus 32 bits verrait tout system32 en manquant.
                string alt = System.Text.RegularExpressions.Regex.Replace(path,
                    @"\\system32\\", Environment.Is64BitProcess ? @"\SysWOW64\" : @"\Sysnative\", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Checks the same path under SysWOW64 as well (under Sysnative, the real system32,
                // for a 32-bit process, whose system32 is SysWOW64), and finds the file if it
                // exists in either place.
                if (alt != path && (File.Exists(alt) || Directory.Exists(alt))) return false;
                // Lecteur absent ou non fixe, ou dossier parent illisible : on ne conclut pas à l'absence.
                string root = Path.GetPathRoot(path);
                // The drive's root must exist, so a path on an unplugged or unknown drive is not
                // reported.
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return false;
                var di = new DriveInfo(root);
                // Removable, network and optical drives are excluded. Only fixed disks can prove
                // absence.
                if (di.DriveType != DriveType.Fixed) return false;
                string parent = Path.GetDirectoryName(path);
                // Walks up to the nearest ancestor folder that exists, e.g. from C:\A\B\c.exe to
                // C:\A when B is gone.
                while (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                    parent = Path.GetDirectoryName(parent);
                if (string.IsNullOrEmpty(parent)) return false;
                // If that ancestor cannot be listed, for example because access is denied, absence
                // is not concluded.
                try { Directory.GetFileSystemEntries(parent); }
                catch { return false; }
                return true;
            }
            catch { return false; }
        }

        // ============ SCAN ==========================================================
        public static List<RegIssue> Scan(IProgress<string> prog)
        {
            // prog is called directly and must not be null. Every walker catches its own
            // exceptions, so an unreadable branch only drops that branch's findings, and later
            // steps still run.
            var L = new List<RegIssue>();
            var HCU = RegistryHive.CurrentUser; var HLM = RegistryHive.LocalMachine;

            prog.Report("Registre : programmes désinstallés…");
            Uninstall(L, HLM, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            Uninstall(L, HLM, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
            Uninstall(L, HCU, @"Software\Microsoft\Windows\CurrentVersion\Uninstall");

            prog.Report("Registre : DLL partagées…");
            SharedDlls(L, @"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs");
            SharedDlls(L, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\SharedDLLs");

            prog.Report("Registre : chemins d'applications…");
            AppPaths(L, HLM, @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths");
            AppPaths(L, HLM, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths");
            AppPaths(L, HCU, @"Software\Microsoft\Windows\CurrentVersion\App Paths");

            prog.Report("Registre : démarrage…");
            RunKey(L, HCU, @"Software\Microsoft\Windows\CurrentVersion\Run");
            RunKey(L, HLM, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
            RunKey(L, HLM, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run");

            prog.Report("Registre : cache MUI…");
            MuiCache(L, @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache");

            prog.Report("Registre : polices…");
            Fonts(L, HLM, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts");
            Fonts(L, HCU, @"Software\Microsoft\Windows NT\CurrentVersion\Fonts");

            return L;
        }

        // Uninstall : on ne supprime QUE si la cible est introuvable ET vraiment absente
        // (pas démontée, pas package AppX). Les entrées MSI (UninstallString = msiexec) sont exclues.
        private static void Uninstall(List<RegIssue> L, RegistryHive h, string path)
        {
            try
            {
                using (var k = Base(h).OpenSubKey(path))
                {
                    if (k == null) return;
                    foreach (var sub in k.GetSubKeyNames())
                        // One unreadable entry is passed over alone, not with the rest of its branch.
                        try
                        {
                            using (var sk = k.OpenSubKey(sub))
                            {
                                if (sk == null) continue;
                                string name = sk.GetValue("DisplayName") as string;
                                string cmd = sk.GetValue("UninstallString") as string;
                                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(cmd)) continue;
                                // MSI entries are skipped outright. Their command names msiexec,
                                // which TargetOf would map to null anyway.
                                if (cmd.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                string t = RegEngine.TargetOf(cmd);
                                // The uninstaller must be truly missing, and then the
                                // InstallLocation check below must also fail, before the key is
                                // listed.
                                if (!RegEngine.Missing(t)) continue;
                                string loc = sk.GetValue("InstallLocation") as string;
                                if (!string.IsNullOrWhiteSpace(loc))
                                {
                                    // An existing install folder keeps the entry. An unparsable
                                    // location also keeps it, through the catch.
                                    try { if (Directory.Exists(Environment.ExpandEnvironmentVariables(loc.Trim().Trim('"')))) continue; }
                                    catch { continue; }
                                }
                                // DeleteKey makes Fix remove the whole subkey tree instead of a
                                // single value.
                                L.Add(new RegIssue { Category = "Programme désinstallé", Hive = h,
                                    Key = path + "\\" + sub, DeleteKey = true, Detail = name + " — désinstalleur introuvable" });
                            }
                        }
                        catch { }
                }
            }
            catch { }
        }

        private static void SharedDlls(List<RegIssue> L, string path)
        {
            try
            {
                using (var k = Base(RegistryHive.LocalMachine).OpenSubKey(path))
                {
                    if (k == null) return;
                    // Under SharedDLLs, the value names themselves are the file paths, so only the
                    // name is expanded and checked.
                    foreach (var v in k.GetValueNames())
                        if (RegEngine.Missing(Environment.ExpandEnvironmentVariables(v)))
                            L.Add(new RegIssue { Category = "DLL partagée manquante", Hive = RegistryHive.LocalMachine, Key = path, Value = v, Detail = "Fichier introuvable" });
                }
            }
            catch { }
        }

        private static void AppPaths(List<RegIssue> L, RegistryHive h, string path)
        {
            try
            {
                using (var k = Base(h).OpenSubKey(path))
                {
                    if (k == null) return;
                    // Unlike Uninstall, there is no try per subkey here, so an exception on one
                    // subkey ends the walk of this whole App Paths key.
                    foreach (var sub in k.GetSubKeyNames())
                        using (var sk = k.OpenSubKey(sub))
                        {
                            if (sk == null) continue;
                            // The default value holds the executable path. It is used as a plain
                            // path, unquoted and expanded, without TargetOf.
                            string v = sk.GetValue("") as string; if (string.IsNullOrWhiteSpace(v)) continue;
                            string p = Environment.ExpandEnvironmentVariables(v.Trim().Trim('"'));
                            if (RegEngine.Missing(p))
                                L.Add(new RegIssue { Category = "Chemin d'application", Hive = h, Key = path + "\\" + sub, DeleteKey = true, Detail = p + " introuvable" });
                        }
                }
            }
            catch { }
        }

        private static void RunKey(List<RegIssue> L, RegistryHive h, string path)
        {
            try
            {
                using (var k = Base(h).OpenSubKey(path))
                {
                    if (k == null) return;
                    foreach (var v in k.GetValueNames())
                    {
                        // A value that is not a string gives null, which TargetOf and Missing pass
                        // over.
                        string t = RegEngine.TargetOf(k.GetValue(v) as string);
                        if (RegEngine.Missing(t))
                            L.Add(new RegIssue { Category = "Démarrage invalide", Hive = h, Key = path, Value = v, Detail = t + " introuvable" });
                    }
                }
            }
            catch { }
        }

        private static void MuiCache(List<RegIssue> L, string path)
        {
            try
            {
                using (var k = Base(RegistryHive.CurrentUser).OpenSubKey(path))
                {
                    if (k == null) return;
                    foreach (var v in k.GetValueNames())
                    {
                        // Names starting with "@" are resource references, not file paths, and are
                        // skipped.
                        if (v.StartsWith("@")) continue;
                        // Value names look like C:\x\app.exe.FriendlyAppName. Cutting after the
                        // first ".exe" gives C:\x\app.exe.
                        int i = v.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                        if (i < 0) continue;
                        string file = v.Substring(0, i + 4);
                        if (RegEngine.Missing(file))
                            L.Add(new RegIssue { Category = "Cache MUI obsolète", Hive = RegistryHive.CurrentUser, Key = path, Value = v, Detail = file + " introuvable" });
                    }
                }
            }
            catch { }
        }

        private static void Fonts(List<RegIssue> L, RegistryHive h, string path)
        {
            // Both folders are resolved once per call and are used only for font entries that hold
            // a bare file name.
            string sysDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
            string userDir = Environment.ExpandEnvironmentVariables(@"%LOCALAPPDATA%\Microsoft\Windows\Fonts");
            try
            {
                using (var k = Base(h).OpenSubKey(path))
                {
                    if (k == null) return;
                    foreach (var v in k.GetValueNames())
                    {
                        string file = k.GetValue(v) as string;
                        if (string.IsNullOrWhiteSpace(file)) continue;
                        file = Environment.ExpandEnvironmentVariables(file);
                        bool missing;
                        // A drive path goes through Missing. A bare name such as arial.ttf counts
                        // as missing only when it is in neither the Windows Fonts folder nor the
                        // user's local Fonts folder, with no drive or parent checks.
                        if (file.Length > 2 && file[1] == ':') missing = RegEngine.Missing(file);
                        else missing = !File.Exists(Path.Combine(sysDir, file)) && !File.Exists(Path.Combine(userDir, file));
                        if (missing) L.Add(new RegIssue { Category = "Police introuvable", Hive = h, Key = path, Value = v, Detail = file });
                    }
                }
            }
            catch { }
        }

        // Argument de ligne de commande entre guillemets, guillemets internes échappés.
        private static string Arg(string s)
        {
            // Each quote gets a backslash in front, and any backslashes just before it are
            // doubled, so the quote stays literal inside the argument.
            s = System.Text.RegularExpressions.Regex.Replace(s, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they do not escape the closing quote, e.g. C:\a\
            // becomes "C:\a\\".
            return "\"" + System.Text.RegularExpressions.Regex.Replace(s, @"(\\+)$", "$1$1") + "\"";
        }

        // ============ CORRECTION =====================================================
        public static int Fix(List<RegIssue> items, out int failed, out string backupDir)
        {
            failed = 0;
            // The timestamp down to the second names the folder. Restore later receives this path.
            backupDir = Path.Combine(BackupRoot, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
            Directory.CreateDirectory(backupDir);
            // Caches one export result per FullKey, compared case-insensitively, so several values
            // under one key export it only once. A failed export then fails every item on that
            // key.
            var done = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            int n = 0, fixedOk = 0;
            foreach (var it in items)
            {
                string fk = it.FullKey;
                bool ok;
                // n counts exports, not items, which gives files 001.reg, 002.reg and so on in the
                // order the keys were first met.
                if (!done.TryGetValue(fk, out ok))
                {
                    string r = Path.Combine(backupDir, (++n).ToString("000") + ".reg");
                    // /reg:64 exports the 64-bit view that the deletion below writes, from a
                    // 32-bit process too.
                    ok = Sys.RunHidden("reg.exe", "export " + Arg(fk) + " " + Arg(r) + " /y /reg:64") == 0;
                    done[fk] = ok;
                }
                // Nothing is deleted unless its key was exported with exit code 0.
                if (!ok) { failed++; continue; }
                try
                {
                    if (it.DeleteKey)
                    {
                        // Splits the key into its parent and last segment. A missing parent makes
                        // p null, and the exception is counted as a failure.
                        int s = it.Key.LastIndexOf('\\');
                        using (var p = Base(it.Hive).OpenSubKey(it.Key.Substring(0, s), true))
                            p.DeleteSubKeyTree(it.Key.Substring(s + 1), false);
                    }
                    else
                        using (var k = Base(it.Hive).OpenSubKey(it.Key, true)) k.DeleteValue(it.Value, false);
                    fixedOk++;
                }
                catch { failed++; }
            }
            // If no .reg file was written, the empty folder is removed and backupDir comes back
            // null.
            if (Directory.GetFiles(backupDir).Length == 0) { try { Directory.Delete(backupDir); } catch { } backupDir = null; }
            return fixedOk;
        }

        // ============ RESTAURATION ===================================================
        public static int Restore(string dir, out int failed)
        {
            failed = 0; int n = 0;
            // The zero-padded names make this sort match the export order.
            foreach (var f in Directory.GetFiles(dir, "*.reg").OrderBy(x => x))
            {
                // /reg:64 writes into the same 64-bit view that Fix exported and deleted from.
                // Each nonzero exit code counts as one failure, and the return value is the number
                // of files imported.
                if (Sys.RunHidden("reg.exe", "import \"" + f + "\" /reg:64") == 0) n++; else failed++;
            }
            return n;
        }
    }
}
