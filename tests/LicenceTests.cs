/*
 * Checks the licence code in several ways. The trial days are computed from start dates stored in
 * the registry and in a file. Activate gives a specific message for each kind of wrong key, and
 * the activation dialog is exercised. Keys, Base32 and machine codes are round-tripped. Tests that
 * touch stored state run inside LicenceStores, which points both stores at a fresh registry key
 * and a temporary folder through environment variables. When its scope closes, LicenceStores reads
 * the status again. Dates are written with LicDate in the masked form with the check value that
 * the licence reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Licences;
using Microsoft.Win32;
using Xunit;
using static OptiCare.Tests.Gui;

namespace OptiCare.Tests
{
    public class LicenceTests
    {
        /// <summary>The trial status for the stored dates (null leaves a value out).</summary>
        static LicStatus Trial(string regStart, string fileStart, string seen = null)
        {
            // The status is read while the variables still point at these stores; leaving the
            // scope restores them.
            using (LicenceStores(out string reg, out string file))
            {
                using (var k = Registry.CurrentUser.CreateSubKey(reg))
                {
                    if (regStart != null) k.SetValue("Debut", regStart);
                    if (seen != null) k.SetValue("Vu", seen);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // With no file date, the file is still written, just without a Debut line.
                File.WriteAllLines(file, fileStart == null ? new string[0] : new[] { "Debut=" + fileStart });
                return Licence.Status(true);
            }
        }

        [Fact]
        public void TrialCountsFromTheEarlierStartAndStopsWhenTheClockGoesBack()
        {
            DateTime today = DateTime.Today;
            // The starts lie 10 and 20 days back in either store, and 10 days remain in both
            // orders: the earlier start counts, and 30 − 20 = 10.
            Assert.Equal(10, Trial(LicDate(today.AddDays(-10)), LicDate(today.AddDays(-20))).DaysLeft);
            Assert.Equal(10, Trial(LicDate(today.AddDays(-20)), LicDate(today.AddDays(-10))).DaysLeft);
            // A start 29 days back leaves 1 day; at 30 days the trial is expired and blocks.
            var last = Trial(LicDate(today.AddDays(-29)), null);
            Assert.Equal(LicState.Trial, last.State); Assert.Equal(1, last.DaysLeft);
            var ended = Trial(LicDate(today.AddDays(-30)), null);
            Assert.Equal(LicState.Expired, ended.State); Assert.True(ended.Blocked);

            // Two days behind the last day seen is tolerated; three end the trial.
            var two = Trial(LicDate(today.AddDays(-5)), null, LicDate(today.AddDays(2)));
            Assert.False(two.ClockBack); Assert.Equal(23, two.DaysLeft);
            var three = Trial(LicDate(today.AddDays(-5)), null, LicDate(today.AddDays(3)));
            Assert.True(three.ClockBack); Assert.True(three.Blocked);

            // An edited date reads as absent: the trial starts today.
            string edited = LicDate(today.AddDays(-40));
            // Flipping the last character breaks the check value. A date 40 days back would
            // otherwise have ended the trial, so 30 days left shows that it was ignored.
            edited = edited.Substring(0, edited.Length - 1) + (edited.EndsWith("0") ? "1" : "0");
            Assert.Equal(30, Trial(edited, null).DaysLeft);
        }

        static string Key(Product p, string prefix)
        {
            // The key is built from fixed data, and the product's own prefix is then swapped for
            // the given one, so one product's key can carry another's prefix.
            var d = new LicenceData { Product = p, Serial = 0x01020304, Issued = new DateTime(2026, 3, 1), Signature = new byte[64] };
            return prefix + d.ToKey().Substring(p.Prefix.Length);
        }

        [Fact]
        public void ActivateNamesWhatIsWrongWithTheKey()
        {
            using (LicenceStores(out _, out _))
            {
                // The second case shows that a PdfDesk key body under the OPTI prefix is still
                // named as PdfDesk.
                Assert.Equal("Cette clé est destinée à un autre logiciel (PdfDesk).", Licence.Activate("", "PDFD-ZZZZ-!!!!"));
                Assert.Equal("Cette clé est destinée à un autre logiciel (PdfDesk).", Licence.Activate("", Key(Product.ByCode("PDFDESK"), "OPTI")));
                Assert.Equal("Clé illisible : vérifiez qu'elle a été copiée en entier.", Licence.Activate("", "OPTI-ABCD-EFGH"));
                // A readable key for this product that does not verify is refused, and the stores
                // stay in the trial state.
                Assert.Equal("Clé invalide.", Licence.Activate("", Key(Product.ByCode("OPTICARE"), "OPTI")));
                Assert.Equal(LicState.Trial, Licence.Status(true).State);
            }
        }

        [Fact]
        public void ActivationDialogAsksForAKeyAndFindsOneInPastedText()
        {
            using (LicenceStores(out _, out _))
            using (var f = new ActivationForm(false))
            {
                f.Show();
                var key = All(f).OfType<TextBox>().Single(t => t.Multiline);
                var activer = Button(f, "Activer");
                var before = All(f).OfType<Label>().Select(l => l.Text).ToList();
                // The message is the one label text that was not there when the dialog opened.
                Func<string> msg = () => All(f).OfType<Label>().Select(l => l.Text).Except(before).Single();

                activer.PerformClick();
                Assert.Equal("Collez la clé de licence reçue.", msg());

                // The key is buried in a letter and split by a line break at position 40. Getting
                // "Clé invalide." rather than the prompt shows that the key was found and read.
                key.Text = "Bonjour,\r\nvoici votre clé :\r\n" + Key(Product.ByCode("OPTICARE"), "OPTI").Insert(40, "\r\n") + " (à conserver).\r\nCordialement.";
                activer.PerformClick();
                Assert.Equal("Clé invalide.", msg());
                Assert.False(f.IsActivated);
            }
        }

        [Fact]
        public void KeysAndMachineCodesReadBackWhatWasWritten()
        {
            var d = new LicenceData { Product = Product.ByCode("OPTICARE"), Serial = 0xA1B2C3D4, Issued = new DateTime(2026, 5, 17),
                Expires = new DateTime(2027, 5, 17), Machine = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, Signature = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray() };
            string key = d.ToKey();
            Assert.StartsWith("OPTI-", key);
            // A lowercased key must still give back every field.
            var back = LicenceData.Parse(key.ToLowerInvariant());
            Assert.Equal(d.Product, back.Product); Assert.Equal(d.Serial, back.Serial);
            Assert.Equal(d.Issued, back.Issued); Assert.Equal(d.Expires, back.Expires);
            Assert.Equal(d.Machine, back.Machine); Assert.Equal(d.Signature, back.Signature);
            // A key cut short by six characters does not parse.
            Assert.Null(LicenceData.Parse(key.Substring(0, key.Length - 6)));

            // Base32 reads O as 0 and I, L as 1, in either case.
            Assert.Equal(Base32.Decode("01"), Base32.Decode("oI"));
            Assert.Equal(Base32.Decode("11"), Base32.Decode("lL"));
            // U is not a Base32 character here, so the decode fails.
            Assert.Null(Base32.Decode("U0"));
            byte[] bytes = { 0, 255, 16, 32, 7 };
            Assert.Equal(bytes, Base32.Decode(Base32.Encode(bytes)));

            Assert.Equal("0102-0304-0506-0708", MachineId.Format(d.Machine));
            Assert.Equal(d.Machine, MachineId.ParseCode(" 0102-0304 0506-0708 "));
            // The word tous reads as eight zero bytes, and a licence with that machine fits any
            // code, as the next checks show.
            Assert.Equal(new byte[8], MachineId.ParseCode("tous"));
            Assert.Null(MachineId.ParseCode("0102-0304-0506"));
            Assert.True(new LicenceData { Machine = new byte[8] }.FitsPc("ABCD-0000-0000-0000"));
            Assert.False(d.FitsPc("0000-0000-0000-0000"));
        }
    }
}
