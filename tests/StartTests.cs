/*
 * Checks the main window as started. Each nav button selects itself and shows exactly one of the
 * ten pages, and activation loads the performance, driver and protection pages. The cleaner
 * removes only old temporary files, and an ended trial makes the start fail behind the activation
 * dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static OptiCare.Tests.Gui;

namespace OptiCare.Tests
{
    public class StartTests
    {
        [Fact]
        public void EachNavButtonShowsItsPageAndActivatesIt()
        {
            using (var f = Start())
            {
                var pages = All(f).OfType<Page>().ToList();
                // The window is expected to hold ten pages, with the dashboard shown first.
                Assert.Equal(10, pages.Count);
                Assert.True(All(f).OfType<DashboardPage>().Single().Visible);
                foreach (var nav in All(f).OfType<NavButton>().ToList())
                {
                    Click(nav);
                    Application.DoEvents();
                    Assert.True(nav.Selected);
                    Assert.Single(pages, p => p.Visible);
                }
                // Activated is what loads these pages: the rings, the driver list, the security cards.
                var perf = Show<PerformancePage>(f, "Performances");
                // The ring centres show a percentage once the page has loaded.
                Assert.All(All(perf).OfType<Ring>(), r => Assert.EndsWith(" %", r.Center));
                Show<DriversPage>(f, "Pilotes");
                // Either status is accepted, so a failing WMI query still ends the wait.
                Until(() => Status(f).StartsWith("Pilotes installés :") || Status(f).StartsWith("Erreur WMI"));
                var prot = Show<ProtectionPage>(f, "Protection");
                // The protection page's "…" placeholder labels must all be replaced.
                Until(() => !All(prot).OfType<Label>().Any(l => l.Text == "…"));
            }
        }

        [Fact]
        public void CleanerDeletesOnlyFilesOlderThanTheCategoryAge()
        {
            string temp = Dir();
            using (Env("TEMP", temp))
            using (var f = Start())
            {
                string old = Path.Combine(temp, "ancien.tmp"), recent = Path.Combine(temp, "recent.tmp");
                // The 30-hour file is deleted and the 2-hour one kept, so only its 3000 bytes are
                // counted.
                Old(old, 3000, 30);
                Old(recent, 5000, 2);
                Assert.Equal(3000, Pump(f.Cleaner.ScanAsync()));
                Assert.Equal(3000, Pump(f.Cleaner.CleanAsync()));
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(recent));
                // An empty skipped text means no file failed to delete.
                Assert.Equal("", f.Cleaner.SkippedText());
            }
        }

        [Fact]
        public void AnEndedTrialShowsTheBlockingDialog()
        {
            using (LicenceStores(out string reg, out _))
            {
                Licence.Status(true);
                // After a first read, the stored start is replaced by one 40 days back, past the
                // 30-day trial.
                using (var k = Registry.CurrentUser.CreateSubKey(reg)) k.SetValue("Debut", LicDate(DateTime.Today.AddDays(-40)));
                Assert.True(Licence.Status(true).Blocked);

                string shown = null;
                // Unlocked shows the dialog modally, so this timer, ticking in that loop, reads
                // its texts and closes it; Unlocked then returns false.
                var t = new Timer { Interval = 100 };
                t.Tick += delegate
                {
                    var dlg = Application.OpenForms.OfType<ActivationForm>().FirstOrDefault();
                    if (dlg == null) return;
                    t.Stop();
                    shown = string.Join("\n", All(dlg).Select(c => c.Text));
                    dlg.Close();
                };
                t.Start();
                Assert.False(Program.Unlocked());
                Assert.Contains("La période d'essai de 30 jours est terminée.", shown);
            }
            // Once the scope ends, the status is read from the restored stores, which do not
            // block.
            Assert.False(Licence.Status(true).Blocked);
        }
    }
}
