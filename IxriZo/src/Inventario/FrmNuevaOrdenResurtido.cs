/*
 * A DevExpress dialog for entering a new restocking order: the requesting warehouse, an optional
 * source warehouse, notes, and a grid of articles with quantities. On Load it fills both warehouse
 * lookups from the same query. Each article key typed in is looked up and appended as a row to an
 * in-memory table bound to the grid. When a requesting warehouse is already chosen, the row's
 * quantity and reason come from the restocking suggestion. The suggestion is computed only when a
 * row is added, so changing the warehouses later leaves existing rows as they are. Guardar
 * validates the data, hands the lines to the order service, and closes the dialog with OK.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    // Captura de una orden de resurtido nueva: qué almacén pide, de dónde se surte
    // (puede quedar pendiente) y los artículos con la cantidad. La cantidad arranca en
    // lo que sugiere el resurtido al máximo del artículo.
    public sealed class FrmNuevaOrdenResurtido : XtraForm
    {
        private readonly LookUpEdit _luePide = new LookUpEdit();
        private readonly LookUpEdit _lueSurte = new LookUpEdit();
        private readonly TextEdit _txtObservaciones = new TextEdit();
        private readonly TextEdit _txtClave = new TextEdit();
        private readonly GridControl _grid = new GridControl();
        private readonly GridView _view = new GridView();
        /// <summary>
        /// Backing table for the grid. Its column order must match the positional values passed to
        /// Rows.Add in Agregar.
        /// </summary>
        private readonly DataTable _dt = new DataTable();

        public FrmNuevaOrdenResurtido()
        {
            Text = "Nueva orden de resurtido";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(760, 520);

            _dt.Columns.Add("IdArticulo", typeof(int));
            _dt.Columns.Add("Clave", typeof(string));
            _dt.Columns.Add("Nombre", typeof(string));
            _dt.Columns.Add("Cantidad", typeof(decimal));
            _dt.Columns.Add("Sugerencia", typeof(string));

            var lblPide = new LabelControl { Text = "Almacén que pide:", Location = new System.Drawing.Point(12, 15) };
            _luePide.Location = new System.Drawing.Point(130, 12);
            _luePide.Width = 220;
            var lblSurte = new LabelControl { Text = "Se surte de:", Location = new System.Drawing.Point(370, 15) };
            _lueSurte.Location = new System.Drawing.Point(450, 12);
            _lueSurte.Width = 220;
            var lblObs = new LabelControl { Text = "Observaciones:", Location = new System.Drawing.Point(12, 45) };
            _txtObservaciones.Location = new System.Drawing.Point(130, 42);
            _txtObservaciones.Width = 540;
            var lblClave = new LabelControl { Text = "Clave:", Location = new System.Drawing.Point(12, 75) };
            _txtClave.Location = new System.Drawing.Point(130, 72);
            _txtClave.Width = 220;
            var btnAgregar = new SimpleButton { Text = "Agregar", Location = new System.Drawing.Point(360, 70), Width = 85 };
            var btnQuitar = new SimpleButton { Text = "Quitar renglón", Location = new System.Drawing.Point(455, 70), Width = 110 };

            _grid.Location = new System.Drawing.Point(12, 104);
            _grid.Size = new System.Drawing.Size(736, 366);
            _grid.MainView = _view;
            _view.GridControl = _grid;
            _view.OptionsView.ShowGroupPanel = false;
            _grid.DataSource = _dt;
            // PopulateColumns builds the grid columns from _dt, so the hiding and read-only
            // settings below must come after it. Cantidad ends up as the only editable column.
            _view.PopulateColumns();
            _view.Columns["IdArticulo"].Visible = false;
            foreach (var col in new[] { "Clave", "Nombre", "Sugerencia" })
                _view.Columns[col].OptionsColumn.AllowEdit = false;

            var btnGuardar = new SimpleButton { Text = "Guardar", Location = new System.Drawing.Point(572, 482), Width = 85 };
            var btnCancelar = new SimpleButton
            {
                Text = "Cancelar",
                Location = new System.Drawing.Point(663, 482),
                Width = 85,
                DialogResult = DialogResult.Cancel
            };

            btnAgregar.Click += (_, _) => Agregar();
            // SuppressKeyPress stops the Enter key from going on to the control, so pressing Enter
            // only adds the article.
            _txtClave.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Agregar(); } };
            // A negative handle means no data row is focused, so nothing is deleted.
            btnQuitar.Click += (_, _) => { if (_view.FocusedRowHandle >= 0) _view.DeleteRow(_view.FocusedRowHandle); };
            btnGuardar.Click += (_, _) => Guardar();

            Controls.AddRange(new Control[]
            {
                lblPide, _luePide, lblSurte, _lueSurte, lblObs, _txtObservaciones,
                lblClave, _txtClave, btnAgregar, btnQuitar, _grid, btnGuardar, btnCancelar
            });
            // Together with the Cancel button's DialogResult, this lets Esc close the dialog as
            // cancelled.
            CancelButton = btnCancelar;
            Load += (_, _) => CargarAlmacenes();
        }

        private void CargarAlmacenes()
        {
            try
            {
                // On failure the error is only logged. Both lookups stay empty, and Guardar will
                // then refuse with the requesting-warehouse notice.
                using var cn = SqlConnectionFactory.OpenNew("CargarAlmacenes");
                var dt = new DataTable();
                using (var da = new SqlDataAdapter(
                    "SELECT IdAlmacen, ISNULL(Nombre,'') AS Nombre FROM dbo.Almacenes ORDER BY Nombre", cn))
                    da.Fill(dt);
                // Both lookups share one DataTable, so they offer the same list with Nombre shown
                // and IdAlmacen as the value.
                foreach (var lue in new[] { _luePide, _lueSurte })
                {
                    lue.Properties.DataSource = dt;
                    lue.Properties.DisplayMember = "Nombre";
                    lue.Properties.ValueMember = "IdAlmacen";
                    lue.Properties.Columns.Clear();
                    lue.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Almacén"));
                }
            }
            catch (Exception ex) { AppLogger.Warn("[FrmNuevaOrdenResurtido] almacenes: " + ex.Message); }
        }

        /// <summary>
        /// Returns 0 when nothing is selected. Callers treat 0 as "no warehouse".
        /// </summary>
        private static int Id(LookUpEdit lue) =>
            lue.EditValue == null || lue.EditValue == DBNull.Value ? 0 : Convert.ToInt32(lue.EditValue);

        /// <summary>
        /// Agrega el artículo de la clave tecleada con la cantidad que sugiere el resurtido
        /// (1 si no hay sugerencia); si ya está, no lo repite.
        /// </summary>
        private void Agregar()
        {
            // A blank or whitespace-only key does nothing.
            string clave = (_txtClave.Text ?? string.Empty).Trim();
            if (clave.Length == 0) return;
            int idArticulo;
            string nombre;
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("FrmNuevaOrdenResurtido.Agregar");
                using var cmd = new SqlCommand(
                    "SELECT TOP 1 IdArticulo, ISNULL(Nombre,'') FROM dbo.Articulos WHERE Clave = @c", cn);
                cmd.Parameters.AddWithValue("@c", clave);
                using var rd = cmd.ExecuteReader();
                if (!rd.Read())
                {
                    XtraMessageBox.Show(this, $"No hay artículo con la clave «{clave}».", Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                idArticulo = rd.GetInt32(0);
                nombre = rd.GetString(1);
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmNuevaOrdenResurtido.Agregar", "No se pudo buscar el artículo.", ex);
                return;
            }

            // When the article is already in the grid, the box is cleared without a message and
            // the existing row and quantity are kept.
            if (_dt.Rows.Cast<DataRow>().Any(r => r.RowState != DataRowState.Deleted && (int)r["IdArticulo"] == idArticulo))
            {
                _txtClave.Text = string.Empty;
                return;
            }

            // These defaults stay when no requesting warehouse is chosen or the read fails. When
            // the suggestion has nothing (Hay is false), the quantity stays 1 but its Motivo is
            // still used.
            decimal cantidad = 1m;
            string motivo = string.Empty;
            int idPide = Id(_luePide);
            if (idPide > 0)
            {
                // Reads stock, minimum, maximum, in-transit and already-ordered figures for this
                // article in the requesting warehouse. The fallo flag tells whether the read
                // failed.
                var d = SugerenciaResurtidoRepo.Leer(idArticulo, idPide, out bool fallo);
                if (!fallo)
                {
                    var s = SugerenciaResurtido.Calcular(d.Existencia, d.Minimo, d.Maximo, d.EnCamino, d.YaPedido);
                    if (s.Hay) cantidad = s.Cantidad;
                    motivo = s.Motivo;
                }
            }
            int idSurte = Id(_lueSurte);
            if (idSurte > 0)
            {
                // When the source stock is known, it is appended to the reason. For example,
                // Existencia 12 and Comprometido 3 give " En el almacén que surte hay 12, 3 ya
                // comprometidos.". Trim removes the leading space when there was no earlier
                // reason. "0.####" shows up to four decimals.
                var o = SugerenciaResurtidoRepo.LeerOrigen(idArticulo, idSurte);
                if (o.Sabido)
                    motivo = (motivo + $" En el almacén que surte hay {o.Existencia:0.####}" +
                              (o.Comprometido > 0m ? $", {o.Comprometido:0.####} ya comprometidos." : ".")).Trim();
            }

            // Values follow the column order: hidden id, key, name, editable quantity, read-only
            // reason.
            _dt.Rows.Add(idArticulo, clave, nombre, cantidad, motivo);
            _txtClave.Text = string.Empty;
        }

        private void Guardar()
        {
            // Commits a cell that is still being edited, so a quantity typed just before clicking
            // Guardar reaches _dt.
            _view.CloseEditor();
            _view.UpdateCurrentRow();
            int idPide = Id(_luePide);
            int idSurte = Id(_lueSurte);
            // The requesting warehouse is checked first. When no source is chosen (0), the two ids
            // differ, so the order is accepted with the source left pending.
            string? aviso =
                idPide <= 0 ? "Elija el almacén que pide."
                : idSurte == idPide ? "El almacén que surte no puede ser el mismo que pide."
                : null;
            // Rows with an empty quantity, or a quantity of zero or less, are dropped silently.
            // Duplicate articles cannot occur because Agregar rejects them.
            var lineas = _dt.Rows.Cast<DataRow>()
                .Where(r => r.RowState != DataRowState.Deleted && r["Cantidad"] != DBNull.Value)
                .Select(r => ((int)r["IdArticulo"], Convert.ToDecimal(r["Cantidad"])))
                .Where(l => l.Item2 > 0m)
                .ToList();
            // The empty-lines notice is shown only when the warehouse checks have passed.
            if (aviso == null && lineas.Count == 0) aviso = "Agregue al menos un artículo con cantidad.";
            if (aviso != null)
            {
                XtraMessageBox.Show(this, aviso, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // A missing source is passed as null and blank notes as null, otherwise the notes
                // are trimmed. With no current user, the user id is 0.
                OrdenResurtidoService.Crear(idPide, idSurte > 0 ? idSurte : (int?)null,
                    string.IsNullOrWhiteSpace(_txtObservaciones.Text) ? null : _txtObservaciones.Text.Trim(),
                    lineas, Program.UsuarioActual?.IdUsuario ?? 0);
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmNuevaOrdenResurtido.Guardar", "No se pudo guardar la orden.", ex);
                return;
            }
            // Reached only when Crear did not throw. Setting DialogResult closes the modal dialog
            // with OK.
            DialogResult = DialogResult.OK;
        }
    }
}
