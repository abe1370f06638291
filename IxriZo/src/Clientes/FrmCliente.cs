/*
 * Invisible host form that opens the client record in the requested mode and closes itself once
 * that window is done. On Shown, Consultar opens ClientesMod as a modal dialog and makes it
 * read-only when it appears. Nuevo and Editar hand off to GridDobleClic.AbrirFichaCatalogo, with a
 * null id for a new record. Editar without a positive id only shows a notice.
 */
using DevExpress.XtraEditors;
using IxriZo.Reportes;
using IxriZo.Consultas;

namespace IxriZo.Clientes
{
    public sealed partial class FrmCliente : DevExpress.XtraEditors.XtraForm
    {
        private readonly ModoCapturaConsulta _modo;
        private readonly int? _idCliente;

        public FrmCliente(ModoCapturaConsulta modo, int? idCliente = null)
        {
            InitializeComponent();
            _modo = modo;
            _idCliente = idCliente;
        }

        private void FrmCliente_Shown(object? sender, EventArgs e)
        {
            if (_modo == ModoCapturaConsulta.Consultar)
            {
                // Consulta: ficha de solo lectura.
                var frm = new ClientesMod
                {
                    identificador = 1,
                    id_cliente_mod = _idCliente ?? 0
                };
                try
                {
                    // Hooked to the child's Shown event, so it runs after the child's Load
                    // handlers have set up its controls.
                    frm.Shown += (_, _) => ConfigurarSoloLectura(frm);
                    frm.ShowDialog(this);
                    // ShowDialog blocks until the record window closes, and then this hidden host
                    // closes too. The finally disposes the child even if ShowDialog throws.
                    Close();
                }
                finally { frm.Dispose(); }
                return;
            }

            // Editar / Nuevo: la ficha del catálogo, abierta directamente en su modo.
            bool esNuevo = _modo == ModoCapturaConsulta.Nuevo;
            // A null, zero or negative id (e.g. 0) shows the notice and closes without opening a
            // record.
            if (!esNuevo && (_idCliente is null || _idCliente <= 0))
            {
                XtraMessageBox.Show(this, "Seleccione en la lista el cliente que desea editar.",
                    "Editar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
                return;
            }

            GridDobleClic.AbrirFichaCatalogo(this, "Cliente", esNuevo ? null : _idCliente);
            Close();
        }

        private static void ConfigurarSoloLectura(Form frm)
        {
            // Covers every nested control, not just the form's direct children. Buttons are
            // matched by their visible caption, ignoring case, so a button with any other caption
            // is left unchanged.
            foreach (var control in ObtenerControles(frm))
            {
                if (control is BaseEdit edit)
                {
                    edit.Properties.ReadOnly = true;
                }
                else if (control is SimpleButton btn)
                {
                    // En solo lectura, el botón Cancelar pasa a ser Cerrar
                    // y los botones de guardado se ocultan.
                    if (btn.Text.Equals("Cancelar", StringComparison.OrdinalIgnoreCase))
                        btn.Text = "Cerrar";
                    else if (btn.Text.Equals("Agregar", StringComparison.OrdinalIgnoreCase) ||
                             btn.Text.Equals("Modificar", StringComparison.OrdinalIgnoreCase) ||
                             btn.Text.Equals("Guardar", StringComparison.OrdinalIgnoreCase))
                        btn.Visible = false;
                }
            }
        }

        private static IEnumerable<Control> ObtenerControles(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                // Depth-first: each parent is yielded before its descendants.
                yield return control;
                foreach (var c in ObtenerControles(control))
                    yield return c;
            }
        }
    }
}
