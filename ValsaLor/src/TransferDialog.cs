/*
 * A progress dialog with a marquee bar, a status label and a cancel button that trips a
 * cancellation token. Callers hand Token to background work, which may update the label from any
 * thread through SetStatus.
 */
using System;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace ValsaLor
{
    internal sealed class TransferDialog : Form
    {
        private readonly Label status;
        private readonly System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource();
        public System.Threading.CancellationToken Token { get { return cancellation.Token; } }

        public TransferDialog(string title, string message)
        {
            Text = title; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(520, 138); BackColor = Color.FromArgb(18, 24, 31); ForeColor = Color.White; Font = new Font("Segoe UI", 9.5f);
            status = new Label { Left = 20, Top = 18, Width = 480, Height = 40, Text = message, AutoEllipsis = true };
            var bar = new ProgressBar { Left = 20, Top = 62, Width = 480, Height = 17, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 24 };
            var cancel = new Button { Left = 380, Top = 92, Width = 120, Height = 32, Text = "Отмена", FlatStyle = FlatStyle.Flat };
            // Cancel only signals the token and disables the button against repeat clicks; the
            // dialog does not close itself, and ControlBox is off, so closing is up to the caller.
            cancel.Click += (s, e) => { cancellation.Cancel(); cancel.Enabled = false; };
            Controls.Add(status); Controls.Add(bar); Controls.Add(cancel); ControlBox = false;
        }
        public void SetStatus(string value)
        {
            // Off the UI thread, the call re-posts itself asynchronously and returns at once, so
            // the label is only written on the UI thread.
            if (InvokeRequired) { BeginInvoke(new Action<string>(SetStatus), value); return; }
            status.Text = value;
        }
    }
}
