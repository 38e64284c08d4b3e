/*
 * Exercises the Internet page through the main window: a speed test that adds one entry to the
 * kept history, a second start that interrupts a running test without recording it, and an
 * analysis that lists DNS and proxy findings and then applies the checked ones. Each test opens
 * the window with Start, reaches the page through its nav button and pumps the message loop so the
 * page's asynchronous work finishes on the UI thread. The proxy test writes its own HKCU values,
 * which its scopes delete afterwards, and answers every message box with Yes while the scope is
 * open.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static OptiCare.Tests.Gui;

namespace OptiCare.Tests
{
    public class InternetTests
    {
        [Fact]
        public void SpeedTestMeasuresTheStandInAndKeepsTheResult()
        {
            using (var f = Start())
            {
                var page = Show<InternetPage>(f, "Internet");
                // The history may already hold results from earlier runs, so counts are compared
                // with this starting count.
                int before = SpeedTest.History().Count;
                Pump(page.StartTest());
                var all = SpeedTest.History();
                Assert.Equal(before + 1, all.Count);
                Assert.True(all[0].Down > 0 && all[0].Up > 0);
                // The new result is expected at index 0, ahead of older ones.
                Assert.Equal("Boucle locale", all[0].Isp);
                // The history list is told apart from the page's other list views by its seven
                // columns.
                var hist = All(page).OfType<ListView>().First(l => l.Columns.Count == 7);
                Assert.Equal(before + 1, hist.Items.Count);
                Assert.StartsWith("Test de débit : ↓ ", Status(f));
                // A last sample posted as the download ended must not replace its result in the tile
                // (the status line shows that result unrounded, unlike the history's CSV).
                string down = Status(f).Split('↓')[1].Split('·')[0].Trim();
                Pump(System.Threading.Tasks.Task.Delay(500));
                Assert.Contains(All(page).OfType<Label>(), l => l.Text == down);
            }
        }

        [Fact]
        public void ASecondClickStopsTheRunningTest()
        {
            using (var f = Start())
            {
                var page = Show<InternetPage>(f, "Internet");
                int before = SpeedTest.History().Count;
                var first = page.StartTest();
                // The wait lets the first test get under way, so the second StartTest call acts as
                // the stop click.
                Pump(System.Threading.Tasks.Task.Delay(1500));
                Pump(page.StartTest());
                // The interrupted task must still end without throwing, or Pump would rethrow its
                // exception.
                Pump(first);
                Assert.Equal("Test de débit interrompu.", Status(f));
                Assert.Equal(before, SpeedTest.History().Count);
            }
        }

        [Fact]
        public void AnalysisComparesTheDnsServersAndTurnsTheProxyOff()
        {
            const string settings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
            using (HkcuValue(settings, "ProxyServer", "127.0.0.1:3128"))
            using (HkcuValue(settings, "ProxyEnable", 1))
            using (var f = Start())
            using (Answer(DialogResult.Yes))
            {
                var page = Show<InternetPage>(f, "Internet");
                Button(page, "Optimiser ma connexion").PerformClick();
                var analyse = Button(page, "Analyser ma connexion");
                analyse.PerformClick();
                // The findings list is picked as the page's list view with check boxes.
                var lv = All(page).OfType<ListView>().First(l => l.CheckBoxes);
                // The analyse button is enabled again only once the analysis has ended, so both
                // conditions are needed.
                Until(() => analyse.Enabled && lv.Items.Count > 0);
                var rows = lv.Items.Cast<ListViewItem>().ToList();
                var dns = rows.Single(i => i.SubItems[1].Text == "Serveurs DNS" && i.SubItems[2].Text.Contains("127.0.0.53"));
                Assert.Matches(new Regex(@"Actuel : \d+ ms · .*Cloudflare \d+ ms"), dns.SubItems[3].Text);
                var proxy = rows.Single(i => i.SubItems[1].Text == "Proxy");
                Assert.Equal("127.0.0.1:3128", proxy.SubItems[2].Text);
                Assert.True(proxy.Checked);

                Button(page, "Appliquer la sélection").PerformClick();
                // Column 4 holds the outcome of the applied fix; a leading check mark means it
                // succeeded.
                Until(() => proxy.SubItems[4].Text.StartsWith("✔"));
                using (var k = Registry.CurrentUser.OpenSubKey(settings)) Assert.Equal(0, k.GetValue("ProxyEnable"));
            }
        }
    }
}
