using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo.Recargas
{
    /// <summary>
    /// Los mensajes que el proveedor EMIDA mandó a la terminal de esta caja, del más reciente
    /// al más antiguo; al abrirse quedan marcados como leídos.
    /// </summary>
    public class FrmMensajesEmida : XtraForm
    {
        private readonly MemoEdit _texto = new MemoEdit { Dock = DockStyle.Fill };

        public FrmMensajesEmida()
        {
            Text = "Mensajes del proveedor";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(640, 480);
            _texto.Properties.ReadOnly = true;
            _texto.Properties.ScrollBars = ScrollBars.Vertical;
            var cerrar = new SimpleButton { Text = "Cerrar", Dock = DockStyle.Bottom, Height = 40 };
            cerrar.Click += (_, _) => Close();
            Controls.Add(_texto);
            Controls.Add(cerrar);
            CancelButton = cerrar;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            var terminal = RecargaService.BuildDefaultOptionsFromConfig().TerminalId;
            var repo = new EmidaMensajesRepository();
            var mensajes = repo.Listar(terminal);
            _texto.Text = mensajes.Count == 0
                ? "No hay mensajes del proveedor."
                : string.Join(Environment.NewLine + Environment.NewLine,
                    mensajes.OrderByDescending(m => m.Fecha)
                            .Select(m => $"{m.Fecha:dd/MM/yyyy HH:mm}{(m.Leido ? "" : "  (nuevo)")}{Environment.NewLine}{m.Texto}"));
            repo.MarcarLeidos(terminal);
        }
    }
}
