/*
 * Shows a dialog that creates or edits one warehouse row in a table whose name and column names
 * are found in the database schema when the form loads. On Load, Inicializar probes candidate
 * names, loads the store lookup, hides editors for missing columns, then shows either a blank
 * record or the stored row through Ir. Guardar validates the input, checks that the key is unique,
 * and builds an UPDATE or INSERT from only the resolved columns. The _id field holds the shared
 * state: null means a new record, and it is set once an insert returns an identity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraLayout;
using DevExpress.XtraLayout.Utils;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
namespace IxriZo.Edicion.Personalizadas
{
public class FrmAlmacenes : DevExpress.XtraEditors.XtraForm
{
/// <summary>
/// Null means "new record" mode; Ir and a successful insert assign it, and the load, duplicate
/// check and UPDATE paths read it.
/// </summary>
private System.Nullable<int> _id;
private System.ComponentModel.IContainer components;
private DevExpress.XtraLayout.LayoutControl layoutControl1;
private DevExpress.XtraEditors.TextEdit txtCampo1;
private DevExpress.XtraEditors.TextEdit txtDescripcion;
private DevExpress.XtraEditors.LookUpEdit lookUpTienda;
private DevExpress.XtraEditors.CheckEdit chkActivo;
private DevExpress.XtraEditors.CheckEdit chkEsCentral;
private DevExpress.XtraEditors.SimpleButton btnGuardar;
private DevExpress.XtraEditors.SimpleButton btnCancelar;
private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
private DevExpress.XtraLayout.LayoutControlItem layoutDescripcion;
private DevExpress.XtraLayout.LayoutControlItem layoutTienda;
private DevExpress.XtraLayout.LayoutControlItem layoutActivo;
private DevExpress.XtraLayout.LayoutControlItem layoutEsCentral;
private DevExpress.XtraLayout.EmptySpaceItem emptySpaceItem1;
private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
/// <summary>
/// Resolved schema names; an empty string means the column was not found, and every SQL builder
/// below skips empty names.
/// </summary>
private string _tabla = string.Empty;
private string _pk = string.Empty;
private string _campoTexto = string.Empty;
private string _colClave = string.Empty;
private string _colDescripcion = string.Empty;
private string _colIdTienda = string.Empty;
private string _colActivo = string.Empty;
private string _colEsCentral = string.Empty;
/// <summary>
/// Schema lookups wait for Load, and Ir later sets the title again with the same rule.
/// </summary>
public FrmAlmacenes(System.Nullable<int> id = null)
{
_id = id;
InitializeComponent();
this.Text = _id.HasValue ? "Almacenes - Edición" : "Almacenes - Alta";
Load += (_, __) =>
{
Inicializar();
};
}
/// <summary>
/// Order matters: the table must resolve first because every column probe uses it, and all columns
/// must resolve before the lookup, visibility and record-loading steps read them.
/// </summary>
private void Inicializar()
{
_tabla = ResolverTabla("Almacenes", "almacenes");
if (string.IsNullOrWhiteSpace(_tabla))
{
XtraMessageBox.Show("No se encontró la tabla para almacenes.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
Close();
return;
}

// Unlike the optional columns, the key column falls back to "IdAlmacen" when no candidate exists,
// so the WHERE clauses always name some column.
_pk = ResolverColumna(_tabla, "IdAlmacen", "id");
_colClave = ResolverColumnaOpcional(_tabla, "Clave", "CLAVE", "Codigo", "codigo");
_campoTexto = _colClave;
_colDescripcion = ResolverColumnaOpcional(_tabla, "DESCRIPCION", "Descripcion", "Nombre", "NOMBRE");
_colIdTienda = ResolverColumnaOpcional(_tabla, "IdTienda", "idTienda", "TiendaId");
_colActivo = ResolverColumnaOpcional(_tabla, "Activo", "activo");
_colEsCentral = ResolverColumnaOpcional(_tabla, "EsCentral", "es_central");

if (string.IsNullOrWhiteSpace(_colDescripcion))
{
    // With no description column, description reads and writes go to the key column. Both the
    // UPDATE and INSERT then write that column once with the trimmed key: the UPDATE skips the
    // description set, and AgregarColumna keeps only the key value on insert.
    _colDescripcion = _colClave;
}

// Runs after the description fallback, so a table without a description column shows the key
// column's name as the description label.
CargarTiendasSiAplica();
ConfigurarCamposVisibles();
Ir(_id);

// Receives _id through a lambda, so it reads the current value after saves or navigation rather
// than the value at mount time; unresolved columns appear in the array as empty strings.
CatalogoCrudEnganche.Montar(
    this,
    new[] { "Almacenes", "almacenes" },
    () => _id,
    Guardar,
    Ir,
    new[] { _colClave, _colDescripcion, _colIdTienda, _colActivo, _colEsCentral },
    null,
    new Control[] { btnGuardar, btnCancelar });
}
/// <summary>
/// Without an id the editors reset to the same defaults the designer sets: Activo checked and
/// EsCentral unchecked.
/// </summary>
private void Ir(int? id)
{
_id = id;
this.Text = id.HasValue ? "Almacenes - Edición" : "Almacenes - Alta";
if (id.HasValue)
{
CargarRegistro();
return;
}

txtCampo1.Text = string.Empty;
txtDescripcion.Text = string.Empty;
lookUpTienda.EditValue = null;
chkActivo.Checked = true;
chkEsCentral.Checked = false;
}
private void CargarRegistro()
{
var cols = new List<string>();
if (!string.IsNullOrWhiteSpace(_colClave)) cols.Add($"[{_colClave}] AS Clave");
if (!string.IsNullOrWhiteSpace(_colDescripcion)) cols.Add($"[{_colDescripcion}] AS Descripcion");
if (!string.IsNullOrWhiteSpace(_colIdTienda)) cols.Add($"[{_colIdTienda}] AS IdTienda");
if (!string.IsNullOrWhiteSpace(_colActivo)) cols.Add($"[{_colActivo}] AS Activo");
if (!string.IsNullOrWhiteSpace(_colEsCentral)) cols.Add($"[{_colEsCentral}] AS EsCentral");
var select = $"SELECT {string.Join(", ", cols)} FROM [{_tabla}] WHERE [{_pk}] = @id";

using var conn = SqlConnectionFactory.OpenNew("CargarRegistro");
using var cmd = new SqlCommand(select, conn);
// Only called from Ir when the id has a value.
cmd.Parameters.AddWithValue("@id", _id!.Value);
using var reader = cmd.ExecuteReader();
// If no row matches, the editors keep whatever values they were already showing, because Ir does
// not clear them first.
if (!reader.Read()) return;

if (!string.IsNullOrWhiteSpace(_colClave))
txtCampo1.Text = reader["Clave"] == DBNull.Value ? string.Empty : reader["Clave"]?.ToString() ?? string.Empty;
if (!string.IsNullOrWhiteSpace(_colDescripcion))
txtDescripcion.Text = reader["Descripcion"] == DBNull.Value ? string.Empty : reader["Descripcion"]?.ToString() ?? string.Empty;
if (!string.IsNullOrWhiteSpace(_colIdTienda))
lookUpTienda.EditValue = reader["IdTienda"] == DBNull.Value ? null : reader["IdTienda"];
if (!string.IsNullOrWhiteSpace(_colActivo))
chkActivo.Checked = reader["Activo"] != DBNull.Value && Convert.ToBoolean(reader["Activo"]);
if (!string.IsNullOrWhiteSpace(_colEsCentral))
chkEsCentral.Checked = reader["EsCentral"] != DBNull.Value && Convert.ToBoolean(reader["EsCentral"]);
}
/// <summary>
/// Returns the saved id, or null when validation stops the save or the insert yields no identity.
/// </summary>
private System.Nullable<int> Guardar()
{
var clave = txtCampo1.Text.Trim();
var descripcion = txtDescripcion.Text.Trim();
if (!string.IsNullOrWhiteSpace(_colClave) && string.IsNullOrWhiteSpace(clave))
{
    XtraMessageBox.Show("Capture la clave del almacén.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    txtCampo1.Focus();
    return null;
}
// When a key column exists, the check above already guarantees a key, so this check only stops a
// save when there is no key column and the description is blank.
if (string.IsNullOrWhiteSpace(descripcion) && string.IsNullOrWhiteSpace(clave))
{
    XtraMessageBox.Show("Capture la descripción o nombre del almacén.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    txtDescripcion.Focus();
    return null;
}
// For example, key "A01" with a blank description saves "A01" as the description.
if (string.IsNullOrWhiteSpace(descripcion)) descripcion = clave;
if (!string.IsNullOrWhiteSpace(_colClave) && ExisteClaveDuplicada(clave))
{
    XtraMessageBox.Show("La clave ya existe en otro almacén.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    txtCampo1.Focus();
    return null;
}

if (_id.HasValue)
{
var sets = new List<string>();
using var conn = SqlConnectionFactory.OpenNew("Guardar");
using var cmd = new SqlCommand { Connection = conn };

if (!string.IsNullOrWhiteSpace(_colClave)) { sets.Add($"[{_colClave}] = @Clave"); cmd.Parameters.AddWithValue("@Clave", clave); }
// SQL Server rejects an UPDATE that assigns the same column twice in SET, so the comparison is
// case-insensitive.
if (!string.IsNullOrWhiteSpace(_colDescripcion) && !string.Equals(_colDescripcion, _colClave, StringComparison.OrdinalIgnoreCase)) { sets.Add($"[{_colDescripcion}] = @Descripcion"); cmd.Parameters.AddWithValue("@Descripcion", descripcion); }
if (!string.IsNullOrWhiteSpace(_colIdTienda)) { sets.Add($"[{_colIdTienda}] = @IdTienda"); cmd.Parameters.AddWithValue("@IdTienda", lookUpTienda.EditValue ?? DBNull.Value); }
if (!string.IsNullOrWhiteSpace(_colActivo)) { sets.Add($"[{_colActivo}] = @Activo"); cmd.Parameters.AddWithValue("@Activo", chkActivo.Checked); }
if (!string.IsNullOrWhiteSpace(_colEsCentral)) { sets.Add($"[{_colEsCentral}] = @EsCentral"); cmd.Parameters.AddWithValue("@EsCentral", chkEsCentral.Checked); }

// With no writable columns, nothing is sent and the current id is returned.
if (sets.Count == 0) return _id;
cmd.CommandText = $"UPDATE [{_tabla}] SET {string.Join(", ", sets)} WHERE [{_pk}] = @id";
cmd.Parameters.AddWithValue("@id", _id.Value);
cmd.ExecuteNonQuery();
return _id;
}

// For example, with Clave and Descripcion resolved, this builds "INSERT INTO [Almacenes]
// ([Clave],[Descripcion]) VALUES (@p0,@p1);" followed by the identity select.
var cols = new List<string>();
var vals = new List<string>();
using var conn2 = SqlConnectionFactory.OpenNew("Guardar");
using var cmd2 = new SqlCommand { Connection = conn2 };
if (!string.IsNullOrWhiteSpace(_colClave)) AgregarColumna(cmd2, cols, vals, _colClave, clave);
if (!string.IsNullOrWhiteSpace(_colDescripcion)) AgregarColumna(cmd2, cols, vals, _colDescripcion, descripcion);
if (!string.IsNullOrWhiteSpace(_colIdTienda)) AgregarColumna(cmd2, cols, vals, _colIdTienda, lookUpTienda.EditValue ?? DBNull.Value);
if (!string.IsNullOrWhiteSpace(_colActivo)) AgregarColumna(cmd2, cols, vals, _colActivo, chkActivo.Checked);
if (!string.IsNullOrWhiteSpace(_colEsCentral)) AgregarColumna(cmd2, cols, vals, _colEsCentral, chkEsCentral.Checked);
if (cols.Count == 0) return null;

// SCOPE_IDENTITY returns the identity generated in this batch, or NULL when the table has no
// identity column.
cmd2.CommandText = $"INSERT INTO [{_tabla}] ({string.Join(",", cols)}) VALUES ({string.Join(",", vals)});" + "SELECT CAST(SCOPE_IDENTITY() AS INT);";
var scalar = cmd2.ExecuteScalar();
if (scalar == null || scalar == DBNull.Value) return null;
// Storing the new id means the next save takes the UPDATE path instead of inserting again.
_id = Convert.ToInt32(scalar);
this.Text = "Almacenes - Edición";
return _id;
}
private static void AgregarColumna(SqlCommand cmd, List<string> columnas, List<string> parametros, string columna, object? valor)
{
if (columnas.Any(c => c.Equals($"[{columna}]", StringComparison.OrdinalIgnoreCase))) return;
var p = "@p" + columnas.Count;
columnas.Add($"[{columna}]");
parametros.Add(p);
cmd.Parameters.AddWithValue(p, valor ?? DBNull.Value);
}
/// <summary>
/// Tries candidates in order in the dbo schema; OBJECT_ID with type 'U' is NULL unless a user table
/// has that name. Returns an empty string when none match.
/// </summary>
private static string ResolverTabla(params string[] candidatos)
{
using var conn = SqlConnectionFactory.OpenNew("ResolverTabla");
foreach (var c in candidatos)
{
using var cmd = new SqlCommand("SELECT OBJECT_ID(@obj, 'U')", conn);
cmd.Parameters.AddWithValue("@obj", "dbo." + c);
var r = cmd.ExecuteScalar();
if (r != null && r != DBNull.Value) return c;
}
return string.Empty;
}
/// <summary>
/// Returns the first candidate when none exist, so the caller always receives a non-empty name.
/// </summary>
private static string ResolverColumna(string tabla, params string[] candidatos)
{
foreach (var c in candidatos)
{
if (ExisteColumna(tabla, c)) return c;
}
return candidatos.First();
}
private static string ResolverColumnaOpcional(string tabla, params string[] candidatos)
{
foreach (var c in candidatos)
{
if (ExisteColumna(tabla, c)) return c;
}
return string.Empty;
}
/// <summary>
/// COL_LENGTH returns NULL when the table or column is missing. Each probe opens its own
/// connection, so resolution opens one connection per candidate tried.
/// </summary>
private static bool ExisteColumna(string tabla, string columna)
{
using var conn = SqlConnectionFactory.OpenNew("ExisteColumna");
using var cmd = new SqlCommand("SELECT COL_LENGTH(@tabla, @col)", conn);
cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);
cmd.Parameters.AddWithValue("@col", columna);
var r = cmd.ExecuteScalar();
return r != null && r != DBNull.Value;
}
/// <summary>
/// The store table and its columns are fixed names, unlike the warehouse table. Stores with a NULL
/// Activo count as active, and the list is sorted by name.
/// </summary>
private void CargarTiendasSiAplica()
{
if (string.IsNullOrWhiteSpace(_colIdTienda)) return;
var dt = new DataTable();
using var conn = SqlConnectionFactory.OpenNew("CargarTiendasSiAplica");
using var da = new SqlDataAdapter("SELECT IdTienda, Nombre FROM dbo.Tiendas WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", conn);
da.Fill(dt);
lookUpTienda.Properties.DataSource = dt;
lookUpTienda.Properties.DisplayMember = "Nombre";
lookUpTienda.Properties.ValueMember = "IdTienda";
lookUpTienda.Properties.ShowHeader = false;
lookUpTienda.Properties.NullText = "";
}
/// <summary>
/// Hides the layout item for each missing column. The description editor stays visible and uses the
/// resolved column name as its label.
/// </summary>
private void ConfigurarCamposVisibles()
{
layoutControlItem1.Visibility = string.IsNullOrWhiteSpace(_colClave) ? LayoutVisibility.Never : LayoutVisibility.Always;
layoutTienda.Visibility = string.IsNullOrWhiteSpace(_colIdTienda) ? LayoutVisibility.Never : LayoutVisibility.Always;
layoutActivo.Visibility = string.IsNullOrWhiteSpace(_colActivo) ? LayoutVisibility.Never : LayoutVisibility.Always;
layoutEsCentral.Visibility = string.IsNullOrWhiteSpace(_colEsCentral) ? LayoutVisibility.Never : LayoutVisibility.Always;
layoutDescripcion.Text = string.IsNullOrWhiteSpace(_colDescripcion) ? "Descripción" : _colDescripcion;
}
/// <summary>
/// When editing, the current row is excluded, so a record can keep its own key. ExecuteScalar
/// returns null when no row matches, which yields false.
/// </summary>
private bool ExisteClaveDuplicada(string clave)
{
if (string.IsNullOrWhiteSpace(_colClave) || string.IsNullOrWhiteSpace(clave)) return false;
var sqlCmd = _id.HasValue
    ? $"SELECT TOP 1 1 FROM [{_tabla}] WHERE [{_colClave}] = @Clave AND [{_pk}] <> @Id"
    : $"SELECT TOP 1 1 FROM [{_tabla}] WHERE [{_colClave}] = @Clave";
using var conn = SqlConnectionFactory.OpenNew("ExisteClaveDuplicada");
using var cmd = new SqlCommand(sqlCmd, conn);
cmd.Parameters.AddWithValue("@Clave", clave);
if (_id.HasValue) cmd.Parameters.AddWithValue("@Id", _id.Value);
return cmd.ExecuteScalar() != null;
}
protected override void Dispose(bool disposing)
{
if (disposing && (components != null))
{
components.Dispose();
}
base.Dispose(disposing);
}
/// <summary>
/// Builds the fixed layout: five editor rows stacked at 24-pixel steps, with the two buttons at the
/// bottom right beside an empty spacer.
/// </summary>
private void InitializeComponent()  
    {
        this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
        this.txtCampo1 = new DevExpress.XtraEditors.TextEdit();
        this.txtDescripcion = new DevExpress.XtraEditors.TextEdit();
        this.lookUpTienda = new DevExpress.XtraEditors.LookUpEdit();
        this.chkActivo = new DevExpress.XtraEditors.CheckEdit();
        this.chkEsCentral = new DevExpress.XtraEditors.CheckEdit();
        this.btnGuardar = new DevExpress.XtraEditors.SimpleButton();
        this.btnCancelar = new DevExpress.XtraEditors.SimpleButton();
        this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
        this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
        this.layoutDescripcion = new DevExpress.XtraLayout.LayoutControlItem();
        this.layoutTienda = new DevExpress.XtraLayout.LayoutControlItem();
        this.layoutActivo = new DevExpress.XtraLayout.LayoutControlItem();
        this.layoutEsCentral = new DevExpress.XtraLayout.LayoutControlItem();
        this.emptySpaceItem1 = new DevExpress.XtraLayout.EmptySpaceItem();
        this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
        this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
        ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
        this.layoutControl1.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.txtCampo1.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.txtDescripcion.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.lookUpTienda.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.chkActivo.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.chkEsCentral.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.layoutDescripcion)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.layoutTienda)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.layoutActivo)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.layoutEsCentral)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem1)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
        this.SuspendLayout();
        this.layoutControl1.Controls.Add(this.txtCampo1);
        this.layoutControl1.Controls.Add(this.txtDescripcion);
        this.layoutControl1.Controls.Add(this.lookUpTienda);
        this.layoutControl1.Controls.Add(this.chkActivo);
        this.layoutControl1.Controls.Add(this.chkEsCentral);
        this.layoutControl1.Controls.Add(this.btnGuardar);
        this.layoutControl1.Controls.Add(this.btnCancelar);
        this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
        this.layoutControl1.Location = new System.Drawing.Point(0, 0);
        this.layoutControl1.Name = "layoutControl1";
        this.layoutControl1.Root = this.layoutControlGroup1;
        this.layoutControl1.Size = new System.Drawing.Size(620, 260);
        this.layoutControl1.TabIndex = 0;
        this.txtCampo1.Location = new System.Drawing.Point(88, 12);
        this.txtCampo1.Name = "txtCampo1";
        this.txtCampo1.StyleController = this.layoutControl1;
        this.txtCampo1.Size = new System.Drawing.Size(520, 20);
        this.txtCampo1.TabIndex = 0;
        this.txtDescripcion.Location = new System.Drawing.Point(88, 36);
        this.txtDescripcion.Name = "txtDescripcion";
        this.txtDescripcion.StyleController = this.layoutControl1;
        this.txtDescripcion.Size = new System.Drawing.Size(520, 20);
        this.txtDescripcion.TabIndex = 1;
        this.lookUpTienda.Location = new System.Drawing.Point(88, 60);
        this.lookUpTienda.Name = "lookUpTienda";
        this.lookUpTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        this.lookUpTienda.Properties.NullText = "";
        this.lookUpTienda.Size = new System.Drawing.Size(520, 20);
        this.lookUpTienda.StyleController = this.layoutControl1;
        this.lookUpTienda.TabIndex = 2;
        this.chkActivo.EditValue = true;
        this.chkActivo.Location = new System.Drawing.Point(88, 84);
        this.chkActivo.Name = "chkActivo";
        this.chkActivo.Properties.Caption = "";
        this.chkActivo.Size = new System.Drawing.Size(520, 19);
        this.chkActivo.StyleController = this.layoutControl1;
        this.chkActivo.TabIndex = 3;
        this.chkEsCentral.EditValue = false;
        this.chkEsCentral.Location = new System.Drawing.Point(88, 107);
        this.chkEsCentral.Name = "chkEsCentral";
        this.chkEsCentral.Properties.Caption = "";
        this.chkEsCentral.Size = new System.Drawing.Size(520, 19);
        this.chkEsCentral.StyleController = this.layoutControl1;
        this.chkEsCentral.TabIndex = 4;
        this.btnGuardar.Text = "Guardar";
        this.btnGuardar.Name = "btnGuardar";
        this.btnGuardar.StyleController = this.layoutControl1;
        this.btnGuardar.TabIndex = 5;
        this.btnCancelar.Text = "Cancelar";
        this.btnCancelar.Name = "btnCancelar";
        this.btnCancelar.StyleController = this.layoutControl1;
        this.btnCancelar.TabIndex = 6;
        this.layoutControlGroup1.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
        this.layoutControlGroup1.GroupBordersVisible = false;
        this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[]
        {
            this.layoutControlItem1,
            this.layoutDescripcion,
            this.layoutTienda,
            this.layoutActivo,
            this.layoutEsCentral,
            this.emptySpaceItem1,
            this.layoutControlItem2,
            this.layoutControlItem3
        });
        this.layoutControlGroup1.Name = "Root";
        this.layoutControlGroup1.Size = new System.Drawing.Size(620, 260);
        this.layoutControlGroup1.TextVisible = false;
        this.layoutControlItem1.Control = this.txtCampo1;
        this.layoutControlItem1.Location = new System.Drawing.Point(0, 0);
        this.layoutControlItem1.Name = "layoutControlItem1";
        this.layoutControlItem1.Size = new System.Drawing.Size(600, 24);
        this.layoutControlItem1.Text = "Clave";
        this.layoutControlItem1.TextSize = new System.Drawing.Size(64, 13);
        this.layoutDescripcion.Control = this.txtDescripcion;
        this.layoutDescripcion.Location = new System.Drawing.Point(0, 24);
        this.layoutDescripcion.Name = "layoutDescripcion";
        this.layoutDescripcion.Size = new System.Drawing.Size(600, 24);
        this.layoutDescripcion.Text = "Descripción";
        this.layoutDescripcion.TextSize = new System.Drawing.Size(64, 13);
        this.layoutTienda.Control = this.lookUpTienda;
        this.layoutTienda.Location = new System.Drawing.Point(0, 48);
        this.layoutTienda.Name = "layoutTienda";
        this.layoutTienda.Size = new System.Drawing.Size(600, 24);
        this.layoutTienda.Text = "Tienda";
        this.layoutTienda.TextSize = new System.Drawing.Size(64, 13);
        this.layoutActivo.Control = this.chkActivo;
        this.layoutActivo.Location = new System.Drawing.Point(0, 72);
        this.layoutActivo.Name = "layoutActivo";
        this.layoutActivo.Size = new System.Drawing.Size(600, 23);
        this.layoutActivo.Text = "Activo";
        this.layoutActivo.TextSize = new System.Drawing.Size(64, 13);
        this.layoutEsCentral.Control = this.chkEsCentral;
        this.layoutEsCentral.Location = new System.Drawing.Point(0, 95);
        this.layoutEsCentral.Name = "layoutEsCentral";
        this.layoutEsCentral.Size = new System.Drawing.Size(600, 23);
        this.layoutEsCentral.Text = "Es Central";
        this.layoutEsCentral.TextSize = new System.Drawing.Size(64, 13);
        this.emptySpaceItem1.AllowHotTrack = false;
        this.emptySpaceItem1.Location = new System.Drawing.Point(0, 118);
        this.emptySpaceItem1.Name = "emptySpaceItem1";
        this.emptySpaceItem1.Size = new System.Drawing.Size(442, 122);
        this.emptySpaceItem1.TextSize = new System.Drawing.Size(0, 0);
        this.layoutControlItem2.Control = this.btnGuardar;
        this.layoutControlItem2.Location = new System.Drawing.Point(442, 118);
        this.layoutControlItem2.Name = "layoutControlItem2";
        this.layoutControlItem2.Size = new System.Drawing.Size(79, 122);
        this.layoutControlItem2.TextSize = new System.Drawing.Size(0, 0);
        this.layoutControlItem2.TextVisible = false;
        this.layoutControlItem3.Control = this.btnCancelar;
        this.layoutControlItem3.Location = new System.Drawing.Point(521, 118);
        this.layoutControlItem3.Name = "layoutControlItem3";
        this.layoutControlItem3.Size = new System.Drawing.Size(79, 122);
        this.layoutControlItem3.TextSize = new System.Drawing.Size(0, 0);
        this.layoutControlItem3.TextVisible = false;
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(620, 260);
        this.Controls.Add(this.layoutControl1);
        this.Name = "FrmAlmacenes";
        this.Text = "FrmAlmacenes";
        ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
        this.layoutControl1.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(this.txtCampo1.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.txtDescripcion.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.lookUpTienda.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.chkActivo.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.chkEsCentral.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.layoutDescripcion)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.layoutTienda)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.layoutActivo)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.layoutEsCentral)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem1)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
        this.ResumeLayout(false);
    }
}
}
