using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace OptiCare {
    // Moteur antivirus utilisé pour l'analyse de l'ordinateur : Kaspersky en priorité, sinon Microsoft Defender.
    internal class AvEngine {
        /// <summary>
        /// Name is shown in reports and fix messages; Exe is the command-line scanner chosen by
        /// Detect.
        /// </summary>
        public string Name, Exe;
        public bool Kaspersky;
        static Process current;
        /// <summary>
        /// Returns null when neither an enabled, non-stale Kaspersky with avp.com beside its
        /// reported path nor an enabled Defender with MpCmdRun.exe under Program Files is found.
        /// </summary>
        public static AvEngine Detect(List<AvProduct> avs) {
            AvProduct kav = avs.FirstOrDefault(a => a.Enabled && a.Name.IndexOf("Kaspersky", StringComparison.OrdinalIgnoreCase) >= 0 && !a.Stale);
            // The product path is expanded, then avp.com is looked for in the same folder; if it
            // is missing, Defender is tried instead.
            if (kav != null) { string e = Path.Combine(Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(kav.Path)), "avp.com");
                if (File.Exists(e)) return new AvEngine { Name = kav.Name, Exe = e, Kaspersky = true }; }
            AvProduct def = avs.FirstOrDefault(a => a.Enabled && a.Name.IndexOf("Defender", StringComparison.OrdinalIgnoreCase) >= 0);
            string mp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Windows Defender\MpCmdRun.exe");
            return def != null && File.Exists(mp) ? new AvEngine { Name = "Microsoft Defender", Exe = mp } : null;
        }
        /// <summary>
        /// Only the running scan is held, so a second Scan overwrites it; exceptions from a process
        /// that exits during the kill are swallowed.
        /// </summary>
        public static void Cancel() { try { if (current != null && !current.HasExited) current.Kill(); } catch {} }
        /// <summary>
        /// Console tools write in the OEM code page, so reading with the default encoding would
        /// garble accented paths.
        /// </summary>
        static Encoding Oem { get { return Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage); } }
        /// <summary>
        /// Quotes are stripped so a path cannot close the quoted argument and inject extra
        /// switches, and trailing backslashes are doubled so that they do not escape the closing
        /// quote: D:\ gives "D:\\".
        /// </summary>
        static string Clean(string s) { return Regex.Replace((s ?? "").Replace("\"", ""), @"(\\+)$", "$1$1"); }
        public string Bases = "";
        /// <summary>
        /// mode "rapide" or "complete" selects a preset; any other value scans path alone.
        /// </summary>
        public List<Threat> Scan(string mode, string path, IProgress<string> prog, out string summary) {
            string args;
            if (Kaspersky) args = mode == "rapide" ? "SCAN /MEMORY /STARTUP /i0"
              : mode == "complete" ? "SCAN /MEMORY /STARTUP /FIXDRIVES /i0" : "SCAN \"" + Clean(path) + "\" /i0";
            else args = mode == "rapide" ? "-Scan -ScanType 1 -DisableRemediation"
              : mode == "complete" ? "-Scan -ScanType 2 -DisableRemediation" : "-Scan -ScanType 3 -File \"" + Clean(path) + "\" -DisableRemediation";
            List<Threat> found = new List<Threat>(); int objects = 0; string cur = null;
            ProcessStartInfo psi = new ProcessStartInfo(Exe, args) { UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Oem };
            Stopwatch sw = Stopwatch.StartNew();
            using (Process p = Process.Start(psi)) { current = p; p.BeginErrorReadLine();
                string line;
                while ((line = p.StandardOutput.ReadLine()) != null) {
                    if (Kaspersky) {
                        // 22 is the length of the prefix "AV bases release date:".
                        if (line.StartsWith("AV bases release date:")) Bases = line.Substring(22).Trim();
                        string[] f = line.Split('\t');
                        // Only tab-separated lines starting with a date such as 2024-01-31 are
                        // per-object results: field 1 is the object, field 2 the status, field 3
                        // the threat name.
                        if (f.Length >= 3 && Regex.IsMatch(f[0], @"^\d{4}-\d\d-\d\d")) { string st = f[2].Trim().ToLowerInvariant(), item = f[1].Trim();
                            if (st == "ok" || st.StartsWith("skipped")) objects++;
                            if (st.StartsWith("detected") || st.StartsWith("suspicion")) found.Add(AvThreat(item, f.Length > 3 ? f[3].Trim() : "", st.StartsWith("suspicion")));
                            // Progress is throttled to at most one report every 250 ms so the UI
                            // is not flooded.
                            if (sw.ElapsedMilliseconds > 250) { prog.Report(objects.ToString("N0") + " objets analysés — " + item); sw.Restart(); } }
                    } else {
                        // Defender prints the threat name first, then its file lines, so cur
                        // carries the name to each following file line.
                        Match t = Regex.Match(line, @"^\s*Threat\s*:\s*(.+)$"); if (t.Success) cur = t.Groups[1].Value.Trim();
                        Match fm = Regex.Match(line, @"^\s*file\s*:\s*(.+)$", RegexOptions.IgnoreCase);
                        if (fm.Success && cur != null) found.Add(AvThreat(fm.Groups[1].Value.Trim(), cur, false));
                        if (sw.ElapsedMilliseconds > 500) { prog.Report("Analyse Microsoft Defender en cours…"); sw.Restart(); } }
                }
                // Output is fully read before waiting, which avoids blocking on a full stdout
                // pipe; stderr is drained in the background for the same reason.
                p.WaitForExit(); current = null;
            }
            summary = Name + " : " + (Kaspersky ? objects.ToString("N0") + " objets analysés, " : "") + found.Count + " menace(s)" + (Bases.Length > 0 ? " — bases du " + Bases : "");
            return found;
        }
        Threat AvThreat(string file, string name, bool suspicion) {
            Threat t = new Threat { Level = suspicion ? 2 : 3, Kind = suspicion ? "Objet suspect (" + Name + ")" : "Malware détecté (" + Name + ")",
                Item = file, Detail = name, FilePath = File.Exists(file) ? file : null, ActionText = "Désinfecter / quarantaine par " + Name };
            // Copies are captured so the fix closure does not depend on later changes to this
            // engine's fields.
            string exe = Exe; bool kav = Kaspersky; string eng = Name;
            t.Fix = () => { string a = kav ? "SCAN \"" + Clean(file) + "\" /i2" : "-Scan -ScanType 3 -File \"" + Clean(file) + "\"";
                // Success is judged only by the file no longer existing; a file still present
                // throws.
                Sys.RunHidden(exe, a); if (File.Exists(file)) throw new Exception(eng + " n'a pas pu traiter le fichier (droits admin ou fichier en cours d'utilisation)."); return "Traité par " + eng; };
            return t;
        }
    }
}
