// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using DevExpress.Utils;

namespace DevExpress.XtraEditors
{
    /// <summary>Cuadro de mensaje: muestra un MessageBox y devuelve su respuesta.</summary>
    public static partial class XtraMessageBox
    {
        public static DialogResult Show(string text) => Show(null, text, "", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        public static DialogResult Show(string text, string caption) => Show(null, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons) => Show(null, text, caption, buttons, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) => Show(null, text, caption, buttons, icon, MessageBoxDefaultButton.Button1);
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton) => Show(null, text, caption, buttons, icon, defaultButton);
        public static DialogResult Show(IWin32Window owner, string text) => Show(owner, text, "", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        public static DialogResult Show(IWin32Window owner, string text, string caption) => Show(owner, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons) => Show(owner, text, caption, buttons, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) => Show(owner, text, caption, buttons, icon, MessageBoxDefaultButton.Button1);

        /// <summary>Como el real: los botones llevan los textos del localizador activo (el del programa, en español).</summary>
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton) =>
            Show(new XtraMessageBoxArgs(owner, text, caption, buttons switch
            {
                MessageBoxButtons.OKCancel => new[] { DialogResult.OK, DialogResult.Cancel },
                MessageBoxButtons.AbortRetryIgnore => new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore },
                MessageBoxButtons.YesNoCancel => new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel },
                MessageBoxButtons.YesNo => new[] { DialogResult.Yes, DialogResult.No },
                MessageBoxButtons.RetryCancel => new[] { DialogResult.Retry, DialogResult.Cancel },
                _ => new[] { DialogResult.OK },
            }, icon switch
            {
                MessageBoxIcon.Error => SystemIcons.Error,
                MessageBoxIcon.Question => SystemIcons.Question,
                MessageBoxIcon.Warning => SystemIcons.Warning,
                MessageBoxIcon.Information => SystemIcons.Information,
                _ => null,
            }, (int)defaultButton / (int)MessageBoxDefaultButton.Button2));

        /// <summary>Cuadro armado a mano: un botón por respuesta, que Showing puede rotular.</summary>
        public static DialogResult Show(XtraMessageBoxArgs args)
        {
            // The dialog is a plain WinForms Form laid out by hand, so it takes no skin. The
            // DevExpress message box, by contrast, is drawn in the application's skin.
            using var f = new Form { Text = args.Caption ?? "", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = args.Owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen, MinimizeBox = false, MaximizeBox = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ShowInTaskbar = false };
            var tabla = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill, Padding = new Padding(12) };
            if (args.Icon != null) tabla.Controls.Add(new PictureBox { Image = args.Icon.ToBitmap(), Size = new Size(36, 36) }, 0, 0);
            tabla.Controls.Add(new Label { Text = args.Text ?? "", AutoSize = true, MaximumSize = new Size(480, 0), Margin = new Padding(6) }, 1, 0);
            var pie = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
            var botones = new Dictionary<DialogResult, SimpleButton>();
            foreach (var r in (args.Buttons ?? new[] { DialogResult.OK }).Reverse())
            {
                var b = new SimpleButton { Text = TextoBoton(r), DialogResult = r, AutoSize = true };
                botones[r] = b;
                pie.Controls.Add(b);
            }
            tabla.Controls.Add(pie, 0, 1);
            tabla.SetColumnSpan(pie, 2);
            f.Controls.Add(tabla);
            var orden = args.Buttons ?? new[] { DialogResult.OK };
            if (args.DefaultButtonIndex >= 0 && args.DefaultButtonIndex < orden.Length) f.AcceptButton = botones[orden[args.DefaultButtonIndex]];
            args.RaiseShowing(new XtraMessageShowingArgs(f, botones));
            // AutoCloseOptions.ShowTimerOnDefaultButton is never read here, so no countdown
            // appears on the default button. DevExpress shows the remaining time on that button
            // when the option is set.
            if (args.AutoCloseOptions.Delay > 0)
            {
                var t = new System.Windows.Forms.Timer { Interval = args.AutoCloseOptions.Delay };
                t.Tick += (s, e) => { t.Stop(); f.DialogResult = f.AcceptButton?.DialogResult ?? orden[0]; };
                f.Shown += (s, e) => t.Start();
                f.FormClosed += (s, e) => t.Dispose();
            }
            return args.Owner != null ? f.ShowDialog(args.Owner) : f.ShowDialog();
        }
    }

    public static partial class XtraMessageBox
    {
        /// <summary>Texto del botón de una respuesta, del localizador activo.</summary>
        private static string TextoBoton(DialogResult r) => r switch
        {
            DialogResult.OK => Controls.Localizer.Active.GetLocalizedString(Controls.StringId.XtraMessageBoxOkButtonText),
            DialogResult.Cancel => Controls.Localizer.Active.GetLocalizedString(Controls.StringId.XtraMessageBoxCancelButtonText),
            DialogResult.Yes => Controls.Localizer.Active.GetLocalizedString(Controls.StringId.XtraMessageBoxYesButtonText),
            DialogResult.No => Controls.Localizer.Active.GetLocalizedString(Controls.StringId.XtraMessageBoxNoButtonText),
            DialogResult.Abort => Controls.Localizer.Active.GetLocalizedString(Controls.StringId.XtraMessageBoxAbortButtonText),
            DialogResult.Retry => Controls.Localizer.Active.GetLocalizedString(Controls.StringId.XtraMessageBoxRetryButtonText),
            DialogResult.Ignore => Controls.Localizer.Active.GetLocalizedString(Controls.StringId.XtraMessageBoxIgnoreButtonText),
            _ => r.ToString()
        };
    }

    /// <summary>Cierre automático del cuadro de mensaje.</summary>
    public partial class AutoCloseOptions
    {
        public int Delay { get; set; }
        public bool ShowTimerOnDefaultButton { get; set; }
    }

    /// <summary>Datos de un cuadro de mensaje armado a mano.</summary>
    public partial class XtraMessageBoxArgs
    {
        public XtraMessageBoxArgs() { }
        public XtraMessageBoxArgs(IWin32Window owner, string text, string caption, DialogResult[] buttons, Icon icon, int defaultButtonIndex)
        {
            Owner = owner; Text = text; Caption = caption; Buttons = buttons; Icon = icon; DefaultButtonIndex = defaultButtonIndex;
        }

        public IWin32Window Owner { get; set; }
        public string Text { get; set; }
        public string Caption { get; set; }
        public DialogResult[] Buttons { get; set; }
        public Icon Icon { get; set; }
        public int DefaultButtonIndex { get; set; }
        public AutoCloseOptions AutoCloseOptions { get; } = new AutoCloseOptions();

        public event EventHandler<XtraMessageShowingArgs> Showing;

        internal void RaiseShowing(XtraMessageShowingArgs e) => Showing?.Invoke(this, e);
    }

    /// <summary>Cuadro de mensaje a punto de mostrarse: sus botones por respuesta.</summary>
    public partial class XtraMessageShowingArgs : EventArgs
    {
        public XtraMessageShowingArgs(Form form, Dictionary<DialogResult, SimpleButton> buttons) { Form = form; Buttons = buttons; }
        public Form Form { get; }
        public Dictionary<DialogResult, SimpleButton> Buttons { get; }
    }

    /// <summary>Datos del cuadro que pide un valor.</summary>
    public partial class XtraInputBoxArgs
    {
        public XtraInputBoxArgs() { }
        public XtraInputBoxArgs(IWin32Window owner, string prompt, string caption) { Owner = owner; Prompt = prompt; Caption = caption; }

        public IWin32Window Owner { get; set; }
        public string Prompt { get; set; }
        public string Caption { get; set; }
        public object DefaultResponse { get; set; }
        public BaseEdit Editor { get; set; }
        public int DefaultButtonIndex { get; set; }
    }

    /// <summary>Cuadro que pide un valor con un editor; null si se cancela.</summary>
    public static partial class XtraInputBox
    {
        public static string Show(IWin32Window owner, string prompt, string title, string defaultResponse) =>
            (string)Show(new XtraInputBoxArgs(owner, prompt, title) { DefaultResponse = defaultResponse, Editor = new TextEdit() });

        public static string Show(string prompt, string title, string defaultResponse) => Show(null, prompt, title, defaultResponse);

        public static object Show(XtraInputBoxArgs args)
        {
            var editor = args.Editor ?? new TextEdit();
            editor.EditValue = args.DefaultResponse;
            using var f = new Form { Text = args.Caption ?? "", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = args.Owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen, MinimizeBox = false, MaximizeBox = false, ClientSize = new Size(380, 130), ShowInTaskbar = false };
            var etiqueta = new Label { Text = args.Prompt ?? "", Location = new Point(12, 10), Size = new Size(356, 36) };
            editor.Location = new Point(12, 50);
            editor.Width = 356;
            var ok = new SimpleButton { Text = "Aceptar", DialogResult = DialogResult.OK, Location = new Point(212, 92), Width = 75 };
            var no = new SimpleButton { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(293, 92), Width = 75 };
            f.Controls.AddRange(new Control[] { etiqueta, editor, ok, no });
            // args.DefaultButtonIndex is not read, so OK is always the accept button. DevExpress
            // makes the button at that index the default.
            f.AcceptButton = ok;
            f.CancelButton = no;
            var r = args.Owner != null ? f.ShowDialog(args.Owner) : f.ShowDialog();
            f.Controls.Remove(editor);
            return r == DialogResult.OK ? editor.EditValue : null;
        }
    }
}
