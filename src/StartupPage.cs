/*
 * Lists programs that start with Windows and lets the user turn the selected ones on or off, open
 * their file location, or reload. Reload fills items from StartupEngine.List, and Fill rebuilds
 * the view from items, storing each StartupItem in its row's Tag. Toggle calls Fill again without
 * querying StartupEngine again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace OptiCare;

class StartupPage : Page
{
    ListView lv;
    FlatBtn bOff, bOn, bOpen, bRefresh;
    List<StartupItem> items = new();

    /// <summary>
    /// Both counts are computed on each read from the last loaded items.
    /// </summary>
    public int EnabledCount => items.Count(i => i.Enabled);
    public int TotalCount => items.Count;

    public StartupPage(MainForm m) : base(m)
    {
        var hdr = Ui.Header("Gestionnaire de démarrage", "Désactivez les programmes lancés avec Windows pour démarrer plus vite. Rien n'est supprimé.");
        var tb = Ui.Toolbar();
        bOff     = new FlatBtn("Désactiver", Theme.Warn) { Width = 140 };
        bOn      = new FlatBtn("Activer", Theme.Good) { Width = 120 };
        bOpen    = new FlatBtn("Ouvrir l'emplacement", Theme.CardHi) { Width = 200 };
        bRefresh = new FlatBtn("Actualiser", Theme.CardHi) { Width = 130 };
        tb.Controls.AddRange(new Control[] { bOff, bOn, bOpen, bRefresh });

        lv = Ui.List(false, "Programme", 230, "État", 100, "Éditeur", 200, "Emplacement", 200, "Commande", 400);
        Ui.Stack(this, lv, new Control[] { hdr, tb }, null);

        bOff.Click     += (_, _) => Toggle(false);
        bOn.Click      += (_, _) => Toggle(true);
        bRefresh.Click += (_, _) => Reload();
        bOpen.Click    += (_, _) =>
        {
            var it = Selected().FirstOrDefault();
            if (it == null) return;
            // Target is used only when that file exists; FilePath is passed to explorer without
            // that check.
            if (it.Target != null && File.Exists(it.Target))
                System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{it.Target}\"");
            else if (it.FilePath != null)
                System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{it.FilePath}\"");
            else Ui.Info(this, "Fichier introuvable :\n" + it.Command);
        };

        Reload();
    }

    IEnumerable<StartupItem> Selected() => lv.SelectedItems.Cast<ListViewItem>().Select(x => (StartupItem)x.Tag!);

    void Toggle(bool enable)
    {
        int ok = 0, denied = 0;
        // The selection is copied to a list before any item is changed.
        foreach (var it in Selected().ToList())
        {
            // ok counts only calls that did not throw; access-denied errors are counted
            // separately, and any other exception propagates.
            try { StartupEngine.SetEnabled(it, enable); ok++; }
            catch (UnauthorizedAccessException) { denied++; }
            catch (System.Security.SecurityException) { denied++; }
        }
        Fill();
        if (denied > 0)
            Ui.Info(this, $"{denied} élément(s) « tous les utilisateurs » nécessitent les droits administrateur.\nUtilisez « Relancer en admin » en bas à gauche.");
        // The status line reports only the successful changes, even when some were denied.
        M.SetStatus($"{ok} programme(s) {(enable ? "activé(s)." : "désactivé(s).")}");
    }

    public void Reload()
    {
        items = StartupEngine.List();
        Fill();
    }

    void Fill()
    {
        lv.BeginUpdate();
        lv.Items.Clear();
        // Enabled programs come first, then alphabetical by name.
        foreach (var i in items.OrderByDescending(x => x.Enabled).ThenBy(x => x.Name))
        {
            var it = new ListViewItem(new[] { i.Name, i.Enabled ? "Activé" : "Désactivé", i.Publisher ?? "", i.Location, i.Command }) { Tag = i };
            it.ForeColor = i.Enabled ? Theme.Text : Theme.Muted;
            lv.Items.Add(it);
        }
        lv.EndUpdate();
    }
}
