/*
 * Sets up and drives the fiscal and auxiliary parts of the quick article capture form. It covers
 * the SAT lookups for tax object, product key and unit, and an optional tax-scheme selector that
 * fills in the tax object and VAT rate. It also handles the controlled-article data saved inside
 * the caller's transaction, view-only mode, auxiliary unit helpers, composite-cost recalculation
 * and detection of an already existing SKU. Catalog loaders probe tables and columns at run time
 * and use the first name that exists, so one form works against differing schemas.
 * InicializarSelectorEsquemaImpuesto must create the scheme selector before
 * CargarCatalogoEsquemasImpuesto can fill it. CargarClavesSatDeUnidades must load the unit-to-SAT
 * map before ActualizarPistaUnidadSat can show an inherited key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Consultas;

namespace IxriZo.Articulos
{
    public partial class AltaRapidaArticuloFrm : XtraForm
    {
        /// <summary>
        /// Fills the tax-object lookup from a fixed in-memory table. The stored value is the
        /// two-digit key, and the user sees only the description, which repeats that key. The text
        /// editor is hidden, so a value can only be picked from the list.
        /// </summary>
        private void ConfigurarObjetoImpuestoCombo()
        {
            DataTable dtObjetoImp = new DataTable();
            dtObjetoImp.Columns.Add("clave", typeof(string));
            dtObjetoImp.Columns.Add("descripcion", typeof(string));

            // Las descripciones llevan la clave del catálogo SAT (cat_objetoimp)
            // para que el usuario distinga claramente cada opción.
            dtObjetoImp.Rows.Add("01", "01 - No objeto de impuesto");
            dtObjetoImp.Rows.Add("02", "02 - Sí objeto de impuesto");
            dtObjetoImp.Rows.Add("03", "03 - Sí objeto del impuesto y no obligado al desglose");
            dtObjetoImp.Rows.Add("04", "04 - Sí objeto del impuesto y no causa impuesto");
            dtObjetoImp.Rows.Add("06", "06 - Sí objeto del IVA, No traslado IVA");
            dtObjetoImp.Rows.Add("07", "07 - No traslado del IVA, Sí desglose IEPS");
            dtObjetoImp.Rows.Add("08", "08 - No traslado del IVA, No desglose IEPS");

            // PopulateColumns runs after DataSource is set, so it creates both columns and the
            // loop below can hide all but the description.
            lkpObjetoImpuesto.Properties.DataSource = dtObjetoImp;
            lkpObjetoImpuesto.Properties.ValueMember = "clave";
            lkpObjetoImpuesto.Properties.DisplayMember = "descripcion";
            lkpObjetoImpuesto.Properties.NullText = "Seleccione...";
            lkpObjetoImpuesto.Properties.ShowHeader = false;
            lkpObjetoImpuesto.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            lkpObjetoImpuesto.Properties.PopulateColumns();
            // En el desplegable solo se muestra la columna de descripción.
            foreach (DevExpress.XtraEditors.Controls.LookUpColumnInfo col in lkpObjetoImpuesto.Properties.Columns)
                col.Visible = string.Equals(col.FieldName, "descripcion", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the tax-scheme label and lookup and places them on the CFDI tab at fixed
        /// coordinates. A second call returns immediately because the lookup field is already set,
        /// so the controls are never added twice.
        /// </summary>
        private void InicializarSelectorEsquemaImpuesto()
        {
            if (_lkpEsquemaImpuesto != null)
                return;

            _lblEsquemaImpuesto = new DevExpress.XtraEditors.LabelControl
            {
                Location = new Point(20, 254),
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                Size = new Size(120, 22),
                Text = "Esq. impuestos"
            };

            _lkpEsquemaImpuesto = new DevExpress.XtraEditors.LookUpEdit
            {
                Location = new Point(150, 250),
                Size = new Size(720, 28)
            };
            _lkpEsquemaImpuesto.Properties.Buttons.AddRange(new[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _lkpEsquemaImpuesto.Properties.NullText = "Seleccione...";
            _lkpEsquemaImpuesto.Properties.ShowHeader = false;
            _lkpEsquemaImpuesto.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            // The handler ignores sender and arguments and re-reads the lookup's current EditValue
            // inside AplicarEsquemaImpuestoSeleccionado.
            _lkpEsquemaImpuesto.EditValueChanged += (_, _) => AplicarEsquemaImpuestoSeleccionado();

            tabCfdi.Controls.Add(_lblEsquemaImpuesto);
            tabCfdi.Controls.Add(_lkpEsquemaImpuesto);
        }

        /// <summary>
        /// Shows the scheme selector only when the EsquemasImpuesto table exists and the article
        /// columns include a scheme id under one of the four accepted names. Otherwise both
        /// controls stay hidden and nothing is queried. It returns early if
        /// InicializarSelectorEsquemaImpuesto has not created the controls yet.
        /// </summary>
        private void CargarCatalogoEsquemasImpuesto()
        {
            if (_lkpEsquemaImpuesto == null || _lblEsquemaImpuesto == null)
                return;

            bool hayCatalogo = TablaExiste("EsquemasImpuesto", null) && Col(_colsArticulos, "IdEsquemaImpuesto", "id_esquema_impuesto", "EsquemaImpuestoId", "esquema_impuesto_id") != null;
            _lkpEsquemaImpuesto.Visible = hayCatalogo;
            _lblEsquemaImpuesto.Visible = hayCatalogo;

            if (!hayCatalogo)
                return;

            // Clear followed by Merge refills the same DataTable instance, so anything already
            // holding _dtEsquemasImpuesto sees the new rows.
            _dtEsquemasImpuesto.Clear();
            // The three queries cover different column layouts of the scheme catalog; whatever
            // ConsultarConFallback returns is merged in as is.
            _dtEsquemasImpuesto.Merge(ConsultarConFallback(new[]
            {
                "SELECT IdEsquemaImpuesto, Nombre, ObjetoImp, TasaIVA FROM EsquemasImpuesto ORDER BY Nombre",
                "SELECT IdEsquema, Descripcion, ObjetoImp, TasaIVA FROM EsquemasImpuesto ORDER BY Descripcion",
                "SELECT * FROM vw_esquemas_impuestos ORDER BY 1"
            }));

            // These id candidates are the same list AplicarEsquemaImpuestoSeleccionado searches,
            // so the lookup value and the later row search refer to the same column.
            ConfigurarLookup(
                _lkpEsquemaImpuesto,
                _dtEsquemasImpuesto,
                new[] { "IdEsquemaImpuesto", "id_esquema_impuesto", "IdEsquema", "id_esquema", "id" },
                new[] { "Nombre", "nombre", "Descripcion", "descripcion", "Esquema", "esquema" });
        }

        /// <summary>
        /// Copies the selected scheme's tax object and VAT rate into the form. It is skipped while
        /// an article is being loaded, so loaded values are not overwritten. It is also skipped
        /// when nothing is selected or the scheme catalog is empty.
        /// </summary>
        private void AplicarEsquemaImpuestoSeleccionado()
        {
            if (_cargandoArticulo || _lkpEsquemaImpuesto == null)
                return;

            object? editValue = _lkpEsquemaImpuesto.EditValue;
            if (editValue == null || editValue == DBNull.Value || _dtEsquemasImpuesto.Rows.Count == 0)
                return;

            string colPk = EncontrarColumna(_dtEsquemasImpuesto, "IdEsquemaImpuesto", "id_esquema_impuesto", "IdEsquema", "id_esquema", "id");
            if (string.IsNullOrWhiteSpace(colPk))
                return;

            // Single quotes are doubled so the key can sit inside the DataTable filter literal;
            // for example O'X becomes O''X.
            string valorPk = editValue.ToString()?.Replace("'", "''") ?? "0";
            // The key column is converted to string in the filter, so numeric and text keys are
            // both compared with the string form of EditValue; for example, 5 matches '5'.
            var row = _dtEsquemasImpuesto.Select($"CONVERT([{colPk}], 'System.String') = '{valorPk}'").FirstOrDefault();
            if (row == null)
                return;

            // The tax object is changed only when the row yields a non-blank normalized key;
            // otherwise the user's current choice stays.
            string objetoImp = ObtenerObjetoImpuestoNormalizado(GetValue(row, "ObjetoImp", "ObjetoImpuesto", "objeto_imp", "objeto_impuesto"));
            if (!string.IsNullOrWhiteSpace(objetoImp))
                lkpObjetoImpuesto.EditValue = objetoImp;

            // Accepts both fractions and percentages: 0.16 becomes 16 and 16 stays 16. A missing,
            // zero or negative rate leaves txtIVA unchanged.
            decimal tasaIva = GetDecimal(row, 0m, "TasaIVA", "TasaIva", "IVA", "iva");
            if (tasaIva > 0)
                txtIVA.EditValue = tasaIva <= 1 ? (tasaIva * 100) : tasaIva;
        }
        
        /// <summary>
        /// Loads the SAT product/service key catalog and the SAT unit catalog from the separate SAT
        /// database and binds them to searchable lookups. Column names are probed first, so the
        /// queries work whether descriptions are stored as descripcion or nombre. Any error stops
        /// the load at that point and is only logged at debug level.
        /// </summary>
        private void CargarCatalogosSatDesdeFiscales()
        {
            try
            {
                DataTable dtClaveSat = new DataTable();
                DataTable dtUnidadSat = new DataTable();

                using (var cnn = new CFDI.SatDatabase().CreateConnection())
                {
                    cnn.Open();

                    // Prefers descripcion, then nombre, and falls back to descripcion when neither
                    // is found. For example, a table with only nombre yields nombre.
                    string colDescripcion = ColSatExiste(cnn, "sat_claves_prod_serv", "descripcion")
                        ? "descripcion"
                        : (ColSatExiste(cnn, "sat_claves_prod_serv", "nombre") ? "nombre" : "descripcion");
                    // Unit names are tried as nombre, descripcion, then Nombre, with descripcion
                    // as the last default. The chosen column is aliased to nombre, so the lookup
                    // below always binds to nombre.
                    string colUnidad = ColSatExiste(cnn, "sat_unidades", "nombre")
                        ? "nombre"
                        : (ColSatExiste(cnn, "sat_unidades", "descripcion") ? "descripcion"
                            : (ColSatExiste(cnn, "sat_unidades", "Nombre") ? "Nombre" : "descripcion"));

                    using (var cmdClaveSat = new SqlCommand($"SELECT clave, [{colDescripcion}] AS descripcion FROM sat_claves_prod_serv", cnn))
                    using (var da = new SqlDataAdapter(cmdClaveSat)) da.Fill(dtClaveSat);
                    // Product keys are sorted by description in memory through DefaultView and
                    // copied into a new table. The units, by contrast, are ordered by their SQL
                    // query.
                    dtClaveSat.DefaultView.Sort = "descripcion";
                    dtClaveSat = dtClaveSat.DefaultView.ToTable();

                    using (var cmdUnidadSat = new SqlCommand($"SELECT clave, [{colUnidad}] AS nombre FROM sat_unidades ORDER BY [{colUnidad}]", cnn))
                    using (var da = new SqlDataAdapter(cmdUnidadSat)) da.Fill(dtUnidadSat);

                    ConfigurarLookupBuscable(lkpClaveSAT, dtClaveSat, "clave", "clave", "descripcion");
                    ConfigurarLookupBuscable(lkpUnidadSAT, dtUnidadSat, "clave", "clave", "nombre");
                }
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug($"[AltaRapidaArticuloFrm.CatalogosSat] {ex.Message}");
            }
        }

        /// <summary>
        /// Mapa Id de unidad → clave SAT, en una sola consulta.
        /// </summary>
        private void CargarClavesSatDeUnidades()
        {
            // The map is emptied first, so a skipped or failed load leaves no keys rather than
            // stale ones.
            _claveSatPorUnidad.Clear();
            try
            {
                using var cnn = Helpers.SqlConnectionFactory.OpenNew("CargarClavesSatDeUnidades");
                // The table is looked up as Unidades, then as unidades; if neither exists, the map
                // stays empty.
                string? tabla = TablaExisteLocal(cnn, "Unidades") ? "Unidades"
                    : TablaExisteLocal(cnn, "unidades") ? "unidades"
                    : null;
                if (tabla == null) return;
                string? colId = PrimeraColumnaLocal(cnn, tabla, "IdUnidad", "id_unidad", "id");
                string? colClaveSat = PrimeraColumnaLocal(cnn, tabla, "ClaveUnidadSAT", "clave_unidad_sat");
                if (colId == null || colClaveSat == null) return;

                // Table and column names come from the candidate checks above and are aliased to
                // Id and Clave, so the loop reads fixed names whatever the schema uses.
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    $"SELECT [{colId}] AS Id, [{colClaveSat}] AS Clave FROM dbo.[{tabla}]", cnn);
                using var dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    // Rows with a null id are skipped. Keys are trimmed and blank ones dropped, so
                    // a unit without a key has no entry. If an id repeats, the last key read wins.
                    if (dr["Id"] == DBNull.Value) continue;
                    string clave = (dr["Clave"]?.ToString() ?? string.Empty).Trim();
                    if (clave.Length > 0) _claveSatPorUnidad[Convert.ToInt32(dr["Id"])] = clave;
                }
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug($"[AltaRapidaArticuloFrm.ClavesSatUnidades] {ex.Message}");
            }
        }

        /// <summary>
        /// Muestra como pista la clave SAT que se hereda de la unidad
        /// cuando el artículo no tiene una propia.
        /// </summary>
        private void ActualizarPistaUnidadSat()
        {
            try
            {
                object? actual = lkpUnidadSAT.EditValue;
                // Returns at once when the article has its own SAT unit, because the NullText hint
                // only shows on an empty lookup.
                if (actual != null && actual != DBNull.Value && !string.IsNullOrWhiteSpace(actual.ToString())) return;

                string heredada = string.Empty;
                // The output unit takes priority. The input unit is used only when the output
                // lookup's EditValue is null; a DBNull value does not fall through.
                object? idUnidad = lkpUnidadSalida.EditValue ?? lkpUnidadEntrada.EditValue;
                if (idUnidad != null && idUnidad != DBNull.Value
                    && int.TryParse(idUnidad.ToString(), out int id)
                    && _claveSatPorUnidad.TryGetValue(id, out string? clave))
                {
                    heredada = clave;
                }
                // Example: an output unit id 3 mapped to ABC shows "(hereda de la unidad: ABC)".
                // With no selected unit or no mapping, the H87 text is shown instead.
                lkpUnidadSAT.Properties.NullText = heredada.Length > 0
                    ? $"(hereda de la unidad: {heredada})"
                    : "(sin clave: se timbra H87)";
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug($"[AltaRapidaArticuloFrm.PistaUnidadSat] {ex.Message}");
            }
        }

        /// <summary>
        /// Checks for a user table in the dbo schema through OBJECT_ID with type U; any error is
        /// reported as absent.
        /// </summary>
        private static bool TablaExisteLocal(Microsoft.Data.SqlClient.SqlConnection cnn, string tabla)
        {
            try
            {
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the first candidate that exists as a column of dbo.tabla, checking one query per
        /// candidate in the given order. A candidate whose check throws is skipped, and null means
        /// none matched.
        /// </summary>
        private static string? PrimeraColumnaLocal(Microsoft.Data.SqlClient.SqlConnection cnn, string tabla, params string[] candidatos)
        {
            foreach (string c in candidatos)
            {
                try
                {
                    using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                        "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    cmd.Parameters.AddWithValue("@c", c);
                    if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1) return c;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Same COL_LENGTH check as PrimeraColumnaLocal, but used on the SAT connection and without
        /// a dbo prefix, so the table name resolves in the connection's default schema. An error
        /// counts as missing.
        /// </summary>
        private static bool ColSatExiste(SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@t", tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// Switches the form to view-only. Every DevExpress editor in the whole control tree
        /// becomes read-only, Save is hidden and Cancel is relabelled Cerrar. The three grids are
        /// locked separately; the components grid also loses its new-item row, and the
        /// remove-components button is hidden.
        /// </summary>
        private void ConfigurarSoloLectura()
        {
            foreach (var control in ObtenerControles(this))
            {
                if (control is DevExpress.XtraEditors.BaseEdit edit)
                {
                    edit.Properties.ReadOnly = true;
                }
                else if (control is DevExpress.XtraEditors.SimpleButton button)
                {
                    if (button == btnGuardar)
                        button.Visible = false;
                    else if (button == btnCancelar)
                        button.Text = "Cerrar";
                }
            }

            viewPreciosVolumen.OptionsBehavior.Editable = false;
            viewArticulosProveedor.OptionsBehavior.Editable = false;
            viewComponentesCompuestos.OptionsBehavior.Editable = false;
            viewComponentesCompuestos.OptionsView.NewItemRowPosition = DevExpress.XtraGrid.Views.Grid.NewItemRowPosition.None;
            btnQuitarComponentes.Visible = false;
        }

        /// <summary>
        /// Walks the control tree depth first, yielding each control before its descendants, so
        /// editors nested in panels and tab pages are reached.
        /// </summary>
        private static IEnumerable<Control> ObtenerControles(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                yield return control;
                foreach (Control child in ObtenerControles(control))
                    yield return child;
            }
        }

        /// <summary>
        /// Shares ActualizarEstadosCamposAuxiliares with the tare checkbox, so both toggles
        /// recompute the same field states.
        /// </summary>
        private void chkManejaUnidadAuxiliar_CheckedChanged(object sender, EventArgs e)
        {
            ActualizarEstadosCamposAuxiliares();
        }

        /// <summary>
        /// Returns the auxiliary unit's name for saving. It returns DBNull when the option is off,
        /// nothing is selected or no name can be found. The name is taken from the bound row's
        /// Nombre/nombre/Clave/clave column, then from the display text, then from the editor text.
        /// </summary>
        private object ObtenerNombreUnidadAuxiliar()
        {
            if (!chkManejaUnidadAuxiliar.Checked)
                return DBNull.Value;

            object? valor = lkpUnidadAuxiliar.EditValue;
            if (valor == null || valor == DBNull.Value)
                return DBNull.Value;

            string nombre = string.Empty;
            if (lkpUnidadAuxiliar.Properties.DataSource is DataTable unidades)
            {
                string valueMember = lkpUnidadAuxiliar.Properties.ValueMember;
                foreach (DataRow fila in unidades.Rows)
                {
                    // The row is found by comparing its value-member column with EditValue as
                    // case-insensitive strings; the first match ends the scan.
                    if (!string.IsNullOrEmpty(valueMember) && unidades.Columns.Contains(valueMember) &&
                        string.Equals(fila[valueMember]?.ToString(), valor.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (string candidata in new[] { "Nombre", "nombre", "Clave", "clave" })
                        {
                            if (unidades.Columns.Contains(candidata))
                            {
                                nombre = (fila[candidata]?.ToString() ?? string.Empty).Trim();
                                break;
                            }
                        }
                        break;
                    }
                }
            }

            if (string.IsNullOrEmpty(nombre))
                nombre = (lkpUnidadAuxiliar.Properties.GetDisplayText(valor) ?? string.Empty).Trim();

            if (string.IsNullOrEmpty(nombre))
                nombre = (lkpUnidadAuxiliar.Text ?? string.Empty).Trim();

            // A display such as "KG · Kilogramo" keeps only the text after the separator: the
            // index plus 3, the separator's length, gives "Kilogramo".
            int separador = nombre.IndexOf(" · ", StringComparison.Ordinal);
            if (separador >= 0)
                nombre = nombre.Substring(separador + 3).Trim();

            // A blank result is returned as DBNull, never as an empty string.
            return string.IsNullOrEmpty(nombre) ? DBNull.Value : (object)nombre;
        }

        /// <summary>
        /// Selects the first row whose Nombre/nombre/Clave/clave value equals the given name after
        /// trimming, ignoring case. Rows are scanned in table order, and columns in that order
        /// within each row. Nothing changes when no row matches or the source is not a DataTable,
        /// and any exception is swallowed.
        /// </summary>
        private static void PreseleccionarUnidadPorNombre(DevExpress.XtraEditors.LookUpEdit lookup, string nombre)
        {
            try
            {
                if (lookup.Properties.DataSource is not DataTable dt) return;
                string vm = lookup.Properties.ValueMember;
                foreach (DataRow row in dt.Rows)
                {
                    foreach (string col in new[] { "Nombre", "nombre", "Clave", "clave" })
                    {
                        if (!dt.Columns.Contains(col)) continue;
                        if (!string.Equals((row[col]?.ToString() ?? string.Empty).Trim(), nombre, StringComparison.OrdinalIgnoreCase)) continue;
                        lookup.EditValue = row[vm];
                        return;
                    }
                }
            }
            catch { }
        }

        private void chkManejeLote_CheckedChanged(object sender, EventArgs e)
        {
            // The roll option depends on lots: unchecking lots disables it and clears it.
            chkEsTelaPorRollo.Enabled = chkManejeLote.Checked;
            if (!chkManejeLote.Checked)
                chkEsTelaPorRollo.Checked = false;
        }

        private void chkManejaTara_CheckedChanged(object sender, EventArgs e)
        {
            ActualizarEstadosCamposAuxiliares();
        }

        // ---- Articulo Compuesto (kits / producto compuesto) --------------

        private void chkEsCompuesto_CheckedChanged(object sender, EventArgs e)
        {
            // Seeds one row with an empty first value and 1m when the article becomes composite
            // with no components yet. Then it locks the cost field and recalculates it.
            ActualizarVisibilidadPestanaCompuestos();
            if (chkEsCompuesto.Checked && _dtComponentesCompuestos.Rows.Count == 0)
                _dtComponentesCompuestos.Rows.Add(DBNull.Value, 1m);
            AplicarModoCostoCompuesto();
        }

        private void ActualizarVisibilidadPestanaCompuestos()
        {
            // When the tab becomes visible and no page is selected, the general tab is selected so
            // the tab control has an active page.
            tabCompuestos.PageVisible = chkEsCompuesto.Checked;
            if (tabCompuestos.PageVisible && tabControl.SelectedTabPage == null)
                tabControl.SelectedTabPage = tabGeneral;
        }

        // ---- Artículo controlado -------------------------------------------

        private void ActualizarVisibilidadPestanaControlado()
        {
            // The controlled-article checkbox and tab depend only on the pharmacy module setting.
            // The control groups are refiltered on every call.
            bool visible = IxriZo.Configuracion.ModulosConfig.ManejaFarmacia;
            chkRequiereReceta.Visible = visible;
            tabControlado.PageVisible = visible;
            RefiltrarGruposControl();
        }

        private void CargarClasificacionesControladas()
        {
            // Delegates entirely to CargarArbolControl.
            CargarArbolControl();
        }

        /// <summary>
        /// Fills the controlled-article fields from dbo.ArticulosControlados. The batch runs its
        /// SELECT only when the table exists, so with no table or no row for the article the fields
        /// are reset to empty and zero. ISNULL gives the three optional values defaults, so the
        /// conversions never meet DBNull.
        /// </summary>
        private void CargarControlado(int idArticulo)
        {
            try
            {
                using var cnn = Helpers.SqlConnectionFactory.OpenNew("CargarControlado");
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    @"IF OBJECT_ID('dbo.ArticulosControlados','U') IS NOT NULL
                          SELECT TOP 1 IdClasificacion,
                                 ISNULL(MaxUnidadesReceta,0)   AS MaxUnidadesReceta,
                                 ISNULL(RegistroSanitario,'')  AS RegistroSanitario,
                                 ISNULL(ClaveProducto,'')      AS ClaveProducto
                          FROM dbo.ArticulosControlados WHERE IdArticulo=@id;", cnn);
                cmd.Parameters.AddWithValue("@id", idArticulo);
                using var dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    lkpClasificacion.EditValue = dr["IdClasificacion"];
                    spinMaxUnidadesReceta.Value      = Convert.ToInt32(dr["MaxUnidadesReceta"]);
                    txtRegistroSanitario.Text        = dr["RegistroSanitario"].ToString();
                    txtClaveProductoControl.Text     = dr["ClaveProducto"].ToString();
                }
                else
                {
                    lkpClasificacion.EditValue = null;
                    spinMaxUnidadesReceta.Value = 0;
                    txtRegistroSanitario.Text = string.Empty;
                    txtClaveProductoControl.Text = string.Empty;
                }
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug($"[AltaRapida] CargarControlado: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes or removes the controlled-article row inside the caller's transaction. Nothing
        /// changes when the table is missing or the pharmacy module is off. Otherwise a positive
        /// classification is upserted with MERGE, and no classification deletes the row.
        /// </summary>
        private void GuardarControlado(Microsoft.Data.SqlClient.SqlTransaction trx, int idArticulo)
        {
            using (var ck = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN OBJECT_ID('dbo.ArticulosControlados','U') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx))
            {
                if (Convert.ToInt32(ck.ExecuteScalar() ?? 0) == 0) return; // esquema no instalado aún
            }

            bool requiere = chkRequiereReceta.Checked;
            // Only an int EditValue above zero counts as a classification; anything else is
            // treated as none.
            int? idClas = lkpClasificacion.EditValue is int clas && clas > 0 ? clas : (int?)null;

            if (!IxriZo.Configuracion.ModulosConfig.ManejaFarmacia) return;

            int vigente = idClas ?? 0;
            if (vigente > 0)
            {
                // MotivoNoAsignar returns a reason text when this classification cannot be
                // assigned. That text is thrown as InvalidOperationException before anything is
                // written.
                string? choque = IxriZo.Farmacia.GruposControlRepo.MotivoNoAsignar(
                    trx.Connection, trx, idArticulo, vigente, 15000, requiere);
                if (choque != null)
                    throw new InvalidOperationException(choque);
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
MERGE dbo.ArticulosControlados AS t
USING (SELECT @id AS IdArticulo) s ON t.IdArticulo = s.IdArticulo
WHEN MATCHED THEN UPDATE SET IdClasificacion=@clas, RequiereReceta=@rr,
                             MaxUnidadesReceta=@max, RegistroSanitario=@rs, ClaveProducto=@cp
WHEN NOT MATCHED THEN INSERT (IdArticulo, IdClasificacion, RequiereReceta, MaxUnidadesReceta, RegistroSanitario, ClaveProducto, UsuarioAlta)
     VALUES (@id, @clas, @rr, @max, @rs, @cp, @usr);", trx.Connection, trx);
                cmd.Parameters.AddWithValue("@rr", requiere);
                cmd.Parameters.AddWithValue("@id", idArticulo);
                cmd.Parameters.AddWithValue("@clas", idClas ?? 0);
                int max = (int)spinMaxUnidadesReceta.Value;
                // Zero maximum units is stored as NULL. Blank sanitary registry and product key
                // values also become NULL, while non-blank ones are trimmed.
                cmd.Parameters.AddWithValue("@max", max > 0 ? max : DBNull.Value);
                cmd.Parameters.AddWithValue("@rs", string.IsNullOrWhiteSpace(txtRegistroSanitario.Text)     ? DBNull.Value : txtRegistroSanitario.Text.Trim());
                cmd.Parameters.AddWithValue("@cp", string.IsNullOrWhiteSpace(txtClaveProductoControl.Text) ? DBNull.Value : txtClaveProductoControl.Text.Trim());
                // @usr appears only in the INSERT branch, so later updates keep the user who
                // created the row.
                cmd.Parameters.AddWithValue("@usr", Program.UsuarioActual?.Usuario ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
            else
            {
                // With no classification, the row is deleted; the DELETE affects no rows when none
                // exists.
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "DELETE FROM dbo.ArticulosControlados WHERE IdArticulo=@id", trx.Connection, trx);
                cmd.Parameters.AddWithValue("@id", idArticulo);
                cmd.ExecuteNonQuery();
            }
        }

        /// Compuesto bloquea el costo: la UI lo muestra recalculado.
        private void AplicarModoCostoCompuesto()
        {
            // Cost is read-only for composites, whose cost is derived, and in consult mode. Only
            // composites are recalculated.
            bool esCompuesto = chkEsCompuesto.Checked;
            bool esConsulta = _modo == Consultas.ModoCapturaConsulta.Consultar;
            txtCosto.Properties.ReadOnly = esCompuesto || esConsulta;
            if (esCompuesto) RecalcularCostoCompuestoUI();
        }

        /// <summary>
        /// Recomputes the composite cost shown in txtCosto. The flag makes nested calls during the
        /// update return at once. The finally block clears the flag even after an error, which is
        /// only logged.
        /// </summary>
        private void RecalcularCostoCompuestoUI()
        {
            if (!chkEsCompuesto.Checked || _recalculandoCostoCompuesto) return;
            _recalculandoCostoCompuesto = true;
            try
            {
                // Commits any cell still being edited, so the total includes the latest quantity
                // typed.
                viewComponentesCompuestos.PostEditor();
                // Grids are refreshed only when AsegurarCostosDelAlmacen returns true. The
                // components view is refreshed only when no cell editor is open, so an active edit
                // is not disturbed.
                if (AsegurarCostosDelAlmacen())
                {
                    if (!viewComponentesCompuestos.IsEditing)
                        viewComponentesCompuestos.RefreshData();
                    _repoComponente?.View.RefreshData();
                }
                // SeDerivaDeLaReceta chooses the cost source: the summed component costs, or the
                // unit value of CostoProduccion.
                txtCosto.EditValue = Core.Inventario.CostoCompuesto.SeDerivaDeLaReceta(EsProductoTerminadoEnFicha)
                    ? CostoTotalComponentes()
                    : CostoProduccion().Unitario;
                PintarLeyendaCosto();
                viewComponentesCompuestos.UpdateTotalSummary();
                viewComponentesCompuestos.LayoutChanged();
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug($"[AltaRapida] RecalcularCostoCompuestoUI: {ex.Message}");
            }
            finally
            {
                _recalculandoCostoCompuesto = false;
            }
        }

        private void txtSKU_Leave(object sender, EventArgs e)
        {
            // Leaving the SKU box checks whether that code already belongs to an article.
            DetectarArticuloExistente();
        }

        /// <summary>
        /// Switches the form to editing an existing article when the typed SKU already belongs to
        /// one. It is skipped while loading, in consult mode, when the article table has no id
        /// column, or when the SKU is blank.
        /// </summary>
        private void DetectarArticuloExistente()
        {
            if (_cargandoArticulo || _modo == ModoCapturaConsulta.Consultar)
                return;
            if (string.IsNullOrWhiteSpace(Col(_colsArticulos, "IdArticulo", "id_articulo", "id")))
                return;

            string codigo = txtSKU.Text.Trim();
            if (string.IsNullOrWhiteSpace(codigo))
                return;

            var articuloExistente = BuscarArticuloPorCodigo(codigo);
            if (!articuloExistente.HasValue)
                return;

            // Re-entering the SKU of the article already being edited does nothing, so it is not
            // reloaded or announced again.
            if (_idArticuloEdicionActivo.HasValue && _idArticuloEdicionActivo.Value == articuloExistente.Value)
                return;

            // The id is stored before loading, so the next Leave with the same code stops at the
            // check above. TomarHuellaCaptura runs after CargarArticulo, so it captures the loaded
            // values.
            _idArticuloEdicionActivo = articuloExistente.Value;
            CargarArticulo(articuloExistente.Value);
            TomarHuellaCaptura();
            _barra?.Refrescar();
            XtraMessageBox.Show("El artículo ya existe. Se cargó en modo edición.", "Información", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
