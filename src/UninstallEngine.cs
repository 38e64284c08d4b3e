/*
 * Lists installed programs from three uninstall registry locations, starts a program's own
 * uninstaller, then looks for what it left behind and deletes the leftovers the caller passes in.
 * FindLeftovers turns the display name, install folder and publisher into candidate names. It then
 * tests folders named after them under common roots, shortcuts that point into the install folder,
 * and registry keys with those names. SafeFolder and the Generic word list keep shared folders and
 * other programs' folders out. Remove sends files and folders to the Recycle Bin and hands
 * registry keys to RegEngine.Fix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace OptiCare
{
    /// <summary>
    /// Hive and KeyPath locate the entry's uninstall key, which StillInstalled reopens and the
    /// leftover scan can include; SizeKb is 0 when EstimatedSize is absent or unreadable.
    /// </summary>
    class InstalledApp
    {
        public string Name, Publisher, Version, Location, Uninstall, KeyPath, InstallDate;
        public RegistryHive Hive;
        public long SizeKb;
    }

    /// <summary>
    /// Kind is "Dossier", "Raccourci" or "Clé de registre" as set by FindLeftovers. Size is filled
    /// only for folders, and Hive and RegKey only for registry keys, whose Path holds the HKLM\ or
    /// HKCU\ display form.
    /// </summary>
    class Leftover
    {
        public string Kind, Path;
        public long Size;
        public RegistryHive Hive;
        public string RegKey;
    }

    static class UninstallEngine
    {
        /// <summary>
        /// U32 names the WOW6432Node branch explicitly because Base always opens the 64-bit view.
        /// </summary>
        const string U64 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        const string U32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        const string UCU = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        static RegistryKey Base(RegistryHive h) { return RegistryKey.OpenBaseKey(h, RegistryView.Registry64); }

        public static List<InstalledApp> List()
        {
            var list = new List<InstalledApp>();
            Read(list, RegistryHive.LocalMachine, U64);
            Read(list, RegistryHive.LocalMachine, U32);
            Read(list, RegistryHive.CurrentUser, UCU);

            // Un même logiciel peut apparaître deux fois (une entrée 64 bits et une
            // 32 bits). On ne conserve qu'une fiche par nom + version.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unique = new List<InstalledApp>();
            // The first entry read wins, so the 64-bit machine entry is kept over the 32-bit and
            // per-user ones. The key is name plus version, so two versions of one program both
            // stay.
            foreach (var a in list)
                if (seen.Add(a.Name + "|" + a.Version)) unique.Add(a);

            // Sorted by name in the current culture, ignoring case.
            return unique.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        static void Read(List<InstalledApp> L, RegistryHive h, string path)
        {
            try
            {
                using (var root = Base(h).OpenSubKey(path))
                {
                    // An unreadable or missing root leaves the list as it was.
                    if (root == null) return;
                    foreach (string sub in root.GetSubKeyNames())
                    {
                        // One unreadable entry or malformed value leaves out that program alone.
                        try
                        {
                            using (var k = root.OpenSubKey(sub))
                            {
                                if (k == null) continue;
                                string name = k.GetValue("DisplayName") as string;
                                string un = k.GetValue("UninstallString") as string;
                                // Entries without a display name or an uninstall command are not
                                // listed.
                                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(un)) continue;
                                // Le même exclu que Windows lui-même
                                if (Convert.ToInt32(k.GetValue("SystemComponent", 0)) == 1) continue;
                                // Entries with ParentKeyName, or whose release type contains
                                // Update or Hotfix, are also skipped.
                                if (k.GetValue("ParentKeyName") != null) continue;
                                string rt = k.GetValue("ReleaseType") as string ?? "";
                                if (rt.IndexOf("Update", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                if (rt.IndexOf("Hotfix", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                                var a = new InstalledApp
                                {
                                    Name = name.Trim(),
                                    Publisher = (k.GetValue("Publisher") as string ?? "").Trim(),
                                    Version = k.GetValue("DisplayVersion") as string ?? "",
                                    Location = (k.GetValue("InstallLocation") as string ?? "").Trim().Trim('"'),
                                    Uninstall = un.Trim(),
                                    InstallDate = k.GetValue("InstallDate") as string ?? "",
                                    Hive = h,
                                    KeyPath = path + "\\" + sub
                                };
                                // A value that cannot be converted leaves SizeKb at 0.
                                try { a.SizeKb = Convert.ToInt64(k.GetValue("EstimatedSize", 0)); } catch { }
                                L.Add(a);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// True while the uninstall key still exists; a read error counts as no longer installed.
        /// </summary>
        public static bool StillInstalled(InstalledApp a)
        {
            try
            {
                using (var k = Base(a.Hive).OpenSubKey(a.KeyPath))
                    return k != null;
            }
            catch { return false; }
        }

        /// <summary>Lance le désinstalleur officiel du logiciel.</summary>
        public static System.Diagnostics.Process Run(InstalledApp a)
        {
            string exe, args;
            string t = Environment.ExpandEnvironmentVariables(a.Uninstall);
            // An msiexec command containing a 36-character product code in braces becomes msiexec
            // /x with that code, and its other switches are dropped.
            var m = System.Text.RegularExpressions.Regex.Match(t, @"\{[0-9A-Fa-f\-]{36}\}");

            if (t.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0 && m.Success)
            {
                exe = "msiexec.exe";
                args = "/x " + m.Value;
            }
            else if (t.StartsWith("\""))
            {
                // Quoted form: the executable is between the first two quotes and the rest is
                // arguments. A missing closing quote returns null, as a start that fails does.
                int e = t.IndexOf('"', 1);
                if (e < 0) return null;
                exe = t.Substring(1, e - 1);
                args = t.Substring(e + 1).Trim();
            }
            else
            {
                // Chemin non protégé (souvent des chemins contenant des espaces
                // comme "C:\Program Files\...\unins000.exe")
                int p = t.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (p >= 0) { exe = t.Substring(0, p + 4); args = t.Substring(p + 4).Trim(); }
                else
                {
                    int sp = t.IndexOf(' ');
                    exe = sp > 0 ? t.Substring(0, sp) : t;
                    args = sp > 0 ? t.Substring(sp + 1) : "";
                }
            }

            // UseShellExecute must be true for the runas verb set below to take effect.
            var psi = new System.Diagnostics.ProcessStartInfo(exe, args) { UseShellExecute = true };
            try
            {
                // Ces désinstalleurs d'InstallShield analysent leur propre nom :
                // sans ce répertoire de travail ils affichent « À propos de ».
                string wd = System.IO.Path.GetDirectoryName(exe);
                // The working directory is set only when the program's folder exists; a path
                // GetDirectoryName rejects is ignored.
                if (System.IO.Directory.Exists(wd)) psi.WorkingDirectory = wd;
            }
            catch { }                          // la désinstallation d'un programme
                                               // per-user est portée par HKCU :
                                               // l'élever élimine sa propre clé.
            if (a.Hive == RegistryHive.LocalMachine && !Sys.IsAdmin)
                psi.Verb = "runas";
            // A Win32Exception, such as a refused elevation prompt or a missing program, returns
            // null.
            try { return System.Diagnostics.Process.Start(psi); }
            catch (System.ComponentModel.Win32Exception) { return null; } // UAC refusé
        }

        /// <summary>Le désinstalleur du logiciel est-il encore en place ?</summary>
        public static bool UninstallerExists(InstalledApp a)
        {
            // Any command mentioning msiexec counts as present; otherwise the path
            // RegEngine.TargetOf extracts must not be reported missing.
            if (a.Uninstall.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0)
                return true; // moteur Windows — il est toujours là
            return !RegEngine.Missing(RegEngine.TargetOf(a.Uninstall));
        }

        /// <summary>
        /// Words too common to identify one program. A candidate name, folder name or publisher
        /// equal to one of them, ignoring case, is never used to find leftovers.
        /// </summary>
        static readonly HashSet<string> Generic = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "microsoft", "windows", "common files", "program files", "programdata",
            "google", "intel", "nvidia", "amd", "adobe", "apple", "java",
            "temp", "packages", "system32", "drivers", "users", "public", "default",
            "classes", "policies", "wow6432node", "clients", "registeredapplications",
            "microsoft corporation", "application data", "local", "roaming", "mozilla",
            "software", "update", "updater", "setup", "installer", "app", "apps",
            "tools", "data", "cache", "logs", "microsoft shared", "windowsapps",
            "start menu", "programs", "startup", "desktop", "documents", "downloads"
        };

        static string CleanName(string s)
        {
            // 7-Zip 23.01 (x64) -> 7-Zip ; Notepad++ 8.9.5 -> Notepad++
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s*\((x64|x86|64-bit|32-bit|64 bits|32 bits)\)",
                                                              "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Removes a dotted version number that follows a space, dash or underscore, and
            // everything after it: "App-v2.1 Beta" becomes "App". A number with no dot, as in "App
            // 2024", is kept.
            s = System.Text.RegularExpressions.Regex.Replace(s, @"[\s\-_]+v?\d+(\.\d+)+.*$", "",
                                                              System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Then drops an architecture word left without parentheses at the end.
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+(x64|x86|64-bit|32-bit)$", "",
                                                              System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return s.Trim();
        }

        static string CleanPublisher(string s)
        {
            // Removes one trailing company-form suffix, with an optional comma or dot before it,
            // then any trailing commas and dots: "Example Software, Inc." becomes "Example
            // Software".
            s = System.Text.RegularExpressions.Regex.Replace(s ?? "",
                    @"[,\.]?\s*(Inc|Ltd|LLC|GmbH|S\.?A\.?S?|Corp|Corporation|Co|Limited|Software|Technologies|Technology)\.?$",
                    "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return s.Trim().TrimEnd(',', '.').Trim();
        }

        /// <summary>L'emplacement d'installation est-il en fait celui de l'éditeur ?</summary>
        static bool LocationIsPublisher(InstalledApp a)
        {
            // Locations of three characters or fewer, such as a bare drive root, are never treated
            // as the publisher's folder.
            if (a.Location.Length <= 3) return false;
            string folder = System.IO.Path.GetFileName(a.Location.TrimEnd('\\'));
            // Compares the last folder name with the raw and cleaned publisher, so C:\Program
            // Files\Example with publisher "Example Inc." returns true.
            return folder.Equals(a.Publisher, StringComparison.OrdinalIgnoreCase)
                || folder.Equals(CleanPublisher(a.Publisher), StringComparison.OrdinalIgnoreCase);
        }

        static List<string> Names(InstalledApp a)
        {
            // Display name "Example Tool 2.3 (x64)" installed in C:\Program Files\ExTool gives
            // "Example Tool 2.3 (x64)", "Example Tool" and "ExTool".
            var n = new List<string> { a.Name, CleanName(a.Name) };
            if (a.Location.Length > 3 && !LocationIsPublisher(a))
                try { n.Add(System.IO.Path.GetFileName(a.Location.TrimEnd('\\'))); } catch { }

            string pub = CleanPublisher(a.Publisher);
            // A candidate survives only if it has at least 4 characters, is not Generic, is a
            // valid file name and is not the publisher; duplicates are dropped ignoring case.
            return n.Where(x => !string.IsNullOrWhiteSpace(x) && x.Length >= 4
                                && !Generic.Contains(x)
                                && x.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0
                                && !x.Equals(pub, StringComparison.OrdinalIgnoreCase)
                                && !x.Equals(a.Publisher, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns the full path without a trailing backslash so that callers can append a
        /// separator themselves; if GetFullPath throws, the input is only trimmed.
        /// </summary>
        static string Norm(string p) { try { return System.IO.Path.GetFullPath(p).TrimEnd('\\'); } catch { return p.TrimEnd('\\'); } }

        /// <summary>Le dossier est-il réellement propre au logiciel ?</summary>
        static bool SafeFolder(string dir, string[] roots, List<string> otherLocations)
        {
            string d = Norm(dir);
            // A folder that does not exist is never accepted.
            if (!Directory.Exists(d)) return false;

            string win = Norm(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            // Mono has no Windows folder and answers "", which every path starts with.
            if (win.Length > 0 && d.StartsWith(win, StringComparison.OrdinalIgnoreCase)) return false; // jamais sous Windows
            // Appending the separator to the root requires the folder to be strictly below a root, so a
            // root itself is never accepted.
            if (!roots.Any(r => d.StartsWith(r + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) return false;
            // The folder's own name must not be a Generic word. A folder equal to another
            // program's install folder, or above one, is refused.
            if (Generic.Contains(System.IO.Path.GetFileName(d))) return false;

            // Jamais le dossier d'un AUTRE logiciel installé (ni un dossier parent,
            // qui les contient tous)
            foreach (string o in otherLocations)
                if (o.Equals(d, StringComparison.OrdinalIgnoreCase)
                    || o.StartsWith(d + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;

            // A folder that is itself a reparse point, such as a junction, is refused, and so is
            // one whose attributes cannot be read.
            try { if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) return false; }
            catch { return false; }

            return true;
        }

        static long DirSize(string d)
        {
            long s = 0;
            // Sums file lengths recursively; an unreadable file or folder adds 0 and does not stop
            // the count, so refused access makes the total smaller.
            try { foreach (string f in Directory.GetFiles(d)) try { s += new FileInfo(f).Length; } catch { } }
            catch { }
            try { foreach (string sub in Directory.GetDirectories(d)) s += DirSize(sub); }
            catch { }
            return s;
        }

        /// <summary>Ce qu'il reste après une désinstallation classique du logiciel.</summary>
        public static List<Leftover> FindLeftovers(InstalledApp a, bool includeUninstallKey)
        {
            // Candidates are gathered in order: folders, then shortcuts, then registry keys;
            // shortcuts inside a found folder are skipped.
            var found = new List<Leftover>();
            var names = Names(a);
            string pub = CleanPublisher(a.Publisher);
            // The publisher is used only when its cleaned form has at least 3 characters, is not
            // Generic and is a valid file name.
            bool publisherUsable = pub.Length >= 3 && !Generic.Contains(pub)
                                 && pub.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0;
            // nameSet starts as the candidate names and can gain product names stripped of the
            // publisher prefix; it decides whether a publisher folder or key holds only this
            // program's entries.
            var nameSet = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);

            // Les autres logiciels installés : leurs dossiers ne doivent jamais
            // passer pour des restes de CELUI-CI.
            var others = List().Where(x => x.KeyPath != a.KeyPath && x.Location.Length > 3)
                               .Select(x => Norm(x.Location)).ToList();

            // « Program Files », « Program Files (x86) », « Common Files »… : sans
            // le dossier commun de l'éditeur, un désinstalleur qui ne renseigne pas
            // InstallLocation n'était jamais nettoyé. On travaille donc à partir
            // des racines, et non du seul dossier d'installation.
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string loc = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Empty roots are dropped and the rest normalized and deduplicated, so two special
            // folders resolving to one path give one root.
            string[] roots = new[]
            {
                pf, pf86,
                System.IO.Path.Combine(pf, "Common Files"),
                System.IO.Path.Combine(pf86, "Common Files"),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                loc,
                System.IO.Path.Combine(System.IO.Path.GetDirectoryName(loc), "LocalLow"),
                System.IO.Path.Combine(loc, "Programs"),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
            }.Where(r => !string.IsNullOrEmpty(r)).Select(Norm)
             .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every candidate folder goes through SafeFolder, and the set keeps each normalized
            // path once.
            Action<string> add = p =>
            {
                if (SafeFolder(p, roots, others)) folders.Add(Norm(p));
            };

            // The recorded install folder is tried first, unless it is the publisher's folder,
            // which could hold other products.
            if (a.Location.Length > 3 && !LocationIsPublisher(a))
                add(Environment.ExpandEnvironmentVariables(a.Location));

            // Every root is combined with every name: 3 names and 11 roots try 33 folders, and
            // only those passing SafeFolder are kept.
            foreach (string r in roots)
                foreach (string n in names)
                    add(System.IO.Path.Combine(r, n));

            // Le dossier commun de l'éditeur (« Common Files\Notepad++ ») : vidé à
            // son tour, il se supprime avec ce que le logiciel n'a pas pu emporter.
            if (publisherUsable)
                foreach (string r in roots)
                {
                    string pubDir = System.IO.Path.Combine(r, pub);
                    if (!Directory.Exists(pubDir)) continue;
                    foreach (string n in names) add(System.IO.Path.Combine(pubDir, n));
                    // « Éditeur Produit » : on cherche aussi « Produit » dans le
                    // dossier de l'éditeur.
                    foreach (string n in names.Where(x => x.StartsWith(pub + " ", StringComparison.OrdinalIgnoreCase)))
                    {
                        // With name "Example Tool" and publisher "Example", rest is "Tool"; it is
                        // looked for in the publisher folder and added to nameSet.
                        string rest = n.Substring(pub.Length + 1).Trim();
                        if (rest.Length >= 4 && !Generic.Contains(rest))
                        {
                            add(System.IO.Path.Combine(pubDir, rest));
                            nameSet.Add(rest);
                        }
                    }
                    try
                    {
                        // Vidé de ses propres dossiers, l'éditeur tout entier se supprime
                        string[] sub = Directory.GetFileSystemEntries(pubDir);
                        // Adds the publisher folder when every entry in it, files included, has a
                        // name in nameSet; an empty folder passes too, since All is true on no
                        // entries.
                        if (sub.All(e => nameSet.Contains(System.IO.Path.GetFileName(e))))
                            add(pubDir);
                    }
                    catch { }
                }

            // Une racine qui a déjà été retenue l'englobe entièrement : inutile de
            // lister aussi chacun de ses sous-dossiers.
            foreach (string f in folders.Where(f => !folders.Any(o => o != f
                                                   && f.StartsWith(o + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                                        .OrderBy(f => f))
                found.Add(new Leftover { Kind = "Dossier", Path = f, Size = DirSize(f) });

            // Raccourcis du menu Démarrer, du bureau et de la barre des tâches
            string installDir = a.Location.Length > 3 && !LocationIsPublisher(a) ? Norm(Environment.ExpandEnvironmentVariables(a.Location)) : null;
            // installDir comes only from a location that is not the publisher's. Shortcuts are
            // searched recursively in the per-user and common Start menu program folders and on
            // both desktops, and folders that do not exist are skipped.
            foreach (string lnk in new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
            }.Where(Directory.Exists))
            {
                try
                {
                    foreach (string s in Directory.GetFiles(lnk, "*.lnk", SearchOption.AllDirectories))
                    {
                        // Shortcuts inside a folder already reported are skipped, since deleting
                        // that folder removes them.
                        if (found.Any(x => x.Kind == "Dossier" && s.StartsWith(x.Path + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) continue;
                        string target = StartupEngine.ShortcutTarget(s);
                        if (string.IsNullOrEmpty(target)) continue;

                        // A shortcut belongs to the program when its target lies under the install
                        // folder. It also does when the target file is gone and its path holds a
                        // candidate as a whole folder name: a missing C:\Apps\Example Tool\run.exe
                        // with name "Example Tool".
                        bool ours = (installDir != null && target.StartsWith(installDir + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                    || (!File.Exists(target) && names.Any(n => target.IndexOf(System.IO.Path.DirectorySeparatorChar + n + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0));
                        if (ours) found.Add(new Leftover { Kind = "Raccourci", Path = s });
                    }
                }
                catch { }
            }

            // Clés de registre laissées dans le logiciel (préférences, licence…)
            var hives = new[]
            {
                new KeyValuePair<RegistryHive, string>(RegistryHive.CurrentUser, @"Software"),
                new KeyValuePair<RegistryHive, string>(RegistryHive.LocalMachine, @"SOFTWARE"),
                new KeyValuePair<RegistryHive, string>(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node")
            };
            var targets = new List<KeyValuePair<RegistryHive, string>>();
            foreach (var hp in hives)
            {
                // Under the user Software key, the machine SOFTWARE key and its WOW6432Node
                // branch, each candidate name is a key to try.
                foreach (string n in names)
                    targets.Add(new KeyValuePair<RegistryHive, string>(hp.Key, hp.Value + "\\" + n));
                if (publisherUsable)
                {
                    string key = hp.Value + "\\" + pub;
                    bool own = false;
                    try
                    {
                        // The whole publisher key is taken only if it has no values, at least one
                        // subkey, and every subkey name in nameSet (ignoring case); otherwise only
                        // publisher\name subkeys are tried.
                        using (var k = Base(hp.Key).OpenSubKey(key))
                            if (k != null && k.ValueCount == 0 && k.SubKeyCount > 0
                                && k.GetSubKeyNames().All(nameSet.Contains)) own = true;
                    }
                    catch { }
                    if (own) targets.Add(new KeyValuePair<RegistryHive, string>(hp.Key, key));
                    else
                        foreach (string n in names)
                            targets.Add(new KeyValuePair<RegistryHive, string>(hp.Key, key + "\\" + n));
                }
            }
            // The program's own uninstall key is added, last, only on request.
            if (includeUninstallKey)
                targets.Add(new KeyValuePair<RegistryHive, string>(a.Hive, a.KeyPath));


            var added = new List<string>();
            foreach (var t in targets)
            {
                string full = (t.Key == RegistryHive.LocalMachine ? @"HKLM\" : @"HKCU\") + t.Value;
                // A key equal to or under one already kept is skipped; a target that fails to open
                // or throws on opening is skipped too.
                if (added.Any(x => x.Equals(full, StringComparison.OrdinalIgnoreCase)
                                   || full.StartsWith(x + "\\", StringComparison.OrdinalIgnoreCase))) continue;
                try
                {
                    using (var k = Base(t.Key).OpenSubKey(t.Value))
                        if (k == null) continue;
                }
                catch { continue; }
                added.Add(full);
                found.Add(new Leftover { Kind = "Clé de registre", Path = full, Hive = t.Key, RegKey = t.Value });
            }

            return found;
        }

        /// <summary>Supprime les restes sélectionnés.</summary>
        public static int Remove(List<Leftover> items, out int failed)
        {
            failed = 0;
            int done = 0;
            // Folders and shortcuts are sent to the Recycle Bin one at a time, with only error
            // dialogs shown; each success adds to done, each exception to failed.
            foreach (var x in items.Where(x => x.Kind != "Clé de registre"))
            {
                try
                {
                    if (x.Kind == "Dossier") Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(x.Path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                    else Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(x.Path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                    done++;
                }
                catch { failed++; }
            }
            // Registry keys are then handed together to RegEngine.Fix as whole-key deletions, and
            // its counts are added to the totals.
            var regs = items.Where(x => x.Kind == "Clé de registre").Select(x => new RegIssue { Category = "Reste", Hive = x.Hive, Key = x.RegKey, DeleteKey = true }).ToList();
            if (regs.Count > 0)
            {
                int f; string r; done += RegEngine.Fix(regs, out f, out r); failed += f;
            }
            return done;
        }
    }
}
