using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Proveedores
{
    /// <summary>
    /// Alta rápida de un proveedor (nombre, RFC y teléfono) sin salir de la pantalla que lo pide:
    /// compras, el XML de una factura o el gasto de caja. Al grabar cierra con OK y deja su id.
    /// </summary>
    public sealed class AltaRapidaProveedorFrm : XtraForm
    {
        private readonly TextEdit txtNombre = new TextEdit();
        private readonly TextEdit txtRfc = new TextEdit();
        private readonly TextEdit txtTelefono = new TextEdit();
        private readonly SimpleButton btnGuardar = new SimpleButton();
        private readonly SimpleButton btnCancelar = new SimpleButton();

        /// <summary>Id del proveedor grabado; 0 mientras no se graba.</summary>
        public int ProveedorId { get; private set; }

        /// <summary>
        /// The layout is built in code: a four-row table with labels in a fixed 90 px column,
        /// editors in the rest, and the buttons in the last row.
        /// </summary>
        public AltaRapidaProveedorFrm()
        {
            Text = "Alta rápida de proveedor";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 170);

            var tabla = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(10) };
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Agregar(tabla, "Nombre:", txtNombre, 0);
            Agregar(tabla, "RFC:", txtRfc, 1);
            Agregar(tabla, "Teléfono:", txtTelefono, 2);

            var botones = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            btnCancelar.Text = "Cancelar";
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += (_, __) => Guardar();
            // With right-to-left flow the first control added sits rightmost, so Cancelar ends up
            // to the right of Guardar.
            botones.Controls.Add(btnCancelar);
            botones.Controls.Add(btnGuardar);
            tabla.Controls.Add(botones, 0, 3);
            tabla.SetColumnSpan(botones, 2);

            Controls.Add(tabla);
            // Enter runs Guardar, but that button carries no DialogResult, so the dialog closes
            // only when Guardar sets OK itself.
            AcceptButton = btnGuardar;
            CancelButton = btnCancelar;
        }

        private static void Agregar(TableLayoutPanel tabla, string etiqueta, TextEdit editor, int fila)
        {
            tabla.Controls.Add(new Label { Text = etiqueta, AutoSize = true, Anchor = AnchorStyles.Left }, 0, fila);
            editor.Dock = DockStyle.Fill;
            tabla.Controls.Add(editor, 1, fila);
        }

        /// <summary>Llena de antemano los datos que ya se conocen (p. ej. los del emisor del XML).</summary>
        public void PreFill(string nombre, string rfc, string telefono = "")
        {
            txtNombre.Text = (nombre ?? "").Trim();
            // The RFC is trimmed and upper-cased with the invariant culture. Guardar applies the
            // same steps, so text typed after prefilling is stored the same way.
            txtRfc.Text = (rfc ?? "").Trim().ToUpperInvariant();
            txtTelefono.Text = (telefono ?? "").Trim();
        }

        private void Guardar()
        {
            string nombre = txtNombre.Text.Trim();
            // Only the name is required. An empty RFC or phone is stored as an empty string.
            if (nombre.Length == 0)
            {
                XtraMessageBox.Show(this, "Ingrese el nombre del proveedor.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtNombre.Focus();
                return;
            }

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // SCOPE_IDENTITY in the same batch returns the identity created by this INSERT in
                // this scope, not one from a trigger. The INT cast gives ExecuteScalar a value
                // that Convert.ToInt32 accepts.
                using var cmd = new SqlCommand(
                    "INSERT INTO dbo.Proveedores (Nombre, RFC, Telefono, Activo) VALUES (@nombre, @rfc, @telefono, 1);" +
                    "SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn);
                cmd.Parameters.AddWithValue("@nombre", nombre);
                cmd.Parameters.AddWithValue("@rfc", txtRfc.Text.Trim().ToUpperInvariant());
                cmd.Parameters.AddWithValue("@telefono", txtTelefono.Text.Trim());
                object id = cmd.ExecuteScalar();
                // If no id comes back, the dialog stays open and ProveedorId keeps 0.
                if (id == null || id == DBNull.Value) return;
                ProveedorId = Convert.ToInt32(id);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open with the entered data so the user can retry,
                // and ProveedorId is not changed.
                ErroresUi.Mostrar(this, "AltaRapidaProveedorFrm.Guardar", "No se pudo dar de alta el proveedor.", ex, nombre);
            }
        }
    }
}
