using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OptiCare;

/// <summary>
/// Junk file cleaner: CleanerEngine's categories in a checked list, scanned and cleaned off the UI
/// thread.
/// </summary>
class CleanerPage : Page
{
    ListView lv;
    FlatBtn bScan, bClean;
    Label lCount;
    List<CleanCategory> cleaned = new();
    bool busy;

    public CleanerPage(MainForm m) : base(m)
    {
        var hdr = Ui.Header("Nettoyage", "Supprime les fichiers temporaires, les caches et la corbeille. Les fichiers en cours d'utilisation sont ignorés.");
        var tb = Ui.Toolbar();
        bScan  = new FlatBtn("Analyser", Theme.Accent);
        bClean = new FlatBtn("Nettoyer la sélection", Theme.Good) { Width = 210 };
        lCount = Ui.Lbl("", 10.5f, false, Theme.Muted);
        lCount.Margin = new Padding(8, 10, 0, 0);
        tb.Controls.AddRange(new Control[] { bScan, bClean, lCount });

        lv = Ui.List(true, "Catégorie", 290, "Groupe", 130, "Détail", 360, "Taille", 110, "Fichiers", 90);
        Ui.Stack(this, lv, new Control[] { hdr, tb }, null);

        bool admin = Sys.IsAdmin;
        foreach (var c in CleanerEngine.Build())
        {
            var it = new ListViewItem(new[] { c.Name, c.Group, c.Info, "", "" }) { Tag = c };
            // Without admin rights the system folders cannot be emptied; their rows are greyed
            // and unticked.
            bool canDo = admin || !c.Admin;
            it.Checked = c.On && canDo;
            if (!canDo) { it.ForeColor = Theme.Muted; it.SubItems[2].Text += "  (admin requis)"; }
            lv.Items.Add(it);
        }

        bScan.Click  += async (_, _) => await ScanAsync();
        bClean.Click += async (_, _) =>
        {
            var n = Ticked().Count;
            if (n == 0 || !Ui.Confirm(this, $"Supprimer les fichiers inutiles de {n} catégorie(s) ?")) return;
            long freed = await CleanAsync();
            Ui.Info(this, Ui.Size(freed) + " libérés." + SkippedText());
        };
    }

    /// <summary>Ticked categories; admin ones are left out again when the user ticked greyed rows by hand.</summary>
    List<CleanCategory> Ticked()
    {
        bool admin = Sys.IsAdmin;
        return lv.CheckedItems.Cast<ListViewItem>().Select(x => (CleanCategory)x.Tag!).Where(c => admin || !c.Admin).ToList();
    }

    /// <summary>Scans the ticked categories and returns the bytes they would free.</summary>
    public async Task<long> ScanAsync()
    {
        var sel = Ticked();
        if (busy) return sel.Sum(c => c.Size);
        busy = true;
        bScan.Enabled = bClean.Enabled = false;
        IProgress<string> prog = new Progress<string>(M.SetStatus);
        await Task.Run(() => { foreach (var c in sel) { prog.Report("Nettoyage : analyse de « " + c.Name + " »…"); CleanerEngine.Scan(c); } });
        long total = Done(sel);
        M.SetStatus($"Analyse terminée : {Ui.Size(total)} récupérables.");
        return total;
    }

    /// <summary>Deletes what the scan found in the ticked categories and returns the bytes freed.</summary>
    public async Task<long> CleanAsync()
    {
        var sel = Ticked();
        if (busy || sel.Count == 0) return 0;
        busy = true;
        bScan.Enabled = bClean.Enabled = false;
        M.SetStatus("Nettoyage en cours…");
        long freed = await Task.Run(() =>
        {
            long f = 0;
            foreach (var c in sel)
            {
                // A category ticked after the last analysis is scanned first, since Clean deletes
                // only what a scan found.
                if (!c.Scanned) CleanerEngine.Scan(c);
                f += CleanerEngine.Clean(c);
                CleanerEngine.Scan(c);
            }
            return f;
        });
        cleaned = sel;
        Done(sel);
        M.SetStatus(Ui.Size(freed) + " libérés.");
        return freed;
    }

    /// <summary>The categories of the last cleaning that were skipped because their browser was running.</summary>
    public string SkippedText()
    {
        var names = cleaned.Where(c => c.SkippedRunning).Select(c => c.Name).ToList();
        return names.Count == 0 ? "" : "\n\nIgnorés car le navigateur est ouvert : " + string.Join(", ", names) + ".";
    }

    long Done(List<CleanCategory> sel)
    {
        lv.BeginUpdate();
        foreach (ListViewItem it in lv.Items)
        {
            var c = (CleanCategory)it.Tag!;
            if (!c.Scanned) continue;
            it.SubItems[3].Text = Ui.Size(c.Size);
            it.SubItems[4].Text = c.Count.ToString();
        }
        lv.EndUpdate();
        long total = sel.Sum(c => c.Size);
        lCount.Text = total == 0 ? "Rien à nettoyer." : Ui.Size(total) + " récupérables.";
        lCount.ForeColor = total == 0 ? Theme.Good : Theme.Warn;
        busy = false;
        bScan.Enabled = bClean.Enabled = true;
        return total;
    }
}
