/*
 * Lists installed drivers, searches Windows Update for driver updates, installs the updates the
 * user has ticked, and exports third-party drivers. The installed list is read once, in the
 * background, on the first call to Activated. FillInstalled then redraws it from the cached list
 * whenever the Microsoft filter checkbox changes. SearchAsync and InstallAsync share the busy flag
 * through SetBusy, which blocks a second run while one is active and keeps the two buttons
 * consistent. After a successful install, the page reloads the installed list and searches again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OptiCare
{
    class DriversPage : Page
    {
        ListView lvUp, lvInst;
        FlatBtn bSearch, bInstall, bBackup, bDevMgr;
        Label lUp, lInst;
        CheckBox cbHideMs;
        /// <summary>
        /// Starts empty and is replaced by each successful search; rows in lvUp carry these same
        /// objects in their Tag.
        /// </summary>
        List<DriverUpdate> updates = new List<DriverUpdate>();
        /// <summary>
        /// Stays null until the first Activated finishes reading, which is why FillInstalled checks
        /// for null.
        /// </summary>
        List<DriverInfo> installed;
        /// <summary>
        /// loaded makes Activated run only once until InstallAsync clears it; busy is true while a
        /// search or install is running.
        /// </summary>
        bool loaded, busy;

        public DriversPage(MainForm m) : base(m)
        {
            var h = Ui.Header("Mise à jour des pilotes", "Pilotes officiels et signés, proposés par Windows Update pour votre matériel.");
            var tb = Ui.Toolbar();
            bSearch = new FlatBtn("Rechercher les mises à jour", Theme.Accent) { Width = 240 };
            bInstall = new FlatBtn("Installer la sélection", Theme.Good) { Width = 200, Enabled = false };
            bBackup = new FlatBtn("Sauvegarder les pilotes", Theme.CardHi) { Width = 220 };
            bDevMgr = new FlatBtn("Périphériques", Theme.CardHi) { Width = 160 };
            tb.Controls.AddRange(new Control[] { bSearch, bInstall, bBackup, bDevMgr });

            lUp = Ui.Lbl("Mises à jour disponibles — cliquez sur « Rechercher les mises à jour »", 10.5f, true, Theme.Text);
            var pUp = new Panel { Height = 32, BackColor = Theme.Bg };
            pUp.Controls.Add(lUp);
            lvUp = Ui.List(true, "Pilote", 430, "Fabricant", 170, "Catégorie", 130, "Date", 100, "Taille", 90);
            lvUp.Height = 180;

            var pInst = new Panel { Height = 44, BackColor = Theme.Bg };
            lInst = Ui.Lbl("Pilotes installés", 10.5f, true, Theme.Text);
            lInst.Location = new Point(0, 14);
            cbHideMs = new CheckBox
            {
                Text = "Masquer les pilotes Microsoft génériques",
                Checked = true,
                AutoSize = true,
                ForeColor = Theme.Muted,
                Font = Theme.F(9.5f),
                Location = new Point(420, 14)
            };
            pInst.Controls.Add(lInst);
            pInst.Controls.Add(cbHideMs);
            // Keeps the checkbox aligned to the right edge of the panel, with a 4-pixel margin,
            // whenever the panel is resized.
            pInst.Resize += (s, e) => cbHideMs.Left = pInst.Width - cbHideMs.Width - 4;

            lvInst = Ui.List(false,
                "Périphérique", 380, "État", 170, "Fabricant", 180, "Version", 150, "Date", 100, "Catégorie", 140);

            Ui.Stack(this, lvInst, new Control[] { h, tb, pUp, lvUp, pInst }, null);

            cbHideMs.CheckedChanged += (s, e) => FillInstalled();
            // The install button is enabled only when nothing is running and at least one update
            // is ticked; SetBusy applies the same rule.
            lvUp.ItemChecked += (s, e) => bInstall.Enabled = !busy && lvUp.CheckedItems.Count > 0;
            bSearch.Click += async (s, e) => await SearchAsync();
            bInstall.Click += async (s, e) => await InstallAsync();
            bDevMgr.Click += (s, e) => Sys.Launch("devmgmt.msc", null, false);
            bBackup.Click += (s, e) =>
            {
                // Uses a timestamp down to the minute with hyphens, because colons are not allowed
                // in folder names; two backups made in the same minute share one folder.
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "OptiCare",
                    "Pilotes " + DateTime.Now.ToString("yyyy-MM-dd HH-mm"));
                if (!Ui.Confirm(this, "Exporter tous les pilotes tiers installés vers :\n" + dir + "\n\nUtile avant de réinstaller Windows. (droits admin requis)")) return;
                System.IO.Directory.CreateDirectory(dir);
                // The text that echo prints has "é" replaced by "e", and each cmd special
                // character gets a caret in front, so "A&B" becomes "A^&B". The real path is
                // already in quotes in the command, so only the echoed copy needs escaping.
                string shown = System.Text.RegularExpressions.Regex.Replace(dir.Replace("é", "e"), "[&|<>^()]", "^$0");
                // With /k the console stays open so the user can read the pnputil output; the
                // status line changes only if Launch returns true.
                if (Sys.Launch("cmd.exe", "/k pnputil /export-driver * \"" + dir + "\" && echo. && echo Sauvegarde terminee : " + shown, true))
                    M.SetStatus("Sauvegarde des pilotes lancée vers " + dir);
            };
        }

        public override async void Activated()
        {
            // loaded is set before the await, so switching back to the page during the read does
            // not start a second read.
            if (loaded) return;
            loaded = true;
            M.SetStatus("Lecture des pilotes installés…");
            lInst.Text = "Pilotes installés — chargement…";
            // If the read fails, the page shows an empty list and the error appears in the status
            // bar instead.
            try { installed = await Task.Run(() => DriverEngine.Installed()); }
            catch (Exception ex) { installed = new List<DriverInfo>(); M.SetStatus("Erreur WMI : " + ex.Message); }
            FillInstalled();
            M.SetStatus("Pilotes installés : " + installed.Count + ".");
        }

        void FillInstalled()
        {
            if (installed == null) return;
            // Devices that report a problem are always shown. When the box is ticked, other
            // devices are hidden if their maker contains "Microsoft" or "(Standard", ignoring
            // case. Rows are sorted with problem devices first, because true sorts after false and
            // the order is descending, then by class and device name.
            var viewList = installed
                .Where(d => d.Problem != 0 || !cbHideMs.Checked || (d.Maker.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) < 0
                                                                    && d.Maker.IndexOf("(Standard", StringComparison.OrdinalIgnoreCase) < 0))
                .OrderByDescending(d => d.Problem != 0)
                .ThenBy(d => d.Class)
                .ThenBy(d => d.Device)
                .ToList();
            lvInst.BeginUpdate();
            lvInst.Items.Clear();
            foreach (var d in viewList)
            {
                string pb = d.Problem != 0 ? DriverEngine.ProblemText(d.Problem) : "OK";
                // A year of 1900 or earlier means there is no usable date, so the cell is left
                // blank.
                var it = new ListViewItem(new[] { d.Device, pb, d.Maker, d.Version, d.Date.Year > 1900 ? d.Date.ToString("dd/MM/yyyy") : "", d.Class });
                it.ForeColor = d.Problem != 0 ? Theme.Bad : Theme.Text;
                lvInst.Items.Add(it);
            }
            lvInst.EndUpdate();
            lvInst.Invalidate();
            // Counted over the full list; problem devices are never filtered out, so this matches
            // the number of problem rows shown.
            int bad = installed.Count(d => d.Problem != 0);
            lInst.Text = "Pilotes installés (" + viewList.Count + ")" + (bad > 0 ? " — " + bad + " périphérique(s) en erreur" : "");
            lInst.ForeColor = bad > 0 ? Theme.Warn : Theme.Text;
        }

        void SetBusy(bool b)
        {
            busy = b;
            bSearch.Enabled = !b;
            bInstall.Enabled = !b && lvUp.CheckedItems.Count > 0;
        }

        async Task SearchAsync()
        {
            if (busy) return;
            SetBusy(true);
            lUp.Text = "Recherche sur Windows Update… (peut prendre 1 à 3 minutes)";
            M.SetStatus("Recherche des pilotes sur Windows Update…");
            try
            {
                // Runs in the background. If it throws, updates and the rows already in the list
                // stay unchanged.
                updates = await Task.Run(() => DriverEngine.Search());
                lvUp.BeginUpdate();
                lvUp.Items.Clear();
                foreach (var u in updates)
                {
                    var it = new ListViewItem(new[] { u.Title, u.Maker ?? "", u.Class ?? "",
                        u.Date.Year > 1900 ? u.Date.ToString("dd/MM/yyyy") : "", u.Size > 0 ? Ui.Size(u.Size) : "" });
                    // The Tag is how InstallAsync gets the DriverUpdate back for each ticked row.
                    it.Tag = u;
                    it.Checked = true;
                    lvUp.Items.Add(it);
                }
                lvUp.EndUpdate();
                lUp.Text = updates.Count == 0 ? "Tous vos pilotes sont à jour selon Windows Update ✔"
                    : updates.Count + " mise(s) à jour de pilote disponible(s)";
                lUp.ForeColor = updates.Count == 0 ? Theme.Good : Theme.Warn;
                M.SetStatus("Recherche terminée : " + updates.Count + " pilote(s) à mettre à jour.");
            }
            catch (Exception ex)
            {
                lUp.Text = "Échec de la recherche Windows Update";
                lUp.ForeColor = Theme.Bad;
                Ui.Info(this, "Windows Update n'a pas pu être interrogé :\n" + ex.Message +
                    "\n\nVérifiez la connexion Internet et que le service Windows Update n'est pas désactivé.");
            }
            // Reached after both success and failure, so the buttons are always re-enabled.
            SetBusy(false);
        }

        async Task InstallAsync()
        {
            // Reads the ticked rows before the busy check; any row ticked after a search is
            // included.
            var sel = lvUp.CheckedItems.Cast<ListViewItem>().Select(x => (DriverUpdate)x.Tag).ToList();
            if (sel.Count == 0 || busy) return;
            if (!Sys.IsAdmin) { Ui.Info(this, "L'installation de pilotes nécessite les droits administrateur.\nCliquez sur « Relancer en admin » en bas à gauche, puis relancez la recherche."); return; }
            if (!Ui.Confirm(this, "Installer " + sel.Count + " pilote(s) depuis Windows Update ?\n\nUn point de restauration système sera créé avant l'installation.")) return;
            SetBusy(true);
            // Progress is created on the UI thread, so reports from the background install reach
            // SetStatus on that thread.
            IProgress<string> prog = new Progress<string>(M.SetStatus);
            try
            {
                prog.Report("Création d'un point de restauration…");
                // The restore point is created before any install; if it fails, the catch shows
                // the error and nothing is installed.
                if (!await Task.Run(() => DriverEngine.CreateRestorePoint()))
                    throw new Exception("le point de restauration n'a pas pu être créé, aucun pilote n'a été installé.");
                bool reboot = false;
                // Runs in the background; done is the count of drivers installed, and reboot says
                // whether a restart is needed.
                int done = await Task.Run(() => DriverEngine.Install(sel, prog, out reboot));
                M.SetStatus(done + " pilote(s) installé(s) sur " + sel.Count + ".");
                Ui.Info(this, done + " pilote(s) installé(s) sur " + sel.Count + "." + (reboot ? "\n\nRedémarrez l'ordinateur pour terminer l'installation." : ""));
                // Clearing loaded lets Activated read the installed drivers again. SetBusy(false)
                // must come before SearchAsync, which would otherwise return at once. Activated is
                // not awaited, so both refreshes run side by side. The return skips the SetBusy at
                // the end.
                loaded = false;
                SetBusy(false);
                Activated();
                await SearchAsync();
                return;
            }
            catch (Exception ex)
            {
                Ui.Info(this, "Erreur pendant l'installation :\n" + ex.Message);
            }
            // Only reached after the catch, because the success path has already returned.
            SetBusy(false);
        }
    }
}
