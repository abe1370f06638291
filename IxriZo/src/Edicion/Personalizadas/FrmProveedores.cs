/*
 * Edits one supplier row in a database whose supplier table and column names vary. On Load,
 * Inicializar finds the table and each column by trying candidate names through OBJECT_ID and
 * COL_LENGTH queries. It hides the fields whose column is missing and adds a credit-days spinner
 * only when a DiasCredito column exists. The resolved names live in the _col* fields, where an
 * empty string means absent, and every reader and writer helper skips an empty name. Ir switches
 * between a blank new record and a loaded one, while Guardar validates and then builds a
 * parameterized UPDATE, or an INSERT that returns the new identity. Resolution must finish before
 * Ir or Guardar run, because both build SQL from _tabla and _pk.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Edicion.Personalizadas
{
    /// <summary>
    /// Form for one supplier, where the id in _id decides between insert and update; SoloConsulta
    /// comes from the ICatalogoSoloConsulta contract.
    /// </summary>
    public class FrmProveedores : DevExpress.XtraEditors.XtraForm, ICatalogoSoloConsulta
    {
        /// <summary>
        /// Key of the record on screen, where null means a new record not yet inserted; Ir and a
        /// successful INSERT in Guardar overwrite it.
        /// </summary>
        private int? _id;
        /// <summary>
        /// Set once in Inicializar, it gates every read and write of the DiasCredito column and
        /// whether the spinner joins the layout.
        /// </summary>
        private bool _tieneDiasCredito;
        /// <summary>
        /// Designer container released in Dispose; InitializeComponent never assigns it, so Dispose
        /// skips it while it is null.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Init-only, so it can be set only in an object initializer when the form is created; the
        /// attributes keep the designer from showing or serializing it.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool SoloConsulta { get; init; }

        // ==== Columnas reales de la tabla (se resuelven al cargar: no se asume el nombre) ====
        private string _tabla = string.Empty;
        /// <summary>
        /// Primary key column, required together with _tabla; Inicializar closes the form when it
        /// can't be found.
        /// </summary>
        private string _pk = string.Empty;
        /// <summary>
        /// Name column, also required; Guardar rejects an empty name before any SQL runs.
        /// </summary>
        private string _colNombre = string.Empty;
        /// <summary>
        /// Optional columns start here. An empty string means this database lacks the column: its
        /// layout item is hidden, and LeerTexto, AgregarColumna and AgregarAsignacion skip it.
        /// </summary>
        private string _colContacto = string.Empty;
        private string _colTelefono = string.Empty;
        private string _colEmail = string.Empty;
        private string _colRfc = string.Empty;
        private string _colDireccion = string.Empty;
        private string _colCiudad = string.Empty;
        private string _colEstado = string.Empty;
        private string _colCp = string.Empty;
        private string _colPais = string.Empty;
        private string _colActivo = string.Empty;
        private string _colFechaCreacion = string.Empty;
        private string _colFechaModificacion = string.Empty;
        /// <summary>
        /// When this column is present, Guardar makes the key mandatory.
        /// </summary>
        private string _colClave = string.Empty;
        // Datos fiscales para la DIOT.
        private string _colResidencia = string.Empty;
        /// <summary>
        /// Foreign tax id, which Guardar requires when the residence is set and is not MEX.
        /// </summary>
        private string _colNumRegIdTrib = string.Empty;
        /// <summary>
        /// Written only when the residence is ZZZ; for any other residence Guardar writes NULL
        /// here.
        /// </summary>
        private string _colLugarJurisdiccion = string.Empty;
        /// <summary>
        /// Created in code rather than by the designer, it joins the layout only when DiasCredito
        /// exists and holds whole days from 0 to 3650.
        /// </summary>
        private readonly SpinEdit _spinDiasCredito = new SpinEdit();

        /// <summary>
        /// Passing an id opens that supplier for editing, and no id opens a blank new one; no data
        /// is read until Load.
        /// </summary>
        public FrmProveedores(int? id = null)
        {
            _id = id;
            // Must run before the title and button text are set, since it creates btnGuardar.
            InitializeComponent();

            // Title and button text follow _id; Ir and a successful insert reset them the same
            // way.
            Text = _id == null ? "Proveedores - Alta" : "Proveedores - Edición";
            btnGuardar.Text = _id == null ? "Agregar" : "Modificar";

            // Database work waits for Load, where Inicializar may Close the form when the table or
            // key is missing.
            Load += (_, __) => Inicializar();
        }

        /// <summary>
        /// Resolves the schema, adapts the layout to it, shows the first record and then hands the
        /// form to CatalogoCrudEnganche. The order matters because each step reads names set by the
        /// one before.
        /// </summary>
        private void Inicializar()
        {
            // Tries the candidates in order and keeps the first existing dbo user table; an empty
            // result means neither exists.
            _tabla = ResolverTabla("Proveedores", "proveedores");
            if (string.IsNullOrWhiteSpace(_tabla))
            {
                XtraMessageBox.Show("No se encontró la tabla para proveedores.", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Close plus return is needed because nothing below may run with an empty table
                // name, which is pasted into SQL.
                Close();
                return;
            }

            // Columnas reales en este POS: una base vieja tiene su propio esquema y se le detecta por NOMBRE.
            _pk = ResolverColumna(_tabla, "IdProveedor", "id", "id_proveedor");
            // Candidates are tried in order, so when a table has both Nombre and DESCRIPCION,
            // Nombre wins.
            _colNombre = ResolverColumna(_tabla, "Nombre", "DESCRIPCION", "Descripcion");
            if (_pk.Length == 0 || _colNombre.Length == 0)
            {
                XtraMessageBox.Show(
                    "La tabla de proveedores de esta base no tiene su llave o su nombre: no se puede editar aquí.",
                    "Proveedores", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }
            // Each call runs one COL_LENGTH query per candidate until one matches, on a fresh
            // connection each time.
            _colContacto = ResolverColumna(_tabla, "Contacto");
            _colTelefono = ResolverColumna(_tabla, "Telefono", "Teléfono");
            _colEmail = ResolverColumna(_tabla, "Email", "Correo");
            _colRfc = ResolverColumna(_tabla, "RFC", "Rfc");
            _colDireccion = ResolverColumna(_tabla, "Direccion", "Dirección");
            _colCiudad = ResolverColumna(_tabla, "Ciudad");
            _colEstado = ResolverColumna(_tabla, "Estado");
            _colCp = ResolverColumna(_tabla, "CP", "CodigoPostal", "CódigoPostal");
            _colPais = ResolverColumna(_tabla, "Pais", "País");
            _colActivo = ResolverColumna(_tabla, "Activo");
            _colFechaCreacion = ResolverColumna(_tabla, "FechaCreacion", "FechaAlta");
            _colFechaModificacion = ResolverColumna(_tabla, "FechaModificacion", "FechaActualizacion");
            _colClave = ResolverColumna(_tabla, "Clave");
            // The three fiscal columns have a single candidate each; a database without them hides
            // the fiscal fields and skips their checks in Guardar.
            _colResidencia = ResolverColumna(_tabla, "PaisResidenciaFiscal");
            _colNumRegIdTrib = ResolverColumna(_tabla, "NumRegIdTrib");
            _colLugarJurisdiccion = ResolverColumna(_tabla, "LugarJurisdiccionFiscal");

            // Los campos cuya columna no existe en esta base se ocultan.
            foreach ((string col, DevExpress.XtraLayout.LayoutControlItem item) in new (string, DevExpress.XtraLayout.LayoutControlItem)[]
            {
                (_colContacto, layoutControlItemContacto), (_colTelefono, layoutControlItemTelefono),
                (_colEmail, layoutControlItemEmail), (_colRfc, layoutControlItemRFC),
                (_colDireccion, layoutControlItemDireccion), (_colCiudad, layoutControlItemCiudad),
                (_colEstado, layoutControlItemEstado), (_colCp, layoutControlItemCP),
                (_colPais, layoutControlItemPais), (_colActivo, layoutControlItemActivo),
                (_colFechaCreacion, layoutControlItemFechaCreacion),
                (_colFechaModificacion, layoutControlItemFechaModificacion),
                (_colClave, layoutControlItemClave),
                (_colResidencia, layoutControlItemResidenciaFiscal),
                (_colNumRegIdTrib, layoutControlItemNumRegIdTrib),
                (_colLugarJurisdiccion, layoutControlItemLugarJurisdiccion)
            })
                if (col.Length == 0) item.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;

            // La residencia fiscal se elige de un catálogo del SAT.
            if (_colResidencia.Length > 0) CargarPaises();

            // Probed by its literal name, unlike the others, so every later access uses the string
            // DiasCredito directly.
            _tieneDiasCredito = ExisteColumna(_tabla, "DiasCredito");
            if (_tieneDiasCredito)
            {
                // Whole values only, matching the (int) cast Guardar applies to the spinner value.
                _spinDiasCredito.Properties.IsFloatValue = false;
                _spinDiasCredito.Properties.MinValue = 0;
                _spinDiasCredito.Properties.MaxValue = 3650;
                var itemDias = layoutControl1.AddItem("Días crédito", _spinDiasCredito);
                // Places the new row directly under Email in the layout.
                itemDias.Move(layoutControlItemEmail, DevExpress.XtraLayout.Utils.InsertType.Bottom);
            }

            // Runs after resolution because CargarRegistro builds its SELECT from _tabla and _pk.
            Ir(_id);

            // Hands over the table, a getter for the current _id, Guardar and Ir as callbacks, the
            // column names with absent ones dropped by the Where, and the two buttons.
            CatalogoCrudEnganche.Montar(this, new[] { _tabla }, () => _id, Guardar, Ir,
                new[] { _colNombre, _colContacto, _colTelefono, _colEmail, _colRfc,
                _colDireccion, _colCiudad, _colEstado, _colCp, _colPais, _colActivo,
                _colClave, _colFechaCreacion, _colFechaModificacion, "DiasCredito", _colResidencia, _colNumRegIdTrib,
                        _colLugarJurisdiccion }.Where(c => c.Length > 0).ToArray(),
                null, btnGuardar, btnCancelar);
        }

        /// <summary>
        /// Switches the form to a record: it loads the record when id has a value, and otherwise
        /// clears every field to new-record defaults. It is also handed to CatalogoCrudEnganche as
        /// a callback.
        /// </summary>
        private void Ir(int? id)
        {
            // _id is set first because CargarRegistro reads _id.Value rather than taking a
            // parameter.
            _id = id;
            Text = id == null ? "Proveedores - Alta" : "Proveedores - Edición";
            btnGuardar.Text = id == null ? "Agregar" : "Modificar";

            if (id != null)
            {
                CargarRegistro();
                return;
            }

            // Clears text boxes even when their column is absent and hidden, since Guardar skips
            // those columns anyway.
            foreach (var c in new[] { txtIdProveedor, txtNombre, txtContacto, txtTelefono, txtEmail, txtRFC,
                txtDireccion, txtCiudad, txtEstado, txtCP, txtPais, txtClave })
                c.Text = string.Empty;
            _spinDiasCredito.Value = 0;
            lueResidenciaFiscal.EditValue = null;
            txtNumRegIdTrib.Text = string.Empty;
            txtLugarJurisdiccion.Text = string.Empty;
            // A new supplier starts active, and both dates show the current time; on insert only
            // the creation date's value is used, while the modification date is taken fresh.
            chkActivo.Checked = true;
            dateFechaCreacion.EditValue = HorarioSistema.Ahora();
            dateFechaModificacion.EditValue = HorarioSistema.Ahora();
        }

        /// <summary>
        /// Reads one row by key and copies it into the editors; if no row matches, the editors keep
        /// whatever they showed before.
        /// </summary>
        private void CargarRegistro()
        {
            // _tabla/_pk/_colNombre ya están resueltos (los valida Inicializar): niguno se asume por nombre.
            string sql = $"SELECT * FROM [{_tabla}] WHERE [{_pk}] = @id";
            // The connection, command and reader are disposed at the end of the method by the
            // using declarations.
            using var cn = SqlConnectionFactory.OpenNew("CargarRegistro", "C:\\ixrizo-inst\\IxriZo\\Edicion\\Personalizadas\\FrmProveedores.cs");
            using var cmd = new SqlCommand(sql, cn);
            // Only called from Ir with a non-null id, so _id.Value holds here.
            cmd.Parameters.AddWithValue("@id", _id.Value);
            using var dr = cmd.ExecuteReader();
            if (!dr.Read()) return;

            // LeerTexto returns an empty string for absent columns and for DBNull, so hidden or
            // NULL fields load as blank.
            txtIdProveedor.Text = LeerTexto(dr, _pk);
            txtNombre.Text = LeerTexto(dr, _colNombre);
            txtContacto.Text = LeerTexto(dr, _colContacto);
            txtTelefono.Text = LeerTexto(dr, _colTelefono);
            txtEmail.Text = LeerTexto(dr, _colEmail);
            txtRFC.Text = LeerTexto(dr, _colRfc);
            txtDireccion.Text = LeerTexto(dr, _colDireccion);
            txtCiudad.Text = LeerTexto(dr, _colCiudad);
            txtEstado.Text = LeerTexto(dr, _colEstado);
            txtCP.Text = LeerTexto(dr, _colCp);
            txtPais.Text = LeerTexto(dr, _colPais);
            txtClave.Text = LeerTexto(dr, _colClave);
            // A blank residence becomes null, so the lookup shows its NullText for a domestic
            // supplier.
            string residencia = LeerTexto(dr, _colResidencia).Trim();
            lueResidenciaFiscal.EditValue = residencia.Length == 0 ? null : residencia;
            txtNumRegIdTrib.Text = LeerTexto(dr, _colNumRegIdTrib);
            txtLugarJurisdiccion.Text = LeerTexto(dr, _colLugarJurisdiccion);
            // An absent column or a NULL counts as active, matching the default for a new record.
            chkActivo.Checked = LeerBooleano(dr, _colActivo, true);
            // An absent column or a NULL yields null, which leaves the date editor empty.
            dateFechaCreacion.EditValue = LeerFecha(dr, _colFechaCreacion);
            dateFechaModificacion.EditValue = LeerFecha(dr, _colFechaModificacion);
            // DiasCredito is read by its literal name only when ExisteColumna found it. A NULL
            // shows 0, the same as a new record.
            if (_tieneDiasCredito)
                _spinDiasCredito.Value = dr["DiasCredito"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["DiasCredito"]);
        }

        /// <summary>
        /// Returns the saved id, or null when validation fails or the INSERT yields no identity.
        /// Name is always required; Clave is required only when its column exists.
        /// </summary>
        private int? Guardar()
        {
            // Validation runs before any connection opens. Each failure shows a message, focuses
            // the field and returns null, so nothing is saved.
            string nombre = txtNombre.Text.Trim();
            if (string.IsNullOrWhiteSpace(nombre))
            {
                XtraMessageBox.Show("Ingrese el nombre del proveedor.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtNombre.Focus();
                return null;
            }

            string clave = txtClave.Text.Trim();
            // Clave is required only when this database has the column; otherwise any typed value
            // is ignored.
            if (_colClave.Length > 0 && string.IsNullOrWhiteSpace(clave))
            {
                XtraMessageBox.Show("Ingrese la clave del proveedor.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtClave.Focus();
                return null;
            }

            // Normalized to trimmed upper case, so an EditValue such as " abc " compares as "ABC";
            // a null or non-string EditValue becomes empty.
            string residencia = ((lueResidenciaFiscal.EditValue as string) ?? string.Empty).Trim().ToUpperInvariant();
            string numRegIdTrib = txtNumRegIdTrib.Text.Trim();
            // El número fiscal extranjero es obligatorio si el proveedor es extranjero: la DIOT
            // lo exige junto con su residencia fiscal.
            if (_colResidencia.Length > 0 && residencia.Length > 0 && residencia != "MEX" && numRegIdTrib.Length == 0)
            {
                XtraMessageBox.Show("Un proveedor extranjero necesita su número de identificación fiscal (el de su país): la DIOT lo exige junto con su residencia fiscal. Captúrelo, o deje la residencia fiscal en México.",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtNumRegIdTrib.Focus();
                return null;
            }
            // ZZZ = «Otro» en el catálogo del SAT: la DIOT pide además el lugar de la jurisdicción fiscal del proveedor.
            bool residenciaOtro = residencia == "ZZZ";
            string lugarJurisdiccion = txtLugarJurisdiccion.Text.Trim();
            // Checked only when the place column exists; without that column, a ZZZ residence
            // saves with no place.
            if (_colLugarJurisdiccion.Length > 0 && residenciaOtro && lugarJurisdiccion.Length == 0)
            {
                XtraMessageBox.Show("Con el país de residencia fiscal «Otro» la DIOT pide además el lugar de la jurisdicción fiscal del proveedor (por ejemplo, «Islas Caimán»). Captúrelo, o elija su país en la lista.",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtLugarJurisdiccion.Focus();
                return null;
            }

            // Empty strings become DBNull so the fiscal columns store NULL rather than blanks. For
            // example, an empty residence and an empty tax id both write NULL.
            object p_paisRes2 = residencia.Length == 0 ? DBNull.Value : residencia;
            object p_numReg = numRegIdTrib.Length == 0 ? DBNull.Value : numRegIdTrib;
            // The place is kept only for ZZZ, so choosing another country and saving writes NULL
            // over any stored place, even if the box still has text.
            object p_lugar = residenciaOtro && lugarJurisdiccion.Length > 0 ? (object)lugarJurisdiccion : DBNull.Value;

            // The creation date comes from the editor when it holds a DateTime, set by Ir or
            // loaded, and otherwise is now; it is written only on INSERT.
            object fechaCreacion = dateFechaCreacion.EditValue is DateTime fc ? fc : HorarioSistema.Ahora();
            object ahora = HorarioSistema.Ahora();

            // For an existing record, only present columns are updated; the creation date is not
            // in the SET list, so edits never change it.
            if (_id != null)
            {
                // Holds "[col] = @pN" fragments, and its Count numbers the next parameter.
                var sets = new List<string>();
                using var cnU = SqlConnectionFactory.OpenNew("Guardar", "C:\\ixrizo-inst\\IxriZo\\Edicion\\Personalizadas\\FrmProveedores.cs");
                using var cmdU = new SqlCommand { Connection = cnU };

                AgregarAsignacion(cmdU, sets, _colNombre, nombre);
                AgregarAsignacion(cmdU, sets, _colContacto, txtContacto.Text.Trim());
                AgregarAsignacion(cmdU, sets, _colTelefono, txtTelefono.Text.Trim());
                AgregarAsignacion(cmdU, sets, _colEmail, txtEmail.Text.Trim());
                AgregarAsignacion(cmdU, sets, _colRfc, txtRFC.Text.Trim());
                AgregarAsignacion(cmdU, sets, _colDireccion, txtDireccion.Text.Trim());
                AgregarAsignacion(cmdU, sets, _colCiudad, txtCiudad.Text.Trim());
                AgregarAsignacion(cmdU, sets, _colEstado, txtEstado.Text.Trim());
                AgregarAsignacion(cmdU, sets, _colCp, txtCP.Text.Trim());
                AgregarAsignacion(cmdU, sets, _colPais, txtPais.Text.Trim());
                AgregarAsignacion(cmdU, sets, _colActivo, chkActivo.Checked);
                AgregarAsignacion(cmdU, sets, _colFechaModificacion, ahora);
                AgregarAsignacion(cmdU, sets, _colClave, clave);
                // DiasCredito has no _col field, so the flag guards it instead of an empty name.
                if (_tieneDiasCredito)
                    AgregarAsignacion(cmdU, sets, "DiasCredito", (int)_spinDiasCredito.Value);
                AgregarAsignacion(cmdU, sets, _colResidencia, p_paisRes2);
                AgregarAsignacion(cmdU, sets, _colNumRegIdTrib, p_numReg);
                AgregarAsignacion(cmdU, sets, _colLugarJurisdiccion, p_lugar);

                // The name column is always resolved by now, so sets has at least one entry and
                // the SET clause is never empty. @id can't clash with the @pN names.
                cmdU.CommandText = $"UPDATE [{_tabla}] SET {string.Join(",", sets)} WHERE [{_pk}] = @id";
                cmdU.Parameters.AddWithValue("@id", _id.Value);
                cmdU.ExecuteNonQuery();
                return _id;
            }

            // For a new record, columns and parameter names grow in step, so cols[i] pairs with
            // vals[i]. With only Nombre and Activo present, cols is [Nombre],[Activo] and vals is
            // @p0,@p1.
            var cols = new List<string>();
            var vals = new List<string>();
            using var cnI = SqlConnectionFactory.OpenNew("Guardar", "C:\\ixrizo-inst\\IxriZo\\Edicion\\Personalizadas\\FrmProveedores.cs");
            using var cmdI = new SqlCommand { Connection = cnI };

            AgregarColumna(cmdI, cols, vals, _colNombre, nombre);
            AgregarColumna(cmdI, cols, vals, _colContacto, txtContacto.Text.Trim());
            AgregarColumna(cmdI, cols, vals, _colTelefono, txtTelefono.Text.Trim());
            AgregarColumna(cmdI, cols, vals, _colEmail, txtEmail.Text.Trim());
            AgregarColumna(cmdI, cols, vals, _colRfc, txtRFC.Text.Trim());
            AgregarColumna(cmdI, cols, vals, _colDireccion, txtDireccion.Text.Trim());
            AgregarColumna(cmdI, cols, vals, _colCiudad, txtCiudad.Text.Trim());
            AgregarColumna(cmdI, cols, vals, _colEstado, txtEstado.Text.Trim());
            AgregarColumna(cmdI, cols, vals, _colCp, txtCP.Text.Trim());
            AgregarColumna(cmdI, cols, vals, _colPais, txtPais.Text.Trim());
            AgregarColumna(cmdI, cols, vals, _colActivo, chkActivo.Checked);
            AgregarColumna(cmdI, cols, vals, _colFechaCreacion, fechaCreacion);
            AgregarColumna(cmdI, cols, vals, _colFechaModificacion, ahora);
            AgregarColumna(cmdI, cols, vals, _colClave, clave);
            if (_tieneDiasCredito)
                AgregarColumna(cmdI, cols, vals, "DiasCredito", (int)_spinDiasCredito.Value);
            AgregarColumna(cmdI, cols, vals, _colResidencia, p_paisRes2);
            AgregarColumna(cmdI, cols, vals, _colNumRegIdTrib, p_numReg);
            AgregarColumna(cmdI, cols, vals, _colLugarJurisdiccion, p_lugar);

            // Both statements run in one batch, so SCOPE_IDENTITY gives the identity made by this
            // INSERT; the CAST makes ExecuteScalar hand back an int.
            cmdI.CommandText = $"INSERT INTO [{_tabla}] ({string.Join(",", cols)}) VALUES ({string.Join(",", vals)});" +
                               "SELECT CAST(SCOPE_IDENTITY() AS INT);";
            object sc = cmdI.ExecuteScalar();
            // NULL comes back when the INSERT generated no identity value; the form then stays in
            // new mode and the caller gets null.
            if (sc == null || sc == DBNull.Value)
                return null;

            // From here on the form edits the new row, so a second save becomes an UPDATE rather
            // than another INSERT.
            _id = Convert.ToInt32(sc);
            txtIdProveedor.Text = _id.ToString();
            Text = "Proveedores - Edición";
            btnGuardar.Text = "Modificar";
            return _id;
        }

        /// <summary>
        /// An absent column gives an empty string, and DBNull also becomes empty through
        /// Convert.ToString.
        /// </summary>
        private static string LeerTexto(SqlDataReader dr, string columna) =>
            columna.Length == 0 ? string.Empty : Convert.ToString(dr[columna]) ?? string.Empty;

        /// <summary>
        /// Falls back to defaultValue both for an absent column and for NULL.
        /// </summary>
        private static bool LeerBooleano(SqlDataReader dr, string columna, bool defaultValue) =>
            columna.Length == 0 ? defaultValue : (dr[columna] == DBNull.Value ? defaultValue : Convert.ToBoolean(dr[columna]));

        /// <summary>
        /// Returns a boxed DateTime or null, so the result can go straight into a DateEdit's
        /// EditValue.
        /// </summary>
        private static object LeerFecha(SqlDataReader dr, string columna) =>
            columna.Length == 0 ? null : (dr[columna] == DBNull.Value ? null : (object)Convert.ToDateTime(dr[columna]));

        /// <summary>
        /// Appends one INSERT column and its parameter. It skips an absent column and one already
        /// added, compared case-insensitively, so the first value given for a name wins.
        /// </summary>
        private static void AgregarColumna(SqlCommand cmd, List<string> columnas, List<string> parametros, string columna, object valor)
        {
            if (columna.Length == 0) return;
            if (columnas.Any(c => c.Equals("[" + columna + "]", StringComparison.OrdinalIgnoreCase))) return;
            // Numbered from the current count, so names stay consecutive when columns are skipped:
            // the third column actually added is @p2.
            string p = "@p" + columnas.Count;
            columnas.Add("[" + columna + "]");
            parametros.Add(p);
            // A null value is sent as DBNull so the column receives SQL NULL.
            cmd.Parameters.AddWithValue(p, valor ?? DBNull.Value);
        }

        // El UPDATE no escribe en la misma columna dos veces.
        private static void AgregarAsignacion(SqlCommand cmd, List<string> asignaciones, string columna, object valor)
        {
            if (columna.Length == 0) return;
            // Matches on the "[col]" prefix of each fragment, case-insensitively, so the first
            // assignment for a column wins.
            if (asignaciones.Any(c => c.StartsWith("[" + columna + "]", StringComparison.OrdinalIgnoreCase))) return;
            string p = "@p" + asignaciones.Count;
            asignaciones.Add("[" + columna + "] = " + p);
            cmd.Parameters.AddWithValue(p, valor ?? DBNull.Value);
        }

        /// <summary>
        /// Returns the first candidate that exists as a user table in dbo, or empty when none does;
        /// all checks share one connection.
        /// </summary>
        private static string ResolverTabla(params string[] candidatos)
        {
            using var cn = SqlConnectionFactory.OpenNew("ResolverTabla", "C:\\ixrizo-inst\\IxriZo\\Edicion\\Personalizadas\\FrmProveedores.cs");
            foreach (var c in candidatos)
            {
                // OBJECT_ID with type 'U' returns NULL unless dbo.<name> is a user table.
                using var cmd = new SqlCommand("SELECT OBJECT_ID(@obj, 'U')", cn);
                cmd.Parameters.AddWithValue("@obj", "dbo." + c);
                var r = cmd.ExecuteScalar();
                if (r != null && r != DBNull.Value)
                    return c;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first candidate column found in dbo.tabla, in the order given, or empty. An
        /// empty result hides the field and turns off its reads and writes.
        /// </summary>
        private static string ResolverColumna(string tabla, params string[] candidatos)
        {
            foreach (var c in candidatos)
            {
                if (ExisteColumna(tabla, c))
                    return c;
            }

            return string.Empty;
        }

        /// <summary>
        /// Fills the residence lookup from dbo.sat_paises when that table exists. Otherwise the
        /// batch returns the same two columns with no rows, so the lookup binds either way.
        /// </summary>
        private void CargarPaises()
        {
            var dt = new DataTable();
            // A failed query is only logged; dt stays empty and the tooltip then tells the user
            // the catalogue is missing.
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("CargarPaises", "C:\\ixrizo-inst\\IxriZo\\Edicion\\Personalizadas\\FrmProveedores.cs");
                // Each row's text joins the key, a separator and the description, and rows are
                // ordered by description.
                using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.sat_paises', N'U') IS NOT NULL
    SELECT clave AS Clave, clave + N' · ' + descripcion AS Nombre FROM dbo.sat_paises ORDER BY descripcion;
ELSE
    SELECT CAST(NULL AS NVARCHAR(3)) AS Clave, CAST(NULL AS NVARCHAR(210)) AS Nombre WHERE 1 = 0;", cn);
                new SqlDataAdapter(cmd).Fill(dt);
            }
            catch (Exception ex) { AppLogger.Debug($"[FrmProveedores] países: {ex.Message}"); }

            lueResidenciaFiscal.Properties.DataSource = dt;
            // The key column is what EditValue holds and what Guardar saves, while users see only
            // Nombre.
            lueResidenciaFiscal.Properties.ValueMember = "Clave";
            lueResidenciaFiscal.Properties.DisplayMember = "Nombre";
            // Columns are rebuilt so the dropdown shows a single column.
            lueResidenciaFiscal.Properties.Columns.Clear();
            lueResidenciaFiscal.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "País"));
            // The tooltip depends on whether any country rows were loaded.
            lueResidenciaFiscal.ToolTip = dt.Rows.Count == 0
                ? "El catálogo de países del SAT no está cargado en esta base: impórtelo para poder elegir la residencia fiscal."
                : "El país donde el proveedor paga sus impuestos. Vacío o México: proveedor nacional. Otro país: la DIOT lo declara como extranjero con su número de identificación fiscal.";
        }

        /// <summary>
        /// COL_LENGTH returns NULL when the table or the column doesn't exist, so any non-null
        /// result means the column is there. Each call opens its own connection.
        /// </summary>
        private static bool ExisteColumna(string tabla, string columna)
        {
            using var cn = SqlConnectionFactory.OpenNew("ExisteColumna", "C:\\ixrizo-inst\\IxriZo\\Edicion\\Personalizadas\\FrmProveedores.cs");
            using var cmd = new SqlCommand("SELECT COL_LENGTH(@tabla, @col)", cn);
            cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@col", columna);
            object r = cmd.ExecuteScalar();
            return r != null && r != DBNull.Value;
        }

        /// <summary>
        /// Releases the designer container when disposing, then the base form's resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the designer layout: one 580-wide column of label and editor rows 24 high
        /// (Dirección is 76), then a 390-wide spacer and two 95-wide buttons. The id and both dates
        /// are read-only and show values set by Ir and Guardar.
        /// </summary>
        private void InitializeComponent()
        {
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.txtIdProveedor = new DevExpress.XtraEditors.TextEdit();
            this.txtClave = new DevExpress.XtraEditors.TextEdit();
            this.txtNombre = new DevExpress.XtraEditors.TextEdit();
            this.txtContacto = new DevExpress.XtraEditors.TextEdit();
            this.txtTelefono = new DevExpress.XtraEditors.TextEdit();
            this.txtEmail = new DevExpress.XtraEditors.TextEdit();
            this.txtRFC = new DevExpress.XtraEditors.TextEdit();
            this.lueResidenciaFiscal = new DevExpress.XtraEditors.LookUpEdit();
            this.txtNumRegIdTrib = new DevExpress.XtraEditors.TextEdit();
            this.txtLugarJurisdiccion = new DevExpress.XtraEditors.TextEdit();
            this.txtDireccion = new DevExpress.XtraEditors.MemoEdit();
            this.txtCiudad = new DevExpress.XtraEditors.TextEdit();
            this.txtEstado = new DevExpress.XtraEditors.TextEdit();
            this.txtCP = new DevExpress.XtraEditors.TextEdit();
            this.txtPais = new DevExpress.XtraEditors.TextEdit();
            this.chkActivo = new DevExpress.XtraEditors.CheckEdit();
            this.dateFechaCreacion = new DevExpress.XtraEditors.DateEdit();
            this.dateFechaModificacion = new DevExpress.XtraEditors.DateEdit();
            this.btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            this.btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItemIdProveedor = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemClave = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemNombre = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemContacto = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemTelefono = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemEmail = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemRFC = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemResidenciaFiscal = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemNumRegIdTrib = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemLugarJurisdiccion = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemDireccion = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemCiudad = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemEstado = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemCP = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemPais = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemActivo = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemFechaCreacion = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemFechaModificacion = new DevExpress.XtraLayout.LayoutControlItem();
            this.emptySpaceItem1 = new DevExpress.XtraLayout.EmptySpaceItem();
            this.layoutControlItemGuardar = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemCancelar = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtIdProveedor.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtClave.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtNombre.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtContacto.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtTelefono.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtEmail.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtRFC.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lueResidenciaFiscal.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtNumRegIdTrib.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtLugarJurisdiccion.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtDireccion.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtCiudad.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtEstado.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtCP.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtPais.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkActivo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateFechaCreacion.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateFechaCreacion.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateFechaModificacion.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateFechaModificacion.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemIdProveedor)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemClave)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemNombre)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemContacto)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemTelefono)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemEmail)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemRFC)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemResidenciaFiscal)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemNumRegIdTrib)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemLugarJurisdiccion)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemDireccion)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemCiudad)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemEstado)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemCP)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemPais)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemActivo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemFechaCreacion)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemFechaModificacion)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemGuardar)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemCancelar)).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.txtIdProveedor);
            this.layoutControl1.Controls.Add(this.txtClave);
            this.layoutControl1.Controls.Add(this.txtNombre);
            this.layoutControl1.Controls.Add(this.txtContacto);
            this.layoutControl1.Controls.Add(this.txtTelefono);
            this.layoutControl1.Controls.Add(this.txtEmail);
            this.layoutControl1.Controls.Add(this.txtRFC);
            this.layoutControl1.Controls.Add(this.lueResidenciaFiscal);
            this.layoutControl1.Controls.Add(this.txtNumRegIdTrib);
            this.layoutControl1.Controls.Add(this.txtLugarJurisdiccion);
            this.layoutControl1.Controls.Add(this.txtDireccion);
            this.layoutControl1.Controls.Add(this.txtCiudad);
            this.layoutControl1.Controls.Add(this.txtEstado);
            this.layoutControl1.Controls.Add(this.txtCP);
            this.layoutControl1.Controls.Add(this.txtPais);
            this.layoutControl1.Controls.Add(this.chkActivo);
            this.layoutControl1.Controls.Add(this.dateFechaCreacion);
            this.layoutControl1.Controls.Add(this.dateFechaModificacion);
            this.layoutControl1.Controls.Add(this.btnGuardar);
            this.layoutControl1.Controls.Add(this.btnCancelar);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Root = this.layoutControlGroup1;
            // 
            // txtIdProveedor
            // 
            this.txtIdProveedor.Name = "txtIdProveedor";
            this.txtIdProveedor.Properties.ReadOnly = true;
            // 
            // txtClave
            // 
            this.txtClave.Name = "txtClave";
            // 
            // txtNombre
            // 
            this.txtNombre.Name = "txtNombre";
            // 
            // txtContacto
            // 
            this.txtContacto.Name = "txtContacto";
            // 
            // txtTelefono
            // 
            this.txtTelefono.Name = "txtTelefono";
            // 
            // txtEmail
            // 
            this.txtEmail.Name = "txtEmail";
            // 
            // txtRFC
            // 
            this.txtRFC.Name = "txtRFC";
            // 
            // lueResidenciaFiscal
            // 
            this.lueResidenciaFiscal.Name = "lueResidenciaFiscal";
            this.lueResidenciaFiscal.Properties.NullText = "México (proveedor nacional)";
            this.lueResidenciaFiscal.Properties.ShowHeader = false;
            this.lueResidenciaFiscal.Properties.ShowFooter = false;
            this.lueResidenciaFiscal.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            this.lueResidenciaFiscal.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoFilter;
            this.lueResidenciaFiscal.Properties.Buttons.Add(new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo));
            // 
            // txtNumRegIdTrib
            // 
            this.txtNumRegIdTrib.Name = "txtNumRegIdTrib";
            this.txtNumRegIdTrib.Properties.MaxLength = 40;
            // 
            // txtLugarJurisdiccion
            // 
            this.txtLugarJurisdiccion.Name = "txtLugarJurisdiccion";
            this.txtLugarJurisdiccion.Properties.MaxLength = 300;
            // 
            // txtDireccion
            // 
            this.txtDireccion.Name = "txtDireccion";
            // 
            // txtCiudad
            // 
            this.txtCiudad.Name = "txtCiudad";
            // 
            // txtEstado
            // 
            this.txtEstado.Name = "txtEstado";
            // 
            // txtCP
            // 
            this.txtCP.Name = "txtCP";
            // 
            // txtPais
            // 
            this.txtPais.Name = "txtPais";
            // 
            // chkActivo
            // 
            this.chkActivo.Name = "chkActivo";
            this.chkActivo.Properties.Caption = "";
            // 
            // dateFechaCreacion
            // 
            this.dateFechaCreacion.Name = "dateFechaCreacion";
            this.dateFechaCreacion.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dateFechaCreacion.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dateFechaCreacion.Properties.ReadOnly = true;
            // 
            // dateFechaModificacion
            // 
            this.dateFechaModificacion.Name = "dateFechaModificacion";
            this.dateFechaModificacion.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dateFechaModificacion.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dateFechaModificacion.Properties.ReadOnly = true;
            // 
            // btnGuardar
            // 
            this.btnGuardar.Text = "Guardar";
            // 
            // btnCancelar
            // 
            this.btnCancelar.Text = "Cancelar";
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.layoutControlGroup1.GroupBordersVisible = false;
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItemIdProveedor,
            this.layoutControlItemClave,
            this.layoutControlItemNombre,
            this.layoutControlItemContacto,
            this.layoutControlItemTelefono,
            this.layoutControlItemEmail,
            this.layoutControlItemRFC,
            this.layoutControlItemResidenciaFiscal,
            this.layoutControlItemNumRegIdTrib,
            this.layoutControlItemLugarJurisdiccion,
            this.layoutControlItemDireccion,
            this.layoutControlItemCiudad,
            this.layoutControlItemEstado,
            this.layoutControlItemCP,
            this.layoutControlItemPais,
            this.layoutControlItemActivo,
            this.layoutControlItemFechaCreacion,
            this.layoutControlItemFechaModificacion,
            this.emptySpaceItem1,
            this.layoutControlItemGuardar,
            this.layoutControlItemCancelar});
            // 
            // layoutControlItemIdProveedor
            // 
            this.layoutControlItemIdProveedor.Control = this.txtIdProveedor;
            this.layoutControlItemIdProveedor.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItemIdProveedor.Name = "layoutControlItemIdProveedor";
            this.layoutControlItemIdProveedor.Size = new System.Drawing.Size(580, 24);
            this.layoutControlItemIdProveedor.Text = "Id Proveedor";
            this.layoutControlItemIdProveedor.TextSize = new System.Drawing.Size(103, 13);
            // 
            // layoutControlItemClave
            // 
            this.layoutControlItemClave.Control = this.txtClave;
            this.layoutControlItemClave.Location = new System.Drawing.Point(0, 24);
            this.layoutControlItemClave.Name = "layoutControlItemClave";
            this.layoutControlItemClave.Size = new System.Drawing.Size(580, 24);
            this.layoutControlItemClave.Text = "Clave";
            this.layoutControlItemClave.TextSize = new System.Drawing.Size(103, 13);
            // 
            // layoutControlItemNombre
            // 
            this.layoutControlItemNombre.Control = this.txtNombre;
            this.layoutControlItemNombre.Location = new System.Drawing.Point(0, 48);
            this.layoutControlItemNombre.Name = "layoutControlItemNombre";
            this.layoutControlItemNombre.Size = new System.Drawing.Size(580, 24);
            this.layoutControlItemNombre.Text = "Nombre";
            this.layoutControlItemNombre.TextSize = new System.Drawing.Size(103, 13);
            // 
            // layoutControlItemContacto
            // 
            this.layoutControlItemContacto.Control = this.txtContacto;
            this.layoutControlItemContacto.Location = new System.Drawing.Point(0, 72);
            this.layoutControlItemContacto.Name = "layoutControlItemContacto";
            this.layoutControlItemContacto.Size = new System.Drawing.Size(580, 24);
            this.layoutControlItemContacto.Text = "Contacto";
            this.layoutControlItemContacto.TextSize = new System.Drawing.Size(103, 13);
            // 
            // layoutControlItemTelefono
            // 
            this.layoutControlItemTelefono.Control = this.txtTelefono;
            this.layoutControlItemTelefono.Location = new System.Drawing.Point(0, 96);
            this.layoutControlItemTelefono.Name = "layoutControlItemTelefono";
            this.layoutControlItemTelefono.Size = new System.Drawing.Size(580, 24);
            this.layoutControlItemTelefono.Text = "Teléfono";
            this.layoutControlItemTelefono.TextSize = new System.Drawing.Size(103, 13);
            // 
            // layoutControlItemEmail
            // 
            this.layoutControlItemEmail.Control = this.txtEmail;
            this.layoutControlItemEmail.Location = new System.Drawing.Point(0, 120);
            this.layoutControlItemEmail.Name = "layoutControlItemEmail";
            this.layoutControlItemEmail.Size = new System.Drawing.Size(580, 24);
            this.layoutControlItemEmail.Text = "Email";
            this.layoutControlItemEmail.TextSize = new System.Drawing.Size(103, 13);
            // 
            // layoutControlItemRFC
            // 
            this.layoutControlItemRFC.Control = this.txtRFC;
            this.layoutControlItemRFC.Location = new System.Drawing.Point(0, 144);
            this.layoutControlItemRFC.Name = "layoutControlItemRFC";
            this.layoutControlItemRFC.Size = new System.Drawing.Size(580, 24);
            this.layoutControlItemRFC.Text = "RFC";
            this.layoutControlItemRFC.TextSize = new System.Drawing.Size(103, 13);
            // 
            // layoutControlItemResidenciaFiscal
            // 
            this.layoutControlItemResidenciaFiscal.Control = this.lueResidenciaFiscal;
            this.layoutControlItemResidenciaFiscal.Location = new System.Drawing.Point(0, 168);
            this.layoutControlItemResidenciaFiscal.Name = "layoutControlItemResidenciaFiscal";
            this.layoutControlItemResidenciaFiscal.Size = new System.Drawing.Size(580, 24);
            this.layoutControlItemResidenciaFiscal.Text = "Residencia fiscal";
            this.layoutControlItemResidenciaFiscal.TextSize = new System.Drawing.Size(103, 13);
            // 
            // layoutControlItemNumRegIdTrib
            // 
            this.layoutControlItemNumRegIdTrib.Control = this.txtNumRegIdTrib;
            this.layoutControlItemNumRegIdTrib.Location = new System.Drawing.Point(0, 192);
            this.layoutControlItemNumRegIdTrib.Name = "layoutControlItemNumRegIdTrib";
            this.layoutControlItemNumRegIdTrib.Size = new System.Drawing.Size(580, 24);
            this.layoutControlItemNumRegIdTrib.Text = "Núm. fiscal extranjero";
            this.layoutControlItemNumRegIdTrib.TextSize = new System.Drawing.Size(103, 13);
            // 
            // layoutControlItemLugarJurisdiccion
            // 
            this.layoutControlItemLugarJurisdiccion.Control = this.txtLugarJurisdiccion;
            this.layoutControlItemLugarJurisdiccion.Location = new System.Drawing.Point(0, 216);
            this.layoutControlItemLugarJurisdiccion.Name = "layoutControlItemLugarJurisdiccion";
            this.layoutControlItemLugarJurisdiccion.Size = new System.Drawing.Size(580, 24);
            this.layoutControlItemLugarJurisdiccion.Text = "Lugar de jurisdicción";
            this.layoutControlItemLugarJurisdiccion.TextSize = new System.Drawing.Size(103, 13);
            // 
            // layoutControlItemDireccion
            // 
            this.layoutControlItemDireccion.Control = this.txtDireccion;
            this.layoutControlItemDireccion.Location = new System.Drawing.Point(0, 240);
            this.layoutControlItemDireccion.Name = "layoutControlItemDireccion";
            this.layoutControlItemDireccion.Size = new System.Drawing.Size(580, 76);
            this.layoutControlItemDireccion.Text = "Dirección";
            this.layoutControlItemDireccion.TextSize = new System.Drawing.Size(103, 13);
            // 
            // layoutControlItemCiudad
            // 
            this.layoutControlItemCiudad.Control = this.txtCiudad;
            this.layoutControlItemCiudad.Location = new System.Drawing.Point(0, 316);
            this.layoutControlItemCiudad.Name = "layoutControlItemCiudad";
            this.layoutControlItemCiudad.Size = new System.Drawing.Size(580, 24);
            this.layoutControlItemCiudad.Text = "Ciudad";
            this.layoutControlItemCiudad.TextSize = new System.Drawing.Size(103, 13);
            // 
            // layoutControlItemEstado
            // 
            this.layoutControlItemEstado.Control = this.txtEstado;
            this.layoutControlItemEstado.Location = new System.Drawing.Point(0, 340);
            this.layoutControlItemEstado.Name = "layoutControlItemEstado";
            this.layoutControlItemEstado.Size = new System.Drawing.Size(580, 24);
            this.layoutControlItemEstado.Text = "Estado";
            this.layoutControlItemEstado.TextSize = new System.Drawing.Size(103, 13);
            // 
            // layoutControlItemCP
            // 
            this.layoutControlItemCP.Control = this.txtCP;
            this.layoutControlItemCP.Location = new System.Drawing.Point(0, 364);
            this.layoutControlItemCP.Name = "layoutControlItemCP";
            this.layoutControlItemCP.Size = new System.Drawing.Size(580, 24);
            this.layoutControlItemCP.Text = "CP";
            this.layoutControlItemCP.TextSize = new System.Drawing.Size(103, 13);
            // 
            // layoutControlItemPais
            // 
            this.layoutControlItemPais.Control = this.txtPais;
            this.layoutControlItemPais.Location = new System.Drawing.Point(0, 388);
            this.layoutControlItemPais.Name = "layoutControlItemPais";
            this.layoutControlItemPais.Size = new System.Drawing.Size(580, 24);
            this.layoutControlItemPais.Text = "País";
            this.layoutControlItemPais.TextSize = new System.Drawing.Size(103, 13);
            // 
            // layoutControlItemActivo
            // 
            this.layoutControlItemActivo.Control = this.chkActivo;
            this.layoutControlItemActivo.Location = new System.Drawing.Point(0, 412);
            this.layoutControlItemActivo.Name = "layoutControlItemActivo";
            this.layoutControlItemActivo.Size = new System.Drawing.Size(580, 24);
            this.layoutControlItemActivo.Text = "Activo";
            this.layoutControlItemActivo.TextSize = new System.Drawing.Size(103, 13);
            // 
            // layoutControlItemFechaCreacion
            // 
            this.layoutControlItemFechaCreacion.Control = this.dateFechaCreacion;
            this.layoutControlItemFechaCreacion.Location = new System.Drawing.Point(0, 436);
            this.layoutControlItemFechaCreacion.Name = "layoutControlItemFechaCreacion";
            this.layoutControlItemFechaCreacion.Size = new System.Drawing.Size(580, 24);
            this.layoutControlItemFechaCreacion.Text = "Fecha Creación";
            this.layoutControlItemFechaCreacion.TextSize = new System.Drawing.Size(103, 13);
            // 
            // layoutControlItemFechaModificacion
            // 
            this.layoutControlItemFechaModificacion.Control = this.dateFechaModificacion;
            this.layoutControlItemFechaModificacion.Location = new System.Drawing.Point(0, 460);
            this.layoutControlItemFechaModificacion.Name = "layoutControlItemFechaModificacion";
            this.layoutControlItemFechaModificacion.Size = new System.Drawing.Size(580, 24);
            this.layoutControlItemFechaModificacion.Text = "Fecha Modificación";
            this.layoutControlItemFechaModificacion.TextSize = new System.Drawing.Size(103, 13);
            // 
            // emptySpaceItem1
            // 
            this.emptySpaceItem1.AllowHotTrack = false;
            this.emptySpaceItem1.Location = new System.Drawing.Point(0, 484);
            this.emptySpaceItem1.Name = "emptySpaceItem1";
            this.emptySpaceItem1.Size = new System.Drawing.Size(390, 26);
            this.emptySpaceItem1.TextSize = new System.Drawing.Size(0, 0);
            // 
            // layoutControlItemGuardar
            // 
            this.layoutControlItemGuardar.Control = this.btnGuardar;
            this.layoutControlItemGuardar.Location = new System.Drawing.Point(390, 484);
            this.layoutControlItemGuardar.Name = "layoutControlItemGuardar";
            this.layoutControlItemGuardar.Size = new System.Drawing.Size(95, 26);
            this.layoutControlItemGuardar.TextVisible = false;
            // 
            // layoutControlItemCancelar
            // 
            this.layoutControlItemCancelar.Control = this.btnCancelar;
            this.layoutControlItemCancelar.Location = new System.Drawing.Point(485, 484);
            this.layoutControlItemCancelar.Name = "layoutControlItemCancelar";
            this.layoutControlItemCancelar.Size = new System.Drawing.Size(95, 26);
            this.layoutControlItemCancelar.TextVisible = false;
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.Name = "Root";
            this.layoutControlGroup1.Size = new System.Drawing.Size(580, 510);
            this.layoutControlGroup1.TextVisible = false;
            // 
            // FrmProveedores
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(600, 530);
            this.Controls.Add(this.layoutControl1);
            this.Name = "FrmProveedores";
            this.Text = "FrmProveedores";
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.txtIdProveedor.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtClave.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtNombre.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtContacto.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtTelefono.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtEmail.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtRFC.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lueResidenciaFiscal.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtNumRegIdTrib.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtLugarJurisdiccion.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtDireccion.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtCiudad.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtEstado.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtCP.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtPais.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkActivo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateFechaCreacion.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateFechaCreacion.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateFechaModificacion.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateFechaModificacion.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemIdProveedor)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemClave)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemNombre)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemContacto)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemTelefono)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemEmail)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemRFC)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemResidenciaFiscal)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemNumRegIdTrib)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemLugarJurisdiccion)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemDireccion)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemCiudad)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemEstado)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemCP)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemPais)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemActivo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemFechaCreacion)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemFechaModificacion)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemGuardar)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemCancelar)).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Editors and layout items created in InitializeComponent; Inicializar hides the items
        /// whose column is missing.
        /// </summary>
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraEditors.TextEdit txtIdProveedor;
        private DevExpress.XtraEditors.TextEdit txtClave;
        private DevExpress.XtraEditors.TextEdit txtNombre;
        private DevExpress.XtraEditors.TextEdit txtContacto;
        private DevExpress.XtraEditors.TextEdit txtTelefono;
        private DevExpress.XtraEditors.TextEdit txtEmail;
        private DevExpress.XtraEditors.TextEdit txtRFC;
        /// <summary>
        /// Holds the country key, or null for a domestic supplier, which is shown by its NullText.
        /// </summary>
        private DevExpress.XtraEditors.LookUpEdit lueResidenciaFiscal;
        private DevExpress.XtraEditors.TextEdit txtNumRegIdTrib;
        private DevExpress.XtraEditors.TextEdit txtLugarJurisdiccion;
        private DevExpress.XtraEditors.MemoEdit txtDireccion;
        private DevExpress.XtraEditors.TextEdit txtCiudad;
        private DevExpress.XtraEditors.TextEdit txtEstado;
        private DevExpress.XtraEditors.TextEdit txtCP;
        private DevExpress.XtraEditors.TextEdit txtPais;
        private DevExpress.XtraEditors.CheckEdit chkActivo;
        private DevExpress.XtraEditors.DateEdit dateFechaCreacion;
        private DevExpress.XtraEditors.DateEdit dateFechaModificacion;
        private DevExpress.XtraEditors.SimpleButton btnGuardar;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        /// <summary>
        /// Each layout item below pairs a label with one editor, so hiding the item hides both.
        /// </summary>
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemIdProveedor;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemClave;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemNombre;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemContacto;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemTelefono;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemEmail;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemRFC;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemResidenciaFiscal;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemNumRegIdTrib;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemLugarJurisdiccion;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemDireccion;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemCiudad;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemEstado;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemCP;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemPais;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemActivo;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemFechaCreacion;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemFechaModificacion;
        private DevExpress.XtraLayout.EmptySpaceItem emptySpaceItem1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemGuardar;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemCancelar;
    }
}
