/*
 * Builds the dashboard page of a PC maintenance window. The page has a score ring with scan and
 * repair buttons, four statistic cards, and a system information card whose uptime row a timer
 * keeps current. Analyse runs the junk-file and registry scans, reloads the startup entries and
 * reads memory, then turns these figures into a score out of 100 and fills in the cards and the
 * headline. RepairAll works only after an analysis and asks for confirmation first. It then cleans
 * files, fixes the registry and frees RAM in turn, and calls Analyse again so the page shows the
 * new state before the summary appears. The busy flag stops the two operations from overlapping.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OptiCare
{
    class DashboardPage : Page
    {
        Ring score;
        /// <summary>
        /// Parallel arrays indexed 0–3 in card order: junk files, registry, startup and memory.
        /// statVal holds each card's large figure and statSub the caption beneath it.
        /// </summary>
        Label[] statVal = new Label[4], statSub = new Label[4];
        Label lTitle, lSub;
        FlatBtn bScan, bFix;
        /// <summary>
        /// analysed becomes true when an analysis completes and gates RepairAll. busy makes a
        /// second scan or repair return at once while one is still awaiting.
        /// </summary>
        bool analysed, busy;

        public DashboardPage(MainForm m) : base(m)
        {
            var head = Ui.Header("Analyse intelligente", "Un clic pour détecter et corriger ce qui ralentit votre PC.");

            var hero = Ui.Card();
            hero.Height = 230;
            score = new Ring { Size = new Size(190, 190), Location = new Point(22, 20), BackColor = Theme.Card,
                               Center = "?", Sub = "score", RingColor = Theme.Muted };
            lTitle = Ui.Lbl("Votre PC n'a pas encore été analysé", 16, true, Theme.Text);
            lTitle.Location = new Point(240, 36);
            lSub = Ui.Lbl("L'analyse vérifie les fichiers inutiles, le registre, le démarrage et la mémoire.", 10, false, Theme.Muted);
            lSub.Location = new Point(242, 78);
            bScan = new FlatBtn("Analyser maintenant", Theme.Accent) { Size = new Size(210, 46), Location = new Point(242, 130) };
            // Repair starts disabled and is enabled only at the end of Analyse.
            bFix = new FlatBtn("Tout réparer", Theme.Good) { Size = new Size(170, 46), Location = new Point(466, 130), Enabled = false };
            bScan.Font = bFix.Font = Theme.FB(11);
            hero.Controls.AddRange(new Control[] { score, lTitle, lSub, bScan, bFix });

            string[] titres = { "Fichiers inutiles", "Problèmes de registre", "Programmes au démarrage", "Mémoire utilisée" };
            var stats = new TableLayoutPanel { Height = 128, ColumnCount = 4, RowCount = 1, BackColor = Theme.Bg, Padding = new Padding(0) };
            for (int i = 0; i < 4; i++)
            {
                stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
                var c = Ui.Card();
                c.Dock = DockStyle.Fill;
                // Six pixels on each inner side give a 12-pixel gap between neighbouring cards,
                // while the outer edges of the first and last cards stay flush with the panel.
                c.Margin = new Padding(i == 0 ? 0 : 6, 0, i == 3 ? 0 : 6, 0);
                var l1 = Ui.Lbl(titres[i], 9.5f, false, Theme.Muted); l1.Location = new Point(16, 14);
                statVal[i] = Ui.Lbl("—", 20, true, Theme.Text); statVal[i].Location = new Point(14, 36);
                statSub[i] = Ui.Lbl("", 9, false, Theme.Muted); statSub[i].Location = new Point(16, 80);
                c.Controls.AddRange(new Control[] { l1, statVal[i], statSub[i] });
                stats.Controls.Add(c, i, 0);
            }

            // Infos système
            var info = Ui.Card();
            var tl = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, BackColor = Theme.Card, AutoScroll = true };
            Ui.DarkScroll(tl);
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            ulong ram; ulong avail; int usage;
            Sys.Memory(out ram, out avail, out usage);
            // GetPathRoot reduces the system directory to its drive root, for example C:\, and
            // that root is what DriveInfo is built from.
            DriveInfo sysDrive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar));
            var rows = new System.Collections.Generic.List<string[]>
            {
                new[]{"Ordinateur", Environment.MachineName + "  (" + Environment.UserName + ")"},
                new[]{"Système", Sys.OsName()},
                new[]{"Processeur", Sys.CpuName()},
                new[]{"Mémoire vive", Ui.Size((long)ram)},
                new[]{"Disque système", sysDrive.Name + " — " + Ui.Size(sysDrive.AvailableFreeSpace) + " libres sur " + Ui.Size(sysDrive.TotalSize)},
                new[]{"Allumé depuis", ""},
                new[]{"Droits", Sys.IsAdmin ? "Administrateur" : "Standard (certaines corrections seront ignorées)"}
            };
            var infoTitle = Ui.Lbl("Informations système", 11, true, Theme.Text);
            tl.Controls.Add(infoTitle, 0, 0); tl.SetColumnSpan(infoTitle, 2); infoTitle.Margin = new Padding(0, 0, 0, 10);
            Label up = null;
            for (int i = 0; i < rows.Count; i++)
            {
                var k = Ui.Lbl(rows[i][0], 10, false, Theme.Muted); k.Margin = new Padding(0, 4, 0, 4);
                var v = Ui.Lbl(rows[i][1], 10, false, Theme.Text); v.Margin = new Padding(0, 4, 0, 4);
                tl.Controls.Add(k, 0, i + 1);
                tl.Controls.Add(v, 1, i + 1);
                // The row is found by its title, so this text must stay identical to the title in
                // rows; otherwise up is still null when tick first runs.
                if (rows[i][0] == "Allumé depuis") up = v;
            }
            info.Controls.Add(tl);
            // The tick writes the uptime label found in the loop, and the display shows minutes only.
            Action tick = () => { var t = Sys.Uptime; up.Text = $"{t.Days} j {t.Hours} h {t.Minutes:00} min"; };
            tick();
            // The timer fires every 30 seconds, so the minute figure trails the real uptime by at
            // most about half a minute.
            var upTimer = new System.Windows.Forms.Timer { Interval = 30000 };
            upTimer.Tick += (s, e) => tick();
            upTimer.Start();

            Ui.Stack(this, info, new Control[] { head, hero, Ui.Spacer(12), stats, Ui.Spacer(12) });

            // Both handlers start by checking busy, so clicks made while an operation is running
            // return immediately.
            bScan.Click += async (s, e) => await Analyse();
            bFix.Click += async (s, e) => await RepairAll();
        }

        public async Task Analyse()
        {
            if (busy) return;
            busy = true;
            bScan.Enabled = bFix.Enabled = false;
            lTitle.Text = "Analyse en cours…";
            lSub.Text = "Fichiers inutiles…";
            // The ring's Value serves as a progress bar here, going 0, then 35 and 70 after each
            // scan, before it receives the final score.
            score.Center = "…"; score.RingColor = Theme.Accent; score.Value = 0;

            long junk = await M.Cleaner.ScanAsync();
            score.Value = 35;
            lSub.Text = "Registre…";
            int regIss = await M.Reg.ScanAsync();
            score.Value = 70;
            lSub.Text = "Démarrage et mémoire…";
            // Reload comes before EnabledCount and TotalCount are read, so both counts reflect the
            // current startup entries.
            M.Startup.Reload();
            int startN = M.Startup.EnabledCount;
            ulong ram, avail; int usage;
            Sys.Memory(out ram, out avail, out usage);

            int sc = 100;
            // The shift binds after the multiplication, so the divisor is 100 << 20 bytes, which
            // is 100 MiB. Integer division then costs 2 points per whole 100 MiB: 450 MiB gives 4
            // × 2 = 8, and the cap of 30 is reached at 1500 MiB.
            sc -= (int)Math.Min(30, junk / (100L * 1 << 20) * 2);
            // Each registry issue costs one point, up to 25.
            sc -= Math.Min(25, regIss);
            // The first six enabled startup entries are free and each extra one costs 2 points.
            // For example, 11 entries cost 10 points, and 16 or more reach the cap of 20.
            sc -= Math.Min(20, Math.Max(0, startN - 6) * 2);
            // Memory load above 85 % costs 12 points; load above 70 % costs 5.
            sc -= usage > 85 ? 12 : usage > 70 ? 5 : 0;
            if (sc < 5) sc = 5;

            statVal[0].Text = Ui.Size(junk);
            statSub[0].Text = "récupérables";
            statVal[1].Text = regIss.ToString();
            statSub[1].Text = regIss == 0 ? "aucun problème" : "entrées invalides";
            statVal[2].Text = startN.ToString();
            statSub[2].Text = "activés (" + M.Startup.TotalCount + " au total)";
            statVal[3].Text = usage + " %";
            statSub[3].Text = Ui.Size((long)avail) + " disponibles";
            // The same precedence applies as in the score: the threshold is 500 << 20 bytes, which
            // is 500 MiB.
            statVal[0].ForeColor = junk > 500 * 1 << 20 ? Theme.Warn : Theme.Text;
            statVal[1].ForeColor = regIss > 0 ? Theme.Warn : Theme.Good;
            statVal[2].ForeColor = startN > 10 ? Theme.Warn : Theme.Text;
            statVal[3].ForeColor = usage > 85 ? Theme.Bad : (usage > 70 ? Theme.Warn : Theme.Text);

            score.Value = sc;
            score.Center = sc.ToString();
            score.Sub = "/ 100";
            score.RingColor = Theme.ScoreColor(sc);
            // The headline bands are 80 and above, 50 to 79, and below 50.
            lTitle.Text = sc >= 80 ? "Votre PC est en bonne santé" : sc >= 50 ? "Votre PC peut être optimisé" : "Votre PC a besoin d'un entretien";
            lSub.Text = Ui.Size(junk) + " de fichiers inutiles · " + regIss + " problème(s) de registre · " + startN + " programme(s) au démarrage";
            analysed = true;
            busy = false;
            bScan.Enabled = true;
            bFix.Enabled = true;
            M.SetStatus("Analyse terminée — score " + sc + "/100.");
        }

        async Task RepairAll()
        {
            if (busy || !analysed) return;
            // Declining returns before busy is set or any button changes, so the page is left as
            // it was.
            if (!Ui.Confirm(this, "Tout réparer va :\n\n• supprimer les fichiers inutiles cochés dans « Nettoyage »,\n" +
                "• corriger les entrées de registre cochées (une sauvegarde .reg est faite avant),\n• libérer la mémoire vive.\n\nContinuer ?")) return;
            busy = true;
            bScan.Enabled = bFix.Enabled = false;
            lTitle.Text = "Réparation en cours…";
            lSub.Text = "Nettoyage des fichiers…";

            long freed = await M.Cleaner.CleanAsync();
            lSub.Text = "Correction du registre…";
            int regFixed = await M.Reg.FixAsync();
            lSub.Text = "Libération de la mémoire…";
            // FreeRam is a synchronous call, so it runs on the thread pool to keep the window
            // responsive while it works.
            long ramFreed = await Task.Run(() => Sys.FreeRam());

            // busy must be cleared first because Analyse returns immediately while it is true. The
            // rescan then refreshes the score and cards with the state after repair.
            busy = false;
            await Analyse();
            // The summary uses the totals captured before the rescan and appears only after
            // Analyse has finished.
            Ui.Info(this, "Réparation terminée :\n\n• " + Ui.Size(freed) + " libérés sur le disque\n• " + regFixed +
                " entrée(s) de registre corrigée(s)\n• " + Ui.Size(ramFreed) + " de mémoire vive libérés\n\nLes fichiers en cours d'utilisation ont été ignorés." + M.Cleaner.SkippedText());
        }
    }
}
