/*
 * Lists the database's base tables, loads up to 1000 rows of the chosen one into a read-only grid,
 * and inserts, updates or deletes rows through SQL built at run time with parameters for the
 * values. Column metadata read from the sys catalog views drives the whole flow: it decides which
 * columns are selected, which are shown in the editor dialog, and which primary-key columns form
 * the WHERE clause. A table must first be loaded with the Cargar button, because New, Edit and
 * Delete depend on _tablaActual and _columnas set by that load. The nested editor dialog builds
 * one input per column and turns the user's entries back into typed objects on save. It hands them
 * to the outer form through its Values dictionary. Every database method takes its own connection
 * from SqlConnectionFactory.OpenNew and disposes it when the method ends.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo
{
    public class CrudUniversalFrm : Form
    {
        /// <summary>
        /// Table names hidden from the combo box; the comparer ignores case, so "Users" is hidden
        /// as well as "users".
        /// </summary>
        private static readonly HashSet<string> SystemTables = new(StringComparer.OrdinalIgnoreCase)
        {
            "cache", "cache_locks", "failed_jobs", "job_batches", "jobs", "migrations",
            "password_reset_tokens", "sessions", "users"
        };

        /// <summary>
        /// Name of the table picked by the last load; together with _columnas it decides whether
        /// the CRUD buttons may act.
        /// </summary>
        private string _tablaActual;
        /// <summary>
        /// Rows currently bound to the grid, replaced by a new DataTable on every load.
        /// </summary>
        private DataTable _datos;
        /// <summary>
        /// Metadata of the loaded table in column_id order; it starts empty, so the CRUD buttons
        /// ask for a load until one succeeds.
        /// </summary>
        private List<ColumnMeta> _columnas = new();

        private IContainer components;
        private ComboBox cmbTablas;
        private Button btnRecargarTablas;
        private Button btnCargar;
        private Button btnNuevo;
        private Button btnEditar;
        private Button btnEliminar;
        private Button btnRefrescar;
        private Label lblInfo;
        private DataGridView grid;
        private Panel topPanel;

        public CrudUniversalFrm()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>
        /// Wraps a name in brackets and doubles any closing bracket so it cannot end the identifier
        /// early, e.g. "a]b" becomes "[a]]b]".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        private void ConfigurarUi()
        {
            // The Refrescar button and the reload after each save both go through
            // CargarDatosTablaSeleccionada, so all loads follow one path.
            btnRecargarTablas.Click += (_, __) => CargarTablas();
            btnCargar.Click += (_, __) => CargarDatosTablaSeleccionada();
            btnRefrescar.Click += (_, __) => RecargarTablaActual();
            btnNuevo.Click += (_, __) => NuevoRegistro();
            btnEditar.Click += (_, __) => EditarRegistro();
            btnEliminar.Click += (_, __) => EliminarRegistro();
            // Filling the combo on Load means the user sees the table list as soon as the form
            // opens.
            Load += (_, __) => CargarTablas();
        }

        private void CargarTablas()
        {
            // Any failure is shown in a message box, and the combo keeps its previous list.
            try
            {
                using SqlConnection cn = SqlConnectionFactory.OpenNew();
                // INFORMATION_SCHEMA with TABLE_TYPE = 'BASE TABLE' leaves views out; the list
                // comes back sorted by name.
                const string sql = @"
SELECT TABLE_NAME
FROM INFORMATION_SCHEMA.TABLES
WHERE TABLE_TYPE = 'BASE TABLE'
ORDER BY TABLE_NAME;";

                using SqlCommand cmd = new(sql, cn);
                using var dr = cmd.ExecuteReader();
                var tablas = new List<string>();
                while (dr.Read())
                {
                    string tabla = dr.GetString(0);
                    if (!SystemTables.Contains(tabla))
                    {
                        tablas.Add(tabla);
                    }
                }

                // Replacing the DataSource swaps the whole list; selecting the first item only
                // sets the combo and loads no rows until Cargar is pressed.
                cmbTablas.DataSource = tablas;
                if (tablas.Count > 0)
                {
                    cmbTablas.SelectedIndex = 0;
                }

                // The count covers only tables that passed the SystemTables filter.
                lblInfo.Text = $"{tablas.Count} tablas";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar tablas: " + ex.Message, "CRUD Universal", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads the metadata first so the SELECT can name each column explicitly in column_id
        /// order. If no metadata comes back, the grid is left as it was.
        /// </summary>
        private void CargarDatosTablaSeleccionada()
        {
            if (cmbTablas.SelectedItem == null)
            {
                return;
            }

            _tablaActual = cmbTablas.SelectedItem.ToString();
            if (string.IsNullOrWhiteSpace(_tablaActual))
            {
                return;
            }

            try
            {
                _columnas = ObtenerMetadatosTabla(_tablaActual);
                if (_columnas.Count == 0)
                {
                    MessageBox.Show("No se encontraron metadatos de la tabla.", "CRUD Universal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                using SqlConnection cn = SqlConnectionFactory.OpenNew();
                string columnasSelect = string.Join(", ", _columnas.Select(c => QuoteIdentifier(c.Name)));
                // TOP (1000) caps the rows shown, so large tables only show their first thousand
                // rows.
                string sql = $"SELECT TOP (1000) {columnasSelect} FROM [dbo].{QuoteIdentifier(_tablaActual)};";

                using SqlCommand cmd = new(sql, cn);
                using SqlDataAdapter da = new(cmd);
                // Filling a fresh DataTable makes the grid generate columns named after the
                // database columns. LeerValoresFilaActual relies on those names to map cells back
                // to columns.
                _datos = new DataTable();
                da.Fill(_datos);
                grid.DataSource = _datos;
                lblInfo.Text = $"{_tablaActual}: {_datos.Rows.Count} registros";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar datos: " + ex.Message, "CRUD Universal", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reloads whatever the combo currently shows, which is the loaded table unless the
        /// selection was changed after the last load.
        /// </summary>
        private void RecargarTablaActual()
        {
            CargarDatosTablaSeleccionada();
        }

        private void NuevoRegistro()
        {
            if (string.IsNullOrWhiteSpace(_tablaActual) || _columnas.Count == 0)
            {
                MessageBox.Show("Primero carga una tabla.", "CRUD Universal", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Identity and computed columns are left out because the server supplies their values.
            // Primary-key columns that are neither identity nor computed stay in, so the user must
            // enter them.
            var editables = _columnas.Where(c => !c.IsIdentity && !c.IsComputed).ToList();
            if (editables.Count == 0)
            {
                MessageBox.Show("La tabla no tiene columnas editables para insertar.", "CRUD Universal", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A null currentValues leaves every input at its default, which makes the dialog start
            // blank for a new row.
            using var dialog = new CrudRecordEditorForm(_tablaActual, editables, null);
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            try
            {
                // The dialog's Values are keyed by column name, which is the key InsertarRegistro
                // looks up for each column.
                InsertarRegistro(_tablaActual, editables, dialog.Values);
                RecargarTablaActual();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al insertar: " + ex.Message, "CRUD Universal", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void EditarRegistro()
        {
            if (string.IsNullOrWhiteSpace(_tablaActual) || _columnas.Count == 0)
            {
                MessageBox.Show("Primero carga una tabla.", "CRUD Universal", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (grid.CurrentRow == null)
            {
                MessageBox.Show("Seleccione un registro para editar.", "CRUD Universal", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The UPDATE finds the row only through its primary-key values, so a table without a
            // key cannot be edited here.
            var pks = _columnas.Where(c => c.IsPrimaryKey).ToList();
            if (pks.Count == 0)
            {
                MessageBox.Show("La tabla no tiene llave primaria. Edición no soportada.", "CRUD Universal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Values are read from the grid before the dialog opens. They provide both the
            // pre-filled inputs and the key used in the WHERE clause.
            var rowValues = LeerValoresFilaActual();
            // Key columns are excluded too, so an edit never changes the values that identify the
            // row.
            var editables = _columnas.Where(c => !c.IsPrimaryKey && !c.IsIdentity && !c.IsComputed).ToList();
            if (editables.Count == 0)
            {
                MessageBox.Show("La tabla no tiene columnas editables.", "CRUD Universal", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var dialog = new CrudRecordEditorForm(_tablaActual, editables, rowValues);
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            try
            {
                ActualizarRegistro(_tablaActual, editables, pks, rowValues, dialog.Values);
                RecargarTablaActual();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al actualizar: " + ex.Message, "CRUD Universal", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void EliminarRegistro()
        {
            if (string.IsNullOrWhiteSpace(_tablaActual) || _columnas.Count == 0)
            {
                MessageBox.Show("Primero carga una tabla.", "CRUD Universal", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (grid.CurrentRow == null)
            {
                MessageBox.Show("Seleccione un registro para eliminar.", "CRUD Universal", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var pks = _columnas.Where(c => c.IsPrimaryKey).ToList();
            if (pks.Count == 0)
            {
                MessageBox.Show("La tabla no tiene llave primaria. Eliminación no soportada.", "CRUD Universal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Rows are deleted only after an explicit Yes; No or closing the box leaves the
            // database untouched.
            var confirm = MessageBox.Show("¿Eliminar el registro seleccionado?", "CRUD Universal", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            var rowValues = LeerValoresFilaActual();
            try
            {
                EliminarRegistroPorPk(_tablaActual, pks, rowValues);
                RecargarTablaActual();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al eliminar: " + ex.Message, "CRUD Universal", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Maps each grid column name to its cell value, turning DBNull into null. The dictionary
        /// ignores case so metadata names find their cells. With no current row it returns an empty
        /// dictionary.
        /// </summary>
        private Dictionary<string, object> LeerValoresFilaActual()
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (grid.CurrentRow == null)
            {
                return result;
            }

            foreach (DataGridViewCell cell in grid.CurrentRow.Cells)
            {
                string col = grid.Columns[cell.ColumnIndex].Name;
                result[col] = cell.Value == DBNull.Value ? null : cell.Value;
            }

            return result;
        }

        private List<ColumnMeta> ObtenerMetadatosTabla(string tabla)
        {
            using SqlConnection cn = SqlConnectionFactory.OpenNew();
            // The LEFT JOIN against the primary-key index marks key columns, and the CASE turns
            // the match into 0 or 1. Rows come back in column_id order.
            const string sql = @"
SELECT
    c.name AS ColumnName,
    t.name AS SqlType,
    c.is_nullable,
    c.is_identity,
    c.is_computed,
    CASE WHEN pk.column_id IS NULL THEN 0 ELSE 1 END AS IsPrimaryKey
FROM sys.columns c
INNER JOIN sys.types t ON c.user_type_id = t.user_type_id
INNER JOIN sys.tables st ON c.object_id = st.object_id
LEFT JOIN (
    SELECT ic.object_id, ic.column_id
    FROM sys.indexes i
    INNER JOIN sys.index_columns ic ON i.object_id = ic.object_id AND i.index_id = ic.index_id
    WHERE i.is_primary_key = 1
) pk ON pk.object_id = c.object_id AND pk.column_id = c.column_id
WHERE st.name = @TableName
ORDER BY c.column_id;";

            using SqlCommand cmd = new(sql, cn);
            // The table name is passed as a parameter here rather than concatenated into the SQL.
            cmd.Parameters.AddWithValue("@TableName", tabla);
            using var dr = cmd.ExecuteReader();
            var list = new List<ColumnMeta>();
            while (dr.Read())
            {
                // The readers' ordinals 0 to 5 follow the SELECT order: name, type, nullable,
                // identity, computed, key flag.
                list.Add(new ColumnMeta
                {
                    Name = dr.GetString(0),
                    SqlType = dr.GetString(1),
                    IsNullable = dr.GetBoolean(2),
                    IsIdentity = dr.GetBoolean(3),
                    IsComputed = dr.GetBoolean(4),
                    IsPrimaryKey = dr.GetInt32(5) == 1
                });
            }

            return list;
        }

        private void InsertarRegistro(string tabla, List<ColumnMeta> columns, Dictionary<string, object> values)
        {
            var cols = columns.Select(c => c.Name).ToList();
            string sqlCols = string.Join(", ", cols.Select(c => QuoteIdentifier(c)));
            string sqlParams = string.Join(", ", cols.Select(c => "@" + c));
            string sql = $"INSERT INTO [dbo].{QuoteIdentifier(tabla)} ({sqlCols}) VALUES ({sqlParams});";

            using SqlConnection cn = SqlConnectionFactory.OpenNew();
            using SqlCommand cmd = new(sql, cn);
            foreach (var col in columns)
            {
                // A C# null given to AddWithValue would leave the parameter without a value, so
                // missing or null entries are sent as DBNull.Value and stored as NULL.
                cmd.Parameters.AddWithValue("@" + col.Name, values.TryGetValue(col.Name, out var v) ? (v ?? DBNull.Value) : DBNull.Value);
            }
            cmd.ExecuteNonQuery();
        }

        private void ActualizarRegistro(string tabla, List<ColumnMeta> editables, List<ColumnMeta> pks, Dictionary<string, object> rowOriginal, Dictionary<string, object> editedValues)
        {
            string setClause = string.Join(", ", editables.Select(c => $"{QuoteIdentifier(c.Name)} = @{c.Name}"));
            // Composite keys are joined with AND, so every key column must match.
            string whereClause = string.Join(" AND ", pks.Select(c => $"{QuoteIdentifier(c.Name)} = @PK_{c.Name}"));
            string sql = $"UPDATE [dbo].{QuoteIdentifier(tabla)} SET {setClause} WHERE {whereClause};";

            using SqlConnection cn = SqlConnectionFactory.OpenNew();
            using SqlCommand cmd = new(sql, cn);
            foreach (var col in editables)
            {
                cmd.Parameters.AddWithValue("@" + col.Name, editedValues.TryGetValue(col.Name, out var v) ? (v ?? DBNull.Value) : DBNull.Value);
            }
            foreach (var pk in pks)
            {
                // Key values come from the grid row captured before editing, not from the dialog.
                cmd.Parameters.AddWithValue("@PK_" + pk.Name, rowOriginal.TryGetValue(pk.Name, out var v) ? (v ?? DBNull.Value) : DBNull.Value);
            }

            // When no row matches the old key, for example after someone else deleted it, the
            // exception reaches EditarRegistro and is shown as an update error.
            int affected = cmd.ExecuteNonQuery();
            if (affected == 0)
            {
                throw new InvalidOperationException("No se actualizó ningún registro (posible cambio concurrente).");
            }
        }

        private void EliminarRegistroPorPk(string tabla, List<ColumnMeta> pks, Dictionary<string, object> rowValues)
        {
            string whereClause = string.Join(" AND ", pks.Select(c => $"{QuoteIdentifier(c.Name)} = @PK_{c.Name}"));
            string sql = $"DELETE FROM [dbo].{QuoteIdentifier(tabla)} WHERE {whereClause};";

            using SqlConnection cn = SqlConnectionFactory.OpenNew();
            using SqlCommand cmd = new(sql, cn);
            foreach (var pk in pks)
            {
                cmd.Parameters.AddWithValue("@PK_" + pk.Name, rowValues.TryGetValue(pk.Name, out var v) ? (v ?? DBNull.Value) : DBNull.Value);
            }

            // Zero affected rows means the key no longer matched; the exception makes
            // EliminarRegistro report an error instead of silently reloading.
            int affected = cmd.ExecuteNonQuery();
            if (affected == 0)
            {
                throw new InvalidOperationException("No se eliminó ningún registro (posible cambio concurrente).");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout in code: a top strip of buttons over a grid.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "CRUD Universal de Tablas";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Width = 1200;
            this.Height = 700;

            topPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 46,
                Padding = new Padding(8)
            };

            cmbTablas = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 300,
                Left = 8,
                Top = 10
            };

            btnRecargarTablas = new Button
            {
                Text = "Tablas",
                Left = 320,
                Top = 8,
                Width = 85,
                Height = 28
            };

            btnCargar = new Button
            {
                Text = "Cargar",
                Left = 412,
                Top = 8,
                Width = 85,
                Height = 28
            };

            btnNuevo = new Button
            {
                Text = "Nuevo",
                Left = 520,
                Top = 8,
                Width = 85,
                Height = 28
            };

            btnEditar = new Button
            {
                Text = "Editar",
                Left = 612,
                Top = 8,
                Width = 85,
                Height = 28
            };

            btnEliminar = new Button
            {
                Text = "Eliminar",
                Left = 704,
                Top = 8,
                Width = 85,
                Height = 28
            };

            btnRefrescar = new Button
            {
                Text = "Refrescar",
                Left = 796,
                Top = 8,
                Width = 85,
                Height = 28
            };

            lblInfo = new Label
            {
                Left = 900,
                Top = 13,
                Width = 280,
                AutoEllipsis = true
            };

            topPanel.Controls.Add(cmbTablas);
            topPanel.Controls.Add(btnRecargarTablas);
            topPanel.Controls.Add(btnCargar);
            topPanel.Controls.Add(btnNuevo);
            topPanel.Controls.Add(btnEditar);
            topPanel.Controls.Add(btnEliminar);
            topPanel.Controls.Add(btnRefrescar);
            topPanel.Controls.Add(lblInfo);

            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false
            };

            this.Controls.Add(grid);
            this.Controls.Add(topPanel);
        }

        /// <summary>
        /// One row of the metadata query; its flags decide whether a column is editable, which
        /// input it gets, and whether it is part of the key.
        /// </summary>
        private class ColumnMeta
        {
            public string Name { get; set; } = string.Empty;
            public string SqlType { get; set; } = string.Empty;
            public bool IsNullable { get; set; }
            public bool IsIdentity { get; set; }
            public bool IsComputed { get; set; }
            public bool IsPrimaryKey { get; set; }
        }

        /// <summary>
        /// Modal dialog that shows one input per column and fills Values only when Guardar passes
        /// validation.
        /// </summary>
        private class CrudRecordEditorForm : Form
        {
            /// <summary>
            /// Looks up a column's metadata by name when converting input back to a value.
            /// </summary>
            private readonly Dictionary<string, ColumnMeta> _meta;
            /// <summary>
            /// The input control for each column, keyed by name; CapturarValores walks this
            /// dictionary.
            /// </summary>
            private readonly Dictionary<string, Control> _inputs = new(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Read by the caller after DialogResult.OK; keys ignore case, matching the lookups in
            /// the insert and update methods.
            /// </summary>
            public Dictionary<string, object> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

            public CrudRecordEditorForm(string tableName, List<ColumnMeta> columns, Dictionary<string, object> currentValues)
            {
                this.Text = "Editar registro - " + tableName;
                this.Width = 760;
                this.Height = 600;
                this.StartPosition = FormStartPosition.CenterParent;

                _meta = columns.ToDictionary(c => c.Name, c => c, StringComparer.OrdinalIgnoreCase);

                var panel = new Panel
                {
                    Dock = DockStyle.Fill,
                    AutoScroll = true,
                    Padding = new Padding(12)
                };

                // Two columns: labels in a fixed 220-pixel column, inputs in the rest. Adding
                // label and control in pairs puts each pair on its own row.
                var tl = new TableLayoutPanel
                {
                    Dock = DockStyle.Top,
                    AutoSize = true,
                    ColumnCount = 2
                };
                tl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
                tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

                foreach (var col in columns)
                {
                    // Non-nullable columns get a trailing asterisk, e.g. "Edad (int) *".
                    var lbl = new Label
                    {
                        Text = $"{col.Name} ({col.SqlType}){(col.IsNullable ? "" : " *")}",
                        AutoSize = true,
                        Margin = new Padding(3, 10, 3, 3)
                    };

                    var ctrl = CrearControl(col);
                    ctrl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

                    // Inputs are pre-filled only when a value exists for the column, so a new row
                    // keeps the control defaults.
                    if (currentValues != null && currentValues.TryGetValue(col.Name, out var currentValue))
                    {
                        SetControlValue(ctrl, col, currentValue);
                    }

                    _inputs[col.Name] = ctrl;
                    tl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    tl.Controls.Add(lbl);
                    tl.Controls.Add(ctrl);
                }

                var buttons = new Panel { Dock = DockStyle.Bottom, Height = 52 };
                var btnSave = new Button { Text = "Guardar", Width = 100, Height = 30, Left = 520, Top = 10, DialogResult = DialogResult.OK };
                var btnCancel = new Button { Text = "Cancelar", Width = 100, Height = 30, Left = 630, Top = 10, DialogResult = DialogResult.Cancel };

                // Guardar carries DialogResult.OK, so the dialog closes after the click unless
                // this handler resets it. A validation error sets None, which keeps the dialog
                // open with the user's input.
                btnSave.Click += (_, __) =>
                {
                    try
                    {
                        CapturarValores();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        this.DialogResult = DialogResult.None;
                    }
                };

                buttons.Controls.Add(btnSave);
                buttons.Controls.Add(btnCancel);
                // Enter triggers Guardar, including its validation, and Esc cancels.
                this.AcceptButton = btnSave;
                this.CancelButton = btnCancel;

                panel.Controls.Add(tl);
                this.Controls.Add(panel);
                this.Controls.Add(buttons);
            }

            /// <summary>
            /// Picks the input from the type name. bit becomes a check box, three-state when
            /// nullable so the middle state means NULL. Date types become a picker whose own check
            /// box, shown when nullable, means NULL when cleared. time becomes an up-down time
            /// picker, and anything else becomes a text box.
            /// </summary>
            private Control CrearControl(ColumnMeta col)
            {
                string sqlType = col.SqlType.ToLowerInvariant();
                if (sqlType == "bit")
                {
                    return new CheckBox { Width = 24, Height = 24, ThreeState = col.IsNullable };
                }

                if (sqlType == "datetime" || sqlType == "datetime2" || sqlType == "smalldatetime" || sqlType == "date")
                {
                    var dtp = new DateTimePicker
                    {
                        Format = DateTimePickerFormat.Custom,
                        CustomFormat = "yyyy-MM-dd HH:mm:ss",
                        ShowCheckBox = col.IsNullable,
                        Width = 360
                    };
                    return dtp;
                }

                if (sqlType == "time")
                {
                    return new DateTimePicker
                    {
                        Format = DateTimePickerFormat.Time,
                        ShowUpDown = true,
                        ShowCheckBox = col.IsNullable,
                        Width = 180
                    };
                }

                // Contains("text") catches both text and ntext; nvarchar and varchar also get a
                // taller multiline box.
                bool multiline = sqlType.Contains("text") || sqlType == "nvarchar" || sqlType == "varchar";
                return new TextBox
                {
                    Width = 420,
                    Height = multiline ? 60 : 28,
                    Multiline = multiline
                };
            }

            private void SetControlValue(Control control, ColumnMeta col, object value)
            {
                // NULL is shown as the indeterminate state or a cleared picker; on a control that
                // cannot show NULL it keeps its default.
                if (value == null || value == DBNull.Value)
                {
                    if (control is CheckBox ncb && ncb.ThreeState) ncb.CheckState = CheckState.Indeterminate;
                    if (control is DateTimePicker ndtp && ndtp.ShowCheckBox) ndtp.Checked = false;
                    return;
                }

                string sqlType = col.SqlType.ToLowerInvariant();
                if (control is CheckBox cb)
                {
                    cb.Checked = Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture);
                    return;
                }

                if (control is DateTimePicker dtp)
                {
                    // A time column arrives as TimeSpan, and the picker only holds DateTime, so
                    // the time is placed on today's date.
                    dtp.Value = value is TimeSpan ts ? DateTime.Today.Add(ts) : Convert.ToDateTime(value, System.Globalization.CultureInfo.InvariantCulture);
                    return;
                }

                if (control is TextBox tb)
                {
                    tb.Text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                }
            }

            /// <summary>
            /// Clears Values first so an earlier failed attempt leaves nothing behind. The first
            /// invalid field throws, which the Guardar handler catches.
            /// </summary>
            private void CapturarValores()
            {
                Values.Clear();
                foreach (var kv in _inputs)
                {
                    string name = kv.Key;
                    var ctrl = kv.Value;
                    var col = _meta[name];

                    object val = GetControlValue(ctrl, col);
                    Values[name] = val; // null válido si nullable
                }
            }

            /// <summary>
            /// Converts a control back to a value matching its SQL type. Text is parsed with the
            /// invariant culture, so decimals use a dot, e.g. "12.50" becomes 12.50m. An empty text
            /// box gives null for nullable columns and an error otherwise.
            /// </summary>
            private object GetControlValue(Control control, ColumnMeta meta)
            {
                string sqlType = meta.SqlType.ToLowerInvariant();

                if (control is CheckBox cb)
                {
                    // Indeterminate only happens on three-state boxes, which CrearControl creates
                    // just for nullable bit columns.
                    if (cb.CheckState == CheckState.Indeterminate) return null;
                    return cb.Checked;
                }

                if (control is DateTimePicker dtp)
                {
                    // A cleared picker means NULL; without its check box the picker always yields
                    // a date.
                    if (dtp.ShowCheckBox && !dtp.Checked) return null;
                    return dtp.Value;
                }

                if (control is TextBox tb)
                {
                    // Trimming applies to every text column, including plain strings, so leading
                    // and trailing spaces are never saved.
                    string txt = tb.Text.Trim();
                    if (string.IsNullOrEmpty(txt))
                    {
                        if (meta.IsNullable)
                        {
                            return null;
                        }
                        throw new InvalidOperationException("El campo " + meta.Name + " es obligatorio.");
                    }

                    if (sqlType == "bigint")
                    {
                        // The parse also checks the range, so a value past the long range fails
                        // instead of wrapping.
                        if (!long.TryParse(txt, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v))
                        {
                            throw new InvalidOperationException("El campo " + meta.Name + " debe ser bigint.");
                        }
                        return v;
                    }

                    if (sqlType == "int")
                    {
                        if (!int.TryParse(txt, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v))
                        {
                            throw new InvalidOperationException("El campo " + meta.Name + " debe ser int.");
                        }
                        return v;
                    }

                    if (sqlType == "smallint")
                    {
                        if (!short.TryParse(txt, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v))
                        {
                            throw new InvalidOperationException("El campo " + meta.Name + " debe ser smallint.");
                        }
                        return v;
                    }

                    if (sqlType == "tinyint")
                    {
                        // byte.TryParse accepts only 0 to 255, matching tinyint; "-1" or "256" is
                        // rejected.
                        if (!byte.TryParse(txt, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v))
                        {
                            throw new InvalidOperationException("El campo " + meta.Name + " debe ser tinyint.");
                        }
                        return v;
                    }

                    if (sqlType == "decimal" || sqlType == "numeric" || sqlType == "money" || sqlType == "smallmoney")
                    {
                        if (!decimal.TryParse(txt, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v))
                        {
                            throw new InvalidOperationException("El campo " + meta.Name + " debe ser decimal (use punto).");
                        }
                        return v;
                    }

                    if (sqlType == "float" || sqlType == "real")
                    {
                        // Float allows exponents, so "1.5e3" parses to 1500.
                        if (!double.TryParse(txt, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var v))
                        {
                            throw new InvalidOperationException("El campo " + meta.Name + " debe ser numérico.");
                        }
                        return v;
                    }

                    // Any other type name returns the trimmed text and leaves the conversion to
                    // SQL Server.
                    return txt;
                }

                // Only reached by a control type that CrearControl does not create.
                return null;
            }
        }
    }
}
