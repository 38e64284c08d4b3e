using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using static OptiCare.Tests.Gui;

namespace OptiCare.Tests
{
    public class RegistryTests
    {
        const string Fonts = @"Software\Microsoft\Windows NT\CurrentVersion\Fonts";

        [Fact]
        public void AMissingFontIsFixedWithABackupThatRestoresIt()
        {
            using (HkcuValue(Fonts, "Police Disparue (TrueType)", "police-disparue-opticare.ttf"))
            using (var f = Start())
            {
                var page = Show<RegistryPage>(f, "Registre");
                Assert.Equal(1, Pump(page.ScanAsync()));
                // Backups are named to the second: a fix of another test in this second would share the folder.
                Pump(System.Threading.Tasks.Task.Delay(1100));
                var before = Directory.GetDirectories(RegEngine.BackupRoot);
                Assert.Equal(1, Pump(page.FixAsync()));
                using (var k = Registry.CurrentUser.OpenSubKey(Fonts)) Assert.Null(k.GetValue("Police Disparue (TrueType)"));
                string backup = Directory.GetDirectories(RegEngine.BackupRoot).Except(before).Single();

                Assert.Equal(1, RegEngine.Restore(backup, out int failed));
                Assert.Equal(0, failed);
                using (var k = Registry.CurrentUser.OpenSubKey(Fonts)) Assert.Equal("police-disparue-opticare.ttf", k.GetValue("Police Disparue (TrueType)"));
            }
        }
    }
}
