/*
 * Builds an add, edit or delete form for any SQL Server table at run time. It reads the table's
 * columns from the system catalog, creates one DevExpress editor per editable column in a
 * two-column or single-column grid, and on accept turns the editors' values into a parameterized
 * INSERT, UPDATE or DELETE against dbo.TableName. A subclass supplies the table, key, entity name,
 * mode (2 deletes, 1 modifies, any other value adds) and record id, and can hide, relabel, restyle
 * or auto-fill columns through the virtual hooks. OnLoad fixes the order: first the layout for the
 * mode, then the metadata, the resolved key, the editors and, for modify or delete, the current
 * row. Two case-insensitive dictionaries keyed by column name, _columnMeta for every column and
 * _inputs for the rendered ones, are shared by loading, reading and saving. Input errors and
 * duplicate-key or foreign-key errors become warnings that leave the form open for another try.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;

namespace IxriZo
{
    /// <summary>
    /// Subclasses must return stable values from the abstract properties: Mode and EntityId are
    /// read in OnLoad and again when saving, and TableName is placed into every generated
    /// statement.
    /// </summary>
    public abstract class DynamicTableModForm : XtraForm
    {
        /// <summary>
        /// Next free cell in tlpCampos for AddInputControl; _nextCol is 0 or 1 in the two-column
        /// grid and stays 0 in single-column mode.
        /// </summary>
        private int _nextRow;
        private int _nextCol;

        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// pnlCampos scrolls the auto-sizing grid tlpCampos, which receives one field host per
        /// editor; pnlAcciones holds the Cancelar and Aceptar buttons.
        /// </summary>
        private XtraScrollableControl pnlCampos;
        private TableLayoutPanel tlpCampos;
        private PanelControl pnlAcciones;
        private FlowLayoutPanel flpAcciones;
        private SimpleButton btnCancelar;
        private SimpleButton btnAceptar;

        /// <summary>
        /// Placed inside [dbo].[...] in the generated SQL and passed by name to the catalog query
        /// in GetColumns.
        /// </summary>
        protected abstract string TableName { get; }
        protected abstract string PrimaryKeyColumn { get; }
        protected abstract string EntityName { get; }
        /// <summary>
        /// 2 deletes, 1 modifies and any other value adds; it picks the title, the button, whether
        /// the row is loaded and which statement Guardar runs.
        /// </summary>
        protected abstract int Mode { get; }
        /// <summary>
        /// Required for modes 1 and 2: LoadMetadataAndData warns and closes when it is null, and
        /// UpdateRecord and DeleteRecord throw.
        /// </summary>
        protected abstract int? EntityId { get; }

        /// <summary>
        /// Returns the configured PrimaryKeyColumn until LoadMetadataAndData stores the resolved
        /// name in _pk; every WHERE clause reads it after that.
        /// </summary>
        private string Pk
        {
            get { return !string.IsNullOrEmpty(_pk) ? _pk : PrimaryKeyColumn; }
        }

        /// <summary>
        /// Resuelve la PK real de la tabla. Busca por nombre configurado y, si
        /// no aparece, por una columna de tipo identidad, después por una que
        /// empiece con "Id", y finalmente usa la primera columna del resultset.
        /// </summary>
        private string ResolverPk(List<ColumnMeta> columns)
        {
            // Worked case: configured "id" and columns [clave, IdCategoria, nombre] with no
            // identity; the first two loops find nothing and the third returns "IdCategoria".
            foreach (ColumnMeta col in columns)
            {
                // The match ignores case but returns the catalog's spelling, so the SQL uses the
                // table's own casing.
                if (string.Equals(col.Name, PrimaryKeyColumn, StringComparison.OrdinalIgnoreCase))
                    return col.Name;
            }

            foreach (ColumnMeta col in columns)
            {
                if (col.IsIdentity)
                    return col.Name;
            }

            foreach (ColumnMeta col in columns)
            {
                if (col.Name.StartsWith("Id", StringComparison.OrdinalIgnoreCase))
                    return col.Name;
            }

            // An empty list, as when the table is not found in the catalog, keeps the configured
            // name.
            return columns.Count > 0 ? columns[0].Name : PrimaryKeyColumn;
        }

        /// <summary>
        /// Rendered columns only, in catalog column order, each mapped to its editor;
        /// LoadCurrentValues and ReadValues walk it, so a column reaches the SQL only through an
        /// editor here or a hook.
        /// </summary>
        readonly Dictionary<string, Control> _inputs =
            new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every column of the table, including identity, computed, key and hidden ones, so
        /// HasColumn and TrySetValue also work on columns without an editor.
        /// </summary>
        readonly Dictionary<string, ColumnMeta> _columnMeta =
            new Dictionary<string, ColumnMeta>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Empty until ResolverPk runs; Pk falls back to PrimaryKeyColumn meanwhile.
        /// </summary>
        string _pk = "";

        protected DynamicTableModForm()
        {
            InitializeComponent();
        }

        /// <summary>Tipo de la entidad para mensajería ("modificar categoría").</summary>
        private string Entidad
        {
            get { return this.EntityName.ToLowerInvariant(); }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Must run before any field is placed, because AddInputControl reads
            // tlpCampos.ColumnCount to decide between one and two columns.
            PrepararSegunModo();

            try
            {
                LoadMetadataAndData();
            }
            catch (Exception ex)
            {
                // Any failure while reading metadata, lookups or the row, including the not-found
                // exception from LoadCurrentValues, is reported and the form closes instead of
                // showing a partial capture.
                Diagnostico.ErroresUi.Mostrar(this, GetType().Name + ".Load",
                    "No se pudo abrir la captura de " + Entidad + ".", ex);
                Close();
            }
        }

        private void PrepararSegunModo()
        {
            // Only Mode decides the title and button text; values other than 1 and 2 read as add.
            Text = Mode == 2 ? "Eliminar " + EntityName
                   : Mode == 1 ? "Modificar " + EntityName
                   : "Agregar " + EntityName;

            btnAceptar.Text = Mode == 2 ? "Eliminar" : "Guardar";

            if (Mode == 2)
                IxriZo.Ventas.TemaTouch.AccionPeligrosa(btnAceptar);
            else
                IxriZo.Ventas.TemaTouch.AccionPrincipal(btnAceptar);

            // Replaces the two 50% columns set in InitializeComponent with one 100% column.
            if (UseSingleColumnLayout)
            {
                tlpCampos.ColumnStyles.Clear();
                tlpCampos.ColumnCount = 1;
                tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            }
        }

        private void BtnAceptar_Click(object sender, EventArgs e)
        {
            Guardar();
        }

        private void BtnCancelar_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void LoadMetadataAndData()
        {
            // Catalog order by column_id sets both the field order on screen and the column order
            // of the INSERT.
            List<ColumnMeta> columns = GetColumns(TableName);

            _pk = ResolverPk(columns);

            foreach (ColumnMeta col in columns)
            {
                // Stored before any filtering so _columnMeta keeps every column.
                _columnMeta[col.Name] = col;

                // SQL Server produces identity and computed values, so these columns get no editor
                // and are never sent.
                if (col.IsIdentity || col.IsComputed)
                    continue;

                // The key is left out even when it is not identity, since it is only used in
                // WHERE; the comparison uses the Pk resolved a few lines above.
                if (string.Equals(col.Name, Pk, StringComparison.OrdinalIgnoreCase))
                    continue;

                // created_at and updated_at never get an editor; only ApplyAutomaticValues could
                // still put them in the statement.
                if (IsAuditColumn(col.Name))
                    continue;

                // The hook only sees columns that passed the identity, computed, key and audit
                // filters.
                if (!ShouldRenderColumn(col.Name, col.SqlType, col.IsNullable, col.HasDefault))
                    continue;

                AddInputControl(col);
            }

            if (Mode == 1 || Mode == 2)
            {
                if (EntityId == null)
                {
                    // Sin id no hay registro que cargar: se anuncia y se sale, en
                    // vez de mostrar el formulario vacío.
                    XtraMessageBox.Show(this,
                        "No se indicó qué registro de " + Entidad + " se va a " +
                            (Mode == 2 ? "eliminar" : "modificar") + ". " +
                            "Elija el registro en la lista y vuelva a intentarlo.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Close();
                    return;
                }

                // Runs after every editor exists, because LoadCurrentValues fills the controls
                // found in _inputs.
                LoadCurrentValues(EntityId.Value);
            }

            if (Mode == 2)
            {
                // In delete mode the loaded values stay visible but cannot be edited; DeleteRecord
                // never reads the editors.
                foreach (Control ctl in _inputs.Values)
                    ctl.Enabled = false;
            }
        }

        static bool IsAuditColumn(string name)
        {
            // Case-insensitive, so CREATED_AT is skipped as well.
            return string.Equals(name, "created_at", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "updated_at", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Subclass hooks; each default leaves the generic behavior unchanged.
        /// </summary>
        protected virtual bool UseSingleColumnLayout => false;
        /// <summary>
        /// Returning false means the column gets no editor and is not written by insert or update.
        /// </summary>
        protected virtual bool ShouldRenderColumn(string columnName, string sqlType, bool isNullable, bool hasDefault) => true;
        /// <summary>
        /// Null or whitespace falls back to the text generated by BuildFriendlyLabel.
        /// </summary>
        protected virtual string GetCustomLabel(string columnName) => null;
        /// <summary>
        /// Called after the editor is created and before it is placed; CreateFieldHost then resets
        /// Dock and Height on every editor except a CheckEdit, so only other properties survive.
        /// </summary>
        protected virtual void CustomizeInputControl(string columnName, Control control) { }
        /// <summary>
        /// Gets the values read from the editors just before the SQL is built; keys added or
        /// removed here become or stop being columns of the INSERT or SET list. isInsert is true
        /// for add and false for modify.
        /// </summary>
        protected virtual void ApplyAutomaticValues(Dictionary<string, object> values, bool isInsert) { }
        /// <summary>
        /// Campo cuyo valor NO se sabe en caja (p. ej. el PIN de un empleado): al modificar
        /// el registro, si se deja vacío se conserva el valor guardado en vez de poner uno
        /// vacío o en blanco.
        /// </summary>
        protected virtual bool ConservarSiVacioAlEditar(string columnName) => false;

        /// <summary>
        /// Case-insensitive test over every catalog column, including those without an editor.
        /// </summary>
        protected bool HasColumn(string columnName)
            => _columnMeta.Keys.Any(c => string.Equals(c, columnName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Stores under the catalog's spelling so the SQL column and its parameter use it. Example:
        /// TrySetValue(values, "ACTIVO", true) on a table with column Activo sets values["Activo"]
        /// = true; an unknown column returns false and leaves values unchanged.
        /// </summary>
        protected bool TrySetValue(Dictionary<string, object> values, string columnName, object value)
        {
            string matched = _columnMeta.Keys.FirstOrDefault(c => string.Equals(c, columnName, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(matched)) return false;
            values[matched] = value;
            return true;
        }

        /// <summary>
        /// Returns null both when the key is absent and when its stored value is null.
        /// </summary>
        protected object GetValue(Dictionary<string, object> values, string columnName)
        {
            string matched = values.Keys.FirstOrDefault(c => string.Equals(c, columnName, StringComparison.OrdinalIgnoreCase));
            return string.IsNullOrWhiteSpace(matched) ? null : values[matched];
        }

        /// <summary>
        /// Marks a user input error; Guardar shows its message as a warning without logging it.
        /// </summary>
        private sealed class CapturaInvalidaException : Exception
        {
            public CapturaInvalidaException(string mensaje) : base(mensaje) { }
        }

        /// <summary>
        /// One lookup row; Value is null for the "(Sin seleccionar)" entry.
        /// </summary>
        private class LookupItem
        {
            public object Value { get; set; }
            public string Text { get; set; } = string.Empty;
        }

        /// <summary>
        /// One row from GetColumns; RefTable and RefColumn stay null when the column is not in a
        /// foreign key.
        /// </summary>
        private class ColumnMeta
        {
            public string Name { get; set; } = string.Empty;
            public string SqlType { get; set; } = string.Empty;
            public bool IsNullable { get; set; }
            public bool IsIdentity { get; set; }
            public bool IsComputed { get; set; }
            public bool HasDefault { get; set; }
            public string RefTable { get; set; }
            public string RefColumn { get; set; }
        }

        private void AddInputControl(ColumnMeta col)
        {
            // The hook may change the editor before placement, and the wide check below sees the
            // editor after it.
            Control input = CreateInputControl(col);
            CustomizeInputControl(col.Name, input);

            // Only a MemoEdit spans both columns and gets the taller host.
            bool wideControl = input is MemoEdit;
            bool singleColumn = UseSingleColumnLayout || tlpCampos.ColumnCount == 1;
            PanelControl fieldHost = CreateFieldHost(BuildFriendlyLabel(col), input, wideControl);

            // Single column: every field takes its own row at column 0.
            if (singleColumn)
            {
                EnsureGridRow(_nextRow);
                tlpCampos.Controls.Add(fieldHost, 0, _nextRow);
                _inputs[col.Name] = input;
                _nextRow++;
                _nextCol = 0;
                return;
            }

            // Example: a text field at (0,0) sets _nextCol to 1; a following memo moves to row 1,
            // spans both columns and leaves (1,0) empty; the next field then starts at (0,2).
            if (wideControl)
            {
                if (_nextCol != 0)
                {
                    _nextRow++;
                    _nextCol = 0;
                }

                EnsureGridRow(_nextRow);
                tlpCampos.Controls.Add(fieldHost, 0, _nextRow);
                tlpCampos.SetColumnSpan(fieldHost, 2);

                _nextRow++;
            }
            else
            {
                // Normal fields fill left then right: column 0 moves on to column 1 of the same
                // row, and column 1 wraps to column 0 of the next row.
                EnsureGridRow(_nextRow);
                tlpCampos.Controls.Add(fieldHost, _nextCol, _nextRow);

                if (_nextCol == 0)
                {
                    _nextCol = 1;
                }
                else
                {
                    _nextCol = 0;
                    _nextRow++;
                }
            }

            // Key casing is the catalog's; the dictionary ignores case on lookup.
            _inputs[col.Name] = input;
        }

        private void EnsureGridRow(int rowIndex)
        {
            // Adds one AutoSize row style per new row so each row takes the height of its field
            // host.
            while (tlpCampos.RowCount <= rowIndex)
            {
                tlpCampos.RowCount++;
                tlpCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
        }

        private static PanelControl CreateFieldHost(string labelText, Control input, bool wide)
        {
            // Fixed host height, 126 for a memo and 86 otherwise, leaves room for the label above
            // an 80 or 28 pixel editor.
            PanelControl host = new PanelControl
            {
                BorderStyle = BorderStyles.NoBorder,
                Margin = new Padding(6),
                Padding = new Padding(4, 8, 4, 0),
                Dock = DockStyle.Fill,
                Height = wide ? 126 : 86
            };

            LabelControl lbl = new LabelControl
            {
                Text = labelText,
                Dock = DockStyle.Top,
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Padding = new Padding(0, 0, 0, 6)
            };

            // The checkbox caption would repeat the label, so it is cleared; the FlowLayoutPanel
            // keeps the box at its 140 pixel width instead of docking it across the cell.
            if (input is CheckEdit chk)
            {
                chk.Text = string.Empty;
                chk.Width = 140;
                chk.Margin = new Padding(0);

                FlowLayoutPanel pnlChk = new FlowLayoutPanel
                {
                    Dock = DockStyle.Top,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    WrapContents = false,
                    Margin = new Padding(0),
                    Padding = new Padding(0)
                };
                pnlChk.Controls.Add(chk);
                host.Controls.Add(pnlChk);
            }
            else
            {
                input.Dock = DockStyle.Top;
                input.Height = wide ? 80 : 28;
                host.Controls.Add(input);
            }

            // Added last on purpose: docking lays out the last added control first, so the label
            // takes the top edge and the input sits under it.
            host.Controls.Add(lbl);
            return host;
        }

        private string BuildFriendlyLabel(ColumnMeta col)
        {
            string custom = GetCustomLabel(col.Name);
            if (!string.IsNullOrWhiteSpace(custom))
                return custom + (col.IsNullable || col.HasDefault || (Mode == 1 && ConservarSiVacioAlEditar(col.Name)) ? "" : " *");

            string name = col.Name;

            // Foreign key label from the referenced table: categoria_id pointing at categorias
            // gives Categoria.
            if (name.EndsWith("_id", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(col.RefTable))
            {
                name = HumanizeIdentifier(ToSingular(col.RefTable));
            }
            else
            {
                // Matches whole column names only; it also restores what HumanizeIdentifier would
                // lose, so sku shows as SKU instead of Sku and descripcion gets its accent.
                Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["fecha"] = "Fecha",
                    ["nombre"] = "Nombre",
                    ["descripcion"] = "Descripción",
                    ["codigo"] = "Código",
                    ["clave"] = "Clave",
                    ["sku"] = "SKU",
                    ["activo"] = "Activo",
                    ["costo"] = "Costo",
                    ["subtotal"] = "Subtotal",
                    ["total"] = "Total",
                    ["impuesto"] = "Impuesto",
                    ["estado"] = "Estado"
                };

                if (map.TryGetValue(name, out string pretty))
                    name = pretty;
                else
                    name = HumanizeIdentifier(name);
            }

            // Required means not nullable and without a default, the same test GetControlValue
            // applies when saving.
            return name + (col.IsNullable || col.HasDefault ? "" : " *");
        }

        private Control CreateInputControl(ColumnMeta col)
        {
            // A lookup wins over the type-based editors, so a foreign key column gets a list
            // whatever its SQL type.
            if (TryCreateLookupControl(col, out Control lookupControl))
                return lookupControl;

            // The catalog type name, such as nvarchar or decimal, without length or precision.
            string sqlType = col.SqlType.ToLowerInvariant();

            if (sqlType == "bit")
                return new CheckEdit();

            // Every date-like type, date included, shows and edits date plus time as yyyy-MM-dd
            // HH:mm:ss.
            if (sqlType == "date" || sqlType == "datetime" || sqlType == "datetime2" || sqlType == "smalldatetime")
            {
                DateEdit dt = new DateEdit();
                dt.Properties.DisplayFormat.FormatString = "yyyy-MM-dd HH:mm:ss";
                dt.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
                dt.Properties.EditFormat.FormatString = "yyyy-MM-dd HH:mm:ss";
                dt.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
                dt.Properties.Mask.EditMask = "yyyy-MM-dd HH:mm:ss";
                dt.Properties.CalendarTimeEditing = DevExpress.Utils.DefaultBoolean.True;
                dt.Properties.CalendarView = DevExpress.XtraEditors.Repository.CalendarView.Vista;
                dt.Properties.VistaDisplayMode = DevExpress.Utils.DefaultBoolean.False;
                return dt;
            }

            if (sqlType == "time")
            {
                TimeEdit te = new TimeEdit();
                te.Properties.Mask.EditMask = "HH:mm:ss";
                return te;
            }

            // Matches text and ntext.
            if (sqlType.Contains("text"))
                return new MemoEdit();

            // Every other type, numbers included, gets a TextEdit; GetControlValue parses its text
            // by SqlType when saving.
            return new TextEdit();
        }

        /// <summary>
        /// A non-null result replaces the catalog-based lookup for the column when its RefTable
        /// exists; its DisplayColumn is used as given.
        /// </summary>
        protected virtual (string RefTable, string RefColumn, string DisplayColumn)? GetLookupOverride(string columnName)
            => null;

        private bool TryCreateLookupControl(ColumnMeta col, out Control control)
        {
            control = null;

            string refTable = col.RefTable;
            string refColumn = col.RefColumn;
            var lookupOverride = GetLookupOverride(col.Name);
            // Each TableExists and ColumnExists call opens its own connection and runs its own
            // query, so resolving one lookup can take several round-trips.
            if (lookupOverride != null && TableExists(lookupOverride.Value.RefTable))
            {
                var override_items = GetLookupItems(lookupOverride.Value.RefTable, lookupOverride.Value.RefColumn,
                    lookupOverride.Value.DisplayColumn, col.IsNullable);
                control = BuildLookUpEdit(override_items, col.IsNullable);
                return true;
            }

            // Without a declared foreign key, an _id column guesses its table by adding s:
            // categoria_id tries categorias.
            if (string.IsNullOrWhiteSpace(refTable) && col.Name.EndsWith("_id", StringComparison.OrdinalIgnoreCase))
            {
                string plural = col.Name.Substring(0, col.Name.Length - 3) + "s";
                if (TableExists(plural))
                    refTable = plural;
            }

            if (string.IsNullOrWhiteSpace(refTable) || !TableExists(refTable))
                return false;

            // Key guess for the referenced table: id when present, otherwise Id plus the
            // PascalCase singular, so categorias gives IdCategoria; null when neither exists.
            if (string.IsNullOrWhiteSpace(refColumn))
            {
                refColumn = ColumnExists(refTable, "id")
                    ? "id"
                    : "Id" + ToPascalCase(ToSingular(refTable));

                if (!ColumnExists(refTable, refColumn))
                    refColumn = null;
            }

            // Any missing piece returns false, and CreateInputControl falls back to a type-based
            // editor.
            if (string.IsNullOrWhiteSpace(refColumn))
                return false;

            // Without a usable display column there is nothing to show in the list, so no lookup
            // is built.
            string displayColumn = GetPreferredDisplayColumn(refTable);
            if (string.IsNullOrWhiteSpace(displayColumn))
                return false;

            var items = GetLookupItems(refTable, refColumn, displayColumn, col.IsNullable);
            control = BuildLookUpEdit(items, col.IsNullable);
            return true;
        }

        private static LookUpEdit BuildLookUpEdit(List<LookupItem> items, bool isNullable)
        {
            var lookUp = new LookUpEdit();
            // Binds by property name: Text is shown and Value becomes EditValue, which ReadValues
            // sends as the column value.
            lookUp.Properties.DataSource = items;
            lookUp.Properties.DisplayMember = nameof(LookupItem.Text);
            lookUp.Properties.ValueMember = nameof(LookupItem.Value);
            lookUp.Properties.Columns.Clear();
            lookUp.Properties.Columns.Add(new LookUpColumnInfo(nameof(LookupItem.Text), string.Empty));
            lookUp.Properties.ShowHeader = false;
            lookUp.Properties.ShowFooter = false;
            // Nullable columns show "(Sin seleccionar)" when nothing is chosen; required ones stay
            // blank.
            lookUp.Properties.NullText = isNullable ? "(Sin seleccionar)" : string.Empty;
            // The text box is disabled, so only listed items can be picked.
            lookUp.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            return lookUp;
        }

        private List<LookupItem> GetLookupItems(string table, string pkColumn, string displayColumn, bool includeNull)
        {
            // Rows come from the referenced table sorted by the display column; a null id becomes
            // a null value and a null name shows as "(Sin nombre)".
            string sql = $@"
SELECT [{pkColumn}] AS IdValue, [{displayColumn}] AS TextValue
FROM [dbo].[{table}]
ORDER BY [{displayColumn}]";

            using var cn = Helpers.SqlConnectionFactory.OpenNew("GetLookupItems");
            using var cmd = new SqlCommand(sql, cn);
            using var dr = cmd.ExecuteReader();

            List<LookupItem> result = new List<LookupItem>();

            // A leading null item lets a nullable column be cleared.
            if (includeNull)
            {
                result.Add(new LookupItem
                {
                    Value = null,
                    Text = "(Sin seleccionar)"
                });
            }

            while (dr.Read())
            {
                result.Add(new LookupItem
                {
                    Value = dr["IdValue"] == DBNull.Value ? null : dr["IdValue"],
                    Text = dr["TextValue"] == DBNull.Value ? "(Sin nombre)" : Convert.ToString(dr["TextValue"], CultureInfo.InvariantCulture) ?? "(Sin nombre)"
                });
            }

            return result;
        }

        private string GetPreferredDisplayColumn(string table)
        {
            // The first name that exists in the table wins; id is the last resort, and null
            // disables the lookup.
            string[] preferred = { "nombre", "descripcion", "razon_social", "codigo", "clave", "sku", "folio" };

            foreach (string col in preferred)
            {
                if (ColumnExists(table, col))
                    return col;
            }

            if (ColumnExists(table, "id"))
                return "id";

            return null;
        }

        private void LoadCurrentValues(int id)
        {
            // Reads the whole row, then takes only the rendered columns by name.
            string sql = $"SELECT * FROM [dbo].[{TableName}] WHERE [{Pk}] = @id";

            using var cn = Helpers.SqlConnectionFactory.OpenNew("LoadCurrentValues");
            using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@id", id);
            using var dr = cmd.ExecuteReader();

            if (!dr.Read())
                // El formulario no puede cerrarse desde aquí; escalar como
                // excepción para que OnLoad la muestre y cierre el formulario.
                throw new InvalidOperationException(
                    "No se encontró el registro " + id + " en la tabla " + TableName +
                    ": pudo haberse eliminado desde otra caja.");

            foreach (KeyValuePair<string, Control> pair in _inputs)
            {
                string colName = pair.Key;
                // DBNull becomes null, so SetControlValue leaves that editor at its default.
                object value = dr[colName];
                ColumnMeta meta = _columnMeta[colName];
                SetControlValue(pair.Value, meta, value == DBNull.Value ? null : value);
            }
        }

        private void SetControlValue(Control ctl, ColumnMeta meta, object value)
        {
            // Null leaves the control as created: unchecked, empty date, no selection or blank
            // text.
            if (value == null)
                return;

            // Order matters: DevExpress DateEdit, TimeEdit, LookUpEdit and MemoEdit all derive
            // from TextEdit, so the TextEdit branch has to come last.
            if (ctl is CheckEdit chk)
            {
                chk.Checked = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                return;
            }

            if (ctl is DateEdit dt)
            {
                dt.EditValue = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                return;
            }

            if (ctl is TimeEdit te)
            {
                // A time column reaches here as the reader's TimeSpan and is assigned as is.
                te.EditValue = value;
                return;
            }

            if (ctl is LookUpEdit lu)
            {
                // Matched against LookupItem.Value from the list bound in BuildLookUpEdit.
                lu.EditValue = value;
                return;
            }

            if (ctl is MemoEdit memo)
            {
                memo.Text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                return;
            }

            if (ctl is TextEdit txt)
                txt.Text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private void Guardar()
        {
            try
            {
                // The same mode values as PrepararSegunModo: 2 deletes, 1 modifies, anything else
                // adds.
                if (Mode == 2)
                    DeleteRecord();
                else if (Mode == 1)
                    UpdateRecord();
                else
                    InsertRecord();

                // Only a successful statement closes the form; each catch below leaves it open so
                // the user can correct and retry.
                Close();
            }
            catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
            {
                // 2601 and 2627 are SQL Server's duplicate-key errors for a unique index and a
                // unique constraint, in any mode.
                XtraMessageBox.Show(this, TraducirErrorSql(ex), Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (SqlException ex) when (Mode == 2 && ex.Number == 547)
            {
                // 547 = violación de clave foránea: el registro se está usando
                // en otras tablas y borrarlo rompería datos hermanos. Se queda
                // en bitácora para poder ver a qué se refiere la base.
                Diagnostico.ErroresUi.Registrar(GetType().Name + ".Guardar", ex);
                // The hint depends on whether the table has an Activo column, checked against
                // every catalog column.
                XtraMessageBox.Show(this,
                    "No se puede eliminar este registro de " + Entidad + ": ya se usó " +
                    "en otros registros o documentos, y borrarlo los dejaría sin su " +
                    "referencia." + Environment.NewLine + Environment.NewLine +
                    (HasColumn("Activo")
                        ? "Si ya no se va a usar, desmarque «Activo» al modificarlo."
                        : "Si necesita retirarlo, comuníquelo a soporte."),
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (CapturaInvalidaException invalida)
            {
                // Error del cajero, no del programa: no se registra en bitácora.
                XtraMessageBox.Show(this, invalida.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Everything else lands here, including 547 during add or modify, since the filter
                // above limits it to delete mode.
                string accion = Mode == 2 ? "eliminar" :
                    (Mode == 1 ? "modificar" : "agregar");
                Diagnostico.ErroresUi.Mostrar(this, GetType().Name + ".Guardar",
                    "No se pudo " + accion + " el registro de " + Entidad + ".", ex);
            }
        }

        /// <summary>
        /// Convierte 2601/2627 en un mensaje entendible, con el campo y el valor
        /// repetidos cuando se pueden obtener.
        /// </summary>
        private string TraducirErrorSql(SqlException ex)
        {
            // Other error numbers pass the server message through unchanged.
            if (ex.Number != 2601 && ex.Number != 2627)
                return ex.Message;

            string campo = ResolverCampoDeRestriccion(ex.Message);
            string valor = ExtraerValorDuplicado(ex.Message);

            // Example: EntityName Producto, campo "clave" and valor "A-01" give "Ya existe otro
            // producto con ese clave: «A-01»."; a field text ending in s switches ese to esos.
            string inicio = campo != null
                ? "Ya existe otro " + EntityName.ToLowerInvariant() + " con " +
                    (campo.EndsWith("s") ? "esos" : "ese") + " " + campo
                : "Ya existe otro " + EntityName.ToLowerInvariant() + " con ese dato";

            if (valor != null)
                return inicio + ": «" + valor + "».\n\nCambie ese dato y vuelva a guardar.";

            return inicio + ".\n\nCambie el dato repetido y vuelva a guardar.";
        }

        /// <summary>
        /// Nombre del campo a partir del índice UNIQUE que chocó: se consultan sus
        /// columnas en el catálogo y se muestran con su etiqueta.
        /// </summary>
        private string ResolverCampoDeRestriccion(string mensaje)
        {
            try
            {
                // Takes the first single-quoted name in the server message and looks it up as an
                // index name; a message without quotes, an unknown name or any error returns null,
                // and TraducirErrorSql then says "ese dato".
                Match m = Regex.Match(mensaje, "'([^']+)'");
                if (!m.Success) return null;

                string indice = m.Groups[1].Value;
                using var cn = Helpers.SqlConnectionFactory.OpenNew("ResolverCampoDeRestriccion");
                using var cmd = new SqlCommand(@"
SELECT c.name
  FROM sys.indexes i
  JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
  JOIN sys.columns       c  ON c.object_id  = i.object_id AND c.column_id = ic.column_id
 WHERE i.name = @r
 ORDER BY ic.key_ordinal", cn);
                // The name from the message is passed as a parameter, not joined into the SQL
                // text.
                cmd.Parameters.AddWithValue("@r", indice);

                var columnas = new List<string>();
                using (var dr = cmd.ExecuteReader())
                    while (dr.Read()) columnas.Add(dr.GetString(0));

                if (columnas.Count == 0) return null;

                // Each index column shows its custom label, else its generated label when the
                // table has that column, else its raw name; several columns join with +, such as
                // clave + sucursal.
                IEnumerable<string> etiquetas = columnas.Select(col =>
                {
                    string v = GetCustomLabel(col);
                    if (v == null && _columnMeta.TryGetValue(col, out var meta))
                        v = BuildFriendlyLabel(meta);
                    return v ?? col;
                });

                return string.Join(" + ", etiquetas).ToLowerInvariant();
            }
            catch { return null; }
        }

        private static string ExtraerValorDuplicado(string mensaje)
        {
            // Reads the text in parentheses after "duplicate key value is": for "The duplicate key
            // value is (A-01)." it returns A-01, and it returns null when the message does not
            // match.
            Match valor = Regex.Match(mensaje, @"duplicate key value is \(([^)]*)\)");
            return valor.Success ? valor.Groups[1].Value.Trim() : null;
        }

        private Dictionary<string, object> ReadValues()
        {
            // Keyed case-insensitively so GetValue, TrySetValue and ApplyAutomaticValues find
            // columns however they are spelled.
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            foreach (KeyValuePair<string, Control> pair in _inputs)
            {
                string colName = pair.Key;
                ColumnMeta meta = _columnMeta[colName];

                // Editar: un campo que se conserva si se deja vacío no se manda;
                // si se escribe uno nuevo, entonces sí se manda.
                if (Mode == 1 && ConservarSiVacioAlEditar(colName) &&
                    pair.Value is TextEdit teVacio && string.IsNullOrWhiteSpace(teVacio.Text))
                    continue;

                // A CapturaInvalidaException here stops the whole read, so no statement runs with
                // a partial set of values.
                values[colName] = GetControlValue(pair.Value, meta);
            }

            return values;
        }

        private object GetControlValue(Control ctl, ColumnMeta meta)
        {
            // A checkbox always yields true or false, never null, even for a nullable bit column.
            if (ctl is CheckEdit chk)
                return chk.Checked;

            if (ctl is DateEdit dt)
            {
                object edit = dt.EditValue;
                // Null or DBNull on a column that is neither nullable nor defaulted is rejected
                // before any SQL runs; otherwise DBNull becomes null, which insert and update send
                // as DBNull.
                if ((edit == null || edit == DBNull.Value) && !(meta.IsNullable || meta.HasDefault))
                    throw new CapturaInvalidaException(
                        "El campo " + BuildFriendlyLabel(meta) + " es obligatorio.");

                return (edit == DBNull.Value) ? null : edit;
            }

            if (ctl is TimeEdit te)
            {
                object edit = te.EditValue;
                if ((edit == null || edit == DBNull.Value) && !(meta.IsNullable || meta.HasDefault))
                    throw new CapturaInvalidaException(
                        "El campo " + BuildFriendlyLabel(meta) + " es obligatorio.");

                return (edit == DBNull.Value) ? null : edit;
            }

            if (ctl is LookUpEdit lue)
            {
                object edit = lue.EditValue;
                if ((edit == null || edit == DBNull.Value) && !(meta.IsNullable || meta.HasDefault))
                    throw new CapturaInvalidaException(
                        "El campo " + BuildFriendlyLabel(meta) + " es obligatorio.");

                return (edit == DBNull.Value) ? null : edit;
            }

            if (ctl is MemoEdit memo)
            {
                // Trimmed, so a memo holding only spaces counts as empty.
                string memoValue = memo.Text.Trim();
                if (string.IsNullOrEmpty(memoValue))
                {
                    if (meta.IsNullable || meta.HasDefault)
                        return null;
                    throw new CapturaInvalidaException(
                        "El campo " + BuildFriendlyLabel(meta) + " es obligatorio.");
                }
                return memoValue;
            }

            if (ctl is TextEdit txt)
            {
                string text = txt.Text.Trim();
                if (string.IsNullOrEmpty(text))
                {
                    if (meta.IsNullable || meta.HasDefault)
                        return null;
                    throw new CapturaInvalidaException(
                        "El campo " + BuildFriendlyLabel(meta) + " es obligatorio.");
                }

                // Text is parsed with the invariant culture by the column type; values out of
                // range fail like non-numbers, so 300 in a tinyint or 3000000000 in an int is
                // reported as not an integer.
                string sqlType = meta.SqlType.ToLowerInvariant();

                if (sqlType == "bigint")
                {
                    if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l))
                        throw new CapturaInvalidaException(
                            "El campo " + BuildFriendlyLabel(meta) + " debe ser un número entero.");
                    return l;
                }
                if (sqlType == "int")
                {
                    if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                        throw new CapturaInvalidaException(
                            "El campo " + BuildFriendlyLabel(meta) + " debe ser un número entero.");
                    return i;
                }
                if (sqlType == "smallint")
                {
                    if (!short.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out short s))
                        throw new CapturaInvalidaException(
                            "El campo " + BuildFriendlyLabel(meta) + " debe ser un número entero.");
                    return s;
                }
                if (sqlType == "tinyint")
                {
                    if (!byte.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte b))
                        throw new CapturaInvalidaException(
                            "El campo " + BuildFriendlyLabel(meta) + " debe ser un número entero.");
                    return b;
                }
                // NumberStyles.Number accepts a sign, a dot for decimals and commas as group
                // separators: 1,234.50 becomes 1234.50.
                if (sqlType == "decimal" || sqlType == "numeric" || sqlType == "money" || sqlType == "smallmoney")
                {
                    if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d))
                        throw new CapturaInvalidaException(
                            "El campo " + BuildFriendlyLabel(meta) + " debe ser un número; use punto para los decimales.");
                    return d;
                }
                // Also takes exponents: 1.5e3 becomes 1500.
                if (sqlType == "float" || sqlType == "real")
                {
                    if (!double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double f))
                        throw new CapturaInvalidaException(
                            "El campo " + BuildFriendlyLabel(meta) + " debe ser un número.");
                    return f;
                }

                // Any other type, such as char or varchar, goes out as the trimmed string.
                return text;
            }

            // Editors of any other type contribute null.
            return null;
        }

        private void InsertRecord()
        {
            // Runs after the editors are read, so an entry set by the hook replaces an editor
            // value for the same column.
            Dictionary<string, object> values = ReadValues();
            ApplyAutomaticValues(values, true);

            // Columns and parameters come from the same key sequence, so they line up; each
            // parameter is @ plus the column name, so [nombre] pairs with @nombre.
            string columns = string.Join(", ", values.Keys.Select(k => "[" + k + "]"));
            string parameters = string.Join(", ", values.Keys.Select(k => "@" + k));

            string sql = $"INSERT INTO [dbo].[{TableName}] ({columns}) VALUES ({parameters})";

            using var cn = Helpers.SqlConnectionFactory.OpenNew("InsertRecord");
            using var cmd = new SqlCommand(sql, cn);

            foreach (KeyValuePair<string, object> pair in values)
                cmd.Parameters.AddWithValue("@" + pair.Key, pair.Value ?? DBNull.Value);

            cmd.ExecuteNonQuery();

            XtraMessageBox.Show(this, "Se agregó el registro de " + Entidad + ".", "Agregar",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void UpdateRecord()
        {
            if (EntityId == null)
                throw new InvalidOperationException(
                    "No se recibió el id del registro que se va a modificar.");

            Dictionary<string, object> values = ReadValues();
            ApplyAutomaticValues(values, false);

            // Only the keys in values are updated; a field skipped by ConservarSiVacioAlEditar is
            // absent from the SET list and keeps its stored value.
            string setClause = string.Join(", ", values.Keys.Select(k => "[" + k + "] = @" + k));
            string sql = $"UPDATE [dbo].[{TableName}] SET {setClause} WHERE [{Pk}] = @id";

            using var cn = Helpers.SqlConnectionFactory.OpenNew("UpdateRecord");
            using var cmd = new SqlCommand(sql, cn);

            foreach (KeyValuePair<string, object> pair in values)
                cmd.Parameters.AddWithValue("@" + pair.Key, pair.Value ?? DBNull.Value);

            // The record id is bound as @id, and the WHERE uses the resolved Pk.
            cmd.Parameters.AddWithValue("@id", EntityId.Value);
            cmd.ExecuteNonQuery();

            XtraMessageBox.Show(this, "Se modificó el registro de " + Entidad + ".", "Modificar",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void DeleteRecord()
        {
            if (EntityId == null)
                throw new InvalidOperationException(
                    "No se recibió el id del registro que se va a eliminar.");

            // Deletes by key alone; the editors are not read, so their contents cannot block the
            // delete.
            string sql = $"DELETE FROM [dbo].[{TableName}] WHERE [{Pk}] = @id";

            using var cn = Helpers.SqlConnectionFactory.OpenNew("DeleteRecord");
            using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@id", EntityId.Value);
            cmd.ExecuteNonQuery();

            XtraMessageBox.Show(this, "Se eliminó el registro de " + Entidad + ".", "Eliminar",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static List<ColumnMeta> GetColumns(string table)
        {
            // One row per column in column_id order with its type name, nullability, identity and
            // computed flags, a 0/1 default flag and, through the LEFT JOINs, the referenced table
            // and column when it is in a foreign key.
            string sql = @"
SELECT
    c.name AS ColumnName,
    t.name AS SqlType,
    c.is_nullable,
    c.is_identity,
    c.is_computed,
    CASE WHEN dc.object_id IS NULL THEN 0 ELSE 1 END AS HasDefault,
    rt.name AS RefTable,
    rc.name AS RefColumn
FROM sys.columns c
INNER JOIN sys.types t
    ON c.user_type_id = t.user_type_id
INNER JOIN sys.tables st
    ON st.object_id = c.object_id
LEFT JOIN sys.default_constraints dc
    ON dc.parent_object_id = c.object_id
   AND dc.parent_column_id = c.column_id
LEFT JOIN sys.foreign_key_columns fkc
    ON fkc.parent_object_id = c.object_id
   AND fkc.parent_column_id = c.column_id
LEFT JOIN sys.tables rt
    ON rt.object_id = fkc.referenced_object_id
LEFT JOIN sys.columns rc
    ON rc.object_id = fkc.referenced_object_id
   AND rc.column_id = fkc.referenced_column_id
WHERE st.name = @table
ORDER BY c.column_id;";

            using var cn = Helpers.SqlConnectionFactory.OpenNew("GetColumns");
            using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@table", table);

            List<ColumnMeta> list = new List<ColumnMeta>();
            using var dr = cmd.ExecuteReader();

            while (dr.Read())
            {
                list.Add(new ColumnMeta
                {
                    Name = dr.GetString(0),
                    SqlType = dr.GetString(1),
                    IsNullable = dr.GetBoolean(2),
                    IsIdentity = dr.GetBoolean(3),
                    IsComputed = dr.GetBoolean(4),
                    HasDefault = dr.GetInt32(5) == 1,
                    RefTable = dr.IsDBNull(6) ? null : dr.GetString(6),
                    RefColumn = dr.IsDBNull(7) ? null : dr.GetString(7)
                });
            }

            return list;
        }

        private static string HumanizeIdentifier(string value)
        {
            // Examples: precio_venta becomes precio venta and then Precio Venta; IdCategoria
            // becomes Id Categoria. Lowercasing before ToTitleCase makes every word start with one
            // capital, all-caps words included.
            if (string.IsNullOrWhiteSpace(value))
                return value;

            string text = value.Replace("_", " ");
            text = Regex.Replace(text, "([a-z])([A-Z])", "$1 $2");
            text = Regex.Replace(text, @"\s+", " ").Trim();

            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text.ToLowerInvariant());
        }

        private static string ToSingular(string plural)
        {
            // Examples: categories gives category, sucursales gives sucursal and productos gives
            // producto; the length checks keep a lone s from becoming empty.
            if (plural.EndsWith("ies", StringComparison.OrdinalIgnoreCase))
                return plural.Substring(0, plural.Length - 3) + "y";

            if (plural.EndsWith("es", StringComparison.OrdinalIgnoreCase) && plural.Length > 2)
                return plural.Substring(0, plural.Length - 2);

            if (plural.EndsWith("s", StringComparison.OrdinalIgnoreCase) && plural.Length > 1)
                return plural.Substring(0, plural.Length - 1);

            return plural;
        }

        private static string ToPascalCase(string text)
        {
            // Splits on underscore and space, dropping empty pieces so p[0] always exists:
            // tipo_pago gives TipoPago.
            return string.Concat(
                text.Split(new[] { '_', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1).ToLowerInvariant()));
        }

        private static bool TableExists(string tableName)
        {
            // OBJECT_ID with type U matches only a user table named dbo. plus the given name.
            string sql = "SELECT CASE WHEN OBJECT_ID(@objName, 'U') IS NULL THEN 0 ELSE 1 END";

            using var cn = Helpers.SqlConnectionFactory.OpenNew("TableExists");
            using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@objName", "dbo." + tableName);

            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        private static bool ColumnExists(string tableName, string columnName)
        {
            // COL_LENGTH returns NULL when either the table or the column is missing, so one query
            // covers both.
            string sql = "SELECT CASE WHEN COL_LENGTH(@fullTableName, @columnName) IS NULL THEN 0 ELSE 1 END";

            using var cn = Helpers.SqlConnectionFactory.OpenNew("ColumnExists");
            using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@fullTableName", "dbo." + tableName);
            cmd.Parameters.AddWithValue("@columnName", columnName);

            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed frame: a scrolling field area holding the auto-sizing two-column grid,
        /// and a bottom bar with the buttons; fields are added later by LoadMetadataAndData.
        /// pnlAcciones is added after the fill panel, so docking places it along the bottom first
        /// and pnlCampos fills the rest; btnCancelar is also the form's CancelButton, so Esc closes
        /// the form, and the right-to-left flow puts Cancelar at the right edge with Guardar to its
        /// left.
        /// </summary>
        private void InitializeComponent()
        {
            pnlCampos = new XtraScrollableControl();
            tlpCampos = new TableLayoutPanel();
            pnlAcciones = new PanelControl();
            flpAcciones = new FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            btnAceptar = new SimpleButton();
            pnlCampos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pnlAcciones).BeginInit();
            pnlAcciones.SuspendLayout();
            flpAcciones.SuspendLayout();
            SuspendLayout();

            // pnlCampos
            pnlCampos.AutoScroll = true;
            pnlCampos.Controls.Add(tlpCampos);
            pnlCampos.Dock = DockStyle.Fill;
            pnlCampos.Name = "pnlCampos";
            pnlCampos.Padding = new Padding(10);
            pnlCampos.TabIndex = 0;

            // tlpCampos
            tlpCampos.AutoSize = true;
            tlpCampos.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCampos.ColumnCount = 2;
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tlpCampos.Dock = DockStyle.Top;
            tlpCampos.GrowStyle = TableLayoutPanelGrowStyle.AddRows;
            tlpCampos.Name = "tlpCampos";
            tlpCampos.TabIndex = 0;

            // pnlAcciones
            pnlAcciones.BorderStyle = BorderStyles.NoBorder;
            pnlAcciones.Controls.Add(flpAcciones);
            pnlAcciones.Dock = DockStyle.Bottom;
            pnlAcciones.Name = "pnlAcciones";
            pnlAcciones.Size = new Size(964, 56);
            pnlAcciones.TabIndex = 1;

            // flpAcciones
            flpAcciones.AutoSize = true;
            flpAcciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpAcciones.Controls.Add(btnCancelar);
            flpAcciones.Controls.Add(btnAceptar);
            flpAcciones.Dock = DockStyle.Right;
            flpAcciones.FlowDirection = FlowDirection.RightToLeft;
            flpAcciones.Name = "flpAcciones";
            flpAcciones.Padding = new Padding(0, 10, 10, 0);
            flpAcciones.TabIndex = 0;
            flpAcciones.WrapContents = false;

            // btnCancelar
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(130, 36);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            btnCancelar.Click += BtnCancelar_Click;

            // btnAceptar
            btnAceptar.Name = "btnAceptar";
            btnAceptar.Size = new Size(130, 36);
            btnAceptar.TabIndex = 0;
            btnAceptar.Text = "Guardar";
            btnAceptar.Click += BtnAceptar_Click;

            // DynamicTableModForm
            CancelButton = btnCancelar;
            ClientSize = new Size(964, 681);
            Controls.Add(pnlCampos);
            Controls.Add(pnlAcciones);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DynamicTableModForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Captura";

            pnlCampos.ResumeLayout(false);
            pnlCampos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pnlAcciones).EndInit();
            pnlAcciones.ResumeLayout(false);
            pnlAcciones.PerformLayout();
            flpAcciones.ResumeLayout(false);
            flpAcciones.PerformLayout();
            ResumeLayout(false);
        }
    }
}
