/*
 * Defines a dark colour palette and fonts, a few custom-painted controls (filled button, circular
 * gauge, progress bar, navigation button), and static helpers that build labels, page headers,
 * toolbars, cards and a dark owner-drawn ListView. The painted controls enable user painting with
 * double buffering and call Invalidate whenever a value changes, so OnPaint always redraws from
 * current state. Pages are meant to be composed through Ui.Stack, which docks top, bottom and fill
 * sections in a fixed order. The ListView handlers share one captured hover index.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// Design system : theme sombre + controles dessines (GDI)
namespace OptiCare
{
    static class Theme
    {
        // Palette (mode sombre)
        public static readonly Color Bg = Color.FromArgb(17, 20, 26);
        public static readonly Color Side    = Color.FromArgb(23, 27, 35);
        public static readonly Color Card    = Color.FromArgb(29, 34, 44);
        public static readonly Color CardHi  = Color.FromArgb(40, 47, 60);
        public static readonly Color Text    = Color.FromArgb(232, 236, 242);
        public static readonly Color Muted   = Color.FromArgb(138, 149, 166);
        public static readonly Color Accent  = Color.FromArgb(0, 166, 255);
        public static readonly Color Good    = Color.FromArgb(38, 194, 110);
        public static readonly Color Warn    = Color.FromArgb(243, 156, 18);
        public static readonly Color Bad     = Color.FromArgb(231, 76, 60);

        public static readonly Font HeaderFont = new Font("Segoe UI Semibold", 9f);  // titres de colonnes (DrawListViewColumnHeaderEventArgs)
        /// <summary>
        /// Glyph font; NavButton draws its Glyph string with it.
        /// </summary>
        public static readonly Font Icons = new Font("Segoe MDL2 Assets", 13f);

        /// <summary>
        /// Each call creates a new Font instance, unlike the two shared fonts above.
        /// </summary>
        public static Font F(float size) { return new Font("Segoe UI", size); }
        public static Font FB(float size) { return new Font("Segoe UI Semibold", size); }

        /// <summary>
        /// Thresholds are inclusive: 80 gives Good, 79 and 50 give Warn, 49 gives Bad.
        /// </summary>
        public static Color ScoreColor(int score)
        {
            return score >= 80 ? Good : (score >= 50 ? Warn : Bad);
        }
    }

    // Bouton a fond plein (action principale)
    class FlatBtn : Button
    {
        /// <summary>
        /// Kept so the original colour can be restored after the button is disabled and then
        /// re-enabled.
        /// </summary>
        readonly Color baseColor;
        public FlatBtn(string text, Color back)
        {
            Text = text;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = back;
            ForeColor = Color.White;
            Font = Theme.FB(10f);
            Cursor = Cursors.Hand;
            Size = new Size(180, 38);
            Margin = new Padding(0, 0, 10, 0);
            UseVisualStyleBackColor = false;
            // Hover lightens the base colour by 25% and pressing darkens it by 10%, so both states
            // follow whatever colour was passed in.
            FlatAppearance.MouseOverBackColor = ControlPaint.Light(back, .25f);
            FlatAppearance.MouseDownBackColor = ControlPaint.Dark(back, .1f);
            baseColor = back;
        }
        protected override void OnEnabledChanged(EventArgs e)
        {
            // grise lorsque le bouton est desactive
            BackColor = Enabled ? baseColor : Theme.CardHi;
            base.OnEnabledChanged(e);
        }
    }

    // Jauge circulaire (score de sante / progression) dessinee en GDI
    class Ring : Control
    {
        float val;
        /// <summary>
        /// Clamped to 0..100, so 150 is stored as 100 and -5 as 0; the setter triggers a repaint.
        /// </summary>
        public float Value { get { return val; } set { val = Math.Max(0, Math.Min(100, value)); Invalidate(); } }
        public string Center = "";
        public string Sub = "";
        public Color RingColor = Theme.Accent;

        public Ring()
        {
            // ResizeRedraw matters here because the ring geometry is computed from the current
            // size on every paint.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            ForeColor = Theme.Text;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // Uses the smaller side so the ring stays circular and centred in a non-square
            // control.
            int size = Math.Min(Width, Height);
            // Below 20 px only the background is cleared and nothing is drawn.
            if (size < 20) return;
            // Stroke is 7.5% of the size; insetting the rectangle by the full stroke keeps the
            // pen, which is centred on the ellipse edge, inside the control. For size 200 the
            // stroke is 15 and the ellipse is 170 wide.
            float th = size * 0.075f;
            RectangleF r = new RectangleF((Width - size) / 2f + th, (Height - size) / 2f + th, size - th * 2, size - th * 2);
            using (Pen back = new Pen(Theme.CardHi, th)) g.DrawEllipse(back, r);
            // Arc starts at -90 degrees (12 o'clock) and sweeps clockwise 3.6 degrees per point,
            // so 75 gives 270 degrees; at 0 the arc is skipped and only the grey track shows.
            if (val > 0)
            using (Pen p = new Pen(RingColor, th)) { p.StartCap = p.EndCap = System.Drawing.Drawing2D.LineCap.Round; g.DrawArc(p, r, -90, 360f * val / 100f); }
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // Font sizes are in pixels relative to the ring, so text scales with the control;
                // the main text is nudged up by 5% of the size and the sub-text down by 16% so
                // they sit as two lines.
                using (Font big = new Font("Segoe UI Semibold", size * 0.2f, GraphicsUnit.Pixel))
                using (SolidBrush b1 = new SolidBrush(ForeColor))
                    g.DrawString(Center, big, b1, new RectangleF(0, -size * 0.05f, Width, Height), sf);
                using (Font small = new Font("Segoe UI", size * 0.075f, GraphicsUnit.Pixel))
                using (SolidBrush b2 = new SolidBrush(Theme.Muted))
                    g.DrawString(Sub, small, b2, new RectangleF(0, size * 0.16f, Width, Height), sf);
            }
        }
    }

    /// <summary>
    /// Flat horizontal progress bar with a grey track and a coloured fill.
    /// </summary>
    class Bar : Control
    {
        float val;
        /// <summary>
        /// Same 0..100 clamping and repaint as Ring.Value.
        /// </summary>
        public float Value { get { return val; } set { val = Math.Max(0, Math.Min(100, value)); Invalidate(); } }
        public Color BarColor = Theme.Accent;
        public Bar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 8;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Theme.CardHi);
            using (SolidBrush b = new SolidBrush(BarColor))
                e.Graphics.FillRectangle(b, 0, 0, Width * val / 100f, Height);
        }
    }

    // Bouton de navigation (rail gauche)
    class NavButton : Control
    {
        public string Glyph;
        bool selected, hover;
        /// <summary>
        /// Setting it repaints; it does not clear other buttons, so callers must deselect siblings
        /// themselves.
        /// </summary>
        public bool Selected { get { return selected; } set { selected = value; Invalidate(); } }
        public NavButton(string glyph, string text)
        {
            Glyph = glyph; Text = text; Height = 44; Cursor = Cursors.Hand;
            Font = Theme.F(10.5f);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Background priority is selected, then hovered, then idle side colour.
            g.Clear(selected ? Theme.CardHi : (hover ? Theme.Card : Theme.Side));
            if (selected)
                using (SolidBrush b = new SolidBrush(Theme.Accent)) g.FillRectangle(b, 0, 6, 4, Height - 12);
            Color fg = selected ? Theme.Accent : Theme.Text;
            // Glyph sits in a 30 px box starting at x=18, and the label starts at x=58, leaving a
            // fixed gap between them.
            TextRenderer.DrawText(g, Glyph, Theme.Icons, new Rectangle(18, 0, 30, Height), fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(58, 0, Width - 60, Height), selected ? Theme.Text : Theme.Muted, TextFormatFlags.VerticalCenter);
        }
    }

    // Details visuels (composants)
    static class Ui
    {
        [System.Runtime.InteropServices.DllImport("uxtheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int SetWindowTheme(IntPtr hWnd, string app, string idList);
        /// <summary>
        /// Applies the dark scrollbar theme once the native handle exists; any failure from the
        /// native call is swallowed and the control keeps its default look.
        /// </summary>
        public static void DarkScroll(Control c)
        {
            c.HandleCreated += delegate { try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { } };
        }

        static readonly Color RowSelected = Color.FromArgb(22, 62, 92);   // bleu ardoise, accent visible sans aveugler

        public static Label Lbl(string text, float size, bool bold, Color color)
        {
            // Transparent background lets the label sit on cards or page backgrounds without its
            // own fill.
            return new Label { Text = text, AutoSize = true, Font = bold ? Theme.FB(size) : Theme.F(size), ForeColor = color, BackColor = Color.Transparent };
        }

        // En-tete de page : titre + description
        public static Panel Header(string title, string sub)
        {
            // Fixed 74 px height fits the 18 pt title at the top and the description placed at
            // y=42.
            Panel p = new Panel { Height = 74, BackColor = Theme.Bg };
            Label t = Lbl(title, 18f, true, Theme.Text); t.Location = new Point(0, 0);
            Label s = Lbl(sub, 10f, false, Theme.Muted); s.Location = new Point(2, 42);
            p.Controls.Add(t); p.Controls.Add(s);
            return p;
        }

        // Barre de boutons
        public static FlowLayoutPanel Toolbar()
        {
            // No wrapping, so buttons stay on one row; the 12 px bottom padding separates the
            // toolbar from the content below.
            return new FlowLayoutPanel { Height = 52, WrapContents = false, BackColor = Theme.Bg, Padding = new Padding(0, 0, 0, 12) };
        }

        // Bloc de contenu (fond de carte)
        public static Panel Card() { return new Panel { BackColor = Theme.Card, Padding = new Padding(18) }; }
        public static Panel Spacer(int h) { return new Panel { Height = h, BackColor = Color.Transparent }; }

        // Layout vertical explicite :
        // tops = empiles du haut, bottoms = empiles du bas, fill = zone centrale.
        public static void Stack(Control parent, Control fill, Control[] tops, params Control[] bottoms)
        {
            // Layout is suspended so docking is computed once after all controls are added.
            parent.SuspendLayout();
            // WinForms docks children starting from the last added, so the fill control is added
            // first to receive only the space left after top and bottom sections.
            if (fill != null) { fill.Dock = DockStyle.Fill; parent.Controls.Add(fill); }
            // Bottoms are added in reverse so bottoms[0] is added last, docks first and ends up at
            // the very bottom.
            if (bottoms != null) for (int i = bottoms.Length - 1; i >= 0; i--) { bottoms[i].Dock = DockStyle.Bottom; parent.Controls.Add(bottoms[i]); }
            // Same reversal for tops: tops[0] docks first and becomes the topmost section.
            if (tops != null) for (int i = tops.Length - 1; i >= 0; i--) { tops[i].Dock = DockStyle.Top; parent.Controls.Add(tops[i]); }
            parent.ResumeLayout();
        }

        // ListView : owner-draw (en-tetes + lignes sombres), checkbox dessinee, survol
        public static ListView List(bool checkBoxes, params object[] cols)
        {
            // Owner-drawn with no border, so every header, row and checkbox below is painted by
            // the handlers.
            ListView lv = new ListView
            {
                View = View.Details, FullRowSelect = true, CheckBoxes = checkBoxes,
                BorderStyle = BorderStyle.None, BackColor = Theme.Card, ForeColor = Theme.Text,
                HideSelection = false, OwnerDraw = true, Font = Theme.F(9.5f)
            };
            // Arguments alternate title and width, for example ("Name", 200, "Size", 80); each
            // title must be a string, each width an int, and the count must be even, or the casts
            // or indexing throw.
            for (int i = 0; i < cols.Length; i += 2) lv.Columns.Add((string)cols[i], (int)cols[i + 1]);
            lv.DrawColumnHeader += delegate(object s, DrawListViewColumnHeaderEventArgs e)
            {
                using (SolidBrush b = new SolidBrush(Theme.CardHi)) e.Graphics.FillRectangle(b, e.Bounds);
                Rectangle tr = e.Bounds; tr = new Rectangle(tr.X + 6, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height);
                TextRenderer.DrawText(e.Graphics, e.Header.Text, Theme.HeaderFont, tr, Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            };
            // Captured by the mouse and paint handlers below; -1 means no row is hovered.
            int hot = -1;                                  // ligne survolee
            lv.MouseMove += delegate(object s, MouseEventArgs e)
            {
                ListViewItem it = lv.HitTest(e.Location).Item;
                int ni = it == null ? -1 : it.Index;
                // Only repaints when the hovered row changes, and then only the old and new row
                // bounds.
                if (ni == hot) return;
                // The index is checked against the item count because items may have been removed
                // since it was stored.
                if (hot >= 0 && hot < lv.Items.Count) lv.Invalidate(lv.Items[hot].Bounds);
                hot = ni;
                if (hot >= 0) lv.Invalidate(lv.Items[hot].Bounds);
            };
            lv.MouseLeave += delegate(object s, EventArgs e)
            {
                if (hot >= 0 && hot < lv.Items.Count) lv.Invalidate(lv.Items[hot].Bounds);
                hot = -1;
            };
            // Default item drawing is turned off; each cell is painted in DrawSubItem instead.
            lv.DrawItem += delegate(object s, DrawListViewItemEventArgs e) { e.DrawDefault = false; };
            lv.DrawSubItem += delegate(object s, DrawListViewSubItemEventArgs e)
            {
                Graphics g = e.Graphics; ListViewItem it = e.Item;
                // Background priority: selected row, then hovered row, then card colour.
                Color bg = it.Selected ? RowSelected : (it.Index == hot ? Theme.CardHi : Theme.Card);
                using (SolidBrush b = new SolidBrush(bg)) g.FillRectangle(b, e.Bounds);
                // A 3 px accent bar marks the selected row, drawn only in the first column.
                if (it.Selected && e.ColumnIndex == 0) using (SolidBrush b = new SolidBrush(Theme.Accent)) g.FillRectangle(b, e.Bounds.X, e.Bounds.Y, 3, e.Bounds.Height);
                int x = e.Bounds.X + 6;
                if (e.ColumnIndex == 0 && lv.CheckBoxes)   // checkbox dessinee a la main (theme sombre preserve)
                {
                    // A 14 px box is vertically centred in the cell; checked draws an accent fill
                    // with a white tick, unchecked a muted outline.
                    Rectangle cb = new Rectangle(e.Bounds.X + 5, e.Bounds.Y + (e.Bounds.Height - 14) / 2, 14, 14);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    if (it.Checked)
                    {
                        using (SolidBrush sb = new SolidBrush(Theme.Accent)) g.FillRectangle(sb, cb);
                        using (Pen p = new Pen(Color.White, 2f)) g.DrawLines(p, new[] { new Point(cb.X + 3, cb.Y + 7), new Point(cb.X + 6, cb.Y + 10), new Point(cb.X + 11, cb.Y + 4) });
                    }
                    else using (Pen p = new Pen(Theme.Muted, 1.5f)) g.DrawRectangle(p, cb);
                    // Antialiasing is reset so the text drawn next uses the default mode.
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;
                    // Text starts 6 px after the checkbox instead of the usual 6 px from the cell
                    // edge.
                    x = cb.Right + 6;
                }
                // The first column, or any row whose subitems use the item style, takes the item
                // colour; other cells use their own subitem colour.
                Color fg = it.UseItemStyleForSubItems || e.ColumnIndex == 0 ? it.ForeColor : e.SubItem.ForeColor;
                // Muted text is brightened on selected rows so it stays readable against the
                // selection colour.
                if (it.Selected && fg == Theme.Muted) fg = Theme.Text;
                // Width is clamped at zero so a very narrow column never yields a negative
                // rectangle.
                Rectangle tr = new Rectangle(x, e.Bounds.Y, Math.Max(0, e.Bounds.Right - x - 4), e.Bounds.Height);
                TextRenderer.DrawText(g, e.SubItem.Text, lv.Font, tr, fg,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            };
            lv.ShowItemToolTips = true;
            lv.HandleCreated += delegate { try { SetWindowTheme(lv.Handle, "DarkMode_Explorer", null); } catch { } };
            // A width of -2 makes the last column stretch to the remaining width after each
            // resize.
            lv.Resize += delegate { if (lv.Columns.Count > 0) lv.Columns[lv.Columns.Count - 1].Width = -2; };
            return lv;
        }

        // Taille lisible
        public static string Size(long bytes)
        {
            // Values under 1024 are shown as whole bytes with the "o" suffix.
            if (bytes < 1024) return bytes + " o";
            string[] units = { "Ko", "Mo", "Go", "To" };
            double s = bytes; int u = -1;
            // Divides by 1024 at least once and stops at the largest unit: 1536 gives 1.5 in Ko,
            // and anything beyond the last unit stays in To.
            do { s /= 1024; u++; } while (s >= 1024 && u < units.Length - 1);
            // One decimal below 100 and none from 100 up: 150000 bytes gives "146 Ko" and 1536
            // gives "1.5 Ko".
            return s.ToString(s >= 100 ? "0" : "0.0") + " " + units[u];
        }

        public static bool Confirm(IWin32Window owner, string text)
        {
            // Returns true only when the user answers Yes; closing or answering No gives false.
            return MessageBox.Show(owner, text, "OptiCare PC", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
        public static void Info(IWin32Window owner, string text)
        {
            MessageBox.Show(owner, text, "OptiCare PC", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

    }
}
