/*
 * Unit checks of the engines behind the pages, run without the main window. Command lines are
 * parsed for the program they run, startup entries are switched off and on, and leftover folders
 * are chosen for a program. The cleaner's age filter, the protection scan's heuristics, speed
 * result CSV and rates, and size and score formats are also checked. State comes from HKCU values
 * and temporary folders that the tests create, and environment variables such as LOCALAPPDATA,
 * TEMP and PATH redirect the engines to them. Some tests set the thread culture to check that
 * output does not depend on it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using static OptiCare.Tests.Gui;

namespace OptiCare.Tests
{
    public class RulesTests
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// Discards the progress texts that Heuristics reports.
        /// </summary>
        sealed class NoProgress : IProgress<string> { public void Report(string value) { } }

        [Fact]
        public void TargetOfKeepsTheProgramAndLeavesHostsAndRelativeNamesOut()
        {
            // For a quoted path the target ends at the closing quote, and the arguments are
            // dropped.
            Assert.Equal(@"C:\Program Files\Outil\outil.exe", RegEngine.TargetOf(@"""C:\Program Files\Outil\outil.exe"" --tray"));
            // Unquoted, the path is kept up to the program's extension, so the space in Program
            // Files does not split it.
            Assert.Equal(@"C:\Program Files\Outil\unins000.exe", RegEngine.TargetOf(@"C:\Program Files\Outil\unins000.exe /SILENT"));
            Assert.Equal(@"D:\jeux\lanceur.bat", RegEngine.TargetOf(@"D:\jeux\lanceur.bat -x"));
            // rundll32 and powershell give null, so the file they are given is not taken as the
            // target.
            Assert.Null(RegEngine.TargetOf(@"C:\Windows\System32\rundll32.exe C:\absent\x.dll,Entree"));
            Assert.Null(RegEngine.TargetOf(@"""C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe"" -File x.ps1"));
            // A bare name with no folder gives null, as does a quote that is never closed.
            Assert.Null(RegEngine.TargetOf("outil.exe /s"));
            Assert.Null(RegEngine.TargetOf(@"""C:\sans fin"));
            // A null target never counts as missing.
            Assert.False(RegEngine.Missing(null));
        }

        [Fact]
        public void StartupEntriesAreDisabledAndEnabledWithoutBeingDeleted()
        {
            using (HkcuValue(Run, "OutilEssai", "/usr/bin/true"))
            {
                // The entry is listed again after each change, so the check also shows that
                // disabling keeps it in the list.
                Func<StartupItem> item = () => StartupEngine.List().Single(i => i.Name == "OutilEssai");
                Assert.True(item().Enabled);
                StartupEngine.SetEnabled(item(), false);
                Assert.False(item().Enabled);
                StartupEngine.SetEnabled(item(), true);
                Assert.True(item().Enabled);
            }
        }

        /// <summary>
        /// Writes an uninstall key under HKCU with the given name and optional install location,
        /// then returns it as the engine lists it.
        /// </summary>
        static InstalledApp Installed(string name, string location)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Uninstall + name))
            {
                k.SetValue("DisplayName", name); k.SetValue("UninstallString", "/usr/bin/true");
                if (location != null) k.SetValue("InstallLocation", location);
            }
            return UninstallEngine.List().Single(a => a.Name == name);
        }

        [Fact]
        public void LeftoversNeverTakeAnotherProgramsFolderOrAGenericName()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            string mine = Path.Combine(appData, "Atelier" + tag), theirs = Path.Combine(appData, "Studio" + tag);
            Directory.CreateDirectory(mine); Directory.CreateDirectory(theirs);
            // A generic Update folder in AppData, which a program named "Update 2.1" must not
            // claim.
            Directory.CreateDirectory(Path.Combine(appData, "Update"));
            try
            {
                Installed("Studio" + tag + " Pro", theirs);
                var app = Installed("Atelier" + tag, null);
                // The Atelier entry is renamed to Studio+tag. That is the start of the other
                // program's name, whose install location is theirs.
                using (var k = Registry.CurrentUser.OpenSubKey(Uninstall + app.Name, true)) k.SetValue("DisplayName", "Studio" + tag);
                // The same program under another name: its folder belongs to the other program.
                var renamed = UninstallEngine.List().Single(a => a.Name == "Studio" + tag);
                // Even with the matching name, the folder of the Studio … Pro program is not
                // offered.
                Assert.DoesNotContain(UninstallEngine.FindLeftovers(renamed, false), l => l.Path == theirs);
                var update = Installed("Update 2.1", null);
                // The kind "Dossier" marks folders; a generic name yields none.
                Assert.DoesNotContain(UninstallEngine.FindLeftovers(update, false), l => l.Kind == "Dossier");
                using (var k = Registry.CurrentUser.OpenSubKey(Uninstall + app.Name, true)) k.SetValue("DisplayName", "Atelier" + tag);
                // Renamed back, the program's own folder matching its name is found.
                Assert.Contains(UninstallEngine.FindLeftovers(UninstallEngine.List().Single(a => a.Name == "Atelier" + tag), false), l => l.Path == mine);
            }
            finally
            {
                // The uninstall keys are removed whatever the test's outcome.
                foreach (var n in new[] { "Studio" + tag + " Pro", "Atelier" + tag, "Update 2.1" }) Registry.CurrentUser.DeleteSubKeyTree(Uninstall + n, false);
            }
        }

        [Fact]
        public void CleanerFiltersByAgeAndExpandsStarFoldersOnly()
        {
            string local = Dir();
            using (Env("LOCALAPPDATA", local))
            {
                var cats = CleanerEngine.Build();
                var wer = cats.Single(c => c.Name == "Rapports d'erreurs Windows");
                string werDir = Path.Combine(local, "Microsoft", "Windows", "WER");
                Directory.CreateDirectory(werDir);
                // A file written just now is still counted, so this category takes files of any
                // age.
                Old(Path.Combine(werDir, "recent.wer"), 10, 0);
                CleanerEngine.Scan(wer);
                Assert.Equal(1, wer.Count);

                var ff = cats.Single(c => c.Name == "Cache Mozilla Firefox");
                string profiles = Path.Combine(local, "Mozilla", "Firefox", "Profiles");
                foreach (var p in new[] { "a.default", "b.travail" })
                {
                    Directory.CreateDirectory(Path.Combine(profiles, p, "cache2", "entries"));
                    Old(Path.Combine(profiles, p, "cache2", "entries", "x"), 100, 1);
                }
                // A file named cache2 lies directly under Profiles. Count 2 and size 200 show that
                // only the two profile folders' caches were taken.
                Old(Path.Combine(profiles, "cache2"), 7, 1);
                CleanerEngine.Scan(ff);
                Assert.Equal(2, ff.Count);
                Assert.Equal(200, ff.Size);
            }
            // Built before TEMP changes, yet its scan reads the new folder, so the path is
            // resolved when scanned.
            var temp = CleanerEngine.Build()[0];
            string t = Dir();
            using (Env("TEMP", t))
            {
                // Only the 25-hour file is kept, so the age limit lies between 23 and 25 hours.
                Old(Path.Combine(t, "25h"), 1, 25);
                Old(Path.Combine(t, "23h"), 1, 23);
                CleanerEngine.Scan(temp);
                Assert.Equal(new[] { "25h" }, temp.Files.Select(Path.GetFileName));
            }
        }

        [Fact]
        public void ProtectionRatesHiddenScriptsAndSplitsQuotedTaskFields()
        {
            using (OnPath("schtasks.exe", "echo '\"PC\",\"\\Essai, pub\",\"N/A\",\"Prêt\",\"Interactif\",\"N/A\",\"0\",\"Moi\",\"\"\"C:\\Outils\\pub.exe\"\" /promo\",\"N/A\",\"\",\"Activée\"'\n"))
            using (HkcuValue(Run, "Maj", "powershell.exe -w hidden -enc SQBFAFgAIAAoAE4AZQB3AC0ATwBiAGoAZQBjAHQAKQA="))
            using (HkcuValue(Run, "Sain", "/usr/bin/true"))
            {
                var found = Security.Heuristics(new NoProgress());
                var run = found.Single(t => t.Kind == "Démarrage suspect");
                Assert.Equal(3, run.Level);
                Assert.StartsWith("Maj ", run.Item);
                var task = found.Single(t => t.Kind == "Tâche publicitaire");
                Assert.Equal(@"\Essai, pub", task.Item);
                Assert.EndsWith(@"""C:\Outils\pub.exe"" /promo", task.Detail);
            }
        }

        [Fact]
        public void SpeedResultsRatesAndLinksReadAsWritten()
        {
            // A culture whose time separator is '.' must not change the file.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fi-FI");
            var r = new SpeedResult { Date = new DateTime(2026, 12, 1, 20, 5, 9), Ping = 12.34, Jitter = 1.5, Down = 940.25, Up = 88, Isp = "Opérateur; SA", Server = "Paris", Link = "Wi-Fi\nbox" };
            var back = SpeedResult.FromCsv(r.ToCsv());
            Assert.Equal(r.Date, back.Date);
            // The CSV keeps one decimal: 12.34 becomes 12.3 and 940.25 becomes 940.3.
            Assert.Equal(new[] { 12.3, 1.5, 940.3, 88 }, new[] { back.Ping, back.Jitter, back.Down, back.Up });
            // The semicolon in the ISP name becomes a comma and the newline becomes a space, so
            // each record stays on one line with ';' separators.
            Assert.Equal(new[] { "Opérateur, SA", "Paris", "Wi-Fi box" }, new[] { back.Isp, back.Server, back.Link });
            // A header row and a row with too few fields both read as null.
            Assert.Null(SpeedResult.FromCsv("Date;Ping;Gigue;Down;Up;FAI;Serveur;Lien"));
            Assert.Null(SpeedResult.FromCsv("2026-12-01 20:05:09;12"));

            // The upload body is the buffer over and over, whatever their two lengths.
            byte[] data = Enumerable.Range(0, 100000).Select(i => (byte)i).ToArray();
            // 150000 bytes from a 100000-byte buffer: the whole buffer, then its first 50000.
            var body = new CountingContent(data, 150000, n => { }, CancellationToken.None).ReadAsByteArrayAsync().Result;
            Assert.Equal(data.Concat(data.Take(50000)), body);

            // The culture is reset so the following expected texts use '.' for decimals.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            // Below 100 a rate has one decimal; from 100 it has none; from 1000 it is in Gbit/s,
            // with one decimal below 10.
            Assert.Equal("99.9 Mbit/s", NetEngine.Rate(99.94));
            Assert.Equal("100 Mbit/s", NetEngine.Rate(100));
            Assert.Equal("1.0 Gbit/s", NetEngine.Rate(1000));
            Assert.Equal("2.5 Gbit/s", NetEngine.Rate(2500));
            Assert.Equal("10 Gbit/s", NetEngine.Rate(10000));

            // A speed of 1201 Mbit/s is shown as 1.2 Gbit/s.
            Assert.Equal("Wi-Fi 6 (802.11ax) · 5 GHz · signal 80 % · 1.2 Gbit/s",
                new LinkInfo { Wifi = true, Radio = "Wi-Fi 6 (802.11ax)", Band = "5 GHz", Signal = 80, SpeedMbps = 1201 }.Summary);
            Assert.Equal("Wi-Fi 802.11g", new LinkInfo { Wifi = true, Radio = "802.11g" }.Summary);
            Assert.Equal("Wi-Fi", new LinkInfo { Wifi = true }.Summary);
            // Without Wifi the link is named Ethernet.
            Assert.Equal("Ethernet · 100 Mbit/s", new LinkInfo { SpeedMbps = 100 }.Summary);
        }

        [Fact]
        public void SizesAndScoreColoursAtTheirBounds()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            // Under 1024 bytes, negatives included, sizes stay in o. 102297 / 1024 ≈ 99.9 keeps a
            // decimal, while 102400 gives 100 without one. 2^50 is still 1024 To.
            Assert.Equal("-5 o", Ui.Size(-5));
            Assert.Equal("1023 o", Ui.Size(1023));
            Assert.Equal("1.0 Ko", Ui.Size(1024));
            Assert.Equal("99.9 Ko", Ui.Size(102297));
            Assert.Equal("100 Ko", Ui.Size(102400));
            Assert.Equal("1.0 Mo", Ui.Size(1L << 20));
            Assert.Equal("1024 To", Ui.Size(1L << 50));
            // Scores of 80 and up are Good, 50 to 79 Warn, and below 50 Bad.
            Assert.Equal(Theme.Good, Theme.ScoreColor(80));
            Assert.Equal(Theme.Warn, Theme.ScoreColor(79));
            Assert.Equal(Theme.Warn, Theme.ScoreColor(50));
            Assert.Equal(Theme.Bad, Theme.ScoreColor(49));
            Assert.Equal(Theme.Bad, Theme.ScoreColor(-3));
        }
    }
}
