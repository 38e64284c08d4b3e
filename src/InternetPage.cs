/*
 * Hosts two network tools on one page, switched by two tab buttons that toggle which docked panel
 * is visible. The speed test runs in order: active link, ISP and server metadata, latency,
 * download, upload. A single Progress callback, gated by the current phase, feeds the gauge and
 * value cards, and each finished run is saved and the history list reloaded. The running flag and
 * the cancellation source are shared between clicks, so pressing the start button during a test
 * cancels it. The optimisation tab runs an analysis off the UI thread and fills a checkable list
 * whose items carry their Threat in Tag. Apply then runs each selected fix in turn, with optBusy
 * keeping the two buttons disabled throughout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OptiCare
{
    // Deux outils réseau reliés entre eux :
    //  1) Test de débit avec jauge en direct, opérateur et serveur via Cloudflare, ping et gigue, et historique.
    //  2) Optimisation : analyse (NetEngine.Analyse) → liste à facettes pilotée par l'utilisateur →
    //     Appliquer la sélection.
    class InternetPage : Page
    {
        /// <summary>
        /// Tab buttons: ShowTab gives the active one Theme.Accent and the other Theme.CardHi.
        /// </summary>
        readonly FlatBtn tabSpeed, tabOpt;
        readonly Panel pSpeed, pOpt;

        // --- Débit
        SpeedGauge gauge;
        /// <summary>
        /// Value labels indexed in caption order: 0 download, 1 upload, 2 ping, 3 jitter; SetVal
        /// and the catch blocks rely on these indices.
        /// </summary>
        readonly Label[] val = new Label[4];
        Label lIsp, lServer, lLink, lData, lOpt, lHist;
        ListView lvHist;
        FlatBtn bStart;
        /// <summary>
        /// While running is true, a further StartTest call only cancels this source instead of
        /// starting a second test.
        /// </summary>
        CancellationTokenSource cts;
        bool running;

        // --- Optimisation
        FlatBtn bAnalyse, bApply;
        ListView lvOpt;
        /// <summary>
        /// Text colour for Level 2 findings in the optimisation list.
        /// </summary>
        static readonly Color High = Color.FromArgb(255, 128, 64);
        static readonly Color UpColor = Color.FromArgb(155, 106, 255);
        /// <summary>
        /// True during Analyse and Apply; it blocks a second Analyse and keeps the Apply button
        /// disabled even when item check states change meanwhile.
        /// </summary>
        bool optBusy;
        /// <summary>
        /// Makes the history file read only on the first activation of the page, not at
        /// construction.
        /// </summary>
        bool histLoaded;

        public InternetPage(MainForm m) : base(m)
        {
            var h = Ui.Header("Internet", "Mesurez votre débit réel et optimisez votre connexion.");
            var bar = Ui.Toolbar();
            tabSpeed = new FlatBtn("Test de débit", Theme.Accent) { Width = 170 };
            tabOpt = new FlatBtn("Optimiser ma connexion", Theme.CardHi) { Width = 230 };
            bar.Controls.AddRange(new Control[] { tabSpeed, tabOpt });

            pSpeed = BuildSpeed();
            pOpt = BuildOpt();
            // The speed panel starts visible, matching the initial button colours set in the
            // constructor.
            pOpt.Visible = false;
            tabSpeed.Click += (s, e) => ShowTab(true);
            tabOpt.Click += (s, e) => ShowTab(false);

            var host = new Panel { BackColor = Theme.Bg };
            host.Controls.Add(pSpeed);
            host.Controls.Add(pOpt);
            // Both panels fill the same host, so which one shows depends only on their Visible
            // flags.
            pSpeed.Dock = pOpt.Dock = DockStyle.Fill;

            Ui.Stack(this, host, new Control[] { h, bar });
        }

        void ShowTab(bool speed)
        {
            pSpeed.Visible = speed;
            pOpt.Visible = !speed;
            tabSpeed.BackColor = speed ? Theme.Accent : Theme.CardHi;
            tabOpt.BackColor = speed ? Theme.CardHi : Theme.Accent;
            // Hover colours are recomputed from the new back colours; otherwise hovering would
            // still show a lightened version of the previous colour.
            tabSpeed.FlatAppearance.MouseOverBackColor = ControlPaint.Light(tabSpeed.BackColor, 0.25f);
            tabOpt.FlatAppearance.MouseOverBackColor = ControlPaint.Light(tabOpt.BackColor, 0.25f);
        }

        public override void Activated()
        {
            // Later activations do not reload the list; StartTest calls FillHistory itself after
            // each saved result.
            if (!histLoaded) { histLoaded = true; FillHistory(); }
        }

        // ==================== Test de débit ====================
        Panel BuildSpeed()
        {
            var page = new Panel { BackColor = Theme.Bg };

            // Ligne du haut : gros compteur (jauge) + métriques + état du lien
            var top = new TableLayoutPanel { Height = 400, ColumnCount = 2, RowCount = 1, BackColor = Theme.Bg };
            // The gauge column keeps a fixed 430 px; the metrics column takes all the remaining
            // width.
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 430));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            var gaugeCard = Ui.Card();
            gaugeCard.Dock = DockStyle.Fill;
            gaugeCard.Margin = new Padding(0, 0, 8, 0);
            gaugeCard.Padding = new Padding(10, 6, 10, 14);
            gauge = new SpeedGauge { BackColor = Theme.Card, Dock = DockStyle.Fill };
            var bottomBar = new Panel { Height = 50, BackColor = Theme.Card };
            bStart = new FlatBtn("LANCER LE TEST", Theme.Accent) { Size = new Size(230, 46) };
            bStart.Font = Theme.FB(12f);
            bottomBar.Controls.Add(bStart);
            // Keeps the 230 px button centred, e.g. a 400 px bar gives Left = (400 − 230) / 2 =
            // 85.
            bottomBar.Resize += (s, e) => { bStart.Left = (bottomBar.Width - bStart.Width) / 2; };
            gaugeCard.Controls.Add(gauge);
            gaugeCard.Controls.Add(bottomBar);
            // WinForms docks children in reverse z-order, so this later-added bar takes the bottom
            // strip first and the gauge, added earlier with Fill, gets the remaining space.
            bottomBar.Dock = DockStyle.Bottom;

            top.Controls.Add(gaugeCard, 0, 0);

            var right = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3,
                BackColor = Theme.Bg, Margin = new Padding(8, 0, 0, 0)
            };
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // Two fixed 118 px rows hold the four metric cards; the last row stretches for the
            // info card.
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 118));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 118));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            string[] captions = { "↓  Débit descendant", "↑  Débit montant", "Latence (ping)", "Gigue" };
            Color[] cols = { Theme.Accent, UpColor, Theme.Text, Theme.Text };
            for (int i = 0; i < 4; i++)
            {
                var c = Ui.Card();
                c.Dock = DockStyle.Fill;
                // Left-column cards get a 6 px right margin and right-column cards a 6 px left
                // margin, giving a 12 px gap; i = 3 lands at column 1, row 1 (jitter, bottom
                // right).
                c.Margin = new Padding(i % 2 == 0 ? 0 : 6, 0, i % 2 == 0 ? 6 : 0, 12);
                var title = Ui.Lbl(captions[i], 10f, false, Theme.Muted); title.Location = new Point(16, 12);
                val[i] = Ui.Lbl("—", 24f, true, cols[i]); val[i].Location = new Point(13, 38);
                c.Controls.Add(title); c.Controls.Add(val[i]);
                right.Controls.Add(c, i % 2, i / 2);
            }

            var info = Ui.Card();
            info.Dock = DockStyle.Fill;
            info.Margin = new Padding(0, 0, 0, 0);
            // Info lines are spaced 30 px apart, starting at y = 12.
            lIsp = InfoLine(info, "Opérateur", 12);
            lServer = InfoLine(info, "Serveur de test", 42);
            lLink = InfoLine(info, "Connexion", 72);
            lData = InfoLine(info, "Données utilisées", 102);
            right.Controls.Add(info, 0, 2);
            // The info card spans both columns of the third row.
            right.SetColumnSpan(info, 2);

            top.Controls.Add(right, 1, 0);

            // Historique
            var histBar = new Panel { Height = 44, BackColor = Theme.Bg };
            lHist = Ui.Lbl("Historique des tests", 10.5f, true, Theme.Text);
            lHist.Location = new Point(0, 16);
            histBar.Controls.Add(lHist);
            // The column order here must match the seven strings FillHistory builds for each row.
            lvHist = Ui.List(false,
                "Date", 150, "Descendant", 130, "Montant", 130, "Latence", 90, "Gigue", 80, "Connexion", 330, "Opérateur", 140);

            Ui.Stack(page, lvHist, new Control[] { top, histBar });

            bStart.Click += async (s, e) => await StartTest();
            return page;
        }

        /// <summary>
        /// Adds a muted caption at x 16 and returns the value label at x 170, whose width follows
        /// the card: width − 190, never under 100 (a 600 px card gives 410).
        /// </summary>
        static Label InfoLine(Panel card, string title, int y)
        {
            var t = Ui.Lbl(title, 10f, false, Theme.Muted); t.Location = new Point(16, y + 4);
            var v = new Label { Text = "—", AutoSize = false, AutoEllipsis = true, Font = Theme.F(10f), ForeColor = Theme.Text, Location = new Point(170, y + 4), Size = new Size(400, 22) };
            card.Controls.Add(t); card.Controls.Add(v);
            card.Resize += (s, e) => v.Width = Math.Max(100, card.Width - 190);
            return v;
        }

        void SetVal(int i, string text) { val[i].Text = text; }

        public async Task StartTest()
        {
            // A click during a test only requests cancellation; the running call then reaches its
            // shared tail, which resets the button and the flag.
            if (running) { cts?.Cancel(); return; }
            running = true;
            cts = new CancellationTokenSource();
            var ct = cts.Token;
            bStart.Text = "ARRÊTER"; bStart.BackColor = Theme.Bad;
            for (int i = 0; i < 4; i++) SetVal(i, "—");
            gauge.Reset();
            gauge.ArcColor = Theme.Accent;
            gauge.Phase = "Connexion au serveur…";
            gauge.Invalidate();
            // Byte count added to by the download and upload callbacks; it is shown after each
            // phase and again after any outcome.
            long used = 0;

            var res = new SpeedResult { Date = DateTime.Now };
            // The phase whose samples are still shown; it moves on as soon as a phase returns.
            string phase = "ping";
            // Created on the UI thread, so its handler runs there. Samples tagged "ping" set the
            // ping card and the gauge's big text; "down" and "up" set their rate card and the
            // gauge value.
            var prog = new Progress<SpeedProgress>(pr =>
            {
                // Progress callbacks are posted to the UI thread and can arrive after cancellation
                // or after their phase ended; dropping them keeps a late sample from overwriting
                // the reset gauge or that phase's final value.
                if (ct.IsCancellationRequested || !running || pr.Phase != phase) return;
                if (pr.Phase == "ping")
                {
                    SetVal(2, pr.Value.ToString("0") + " ms");
                    gauge.BigText = pr.Value.ToString("0") + " ms";
                    gauge.Invalidate();
                }
                else if (pr.Phase == "down")
                {
                    SetVal(0, NetEngine.Rate(pr.Value));
                    gauge.Value = pr.Value;
                }
                else
                {
                    SetVal(1, NetEngine.Rate(pr.Value));
                    gauge.Value = pr.Value;
                }
            });

            try
            {
                // Lien actif + opérateur
                var link = await Task.Run(() => NetEngine.ActiveLink());
                res.Link = link.Summary;
                lLink.Text = link.Name.Length > 0 ? link.Summary : "Aucune connexion active";

                string[] meta = await SpeedTest.Meta();
                res.Isp = meta[0];
                res.Server = meta[2];
                // Shows meta[0], followed by " — " and meta[1] when that is non-empty, or a dash
                // when meta[0] is empty.
                lIsp.Text = meta[0].Length > 0 ? meta[0] + (meta[1].Length > 0 ? " — " + meta[1] : "") : "—";
                // With an empty meta[2], the label reads "Cloudflare " with nothing after it.
                lServer.Text = "Cloudflare " + (meta[2].Length > 0 ? meta[2] : "");

                // Latence
                gauge.Phase = "Latence…"; gauge.ArcColor = Theme.Good;
                // Returns ping in index 0 and jitter in index 1, both formatted as milliseconds
                // below.
                double[] lat = await SpeedTest.Latency(prog, ct);
                // Advanced as soon as the await returns, so a ping sample still queued is dropped
                // instead of overwriting the final ping value.
                phase = "down";
                res.Ping = lat[0]; res.Jitter = lat[1];
                SetVal(2, lat[0].ToString("0") + " ms");
                SetVal(3, lat[1].ToString("0.0") + " ms");
                // Cleared so the download phase does not keep showing the ping text.
                gauge.BigText = null;

                // Téléchargement
                gauge.ArcColor = Theme.Accent;
                gauge.Phase = "↓ Téléchargement";
                gauge.Value = 0;
                // The callback adds each transferred byte count to used.
                res.Down = await SpeedTest.Download(prog, ct, n => used += n);
                phase = "up";
                // If a stop was requested during the download, this moves to the cancellation
                // handler before the value is shown as final and before the upload starts.
                ct.ThrowIfCancellationRequested();
                SetVal(0, NetEngine.Rate(res.Down));
                lData.Text = Ui.Size(used);

                // Envoi
                gauge.Value = 0;
                gauge.ArcColor = UpColor;
                gauge.Phase = "↑ Envoi";
                res.Up = await SpeedTest.Upload(prog, ct, n => used += n);
                // Null matches no phase, so every late sample is ignored from here on.
                phase = null;
                ct.ThrowIfCancellationRequested();
                SetVal(1, NetEngine.Rate(res.Up));
                lData.Text = Ui.Size(used);

                gauge.Phase = "Terminé";
                gauge.ArcColor = Theme.Accent;
                // At the end the needle rests on the download rate.
                gauge.Value = res.Down;
                // Saving before FillHistory makes the new result appear at once in the list and in
                // the averages.
                SpeedTest.Save(res);
                FillHistory();
                M.SetStatus("Test de débit : ↓ " + NetEngine.Rate(res.Down) + " · ↑ " + NetEngine.Rate(res.Up)
                            + " · ping " + res.Ping.ToString("0") + " ms.");
            }
            catch (OperationCanceledException)
            {
                gauge.Phase = "Test interrompu";
                gauge.BigText = null;
                gauge.Value = 0;
                // Completed phases keep their values. For example, cancelling during the upload
                // keeps the download rate, while the upload card goes back to "—".
                if (res.Down == 0) SetVal(0, "—");
                if (res.Up == 0) SetVal(1, "—");
                M.SetStatus("Test de débit interrompu.");
            }
            catch (Exception ex)
            {
                gauge.Phase = "Échec du test";
                gauge.BigText = null;
                gauge.Value = 0;
                // The inner exception's message is preferred when there is one.
                Ui.Info(this, "Le test de débit a échoué :\n" + (ex.InnerException != null ? ex.InnerException.Message : ex.Message)
                              + "\n\nVérifiez votre connexion Internet.");
            }

            // Both catch blocks fall through to here, so the byte total, the flag and the button
            // are reset after success, cancellation or failure alike.
            lData.Text = Ui.Size(used);
            gauge.Invalidate();
            running = false;
            bStart.Text = "RELANCER LE TEST"; bStart.BackColor = Theme.Accent;
        }

        /// <summary>
        /// Lists at most 100 results, in the order History returns them.
        /// </summary>
        void FillHistory()
        {
            var all = SpeedTest.History();
            lvHist.BeginUpdate();
            lvHist.Items.Clear();
            foreach (var r in all.Take(100))
            {
                lvHist.Items.Add(new ListViewItem(new string[] {
                    r.Date.ToString("dd/MM/yyyy HH:mm"),
                    NetEngine.Rate(r.Down),
                    NetEngine.Rate(r.Up),
                    r.Ping.ToString("0") + " ms",
                    r.Jitter.ToString("0.0") + " ms",
                    r.Link, r.Isp
                }));
            }
            lvHist.EndUpdate();
            // The averages cover every stored result, not only the 100 listed; with no history the
            // label keeps its previous text.
            if (all.Count > 0)
            {
                lHist.Text = "Historique des tests (" + all.Count + ") — moyenne ↓ " +
                             NetEngine.Rate(all.Average(x => x.Down)) + " · ↑ " + NetEngine.Rate(all.Average(x => x.Up));
            }
        }

        // ==================== Optimisation ====================
        Panel BuildOpt()
        {
            var page = new Panel { BackColor = Theme.Bg };
            var bar = Ui.Toolbar();
            bAnalyse = new FlatBtn("Analyser ma connexion", Theme.Accent) { Width = 220 };
            bApply = new FlatBtn("Appliquer la sélection", Theme.Good) { Width = 210, Enabled = false };
            bar.Controls.AddRange(new Control[] { bAnalyse, bApply });

            var status = new Panel { Height = 34, BackColor = Theme.Bg };
            lOpt = Ui.Lbl("L'analyse vérifie le Wi-Fi ou le câble, les réglages TCP, le proxy, les VPN et compare la vitesse des serveurs DNS (≈ 20 s).", 10f, false, Theme.Muted);
            lOpt.Location = new Point(0, 4);
            status.Controls.Add(lOpt);

            // Passing true makes the list checkable, which Apply uses as the user's selection.
            lvOpt = Ui.List(true, "État", 110, "Élément", 150, "Constat", 240, "Détail", 470, "Action proposée", 250);

            var note = Ui.Lbl("OptiCare n'applique que des réglages mesurables et réversibles : pas de « boost » miracle qui modifie Windows à l'aveugle.", 9f, false, Theme.Muted);
            var foot = new Panel { Height = 30, BackColor = Theme.Bg };
            note.Location = new Point(0, 10);
            foot.Controls.Add(note);

            Ui.Stack(page, lvOpt, new Control[] { bar, status }, new Control[] { foot });

            bAnalyse.Click += async (s, e) => await Analyse();
            // Apply is enabled only when something is checked and neither operation is running.
            lvOpt.ItemChecked += (s, e) => { bApply.Enabled = !optBusy && lvOpt.CheckedItems.Count > 0; };
            bApply.Click += async (s, e) => await Apply();
            return page;
        }

        async Task Analyse()
        {
            // Ignored while an analysis or an apply is in progress.
            if (optBusy) return;
            optBusy = true;
            bAnalyse.Enabled = bApply.Enabled = false;
            lvOpt.Items.Clear();
            // Status messages reported by NetEngine.Analyse are shown prefixed with "Analyse : ".
            var prog = new Progress<string>(t => { lOpt.Text = "Analyse : " + t; lOpt.ForeColor = Theme.Muted; });
            try
            {
                List<Threat> all = await Task.Run(() => NetEngine.Analyse(prog));
                lvOpt.BeginUpdate();
                foreach (var t in all)
                {
                    // Level 0 reads "Option" when a fix exists, otherwise "OK"; 1 reads "À
                    // améliorer", 2 "Problème", and any other value "Critique" (e.g. Level 3).
                    string area = t.Level == 0 ? (t.Fix != null ? "Option" : "OK")
                                : t.Level == 1 ? "À améliorer"
                                : t.Level == 2 ? "Problème" : "Critique";
                    var item = new ListViewItem(new string[] { area, t.Kind, t.Item, t.Detail, t.Fix != null ? t.ActionText : "—" });
                    // Apply reads the Threat back from Tag to run its Fix and record Done.
                    item.Tag = t;
                    item.ToolTipText = t.Detail;
                    item.ForeColor = t.Level == 3 ? Theme.Bad
                                   : t.Level == 2 ? High
                                   : t.Level == 1 ? Theme.Warn
                                   : (t.Fix != null ? Theme.Text : Theme.Good);
                    // Only findings of Level 1 or higher with a fix are pre-checked; Level 0
                    // options must be ticked by hand.
                    item.Checked = t.Level >= 1 && t.Fix != null;
                    lvOpt.Items.Add(item);
                }
                lvOpt.EndUpdate();
                // Counts every finding of Level 1 or higher, including those without an automatic
                // fix.
                int bad = all.Count(t => t.Level >= 1);
                lOpt.Text = bad == 0 ? "Votre connexion est déjà bien réglée ✔"
                                     : bad + " point(s) à améliorer. Les lignes cochées peuvent être corrigées automatiquement.";
                lOpt.ForeColor = bad == 0 ? Theme.Good : Theme.Warn;
            }
            catch (Exception ex)
            {
                lOpt.Text = "Erreur : " + ex.Message;
                lOpt.ForeColor = Theme.Bad;
            }
            // The ItemChecked events raised while filling were ignored because optBusy was true,
            // so Apply's state is recomputed here.
            optBusy = false;
            bAnalyse.Enabled = true;
            bApply.Enabled = lvOpt.CheckedItems.Count > 0;
        }

        async Task Apply()
        {
            // Skips checked items that have no fix or were already applied, so re-applying is not
            // possible.
            var sel = lvOpt.CheckedItems.Cast<ListViewItem>()
                      .Where(i => { var t = (Threat)i.Tag; return t.Fix != null && !t.Done; }).ToList();
            if (sel.Count == 0) return;

            if (!Ui.Confirm(this, "Appliquer " + sel.Count + " réglage(s) ?\n\n" +
                                  string.Join("\n", sel.Select(i => "• " + ((Threat)i.Tag).ActionText))))
                return;

            optBusy = true;
            bAnalyse.Enabled = bApply.Enabled = false;
            var errors = new List<string>();
            // Fixes run one after another on the thread pool; a failure is recorded and the loop
            // moves on to the next item.
            foreach (var item in sel)
            {
                var t = (Threat)item.Tag;
                try
                {
                    string done = await Task.Run(() => t.Fix());
                    t.Done = true;
                    // Column 4 is "Action proposée", replaced here by the fix's returned message.
                    item.SubItems[4].Text = "✔ " + done;
                    item.ForeColor = Theme.Good;
                    // The uncheck raises ItemChecked, but optBusy keeps Apply disabled at this
                    // point.
                    item.Checked = false;
                }
                catch (Exception ex)
                {
                    errors.Add(t.ActionText + " : " + ex.Message);
                    // A failed item stays checked and not Done, so a later Apply tries it again.
                    item.SubItems[4].Text = "✖ " + ex.Message;
                }
            }
            // Only the analyse button is re-enabled here; Apply becomes available again when a
            // check state changes.
            optBusy = false;
            bAnalyse.Enabled = true;
            // The advice to relaunch as admin is added only when an error text contains "admin".
            if (errors.Count > 0)
                Ui.Info(this, "Certains réglages n'ont pas pu être appliqués :\n" + string.Join("\n", errors) +
                              (errors.Any(e => e.Contains("admin")) ? "\n\nUtilisez « Relancer en admin » en bas à gauche." : ""));
            else
                Ui.Info(this, "Réglages appliqués. Relancez un test de débit pour mesurer la différence.");
        }
    }
}
