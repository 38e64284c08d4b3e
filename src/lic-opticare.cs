/*
 * Decides whether the program runs licensed, in a 30-day trial or blocked, and provides the dialog
 * for entering a key. Status first looks for a stored key in the per-user registry, then in
 * licence.dat. A key counts only if it parses, targets this product, verifies against one of the
 * embedded public keys, fits this PC's code and is not revoked. Without such a key, Status works
 * out the trial from encoded start and last-seen dates kept in both stores and writes them back on
 * each evaluation. The result is cached until Status(true) or a successful Activate clears it, and
 * ActivationForm re-reads Status(true) after activating to refresh its text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;
using Licences;

namespace OptiCare
{
    /// <summary>Licence OptiCare PC : essai de 30 jours, puis licence liée à l'ordinateur</summary>
    internal static class Licence
    {
        /// <summary>
        /// Length of the trial in days; also the threshold below which a dated licence's badge
        /// shows a countdown and the warning colour.
        /// </summary>
        const int TrialDays = 30;

        /// <summary>Vérifie la signature sur chaque clé publique connue</summary>
        static bool Signed(LicenceData d)
        {
            // Tries each public key pair by index, so PubX and PubY must have the same length and
            // matching order; a signature valid under any one pair is accepted.
            for (int i = 0; i < PubX.Length; i++) if (d.Verify(PubX[i], PubY[i])) return true;
            return false;
        }
        static readonly byte[][] PubX = new byte[][] {
            Convert.FromBase64String("QwN7MktZvSM/jbh04uaJLkrS4SXsFBpNLgJB04LMfws="),
            Convert.FromBase64String("8PD9IpF8VrqPyabUU4o5AbuaDhCyOfHyARRCG7fTRpk=") };
        static readonly byte[][] PubY = new byte[][] {
            Convert.FromBase64String("TYCPJIFhihx8X5k4DnIaxMYDh7b07D2xaCHhHpF/uiI="),
            Convert.FromBase64String("pkx13N89Bd4rn0cYY1p52dRDC9W4/IX9/vlFhMKU0fo=") };
        /// <summary>Adresse de l'espace client</summary>
        static readonly string SiteUrl = "https://editeur.example/compte";

        /// <summary>Lien direct vers l'espace client OptiCare PC, avec le code de ce PC déjà dedans.
        /// Vide si l'URL configurée n'est pas une URL https.</summary>
        public static string SiteLink { get { return SiteUrl.StartsWith("https://") ? SiteUrl + (SiteUrl.Contains("?") ? "&" : "?") + "produit=OPTICARE&pc=" + Uri.EscapeDataString(ThisPc) : ""; } }

        /// <summary>Numéros de série des clés révoquées</summary>
        static readonly uint[] Revoked = new uint[0];
        /// <summary>
        /// Linear lookup of the key's serial in Revoked; with the list empty, every key passes this
        /// check.
        /// </summary>
        static bool IsRevoked(LicenceData d) { return Array.IndexOf(Revoked, d.Serial) >= 0; }

        /// <summary>
        /// Status and Activate compare key product ids against this entry and ThisPc hashes with
        /// its code, so the code must exist in Product.All.
        /// </summary>
        static readonly Product Prod = Product.ByCode("OPTICARE");
        /// <summary>
        /// Enc and Dec must use the same value, so changing it alters how dates already stored are
        /// read back.
        /// </summary>
        const int Mask = 0x5A3C;

        /// <summary>
        /// Subkey under HKEY_CURRENT_USER; when the environment variable is set, its value replaces
        /// the default path.
        /// </summary>
        static string RegPath { get { string v = Environment.GetEnvironmentVariable("OPTICARE_LIC_REG"); return v != null ? v : @"Software\OptiCarePC\Licence"; } }
        /// <summary>
        /// Second key=value store alongside the registry; each value is written to both, so one
        /// surviving store is enough to read it back.
        /// </summary>
        static string FilePath { get { return Path.Combine(Sys.DataDir, "licence.dat"); } }
        /// <summary>
        /// Last computed status, returned by Status until a forced refresh or Activate resets it to
        /// null.
        /// </summary>
        static LicStatus cache;

        /// <summary>
        /// Recomputed on every read by hashing the product code with the machine GUID.
        /// </summary>
        public static string ThisPc { get { return MachineId.ThisPc(Prod.Code); } }

        /// <summary>
        /// Stores a date as hex(days ^ Mask) + "." + hex((days * 7 + 3) % 97). Example: 2024-01-11
        /// is day 10, 10 ^ 0x5A3C = 0x5A36, and (70 + 3) % 97 = 73 = 0x49, giving "5a36.49".
        /// </summary>
        static string Enc(DateTime d) { int n = (int)(d.Date - LicenceData.Epoch).TotalDays; return Convert.ToString(n ^ Mask, 16) + "." + Convert.ToString((n * 7 + 3) % 97, 16); }
        /// <summary>
        /// Reverses Enc and returns null for a missing value, unparsable parts, a checksum
        /// mismatch, or a day number outside 1 to 39999, so the epoch day itself never decodes.
        /// </summary>
        static DateTime? Dec(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            string[] p = s.Split('.');
            // A string without a dot makes p[1] throw, and the catch turns that into null like any
            // non-hex part.
            int a, b; try { a = Convert.ToInt32(p[0], 16); b = Convert.ToInt32(p[1], 16); } catch { return null; }
            int n = a ^ Mask;
            return (n * 7 + 3) % 97 != b || n <= 0 || n >= 40000 ? (DateTime?)null : LicenceData.Epoch.AddDays(n);
        }

        /// <summary>
        /// A missing key, a missing or non-string value, or any exception gives null, so callers
        /// fall back to the file.
        /// </summary>
        static string RegGet(string name) { try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath)) return k == null ? null : k.GetValue(name) as string; } catch { return null; } }
        /// <summary>
        /// Creates the subkey if needed; null is stored as an empty string and errors are ignored,
        /// so a failed write leaves only the file copy.
        /// </summary>
        static void RegSet(string name, string v) { try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath)) k.SetValue(name, v ?? ""); } catch { } }
        static string FileGet(string name)
        {
            // Returns the text after the first line starting with name=; a missing file or a read
            // error gives null.
            try { foreach (string l in File.ReadAllLines(FilePath)) if (l.StartsWith(name + "=")) return l.Substring(name.Length + 1); } catch { }
            return null;
        }
        static void FileSet(string name, string v)
        {
            try
            {
                var lines = File.Exists(FilePath) ? new System.Collections.Generic.List<string>(File.ReadAllLines(FilePath)) : new System.Collections.Generic.List<string>();
                // Drops every earlier line for this name so the file keeps one entry per name,
                // appended at the end.
                lines.RemoveAll(l => l.StartsWith(name + "="));
                lines.Add(name + "=" + v);
                File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch { }
        }

        /// <summary>
        /// Returns the cached status unless force is true; otherwise rebuilds it, with a valid
        /// stored key taking precedence over the trial.
        /// </summary>
        public static LicStatus Status(bool force = false)
        {
            if (cache != null && !force) return cache;
            LicStatus s = new LicStatus { Code = ThisPc };
            DateTime today = DateTime.Today;

            // The registry value wins; the file is consulted only when the registry has no Cle.
            string key = RegGet("Cle") ?? FileGet("Cle");
            // A stored key that fails any check is ignored rather than reported, and evaluation
            // falls through to the trial as if no key were stored.
            if (!string.IsNullOrEmpty(key)) { var d = LicenceData.Parse(key); if (d != null && d.Product.Id == Prod.Id && Signed(d) && d.FitsPc(s.Code) && !IsRevoked(d)) {
                s.Name = RegGet("Nom") ?? FileGet("Nom") ?? ""; s.Expires = d.Expires; s.Serial = d.Serial.ToString("X8"); s.Multi = d.AnyPc;
                // The expiry day itself still counts as valid; the licence expires only from the
                // next day.
                s.State = d.Expires.HasValue && today > d.Expires.Value ? LicState.LicenceExpired : LicState.Licensed;
                // Days left include today: with expiry on the 12th and today the 10th, 2 + 1 gives
                // 3. Lifetime licences report 0.
                s.DaysLeft = !d.Expires.HasValue ? 0 : Math.Max(0, (int)(d.Expires.Value - today).TotalDays + 1);
                // Returning here means trial dates are neither read nor rewritten while a valid
                // key is stored.
                return cache = s; } }

            DateTime? regStart = Dec(RegGet("Debut")), fileStart = Dec(FileGet("Debut"));
            // Takes the earlier of the two stored start dates; with only one decodable, that one
            // is used, and with none the trial starts today.
            DateTime start = regStart.HasValue && fileStart.HasValue ? (regStart.Value < fileStart.Value ? regStart.Value : fileStart.Value) : regStart ?? fileStart ?? today;
            DateTime? lastReg = Dec(RegGet("Vu")), lastFile = Dec(FileGet("Vu"));
            // Latest last-seen date across both stores, or DateTime.MinValue when neither decodes.
            DateTime latest = new[] { lastReg ?? DateTime.MinValue, lastFile ?? DateTime.MinValue }.Max();
            // Rewrites the start into both stores so a store that was missing or unreadable gets
            // restored.
            RegSet("Debut", Enc(start)); FileSet("Debut", Enc(start));
            // Last-seen never moves backwards: a clock set earlier than the stored date keeps the
            // stored date.
            DateTime now = latest > today ? latest : today;
            RegSet("Vu", Enc(now)); FileSet("Vu", Enc(now));
            // Flags a clock more than two days behind last-seen. Example: last seen the 20th,
            // today the 17th; 17 < 18, so ClockBack is set and DaysLeft drops to 0.
            s.ClockBack = latest != DateTime.MinValue && today < latest.AddDays(-2);
            // Counts from start to the later of today and last-seen, so setting the clock back
            // gains no days. Example: start the 1st, now the 11th gives 10 used and 20 left.
            int used = (int)(now - start).TotalDays;
            s.DaysLeft = s.ClockBack ? 0 : Math.Max(0, TrialDays - used);
            s.State = s.DaysLeft > 0 ? LicState.Trial : LicState.Expired;
            return cache = s;
        }

        /// <summary>
        /// Returns null on success, otherwise a message for the first failed check; Status's checks
        /// plus an expiry check, applied in the same order.
        /// </summary>
        public static string Activate(string name, string keyText)
        {
            LicenceData d = LicenceData.Parse(keyText);
            if (d == null)
            {
                string raw = (keyText ?? "").Trim().ToUpperInvariant();
                // When parsing fails, the other product's prefix alone still yields the
                // other-product message.
                if (raw.StartsWith("PDFD-")) return "Cette clé est destinée à un autre logiciel (PdfDesk).";
                return "Clé illisible : vérifiez qu'elle a été copiée en entier.";
            }
            if (d.Product.Id != Prod.Id) return "Cette clé est destinée à un autre logiciel (" + d.Product.Name + ").";
            if (!Signed(d)) return "Clé invalide.";
            if (IsRevoked(d)) return "Cette clé a été révoquée. Contactez le vendeur.";
            if (!d.FitsPc(ThisPc)) return "Cette clé a été créée pour un autre ordinateur (code PC " + d.MachineCode + "). Le code de ce PC est " + ThisPc + ".";
            // Refuses a key already past its expiry, whereas Status keeps a stored key after
            // expiry and reports LicenceExpired.
            if (d.Expires.HasValue && DateTime.Today > d.Expires.Value) return "Cette licence a expiré le " + d.Expires.Value.ToString("dd/MM/yyyy") + ".";

            // Stores the key upper-cased with spaces and line breaks removed, so Parse sees the
            // same text on later runs.
            string canon = keyText.Trim().ToUpperInvariant().Replace(" ", "").Replace("\r", "").Replace("\n", "");
            RegSet("Cle", canon); RegSet("Nom", (name ?? "").Trim());
            // Line breaks in the name become spaces in the file, because each value must fit on
            // one key=value line.
            FileSet("Cle", canon); FileSet("Nom", (name ?? "").Trim().Replace("\n", " "));
            // Clearing the cache makes the next Status call read the new key.
            cache = null; return null;
        }

        public static string BadgeText()
        {
            LicStatus s = Status();
            switch (s.State)
            {
                // A dated licence with at most TrialDays days left shows its countdown; others
                // show the activated text.
                case LicState.Licensed: return s.Expires.HasValue && s.DaysLeft <= TrialDays ? "Licence : " + s.DaysLeft + " j restants" : "✔ Licence activée";
                case LicState.Trial: return "Essai : " + s.DaysLeft + " jour" + (s.DaysLeft > 1 ? "s" : "") + " — Activer";
                // Expired trial and expired licence share the activation prompt.
                default: return "Activer OptiCare";
            }
        }
        public static Color BadgeColor()
        {
            LicStatus s = Status();
            switch (s.State)
            {
                case LicState.Licensed: return (s.Expires.HasValue && s.DaysLeft <= TrialDays) ? Theme.Warn : Theme.CardHi;
                // The trial switches to the Bad colour in its last 7 days.
                case LicState.Trial: return s.DaysLeft > 7 ? Theme.Warn : Theme.Bad;
                default: return Theme.Bad;
            }
        }
    }

    /// <summary>Activation</summary>
    internal sealed class ActivationForm : Form
    {
        /// <summary>
        /// When true, the form shows in the taskbar, can be minimised, and its close button reads
        /// Quitter.
        /// </summary>
        readonly bool blocking;
        readonly Label state, msg;
        readonly TextBox name, key;
        /// <summary>
        /// Set to true only after Activate succeeds.
        /// </summary>
        public bool IsActivated;

        /// <param name="blocking">true : outil dégradé (fermeture = arrêt)</param>
        public ActivationForm(bool blocking)
        {
            this.blocking = blocking;
            Text = "OptiCare PC — Licence";
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = blocking;
            StartPosition = FormStartPosition.CenterScreen; ShowInTaskbar = blocking;
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.F(10);
            ClientSize = new Size(590, 640);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            FlowLayoutPanel col = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(24, 18, 24, 12), BackColor = Theme.Bg };

            FlowLayoutPanel titre = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
            Label t1 = Ui.Lbl("OptiCare", 18, true, Theme.Text), t2 = Ui.Lbl("PC", 18, true, Theme.Accent);
            t1.Margin = t2.Margin = new Padding(0);
            titre.Controls.Add(t1); titre.Controls.Add(t2);
            state = new Label { Text = "", AutoSize = false, Size = new Size(540, 64), ForeColor = Theme.Text };

            // Code de ce PC
            Label codePc = new Label { Text = Licence.ThisPc, AutoSize = true, Font = new Font("Consolas", 17f), ForeColor = Theme.Text, BackColor = Theme.Card, Padding = new Padding(10, 5, 10, 5), Margin = new Padding(0, 6, 10, 0) };
            FlatBtn copy = new FlatBtn("Copier", Theme.CardHi) { Size = new Size(96, 36), Margin = new Padding(0, 8, 0, 0) };
            // Clipboard errors are swallowed and the button text then stays unchanged.
            copy.Click += delegate { try { Clipboard.SetText(Licence.ThisPc); copy.Text = "Copié ✓"; } catch { } };
            FlowLayoutPanel codeLine = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 10) };
            codeLine.Controls.Add(codePc); codeLine.Controls.Add(copy);
            if (Licence.SiteLink != "") { FlatBtn site = new FlatBtn("Ouvrir mon compte client", Theme.Accent) { Size = new Size(200, 36), Margin = new Padding(10, 8, 0, 0) };
                site.Click += delegate { try { Process.Start(new ProcessStartInfo(Licence.SiteLink) { UseShellExecute = true }); } catch { } }; codeLine.Controls.Add(site); }

            msg = new Label { Text = "", AutoSize = false, Size = new Size(540, 40) };
            name = new TextBox { Width = 540, BackColor = Theme.CardHi, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
            key = new TextBox { Width = 540, Height = 80, Multiline = true, BackColor = Theme.CardHi, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 10f) };
            FlatBtn activer = new FlatBtn("Activer", Theme.Accent) { Size = new Size(130, 38) }; activer.Font = Theme.FB(10.5f);
            FlatBtn fermer = new FlatBtn(blocking ? "Quitter" : "Fermer", Theme.CardHi) { Size = new Size(130, 38), Margin = new Padding(0, 0, 10, 0) };
            fermer.Click += delegate { Close(); };
            activer.Click += delegate { DoActivate(); };
            FlowLayoutPanel btns = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(278, 4, 0, 0) };
            btns.Controls.Add(fermer); btns.Controls.Add(activer);

            col.Controls.AddRange(new Control[] { titre, state,
                Ui.Lbl("Obtenir votre licence définitive", 10.5f, true, Theme.Text),
                Steps(),
                codeLine,
                Ui.Lbl("Ce code identifie uniquement cet ordinateur : la licence ne fonctionnera que sur ce PC.", 8.5f, false, Theme.Muted),
                Spaced(Ui.Lbl("Nom ou société", 9f, false, Theme.Muted)), name,
                Ui.Lbl("Clé de licence", 9f, false, Theme.Muted), key, msg, btns });
            Controls.Add(col);
            AcceptButton = null;
            // Forces a fresh status so the text reflects the stores as they are now, not a cached
            // result.
            Show(Licence.Status(true));
            Shown += delegate { name.Focus(); };
        }
        static Label Spaced(Label l) { l.Margin = new Padding(0, 14, 0, 2); return l; }
        static Label Steps()
        {
            Label l = Ui.Lbl("1. Connectez-vous à votre compte client sur notre site (ou créez-le lors de votre achat).\n2. Indiquez-y le code de ce PC ci-dessous (bouton « Copier »).\n3. Vous recevez votre clé de licence définitive par e-mail et dans votre compte :\n    collez-la plus bas, puis cliquez sur « Activer ».", 9.5f, false, Theme.Muted);
            l.Margin = new Padding(0, 4, 0, 6); return l;
        }
        /// <summary>
        /// The default branch covers an expired trial and adds a note when the clock was found set
        /// back.
        /// </summary>
        void Show(LicStatus st)
        {
            switch (st.State)
            {
                case LicState.Licensed:
                    state.ForeColor = Theme.Good;
                    state.Text = "OptiCare est activé." + (st.Name != "" ? " Licence au nom de " + st.Name + "." : "") + "\n"
                        + (st.Expires.HasValue ? "Valable jusqu'au " + st.Expires.Value.ToString("dd/MM/yyyy") + " (" + st.DaysLeft + " j)." : "Licence à vie.")
                        + (st.Multi ? " Multiposte." : "") + " N° " + st.Serial;
                    break;
                case LicState.Trial:
                    state.ForeColor = Theme.Warn;
                    state.Text = "Version d'essai : " + st.DaysLeft + " jour" + (st.DaysLeft > 1 ? "s" : "") + " restant" + (st.DaysLeft > 1 ? "s" : "") + ".\nToutes les fonctions sont disponibles pendant l'essai.";
                    break;
                case LicState.LicenceExpired:
                    state.ForeColor = Theme.Bad; state.Text = "Votre licence a expiré.\nDemandez une nouvelle clé au vendeur pour continuer à utiliser OptiCare.";
                    break;
                default:
                    state.ForeColor = Theme.Bad;
                    state.Text = "La période d'essai de 30 jours est terminée." + (st.ClockBack ? " (date de l'ordinateur reculée)" : "") + "\nActivez une licence pour continuer à utiliser OptiCare.";
                    break;
            }
        }
        void DoActivate()
        {
            if (key.Text.Trim() == "") { msg.ForeColor = Theme.Bad; msg.Text = "Collez la clé de licence reçue."; key.Focus(); return; }
            // Extracts a key from surrounding text such as a pasted e-mail: OPTI followed by at
            // least 20 groups of 1 to 5 characters, each optionally preceded by dashes or
            // whitespace; with no match, the raw text is passed on.
            Match mk = Regex.Match(key.Text.ToUpperInvariant(), @"OPTI(?:[-\s]*[0-9A-Z]{1,5}){20,}");
            // Removing whitespace from the match rejoins a key that was wrapped across lines.
            string txt = mk.Success ? Regex.Replace(mk.Value, @"\s+", "") : key.Text;
            string err = Licence.Activate(name.Text, txt);
            if (err != null) { msg.ForeColor = Theme.Bad; msg.Text = err; return; }
            msg.ForeColor = Theme.Good; msg.Text = "Licence activée. Merci !";
            IsActivated = true; Show(Licence.Status(true));
            // Closes with DialogResult.OK about 1.1 seconds later so the success message is
            // visible; the timer stops on its first tick.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 1100 };
            t.Tick += delegate { t.Stop(); DialogResult = DialogResult.OK; Close(); };
            t.Start();
        }
    }
}
