/*
 * Registers a throwaway program under the per-user Uninstall key with a shell script as its
 * uninstaller, plus an AppData folder and a Software key that it leaves behind, then uninstalls it
 * through the Programs page. After the uninstall, the program must be gone from the first list and
 * both leftovers must appear in the second. Removing them must delete both, report two items in
 * the status line and reset the leftover count to zero.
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
    public class UninstallTests
    {
        [Fact]
        public void UninstallThenRemoveWhatTheProgramLeft()
        {
            // Six hex characters of a GUID keep the name apart from other runs and from installed
            // programs.
            string name = "OptiEssai" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string install = Path.Combine(Dir(), "install");
            Directory.CreateDirectory(install);
            // The script sits beside the install folder, outside the folder it deletes.
            string script = Path.Combine(install, "..", "desinstaller.sh");
            string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + name;
            // Deletes the install folder and the uninstall key's folder in Mono's file-backed
            // registry, whose path is the key with forward slashes, lowercased.
            File.WriteAllText(script, "#!/bin/sh\nrm -rf '" + install + "' \"$HOME/.mono/registry/CurrentUser/" + key.Replace('\\', '/').ToLowerInvariant() + "\"\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            using (var k = Registry.CurrentUser.CreateSubKey(key))
            {
                k.SetValue("DisplayName", name); k.SetValue("UninstallString", script);
                k.SetValue("InstallLocation", install); k.SetValue("Publisher", "Éditeur Essai");
            }
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), name);
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "reglages.ini"), "x=1");
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\" + name)) k.SetValue("Langue", "fr");

            using (var f = Start())
            using (var answers = Answer(DialogResult.Yes))
            {
                var page = Show<UninstallPage>(f, "Programmes");
                var lists = All(page).OfType<ListView>().ToList();
                lists[0].Items.Cast<ListViewItem>().Single(i => i.Text == name).Selected = true;
                Pump(page.UninstallAsync());
                Assert.DoesNotContain(lists[0].Items.Cast<ListViewItem>(), i => i.Text == name);
                var left = lists[1].Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToList();
                Assert.Contains(data, left);
                Assert.Contains(@"HKCU\Software\" + name, left);

                Pump(page.RemoveAsync());
                Assert.False(Directory.Exists(data));
                Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\" + name));
                Assert.StartsWith("2 élément(s) supprimé(s).", Status(f));
                Assert.Contains(All(page).OfType<Label>(), l => l.Text == $"Restes de « {name} » : 0 élément(s)");
            }
        }
    }
}
