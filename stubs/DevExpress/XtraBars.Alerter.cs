// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.XtraBars.Alerter
{
    /// <summary>Globo de aviso: una ventanita en la esquina que se cierra sola.</summary>
    public partial class AlertControl : Component
    {
        public AlertControl() { }
        public AlertControl(IContainer container) { container?.Add(this); }

        /// <summary>Milisegundos que el globo queda a la vista.</summary>
        public int AutoFormDelay { get; set; } = 7000;
        /// <summary>
        /// Stored but never read in this stub, and its enum has no members, so the alert simply
        /// appears; DevExpress animates the alert with the chosen showing effect.
        /// </summary>
        public AlertFormShowingEffect FormShowingEffect { get; set; }

        public event AlertClickEventHandler AlertClick;

        public void Show(Form owner, string caption, string text) => Show(owner, new AlertInfo(caption, text));

        public void Show(Form owner, AlertInfo info)
        {
            var f = new Form
            {
                FormBorderStyle = FormBorderStyle.FixedToolWindow, ShowInTaskbar = false, TopMost = true,
                StartPosition = FormStartPosition.Manual, Size = new Size(320, 110), Text = info.Caption
            };
            var etiqueta = new Label { Dock = DockStyle.Fill, Text = info.Text, Padding = new Padding(8), Cursor = Cursors.Hand };
            etiqueta.Click += (s, e) => { AlertClick?.Invoke(this, new AlertClickEventArgs(info)); f.Close(); };
            f.Controls.Add(etiqueta);
            var area = Screen.FromControl(owner ?? (Control)f).WorkingArea;
            f.Location = new Point(area.Right - f.Width - 8, area.Bottom - f.Height - 8);
            var reloj = new System.Windows.Forms.Timer { Interval = System.Math.Max(1, AutoFormDelay) };
            reloj.Tick += (s, e) => { reloj.Dispose(); if (!f.IsDisposed) f.Close(); };
            f.FormClosed += (s, e) => reloj.Dispose();
            f.Show(owner);
            reloj.Start();
        }
    }

    /// <summary>Contenido del globo.</summary>
    public partial class AlertInfo
    {
        public AlertInfo(string caption, string text) { Caption = caption; Text = text; }
        public string Caption { get; set; }
        public string Text { get; set; }
        public object Tag { get; set; }
    }

    public partial class AlertClickEventArgs : System.EventArgs
    {
        public AlertClickEventArgs(AlertInfo info) { Info = info; }
        public AlertInfo Info { get; }
    }

    public delegate void AlertClickEventHandler(object sender, AlertClickEventArgs e);

    public enum AlertFormShowingEffect {  }
}
