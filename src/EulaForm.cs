/*
 * Builds a modal license dialog whose result decides whether the application goes on. The terms
 * come from an embedded text resource and fill a read-only box. A bottom bar holds an acceptance
 * check box and two buttons. Every size is scaled from 96-DPI design values by a factor measured
 * once in the constructor. The check box drives the accept button's Enabled state, and each button
 * sets DialogResult, which closes the dialog and returns OK or Cancel from ShowDialog.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ADBrowser
{
    /// <summary>
    /// Shown once, before the main window, on every launch (the product has no persistence for
    /// consent). The operator must actively check "I accept" to enable the button - a bare OK
    /// click does not count - and may scroll the full terms first. Declining, or closing the
    /// window, exits the application without making a connection or any change.
    /// </summary>
    internal class EulaForm : Form
    {
        public EulaForm()
        {
            float dpi;
            // The factor is read from a temporary Graphics of this form; at 144 DPI it is 1.5, so
            // s(760) gives 1140 pixels.
            using (Graphics g = this.CreateGraphics()) { dpi = g.DpiX / 96f; }
            // The cast truncates, so fractional pixels are dropped: at a factor of 1.25, s(14) is
            // 17.5 truncated to 17.
            Func<int, int> s = v => (int)(v * dpi);

            Text = "NorleNor™ AD Browser - License Agreement";
            Font = new Font("Segoe UI", 9F);
            BackColor = Th.Bg;
            ForeColor = Th.Text;
            // If extracting the icon throws, the exception is ignored and the dialog still opens
            // with the form's default icon.
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Size = new Size(s(760), s(640));
            MinimumSize = new Size(s(520), s(420));
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;

            Label heading = new Label();
            heading.Dock = DockStyle.Top;
            heading.AutoSize = false;
            heading.Height = s(48);
            heading.Padding = new Padding(s(14), s(12), s(14), 0);
            heading.ForeColor = Th.Text;
            heading.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            heading.Text = "Please read the license agreement";

            TextBox terms = new TextBox();
            terms.Multiline = true;
            terms.ReadOnly = true;
            terms.ScrollBars = ScrollBars.Vertical;
            terms.WordWrap = false;   // ASCII banners/diagrams stay intact
            terms.BorderStyle = BorderStyle.FixedSingle;
            terms.BackColor = Th.Field;
            terms.ForeColor = Th.Text;
            terms.Font = new Font("Consolas", 9.5F);
            terms.Dock = DockStyle.Fill;

            // The terms must be embedded under exactly this resource name, since a null stream
            // makes the StreamReader constructor throw. The pattern matches both LF and CRLF
            // endings, so existing CRLF pairs are not doubled.
            using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("LICENSE.txt"))
            using (StreamReader sr = new StreamReader(st))
            {
                // The multiline TextBox only breaks lines on CR/LF, so normalise before display.
                terms.Text = Regex.Replace(sr.ReadToEnd(), "\r?\n", "\r\n");
            }
            // An empty selection at position 0 leaves no text highlighted and the caret at the
            // start of the terms.
            terms.Select(0, 0);

            // The panel supplies the side padding around the text box, which fills whatever space
            // the heading and bar leave.
            Panel termHost = new Panel();
            termHost.Dock = DockStyle.Fill;
            termHost.Padding = new Padding(s(14), 0, s(14), 0);
            termHost.Controls.Add(terms);

            CheckBox chk = new CheckBox();
            chk.AutoSize = true;
            chk.ForeColor = Th.Text;
            chk.Text = "I have read and accept the terms of this agreement";

            Button accept = Th.Btn("I Accept", true, dpi);
            accept.Enabled = false;                 // explicit affirmation required
            accept.MinimumSize = new Size(s(104), s(30));
            Button decline = Th.Btn("Decline", false, dpi);
            decline.MinimumSize = new Size(s(104), s(30));

            // The button follows the check box both ways, so unchecking disables it again.
            chk.CheckedChanged += (x, y) => { accept.Enabled = chk.Checked; };
            // Setting DialogResult on a modal form closes it, and the value becomes the return
            // value of ShowDialog.
            accept.Click += (x, y) => { DialogResult = DialogResult.OK; };
            decline.Click += (x, y) => { DialogResult = DialogResult.Cancel; };
            // Escape triggers the decline button, and closing a modal form from its title bar also
            // yields Cancel, so every way out except accepting returns a non-OK result.
            CancelButton = decline;

            TableLayoutPanel bar = new TableLayoutPanel();
            bar.Dock = DockStyle.Bottom;
            bar.AutoSize = true;
            bar.ColumnCount = 3;
            bar.RowCount = 1;
            bar.Padding = new Padding(s(14), s(10), s(14), s(12));
            bar.BackColor = Th.Bg;
            // The first column takes all remaining width, which keeps the check box at the left
            // and pushes the two auto-sized button columns to the right edge.
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            chk.Anchor = AnchorStyles.Left;
            accept.Margin = new Padding(0, 0, s(8), 0);
            decline.Margin = new Padding(0);
            bar.Controls.Add(chk, 0, 0);
            bar.Controls.Add(accept, 1, 0);
            bar.Controls.Add(decline, 2, 0);

            // Docking is applied from the last-added control first, so the heading takes the top
            // and the bar the bottom before the fill panel gets what is left.
            Controls.Add(termHost);
            Controls.Add(bar);
            Controls.Add(heading);

            // Focus is set once the form is visible, which lets a keyboard user tick the box at
            // once with Space.
            Shown += (x, y) => chk.Focus();
        }
    }
}
