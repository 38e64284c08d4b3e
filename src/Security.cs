/*
 * Scans the machine with heuristics and reports each finding as a Threat. It checks autostart
 * entries, scheduled tasks, running processes, the hosts file, the proxy, Winlogon, IFEO and
 * AppInit hooks, browser policies and security settings. Heuristics runs every check through
 * Guard, so a check that throws stops only itself; all checks append to one shared list, which is
 * sorted by Level at the end. Many findings carry a Fix closure that captures what the scan saw
 * and changes the system only when invoked later; several of these write a backup to Sys.DataDir
 * first. The path helpers fill two static folder lists on first use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace OptiCare
{
    /// <summary>Surveillance heuristique : programmes au démarrage, processus, tâches planifiées, réglages de sécurité.</summary>
    static class Security
    {
        /// <summary>
        /// Opens the hive in its 64-bit view whatever the bitness of this process, so a 32-bit
        /// build reads and writes the same keys as a 64-bit one; every registry access in this
        /// class goes through it.
        /// </summary>
        static RegistryKey Base(RegistryHive h) { return RegistryKey.OpenBaseKey(h, RegistryView.Registry64); }

        // ---------------- Centre de sécurité Windows (SecurityCenter2 : WMI, pas de driver) ----------------
        public static List<AvProduct> Products(string cls)
        {
            var L = new List<AvProduct>();
            try
            {
                // The class name in cls is inserted into the query text as given. Any failure,
                // such as an absent namespace, is swallowed and returns the products read so far,
                // or an empty list. A missing displayName becomes "?" and a missing report path
                // becomes empty, which AvProduct.Stale treats as not stale.
                using (var s = new ManagementObjectSearcher(@"root\SecurityCenter2",
                    $"SELECT displayName, productState, pathToSignedReportingExe FROM {cls}"))
                    foreach (ManagementObject o in s.Get())
                        L.Add(new AvProduct { Name = o["displayName"] as string ?? "?",
                            State = Convert.ToUInt32(o["productState"]), Path = o["pathToSignedReportingExe"] as string ?? "" });
            }
            catch { }
            return L;
        }

        /// <summary>
        /// Returns false only when one of the three profile keys exists and has EnableFirewall set
        /// to 0. A missing key, a missing value (defaulted to 1) or a read error counts as on, so
        /// the result leans towards true.
        /// </summary>
        public static bool WindowsFirewallOn()
        {
            foreach (string p in new[] { "DomainProfile", "StandardProfile", "PublicProfile" })
                try
                {
                    using (RegistryKey k = Base(RegistryHive.LocalMachine).OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + p))
                        if (k != null && Convert.ToInt32(k.GetValue("EnableFirewall", 1)) == 0) return false;
                }
                catch { }
            return true;
        }

        /// <summary>
        /// Uses the same leaning as the firewall check: a missing key, a missing EnableLUA value or
        /// any exception counts as enabled, and only an explicit 0 gives false.
        /// </summary>
        public static bool UacOn()
        {
            try
            {
                using (RegistryKey k = Base(RegistryHive.LocalMachine).OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
                    return k == null || Convert.ToInt32(k.GetValue("EnableLUA", 1)) != 0;
            }
            catch { return true; }
        }

        public static bool SmartScreenOn()
        {
            // Either of two settings turns SmartScreen off. One is the policy value
            // EnableSmartScreen equal to 0, tested only when present because Convert.ToInt32(null)
            // would also give 0. The other is the Explorer value SmartScreenEnabled equal to "Off"
            // in any case. Everything else, errors included, returns true.
            try
            {
                using (RegistryKey k = Base(RegistryHive.LocalMachine).OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\System"))
                    if (k != null && k.GetValue("EnableSmartScreen") != null && Convert.ToInt32(k.GetValue("EnableSmartScreen")) == 0) return false;
                using (RegistryKey k = Base(RegistryHive.LocalMachine).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer"))
                    if (k != null && string.Equals(k.GetValue("SmartScreenEnabled") as string, "Off", StringComparison.OrdinalIgnoreCase)) return false;
            }
            catch { }
            return true;
        }

        // ---------------- analyse heuristique ----------------
        static string[] userDirs, tempDirs;

        static void InitDirs()
        {
            // The null test on userDirs makes every later call return at once. Each folder is
            // forced to end with exactly one backslash, so the prefix tests match whole folder
            // names only: C:\Users\A\Downloads\ does not match C:\Users\A\DownloadsOld\x.exe.
            // userDirs starts with all of tempDirs, so any path InTemp accepts is also
            // user-writable.
            if (userDirs != null) return;
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            tempDirs = new[] { Path.GetTempPath(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"), Path.Combine(profile, "Downloads") }
                .Select(d => d.TrimEnd('\\') + @"\").ToArray();
            userDirs = tempDirs.Concat(new[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"C:\Users\Public" })
                .Select(d => d.TrimEnd('\\') + @"\").ToArray();
        }

        /// <summary>
        /// A path counts as user-writable by its prefix alone, ignoring case; null gives false.
        /// </summary>
        static bool InUserWritable(string p) { InitDirs(); return p != null && userDirs.Any(d => p.StartsWith(d, StringComparison.OrdinalIgnoreCase)); }
        static bool InTemp(string p) { InitDirs(); return p != null && tempDirs.Any(d => p.StartsWith(d, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Matches command lines that hide or fetch code: -enc or -encodedcommand, -e followed by
        /// 24 or more base64 characters, base64 decoding, download calls, Invoke-WebRequest,
        /// Invoke-Expression or iex as a whole word, a hidden window style, mshta given a URL or
        /// script scheme, bitsadmin, certutil with -urlcache, and regsvr32 loading /i: from a URL.
        /// One match anywhere makes Evaluate return level 3.
        /// </summary>
        static readonly Regex ScriptBad = new Regex(@"(-enc(odedcommand)?\s|-e\s+[A-Za-z0-9+/=]{24,}|frombase64string|downloadstring|downloadfile|invoke-webrequest|invoke-expression|\biex\b|-w(indowstyle)?\s+h(idden)?\b|mshta(\.exe)?\s+""?(https?|javascript|vbscript)|bitsadmin|certutil.+-urlcache|regsvr32.+/i:https?)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Extracts drive-rooted paths that end in a script, library or executable extension.
        /// Spaces are allowed inside a match and quotes are not, and the lazy +? stops at the first
        /// extension. So "C:\Program Files\a.exe" arg gives C:\Program Files\a.exe, and two quoted
        /// paths give two matches.
        /// </summary>
        static readonly Regex PathInCmd = new Regex(@"[A-Za-z]:\\[^""<>|*?\r\n]+?\.(vbs|vbe|js|jse|wsf|hta|dll|ps1|bat|cmd|exe|scr|pif)\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// CheckHosts treats a host as protected when it contains one of these substrings, ignoring
        /// case, so subdomains match too.
        /// </summary>
        static readonly string[] SecurityDomains = { "kaspersky", "microsoft", "windowsupdate", "virustotal", "malwarebytes", "eset", "avast", "avg.", "bitdefender", "norton", "mcafee", "google", "bing", "apple", "sophos", "avira", "trendmicro" };

        /// <summary>Analyse endpoint "comme un antivirus" : démarrage, tâches planifiées, processus,
        /// hosts, proxy, Winlogon/IFEO/AppInit, stratégies navigateurs, réglages de sécurité.</summary>
        public static List<Threat> Heuristics(IProgress<string> prog)
        {
            // Report is called on prog without a null test, so a progress sink is required.
            // OrderByDescending is stable, so findings of equal Level keep the order in which the
            // checks added them.
            var L = new List<Threat>();
            prog.Report("Protection : programmes au démarrage…");
            Guard(() => CheckStartup(L));
            prog.Report("Protection : tâches planifiées…");
            Guard(() => CheckTasks(L));
            prog.Report("Protection : processus en cours…");
            Guard(() => CheckProcesses(L));
            prog.Report("Protection : fichier hosts et proxy…");
            Guard(() => CheckHosts(L)); Guard(() => CheckProxy(L));
            prog.Report("Protection : détournements de Windows…");
            Guard(() => CheckWinlogon(L)); Guard(() => CheckIfeo(L)); Guard(() => CheckAppInit(L));
            prog.Report("Protection : navigateurs…");
            Guard(() => CheckBrowserPolicies(L));
            prog.Report("Protection : réglages de sécurité…");
            Guard(() => CheckSettings(L));
            return L.OrderByDescending(t => t.Level).ToList();
        }

        /// <summary>
        /// Swallows any exception from a check; findings the check added before failing stay in the
        /// list, and the remaining checks still run.
        /// </summary>
        static void Guard(Action a) { try { a(); } catch { } }

        /// <summary>Évalue une commande de démarrage / tâche : commande suspecte et/ou cible non signée lancée depuis un dossier utilisateur.</summary>
        static Threat Evaluate(string cmd, string target, string kind, string item)
        {
            // A blank command returns nothing, even when a target is given.
            if (string.IsNullOrWhiteSpace(cmd)) return null;
            // Script patterns take precedence: they are reported at level 3 without any file being
            // examined.
            if (ScriptBad.IsMatch(cmd))
                return new Threat { Level = 3, Kind = kind, Item = item, Detail = "Commande de script masquée ou de téléchargement : " + Short(cmd), FilePath = target };
            // The explicit target comes first, then every path found in the command after
            // environment variables are expanded; for example, %APPDATA%\x\y.exe becomes a real
            // path that the prefix tests can match. Duplicates that differ only in case are
            // dropped, keeping the first.
            var paths = new List<string>();
            if (target != null) paths.Add(target);
            foreach (Match m in PathInCmd.Matches(Environment.ExpandEnvironmentVariables(cmd))) paths.Add(m.Value);
            foreach (string p in paths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Only existing files in user-writable folders are judged; any path outside those
                // folders is passed over whatever its signature.
                if (!InUserWritable(p) || !File.Exists(p)) continue;
                bool signed = Trust.IsSigned(p);
                if (signed && !InTemp(p)) continue;            // logiciel sérieux installé dans AppData : normal
                // Levels: unsigned in a temp or Downloads folder gives 3, unsigned elsewhere in
                // user folders gives 2, and signed but in a temp or Downloads folder gives 1. The
                // first path that qualifies decides, and later paths are not examined.
                return new Threat { Level = !signed && InTemp(p) ? 3 : (!signed ? 2 : 1), Kind = kind, Item = item, FilePath = p,
                    Detail = (signed ? "Signé (" + Trust.Signer(p) + ") mais lancé" : "Non signé, lancé") + " depuis " + (InTemp(p) ? "un dossier temporaire / Téléchargements" : "un dossier utilisateur") + " : " + p };
            }
            return null;
        }
        /// <summary>
        /// Caps text at 160 characters: a longer string keeps its first 157 characters and gains an
        /// ellipsis, so a 200-character command shows as 158 characters.
        /// </summary>
        static string Short(string s) { return s.Length > 160 ? s.Substring(0, 157) + "…" : s; }

        static void CheckStartup(List<Threat> L)
        {
            // Only enabled entries are judged. Each foreach iteration has its own it, so each Fix
            // closure disables its own entry.
            foreach (StartupItem it in StartupEngine.List().Where(i => i.Enabled))
            {
                Threat t = Evaluate(it.Command, it.Target, "Démarrage suspect", it.Name + " (" + it.Location + ")");
                if (t == null) continue;
                t.ActionText = "Désactiver au démarrage";
                t.Fix = () => { StartupEngine.SetEnabled(it, false); return "Désactivé au démarrage (réversible dans l'onglet Démarrage)"; };
                L.Add(t);
            }
        }

        /// <summary>Découpe une ligne CSV (format schtasks, guillemets doublés pour échapper).</summary>
        static List<string> Csv(string line)
        {
            // The quote flag q toggles on each lone quote, a doubled quote inside a quoted field
            // becomes one literal quote, and commas split only outside quotes. For example,
            // "a","b""c",d gives a, b"c and d. The last field is always added, so an empty line
            // yields one empty field.
            var f = new List<string>(); var sb = new StringBuilder(); bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"') { if (q && i + 1 < line.Length && line[i+1] == '"') { sb.Append('"'); i++; } else q = !q; }
                else if (c == ',' && !q) { f.Add(sb.ToString()); sb.Length = 0; }
                else sb.Append(c);
            }
            f.Add(sb.ToString());
            return f;
        }

        static void CheckTasks(List<Threat> L)
        {
            // Runs schtasks with verbose CSV output and no header row, hides its window, and
            // decodes its output with the OEM code page of the current culture.
            var psi = new ProcessStartInfo("schtasks.exe", "/query /fo csv /v /nh")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
                  StandardOutputEncoding = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage) };
            // All output is read before waiting, so the child cannot stall on a full pipe. The
            // wait is capped at 60 seconds.
            string txt; using (Process p = Process.Start(psi)) { txt = p.StandardOutput.ReadToEnd(); p.WaitForExit(60000); }
            // seen makes each task name judged once, even if the name appears on several lines.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in txt.Split('\n'))
            {
                // Rows with fewer than 12 fields are skipped, which also drops blank lines and the
                // trailing empty one. Fields are read by position: 1 is the name, 8 the action and
                // 11 the status.
                var f = Csv(line.TrimEnd('\r')); if (f.Count < 12) continue;
                string name = f[1], action = f[8], status = f[11];
                // Only names that start with a backslash are kept, which filters out lines that
                // are not task rows; tasks under \Microsoft\ are skipped.
                if (!name.StartsWith("\\") || name.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase) || !seen.Add(name)) continue;
                // Disabled tasks are recognised by substring: "sactiv" catches the French status
                // word in either case, and "Disabled" the English one.
                if (status.IndexOf("sactiv", StringComparison.OrdinalIgnoreCase) >= 0 || status.IndexOf("Disabled", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                string target = RegEngine.TargetOf(action);
                Threat t = Evaluate(action, target, "Tâche planifiée suspecte", name);
                // Tests run in priority order: first a suspicious command or file from Evaluate,
                // then a target that RegEngine.Missing reports absent (a level 1 orphan), then
                // promotional keywords. A task that matches none of them is not reported.
                if (t == null && RegEngine.Missing(target))
                    t = new Threat { Level = 1, Kind = "Tâche planifiée orpheline", Item = name,
                        Detail = "Le programme qu'elle lance n'existe plus (reste d'un logiciel désinstallé) : " + target };
                // Matches /rpop preceded by whitespace, "promo" anywhere, or "sale" ending a word.
                if (t == null && Regex.IsMatch(action, @"\s/rpop\b|promo|sale\b", RegexOptions.IgnoreCase))
                    t = new Threat { Level = 1, Kind = "Tâche publicitaire", Item = name, Detail = "Affiche des fenêtres promotionnelles : " + Short(action), FilePath = target };
                if (t == null) continue;
                t.ActionText = "Désactiver la tâche";
                // name is captured per iteration and quoted on the command line. Any nonzero exit
                // code from schtasks is reported as missing admin rights.
                t.Fix = () => { if (Sys.RunHidden("schtasks.exe", "/Change /TN \"" + name + "\" /DISABLE") != 0) throw new Exception("droits administrateur requis"); return "Tâche désactivée (réactivable dans le Planificateur de tâches)"; };
                L.Add(t);
            }
        }

        [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);

        /// <summary>Chemin d'un processus via QueryFullProcessImageName (capacité LIMITED, passe aussi pour les processus non élevés).</summary>
        static string ProcessPath(int pid)
        {
            // A zero handle, from a process that has exited or denies the requested access, gives
            // null.
            IntPtr h = OpenProcess(0x1000, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                // n starts at the buffer capacity of 1024 characters and the call replaces it with
                // the length written; a call that fails gives null. The finally block releases the
                // handle on every path after a successful open.
                var sb = new StringBuilder(1024); int n = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref n) ? sb.ToString() : null;
            }
            finally { CloseHandle(h); }
        }

        static void CheckProcesses(List<Threat> L)
        {
            // Skips this program's own process and any id up to 4.
            int me = Process.GetCurrentProcess().Id;
            // Groups processes by executable path, ignoring case, so several instances of one
            // program become one finding that counts them; only user-writable paths are collected.
            var byPath = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            foreach (Process p in Process.GetProcesses())
            {
                try { if (p.Id == me || p.Id <= 4) continue;
                      string path = ProcessPath(p.Id);
                      if (path == null || !InUserWritable(path)) continue;
                      List<int> l; if (!byPath.TryGetValue(path, out l)) byPath[path] = l = new List<int>(); l.Add(p.Id); }
                catch { } finally { p.Dispose(); }
            }
            foreach (KeyValuePair<string, List<int>> kv in byPath)
            {
                // The signature is checked once per path, not once per process; a signed
                // executable is not reported whatever folder it runs from.
                if (Trust.IsSigned(kv.Key)) continue;              // WhatsApp, VSCode, Claude, Teams… ignorés
                string path = kv.Key;
                // Level 2 for a temp or Downloads folder, otherwise 1.
                Threat t = new Threat { Level = InTemp(path) ? 2 : 1, Kind = "Processus non signé",
                    Item = Path.GetFileName(path) + " (" + kv.Value.Count + " processus)",
                    Detail = "En cours d'exécution depuis " + (InTemp(path) ? "un dossier temporaire / Téléchargements" : "un dossier utilisateur") + " : " + path,
                    FilePath = path, ActionText = "Terminer le processus" };
                // When invoked, the fix enumerates processes again and kills every process whose
                // current path equals the captured one. It does not use the ids recorded during
                // the scan, so instances started since then are killed too. An error on a single
                // process is ignored.
                t.Fix = () => { foreach (Process p in Process.GetProcesses()) { try { if (string.Equals(ProcessPath(p.Id), path, StringComparison.OrdinalIgnoreCase)) p.Kill(); } catch { } finally { p.Dispose(); } } return "Processus terminé (il peut revenir au prochain démarrage)"; };
                L.Add(t);
            }
        }

        static void CheckHosts(List<Threat> L)
        {
            // The hosts file lies under drivers\etc in the system directory; if it is absent, the
            // check adds nothing.
            string hosts = Path.Combine(Environment.SystemDirectory, @"drivers\etc\hosts");
            if (!File.Exists(hosts)) return;
            var lines = new List<string>(); int custom = 0;
            foreach (string raw in File.ReadAllLines(hosts))
            {
                // Blank lines and comment lines are skipped. On other lines, text after # is
                // dropped and the rest is split on whitespace: the first token is the address and
                // every later token a host name.
                string line = raw.Trim(); if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = Regex.Split(line.Split('#')[0].Trim(), @"\s+"); if (parts.Length < 2) continue;
                foreach (string host in parts.Skip(1))
                {
                    if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) continue;
                    if (SecurityDomains.Any(d => host.IndexOf(d, StringComparison.OrdinalIgnoreCase) >= 0)) lines.Add(raw); else custom++;
                }
            }
            // A line naming two protected hosts was recorded twice; Distinct keeps one copy of
            // each line text.
            lines = lines.Distinct().ToList();
            // Any protected-domain line gives a single level 3 finding. Otherwise, custom entries
            // give only a level 0 note with no fix, and a file with neither adds nothing.
            if (lines.Count > 0)
                L.Add(new Threat { Level = 3, Kind = "Fichier hosts modifié", Item = hosts,
                    Detail = lines.Count + " ligne(s) redirigent ou bloquent des sites de sécurité / grands éditeurs : " + Short(string.Join(" | ", lines)),
                    ActionText = "Retirer ces lignes (sauvegarde faite)",
                    Fix = () => { string bak = Path.Combine(Sys.DataDir, "hosts_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".bak"); File.Copy(hosts, bak);
                        // Removes every line textually equal to a recorded one, including
                        // identical copies elsewhere in the file.
                        string[] keep = File.ReadAllLines(hosts).Where(l => !lines.Contains(l)).ToArray();
                        // Only a refusal to write is turned into the admin-rights message; other
                        // exceptions pass through unchanged.
                        try { File.WriteAllLines(hosts, keep); } catch (UnauthorizedAccessException) { throw new Exception("droits administrateur requis"); }
                        return "Lignes retirées — sauvegarde : " + bak; } });
            else if (custom > 0)
                L.Add(new Threat { Level = 0, Kind = "Fichier hosts", Item = hosts, Detail = custom + " entrée(s) personnalisée(s) (bloqueur de pubs, développement…) — rien d'anormal détecté" });
        }

        static void CheckProxy(List<Threat> L)
        {
            using (RegistryKey k = Base(RegistryHive.CurrentUser).OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                if (k == null) return;
                // A manual proxy counts only when ProxyEnable is exactly 1. A PAC script URL
                // counts on its own, whatever ProxyEnable says; with neither, nothing is reported.
                bool enable = Convert.ToInt32(k.GetValue("ProxyEnable", 0)) == 1;
                string server = k.GetValue("ProxyServer") as string ?? "", pac = k.GetValue("AutoConfigURL") as string ?? "";
                if (!enable && pac.Length == 0) return;
                bool local = Regex.IsMatch(server + pac, @"(127\.0\.0\.1|localhost)", RegexOptions.IgnoreCase);
                L.Add(new Threat { Level = local ? 2 : 1, Kind = "Proxy Internet configuré", Item = "Paramètres Internet (utilisateur)",
                    Detail = (enable ? "Proxy : " + server : "") + (pac.Length > 0 ? " Script PAC : " + pac : "") + (local ? " — un proxy local peut intercepter votre navigation" : " — normal seulement en entreprise"),
                    ActionText = "Désactiver le proxy (sauvegarde faite)",
                    Fix = () => { string bak = Path.Combine(Sys.DataDir, "proxy_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".reg");
                        // As in RegValueThreat, nothing is changed when the export fails.
                        if (Sys.RunHidden("reg.exe", @"export ""HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings"" """ + bak + @""" /y") != 0) throw new Exception("sauvegarde impossible");
                        // Clears the manual proxy flag and removes the PAC value; passing false
                        // means no error when that value is already absent. ProxyServer itself is
                        // kept.
                        using (RegistryKey w = Base(RegistryHive.CurrentUser).OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true))
                        { w.SetValue("ProxyEnable", 0, RegistryValueKind.DWord); w.DeleteValue("AutoConfigURL", false); }
                        return "Proxy désactivé — sauvegarde : " + bak; } });
            }
        }

        static void CheckWinlogon(List<Threat> L)
        {
            using (RegistryKey k = Base(RegistryHive.LocalMachine).OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"))
            {
                if (k == null) return;
                // A missing Shell value defaults to explorer.exe and so raises nothing; only the
                // exact text explorer.exe, ignoring case and outer spaces, passes.
                string shell = (k.GetValue("Shell") as string ?? "explorer.exe").Trim();
                string userinit = (k.GetValue("Userinit") as string ?? "").Trim().TrimEnd(',');
                string userInitOk = Path.Combine(Environment.SystemDirectory, "userinit.exe");
                if (!shell.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase))
                    L.Add(RegValueThreat(3, "Démarrage de Windows détourné", @"Winlogon\Shell", "Valeur actuelle : " + shell + " (attendu : explorer.exe)", RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "Shell", "explorer.exe"));
                if (userinit.Length > 0 && !userinit.Equals(userInitOk, StringComparison.OrdinalIgnoreCase) && !userinit.Equals("userinit.exe", StringComparison.OrdinalIgnoreCase))
                    L.Add(RegValueThreat(3, "Ouverture de session détournée", @"Winlogon\Userinit", "Valeur actuelle : " + userinit + " (attendu : " + userInitOk + ",)", RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "Userinit", userInitOk + ","));
            }
            // In the user hive, any Shell value at all is reported, and its fix deletes the value,
            // since def is null, instead of setting one.
            using (RegistryKey k = Base(RegistryHive.CurrentUser).OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"))
                if (k != null && k.GetValue("Shell") != null)
                    L.Add(RegValueThreat(3, "Démarrage de Windows détourné", @"HKCU Winlogon\Shell", "Shell utilisateur : " + k.GetValue("Shell"), RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "Shell", null));
        }

        static Threat RegValueThreat(int level, string kind, string item, string detail, RegistryHive h, string key, string value, string def)
        {
            // When def is null, the fix deletes value; otherwise it writes def as a string. The
            // action text follows the same choice. The same hive and key feed both the export and
            // the write.
            return new Threat { Level = level, Kind = kind, Item = item, Detail = detail, ActionText = def == null ? "Supprimer la valeur (sauvegarde faite)" : "Rétablir la valeur par défaut (sauvegarde faite)",
                Fix = () =>
                {
                    string bak = Path.Combine(Sys.DataDir, "reg_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".reg");
                    // The fix stops before writing anything if the key cannot be exported, so a
                    // registry change is never made without a backup; /reg:64 exports the 64-bit
                    // view that Base writes, from a 32-bit process too.
                    if (Sys.RunHidden("reg.exe", @"export """ + (h == RegistryHive.LocalMachine ? @"HKLM\" : @"HKCU\") + key + @""" """ + bak + @""" /y /reg:64") != 0) throw new Exception("sauvegarde impossible");
                    try
                    {
                        // DeleteValue with false does nothing when the value is already gone.
                        using (RegistryKey w = Base(h).OpenSubKey(key, true))
                            if (def == null) w.DeleteValue(value, false); else w.SetValue(value, def, RegistryValueKind.String);
                    }
                    catch (UnauthorizedAccessException) { throw new Exception("droits administrateur requis"); }
                    catch (SecurityException) { throw new Exception("droits administrateur requis"); }
                    return "Corrigé — sauvegarde : " + bak;
                } };
        }

        static void CheckIfeo(List<Threat> L)
        {
            using (RegistryKey k = Base(RegistryHive.LocalMachine).OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options"))
            {
                if (k == null) return;
                // Each subkey is named after an executable; only subkeys with a non-blank Debugger
                // string are reported, one finding each.
                foreach (string exe in k.GetSubKeyNames())
                    using (RegistryKey sub = k.OpenSubKey(exe))
                    {
                        string dbg = sub == null ? null : sub.GetValue("Debugger") as string;
                        if (string.IsNullOrWhiteSpace(dbg)) continue;
                        // A debugger matching one of the listed tools gets level 0 and "(outil
                        // connu)" in the detail; any other gets level 2. Both offer a fix that
                        // deletes that subkey's Debugger value.
                        bool known = Regex.IsMatch(dbg, @"(procexp|process explorer|vsjitdebugger|windbg|autoruns)", RegexOptions.IgnoreCase);
                        L.Add(RegValueThreat(known ? 0 : 2, "Programme détourné (IFEO)", exe, "Au lancement de " + exe + ", Windows exécute à la place : " + dbg + (known ? " (outil connu)" : ""),
                            RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + exe, "Debugger", null));
                    }
            }
        }

        static void CheckAppInit(List<Threat> L)
        {
            // Both the native key and its WOW6432Node copy are read through the 64-bit view, so
            // each can give its own finding; key is captured per iteration by the fix.
            foreach (string key in new[] { @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows", @"SOFTWARE\WOW6432Node\Microsoft\Windows NT\CurrentVersion\Windows" })
                using (RegistryKey k = Base(RegistryHive.LocalMachine).OpenSubKey(key))
                {
                    if (k == null) continue;
                    string dll = (k.GetValue("AppInit_DLLs") as string ?? "").Trim();
                    // A finding needs a non-blank AppInit_DLLs list and LoadAppInit_DLLs equal to
                    // exactly 1. The fix clears only the load flag and leaves the list in place;
                    // any write failure becomes the admin-rights message.
                    if (dll.Length == 0 || Convert.ToInt32(k.GetValue("LoadAppInit_DLLs", 0)) != 1) continue;
                    L.Add(new Threat { Level = 2, Kind = "DLL injectée dans tous les programmes", Item = "AppInit_DLLs", Detail = dll,
                        ActionText = "Désactiver le chargement (admin)",
                        Fix = () => { try { using (RegistryKey w = Base(RegistryHive.LocalMachine).OpenSubKey(key, true)) w.SetValue("LoadAppInit_DLLs", 0, RegistryValueKind.DWord); }
                            catch { throw new Exception("droits administrateur requis"); } return "Chargement désactivé"; } });
                }
        }

        /// <summary>Navigateurs dont une stratégie impose une autre page d'accueil ou des extensions : signe de détournement.</summary>
        static readonly string[] HijackValues = { "HomepageLocation", "HomepageIsNewTabPage", "RestoreOnStartupURLs", "NewTabPageLocation", "DefaultSearchProviderSearchURL", "DefaultSearchProviderName", "DefaultSearchProviderEnabled" };
        /// <summary>
        /// RestoreOnStartupURLs is in both lists, so it is caught whether it is stored as a value
        /// or as a subkey.
        /// </summary>
        static readonly string[] HijackSubkeys = { "ExtensionInstallForcelist", "RestoreOnStartupURLs" };

        static void CheckBrowserPolicies(List<Threat> L)
        {
            // Four browser policy keys are checked in both the machine and user hives, eight keys
            // in all, and each gives at most one finding.
            foreach (RegistryHive h in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                foreach (var br in new[] { new[] { "Google Chrome", @"SOFTWARE\Policies\Google\Chrome" },
                    new[] { "Microsoft Edge", @"SOFTWARE\Policies\Microsoft\Edge" },
                    new[] { "Brave", @"SOFTWARE\Policies\BraveSoftware\Brave" },
                    new[] { "Opera", @"SOFTWARE\Policies\Opera Software\Opera" } })
                    using (RegistryKey k = Base(h).OpenSubKey(br[1]))
                    {
                        if (k == null) continue;
                        // Names are matched against the two lists ignoring case; any other setting
                        // under the policy key is left out of the finding and of its fix.
                        var vals = k.GetValueNames().Where(v => HijackValues.Contains(v, StringComparer.OrdinalIgnoreCase)).ToList();
                        var subs = k.GetSubKeyNames().Where(s => HijackSubkeys.Contains(s, StringComparer.OrdinalIgnoreCase)).ToList();
                        string where = h == RegistryHive.LocalMachine ? "HKLM" : "HKCU";
                        // Stratégie de navigateur présente mais sans rien de détourné : cas LÉGITIME en entreprise
                        // (navigateur verrouillé) — on le dit, mais sans alerter ni proposer de supprimer des réglages.
                        if (vals.Count == 0 && subs.Count == 0)
                        {
                            // Counts values plus subkeys: 3 values and 1 subkey show as 4
                            // réglage(s). A key with nothing in it adds no note.
                            if (k.ValueCount + k.SubKeyCount > 0)
                                L.Add(new Threat { Level = 0, Kind = "Navigateur géré par une stratégie", Item = br[0],
                                    Detail = $"{where}\\{br[1]} — {k.ValueCount + k.SubKeyCount} réglage(s) imposé(s), sans détournement de page d'accueil ni d'extensions" });
                            continue;
                        }
                        // Copied to a local so that the fix closure keeps this iteration's path;
                        // h, vals and subs are captured in the same way.
                        string key = br[1];
                        var det = new List<string>();
                        foreach (string v in vals) det.Add(v + " = " + k.GetValue(v));
                        // Each matched subkey is listed with all of its values joined by commas,
                        // so every forced extension entry shows in the detail.
                        foreach (string s in subs) using (RegistryKey sk = k.OpenSubKey(s)) det.Add(s + " : " + string.Join(", ", sk.GetValueNames().Select(n => Convert.ToString(sk.GetValue(n)))));
                        L.Add(new Threat { Level = 2, Kind = "Navigateur détourné", Item = br[0] + " (" + where + ")",
                            Detail = "Page d'accueil, recherche ou extensions imposées par stratégie : " + Short(string.Join(" ; ", det)),
                            ActionText = "Supprimer ces réglages imposés (sauvegarde faite)",
                            Fix = () => { var issues = vals.Select(v => new RegIssue { Hive = h, Key = key, Value = v })
                                .Concat(subs.Select(s => new RegIssue { Hive = h, Key = key + "\\" + s, DeleteKey = true })).ToList();
                                int bad; string bak; int n = RegEngine.Fix(issues, out bad, out bak); if (n == 0) throw new Exception("droits administrateur requis");
                                return n + " réglage(s) supprimé(s) — redémarrez le navigateur"; } });
                    }
        }

        static void CheckSettings(List<Threat> L)
        {
            var av = Products("AntiVirusProduct");
            // A product is active when its productState says enabled and its reporting executable
            // still exists; a stale product never counts as active, even if its state says
            // enabled.
            var active = av.Where(a => a.Enabled && !a.Stale).ToList();
            // With no active product, a level 3 finding is added whose fix only opens Windows
            // Security.
            if (active.Count == 0)
                L.Add(new Threat { Level = 3, Kind = "Aucun antivirus actif", Item = "Protection antivirus",
                    Detail = "Aucun antivirus n'est activé sur ce PC.", ActionText = "Ouvrir Sécurité Windows",
                    Fix = () => { Sys.Launch("windowsdefender:", null, false); return "Sécurité Windows ouvert"; } });
            // Out-of-date signatures are reported only for active products.
            foreach (AvProduct a in active.Where(a => !a.UpToDate))
                L.Add(new Threat { Level = 2, Kind = "Antivirus pas à jour", Item = a.Name, Detail = "Les bases de signatures ne sont pas à jour." });
            // Stale products are reported whether or not they claim to be enabled.
            foreach (AvProduct a in av.Where(a => a.Stale))
            {
                L.Add(new Threat { Level = 1, Kind = "Antivirus fantôme", Item = a.Name, Detail = "Encore déclaré au Centre de sécurité alors que son programme n'existe plus : " + a.Path,
                    ActionText = "Retirer la déclaration (admin)",
                    Fix = () => { if (!Sys.IsAdmin) throw new Exception("droits administrateur requis");
                        // Requires admin, then deletes every AntiVirusProduct instance whose
                        // report path equals the captured one, ignoring case; a is captured per
                        // iteration.
                        using (var s = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT * FROM AntiVirusProduct"))
                            foreach (ManagementObject o in s.Get())
                                if (string.Equals(o["pathToSignedReportingExe"] as string, a.Path, StringComparison.OrdinalIgnoreCase)) o.Delete();
                        return "Déclaration retirée"; } });
            }
            var fw = Products("FirewallProduct").Where(f => f.Enabled && !f.Stale).ToList();
            // Reported only when a Windows firewall profile is off and no active FirewallProduct
            // is registered.
            if (!WindowsFirewallOn() && fw.Count == 0)
                L.Add(new Threat { Level = 2, Kind = "Pare-feu désactivé", Item = "Pare-feu Windows", Detail = "Aucun pare-feu actif : votre PC est exposé sur le réseau.",
                    ActionText = "Activer le pare-feu Windows (admin)",
                    Fix = () => { if (Sys.RunHidden("netsh.exe", "advfirewall set allprofiles state on") != 0) throw new Exception("droits administrateur requis"); return "Pare-feu activé"; } });
            if (!UacOn())
                L.Add(new Threat { Level = 2, Kind = "Contrôle de compte (UAC) désactivé", Item = "UAC", Detail = "Les programmes peuvent modifier Windows sans votre accord.",
                    ActionText = "Réactiver l'UAC (admin, redémarrage)",
                    Fix = () => { try { using (RegistryKey k = Base(RegistryHive.LocalMachine).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", true)) k.SetValue("EnableLUA", 1, RegistryValueKind.DWord); }
                        catch { throw new Exception("droits administrateur requis"); } return "UAC réactivé — redémarrez le PC"; } });
            // The fix only opens the settings page and changes nothing itself.
            if (!SmartScreenOn())
                L.Add(new Threat { Level = 1, Kind = "SmartScreen désactivé", Item = "SmartScreen", Detail = "Windows ne vérifie plus la réputation des fichiers téléchargés.",
                    ActionText = "Ouvrir les réglages", Fix = () => { Sys.Launch("windowsdefender://appbrowser", null, false); return "Réglages ouverts"; } });
            try
            {
                // fDenyTSConnections defaults to 1 when absent, so only an explicit 0 is noted, at
                // level 0 and with no fix; read errors are ignored.
                using (RegistryKey k = Base(RegistryHive.LocalMachine).OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server"))
                    if (k != null && Convert.ToInt32(k.GetValue("fDenyTSConnections", 1)) == 0)
                        L.Add(new Threat { Level = 0, Kind = "Bureau à distance activé", Item = "RDP", Detail = "Les connexions Bureau à distance sont autorisées. Normal si vous l'utilisez, sinon désactivez-les dans Paramètres." });
            }
            catch { }
        }
    }
}
