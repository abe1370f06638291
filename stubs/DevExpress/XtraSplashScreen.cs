// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
namespace DevExpress.XtraSplashScreen
{
    /// <summary>Ventana de "espere" sin botones, encima de las demás.</summary>
    public static partial class SplashScreenManager
    {
        private static Form _espera;

        public static void ShowDefaultWaitForm() => ShowDefaultWaitForm("Espere", "Cargando…");

        public static void ShowDefaultWaitForm(string caption, string description)
        {
            CloseDefaultWaitForm();
            _espera = new Form { FormBorderStyle = FormBorderStyle.FixedToolWindow, StartPosition = FormStartPosition.CenterScreen, Size = new Size(300, 100), TopMost = true, ShowInTaskbar = false, ControlBox = false, Text = caption ?? "" };
            _espera.Controls.Add(new Label { Text = description ?? "", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            _espera.Show();
            _espera.Refresh();
        }

        public static void CloseDefaultWaitForm() { _espera?.Close(); _espera?.Dispose(); _espera = null; }
        public static void CloseForm() => CloseDefaultWaitForm();
    }
}
