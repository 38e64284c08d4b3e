/*
 * A Windows Forms page that shows the machine's security status on four cards, runs malware scans
 * and lists what they find in a checkable list from which fixes can be applied. RefreshStatus
 * loads the status once, on first activation or on the first scan, and also picks the command-line
 * antivirus engine that scans use. RunScan runs the heuristic checks (skipped for folder scans)
 * and then the engine scan on background threads, sending progress text through an IProgress and
 * adding rows after each phase. The busy flag, set through SetBusy, blocks overlapping scans and
 * fixes. Each list row keeps its Threat in Tag, which FixSelected, the open-location button and
 * the VirusTotal lookup read back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OptiCare
{
    internal class ProtectionPage : Page
    {
        /// <summary>
        /// Index 0 to 3 follows the card titles: antivirus, real-time protection, firewall, Windows
        /// defences. Set is the only method that writes them after construction.
        /// </summary>
        private Label[] cardVal = new Label[4], cardSub = new Label[4];
        private FlatBtn bQuick, bFull, bFolder, bStop, bFix, bVt, bOpen, bAv;
        private Label lProg;
        private ListView lv;
        private AvEngine engine;
        /// <summary>
        /// busy stays true from SetBusy(true) until SetBusy(false). statusLoaded makes
        /// RefreshStatus run at most once through Activated or RunScan.
        /// </summary>
        private bool busy, statusLoaded;
        private DateTime started;
        /// <summary>
        /// The constructor attaches no Tick handler. RunScan attaches OnClockTick for the length of
        /// one scan and then removes it.
        /// </summary>
        private Timer clock;
        /// <summary>
        /// Orange row colour for level 2 threats, between Warn (level 1) and Bad (level 3).
        /// </summary>
        private static readonly Color High = Color.FromArgb(255, 128, 64);

        public ProtectionPage(MainForm m) : base(m)
        {
            var header = Ui.Header("Protection anti-malware", "Analyse antivirus + détection des comportements suspects : démarrage, tâches, détournements, navigateurs.");

            var cards = new TableLayoutPanel { Height = 104, ColumnCount = 4, RowCount = 1, BackColor = Theme.Bg };
            var titles = new[] { "Antivirus", "Protection en temps réel", "Pare-feu", "Défenses Windows" };
            for (int i = 0; i < 4; i++)
            {
                cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
                // The outer cards get no margin at the panel edges and 6 pixels on each inner
                // side, so the gap between neighbouring cards is 12.
                var card = Ui.Card(); card.Dock = DockStyle.Fill; card.Margin = new Padding(i == 0 ? 0 : 6, 0, i == 3 ? 0 : 6, 0);
                card.Padding = new Padding(16, 12, 12, 10);
                var t = Ui.Lbl(titles[i], 9.5f, false, Theme.Muted); t.Location = new Point(16, 12);
                cardVal[i] = Ui.Lbl("…", 13f, true, Theme.Text); cardVal[i].Location = new Point(15, 34);
                cardSub[i] = new Label { Text = "", Font = Theme.F(8.5f), ForeColor = Theme.Muted, Location = new Point(16, 66), AutoSize = false, Size = new Size(240, 20), AutoEllipsis = true };
                // Only fixed-size labels (the subtitles) are resized, to the card width minus 28,
                // which is the 16 left and 12 right padding. This lets AutoEllipsis cut text at
                // the card edge.
                card.Resize += (s, e) => { var p = (Panel)s; foreach (Control c in p.Controls) if (c is Label && !((Label)c).AutoSize) c.Width = p.Width - 28; };
                card.Controls.AddRange(new Control[] { t, cardVal[i], cardSub[i] });
                cards.Controls.Add(card, i, 0);
            }

            var strip = Ui.Toolbar(); strip.Padding = new Padding(0, 14, 0, 8); strip.Height = 60;
            bQuick = new FlatBtn("Analyse rapide", Theme.Accent) { Width = 170 };
            bFull = new FlatBtn("Analyse complète", Theme.CardHi) { Width = 180 };
            bFolder = new FlatBtn("Analyser un dossier…", Theme.CardHi) { Width = 200 };
            bStop = new FlatBtn("Arrêter", Theme.Bad) { Width = 110, Enabled = false };
            strip.Controls.AddRange(new Control[] { bQuick, bFull, bFolder, bStop });

            var progWrap = new Panel { Height = 30, BackColor = Theme.Bg };
            lProg = Ui.Lbl("Lancez une analyse rapide (2 à 5 minutes) : mémoire, démarrage et comportements suspects.", 10f, false, Theme.Muted);
            lProg.Location = new Point(0, 4); progWrap.Controls.Add(lProg);

            lv = Ui.List(true, "Gravité", 80, "Type", 190, "Élément", 230, "Détail", 360, "Action proposée", 240);
            lv.ShowItemToolTips = true;
            var actions = new FlowLayoutPanel { Height = 58, BackColor = Theme.Bg, Padding = new Padding(0, 14, 0, 0), WrapContents = false };
            bFix = new FlatBtn("Traiter la sélection", Theme.Good) { Width = 200, Enabled = false };
            bVt = new FlatBtn("Vérifier sur VirusTotal", Theme.CardHi) { Width = 220 };
            bOpen = new FlatBtn("Ouvrir l'emplacement", Theme.CardHi) { Width = 200 };
            bAv = new FlatBtn("Ouvrir l'antivirus", Theme.CardHi) { Width = 180 };
            actions.Controls.AddRange(new Control[] { bFix, bVt, bOpen, bAv });

            Ui.Stack(this, lv, new Control[] { header, cards, strip, progWrap }, actions);

            clock = new Timer { Interval = 1000 };
            bQuick.Click += async (s, e) => await RunScan("rapide", null);
            bFull.Click += async (s, e) => { if (Ui.Confirm(this, "L'analyse complète examine tous les fichiers de tous les disques internes.\nElle peut durer plusieurs heures (vous pouvez continuer à utiliser le PC).\n\nLancer ?")) await RunScan("complete", null); };
            bFolder.Click += async (s, e) => { using (var fbd = new FolderBrowserDialog { Description = "Dossier à analyser", ShowNewFolderButton = false }) { if (fbd.ShowDialog(this) == DialogResult.OK) await RunScan("dossier", fbd.SelectedPath); } };
            // Cancel is static on AvEngine and is not called on the page's engine instance. busy
            // is cleared only when RunScan's awaited work returns.
            bStop.Click += (s, e) => { AvEngine.Cancel(); M.SetStatus("Analyse interrompue."); };
            // The fix button follows the checked count but stays disabled while a scan or fix is
            // running.
            lv.ItemChecked += (s, e) => bFix.Enabled = !busy && lv.CheckedItems.Count > 0;

            bFix.Click += async (s, e) => await FixSelected();
            bVt.Click += (s, e) => VirusTotal();
            bOpen.Click += (s, e) =>
            {
                var t = SelectedThreat();
                // explorer's /select switch opens the folder with the file highlighted. The path
                // is quoted so spaces survive.
                if (t != null && t.FilePath != null && File.Exists(t.FilePath)) Process.Start("explorer.exe", "/select,\"" + t.FilePath + "\"");
                else Ui.Info(this, "Sélectionnez un élément lié à un fichier existant.");
            };
            // When the engine's flag is set, this launches avpui.exe from the folder of
            // engine.Exe. Otherwise the windowsdefender: URI opens Windows Security.
            bAv.Click += (s, e) => { if (engine != null && engine.Kaspersky) Sys.Launch(Path.Combine(Path.GetDirectoryName(engine.Exe), "avpui.exe"), null, false); else Sys.Launch("windowsdefender:", null, false); };
        }

        /// <summary>
        /// statusLoaded is set before the await, so a second activation while loading is still
        /// running does not start a second refresh.
        /// </summary>
        public override async void Activated()
        {
            if (statusLoaded) return;
            statusLoaded = true;
            await RefreshStatus();
        }

        private async Task RefreshStatus()
        {
            List<AvProduct> avs = null, fws = null;
            bool winFw = true, uac = true, ss = true;
            // All product and setting queries run off the UI thread. The captured locals are read
            // only after the await completes.
            await Task.Run(() => { avs = Security.Products("AntiVirusProduct"); fws = Security.Products("FirewallProduct"); winFw = Security.WindowsFirewallOn(); uac = Security.UacOn(); ss = Security.SmartScreenOn(); });
            engine = AvEngine.Detect(avs);
            // Picks an enabled, non-stale product. Ordering by "name lacks Defender" puts true
            // first, so with Defender and another active product, the other one is shown. The
            // match is case-sensitive.
            var realAv = avs.Where(a => a.Enabled && !a.Stale).OrderByDescending(a => a.Name.IndexOf("Defender") < 0).FirstOrDefault();
            Set(0, realAv != null ? realAv.Name : "Aucun", realAv != null ? Theme.Good : Theme.Bad, realAv == null ? "Aucun antivirus actif !" : (realAv.UpToDate ? "Bases de signatures à jour" : "Bases pas à jour"));
            Set(1, realAv != null ? "Activée" : "Désactivée", realAv != null ? Theme.Good : Theme.Bad, realAv != null ? "Assurée par " + realAv.Name : "Aucune protection en temps réel");
            var firewall = fws.FirstOrDefault(f => f.Enabled && !f.Stale);
            // The firewall counts as on if any registered product is active or the Windows
            // firewall is on. The subtitle prefers the product name.
            bool anyFw = firewall != null || winFw;
            Set(2, anyFw ? "Activé" : "Désactivé", anyFw ? Theme.Good : Theme.Bad, firewall != null ? firewall.Name : (winFw ? "Pare-feu Windows" : "Aucun pare-feu actif"));
            // Counts how many of UAC and SmartScreen are off (0 to 2). For example, UAC off and
            // SmartScreen on gives "1 à corriger" in the warning colour.
            int missing = (uac ? 0 : 1) + (ss ? 0 : 1);
            Set(3, missing == 0 ? "OK" : missing + " à corriger", missing == 0 ? Theme.Good : Theme.Warn, "UAC " + (uac ? "actif" : "désactivé") + " · SmartScreen " + (ss ? "actif" : "désactivé"));
            bAv.Text = engine != null && engine.Kaspersky ? "Ouvrir Kaspersky" : "Sécurité Windows";
            // With no engine, quick and full scans run heuristics only. A folder scan then
            // produces no rows and reports the default "Pas de moteur antivirus." summary.
            if (engine == null) lProg.Text = "Aucun moteur antivirus utilisable en ligne de commande : seule l'analyse des comportements suspects sera faite.";
        }

        private void Set(int i, string val, Color c, string sub)
        {
            cardVal[i].Text = val; cardVal[i].ForeColor = c; cardSub[i].Text = sub;
        }

        private void SetBusy(bool b)
        {
            busy = b;
            bQuick.Enabled = bFull.Enabled = bFolder.Enabled = !b;
            bStop.Enabled = b;
            bFix.Enabled = !b && lv.CheckedItems.Count > 0;
            if (b) { started = DateTime.Now; clock.Start(); } else clock.Stop();
        }

        private void OnClockTick(object s, EventArgs e) { M.SetStatus("Analyse en cours — " + (DateTime.Now - started).ToString(@"hh\:mm\:ss")); }

        private void AddRows(IEnumerable<Threat> threats)
        {
            lv.BeginUpdate();
            foreach (var t in threats)
            {
                // Rows without a Fix show "—" in the action column, and FixSelected filters them
                // out.
                var it = new ListViewItem(new[] { t.LevelText, t.Kind, t.Item, t.Detail, t.Fix == null ? "—" : (t.ActionText ?? "") }) { Tag = t };
                // Level 3 is Bad, 2 is orange, 1 is Warn, and anything else is Muted.
                it.ForeColor = t.Level == 3 ? Theme.Bad : (t.Level == 2 ? High : (t.Level == 1 ? Theme.Warn : Theme.Muted));
                // Only actionable rows of level 1 or above start checked. Checking raises
                // ItemChecked, but busy keeps the fix button disabled until the scan ends.
                it.Checked = t.Level >= 1 && t.Fix != null;
                it.ToolTipText = t.Detail;
                lv.Items.Add(it);
            }
            lv.EndUpdate();
        }

        internal async Task RunScan(string mode, string path)
        {
            // A second request while busy is dropped without any message.
            if (busy) return;
            // RunScan is internal and can be called before the page was ever activated. Loading
            // status here makes sure the engine is known first.
            if (!statusLoaded) { statusLoaded = true; await RefreshStatus(); }
            SetBusy(true);
            lv.Items.Clear();
            var all = new List<Threat>();
            string step = "";
            // Progress<T> created on the UI thread runs its callback there, so background reports
            // can update lProg. step is read when the callback runs.
            IProgress<string> prog = new Progress<string>(s => { lProg.Text = step + s; lProg.ForeColor = Theme.Muted; });
            // The handler is attached for each scan and removed after it, so repeated scans never
            // stack tick handlers.
            var tick = new EventHandler(OnClockTick); clock.Tick += tick;

            try
            {
                // This is the summary shown when no engine runs. Otherwise eng.Scan overwrites it
                // through the out parameter.
                string sum = "Pas de moteur antivirus.";
                // Folder scans skip the system-wide behaviour checks and only use the engine.
                if (mode != "dossier")
                {
                    step = "Comportements suspects — ";
                    var h = await Task.Run(() => Security.Heuristics(prog));
                    all.AddRange(h); AddRows(h);
                }
                if (engine != null)
                {
                    step = engine.Name + " — ";
                    prog.Report("démarrage de l'analyse…");
                    // The local copy is captured by the background lambda, fixing the instance
                    // used for this scan.
                    AvEngine eng = engine;
                    var r = await Task.Run(() => eng.Scan(mode, path, prog, out sum));
                    all.AddRange(r); AddRows(r);
                }
                // Level 2 or above counts as serious and level 1 as "to check". For example,
                // levels {3,1,0} give "1 problème(s) grave(s), 1 à vérifier." in the Bad colour.
                int bad = all.Count(t => t.Level >= 2), warn = all.Count(t => t.Level == 1);
                lProg.Text = (bad == 0 && warn == 0 ? "Aucune menace détectée ✔   " : (bad + " problème(s) grave(s), " + warn + " à vérifier.   ")) + sum;
                lProg.ForeColor = bad > 0 ? Theme.Bad : (warn > 0 ? Theme.Warn : Theme.Good);
                M.SetStatus("Analyse terminée en " + (DateTime.Now - started).ToString(@"hh\:mm\:ss") + ".");
            }
            catch (Exception ex) { lProg.Text = "Erreur pendant l'analyse : " + ex.Message; lProg.ForeColor = Theme.Bad; }
            // This runs after either success or a caught error, so the tick handler is removed and
            // the buttons are re-enabled in both cases.
            clock.Tick -= tick; SetBusy(false);
        }

        private async Task FixSelected()
        {
            // Done rows are excluded so a fix that already succeeded is not run a second time.
            var items = lv.CheckedItems.Cast<ListViewItem>().Where(i => { var t = (Threat)i.Tag; return t.Fix != null && !t.Done; }).ToList();
            if (items.Count == 0) { Ui.Info(this, "Aucun élément traitable dans la sélection."); return; }
            // The confirmation lists at most 12 items and adds "…" when there are more.
            if (!Ui.Confirm(this, "Traiter " + items.Count + " élément(s) ?\n\n" + string.Join("\n", items.Take(12).Select(i => "• " + ((Threat)i.Tag).Item + " → " + ((Threat)i.Tag).ActionText)) + (items.Count > 12 ? "\n…" : "") + "\n\nLes modifications du registre et du fichier hosts sont sauvegardées avant correction.")) return;
            SetBusy(true);
            int ok = 0; var failed = new List<string>();
            foreach (var it in items)
            {
                var t = (Threat)it.Tag;
                M.SetStatus("Traitement : " + t.Item + "…");
                // Fixes run one at a time, each on a thread-pool thread. Success marks the row
                // done, shows the returned text, turns it green and unchecks it. A failed row
                // stays checked with the error shown, so it can be retried.
                try { var res = await Task.Run(() => t.Fix()); t.Done = true; ok++; it.SubItems[4].Text = "✔ " + res; it.ForeColor = Theme.Good; it.Checked = false; }
                catch (Exception ex) { failed.Add(t.Item + " : " + ex.Message); it.SubItems[4].Text = "✖ " + ex.Message; }
            }
            SetBusy(false);
            M.SetStatus(ok + " élément(s) traité(s)" + (failed.Count > 0 ? ", " + failed.Count + " échec(s)" : "") + ".");
            // Lists up to 10 failures and adds a hint to restart as administrator when any message
            // contains "admin".
            Ui.Info(this, ok + " élément(s) traité(s)." + (failed.Count > 0 ? "\n\nÉchecs :\n" + string.Join("\n", failed.Take(10)) + (failed.Any(e => e.Contains("admin")) ? "\n\nUtilisez « Relancer en admin » en bas à gauche." : "") : ""));
        }

        private Threat SelectedThreat()
        {
            // With several rows selected, only the first one is used.
            if (lv.SelectedItems.Count <= 0) return null;
            return (Threat)lv.SelectedItems[0].Tag;
        }

        private void VirusTotal()
        {
            string path = null;
            var t = SelectedThreat();
            // When the selection is not an existing file, the user picks one instead.
            if (t != null && t.FilePath != null && File.Exists(t.FilePath)) path = t.FilePath;
            else
            {
                using (var ofd = new OpenFileDialog { Title = "Fichier à vérifier sur VirusTotal", Filter = "Programmes et scripts|*.exe;*.dll;*.scr;*.msi;*.bat;*.cmd;*.ps1;*.vbs;*.js|Tous les fichiers|*.*" })
                    if (ofd.ShowDialog(this) == DialogResult.OK) path = ofd.FileName;
            }
            if (path == null) return;
            try
            {
                // Only the hash string from Trust.Sha256 goes into the VirusTotal report URL, and
                // the status bar shows its first 12 characters. A file that cannot be read ends in
                // the catch below.
                string h = Trust.Sha256(path);
                Process.Start("https://www.virustotal.com/gui/file/" + h);
                M.SetStatus("VirusTotal ouvert pour " + Path.GetFileName(path) + " (empreinte " + h.Substring(0, 12) + "…).");
            }
            catch (Exception ex) { Ui.Info(this, "Impossible de lire le fichier : " + ex.Message); }
        }
    }
}
