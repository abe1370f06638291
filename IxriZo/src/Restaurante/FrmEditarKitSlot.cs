/*
 * Dialog that creates or edits one row of dbo.KitSlots for the kit article _idKit. On load it
 * checks whether the table has the IdArticuloFijo and Activo columns, and both the controls and
 * the SQL adapt to what it finds. It then fills the category and article lookups and, when
 * editing, the stored values. The radio group switches between a slot where the customer picks
 * from a category and a fixed article; AplicarModo swaps the visible lookup and locks the
 * mandatory flag in fixed mode. Guardar validates, opens a transaction and calls GuardarHueco,
 * which writes through EscribirHueco, may update Activo, and logs a before/after text when the
 * slot's description changed.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Alta o edición de un hueco de un kit: qué categoría toca, con qué
    /// etiqueta se muestra y cuántos componentes pide.
    /// </summary>
    internal sealed partial class FrmEditarKitSlot : XtraForm
    {
        /// <summary>
        /// Values of the two radio group items defined in the designer: 0 is category mode, 1 is
        /// fixed article.
        /// </summary>
        private const int ModoCategoria = 0;
        private const int ModoFijo      = 1;

        /// <summary>
        /// _idSlot null means a new slot is being added; otherwise it is the IdKitSlot being
        /// edited.
        /// </summary>
        private readonly int _idKit;
        private readonly int? _idSlot;
        /// <summary>
        /// _conFijo and _conActivo stay false until Load probes the table, so anything that runs
        /// earlier behaves as if neither column exists.
        /// </summary>
        private bool _conFijo;
        private bool _conActivo;
        /// <summary>
        /// Holds the user's mandatory choice while fixed mode forces the checkbox on, so it can be
        /// put back when switching to category mode.
        /// </summary>
        private bool _obligatorioAntesDeFijo = true;

        public FrmEditarKitSlot(int idKit, int? idSlot)
        {
            InitializeComponent();
            Helpers.TablaAcomodo.AjustarRenglonesAlEditor(this);
            _idKit  = idKit;
            _idSlot = idSlot;
            // Runs after _idSlot is assigned because the window title depends on it.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Text = _idSlot == null ? "Agregar slot" : "Editar slot";
            Diseno.Boton(btnGuardar,  EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnCancelar, EstiloBoton.Neutro);

            // Hooked before the first AplicarModo call so every later mode change re-applies the
            // layout.
            _rgModo.SelectedIndexChanged += (_, _) => AplicarModo();
            // _conFijo is still false here, so this first call always lays out category mode; Load
            // calls it again once the columns are known.
            AplicarModo();
        }

        /// <summary>
        /// Fixed mode only counts when the IdArticuloFijo column exists; a null radio value is read
        /// as category mode.
        /// </summary>
        private bool EsFijo => _conFijo &&
            Convert.ToInt32(_rgModo.EditValue ?? ModoCategoria) == ModoFijo;

        private void AplicarModo()
        {
            bool fijo = EsFijo;

            // Each chained assignment shows or hides a label and its editor together, so exactly
            // one of the two lookups is visible.
            lblCategoria.Visible = _luCategoria.Visible = !fijo;
            lblArticulo.Visible  = _luArticulo.Visible  =  fijo;
            lblCantidad.Text = fijo
                ? "Piezas que lleva cada kit:"
                : "Cantidad de componentes a pedir:";

            // The current value is saved only while the box is enabled; if it is already locked it
            // shows the forced true, and saving that would lose the user's choice. Example: the
            // user unchecks it and switches to fixed, so false is saved and true is shown;
            // switching back restores false.
            if (fijo)
            {
                if (_chkObligatorio.Enabled)
                    _obligatorioAntesDeFijo = _chkObligatorio.Checked;
                _chkObligatorio.Checked = true;
                _chkObligatorio.Enabled = false;
            }
            else if (!_chkObligatorio.Enabled)
            {
                _chkObligatorio.Enabled = true;
                _chkObligatorio.Checked = _obligatorioAntesDeFijo;
            }
        }

        // -------------------------------------------------------------
        // LISTAS
        // -------------------------------------------------------------

        private void FrmEditarKitSlot_Load(object sender, EventArgs e)
        {
            try
            {
                using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
                cnn.Open();

                // These probes must come before LeerSlot, whose SELECT is built from both flags.
                _conFijo   = KitHuecosService.HayColumna(cnn, null, "KitSlots", "IdArticuloFijo");
                _conActivo = KitHuecosService.HayColumna(cnn, null, "KitSlots", "Activo");

                _rgModo.Visible    = _conFijo;
                // The Activo checkbox is offered only when editing; a new slot sends no Activo
                // value at all.
                _chkActivo.Visible = _conActivo && _idSlot != null;

                // The saved slot is read before the article list so its current fixed article,
                // even if inactive, can be passed in and kept selectable.
                var guardado = _idSlot != null ? LeerSlot(cnn, _idSlot.Value) : null;

                CargarCategorias(cnn);
                if (_conFijo)
                    CargarArticulos(cnn, guardado?.IdFijo);

                // Setting the radio value may fire the mode handler and lock the mandatory box;
                // re-enabling it and then setting the stored flag lets the final AplicarModo
                // record that stored flag as the value to restore.
                if (guardado != null)
                {
                    if (guardado.IdFijo != null)
                    {
                        _rgModo.EditValue       = ModoFijo;
                        _luArticulo.EditValue   = guardado.IdFijo.Value;
                    }
                    else
                    {
                        _rgModo.EditValue       = ModoCategoria;
                        _luCategoria.EditValue  = guardado.IdCategoria;
                    }

                    _txtEtiqueta.Text       = guardado.Etiqueta;
                    _spnCantidad.EditValue  = guardado.Cantidad;
                    _chkObligatorio.Enabled = true;
                    _chkObligatorio.Checked = guardado.Obligatorio;
                    _chkActivo.Checked      = guardado.Activo;
                }

                // Applies the mode that was loaded, now with _conFijo known.
                AplicarModo();
            }
            catch (Exception ex)
            {
                // Any failure, including the column probes, is only shown; the form stays open
                // with whatever had already been loaded.
                XtraMessageBox.Show(ex.Message, "Error");
            }
        }

        /// <summary>
        /// Save is wired to the designer's button; the Cancel button closes through its
        /// DialogResult.
        /// </summary>
        private void btnGuardar_Click(object sender, EventArgs e) => Guardar();

        /// <summary>
        /// Lo que hay hoy en la fila del hueco, para llenar la pantalla al editar.
        /// </summary>
        private SlotGuardado? LeerSlot(SqlConnection cnn, int idSlot)
        {
            // When a column is missing, a constant with the same alias stands in its place (no
            // fixed article, active), so the reading code below is the same for both table
            // layouts.
            string colFijo   = _conFijo   ? "IdArticuloFijo"        : "CAST(NULL AS INT) AS IdArticuloFijo";
            string colActivo = _conActivo ? "CAST(Activo AS BIT) AS Activo" : "CAST(1 AS BIT) AS Activo";

            const string sql = "SELECT IdCategoria, Etiqueta, Cantidad, Obligatorio, ";

            // Only the fixed column fragments are concatenated; the slot id travels as a
            // parameter.
            using var cmd = new SqlCommand(sql +
                colFijo + ", " + colActivo +
                " FROM dbo.KitSlots WHERE IdKitSlot=@id", cnn);
            cmd.Parameters.AddWithValue("@id", idSlot);

            using var rd = cmd.ExecuteReader();
            // Returns null when no row has that id, and Load then leaves the designer defaults.
            if (!rd.Read()) return null;

            return new SlotGuardado(
                Convert.ToInt32(rd["IdCategoria"]),
                rd["Etiqueta"]?.ToString() ?? string.Empty,
                Convert.ToInt32(rd["Cantidad"]),
                Convert.ToBoolean(rd["Obligatorio"]),
                rd["IdArticuloFijo"] == DBNull.Value ? null : Convert.ToInt32(rd["IdArticuloFijo"]),
                Convert.ToBoolean(rd["Activo"]));
        }

        private void CargarCategorias(SqlConnection cnn)
        {
            const string sql = @"SELECT IdCategoria, Nombre FROM dbo.Categorias ORDER BY Nombre";

            using var cmd = new SqlCommand(sql, cnn);
            var dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);

            // Every category is listed, unfiltered and sorted by name.
            _luCategoria.Properties.DataSource    = dt;
            _luCategoria.Properties.DisplayMember = "Nombre";
            _luCategoria.Properties.ValueMember   = "IdCategoria";
            _luCategoria.Properties.NullText      = "(elegir)";
            // Clearing first leaves Nombre as the only column in the drop-down.
            _luCategoria.Properties.Columns.Clear();
            _luCategoria.Properties.Columns.Add(
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Categoría", 250));
        }

        /// <summary>
        /// When fijoActual is null, IdArticulo = NULL is never true, so only the first condition
        /// selects rows. ISNULL turns a missing category into 0, which Guardar treats as having
        /// none.
        /// </summary>
        private void CargarArticulos(SqlConnection cnn, int? fijoActual)
        {
            // No se puede poner como fijo el propio kit (sería un ciclo) ni
            // otro kit. Sí entra un artículo inactivo si es justo el que ya
            // está puesto, para poder reabrir el hueco viejo y editarlo.
            const string sql = @"
                SELECT IdArticulo, Clave, Nombre, ISNULL(IdCategoria, 0) AS IdCategoria
                FROM   dbo.Articulos
                WHERE  (ISNULL(Activo,1) = 1 AND ISNULL(EsKit,0) = 0 AND IdArticulo <> @kit)
                   OR  IdArticulo = @actual
                ORDER  BY Nombre";

            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddWithValue("@kit",    _idKit);
            // A null id must go as DBNull.Value; the cast lets both sides of ?? share the type
            // object.
            cmd.Parameters.AddWithValue("@actual", (object?)fijoActual ?? DBNull.Value);

            var dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);

            _luArticulo.Properties.DataSource    = dt;
            _luArticulo.Properties.DisplayMember = "Nombre";
            _luArticulo.Properties.ValueMember   = "IdArticulo";
            _luArticulo.Properties.NullText      = "(elegir)";
            _luArticulo.Properties.Columns.Clear();
            _luArticulo.Properties.Columns.Add(
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Clave", "Clave", 90));
            _luArticulo.Properties.Columns.Add(
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Artículo", 260));
        }

        // -------------------------------------------------------------
        // GUARDAR
        // -------------------------------------------------------------

        private void Guardar()
        {
            // All validation happens before any connection is opened; each failed check returns
            // with a message and writes nothing.
            bool fijo = EsFijo;
            int  idCategoria;
            int? idFijo = null;

            if (fijo)
            {
                if (_luArticulo.EditValue == null || _luArticulo.EditValue == DBNull.Value)
                {
                    XtraMessageBox.Show("Seleccione el artículo fijo.");
                    return;
                }

                // El fijo aporta su propia categoría: el hueco se guarda con
                // la categoría del artículo elegido.
                idFijo = Convert.ToInt32(_luArticulo.EditValue);

                // The category comes from the row already loaded in the lookup's DataTable, not
                // from a fresh query.
                var fila     = _luArticulo.GetSelectedDataRow() as DataRowView;
                object? cat  = fila?["IdCategoria"];
                // Only a positive id counts: a row with IdCategoria 0, from the ISNULL in
                // CargarArticulos, gives null and triggers the warning below.
                int? catFijo = cat != null && cat != DBNull.Value && Convert.ToInt32(cat) > 0
                    ? Convert.ToInt32(cat) : null;

                // Un fijo sin categoría no se guarda: mejor avisar aquí.
                string? alto = MotivoFijoNoGuardable(fila?["Nombre"]?.ToString() ?? _luArticulo.Text, catFijo);
                if (alto != null)
                {
                    XtraMessageBox.Show(this, alto, Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // catFijo is non-null here because MotivoFijoNoGuardable returned null, which it
                // does only for a positive id.
                idCategoria = catFijo!.Value;
            }
            else
            {
                if (_luCategoria.EditValue == null || _luCategoria.EditValue == DBNull.Value)
                {
                    XtraMessageBox.Show("Seleccione una categoría.");
                    return;
                }

                idCategoria = Convert.ToInt32(_luCategoria.EditValue);
            }

            try
            {
                using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
                cnn.Open();
                // The write, the Activo update and the log entry all share this transaction and
                // are committed together.
                using var tx  = cnn.BeginTransaction();

                // The label is trimmed and a null label becomes empty before saving.
                GuardarHueco(cnn, tx, _idKit, _idSlot,
                             idCategoria,
                             (_txtEtiqueta.Text ?? "").Trim(),
                             Convert.ToInt32(_spnCantidad.EditValue),
                             _chkObligatorio.Checked,
                             idFijo,
                             _conFijo,
                             _conActivo && _idSlot != null ? (bool?)_chkActivo.Checked : null);

                tx.Commit();
                // Setting DialogResult closes the modal dialog and reports OK to the caller.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Error");
            }
        }

        /// <summary>
        /// Por qué un componente fijo sin categoría no se puede guardar, o null
        /// si sí se puede. Puro — no toca la base.
        /// </summary>
        internal static string? MotivoFijoNoGuardable(string nombreArticulo, int? idCategoria)
        {
            // Zero and negative ids are treated as missing, so an article whose category read back
            // as 0 is refused with a message naming it.
            if (idCategoria == null || idCategoria.Value <= 0)
                return "El artículo «" + (nombreArticulo ?? string.Empty).Trim() + "» no tiene " +
                       "categoría. Asígnele una en su ficha para usarlo como fijo: la estación de " +
                       "cocina a la que sale se decide por su categoría.";
            return null;
        }

        /// <summary>
        /// Alta o edición de un hueco de kit, reutilizable desde otras pantallas.
        /// </summary>
        /// <param name="activo">
        /// null deja el estado como está; true/false lo fija.
        /// </param>
        internal static int GuardarHueco(SqlConnection cnn, SqlTransaction? tx,
                                         int idKit, int? idSlot,
                                         int idCategoria, string etiqueta,
                                         int cantidad, bool obligatorio,
                                         int? idFijo, bool conFijo,
                                         bool? activo = null)
        {
            // EscribirHueco reads the slot's description before changing it and hands it back
            // through antes.
            int id = EscribirHueco(cnn, tx, idKit, idSlot, idCategoria, etiqueta,
                                   cantidad, obligatorio, idFijo, conFijo, out string? antes);

            // Checks the column again inside the transaction, since callers of this static method
            // don't have the form's flags.
            if (activo != null && KitHuecosService.HayColumna(cnn, tx, "KitSlots", "Activo"))
            {
                using var cmd = new SqlCommand(
                    "UPDATE dbo.KitSlots SET Activo = @a WHERE IdKitSlot = @id", cnn, tx);
                cmd.Parameters.AddWithValue("@a", activo.Value);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }

            // A save that leaves the description unchanged writes no log entry; for a new slot
            // antes is null, so an entry is written whenever DescribirHueco returns text.
            string? ahora = KitHuecosService.DescribirHueco(cnn, tx, id);
            if (antes != ahora)
                KitHuecosService.Bitacora(cnn, tx,
                    idSlot.HasValue ? "Hueco de kit modificado" : "Hueco de kit agregado",
                    "KitSlot", id, KitHuecosService.AntesAhora(antes, ahora));

            return id;
        }

        /// <summary>
        /// El INSERT/UPDATE del hueco a secas, sin levantar nada en la bitácora
        /// (GuardarHueco lo hace con el texto de antes y el de ahora).
        /// </summary>
        private static int EscribirHueco(SqlConnection cnn, SqlTransaction? tx,
                                         int idKit, int? idSlot,
                                         int idCategoria, string etiqueta,
                                         int cantidad, bool obligatorio,
                                         int? idFijo, bool conFijo,
                                         out string? antes)
        {
            // Must run before the UPDATE below so it captures the old state.
            antes = idSlot.HasValue
                ? KitHuecosService.DescribirHueco(cnn, tx, idSlot.Value)
                : null;

            // Un artículo fijo siempre es obligatorio: el cliente no lo elige.
            bool esFijo = conFijo && idFijo != null;
            int  orden  = 0;

            // Sin él, varios huecos nuevos del mismo kit quedan empatados en el
            // mismo número de orden.
            if (idSlot == null)
            {
                // New slots go after the kit's highest order: with existing orders 1, 2 and 5 the
                // new one gets 6, and a kit with no slots starts at 1. Updates leave Orden
                // untouched.
                using var cmdOrden = new SqlCommand(
                    "SELECT ISNULL(MAX(Orden),0) + 1 FROM dbo.KitSlots WHERE IdArticuloKit=@id", cnn, tx);
                cmdOrden.Parameters.AddWithValue("@id", idKit);
                orden = Convert.ToInt32(cmdOrden.ExecuteScalar());
            }

            // These fragments are empty when the column is missing, so the same statement works on
            // either table layout.
            string colFijo = conFijo ? ", IdArticuloFijo=@f" : string.Empty;
            string colFijoIns = conFijo ? ", IdArticuloFijo" : string.Empty;
            string valFijoIns = conFijo ? ", @f" : string.Empty;

            // Both branches return the slot id as a single scalar: OUTPUT INSERTED for the insert,
            // SELECT @id after the update.
            using var cmd = idSlot == null
                ? new SqlCommand($@"
                    INSERT INTO dbo.KitSlots
                        (IdArticuloKit, IdCategoria, Etiqueta, Cantidad, Orden, Obligatorio{colFijoIns})
                    OUTPUT INSERTED.IdKitSlot
                    VALUES (@k, @c, @e, @ca, @or, @o{valFijoIns});", cnn, tx)
                : new SqlCommand($@"
                    UPDATE dbo.KitSlots
                    SET IdCategoria=@c, Etiqueta=@e, Cantidad=@ca, Obligatorio=@o{colFijo}
                    WHERE IdKitSlot=@id;
                    SELECT @id;", cnn, tx);

            cmd.Parameters.AddWithValue("@c",  idCategoria);
            cmd.Parameters.AddWithValue("@e",  etiqueta ?? string.Empty);
            cmd.Parameters.AddWithValue("@ca", cantidad);
            // A fixed slot is stored as mandatory whatever the caller passed, matching the locked
            // checkbox in the form.
            cmd.Parameters.AddWithValue("@o",  esFijo || obligatorio);

            // Un fijo vacío se guarda como NULL: ese hueco deja de contar como fijo.
            if (conFijo)
                cmd.Parameters.AddWithValue("@f", esFijo ? idFijo!.Value : (object)DBNull.Value);

            if (idSlot != null)
                cmd.Parameters.AddWithValue("@id", idSlot.Value);
            else
            {
                cmd.Parameters.AddWithValue("@k",  idKit);
                cmd.Parameters.AddWithValue("@or", orden);
            }

            // The scalar is the inserted or updated IdKitSlot, which GuardarHueco then uses for
            // Activo and the log.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>Estado guardado de un hueco, para llenar la pantalla.</summary>
        private sealed record SlotGuardado(
            int IdCategoria, string Etiqueta, int Cantidad,
            bool Obligatorio, int? IdFijo, bool Activo);
    }
}
