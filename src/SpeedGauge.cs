/*
 * Draws a circular speed gauge as a custom WinForms control: a grey 240-degree track, a coloured
 * arc filled to the current value, tier labels around the rim, and centre text. Setting Value only
 * records a target and starts a 30 ms timer. Each tick moves the displayed value 18% of the
 * remaining gap toward the target and repaints. OnPaint maps the displayed value through Frac, so
 * every tier interval gets an equal share of the arc whatever its width in Mbit/s.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace OptiCare {
    /// <summary>Jauge-vitesse circulaire : arc Mbit/s + marques de palier + chiffre central.</summary>
    class SpeedGauge : Control {
        // paliers d'affichage en Mbit/s ; l'arc progresse linéairement entre deux paliers
        static readonly double[] Ticks = { 0, 10, 50, 100, 250, 500, 1000, 2500, 5000, 10000 };
        /// <summary>
        /// Must keep the same length and order as Ticks, since OnPaint indexes both with the same
        /// i.
        /// </summary>
        static readonly string[] TickText = { "0", "10", "50", "100", "250", "500", "1G", "2,5G", "5G", "10G" };

        /// <summary>
        /// target is what callers set; shown is the animated value that actually gets painted.
        /// </summary>
        double target, shown;
        readonly Timer anim;

        /// <summary>Texte central à la place du chiffre (bilan ou latence en cours).</summary>
        public string BigText;
        /// <summary>Valeur cible — l’affichage glisse vers elle.</summary>
        public double Value
        {
            get { return target; }
            set
            {
                // Negative input clamps to 0, but there is no upper clamp here, because Frac caps
                // the arc at full.
                target = Math.Max(0, value);
                if (!anim.Enabled) anim.Start();
            }
        }
        public string Phase = "Prêt";
        public string Unit = "Mbit/s";
        public Color ArcColor = Theme.Accent;

        public SpeedGauge() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // le compteur glisse vers la valeur cible (animation visuelle uniquement)
            anim = new Timer { Interval = 30 };
            anim.Tick += delegate {
                double d = target - shown;
                // For example, with shown 0 and target 100, the first tick gives 18 and the next
                // 32.76. Snapping once the gap is under 0.05 lets the equality test below succeed
                // and stop the timer.
                shown = Math.Abs(d) < 0.05 ? target : shown + d * 0.18;
                Invalidate();
                if (shown == target) anim.Stop();
            };
        }
        /// <summary>
        /// Jumps straight to zero without animation; a running timer then sees a zero gap, snaps
        /// and stops.
        /// </summary>
        public void Reset() { target = shown = 0; BigText = null; Invalidate(); }

        static float Frac(double v) {
            if (v <= 0) return 0;
            for (int i = 0; i < Ticks.Length - 1; i++)
                if (v <= Ticks[i + 1]) return (float)((i + (v - Ticks[i]) / (Ticks[i + 1] - Ticks[i])) / (Ticks.Length - 1));
            return 1f;
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics; g.Clear(this.BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // Below 60 px only the background is painted.
            int size = Math.Min(Width, Height); if (size < 60) return;
            // The margin of 2.6 × thick keeps room outside the arc for the tier labels drawn at
            // radius rl.
            float thick = size * 0.07f, m = thick * 2.6f;
            var rect = new RectangleF((Width - size) / 2f + m, (Height - size) / 2f + m, size - m * 2, size - m * 2);
            // GDI+ angles run clockwise from the positive x axis, so 150° plus 240° ends at 30°.
            const float start = 150f, sweep = 240f; // arc ouvert en bas

            using (var trackPen = new Pen(Theme.CardHi, thick) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(trackPen, rect, start, sweep);
            var f = Frac(shown);
            // Near-zero fractions are skipped so the round caps don't paint a dot at rest.
            if (f > 0.002f) using (var arcPen = new Pen(ArcColor, thick) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(arcPen, rect, start, sweep * f);

            // marques de palier (0 10 50 100 250 500 1G 2,5G 5G 10G) autour de l'arc
            float cx = rect.X + rect.Width / 2f, cy = rect.Y + rect.Height / 2f;
            float rl = rect.Width / 2f + thick * 1.7f;
            using (var tickFont = new Font("Segoe UI", size * 0.034f, GraphicsUnit.Pixel))
            using (var tickBr = new SolidBrush(Theme.Muted))
            using (var sfm = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                for (int i = 0; i < Ticks.Length; i++) {
                    // Labels are evenly spaced, matching the equal share Frac gives each tier.
                    double a = (start + sweep * i / (Ticks.Length - 1)) * Math.PI / 180;
                    g.DrawString(TickText[i], tickFont, tickBr, (float)(cx + rl * Math.Cos(a)), (float)(cy + rl * Math.Sin(a)), sfm);
                }
            }

            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                // Values of 100 or more show as grouped whole numbers, lower ones with one
                // decimal.
                string big = BigText ?? (shown >= 100 ? shown.ToString("N0") : shown.ToString("0.0"));
                using (var bf = new Font("Segoe UI Semibold", size * 0.15f, GraphicsUnit.Pixel))
                using (var bb = new SolidBrush(Theme.Text))
                    g.DrawString(big, bf, bb, new RectangleF(0, cy - size * 0.1f, Width, size * 0.2f), sf);
                using (var smallFont = new Font("Segoe UI", size * 0.05f, GraphicsUnit.Pixel))
                using (var mb = new SolidBrush(Theme.Muted)) {
                    // The unit is hidden when BigText replaces the number; Phase is always drawn
                    // above it in the arc colour.
                    if (BigText == null) g.DrawString(Unit, smallFont, mb, new RectangleF(0, cy + size * 0.07f, Width, size * 0.08f), sf);
                    using (var pb = new SolidBrush(ArcColor))
                        g.DrawString(Phase, smallFont, pb, new RectangleF(0, cy - size * 0.2f, Width, size * 0.08f), sf);
                }
            }
        }
    }
}
