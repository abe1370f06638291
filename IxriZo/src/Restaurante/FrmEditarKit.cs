/*
 * Lists the KitSlots rows of one kit and lets the user add, edit, delete or deactivate, and
 * reorder them. Cargar refills one DataTable bound to the grid, using a query whose columns adapt
 * to the columns the database actually has. Each change opens its own connection, writes inside a
 * transaction where it touches the database directly, and then calls Cargar to refresh. The other
 * methods read grid cells by the names Cargar gives the columns, so a change to those aliases
 * affects all of them. Focus changes keep "Cambios permitidos…" enabled only for slots that are
 * not fixed.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Editor de un kit (artículo con ComboModo=1). Lista sus huecos y deja
    /// crear, editar, reordenar y quitar. Solo opera kits ya creados; el alta del
    /// kit en sí sigue siendo el alta normal de artículo con el check «Es combo».
    ///
    /// Todo cambio escribe bitácora a mano (trigger cero principio 4).
    /// </summary>
    internal sealed partial class FrmEditarKit : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Filters Cargar's query and is passed to the slot editor. _nombre is used only in the
        /// title and the log text.
        /// </summary>
        private readonly int _idKit;
        private readonly string _nombre;
        /// <summary>
        /// Bound once per load. Cargar clears it and refills it in place.
        /// </summary>
        private readonly System.Data.DataTable _dt = new System.Data.DataTable();

        public FrmEditarKit(int idKit, string nombreKit)
        {
            InitializeComponent();
            _idKit = idKit;
            _nombre = nombreKit;
            Text = "Componentes del kit · " + nombreKit;
            lblHeader.Text = "Kit: " + nombreKit;
            // Must run after InitializeComponent, because it styles and hooks controls created
            // there.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Diseno.Rotulo(lblHeader, Diseno.Tipo.Titulo3);
            Diseno.Rotulo(lblHint, Diseno.Tipo.Cuerpo, Diseno.Paleta.TextoSecundario);

            Diseno.Boton(btnAgregar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnEditar,  EstiloBoton.Tinte,   Diseno.Paleta.Azul);
            Diseno.Boton(btnBorrar,  EstiloBoton.Destructivo);
            Diseno.Boton(btnSubir,   EstiloBoton.Neutro);
            Diseno.Boton(btnBajar,   EstiloBoton.Neutro);
            Diseno.Boton(btnCambios, EstiloBoton.Tinte,   Diseno.Paleta.Naranja);
            Diseno.Boton(btnCerrar,  EstiloBoton.Neutro);
            _view.FocusedRowChanged += _view_FocusedRowChanged;
        }

        private void FrmEditarKit_Load(object sender, EventArgs e) { Cargar(); }

        private void btnAgregar_Click(object sender, EventArgs e) { Editar(null); }
        private void btnEditar_Click(object sender, EventArgs e) { EditarSel(); }
        private void btnBorrar_Click(object sender, EventArgs e) { Borrar(); }
        /// <summary>
        /// Subir moves toward the lower row handle (-1); Bajar moves toward the higher one (+1).
        /// </summary>
        private void btnSubir_Click(object sender, EventArgs e) { Reordenar(-1); }
        private void btnBajar_Click(object sender, EventArgs e) { Reordenar(1); }
        private void btnCambios_Click(object sender, EventArgs e) { EditarCambios(); }
        private void btnCerrar_Click(object sender, EventArgs e) { Close(); }
        private void _view_DoubleClick(object sender, EventArgs e) { EditarSel(); }

        // ── Carga ─────────────────────────────────────────────────────────────
        private void Cargar()
        {
            try
            {
                using (var cn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    cn.Open();
                    // Las columnas Zaltanex-only llegan condicionadas.
                    bool zaltanex = KitHuecosService.HayColumna(cn, null, "KitSlots", "IdArticuloFijo");
                    // Activo es de KitHuecosZZ: en la Zaltanex vieja no existe y todo el
                    // kit cuenta.
                    bool activo = KitHuecosService.HayColumna(cn, null, "KitSlots", "Activo");
                    // IdKitSlot breaks ties on Orden. That gives the stable row order Reordenar
                    // relies on when it picks neighbours by row handle.
                    using (var cmd = new SqlCommand(@"
                    SELECT ks.IdKitSlot, ks.Orden, ks.Etiqueta,
                           " + (zaltanex
                               ? "CASE WHEN ks.IdArticuloFijo IS NOT NULL "
                               + "THEN N'Fijo: ' + ISNULL(af.Nombre, N'(artículo que ya no existe)') "
                               + "ELSE N'Categoría: ' + ISNULL(c.Nombre, N'') END"
                               : "N'Categoría: ' + ISNULL(c.Nombre, N'')")
                               + @" AS QueLleva,
                           ks.Cantidad, ks.Obligatorio,
                           " + (activo ? "CAST(ks.Activo AS BIT)" : "CAST(1 AS BIT)") + @" AS Activo,
                           " + (zaltanex ? "ks.IdArticuloFijo" : "CAST(NULL AS INT)") + @" AS IdArticuloFijo
                    FROM   dbo.KitSlots ks
                    LEFT   JOIN dbo.Categorias c ON c.IdCategoria = ks.IdCategoria
                    " + (zaltanex ? "LEFT   JOIN dbo.Articulos af ON af.IdArticulo = ks.IdArticuloFijo" : "") + @"
                    WHERE  ks.IdArticuloKit = @id
                    ORDER  BY ks.Orden, ks.IdKitSlot", cn))
                    {
                        cmd.Parameters.AddWithValue("@id", _idKit);
                        // Without Clear, Fill would append the new rows to the old ones and
                        // duplicate every slot.
                        _dt.Clear();
                        new SqlDataAdapter(cmd).Fill(_dt);
                        _grid.DataSource = _dt;
                        // IDs de apoyo que la usuaria no debe ver.
                        if (_view.Columns["IdKitSlot"] != null) _view.Columns["IdKitSlot"].Visible = false;
                        // Hidden and kept out of the customization form. It is still read by
                        // FocoEsFijo.
                        if (_view.Columns["IdArticuloFijo"] != null)
                        {
                            _view.Columns["IdArticuloFijo"].Visible = false;
                            _view.Columns["IdArticuloFijo"].OptionsColumn.ShowInCustomizationForm = false;
                        }
                        if (_view.Columns["QueLleva"] != null) _view.Columns["QueLleva"].Caption = "Qué lleva";
                        // After a reload focus may sit on a different row, so the button state is
                        // recomputed.
                        ActualizarBotonCambios();
                    }
                }
            }
            catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Error"); }
        }

        // "Cambios permitidos…" solo aplica a un hueco de categoría: a uno fijo no se
        // le puede abrir la modificación encima.
        private bool FocoEsFijo()
        {
            int r = _view.FocusedRowHandle;
            // No focused row, for example an empty grid, counts as not fixed. The button then
            // stays enabled and EditarCambios shows the "select first" message.
            if (r < 0) return false;
            object v = _view.GetRowCellValue(r, "IdArticuloFijo");
            // A SQL NULL arrives as DBNull and marks a category slot. Any other value means a
            // fixed article.
            return v != null && !(v is DBNull);
        }

        private void ActualizarBotonCambios()
        {
            btnCambios.Enabled = !FocoEsFijo();
        }

        private void _view_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
        {
            ActualizarBotonCambios();
        }

        // ── Modificación del hueco: en qué puede cambiar el contenido ────────
        private void EditarCambios()
        {
            int r = _view.FocusedRowHandle;
            if (r < 0) { XtraMessageBox.Show("Seleccione primero el slot."); return; }
            // Checked again because the button state may lag behind focus. A fixed slot exits
            // silently.
            if (FocoEsFijo()) return; // hueco fijo: no hay nada que configurar
            int idSlot = Convert.ToInt32(_view.GetRowCellValue(r, "IdKitSlot"));
            string etiqueta = _view.GetRowCellValue(r, "Etiqueta")?.ToString() ?? "";
            using (var frm = new FrmKitSlotCambios(idSlot, etiqueta))
                frm.ShowDialog(this);
        }

        // ── CRUD ──────────────────────────────────────────────────────────────
        private void EditarSel()
        {
            int r = _view.FocusedRowHandle;
            if (r < 0) return;
            // Passing an id edits that slot; Editar(null) from btnAgregar creates a new one.
            Editar(Convert.ToInt32(_view.GetRowCellValue(r, "IdKitSlot")));
        }

        private void Editar(int? idSlot)
        {
            using (var frm = new FrmEditarKitSlot(_idKit, idSlot))
                if (frm.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Borrar()
        {
            int r = _view.FocusedRowHandle;
            if (r < 0) return;
            int idSlot = Convert.ToInt32(_view.GetRowCellValue(r, "IdKitSlot"));
            string etiqueta = _view.GetRowCellValue(r, "Etiqueta")?.ToString() ?? "";
            // Only an explicit false counts as inactive. DBNull or any non-bool value is treated
            // as active.
            bool activo = !(_view.GetRowCellValue(r, "Activo") is bool b) || b;
            try
            {
                using (var cn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    cn.Open();
                    // Read on the open connection before any transaction, and used only to choose
                    // the message.
                    int veces = KitHuecosService.VecesUsado(cn, null, idSlot);
                    string msg;
                    // Three cases: if the slot is unused, the user is asked to delete it. If it is
                    // used and active, the user is asked to deactivate it. If it is used and
                    // inactive, a notice is shown and nothing changes. Both confirmed cases make
                    // the same QuitarHueco call.
                    if (veces == 0)
                        msg = $"¿Borrar el hueco «{etiqueta}» del kit?";
                    else if (activo)
                        // Un hueco con historia no se borra: lo vendido conserva su
                        // liga y el reporte se quedaria sin la parte. Se desactiva.
                        msg = $"El hueco «{etiqueta}» ya se usó en {veces} partida(s), así que no se borra: " +
                              $"lo vendido conserva su liga.\n\n" +
                              $"¿Desea desactivarlo? Deja de preguntarse, de imprimirse y de salir en la carta. " +
                              $"Se vuelve a activar en Editar.";
                    else
                    {
                        // Ya está desactivado y aun así tiene historia: no se toca más.
                        XtraMessageBox.Show(this,
                            $"El hueco «{etiqueta}» ya está desactivado y no se puede borrar porque ya se usó en {veces} " +
                            $"partida(s). Para volver a usarlo, márquelo como activo en Editar.",
                            "Quitar hueco", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    if (XtraMessageBox.Show(this, msg, "Quitar hueco",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    // If QuitarHueco throws, disposing the uncommitted transaction rolls it back
                    // before the catch blocks run.
                    using (var tr = cn.BeginTransaction())
                    {
                        KitHuecosService.QuitarHueco(cn, tr, idSlot);
                        tr.Commit();
                        // Called after the commit. Cargar opens its own connection, so it reads
                        // the committed state.
                        Cargar();
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                XtraMessageBox.Show(this, ex.Message, "Quitar hueco",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Error"); }
        }

        /// <summary>Cambia el Orden de la fila con su vecina. Orden es el que manda
        /// al comandar y al imprimir, así que esto es lo que mueve el huecograma.</summary>
        private void Reordenar(int delta)
        {
            int r = _view.FocusedRowHandle;
            if (r < 0) return;
            // Example: with focus on row 2, Subir gives r2 = 1. Bajar on the last row gives r2 =
            // RowCount and returns without doing anything.
            int r2 = r + delta;
            if (r2 < 0 || r2 >= _view.RowCount) return;
            int id1 = Convert.ToInt32(_view.GetRowCellValue(r, "IdKitSlot"));
            int id2 = Convert.ToInt32(_view.GetRowCellValue(r2, "IdKitSlot"));
            int o1  = Convert.ToInt32(_view.GetRowCellValue(r, "Orden"));
            int o2  = Convert.ToInt32(_view.GetRowCellValue(r2, "Orden"));
            // Tied orders would make the swap a no-op. Example: both are 3 and delta is +1, so o2
            // becomes 4. The focused slot gets 4 and its neighbour gets 3, so they still trade
            // places.
            if (o1 == o2) o2 = o1 + delta;
            try
            {
                using (var cn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    cn.Open();
                    using (var tr = cn.BeginTransaction())
                    {
                        // Both updates share the transaction, so either both rows change or
                        // neither does.
                        using (var cmd = new SqlCommand("UPDATE dbo.KitSlots SET Orden=@o WHERE IdKitSlot=@id", cn, tr))
                        { cmd.Parameters.AddWithValue("@o", o2); cmd.Parameters.AddWithValue("@id", id1); cmd.ExecuteNonQuery(); }
                        using (var cmd = new SqlCommand("UPDATE dbo.KitSlots SET Orden=@o WHERE IdKitSlot=@id", cn, tr))
                        { cmd.Parameters.AddWithValue("@o", o1); cmd.Parameters.AddWithValue("@id", id2); cmd.ExecuteNonQuery(); }
                        // The labels are read from the grid before Cargar reloads it, so they name
                        // the two slots that were swapped.
                        KitHuecosService.Bitacora(cn, tr, "Huecos de kit reordenados",
                            "KitSlot", id1,
                            $"Kit «{_nombre}» (#{_idKit}): «{_view.GetRowCellValue(r, "Etiqueta")}» pasa del " +
                            $"lugar {o1} al {o2} y «{_view.GetRowCellValue(r2, "Etiqueta")}» del {o2} al {o1}");
                        tr.Commit();
                        Cargar();
                        // Cargar sorts by Orden, so the moved slot should now sit at r2, and focus
                        // follows it.
                        _view.FocusedRowHandle = r2; // sigue el MISMO hueco, ya en su nuevo lugar
                    }
                }
            }
            catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Error"); }
        }
    }
}
