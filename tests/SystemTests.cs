using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static OptiCare.Tests.Gui;

namespace OptiCare.Tests
{
    public class SystemTests
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Fonts = @"Software\Microsoft\Windows NT\CurrentVersion\Fonts";

        static string Stat(DashboardPage d, string title)
        {
            var card = All(d).OfType<Panel>().First(p => p.Controls.OfType<Label>().Any(l => l.Text == title));
            return card.Controls.OfType<Label>().ElementAt(1).Text;
        }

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
                int mem = int.Parse(Stat(d, "Mémoire utilisée").TrimEnd(' ', '%'));
                Assert.InRange(mem, 1, 99);
                // 2 KiB of junk, one registry issue, two startup programs: only the issue costs a point.
                Assert.Equal((mem > 85 ? 87 : mem > 70 ? 94 : 99).ToString(), All(d).OfType<Ring>().Single().Center);
            }
        }

        [Fact]
        public void PerformanceReadsProcessorMemoryAndProcesses()
        {
            using (var f = Start())
            {
                var p = Show<PerformancePage>(f, "Performances");
                foreach (var r in All(p).OfType<Ring>()) Assert.InRange(r.Value, 0, 100);
                Assert.InRange(All(p).OfType<Ring>().ElementAt(1).Value, 1, 99);
                var lv = All(p).OfType<ListView>().Single();
                Assert.Contains(lv.Items.Cast<ListViewItem>(), it => (int)it.Tag == Process.GetCurrentProcess().Id);
            }
        }
    }
}
