/*
 * Lists Windows repair and maintenance tools as cards on a scrolling page, one card per tool. The
 * constructor calls Add once for each tool, passing a glyph, a title, a description, an admin flag
 * and the action to run. Add builds a fixed-size card whose button runs that action and turns any
 * exception into an info box. The admin flag only changes the button's label and colour.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace OptiCare
{
    class ToolsPage : Page
    {
        public ToolsPage(MainForm m) : base(m)
        {
            var header = Ui.Header("Boîte à outils", "Les outils de réparation et de maintenance de Windows, en un clic.");
            // Ui.Stack places this panel under the header, and the cards wrap inside it, scrolling
            // when they overflow.
            var flow = new FlowLayoutPanel { AutoScroll = true, BackColor = Theme.Bg, Padding = new Padding(0) };
            Ui.DarkScroll(flow);

            Add(flow, "\uE72C", "Vider le cache DNS", "Règle les sites inaccessibles après un changement de réseau ou de DNS.", false,
                () =>
                {
                    // The captured ipconfig output is trimmed and shown in an info box after the
                    // status is set.
                    string o = Sys.RunCapture("ipconfig.exe", "/flushdns");
                    M.SetStatus("Cache DNS vidé.");
                    Ui.Info(this, o.Trim());
                });
            Add(flow, "\uE777", "Point de restauration", "Crée un point de restauration système avant une modification importante.", true,
                () => Sys.Launch("powershell.exe",
                    "-NoProfile -NoExit -Command \"Checkpoint-Computer -Description 'OptiCare PC' -RestorePointType MODIFY_SETTINGS; Write-Host 'Point de restauration cree.'\"", true));
            Add(flow, "\uE9F5", "Vérifier les fichiers système", "SFC /scannow : détecte et répare les fichiers Windows corrompus.", true,
                () => Sys.Launch("cmd.exe", "/k sfc /scannow", true));
            Add(flow, "\uE90F", "Réparer l'image Windows", "DISM /RestoreHealth : répare le magasin de composants de Windows.", true,
                () => Sys.Launch("cmd.exe", "/k DISM /Online /Cleanup-Image /RestoreHealth", true));
            Add(flow, "\uEDA2", "Vérifier le disque", "CHKDSK C: /scan : recherche les erreurs du système de fichiers (en ligne).", true,
                () => Sys.Launch("cmd.exe", "/k chkdsk C: /scan", true));
            Add(flow, "\uE8B7", "Optimiser les lecteurs", "Défragmentation (disque dur) ou TRIM (SSD).", false,
                () => Sys.Launch("dfrgui.exe"));
            Add(flow, "\uE74D", "Nettoyage de disque Windows", "Outil intégré : anciennes mises à jour, fichiers système.", false,
                () => Sys.Launch("cleanmgr.exe"));
            Add(flow, "\uE839", "Réinitialiser le réseau", "Réinitialise Winsock et TCP/IP (redémarrage nécessaire).", true,
                () =>
                {
                    if (Ui.Confirm(this, "Réinitialiser la pile réseau ? Un redémarrage sera nécessaire."))
                        Sys.Launch("cmd.exe", "/k netsh winsock reset && netsh int ip reset", true);
                });
            Add(flow, "\uE71D", "Applications du Store", "Désinstaller les applications Microsoft Store (Paramètres Windows).", false,
                () => Sys.Launch("ms-settings:appsfeatures"));
            Add(flow, "\uE9D9", "Gestionnaire des tâches", "Processus, performances, applications de démarrage.", false,
                () => Sys.Launch("taskmgr.exe"));
            Add(flow, "\uE912", "Services Windows", "Démarrer, arrêter ou configurer les services.", false,
                () => Sys.Launch("services.msc"));
            Add(flow, "\uE7F8", "Informations système", "Détail complet du matériel et des pilotes.", false,
                () => Sys.Launch("msinfo32.exe"));
            Add(flow, "\uE945", "Options d'alimentation", "Choisir le mode Performances élevées.", false,
                () => Sys.Launch("powercfg.cpl"));
            Add(flow, "\uE8A7", "Dossier des sauvegardes", "Sauvegardes du registre créées par OptiCare.", false,
                () => Process.Start("explorer.exe", "\"" + RegEngine.BackupRoot + "\""));

            Ui.Stack(this, flow, new Control[] { header }, null);
        }

        /// <summary>
        /// Each card is a fixed 300×150 with absolutely positioned children. Its right and bottom
        /// margins of 14 set the gaps between cards in the flow.
        /// </summary>
        void Add(FlowLayoutPanel flow, string glyph, string title, string desc, bool admin, Action run)
        {
            var c = Ui.Card();
            c.Size = new Size(300, 150); c.Margin = new Padding(0, 0, 14, 14);

            // The glyph strings passed in are drawn with this icon font.
            var g = new Label { Text = glyph, Font = new Font("Segoe MDL2 Assets", 18), ForeColor = Theme.Accent, AutoSize = true, Location = new Point(14, 16) };
            var t = Ui.Lbl(title, 11, true, Theme.Text); t.Location = new Point(54, 16);
            var d = new Label { Text = desc, Font = Theme.F(9), ForeColor = Theme.Muted, Location = new Point(16, 50), Size = new Size(270, 40) };
            var b = new FlatBtn(admin ? "Lancer  (admin)" : "Lancer", admin ? Theme.CardHi : Theme.Accent)
            { Size = new Size(140, 32), Location = new Point(16, 104) };
            b.Font = Theme.FB(9.5f);
            // Wrapping run means a failure in any tool, such as a program that fails to start,
            // shows its message in an info box instead of escaping the click handler.
            b.Click += (s, e) => { try { run(); } catch (Exception ex) { Ui.Info(this, "Erreur : " + ex.Message); } };

            c.Controls.AddRange(new Control[] { g, t, d, b });
            flow.Controls.Add(c);
        }
    }
}
