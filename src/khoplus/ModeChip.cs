/*
 * Shows the current account role as a rounded chip with a round badge, a title and an optional
 * subtitle, and opens a context menu from Click or from a right-button MouseUp. SetMode normalizes
 * the role through UserAuth.NormalizeRole, cleans the text, resizes the chip to fit the label and
 * repaints. OnPaint picks colors and the badge glyph from the stored role. The menu is rebuilt
 * each time it opens with a single item chosen by role, and either item raises AuthClick, so the
 * subscriber decides what signing in or out means.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KhoChrome
{
    /// <summary>Chip chế độ hiện tại — Khách / Pro / VIP (nhấp mở menu).</summary>
    public sealed class ModeChip : DoubleBufferedPanel
    {
        /// <summary>
        /// Both menu items raise this event with the same arguments, so a handler cannot tell which
        /// item was chosen and must check the current role itself.
        /// </summary>
        public event EventHandler AuthClick;

        private readonly ContextMenuStrip menu;
        private readonly Font chipFont;
        /// <summary>
        /// After SetMode this holds only "guest", "pro" or "vip", because NormalizeRole maps every
        /// other value to guest; ShowMenu and OnPaint compare against these exact lowercase
        /// strings.
        /// </summary>
        private string role = "guest";
        private string title = "Khách";
        private string subtitle = "";
        /// <summary>
        /// Created lazily by the first SetTip call and reused after that.
        /// </summary>
        private ToolTip tip;

        public ModeChip()
        {
            chipFont = new Font("Segoe UI Semibold", 9.5f);
            Size = new Size(280, 36);
            Cursor = Cursors.Hand;
            BackColor = Color.Transparent;

            menu = new ContextMenuStrip();
            menu.BackColor = UiTheme.Panel;
            menu.ForeColor = UiTheme.Ink;

            Click += delegate { ShowMenu(); };
            MouseUp += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Right) ShowMenu();
            };
        }

        public void SetMode(bool isVip, string modeTitle, string modeSubtitle)
        {
            // This overload can only choose vip or guest; a Pro chip needs the string overload.
            SetMode(isVip ? "vip" : "guest", modeTitle, modeSubtitle);
        }

        public void SetMode(string userRole, string modeTitle, string modeSubtitle)
        {
            role = UserAuth.NormalizeRole(userRole);
            title = (modeTitle ?? "").Trim();
            subtitle = (modeSubtitle ?? "").Trim();
            // Drops a subtitle that only repeats the title or the role name, e.g. title "VIP" with
            // subtitle "vip" gives the label "VIP  ▾".
            if (subtitle.Length > 0 && string.Equals(subtitle, title, StringComparison.OrdinalIgnoreCase))
                subtitle = "";
            if (subtitle.Length > 0 && string.Equals(subtitle, role, StringComparison.OrdinalIgnoreCase))
                subtitle = "";

            string label = ChipLabel();
            Size measured = TextRenderer.MeasureText(label, chipFont);
            // The extra 56 px covers the badge (7 px inset, 26 px circle, 8 px gap) and the right
            // margin: a label measuring 90 px gives 146, raised to the 160 px minimum, and 150 px
            // gives 206.
            Width = Math.Max(160, measured.Width + 56);
            Height = 36;
            Invalidate();
        }

        private string ChipLabel()
        {
            if (string.IsNullOrEmpty(subtitle))
                return title + "  ▾";
            return title + " · " + subtitle + "  ▾";
        }

        public void SetTip(string text)
        {
            if (tip == null) tip = new ToolTip();
            tip.SetToolTip(this, text);
        }

        private void ShowMenu()
        {
            // Clearing first stops items and their Click handlers from piling up across openings.
            menu.Items.Clear();
            if (role == "vip" || role == "pro")
            {
                string exitLabel = role == "vip" ? "Thoát VIP → Khách" : "Thoát Pro → Khách";
                ToolStripItem exit = menu.Items.Add(exitLabel);
                exit.Click += delegate(object s, EventArgs e) { if (AuthClick != null) AuthClick(this, e); };
            }
            else
            {
                ToolStripItem login = menu.Items.Add("Đăng nhập Pro / VIP…");
                login.Click += delegate(object s, EventArgs e) { if (AuthClick != null) AuthClick(this, e); };
            }
            // Opens the menu at the chip's bottom-left corner, directly under it.
            menu.Show(this, new Point(0, Height));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            Color fill;
            Color line;
            Color labelFg;
            Color glyphBg;
            if (role == "vip")
            {
                fill = UiTheme.BrandSoft;
                line = UiTheme.Brand;
                labelFg = UiTheme.BrandDeep;
                glyphBg = UiTheme.Brand;
            }
            else if (role == "pro")
            {
                fill = Color.FromArgb(219, 234, 254);
                line = Color.FromArgb(37, 99, 235);
                labelFg = Color.FromArgb(29, 78, 216);
                glyphBg = Color.FromArgb(37, 99, 235);
            }
            else
            {
                fill = UiTheme.PanelDeep;
                line = UiTheme.LineSoft;
                labelFg = UiTheme.Ink;
                glyphBg = UiTheme.Muted;
            }

            // One pixel is taken off each size so the 1.2 px border stays inside the client area,
            // and the minimum of 2 keeps the path valid on a collapsed control.
            Rectangle r = new Rectangle(0, 0, Math.Max(2, Width - 1), Math.Max(2, Height - 1));
            using (GraphicsPath gp = UiTheme.RoundedRect(r, 10))
            using (SolidBrush fillBrush = new SolidBrush(fill))
            using (Pen border = new Pen(line, 1.2f))
            {
                e.Graphics.FillPath(fillBrush, gp);
                e.Graphics.DrawPath(border, gp);
            }

            int badge = 26;
            // Centers the 26 px badge vertically, so its top is at 5 on a 36 px chip.
            Rectangle badgeR = new Rectangle(7, (Height - badge) / 2, badge, badge);
            using (SolidBrush circle = new SolidBrush(glyphBg)) e.Graphics.FillEllipse(circle, badgeR);
            // Guest gets one glyph and both Pro and VIP share the other.
            string glyph = role == "guest" ? "\uE8D7" : "\uE779";
            UiTheme.DrawGlyphCentered(e.Graphics, glyph, Color.White, 14, badgeR, glyphBg);

            int textLeft = badgeR.Right + 8;
            // The text fills the space from 8 px past the badge to 8 px before the right edge;
            // EndEllipsis cuts it off if the width was changed after SetMode, and NoPrefix keeps
            // '&' literal.
            TextRenderer.DrawText(e.Graphics, ChipLabel(), chipFont, new Rectangle(textLeft, 0, Math.Max(4, Width - textLeft - 8), Height),
                labelFg, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
