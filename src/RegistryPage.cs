/*
 * Shows registry problems found by a background scan in a checkable list, applies corrections to
 * the checked rows, and opens a dialog that lists backup folders to re-import. ScanAsync and
 * FixAsync share the busy flag and turn off the Scan and Fix buttons while RegEngine work runs on
 * a thread-pool task. Each RegIssue is stored in its row's Tag, so FixAsync can read it back from
 * the checked rows. FixAsync clears busy before it rescans, so afterwards the list shows what is
 * left.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace OptiCare;

class RegistryPage : Page
{
    ListView lv;
    FlatBtn bScan, bFix, bRestore;
    Label lCount;
    bool busy;

    public RegistryPage(MainForm m) : base(m)
    {
        var hdr = Ui.Header("Nettoyeur de registre", "Détecte les références vers des fichiers qui n'existent plus. Chaque correction est sauvegardée.");
        var tb = Ui.Toolbar();
        bScan    = new FlatBtn("Analyser", Theme.Accent);
        bFix     = new FlatBtn("Corriger la sélection", Theme.Good) { Width = 210 };
        bRestore = new FlatBtn("Restaurer…", Theme.CardHi) { Width = 140 };
        lCount   = Ui.Lbl("", 10.5f, false, Theme.Muted);
        lCount.Margin = new Padding(8, 10, 0, 0);
        tb.Controls.AddRange(new Control[] { bScan, bFix, bRestore, lCount });

        lv = Ui.List(true, "Catégorie", 190, "Clé", 430, "Valeur", 180, "Détail", 300);
        Ui.Stack(this, lv, new Control[] { hdr, tb }, null);

        bScan.Click += async (_, _) => await ScanAsync();
        bFix.Click  += async (_, _) =>
        {
            var n = lv.CheckedItems.Count;
            // n counts every checked row, including rows outside the current-user hive that a user
            // without admin rights has checked by hand; FixAsync drops those rows, so fewer
            // entries can be corrected than the prompt says.
            if (n == 0 || !Ui.Confirm(this, $"Corriger {n} entrée(s) ? Une sauvegarde .reg sera créée avant toute suppression.")) return;
            int fixedN = await FixAsync();
            Ui.Info(this, $"{fixedN} entrée(s) corrigée(s).");
        };
        bRestore.Click += (_, _) => { using (var f = new RestoreForm()) f.ShowDialog(this); };
    }

    public async Task<int> ScanAsync()
    {
        // A call made while work is running returns the row count from the previous scan, without
        // scanning again.
        if (busy) return lv.Items.Count;
        busy = true;
        bScan.Enabled = bFix.Enabled = false;
        // Progress is created on the UI thread, so status reports from the worker thread are
        // posted back to it.
        var prog = new Progress<string>(M.SetStatus);
        var items = await Task.Run(() => RegEngine.Scan(prog));
        lv.BeginUpdate();
        lv.Items.Clear();
        bool admin = Sys.IsAdmin;
        foreach (var i in items)
        {
            var it = new ListViewItem(new[] { i.Category, i.FullKey, i.Value ?? "(clé entière)", i.Detail }) { Tag = i };
            // When the process is not elevated, only current-user entries can be changed; other
            // rows start unchecked, greyed, and marked in their detail column.
            bool canDo = admin || i.Hive == RegistryHive.CurrentUser;
            it.Checked = canDo;
            if (!canDo) { it.ForeColor = Theme.Muted; it.SubItems[3].Text += "  (admin requis)"; }
            lv.Items.Add(it);
        }
        lv.EndUpdate();
        lCount.Text = items.Count == 0 ? "Aucun problème détecté." : $"{items.Count} problème(s) détecté(s).";
        lCount.ForeColor = items.Count == 0 ? Theme.Good : Theme.Warn;
        busy = false;
        bScan.Enabled = bFix.Enabled = true;
        M.SetStatus($"Analyse du registre terminée : {items.Count} problème(s).");
        return items.Count;
    }

    public async Task<int> FixAsync()
    {
        // Returns 0 at once while a scan or fix is running, so the two never overlap.
        if (busy) return 0;
        bool admin = Sys.IsAdmin;
        var items = lv.CheckedItems.Cast<ListViewItem>().Select(x => (RegIssue)x.Tag!)
                      .Where(i => admin || i.Hive == RegistryHive.CurrentUser).ToList();
        if (items.Count == 0) return 0;
        busy = true;
        bScan.Enabled = bFix.Enabled = false;
        M.SetStatus("Sauvegarde et correction du registre…");
        int failed = 0;
        // Both are set before the lambda captures them, because captured locals must be definitely
        // assigned; after the await they hold what Fix wrote on the worker thread.
        string? dir = null;
        int fixedN = await Task.Run(() => RegEngine.Fix(items, out failed, out dir));
        // busy must be false here, or the ScanAsync call below would return early and leave the
        // old rows on screen.
        busy = false;
        await ScanAsync();
        // Runs after ScanAsync, so this message replaces the scan summary in the status bar.
        M.SetStatus($"{fixedN} entrée(s) corrigée(s)" + (failed > 0 ? $", {failed} échec(s)" : "") + (dir != null ? " — sauvegarde : " + dir : ""));
        return fixedN;
    }
}

class RestoreForm : Form
{
    public RestoreForm()
    {
        AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Restaurer une sauvegarde du registre";
        Size = new System.Drawing.Size(520, 420);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.F(10);
        Padding = new Padding(16);

        var list = new ListBox { BackColor = Theme.Card, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, IntegralHeight = false };
        // Folder names are listed newest-first only in the sense of descending string order of
        // their full paths; the backup root itself is left out of the displayed name.
        foreach (var d in Directory.GetDirectories(RegEngine.BackupRoot).OrderByDescending(x => x))
            list.Items.Add(Path.GetFileName(d));

        // With right-to-left flow, bRes, added first, sits at the right edge and bOpen sits to its
        // left.
        var bar = new FlowLayoutPanel { Height = 54, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 12, 0, 0), BackColor = Theme.Bg };
        var bRes  = new FlatBtn("Restaurer", Theme.Accent) { Width = 130 };
        var bOpen = new FlatBtn("Ouvrir le dossier", Theme.CardHi) { Width = 160 };
        bar.Controls.Add(bRes); bar.Controls.Add(bOpen);
        var info = Ui.Lbl(list.Items.Count == 0 ? "Aucune sauvegarde pour l'instant." : "Choisissez une sauvegarde (date de correction) :", 10, false, Theme.Muted);
        var top = new Panel { Height = 30, BackColor = Theme.Bg }; top.Controls.Add(info);
        Ui.Stack(this, list, new Control[] { top }, new Control[] { bar });

        // The path is wrapped in quotes so that a backup root containing spaces reaches explorer
        // as one argument.
        bOpen.Click += (_, _) => System.Diagnostics.Process.Start("explorer.exe", '"' + RegEngine.BackupRoot + '"');
        bRes.Click += (_, _) =>
        {
            if (list.SelectedItem == null) return;
            string dir = Path.Combine(RegEngine.BackupRoot, (string)list.SelectedItem);
            if (!Ui.Confirm(this, $"Réimporter les clés sauvegardées le {list.SelectedItem} ?")) return;
            int n = RegEngine.Restore(dir, out int failed);
            Ui.Info(this, $"{n} fichier(s) restauré(s)" + (failed > 0 ? $", {failed} échec(s) (droits admin requis pour HKLM)." : "."));
        };
    }
}
