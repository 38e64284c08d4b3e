/*
 * Drives the running application through its dashboard, tools and performance pages and checks
 * what they show against the state each test plants first: a TEMP folder holding an old file,
 * per-user registry values, or a script on the PATH. The planted state is scoped by using blocks
 * that end with the test. The main form is started inside those scopes, and its dialogs are
 * answered automatically. Card and Stat locate a card by its title label, so assertions read
 * values without relying on control positions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static OptiCare.Tests.Gui;

namespace OptiCare.Tests
{
    public class SystemTests
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Fonts = @"Software\Microsoft\Windows NT\CurrentVersion\Fonts";

        /// <summary>
        /// Single throws when no panel, or more than one, carries a label with exactly this title,
        /// so card titles must stay unique on a page.
        /// </summary>
        static Panel Card(Control root, string title) { return All(root).OfType<Panel>().Single(p => p.Controls.OfType<Label>().Any(l => l.Text == title)); }
        /// <summary>
        /// Reads the card's second label, counted in control order, as the displayed value.
        /// </summary>
        static string Stat(DashboardPage d, string title) { return Card(d, title).Controls.OfType<Label>().ElementAt(1).Text; }

        [Fact]
        public void AnalyseScoresThisMachine()
        {
            string temp = Dir();
            Old(Path.Combine(temp, "vieux.log"), 2048, 48);
            using (Env("TEMP", temp))
            using (HkcuValue(Fonts, "Police Absente (TrueType)", "police-absente-opticare.ttf"))
            using (HkcuValue(Run, "OutilA", "/usr/bin/true --a"))
            using (HkcuValue(Run, "OutilB", "/usr/bin/true --b"))
            using (var f = Start())
            {
                var d = All(f).OfType<DashboardPage>().Single();
                Pump(d.Analyse());
                Assert.Equal("2.0 Ko", Stat(d, "Fichiers inutiles"));
                Assert.Equal("1", Stat(d, "Problèmes de registre"));
                Assert.Equal("2", Stat(d, "Programmes au démarrage"));
                // The memory figure varies by machine, so it is parsed from text such as "62 %"
                // and only bounded.
                int mem = int.Parse(Stat(d, "Mémoire utilisée").TrimEnd(' ', '%'));
                // The score expected below depends on this reading: 50 gives 99, 80 gives 94 and
                // 90 gives 87.
                Assert.InRange(mem, 1, 99);
                // 2 KiB of junk, one registry issue, two startup programs: only the issue costs a point.
                Assert.Equal((mem > 85 ? 87 : mem > 70 ? 94 : 99).ToString(), All(d).OfType<Ring>().Single().Center);
            }
        }

        [Fact]
        public void RepairAllDeletesTheJunkAndFixesTheRegistryWithABackup()
        {
            string temp = Dir(), junk = Path.Combine(temp, "vieux.log");
            Old(junk, 2048, 48);
            using (Env("TEMP", temp))
            using (HkcuValue(Fonts, "Police Cassée (TrueType)", "police-cassee-opticare.ttf"))
            using (var f = Start())
            using (var answers = Answer(DialogResult.Yes))
            {
                var d = All(f).OfType<DashboardPage>().Single();
                Pump(d.Analyse());
                // Waits for the dialog text containing "Réparation terminée" before checking
                // results; the folder NewBackup returns is where the .reg backup is looked for.
                string backup = NewBackup(() => { Click(Button(d, "Tout réparer")); Until(() => answers.Texts.Any(t => t.Contains("Réparation terminée"))); });
                Assert.False(File.Exists(junk));
                using (var k = Registry.CurrentUser.OpenSubKey(Fonts)) Assert.Null(k.GetValue("Police Cassée (TrueType)"));
                Assert.NotEmpty(Directory.GetFiles(backup, "*.reg"));
                Assert.Contains("2.0 Ko libérés sur le disque\n• 1 entrée(s) de registre corrigée(s)", answers.Texts.Last());
            }
        }

        [Fact]
        public void ToolsFlushTheDnsCacheAndShowWhatIpconfigSaid()
        {
            using (var f = Start())
            using (var answers = Answer(DialogResult.OK))
            {
                var page = Show<ToolsPage>(f, "Outils");
                Click(Button(Card(page, "Vider le cache DNS"), "Lancer"));
                Assert.Contains("ipconfig.exe /flushdns", answers.Texts.Single());
                Assert.Equal("Cache DNS vidé.", Status(f));

                // What ipconfig says on its error stream before closing its output is read to the end.
                using (OnPath("ipconfig.exe", "yes erreur 2>/dev/null | timeout 10 head -c 70000 >&2\necho vidé\n"))
                    Click(Button(Card(page, "Vider le cache DNS"), "Lancer"));
                // The script writes 70000 bytes of "erreur\n", 7 bytes per line, so 10000 lines;
                // the dialog shows standard output first, then standard error with its last
                // newline trimmed.
                Assert.Equal("vidé\n" + string.Concat(Enumerable.Repeat("erreur\n", 10000)).TrimEnd(), answers.Texts[1]);
            }
        }

        [Fact]
        public void PerformanceReadsProcessorMemoryAndProcesses()
        {
            using (var f = Start())
            {
                var p = Show<PerformancePage>(f, "Performances");
                // Every ring is a percentage; the second one must also lie between 1 and 99.
                foreach (var r in All(p).OfType<Ring>()) Assert.InRange(r.Value, 0, 100);
                Assert.InRange(All(p).OfType<Ring>().ElementAt(1).Value, 1, 99);
                var lv = All(p).OfType<ListView>().Single();
                // Each row's Tag holds a process id, and the test host's own process must be
                // listed.
                Assert.Contains(lv.Items.Cast<ListViewItem>(), it => (int)it.Tag == Process.GetCurrentProcess().Id);
            }
        }
    }
}
