/*
 * Lists installed programs from UninstallEngine, runs the selected program's uninstaller and waits
 * for it on a worker thread, then, if the program is really gone, searches its leftovers and lists
 * them ticked for removal. When the uninstaller file is missing, the leftovers are offered at
 * once, together with the program's entry in the uninstall list. The busy flag, set through
 * SetBusy, stops an uninstall and a removal from running at the same time, and leftOf names the
 * program whose leftovers the lower list shows.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OptiCare;

/// <summary>
/// Uninstaller page: runs a program's own uninstaller, then offers what it left behind (folders,
/// shortcuts, registry keys) for removal.
/// </summary>
class UninstallPage : Page
{
    /// <summary>
    /// lv holds the installed programs; lvLeft has checkboxes and holds the leftovers of one
    /// program.
    /// </summary>
    ListView lv, lvLeft;
    FlatBtn bUninstall, bRefresh, bRemove;
    Label lLeft;
    /// <summary>
    /// Stays empty until a first leftover search fills it.
    /// </summary>
    string leftOf = "";
    bool busy;

    public UninstallPage(MainForm m) : base(m)
    {
        var hdr = Ui.Header("Programmes", "Désinstallez un programme, puis supprimez ce qu'il a laissé : dossiers, raccourcis et clés de registre.");
        var tb = Ui.Toolbar();
        bUninstall = new FlatBtn("Désinstaller", Theme.Accent) { Width = 160 };
        bRefresh   = new FlatBtn("Actualiser", Theme.CardHi) { Width = 130 };
        tb.Controls.AddRange(new Control[] { bUninstall, bRefresh });

        lv = Ui.List(false, "Programme", 320, "Éditeur", 220, "Version", 120, "Taille", 90, "Installé le", 110);
        var pLeft = new Panel { Height = 40, BackColor = Theme.Bg };
        lLeft = Ui.Lbl("Restes après désinstallation", 10.5f, true, Theme.Text);
        lLeft.Location = new System.Drawing.Point(0, 12);
        pLeft.Controls.Add(lLeft);
        lvLeft = Ui.List(true, "Type", 140, "Emplacement", 620, "Taille", 100);
        lvLeft.Height = 190;
        var actions = new FlowLayoutPanel { Height = 58, BackColor = Theme.Bg, Padding = new Padding(0, 14, 0, 0), WrapContents = false };
        bRemove = new FlatBtn("Supprimer la sélection", Theme.Good) { Width = 220 };
        actions.Controls.Add(bRemove);
        Ui.Stack(this, lv, new Control[] { hdr, tb }, actions, lvLeft, pLeft);

        bRefresh.Click   += (_, _) => Reload();
        bUninstall.Click += async (_, _) => await UninstallAsync();
        bRemove.Click    += async (_, _) => await RemoveAsync();
        // The first program list is read synchronously while the page is built.
        Reload();
    }

    void Reload()
    {
        lv.BeginUpdate();
        lv.Items.Clear();
        foreach (var a in UninstallEngine.List())
        {
            // InstallDate is stored as yyyyMMdd; any other form is shown as it is.
            string date = DateTime.TryParseExact(a.InstallDate, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("dd/MM/yyyy") : a.InstallDate;
            // SizeKb is in kilobytes: 2048 becomes 2 097 152 bytes before formatting; zero or less
            // shows an empty cell.
            lv.Items.Add(new ListViewItem(new[] { a.Name, a.Publisher, a.Version, a.SizeKb > 0 ? Ui.Size(a.SizeKb * 1024) : "", date }) { Tag = a });
        }
        lv.EndUpdate();
    }

    public async Task UninstallAsync()
    {
        // Only the first selected program is uninstalled.
        if (busy || lv.SelectedItems.Count == 0) return;
        var app = (InstalledApp)lv.SelectedItems[0].Tag!;
        if (!UninstallEngine.UninstallerExists(app))
        {
            Ui.Info(this, $"Le désinstalleur de « {app.Name} » est introuvable : il ne peut pas être lancé.\nSes restes, avec son entrée dans la liste des programmes, sont proposés ci-dessous.");
            // With includeUninstallKey true, the program's uninstall entry is among the leftovers,
            // so removing it also drops the program from the list.
            await ShowLeftovers(app, true);
            return;
        }
        if (!Ui.Confirm(this, $"Désinstaller « {app.Name} » ?")) return;
        var p = UninstallEngine.Run(app);
        // Run gives null when the process could not be started; the page is not marked busy yet,
        // so nothing needs resetting.
        if (p == null) { M.SetStatus($"Le désinstalleur de « {app.Name} » n'a pas pu être lancé."); return; }
        SetBusy(true);
        M.SetStatus($"Désinstallation de « {app.Name} » en cours…");
        // Waiting on a worker thread keeps the window responsive while the uninstaller runs; the
        // process object is disposed once it exits.
        await Task.Run(() => { using (p) p.WaitForExit(); });
        SetBusy(false);
        Reload();
        // A cancelled or failed uninstall leaves the program installed, and no leftovers are
        // searched for it.
        if (UninstallEngine.StillInstalled(app)) { M.SetStatus($"« {app.Name} » est toujours installé."); return; }
        M.SetStatus($"« {app.Name} » a été désinstallé. Recherche des restes…");
        await ShowLeftovers(app, false);
    }

    void SetBusy(bool b)
    {
        busy = b;
        bUninstall.Enabled = bRemove.Enabled = !b;
    }

    async Task ShowLeftovers(InstalledApp app, bool includeUninstallKey)
    {
        // The search runs on a worker thread; the await resumes on the UI thread before the list
        // is filled.
        var left = await Task.Run(() => UninstallEngine.FindLeftovers(app, includeUninstallKey));
        lvLeft.BeginUpdate();
        lvLeft.Items.Clear();
        foreach (var x in left)
            lvLeft.Items.Add(new ListViewItem(new[] { x.Kind, x.Path, x.Size > 0 ? Ui.Size(x.Size) : "" }) { Tag = x, Checked = true });
        lvLeft.EndUpdate();
        leftOf = app.Name;
        CountLeft();
        M.SetStatus(left.Count == 0 ? $"Aucun reste de « {app.Name} »." : $"{left.Count} reste(s) de « {app.Name} » trouvé(s).");
    }

    /// <summary>
    /// Counts all listed rows, ticked or not.
    /// </summary>
    void CountLeft() => lLeft.Text = $"Restes de « {leftOf} » : {lvLeft.Items.Count} élément(s)";

    public async Task RemoveAsync()
    {
        var items = lvLeft.CheckedItems.Cast<ListViewItem>().ToList();
        if (busy || items.Count == 0 || !Ui.Confirm(this, $"Supprimer {items.Count} élément(s) ? Les clés de registre sont sauvegardées avant suppression.")) return;
        SetBusy(true);
        int failed = 0;
        // failed is written inside the lambda through the out argument and only read after the
        // await has finished.
        int done = await Task.Run(() => UninstallEngine.Remove(items.Select(x => (Leftover)x.Tag!).ToList(), out failed));
        // Rows stay listed when something failed, so the user can see and retry them.
        if (failed == 0) foreach (var it in items) lvLeft.Items.Remove(it);
        CountLeft();
        SetBusy(false);
        // The program list is reloaded because a removed uninstall key can take a program off it.
        Reload();
        M.SetStatus($"{done} élément(s) supprimé(s)" + (failed > 0 ? $", {failed} échec(s)." : "."));
    }
}
