/*
 * Shows a small borderless, topmost text prompt near the mouse cursor and reports the accepted
 * text through a callback. Show closes any earlier prompt, then builds the form on its own
 * background STA thread with its own message loop, so the caller never blocks. On Enter the form
 * runs the validator: a null result passes the text to onSubmit and closes the form, while any
 * other string is shown in red as the hint. The validator factories and NormalizeInput provide
 * range checks that accept decorated input such as "×2" or "10%".
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace Trading {
    internal static class InputPrompt {
        /// <summary>
        /// Last form handed to Application.Run. It is read and written under syncRoot because each
        /// prompt runs on a different thread.
        /// </summary>
        static PromptForm activeForm;
        static readonly object syncRoot = new object();

        sealed class PromptForm : Form {
            readonly TextBox inputBox = new TextBox();
            readonly Label hintLabel = new Label();
            readonly Func<string, string> validator; readonly Action<string> onSubmit;
            internal PromptForm(string title, string initialText, string hint, Func<string, string> validator, Action<string> onSubmit) {
                this.validator = validator; this.onSubmit = onSubmit;
                // KeyPreview lets the form see Enter and Escape before the TextBox handles them.
                FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; KeyPreview = true;
                BackColor = Color.FromArgb(22, 28, 36); Size = new Size(280, 86); Padding = new Padding(1);
                var lbl = new Label { Text = title, ForeColor = Color.FromArgb(232, 238, 242), Font = new Font(Resources.TextResources.aD(), 9f, FontStyle.Bold), Location = new Point(10, 8), AutoSize = true };
                inputBox.Text = initialText; inputBox.Location = new Point(10, 30); inputBox.Width = 258; inputBox.Font = new Font(Resources.TextResources.bR(), 11f);
                inputBox.BackColor = Color.FromArgb(10, 14, 19); inputBox.ForeColor = Color.FromArgb(240, 244, 248); inputBox.BorderStyle = BorderStyle.FixedSingle;
                hintLabel.Text = hint; hintLabel.ForeColor = Color.FromArgb(150, 160, 172); hintLabel.Font = new Font(Resources.TextResources.aD(), 8f); hintLabel.Location = new Point(10, 60); hintLabel.AutoSize = true;
                Controls.Add(lbl); Controls.Add(inputBox); Controls.Add(hintLabel);
                Paint += HandlePaint; Shown += HandleShown; Deactivate += HandleDeactivate; KeyDown += HandleKeyDown;
            }
            /// <summary>
            /// The form has no border style, so a 1-pixel frame is drawn here. The size is reduced
            /// by one because DrawRectangle covers width+1 by height+1 pixels.
            /// </summary>
            void HandlePaint(object sender, PaintEventArgs e) { using (var pen = new Pen(Color.FromArgb(69, 172, 156))) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1); }
            void HandleShown(object sender, EventArgs e) { try { Activate(); inputBox.Focus(); inputBox.SelectAll(); } catch { } }
            /// <summary>
            /// Clicking anywhere outside the prompt dismisses it without submitting.
            /// </summary>
            void HandleDeactivate(object sender, EventArgs e) { try { Close(); } catch { } }
            void HandleKeyDown(object sender, KeyEventArgs e) {
                if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); return; }
                // SuppressKeyPress stops the TextBox from also acting on Enter.
                if (e.KeyCode == Keys.Enter) { e.Handled = true; e.SuppressKeyPress = true;
                    // A validator that throws counts as a failure, and its exception message
                    // becomes the hint.
                    string val = inputBox.Text; string err = null; try { err = validator?.Invoke(val); } catch (Exception ex) { err = ex.Message; }
                    // The form stays open after an error and selects the text so the next typing
                    // replaces it.
                    if (err != null) { hintLabel.Text = err; hintLabel.ForeColor = Color.FromArgb(254, 102, 82); inputBox.SelectAll(); return; }
                    // onSubmit runs on the prompt's own thread, and any exception it throws is
                    // swallowed so the form still closes.
                    try { onSubmit?.Invoke(val); } catch { }
                    Close(); }
            }
        }

        internal static void Show(string title, string initialText, string hint, Func<string, string> validator, Action<string> onSubmit) {
            Point anchor; try { anchor = Cursor.Position; } catch { anchor = new Point(200, 200); }
            // The earlier form belongs to another thread's message loop, so Close is queued onto
            // that thread with BeginInvoke instead of being called directly.
            lock (syncRoot) { var previous = activeForm; if (previous != null && !previous.IsDisposed) { try { previous.BeginInvoke(new Action(delegate { try { previous.Close(); } catch { } })); } catch { } } }
            var th = new Thread(delegate () {
                try {
                    var f = new PromptForm(title, initialText ?? Resources.TextResources.DefaultSymbolName(), hint ?? Resources.TextResources.DefaultSymbolName(), validator, onSubmit) { StartPosition = FormStartPosition.Manual };
                    Rectangle wa = Screen.FromPoint(anchor).WorkingArea;
                    // Clamps the form inside the screen's working area. For example, with anchor
                    // (1900,1070) and a 1920×1040 area, X = max(0, min(1640, 1880)) = 1640 and Y =
                    // max(0, min(954, 1084)) = 954.
                    f.Location = new Point(Math.Max(wa.Left, Math.Min(wa.Right - f.Width, anchor.X - 20)), Math.Max(wa.Top, Math.Min(wa.Bottom - f.Height, anchor.Y + 14)));
                    lock (syncRoot) { activeForm = f; }
                    // Runs until the form closes, after which the thread exits.
                    Application.Run(f);
                } catch { }
            }) { IsBackground = true, Name = Resources.TextResources.DK() };
            // WinForms controls need a single-threaded apartment.
            th.SetApartmentState(ApartmentState.STA); th.Start();
        }

        internal static Func<string, string> CreateIntValidator(int minValue, int maxValue) => delegate (string input) {
            string text = NormalizeInput(input); int value;
            // Both bounds are inclusive, and parsing uses the invariant culture.
            return (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value >= minValue && value <= maxValue) ? null : Resources.TextResources.awM() + minValue + Resources.TextResources.awm() + maxValue;
        };
        internal static Func<string, string> CreateDoubleValidator(double minValue, double maxValue) => delegate (string input) {
            string text = NormalizeInput(input); double value;
            // The 1e-9 slack accepts values that differ from a bound only by rounding.
            return (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= minValue - 1e-9 && value <= maxValue + 1e-9) ? null : Resources.TextResources.awN() + minValue.ToString(Resources.TextResources.Ul(), CultureInfo.InvariantCulture) + Resources.TextResources.awm() + maxValue.ToString(Resources.TextResources.Ul(), CultureInfo.InvariantCulture);
        };
        /// <summary>
        /// Strips surrounding markers before parsing. For example, the trims turn "≥10%" into "10"
        /// before the Replace step runs.
        /// </summary>
        internal static string NormalizeInput(string input) => ((input ?? Resources.TextResources.DefaultSymbolName()).Trim().TrimStart('×', 'x', '≥').TrimEnd('t', '%', 'x', ' ', 'p').Replace(Resources.TextResources.aT(), Resources.TextResources.DefaultSymbolName()).Trim());
    }
}
