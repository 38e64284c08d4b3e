/*
 * Feeds the drivers and protection pages with WMI query results read from text files under the
 * folder named by WMI_STANDIN_DATA, and checks how those pages list, filter and act on them.
 * External commands are replaced by scripts placed on the PATH, and dialogs are answered
 * automatically.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static OptiCare.Tests.Gui;

namespace OptiCare.Tests
{
    public class WmiTests
    {
        /// <summary>
        /// Writes one class's instances to &lt;data&gt;/&lt;namespace&gt;/&lt;class&gt;.txt as
        /// key=value lines, with a blank line between instances; the environment variable must
        /// already be set, since Path.Combine throws on a null path.
        /// </summary>
        static string Wmi(string ns, string cls, string text)
        {
            string dir = Path.Combine(Environment.GetEnvironmentVariable("WMI_STANDIN_DATA"), ns);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, cls + ".txt"), text);
            return dir;
        }

        [Fact]
        public void DriversListsFaultyDevicesFirstAndHidesGenericOnes()
        {
            using (Env("WMI_STANDIN_DATA", Dir()))
            {
                Wmi("root/cimv2", "Win32_PnPSignedDriver",
                    "DeviceID=PCI\\1\nDeviceName=Carte réseau Essai\nManufacturer=Realtek\nDriverVersion=10.1\nDriverDate=20230115000000.000000-000\nDeviceClass=NET\n\n" +
                    "DeviceID=PCI\\2\nDeviceName=Contrôleur défaillant\nManufacturer=Intel\nDriverVersion=2.0\nDeviceClass=SYSTEM\n\n" +
                    "DeviceID=ROOT\\3\nDeviceName=Périphérique générique\nManufacturer=Microsoft\nDriverVersion=10.0\nDeviceClass=SYSTEM\n");
                // PCI\2 and PCI\1 match driver records by DeviceID while USB\4 has none, giving
                // four devices in all, which the status line counts.
                Wmi("root/cimv2", "Win32_PnPEntity",
                    "DeviceID=PCI\\2\nName=Contrôleur défaillant\nConfigManagerErrorCode=43\n\n" +
                    "DeviceID=USB\\4\nName=Appareil sans pilote\nConfigManagerErrorCode=28\n\n" +
                    "DeviceID=PCI\\1\nName=Carte réseau Essai\nConfigManagerErrorCode=0\n");
                using (var f = Start())
                {
                    var page = Show<DriversPage>(f, "Pilotes");
                    var lv = All(page).OfType<ListView>().First();
                    Until(() => Status(f).StartsWith("Pilotes installés :") || Status(f).StartsWith("Erreur"));
                    Assert.Equal("Pilotes installés : 4.", Status(f));
                    var rows = lv.Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToList();
                    // The generic ROOT device is hidden, and rows with an error code come before
                    // the OK one. Both sides format the date with the current culture, because '/'
                    // in the format stands for the culture's separator.
                    Assert.Equal(new[] {
                        "Appareil sans pilote|Pilote non installé||(aucun pilote)||",
                        "Contrôleur défaillant|Arrêté (erreur signalée)|Intel|2.0||SYSTEM",
                        "Carte réseau Essai|OK|Realtek|10.1|" + new DateTime(2023, 1, 15).ToString("dd/MM/yyyy") + "|NET" }, rows);
                    // Unchecking the page's only check box shows the generic device again.
                    All(page).OfType<CheckBox>().Single().Checked = false;
                    Assert.Contains(lv.Items.Cast<ListViewItem>(), i => i.Text == "Périphérique générique");

                    // An update found by Windows Update is not installed when its restore point fails.
                    using (OnPath("powershell.exe", "exit 1\n"))
                    using (var answers = Answer(DialogResult.Yes))
                    {
                        var up = All(page).OfType<ListView>().Single(l => l.CheckBoxes);
                        // The update is added directly to the checkable list, tagged and checked,
                        // so no search runs first.
                        up.Items.Add(new ListViewItem("Pilote Essai") { Tag = new DriverUpdate { Title = "Pilote Essai" } }).Checked = true;
                        Button(page, "Installer la sélection").PerformClick();
                        // The first dialog is the confirmation answered Yes; the second reports
                        // the failure caused by the script on the PATH exiting with 1.
                        Until(() => answers.Texts.Count == 2);
                        Assert.Equal("Erreur pendant l'installation :\nle point de restauration n'a pas pu être créé, aucun pilote n'a été installé.", answers.Texts[1]);
                    }
                }
            }
        }

        [Fact]
        public void ProtectionNamesTheProductsAndItsEngineRemovesTheEicarFile()
        {
            // The engine path is a product folder next to the parent of the PATH directory that
            // holds reg.exe; First throws if no PATH entry has it.
            string engine = Path.Combine(Path.GetDirectoryName(Environment.GetEnvironmentVariable("PATH").Split(':').First(p => File.Exists(Path.Combine(p, "reg.exe")))), "Kaspersky", "avp.com");
            string folder = Dir(), eicar = Path.Combine(folder, "essai.com");
            File.WriteAllText(eicar, "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
            // A harmless second file means the scan must report exactly one row.
            File.WriteAllText(Path.Combine(folder, "sain.txt"), "rien");
            using (Env("WMI_STANDIN_DATA", Dir()))
            {
                Wmi("root/SecurityCenter2", "AntiVirusProduct", "displayName=Kaspersky Plus\nproductState=266240\npathToSignedReportingExe=" + engine + "\n");
                Wmi("root/SecurityCenter2", "FirewallProduct", "displayName=Pare-feu Essai\nproductState=266240\npathToSignedReportingExe=\n");
                using (var f = Start())
                using (Answer(DialogResult.Yes))
                {
                    var page = Show<ProtectionPage>(f, "Protection");
                    var labels = All(page).OfType<Label>();
                    // Polls until the antivirus name appears before checking the firewall label.
                    Until(() => labels.Any(l => l.Text == "Kaspersky Plus"));
                    Assert.Contains(labels, l => l.Text == "Pare-feu Essai");

                    // The folder named as a drive root is, with its closing backslash (D:\).
                    Pump(page.RunScan("dossier", folder + @"\"));
                    var lv = All(page).OfType<ListView>().Single();
                    var row = lv.Items.Cast<ListViewItem>().Single();
                    Assert.Equal(eicar, row.SubItems[2].Text);
                    Assert.True(row.Checked);
                    Button(page, "Traiter la sélection").PerformClick();
                    // Column 4 gains a check mark once the engine has handled the file, which must
                    // then be gone.
                    Until(() => row.SubItems[4].Text.StartsWith("✔"));
                    Assert.False(File.Exists(eicar));
                }
            }
        }
    }
}
