/*
 * Shows live processor and memory gauges, disk usage bars and the 40 processes using the most
 * working-set memory, with buttons to free RAM and end the selected process. The constructor
 * builds the layout and a one-second timer but does not start it. Activated draws once and starts
 * the timer, and Deactivated stops it, so nothing polls while the page is hidden. Each Tick
 * updates both rings and, every fourth tick, rebuilds the process list, which both buttons also
 * rebuild after acting. The disk bars are built once, in the constructor, and the timer never
 * refreshes them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace OptiCare
{
    class PerformancePage : Page
    {
        readonly Ring cpu, ram;
        readonly FlowLayoutPanel disks;
        readonly ListView lv;
        readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// Counts timer ticks since the last activation, so the process list is rebuilt every
        /// fourth one.
        /// </summary>
        int ticks;

        public PerformancePage(MainForm m) : base(m)
        {
            var header = Ui.Header("Performances", "Surveillez le processeur, la mémoire et les disques en temps réel.");

            // Two fixed 240-pixel columns hold the rings, and the disk card takes whatever width
            // remains.
            var rings = new TableLayoutPanel { Height = 230, ColumnCount = 3, RowCount = 1, BackColor = Theme.Bg };
            rings.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240));
            rings.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240));
            rings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            cpu = new Ring { Dock = DockStyle.Fill, BackColor = Theme.Card, Sub = "processeur" };
            ram = new Ring { Dock = DockStyle.Fill, BackColor = Theme.Card, Sub = "mémoire" };
            rings.Controls.Add(Wrap("Processeur", cpu, new Padding(0, 0, 6, 0)), 0, 0);
            rings.Controls.Add(Wrap("Mémoire vive", ram, new Padding(6, 0, 6, 0)), 1, 0);

            disks = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Theme.Card };
            Ui.DarkScroll(disks);
            rings.Controls.Add(Wrap("Disques", disks, new Padding(6, 0, 0, 0)), 2, 0);

            var bar = Ui.Toolbar();
            bar.Padding = new Padding(0, 14, 0, 12);
            bar.Height = 64;
            var bRam = new FlatBtn("Libérer la mémoire", Theme.Accent) { Width = 200 };
            var bKill = new FlatBtn("Terminer le processus", Theme.Bad) { Width = 210 };
            var info = Ui.Lbl("Processus classés par mémoire utilisée", 10, false, Theme.Muted);
            info.Margin = new Padding(8, 10, 0, 0);
            bar.Controls.AddRange(new Control[] { bRam, bKill, info });

            lv = Ui.List(false, "Processus", 260, "PID", 80, "Mémoire", 110, "Fenêtre", 400);

            Ui.Stack(this, lv, new Control[] { header, rings, bar }, null);

            // Sys.FreeRam runs on a thread-pool task so the window keeps painting. The button
            // stays disabled until it returns, so a second click cannot start an overlapping run.
            bRam.Click += async (s, e) =>
            {
                bRam.Enabled = false; M.SetStatus("Libération de la mémoire…");
                long freed = await System.Threading.Tasks.Task.Run(() => Sys.FreeRam());
                bRam.Enabled = true;
                M.SetStatus(Ui.Size(freed) + " de mémoire vive libérés.");
                RefreshProcesses();
            };
            bKill.Click += (s, e) =>
            {
                if (lv.SelectedItems.Count == 0) return;
                var it = lv.SelectedItems[0];
                // The Tag was set to the PID in RefreshProcesses, so every item in the list
                // carries an int here.
                int pid = (int)it.Tag;
                if (!Ui.Confirm(this, "Terminer « " + it.Text + " » (PID " + pid + ") ?\nLes données non enregistrées de ce programme seront perdues.")) return;
                // A failure, such as access denied or a process that has already exited, is shown
                // in an info box instead. The list is rebuilt either way.
                try { using (var p = Process.GetProcessById(pid)) p.Kill(); M.SetStatus(it.Text + " terminé."); }
                catch (Exception ex) { Ui.Info(this, "Impossible : " + ex.Message); }
                RefreshProcesses();
            };

            timer = new System.Windows.Forms.Timer { Interval = 1000 };
            timer.Tick += (s, e) => Tick();
            BuildDisks();
        }

        /// <summary>
        /// The inner control is added before the label because WinForms docks the last-added
        /// control first. The label claims its top strip, and the Fill control then takes the rest;
        /// reversing the two adds would let the Fill cover the label.
        /// </summary>
        static Panel Wrap(string title, Control inner, Padding margin)
        {
            var p = Ui.Card();
            p.Dock = DockStyle.Fill; p.Margin = margin;
            p.Padding = new Padding(16, 12, 16, 12);
            var lbl = new Label { Text = title, Dock = DockStyle.Top, Height = 26, ForeColor = Theme.Muted, Font = Theme.F(10) };
            inner.Dock = DockStyle.Fill;
            p.Controls.Add(inner);
            p.Controls.Add(lbl);
            return p;
        }

        void BuildDisks()
        {
            disks.Controls.Clear();
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    // Drives that are not ready, and any type other than fixed or removable, are
                    // skipped. A drive that throws while being read is dropped silently by the
                    // catch.
                    if (!d.IsReady || (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable)) continue;
                    // For a 500 GB drive with 100 GB free, used is 80, so the bar takes the
                    // warning colour (above 75); above 90 it turns to the bad colour.
                    float used = 100f * (d.TotalSize - d.AvailableFreeSpace) / d.TotalSize;
                    var l = Ui.Lbl(d.Name + " " + d.VolumeLabel + " — " + Ui.Size(d.AvailableFreeSpace) + " libres sur " + Ui.Size(d.TotalSize), 9.5f, false, Theme.Text);
                    l.Margin = new Padding(0, 6, 0, 4);
                    var b = new Bar { Width = 420, Value = used, BarColor = used > 90 ? Theme.Bad : used > 75 ? Theme.Warn : Theme.Accent, Margin = new Padding(2, 0, 0, 8) };
                    disks.Controls.Add(l); disks.Controls.Add(b);
                }
                catch { }
            }
            // This handler stretches every Bar to the panel width minus 24, never below 100
            // pixels, so the bars follow the card when the window is resized.
            disks.Resize += (s, e) =>
            {
                foreach (Control c in disks.Controls) if (c is Bar) c.Width = Math.Max(100, disks.ClientSize.Width - 24);
            };
        }

        /// <summary>
        /// The first Sys.Cpu result is thrown away, and Tick takes its own reading right after.
        /// RefreshProcesses is called directly because Tick, with ticks reset to 0, only refreshes
        /// on the fourth tick.
        /// </summary>
        public override void Activated() { Sys.Cpu(); ticks = 0; Tick(); RefreshProcesses(); timer.Start(); }
        public override void Deactivated() { timer.Stop(); }

        void Tick()
        {
            float c = Sys.Cpu();
            cpu.Value = c; cpu.Center = (int)c + " %";
            // A reading of 72.4 is shown as "72 %" because the cast truncates, and it gets the
            // warning colour (between 60 and 85).
            cpu.RingColor = c > 85 ? Theme.Bad : c > 60 ? Theme.Warn : Theme.Accent;

            ulong total, free;
            int pct;
            Sys.Memory(out total, out free, out pct);
            ram.Value = pct; ram.Center = pct + " %";
            ram.Sub = Ui.Size((long)(total - free)) + " / " + Ui.Size((long)total);
            // The memory thresholds differ from the processor's: warning above 70, bad above 85,
            // otherwise the good colour rather than the accent.
            ram.RingColor = pct > 85 ? Theme.Bad : pct > 70 ? Theme.Warn : Theme.Good;

            if (++ticks % 4 == 0) RefreshProcesses();   // ~toutes les 4 s
        }

        void RefreshProcesses()
        {
            // The selected PID is kept so the selection survives the rebuild. -1 means none, and
            // it never matches a listed Id.
            int sel = lv.SelectedItems.Count > 0 ? (int)lv.SelectedItems[0].Tag : -1;
            Process[] all = Process.GetProcesses();
            var list = all.Select(p =>
            {
                long mem = 0; string title = "", name = "";
                // Protected or exiting processes throw on these reads, the name included. They stay
                // listed with memory 0 and an empty title.
                try { name = p.ProcessName; mem = p.WorkingSet64; title = p.MainWindowTitle; } catch { }
                return new { ProcessName = name, Id = p.Id, mem, title };
            }).Where(x => x.Id != 0).OrderByDescending(x => x.mem).Take(40).ToList();
            // ToList above has already copied every value out, so all Process objects, including
            // the ones not shown, can be disposed here.
            foreach (var p in all) p.Dispose();

            // BeginUpdate and EndUpdate stop the list from redrawing after each of up to 40 adds.
            lv.BeginUpdate();
            lv.Items.Clear();
            foreach (var x in list)
            {
                var it = new ListViewItem(new[] { x.ProcessName, x.Id.ToString(), Ui.Size(x.mem), x.title }) { Tag = x.Id };
                if (x.Id == sel) it.Selected = true;
                lv.Items.Add(it);
            }
            lv.EndUpdate();
        }
    }
}
