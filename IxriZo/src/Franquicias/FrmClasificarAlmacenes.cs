/*
 * Lets the user pick a warehouse in the grid, set its type and, for the FRANQUICIA type, its
 * owning franchisee, then writes both values to dbo.Almacenes. On load the franchisee lookup is
 * filled first, then the grid, then the lookup's enabled state is synced to the type. Focusing a
 * row runs CargarSeleccion, which copies that row into the editors and keeps its Id in _idSel.
 * Guardar updates the row with that Id and reloads, and Enlazar refocuses the same Id after
 * rebinding. _enlazando mutes focus events while the grid is rebound.
 */
using System;
using System.Data;
using DevExpress.XtraGrid.Views.Base;

namespace IxriZo.Franquicias
{
    /// <summary>
    /// Clasifica cada almacén como FABRICA, TIENDA_PROPIA o FRANQUICIA.
    /// Un traspaso se cobra como venta SOLO cuando el almacén destino es
    /// FRANQUICIA; FÁBRICA y TIENDA se traspasan a costo (interno). Un
    /// almacén FRANQUICIA requiere elegir el franquiciatario dueño.
    /// </summary>
    public sealed partial class FrmClasificarAlmacenes : DevExpress.XtraEditors.XtraForm
    {
        private const string Titulo = "Clasificar almacenes";
        private const string TextoSinAlmacen = "Elija un almacén de la lista.";

        /// <summary>
        /// Id of the warehouse loaded into the editors; 0 means none, which Guardar refuses. It
        /// survives a reload so Enlazar can refocus the same warehouse.
        /// </summary>
        private int _idSel;
        /// <summary>
        /// True only inside Enlazar, so focus changes raised by rebinding do not reload the editors
        /// halfway; Enlazar's callers run CargarSeleccion once afterwards.
        /// </summary>
        private bool _enlazando;

        public FrmClasificarAlmacenes()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // These strings are what Guardar writes to Tipo and what AplicarEstadoFranq and
            // Guardar compare against.
            cboTipo.Properties.Items.AddRange(new object[] { "TIENDA_PROPIA", "FABRICA", "FRANQUICIA" });
            IxriZo.Ventas.TemaTouch.AccionPrincipal(btnGuardar);
            lblAyuda.Appearance.ForeColor = IxriZo.Ventas.TemaTouch.TextoTenue;
            lblAyuda.Appearance.Options.UseForeColor = true;
        }

        private void FrmClasificarAlmacenes_Load(object? sender, EventArgs e)
        {
            // The lookup gets its rows before CargarSeleccion assigns a franchisee Id to it.
            CargarFranquiciatarios();
            Cargar();
            // Also covers an empty grid, where CargarSeleccion does not call it: the lookup is
            // then disabled because cboTipo has no FRANQUICIA text.
            AplicarEstadoFranq();
        }

        private void view_FocusedRowChanged(object? sender, FocusedRowChangedEventArgs e)
        {
            if (_enlazando) return;
            CargarSeleccion();
        }

        private void cboTipo_SelectedIndexChanged(object? sender, EventArgs e)
        {
            AplicarEstadoFranq();
        }

        private void btnGuardar_Click(object? sender, EventArgs e)
        {
            Guardar();
        }

        private void CargarFranquiciatarios()
        {
            try
            {
                var dt = new DataTable();
                dt.Columns.Add("Id", typeof(int));
                dt.Columns.Add("Nombre", typeof(string));
                // Column names Id and Nombre must match the lookup's ValueMember and
                // DisplayMember.
                foreach (FranquiciatariosService.Franquiciatario f in FranquiciatariosService.Listar(true))
                    dt.Rows.Add(f.IdFranquiciatario, f.Nombre);
                lkpFranq.Properties.DataSource = dt;
            }
            catch (Exception ex)
            {
                // With no data source the lookup offers nothing, so Guardar will refuse any
                // FRANQUICIA save.
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmClasificarAlmacenes.CargarFranquiciatarios", "No se pudo cargar la lista de franquiciatarios.", ex);
            }
        }

        private void Cargar()
        {
            var dt = new DataTable();
            dt.Columns.Add("Id", typeof(int));
            // Id and IdFranq have no grid column; they carry keys for CargarSeleccion. The other
            // names must match the grid columns' FieldName values.
            dt.Columns.Add("IdFranq", typeof(int));
            dt.Columns.Add("Almacén", typeof(string));
            dt.Columns.Add("Tipo", typeof(string));
            dt.Columns.Add("Franquiciatario", typeof(string));
            dt.Columns.Add("Activo", typeof(bool));

            try
            {
                using var con = IxriZo.Helpers.SqlConnectionFactory.OpenNew("Cargar");
                // The LEFT JOIN keeps warehouses without a franchisee. Defaults: no franchisee
                // becomes 0, no type becomes TIENDA_PROPIA, no Activo counts as active.
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
                    SELECT a.IdAlmacen, ISNULL(a.IdFranquiciatario,0) AS IdFranq, ISNULL(a.Nombre,'') AS Nombre,
                           ISNULL(a.Tipo,N'TIENDA_PROPIA') AS Tipo, ISNULL(f.Nombre,'') AS Franq, ISNULL(a.Activo,1) AS Activo
                    FROM dbo.Almacenes a
                    LEFT JOIN dbo.Franquiciatarios f ON f.IdFranquiciatario = a.IdFranquiciatario
                    ORDER BY a.Nombre", con);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    dt.Rows.Add(
                        Convert.ToInt32(rd["IdAlmacen"]),
                        Convert.ToInt32(rd["IdFranq"]),
                        rd["Nombre"]?.ToString() ?? "",
                        rd["Tipo"]?.ToString() ?? "TIENDA_PROPIA",
                        rd["Franq"]?.ToString() ?? "",
                        Convert.ToBoolean(rd["Activo"]));
                }
            }
            catch (Exception ex)
            {
                // Empties the grid; CargarSeleccion then finds no row and sets _idSel to 0, so
                // Guardar cannot write to a stale warehouse.
                Enlazar(null);
                CargarSeleccion();
                lblAlmacen.Text = "No se pudo consultar la lista de almacenes.";
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmClasificarAlmacenes.Cargar", "No se pudo consultar la lista de almacenes con su clasificación.", ex);
                return;
            }

            Enlazar(dt);
            CargarSeleccion();
        }

        /// <summary>
        /// Binds the table and refocuses the row whose Id equals _idSel, else the first row.
        /// Example: _idSel 7 at view position 3 focuses row 3; if Id 7 is gone, row 0 is focused.
        /// </summary>
        private void Enlazar(DataTable? dt)
        {
            _enlazando = true;
            try
            {
                grid.DataSource = dt;
                if (dt == null) return;
                int fila = 0;
                // Positions follow the view's order (ORDER BY a.Nombre unless the user re-sorted).
                for (int i = 0; i < view.RowCount; i++)
                {
                    System.Data.DataRow r = view.GetDataRow(i);
                    if (r != null && _idSel > 0 && Convert.ToInt32(r["Id"]) == _idSel) { fila = i; break; }
                }
                if (view.RowCount > 0)
                    view.FocusedRowHandle = fila;
            }
            finally { _enlazando = false; }
        }

        private void CargarSeleccion()
        {
            var row = view.GetFocusedDataRow();
            if (row == null)
            {
                _idSel = 0;
                lblAlmacen.Text = TextoSinAlmacen;
                return;
            }
            // The type is set before the franchisee because AplicarEstadoFranq clears the lookup
            // for non-franchise types; the final call applies the enabled state for the loaded
            // type.
            _idSel = Convert.ToInt32(row["Id"]);
            lblAlmacen.Text = row["Almacén"]?.ToString() ?? "";
            cboTipo.Text = row["Tipo"]?.ToString() ?? "TIENDA_PROPIA";
            int idFranq = Convert.ToInt32(row["IdFranq"]);
            // 0 comes from ISNULL in Cargar and means no franchisee; null lets the lookup show its
            // NullText.
            lkpFranq.EditValue = idFranq > 0 ? (object)idFranq : null;
            AplicarEstadoFranq();
        }

        private void AplicarEstadoFranq()
        {
            // El franquiciatario solo aplica en almacenes tipo FRANQUICIA.
            bool franq = string.Equals(cboTipo.Text, "FRANQUICIA", StringComparison.OrdinalIgnoreCase);
            lkpFranq.Enabled = franq;
            if (!franq) lkpFranq.EditValue = null;
        }

        private void Guardar()
        {
            // The permission check runs before any validation or database access.
            if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_FRANQUICIAS", "Clasificar almacén"))
                return;
            if (_idSel <= 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, TextoSinAlmacen, Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            // A blank type is saved as TIENDA_PROPIA, the same default Cargar applies when
            // reading.
            string tipo = string.IsNullOrWhiteSpace(cboTipo.Text) ? "TIENDA_PROPIA" : cboTipo.Text.Trim();
            bool esFranq = string.Equals(tipo, "FRANQUICIA", StringComparison.OrdinalIgnoreCase);
            // Only an int above 0 counts as a chosen franchisee; any non-franchise type saves
            // NULL, so reclassifying a warehouse detaches its franchisee.
            int? idFranq = esFranq && lkpFranq.EditValue is int v && v > 0 ? v : (int?)null;

            if (esFranq && idFranq == null)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Un almacén FRANQUICIA requiere un franquiciatario.\nSi no aparece en la lista, dé de alta primero el franquiciatario.",
                    Titulo, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            try
            {
                using var con = IxriZo.Helpers.SqlConnectionFactory.OpenNew("Guardar");
                // Only Tipo and IdFranquiciatario change; name and Activo are left as they are,
                // and the affected row count is not checked.
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand("UPDATE dbo.Almacenes SET Tipo=@t, IdFranquiciatario=@f WHERE IdAlmacen=@id", con);
                cmd.Parameters.AddWithValue("@t", tipo);
                cmd.Parameters.AddWithValue("@f", (object?)idFranq ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@id", _idSel);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmClasificarAlmacenes.Guardar", "No se pudo guardar la clasificación del almacén. No se cambió nada.", ex, $"IdAlmacen={_idSel} Tipo={tipo} IdFranquiciatario={idFranq}");
                return;
            }
            // Reloading shows the new type and franchisee name; _idSel is kept, so Enlazar
            // refocuses the saved warehouse.
            Cargar();
            DevExpress.XtraEditors.XtraMessageBox.Show(this, "Clasificación guardada.", Titulo,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
    }
}
