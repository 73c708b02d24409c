/*
 * Moves the first standard dialog window on the UI thread to the centre of an owner form.
 * Construction posts a search to the owner's message queue. Each search enumerates the current
 * thread's windows and either centres a dialog or posts itself again, up to ten attempts.
 * Disposing the object stops any further searches.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;

namespace dalveLix
{
    class CenterWinDialog : IDisposable
    {
        Form mOwner;

        public CenterWinDialog(Form owner)
        {
            mOwner = owner;
            // BeginInvoke defers the search until the message loop runs again, which can be the
            // loop of a modal dialog shown right after construction.
            owner.BeginInvoke(new MethodInvoker(findDialog));
        }
        int mTries = 0;
        void findDialog()
        {
            if (mTries < 0) return;
            EnumThreadWndProc callback = new EnumThreadWndProc(checkWindow);
            // EnumThreadWindows returns true when the callback never stopped it, meaning no dialog
            // was found, so the search is posted again.
            if (EnumThreadWindows(GetCurrentThreadId(), callback, IntPtr.Zero))
            {
                if(++mTries < 10)
                    mOwner.BeginInvoke(new MethodInvoker(findDialog));
            }
        }
        bool checkWindow(IntPtr hWnd, IntPtr lp)
        {
            StringBuilder sb = new StringBuilder(260);
            GetClassName(hWnd, sb, sb.Capacity);
            // "#32770" is the window class of standard dialog boxes; returning true moves on to
            // the next window.
            if (sb.ToString() != "#32770") return true;
            Rectangle frmRect = new Rectangle(mOwner.Location, mOwner.Size);
            RECT dlgRect;
            GetWindowRect(hWnd, out dlgRect);
            // Centres the dialog by offsetting it by half the size difference. Example: a form at
            // x 100 with width 800 and a dialog of width 400 gives x = 100 + (800 - 400) / 2 =
            // 300.
            MoveWindow(hWnd,
                frmRect.Left + (frmRect.Width - dlgRect.Right + dlgRect.Left) / 2,
                frmRect.Top + (frmRect.Height - dlgRect.Bottom + dlgRect.Top) / 2,
                dlgRect.Right - dlgRect.Left, dlgRect.Bottom - dlgRect.Top, true);
            return false;
        }
        public void Dispose()
        {
            // A negative count makes any search already queued return at once.
            mTries = -1;
        }

        // P/Invoke declarations
        private delegate bool EnumThreadWndProc(IntPtr hWnd, IntPtr lp);
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }
        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(int tid, EnumThreadWndProc callback, IntPtr lp);
        [DllImport("kernel32.dll")]
        private static extern int GetCurrentThreadId();
        [DllImport("user32.dll")]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder buffer, int buflen);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rc);
        [DllImport("user32.dll")]
        private static extern bool MoveWindow(IntPtr hWnd, int x, int y, int w, int h, bool repaint);
    }
}
