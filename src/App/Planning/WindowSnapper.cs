/*
 * Pulls a form's proposed position during a Win32 move so that its edges land on nearby edges of
 * the screen's working area or of other registered forms. WndProc reads the WINDOWPOS the system
 * is about to apply and uses Nearest to pick a shift for each axis. It then writes the shifted
 * struct back into the same message. One static list, shared by every instance, holds the
 * registered forms, so a form is a target for the others only after Attach. WndProc also sets a
 * flag that Paint later reads.
 */
namespace App.Planning
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    /// <summary>
    /// Snaps a form's edges while it is moved: to the screen's working area when the target mode
    /// is 1 or more, and also to the other attached forms when it is 2. While an edge is snapped,
    /// the form is outlined in the given colour.
    /// </summary>
    internal sealed class WindowSnapper
    {
        /// <summary>
        /// Distance is the reach in pixels: an edge up to 12 pixels from a target edge is pulled
        /// onto it.
        /// </summary>
        private const int WmWindowPosChanging = 0x0046, SwpNoSize = 0x0001, SwpNoMove = 0x0002, Distance = 12;
        /// <summary>
        /// Shared by all instances and guarded by locking on the list itself; a form stays listed
        /// until Detach removes it.
        /// </summary>
        private static readonly List<Form> attached = new List<Form>();
        private readonly Form form;
        private readonly Func<int> targetMode;
        private readonly Func<Color> outlineColor;
        private readonly string name;
        private bool snapped;

        /// <summary>
        /// Sequential layout matches the field order of the native WINDOWPOS, so PtrToStructure and
        /// StructureToPtr read and write it in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WindowPos
        {
            public IntPtr hwnd, hwndInsertAfter;
            public int x, y, cx, cy, flags;
        }

        public WindowSnapper(Form form, Func<int> targetMode, Func<Color> outlineColor, string name)
        {
            this.form = form;
            this.targetMode = targetMode;
            this.outlineColor = outlineColor;
            this.name = name ?? string.Empty;
        }

        public void Attach()
        {
            // The Contains check keeps a form from being listed twice when Attach runs again.
            lock (attached) if (!attached.Contains(form)) attached.Add(form);
        }

        public void Detach()
        {
            lock (attached) attached.Remove(form);
        }

        public static void Log(string message) => System.Diagnostics.Trace.WriteLine(message);

        public void WndProc(ref Message m)
        {
            // Other messages return here and leave the snapped flag as it was.
            if (m.Msg != WmWindowPosChanging || m.LParam == IntPtr.Zero) return;
            // A null mode source counts as 0, which turns snapping off and clears the outline.
            int mode = targetMode == null ? 0 : targetMode();
            var pos = (WindowPos)Marshal.PtrToStructure(m.LParam, typeof(WindowPos));
            if (mode <= 0 || (pos.flags & SwpNoMove) != 0)
            {
                snapped = false;
                return;
            }
            // With SWP_NOSIZE the cx and cy fields are not to be used, so the form's current size
            // stands in.
            Size size = (pos.flags & SwpNoSize) != 0 ? form.Size : new Size(pos.cx, pos.cy);
            var bounds = new Rectangle(pos.x, pos.y, size.Width, size.Height);
            var targets = new List<Rectangle> { Screen.FromRectangle(bounds).WorkingArea };
            if (mode >= 2)
                lock (attached)
                    foreach (Form other in attached)
                        if (other != form && other.Visible && other.WindowState == FormWindowState.Normal) targets.Add(other.Bounds);
            int dx = Nearest(bounds.Left, bounds.Right, targets, true);
            int dy = Nearest(bounds.Top, bounds.Bottom, targets, false);
            // The outline also shows when an edge already sits exactly on a target edge and no
            // shift is needed.
            snapped = dx != 0 || dy != 0 || Touches(bounds, targets);
            if (dx == 0 && dy == 0) return;
            pos.x += dx;
            pos.y += dy;
            // Writing back into LParam is what makes Windows use the shifted position; false is
            // passed because the struct holds no memory to free.
            Marshal.StructureToPtr(pos, m.LParam, false);
            Log(name + " snapped " + dx + "," + dy);
        }

        /// <summary>
        /// The smallest shift, within Distance, that puts the near or far edge on an edge of a
        /// target; 0 when none is in reach.
        /// </summary>
        private static int Nearest(int near, int far, List<Rectangle> targets, bool horizontal)
        {
            // Distance + 1 marks that no shift was found. Because the test is strictly smaller,
            // the first shift among equal ones wins. Example: a left edge at 7 and a target left
            // edge at 0 give -7, so the form moves 7 pixels left.
            int best = Distance + 1;
            foreach (Rectangle t in targets)
                foreach (int edge in horizontal ? new[] { t.Left, t.Right } : new[] { t.Top, t.Bottom })
                    foreach (int shift in new[] { edge - near, edge - far })
                        if (Math.Abs(shift) < Math.Abs(best)) best = shift;
            return Math.Abs(best) <= Distance ? best : 0;
        }

        private static bool Touches(Rectangle bounds, List<Rectangle> targets)
        {
            // Edges are compared one axis at a time, with no check that the rectangles overlap
            // along the other axis.
            foreach (Rectangle t in targets)
                if (bounds.Left == t.Left || bounds.Right == t.Right || bounds.Left == t.Right || bounds.Right == t.Left
                    || bounds.Top == t.Top || bounds.Bottom == t.Bottom || bounds.Top == t.Bottom || bounds.Bottom == t.Top) return true;
            return false;
        }

        public void Paint(Graphics g)
        {
            if (!snapped || g == null) return;
            // A 2-pixel pen on a rectangle inset by 1 keeps the outline inside the client area; a
            // null colour source draws gray.
            using (var pen = new Pen(outlineColor == null ? Color.Gray : outlineColor(), 2f))
                g.DrawRectangle(pen, 1, 1, form.ClientSize.Width - 2, form.ClientSize.Height - 2);
        }

        /// <summary>
        /// Forwards to Paint.
        /// </summary>
        public void A(Graphics g) => Paint(g);
    }
}
