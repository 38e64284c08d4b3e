/*
 * Plants a fonts entry whose file does not exist and checks three things. The scan finds that one
 * entry, the fix removes it while leaving a backup folder, and restoring that folder writes the
 * value back.
 */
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
                // NewBackup returns the one folder created by this fix.
                Assert.Equal(1, Pump(page.ScanAsync()));
                string backup = NewBackup(() => Assert.Equal(1, Pump(page.FixAsync())));
                using (var k = Registry.CurrentUser.OpenSubKey(Fonts)) Assert.Null(k.GetValue("Police Disparue (TrueType)"));

                // Restore returns the number of values written back and reports failures through
                // failed.
                Assert.Equal(1, RegEngine.Restore(backup, out int failed));
                Assert.Equal(0, failed);
                using (var k = Registry.CurrentUser.OpenSubKey(Fonts)) Assert.Equal("police-disparue-opticare.ttf", k.GetValue("Police Disparue (TrueType)"));
            }
        }
    }
}
