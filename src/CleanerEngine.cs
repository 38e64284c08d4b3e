/*
 * Builds a fixed list of cleanup categories, measures what each would remove, and then deletes it.
 * Scan expands each category's path patterns into existing directories through Resolve and walks
 * them with Walk. The walk collects files older than the category's age limit into Files, Size and
 * Count. Clean then deletes exactly that stored list, skips the whole category when its named
 * process is running, and prunes empty aged folders. The Recycle Bin category skips file lists and
 * uses the shell32 query and empty calls instead. Clean acts only on results stored by a prior
 * Scan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace OptiCare
{
    /// <summary>One cleaning category: what to delete, and whether a running app would break.</summary>
    class CleanCategory
    {
        public string Name, Group, Info;
        public string[] Paths = new string[0];     // folders, may contain %ENV% * wildcards
        public string Pattern = "*";
        public bool Recursive = true;
        /// <summary>
        /// A value of 0 or less turns off the age filter, because Cutoff returns DateTime.MaxValue.
        /// It also turns off empty-folder pruning in Clean.
        /// </summary>
        public int MinAgeHours;                    // skip files touched more recently than this
        public bool Admin;                         // needs elevation
        public bool Recycle;                       // empty the Recycle Bin instead
        public bool On = true;

        // results of Scan
        public bool Scanned;
        /// <summary>
        /// Set by Clean. When true, the category's process was found running and nothing was
        /// deleted.
        /// </summary>
        public bool SkippedRunning;
        /// <summary>
        /// Null means no process check. Otherwise it is matched by Process.GetProcessesByName,
        /// which takes the name without ".exe".
        /// </summary>
        public string Process;                     // e.g. "chrome"
        /// <summary>
        /// For the Recycle Bin category, Size and Count come from the shell query and Files stays
        /// empty.
        /// </summary>
        public long Size;
        public int Count;
        /// <summary>
        /// Full paths found by the last Scan. Clean deletes from this list, and Scan clears it
        /// first so results don't pile up across scans.
        /// </summary>
        public List<string> Files = new List<string>();
    }

    static class CleanerEngine
    {
        /// <summary>
        /// Positional shorthand: rec sets Recursive, age sets MinAgeHours, admin sets Admin and on
        /// sets On. Process and Recycle are set afterwards by the caller.
        /// </summary>
        static CleanCategory C(string name, string group, string info, string[] paths, string pattern,
                               bool rec, int age, bool admin, bool on)
        {
            return new CleanCategory { Name = name, Group = group, Info = info, Paths = paths,
                                       Pattern = pattern, Recursive = rec, MinAgeHours = age, Admin = admin, On = on };
        }

        // Chromium-family browsers all keep these under <root>\User Data\*\
        static string[] Chromium(string root)
        {
            // The * segment is expanded by Resolve to every profile folder directly under User
            // Data. The last two shader caches sit directly under User Data and are shared by all
            // profiles.
            return new string[] {
                root + @"\User Data\*\Cache",
                root + @"\User Data\*\Code Cache",
                root + @"\User Data\*\GPUCache",
                root + @"\User Data\*\Service Worker\CacheStorage",
                root + @"\User Data\ShaderCache",
                root + @"\User Data\GrShaderCache" };
        }

        /// <summary>
        /// Returns a new list on each call, so scan results never carry over between lists. The
        /// Admin flag is only recorded here; nothing in this class checks elevation.
        /// </summary>
        public static List<CleanCategory> Build()
        {
            List<CleanCategory> l = new List<CleanCategory>();
            l.Add(C("Fichiers temporaires (utilisateur)", "Windows", "%TEMP% — fichiers de plus de 24 h",
                    new[] { "%TEMP%" }, "*", true, 24, false, true));
            l.Add(C("Fichiers temporaires (Windows)", "Windows", @"C:\Windows\Temp — plus de 24 h",
                    new[] { @"%WINDIR%\Temp" }, "*", true, 24, true, true));
            l.Add(C("Cache de Windows Update", "Windows", "Mises à jour déjà téléchargées",
                    new[] { @"%WINDIR%\SoftwareDistribution\Download" }, "*", true, 72, true, true));
            l.Add(C("Rapports d'erreurs Windows", "Windows", "Journaux de plantage (WER)",
                    new[] { @"%LOCALAPPDATA%\Microsoft\Windows\WER", @"%PROGRAMDATA%\Microsoft\Windows\WER" },
                    "*", true, 0, false, true));
            l.Add(C("Cache des miniatures", "Windows", "thumbcache_*.db (recréé automatiquement)",
                    new[] { @"%LOCALAPPDATA%\Microsoft\Windows\Explorer" }, "thumbcache_*.db", false, 0, false, true));
            l.Add(C("Cache des shaders DirectX", "Windows", "D3DSCache, NVIDIA / AMD DXCache",
                    new[] { @"%LOCALAPPDATA%\D3DSCache", @"%LOCALAPPDATA%\NVIDIA\DXCache", @"%LOCALAPPDATA%\AMD\DxCache" },
                    "*", true, 0, false, true));
            l.Add(C("Journaux d'installation", "Windows", @"C:\Windows\Logs\CBS, DISM (*.log)",
                    new[] { @"%WINDIR%\Logs\CBS", @"%WINDIR%\Logs\DISM" }, "*.log", false, 72, true, true));

            l.Add(C("Cache Google Chrome", "Navigateurs", "Cache web, code, GPU",
                    Chromium(@"%LOCALAPPDATA%\Google\Chrome"), "*", true, 0, false, true));
            // Process is set on the entry just added, so Clean leaves this browser's cache alone
            // while the browser runs.
            l[l.Count - 1].Process = "chrome";
            l.Add(C("Cache Microsoft Edge", "Navigateurs", "Cache web, code, GPU",
                    Chromium(@"%LOCALAPPDATA%\Microsoft\Edge"), "*", true, 0, false, true));
            l[l.Count - 1].Process = "msedge";
            l.Add(C("Cache Brave", "Navigateurs", "Cache web, code, GPU",
                    Chromium(@"%LOCALAPPDATA%\BraveSoftware\Brave-Browser"), "*", true, 0, false, true));
            l[l.Count - 1].Process = "brave";
            l.Add(C("Cache Mozilla Firefox", "Navigateurs", "cache2 des profils",
                    new[] { @"%LOCALAPPDATA%\Mozilla\Firefox\Profiles\*\cache2" }, "*", true, 0, false, true));
            l[l.Count - 1].Process = "firefox";

            // The final false leaves this category switched off by default.
            l.Add(C("Documents récents", "Confidentialité", "Raccourcis de l'historique « Récents »",
                    new[] { @"%APPDATA%\Microsoft\Windows\Recent" }, "*.lnk", false, 0, false, false));

            // The Recycle Bin has no Paths; Scan and Clean both test Recycle before touching
            // Paths.
            CleanCategory bin = C("Corbeille", "Windows", "Vide la corbeille de tous les lecteurs", new string[0], "*", false, 0, false, true);
            bin.Recycle = true;
            l.Add(bin);
            return l;
        }

        // ---- paths ----------------------------------------------------------

        /// <summary>Expands %VARS% and * wildcards into real existing directories.</summary>
        static List<string> Resolve(string p)
        {
            p = Environment.ExpandEnvironmentVariables(p);
            string[] bits = p.Split('\\');
            // The first segment becomes the root ("C:" gives "C:\"), and each later segment
            // narrows the candidate list. A literal segment keeps a candidate only if that
            // subdirectory exists, while a wildcard segment replaces it with every matching
            // subdirectory. For "...\Profiles\*\cache2", the * step yields each profile folder and
            // the cache2 step keeps only those that have one. If any step matches nothing, the
            // result is empty.
            List<string> cur = new List<string> { bits[0] + "\\" };
            for (int i = 1; i < bits.Length; i++)
            {
                string b = bits[i];
                // Empty segments, from doubled or trailing backslashes, are skipped.
                if (b.Length == 0) continue;
                List<string> next = new List<string>();
                foreach (string d in cur)
                {
                    if (b.Contains("*"))
                    {
                        // An unreadable directory is dropped silently, so one bad branch doesn't
                        // fail the whole pattern.
                        try { next.AddRange(Directory.GetDirectories(d, b)); } catch { }
                    }
                    else
                    {
                        string s = Path.Combine(d, b);
                        if (Directory.Exists(s)) next.Add(s);
                    }
                }
                cur = next;
            }
            return cur;
        }

        // ---- scanning -------------------------------------------------------

        static void Walk(string dir, string pattern, bool rec, DateTime cutoff, CleanCategory c)
        {
            // Each failure, such as access denied or a file vanishing, skips only that file or
            // folder. Size and Count accumulate into c across recursive calls and across roots.
            try
            {
                foreach (string f in Directory.GetFiles(dir, pattern))
                {
                    try
                    {
                        FileInfo fi = new FileInfo(f);
                        if (fi.LastWriteTime > cutoff) continue;
                        c.Files.Add(f);
                        c.Size += fi.Length;
                        c.Count++;
                    }
                    catch { }
                }
            }
            catch { }
            if (!rec) return;
            try
            {
                foreach (string d in Directory.GetDirectories(dir))
                {
                    // Reparse points such as junctions and symlinks are not followed, so the walk
                    // cannot leave the category's folders or loop. A folder whose attributes can't
                    // be read is skipped.
                    try { if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue; } catch { continue; }
                    Walk(d, pattern, rec, cutoff, c);
                }
            }
            catch { }
        }

        static DateTime Cutoff(CleanCategory c)
        {
            // With MinAgeHours 24 at 10:00, the cutoff is 10:00 the previous day. A file last
            // written at 09:59 that day qualifies, but one written at 10:01 does not.
            return c.MinAgeHours <= 0 ? DateTime.MaxValue : DateTime.Now.AddHours(-c.MinAgeHours);
        }

        public static void Scan(CleanCategory c)
        {
            c.Files.Clear(); c.Size = 0; c.Count = 0;
            if (c.Recycle)
            {
                SHQUERYRBINFO qi = new SHQUERYRBINFO();
                qi.cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO));
                // A null root queries all drives. A zero (S_OK) result copies the size and item
                // count; on failure both stay zero.
                if (SHQueryRecycleBin(null, ref qi) == 0) { c.Size = qi.i64Size; c.Count = (int)qi.i64NumItems; }
            }
            else
            {
                // Case-insensitive dedupe, so two patterns resolving to the same folder don't
                // count its files twice.
                HashSet<string> roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string raw in c.Paths)
                    foreach (string d in Resolve(raw))
                        if (roots.Add(d)) Walk(d, c.Pattern, c.Recursive, Cutoff(c), c);
            }
            c.Scanned = true;
        }

        public static bool IsRunning(CleanCategory c)
        {
            if (c.Process == null) return false;
            // Only the count matters, so each Process object is disposed right away.
            Process[] ps = Process.GetProcessesByName(c.Process);
            foreach (Process p in ps) p.Dispose();
            return ps.Length > 0;
        }

        /// <summary>Deletes what the last Scan found. Returns bytes actually freed.</summary>
        public static long Clean(CleanCategory c)
        {
            long freed = 0;
            // The running check happens at clean time, so a browser opened after scanning still
            // blocks deletion.
            c.SkippedRunning = IsRunning(c);
            if (c.SkippedRunning) return 0;

            if (c.Recycle)
            {
                // A Count of 0 from the last Scan means the bin is not emptied at all. Flags 0x01,
                // 0x02 and 0x04 suppress confirmation, progress UI and sound. The freed value
                // reported is the scanned size, not a fresh measurement.
                if (c.Count == 0) return 0;
                if (SHEmptyRecycleBin(IntPtr.Zero, null, 0x01 | 0x02 | 0x04) == 0) freed = c.Size;
                return freed;
            }

            foreach (string f in c.Files)
            {
                try
                {
                    FileInfo fi = new FileInfo(f);
                    // Files gone since the scan are skipped without counting. The length is read
                    // before deletion, and the read-only attribute is cleared so Delete can remove
                    // the file.
                    if (!fi.Exists) continue;
                    long len = fi.Length;
                    if ((fi.Attributes & FileAttributes.ReadOnly) != 0) fi.Attributes = FileAttributes.Normal;
                    fi.Delete();
                    freed += len;
                }
                catch { }   // locked – the app is using it; skip
            }
            // Empty folders are pruned only for aged, recursive categories, with the same cutoff
            // so recently created folders stay.
            if (c.MinAgeHours > 0 && c.Recursive)
            {
                // Paths are resolved again rather than reusing Scan's roots, and the cutoff is
                // recomputed at this moment.
                foreach (string raw in c.Paths)
                    foreach (string d in Resolve(raw))
                        RemoveEmptyDirs(d, true, Cutoff(c));
            }
            return freed;
        }

        static void RemoveEmptyDirs(string dir, bool isRoot, DateTime cutoff)
        {
            try
            {
                // Children are handled first, so a folder that contained only empty subfolders
                // becomes empty and is removed in the same pass. Reparse points are skipped here
                // as in Walk.
                foreach (string d in Directory.GetDirectories(dir))
                    if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0)
                        RemoveEmptyDirs(d, false, cutoff);
                // never remove the root folder itself; its creation time is judged, since the
                // deletions just made have set its write time to now
                if (!isRoot && Directory.GetFileSystemEntries(dir).Length == 0
                    && Directory.GetCreationTime(dir) < cutoff)
                    Directory.Delete(dir);
            }
            catch { }
        }

        /// <summary>
        /// Scan sets cbSize to the marshalled size of this struct before calling SHQueryRecycleBin.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHQueryRecycleBin(string root, ref SHQUERYRBINFO info);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHEmptyRecycleBin(IntPtr hwnd, string root, uint flags);
    }
}
