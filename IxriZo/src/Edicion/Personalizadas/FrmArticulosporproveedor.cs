/*
 * Adds or edits one link between an article and a supplier: the code the supplier uses for that
 * article, its last cost and its delivery days. Load checks that the table exists and whether the
 * code column exists, fills both lookups, hides the cost fields when costs may not be seen, reads
 * the existing row in edit mode and then decides whether the form is read-only. Saving checks the
 * selections and the code, packs the values into DatosLiga and passes them to GuardarEnBase, which
 * opens its own connection and transaction around GuardarEnTx. GuardarEnTx looks for the same code
 * on another article of that supplier, then updates or inserts the row and writes the audit entry.
 * A CodigoOcupado result rolls everything back and is shown to the operator.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Core.Compras;
using IxriZo.Helpers;
using IxriZo.Inventario;

namespace IxriZo.Edicion.Personalizadas
{
    public class FrmArticulosporproveedor : XtraForm
    {
        /// <summary>
        /// Edit mode needs both ids. With only one of them the form opens as an add, and that id
        /// just keeps its row in the lookup list without selecting it.
        /// </summary>
        private readonly int? _idArticulo;
        private readonly int? _idProveedor;
        /// <summary>
        /// Set at load. When false, the cost fields are hidden and the stored cost is not read. The
        /// save then leaves UltCosto alone on an update and inserts 0 on a new row.
        /// </summary>
        private bool _verCostos;
        /// <summary>
        /// Se averigua ANTES de mostrar la ventana, en <see cref="FrmArticulosporproveedor_Load"/>, y
        /// lo usan tanto la carga, para pintar el campo, como <see cref="BtnGuardar_Click"/>.
        ///
        /// Una base que no tiene todavía la columna del código sigue abriendo la ventana: se dan
        /// de alta o se editan las ligas sin el campo del código.
        /// </summary>
        private bool _hayCodigo;

        /// <summary>
        /// Set by AplicarSoloConsulta at the end of a successful load. While true, BtnGuardar_Click
        /// returns at once.
        /// </summary>
        private bool _soloConsulta;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel _tabla;
        private LabelControl _lblAviso;
        private LabelControl _lblArticulo;
        private LookUpEdit _lkpArticulo;
        private LabelControl _lblProveedor;
        private LookUpEdit _lkpProveedor;
        private LabelControl _lblCodigo;
        private TextEdit _txtCodigoProveedor;
        private LabelControl _lblAyudaCodigo;
        private LabelControl _lblUltCosto;
        private SpinEdit _spinUltCosto;
        private LabelControl _lblDias;
        private SpinEdit _spinTiemEntrega;
        private System.Windows.Forms.FlowLayoutPanel _pie;
        private SimpleButton _btnCancelar;
        private SimpleButton _btnGuardar;

        /// <summary>
        /// The ids are assigned before ConfigurarUi runs, because the title reads EsEdicion.
        /// </summary>
        public FrmArticulosporproveedor(int? idArticulo = null, int? idProveedor = null)
        {
            _idArticulo = idArticulo;
            _idProveedor = idProveedor;
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Text = EsEdicion ? "Artículo por proveedor - Edición" : "Artículo por proveedor - Alta";
            IxriZo.Helpers.TablaAcomodo.AjustarRenglonesAlEditor(this);
        }

        private bool EsEdicion => _idArticulo.HasValue && _idProveedor.HasValue;

        /// <summary>
        /// Runs before the form is visible. On any failure the error is logged and the operator
        /// warned. Close is posted with BeginInvoke so it runs after Load returns, and
        /// AplicarSoloConsulta is then skipped.
        /// </summary>
        private void FrmArticulosporproveedor_Load(object? sender, EventArgs e)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    quien: nameof(FrmArticulosporproveedor_Load),
                    archivo: @"C:\ixrizo-inst\IxriZo\Edicion\Personalizadas\FrmArticulosporproveedor.cs");
                if (!TablaExiste(cnn))
                {
                    // El aviso va ANTES de mostrar la ventana (que aún no es visible): así jamás
                    // aparece un formulario vacío solo para dar un aviso.
                    Avisar("Esta base no tiene la tabla de artículos por proveedor. " +
                           "«Verificar/Reparar tablas» completa el esquema.", MessageBoxIcon.Error);
                    BeginInvoke(new Action(Close));
                    return;
                }

                // Must be known before the fields are shown or hidden and before CargarRegistro,
                // which adds the column to its SELECT only when it exists.
                _hayCodigo = ColumnaCodigoExiste(cnn);

                // Solo artículos activos, más el ya ligado si estuviera dado de baja: así el lookup
                // nunca se queda sin el valor de la liga que se está editando.
                ConfigurarLookup(cnn, _lkpArticulo,
                    "SELECT IdArticulo, ISNULL(Clave, N'') AS Clave, Nombre FROM dbo.Articulos " +
                    "WHERE ISNULL(Activo,1)=1 OR IdArticulo=@inc",
                    "IdArticulo", _idArticulo);
                ConfigurarLookup(cnn, _lkpProveedor,
                    "SELECT IdProveedor, Nombre FROM dbo.Proveedores " +
                    "WHERE ISNULL(Activo,1)=1 OR IdProveedor=@inc",
                    "IdProveedor", _idProveedor, conClave: false);

                // Read once per opening. The same value reaches the save through DatosLiga, so
                // what is saved matches what was shown.
                _verCostos = CostosVisibles.Permitido();
                _lblUltCosto.Visible = _spinUltCosto.Visible = _verCostos;

                // Si la base no tiene la columna no se dibuja el campo: la ventana sigue sirviendo
                // para el resto.
                _lblCodigo.Visible = _txtCodigoProveedor.Visible = _lblAyudaCodigo.Visible = _hayCodigo;

                // The null-forgiving reads are sound because EsEdicion requires both ids to have
                // values.
                if (EsEdicion)
                    CargarRegistro(cnn, _idArticulo!.Value, _idProveedor!.Value);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[FrmArticulosporproveedor] " + ex.Message);
                // Aviso ANTES de mostrar la ventana (todavía no es visible): así un error de base no
                // deja el formulario vacío y sin nada que hacer.
                Avisar("No se pudo leer la liga: la base no respondió. " +
                       "Cierre la ventana e intente de nuevo; si sigue, revise la bitácora.", MessageBoxIcon.Warning);
                BeginInvoke(new Action(Close));
                return;
            }
            AplicarSoloConsulta();
        }

        /// <summary>
        /// La liga de un artículo con su proveedor —el precio al que el proveedor lo vende, su código en
        /// su factura y los días en que lo entrega— puede ser un catálogo que administra la oficina
        /// central: entonces la caja la mira, pero no la cambia.
        /// </summary>
        private void AplicarSoloConsulta()
        {
            var regla = IxriZo.Sincronizacion.SiempreLocalTienda.EdicionDe("ArticulosProveedor");
            // esAlta is passed so the central-office rule can treat a new link differently from an
            // edit of an existing one.
            _soloConsulta = !IxriZo.Core.Sincronizacion.CatalogoDeLaCentral.PuedeGuardar(regla, esAlta: !EsEdicion);
            if (!_soloConsulta)
                return;

            // When AvisoDe returns null, a fixed sentence about the central office is used, and
            // the explanation about the link is always appended.
            _lblAviso.Text = (IxriZo.Core.Sincronizacion.CatalogoDeLaCentral.AvisoDe(regla)
                                 ?? "Los precios y el catálogo de esta tienda los administra la oficina central.")
                             + " La liga de un artículo con su proveedor —su código, su costo y sus días— se captura "
                             + "en la oficina y llega a esta caja con la siguiente sincronización.";
            _lblAviso.Visible = true;

            _lkpArticulo.Properties.ReadOnly = _lkpProveedor.Properties.ReadOnly = true;
            _txtCodigoProveedor.Properties.ReadOnly = _spinUltCosto.Properties.ReadOnly = _spinTiemEntrega.Properties.ReadOnly = true;
            // Hiding the button is backed by the _soloConsulta check in BtnGuardar_Click.
            _btnGuardar.Visible = false;
            _btnCancelar.Text = "Cerrar";
        }

        /// <summary>
        /// Only the selector shortcut is handled, and not while the lookup is read-only (edit mode
        /// or read-only mode). The key is swallowed even if the selector is closed without a
        /// choice, and then the value does not change.
        /// </summary>
        private void LkpArticulo_KeyDown(object? sender, KeyEventArgs e)
        {
            if (!IxriZo.Articulos.SelectorArticulos.EsAtajo(e)) return;
            if (_lkpArticulo.Properties.ReadOnly) return;
            var elegido = IxriZo.Articulos.SelectorArticulos.Mostrar(this, "", IxriZo.Articulos.SelectorArticulos.Ambito.Todos);
            if (elegido != null) _lkpArticulo.EditValue = elegido.IdArticulo;
            e.Handled = e.SuppressKeyPress = true;
        }

        /// <param name="cnn">La conexión de la ventana: la carga se mira en la misma base con la que
        /// se pintó el campo.</param>
        private void CargarRegistro(SqlConnection cnn, int idArticulo, int idProveedor)
        {
            // The pair that identifies the row is locked in edit mode, so the save always writes
            // back to the row that was loaded.
            _lkpArticulo.EditValue = idArticulo;
            _lkpProveedor.EditValue = idProveedor;
            _lkpArticulo.Properties.ReadOnly = true;
            _lkpProveedor.Properties.ReadOnly = true;

            // The column goes into the SELECT only when it exists, because naming a missing column
            // would make the query fail. Converting it to NVARCHAR(100) means the reader always
            // gets text.
            var cols = _hayCodigo ? ", CONVERT(NVARCHAR(100), CodigoProveedor) AS CodigoProveedor" : "";
            using var cmd = new SqlCommand("SELECT UltCosto, TiemEntrega" + cols + " FROM dbo.ArticulosProveedor " +
                                           "WHERE IdArticulo=@a AND IdProveedor=@p", cnn);
            cmd.Parameters.Add("@a", System.Data.SqlDbType.Int).Value = idArticulo;
            cmd.Parameters.Add("@p", System.Data.SqlDbType.Int).Value = idProveedor;
            using var r = cmd.ExecuteReader();
            // If there is no row, the fields keep their defaults (0 and empty), and the save will
            // insert the row.
            if (!r.Read()) return;
            if (_verCostos && r["UltCosto"] != DBNull.Value) _spinUltCosto.Value = Convert.ToDecimal(r["UltCosto"]);
            if (r["TiemEntrega"] != DBNull.Value) _spinTiemEntrega.Value = Convert.ToDecimal(r["TiemEntrega"]);
            if (_hayCodigo && r["CodigoProveedor"] != DBNull.Value)
                _txtCodigoProveedor.Text = (Convert.ToString(r["CodigoProveedor"]) ?? "").Trim();
        }

        /// <summary>
        /// Checks run in order: article, then supplier, then code. Each failure warns, focuses the
        /// offending field and stops before anything touches the database.
        /// </summary>
        private void BtnGuardar_Click(object? sender, EventArgs e)
        {
            if (_soloConsulta) return;

            if (_lkpArticulo.EditValue == null || _lkpArticulo.EditValue == DBNull.Value)
            {
                Avisar("Seleccione el artículo.", MessageBoxIcon.Warning);
                _lkpArticulo.Focus();
                return;
            }
            if (_lkpProveedor.EditValue == null || _lkpProveedor.EditValue == DBNull.Value)
            {
                Avisar("Seleccione el proveedor.", MessageBoxIcon.Warning);
                _lkpProveedor.Focus();
                return;
            }

            // Without the column, the code is null and the text box, which is hidden, is ignored.
            var codigo = _hayCodigo ? ArticulosPorProveedorConsulta.NormalizarCodigo(_txtCodigoProveedor.Text) : null;
            var avisoCodigo = ArticulosPorProveedorConsulta.ValidarCodigo(codigo);
            if (avisoCodigo != null)
            {
                Avisar(avisoCodigo, MessageBoxIcon.Warning);
                _txtCodigoProveedor.Focus();
                return;
            }

            // De la lista sale la clave para la bitácora.
            string claveArticulo;
            // Only the article lookup has a Clave column. With no selected row, the displayed text
            // is used for the log instead.
            if (_lkpArticulo.GetSelectedDataRow() is DataRowView seleccionado && seleccionado.Row.Table.Columns.Contains("Clave"))
                claveArticulo = IxriZo.Core.Articulos.CodigoEquivalente.Describir(
                    Convert.ToString(seleccionado["Clave"]) ?? "", Convert.ToString(seleccionado["Nombre"]) ?? "");
            else
                claveArticulo = _lkpArticulo.Text;

            // The day spinner takes whole values from 0 to 365, so the int cast loses nothing.
            var datos = new DatosLiga(
                IdArticulo: Convert.ToInt32(_lkpArticulo.EditValue),
                IdProveedor: Convert.ToInt32(_lkpProveedor.EditValue),
                Codigo: codigo,
                VerCostos: _verCostos,
                UltCosto: _spinUltCosto.Value,
                TiemEntrega: (int)_spinTiemEntrega.Value,
                Articulo: claveArticulo,
                Proveedor: _lkpProveedor.Text);

            CodigoOcupado? ocupado;
            try
            {
                // The save uses its own connection, because the one from Load was disposed when
                // Load ended.
                ocupado = GuardarEnBase(datos);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[FrmArticulosporproveedor.Guardar] " + ex.Message);
                Avisar("No se pudo guardar la liga y no se cambió nada: la base no respondió o rechazó el cambio. " +
                       "Intente de nuevo; si sigue, revise la bitácora.", MessageBoxIcon.Warning);
                return;
            }

            // Even when the earlier check passed, the save can still find the code taken. In that
            // case nothing was written, and the form stays open on the code field.
            if (ocupado != null)
            {
                // El código se comprobó en la base al guardar: entre la lectura y el guardar otra
                // terminal pudo haber dado el mismo.
                Avisar(ArticulosPorProveedorConsulta.TextoCodigoRepetido(codigo, ocupado.Clave, ocupado.Nombre),
                       MessageBoxIcon.Warning);
                _txtCodigoProveedor.Focus();
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Guarda la liga en su transacción propia.
        ///
        /// Devuelve a QUIÉN tiene su mismo código de proveedor, o <c>null</c> si se guardó. Lo comprueba
        /// en la misma transacción que el guardado, sin distinguir mayúsculas ni espacios de los
        /// extremos; si el código está ocupado, la transacción se deshace.
        /// </summary>
        /// <param name="datos">Lo que se guarda; lo lee <see cref="GuardarEnTx"/>.</param>
        internal static CodigoOcupado? GuardarEnBase(DatosLiga datos)
        {
            // Each save opens a new connection. Whether the transaction commits or rolls back
            // depends only on what GuardarEnTx returns or throws.
            using var cnn = SqlConnectionFactory.OpenNew(quien: nameof(GuardarEnBase), archivo: @"C:\ixrizo-inst\IxriZo\Edicion\Personalizadas\FrmArticulosporproveedor.cs");
            using var trx = cnn.BeginTransaction();
            try
            {
                var ocupado = GuardarEnTx(cnn, trx, datos);
                // GuardarEnTx returns a CodigoOcupado before writing anything. The rollback ends
                // the transaction and releases the locks taken by its lookups.
                if (ocupado != null)
                    trx.Rollback();
                else
                    trx.Commit();
                return ocupado;
            }
            catch
            {
                // A failed rollback is only logged at Debug level, so the bare throw rethrows the
                // original error and not the rollback error.
                try { trx.Rollback(); } catch (Exception ex) { AppLogger.Debug("[FrmArticulosporproveedor] " + ex.Message); }
                throw;
            }
        }

        /// <summary>
        /// Can run inside any caller's transaction. It checks the column again inside that
        /// transaction, so the save follows the schema as it is at save time rather than as it was
        /// when the form opened.
        /// </summary>
        internal static CodigoOcupado? GuardarEnTx(SqlConnection cnn, SqlTransaction trx, DatosLiga datos)
        {
            var hayCodigo = ColumnaCodigoExiste(cnn, trx);
            var codigo = hayCodigo ? ArticulosPorProveedorConsulta.NormalizarCodigo(datos.Codigo) : null;

            if (codigo != null)
            {
                // Searches the same supplier for a different article whose stored code, trimmed
                // and upper-cased, equals the upper-cased @c. For example, a stored " ab-1 "
                // matches AB-1. UPDLOCK with HOLDLOCK keeps the matching range locked until the
                // transaction ends, and TOP 1 with the ORDER BY returns the lowest article id when
                // several match.
                const string sqlOcupado = @"
SELECT TOP 1 a.IdArticulo, ISNULL(a.Clave, N'') AS Clave, ISNULL(a.Nombre, N'') AS Nombre
FROM   dbo.ArticulosProveedor ap WITH (UPDLOCK, HOLDLOCK)
INNER  JOIN dbo.Articulos a ON a.IdArticulo = ap.IdArticulo
WHERE  ap.IdProveedor = @p
  AND  ap.IdArticulo <> @a
  AND  UPPER(LTRIM(RTRIM(ap.CodigoProveedor))) = UPPER(@c)
ORDER  BY a.IdArticulo;";
                using var cmdOcupado = new SqlCommand(sqlOcupado, cnn, trx);
                cmdOcupado.Parameters.Add("@p", SqlDbType.Int).Value = datos.IdProveedor;
                cmdOcupado.Parameters.Add("@a", SqlDbType.Int).Value = datos.IdArticulo;
                cmdOcupado.Parameters.Add("@c", SqlDbType.NVarChar, 100).Value = codigo;
                using (var rOcupado = cmdOcupado.ExecuteReader())
                    if (rOcupado.Read())
                        return new CodigoOcupado(rOcupado.GetInt32(0), rOcupado.GetString(1), rOcupado.GetString(2));
            }

            // El código de la liga ANTES del cambio (solo cuenta si la columna existe).
            string? codigoAntes;
            if (hayCodigo)
            {
                // Reads the previous code under the same locks. It stays null when the row does
                // not exist yet (an insert) or when its code is NULL.
                using var cmdAntes = new SqlCommand(@"
SELECT CONVERT(NVARCHAR(100), CodigoProveedor)
FROM   dbo.ArticulosProveedor WITH (UPDLOCK, HOLDLOCK)
WHERE  IdArticulo=@a AND IdProveedor=@p;", cnn, trx);
                cmdAntes.Parameters.Add("@a", SqlDbType.Int).Value = datos.IdArticulo;
                cmdAntes.Parameters.Add("@p", SqlDbType.Int).Value = datos.IdProveedor;
                var v = cmdAntes.ExecuteScalar();
                codigoAntes = (v == null || v == DBNull.Value) ? null : Convert.ToString(v);
            }
            else
                codigoAntes = null;

            // Se tocan el costo (si se ve), el código (si hay columna) y los días; el resto de la
            // liga se respeta.
            var verCostos = datos.VerCostos;
            // NULLIF turns an empty @cp into NULL, and a null codigo becomes DBNull, so clearing
            // the field stores NULL and never an empty string.
            var cols = hayCodigo ? "CodigoProveedor=NULLIF(@cp, N''), " : "";
            var colsIns = hayCodigo ? ", CodigoProveedor" : "";
            var valsIns = hayCodigo ? ", NULLIF(@cp, N'')" : "";
            // Updates the row if the pair exists and inserts it otherwise. TiemEntrega is always
            // written, while UltCosto is set only when costs are visible. For example, with costs
            // hidden an insert stores 0 and an update keeps the old cost.
            var sql =
                $@"
IF EXISTS (SELECT 1 FROM dbo.ArticulosProveedor WHERE IdArticulo=@a AND IdProveedor=@p)
    UPDATE dbo.ArticulosProveedor SET {(verCostos ? "UltCosto=@uc, " : "")}{cols}TiemEntrega=@te WHERE IdArticulo=@a AND IdProveedor=@p;
ELSE
    INSERT INTO dbo.ArticulosProveedor (IdArticulo, IdProveedor, UltCosto, TiemEntrega{colsIns}) VALUES (@a,@p,{(verCostos ? "@uc" : "0")},@te{valsIns});";
            using var cmd = new SqlCommand(sql, cnn, trx);
            cmd.Parameters.Add("@a", SqlDbType.Int).Value = datos.IdArticulo;
            cmd.Parameters.Add("@p", SqlDbType.Int).Value = datos.IdProveedor;
            cmd.Parameters.Add(new SqlParameter("@uc", SqlDbType.Decimal) { Value = datos.UltCosto });
            cmd.Parameters.Add("@te", SqlDbType.Int).Value = datos.TiemEntrega;
            if (hayCodigo)
                cmd.Parameters.Add("@cp", SqlDbType.NVarChar, 100).Value = (object?)codigo ?? DBNull.Value;
            cmd.ExecuteNonQuery();

            // An entry is written only when the column exists and DetalleBitacoraCodigo returns
            // text. It goes into the same transaction, so it is rolled back with the save. Its key
            // joins both ids, for example article 15 and supplier 3 give 15-3.
            var detalle = hayCodigo
                ? ArticulosPorProveedorConsulta.DetalleBitacoraCodigo(datos.Articulo, datos.Proveedor, codigoAntes, codigo)
                : null;
            if (detalle != null)
                AuditLogService.LogEnTrx(cnn, trx, "Compras", "CodigoProveedorLiga", detalle, "ArticuloProveedor",
                    $"{datos.IdArticulo}-{datos.IdProveedor}", "Info", nameof(FrmArticulosporproveedor));

            return null;
        }

        /// <summary>
        /// Every message uses the form's title as its caption and has only an OK button, so the
        /// returned answer is ignored.
        /// </summary>
        private void Avisar(string texto, MessageBoxIcon icono)
        {
            CatalogoCrudBar.Preguntar(this, texto, Text, MessageBoxButtons.OK, icono);
        }

        private static void ConfigurarLookup(SqlConnection cnn, LookUpEdit lkp, string sql,
                                             string valueMember, int? incluir, bool conClave = true)
        {
            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.Add(new SqlParameter("@inc", SqlDbType.Int) { Value = incluir ?? 0 });
            var dt = new DataTable();
            using (var da = new SqlDataAdapter(cmd)) { da.Fill(dt); }
            dt.DefaultView.Sort = "Nombre";
            lkp.Properties.DataSource = dt.DefaultView.ToTable();
            lkp.Properties.ValueMember = valueMember;
            lkp.Properties.DisplayMember = "Nombre";
            lkp.Properties.Columns.Clear();
            if (conClave)
                lkp.Properties.Columns.Add(new LookUpColumnInfo("Clave", "Clave"));
            lkp.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Nombre"));
        }

        /// <summary>
        /// OBJECT_ID with type U is NULL unless a user table of that name exists, and the NULL
        /// comes back as DBNull.
        /// </summary>
        private static bool TablaExiste(SqlConnection cnn)
        {
            using var cmd = new SqlCommand("SELECT OBJECT_ID(N'dbo.ArticulosProveedor', N'U')", cnn);
            var id = cmd.ExecuteScalar();
            return id != null && id != DBNull.Value;
        }

        /// <summary>
        /// Dice si la tabla tiene la columna donde se guarda el código con el que el proveedor nombra el
        /// artículo en su factura. Instalaciones viejas todavía no la tienen, así que la pantalla
        /// no puede asumirla siempre y se adapta mirando la columna el día que se abre.
        /// </summary>
        /// <param name="trx">Si se da, se consulta dentro de esa transacción (así lo hace el guardado).
        /// Sola, consulta aparte.</param>
        private static bool ColumnaCodigoExiste(SqlConnection cnn, SqlTransaction? trx = null)
        {
            // COL_LENGTH is NULL when either the column or the table is missing, so the query
            // returns 0 in both cases.
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.ArticulosProveedor','CodigoProveedor') IS NULL THEN 0 ELSE 1 END",
                cnn, trx);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the 8-row layout: row 0 holds the notice across both columns, the code's help
        /// text sits under the code field, and the last row takes the spare height. It also
        /// connects Load, the Guardar click and the article lookup's KeyDown. Cancelar is the
        /// CancelButton with DialogResult Cancel, so Esc closes the form. The footer flows right to
        /// left, which puts Cancelar, added first, at the far right.
        /// </summary>
        private void InitializeComponent()
        {
            _tabla = new System.Windows.Forms.TableLayoutPanel();
            _lblAviso = new DevExpress.XtraEditors.LabelControl();
            _lblArticulo = new DevExpress.XtraEditors.LabelControl();
            _lkpArticulo = new DevExpress.XtraEditors.LookUpEdit();
            _lblProveedor = new DevExpress.XtraEditors.LabelControl();
            _lkpProveedor = new DevExpress.XtraEditors.LookUpEdit();
            _lblCodigo = new DevExpress.XtraEditors.LabelControl();
            _txtCodigoProveedor = new DevExpress.XtraEditors.TextEdit();
            _lblAyudaCodigo = new DevExpress.XtraEditors.LabelControl();
            _lblUltCosto = new DevExpress.XtraEditors.LabelControl();
            _spinUltCosto = new DevExpress.XtraEditors.SpinEdit();
            _lblDias = new DevExpress.XtraEditors.LabelControl();
            _spinTiemEntrega = new DevExpress.XtraEditors.SpinEdit();
            _pie = new System.Windows.Forms.FlowLayoutPanel();
            _btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            _btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            _tabla.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(_lkpArticulo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(_lkpProveedor.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(_txtCodigoProveedor.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(_spinUltCosto.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(_spinTiemEntrega.Properties)).BeginInit();
            _pie.SuspendLayout();
            SuspendLayout();
            // 
            // _tabla
            // 
            _tabla.ColumnCount = 2;
            _tabla.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 170F));
            _tabla.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            _lkpArticulo.Dock = System.Windows.Forms.DockStyle.Fill;
            _lkpArticulo.Margin = new System.Windows.Forms.Padding(0, 4, 0, 4);
            _lkpArticulo.Name = "_lkpArticulo";
            _lkpArticulo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _lkpArticulo.Properties.NullText = "(Seleccione)";
            _lkpArticulo.Size = new System.Drawing.Size(366, 20);
            _lkpArticulo.TabIndex = 0;
            _lkpArticulo.KeyDown += LkpArticulo_KeyDown;
            _tabla.Controls.Add(_lblAviso, 0, 0);
            _tabla.Controls.Add(_lblArticulo, 0, 1);
            _tabla.Controls.Add(_lkpArticulo, 1, 1);
            _tabla.Controls.Add(_lblProveedor, 0, 2);
            _tabla.Controls.Add(_lkpProveedor, 1, 2);
            _tabla.Controls.Add(_lblCodigo, 0, 3);
            _tabla.Controls.Add(_txtCodigoProveedor, 1, 3);
            _tabla.Controls.Add(_lblAyudaCodigo, 1, 4);
            _tabla.Controls.Add(_lblUltCosto, 0, 5);
            _tabla.Controls.Add(_spinUltCosto, 1, 5);
            _tabla.Controls.Add(_lblDias, 0, 6);
            _tabla.Controls.Add(_spinTiemEntrega, 1, 6);
            _tabla.Dock = System.Windows.Forms.DockStyle.Fill;
            _tabla.Location = new System.Drawing.Point(0, 0);
            _tabla.Name = "_tabla";
            _tabla.Padding = new System.Windows.Forms.Padding(12, 10, 12, 4);
            _tabla.RowCount = 8;
            _tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            _tabla.Size = new System.Drawing.Size(560, 250);
            _tabla.TabIndex = 0;
            // 
            // _lblAviso
            // 
            _lblAviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblAviso.Appearance.Options.UseTextOptions = true;
            _lblAviso.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblAviso.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblAviso.Margin = new System.Windows.Forms.Padding(0, 2, 0, 8);
            _lblAviso.Name = "_lblAviso";
            _lblAviso.Visible = false;
            _tabla.SetColumnSpan(_lblAviso, 2);
            // 
            // _lblArticulo
            // 
            _lblArticulo.Margin = new System.Windows.Forms.Padding(0, 8, 6, 4);
            _lblArticulo.Name = "_lblArticulo";
            _lblArticulo.Text = "Artículo:";
            // 
            // _lblProveedor
            // 
            _lblProveedor.Margin = new System.Windows.Forms.Padding(0, 8, 6, 4);
            _lblProveedor.Name = "_lblProveedor";
            _lblProveedor.Text = "Proveedor:";
            // 
            // _lkpProveedor
            // 
            _lkpProveedor.Dock = System.Windows.Forms.DockStyle.Fill;
            _lkpProveedor.Margin = new System.Windows.Forms.Padding(0, 4, 0, 4);
            _lkpProveedor.Name = "_lkpProveedor";
            _lkpProveedor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _lkpProveedor.Properties.NullText = "(Seleccione)";
            _lkpProveedor.Size = new System.Drawing.Size(366, 20);
            _lkpProveedor.TabIndex = 1;
            // 
            // _lblCodigo
            // 
            _lblCodigo.Margin = new System.Windows.Forms.Padding(0, 8, 6, 4);
            _lblCodigo.Name = "_lblCodigo";
            _lblCodigo.Text = "Código con el proveedor:";
            // 
            // _txtCodigoProveedor
            // 
            _txtCodigoProveedor.Dock = System.Windows.Forms.DockStyle.Fill;
            _txtCodigoProveedor.Margin = new System.Windows.Forms.Padding(0, 4, 0, 0);
            _txtCodigoProveedor.Name = "_txtCodigoProveedor";
            _txtCodigoProveedor.Properties.MaxLength = 100;
            _txtCodigoProveedor.Size = new System.Drawing.Size(366, 20);
            _txtCodigoProveedor.TabIndex = 2;
            // 
            // _lblAyudaCodigo: la línea de debajo del campo, ajustada con Vertical como el aviso de arriba.
            // 
            _lblAyudaCodigo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblAyudaCodigo.Appearance.Options.UseTextOptions = true;
            _lblAyudaCodigo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblAyudaCodigo.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblAyudaCodigo.Margin = new System.Windows.Forms.Padding(0, 2, 0, 6);
            _lblAyudaCodigo.Name = "_lblAyudaCodigo";
            _lblAyudaCodigo.Text = "El que el proveedor pone en su factura (No. de identificación del concepto). " +
                                   "Con él, al importar su XML el concepto se liga a este artículo sin preguntar. " +
                                   "Vacío: sin código.";
            // 
            // _lblUltCosto
            // 
            _lblUltCosto.Margin = new System.Windows.Forms.Padding(0, 8, 6, 4);
            _lblUltCosto.Name = "_lblUltCosto";
            _lblUltCosto.Text = "Último costo:";
            // 
            // _spinUltCosto
            // 
            _spinUltCosto.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spinUltCosto.Margin = new System.Windows.Forms.Padding(0, 4, 0, 4);
            _spinUltCosto.Name = "_spinUltCosto";
            _spinUltCosto.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spinUltCosto.Properties.MaxValue = new decimal(new int[] { 999999999, 0, 0, 0 });
            _spinUltCosto.Size = new System.Drawing.Size(160, 20);
            _spinUltCosto.TabIndex = 3;
            // 
            // _lblDias
            // 
            _lblDias.Margin = new System.Windows.Forms.Padding(0, 8, 6, 4);
            _lblDias.Name = "_lblDias";
            _lblDias.Text = "Días de entrega:";
            // 
            // _spinTiemEntrega
            // 
            _spinTiemEntrega.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spinTiemEntrega.Margin = new System.Windows.Forms.Padding(0, 4, 0, 4);
            _spinTiemEntrega.Name = "_spinTiemEntrega";
            _spinTiemEntrega.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spinTiemEntrega.Properties.IsFloatValue = false;
            _spinTiemEntrega.Properties.MaxValue = new decimal(new int[] { 365, 0, 0, 0 });
            _spinTiemEntrega.Size = new System.Drawing.Size(100, 20);
            _spinTiemEntrega.TabIndex = 4;
            // 
            // _pie
            // 
            _pie.AutoSize = true;
            _pie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _pie.Controls.Add(_btnCancelar);
            _pie.Controls.Add(_btnGuardar);
            _pie.Dock = System.Windows.Forms.DockStyle.Bottom;
            _pie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            _pie.Location = new System.Drawing.Point(0, 250);
            _pie.Name = "_pie";
            _pie.Padding = new System.Windows.Forms.Padding(8, 6, 8, 8);
            _pie.Size = new System.Drawing.Size(560, 45);
            _pie.TabIndex = 1;
            // 
            // _btnCancelar
            // 
            _btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            _btnCancelar.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            _btnCancelar.Name = "_btnCancelar";
            _btnCancelar.Size = new System.Drawing.Size(100, 28);
            _btnCancelar.TabIndex = 1;
            _btnCancelar.Text = "Cancelar";
            // 
            // _btnGuardar
            // 
            _btnGuardar.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            _btnGuardar.Name = "_btnGuardar";
            _btnGuardar.Size = new System.Drawing.Size(100, 28);
            _btnGuardar.TabIndex = 0;
            _btnGuardar.Text = "Guardar";
            _btnGuardar.Click += BtnGuardar_Click;
            // 
            // FrmArticulosporproveedor
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = _btnCancelar;
            ClientSize = new System.Drawing.Size(560, 295);
            Controls.Add(_tabla);
            Controls.Add(_pie);
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(480, 300);
            Name = "FrmArticulosporproveedor";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Artículo por proveedor";
            Load += FrmArticulosporproveedor_Load;
            _tabla.ResumeLayout(false);
            _tabla.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(_lkpArticulo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(_lkpProveedor.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(_txtCodigoProveedor.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(_spinUltCosto.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(_spinTiemEntrega.Properties)).EndInit();
            _pie.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Lo que guarda la ventana, junto, para que el guardado se pueda hacer sin levantar la
        /// pantalla.
        /// </summary>
        internal sealed record DatosLiga(int IdArticulo, int IdProveedor, string? Codigo, bool VerCostos,
                                         decimal UltCosto, int TiemEntrega, string Articulo, string Proveedor);

        /// <summary>Quién ya tiene el código que se quiso guardar, para el mensaje al operador.</summary>
        internal sealed record CodigoOcupado(int IdArticulo, string? Clave, string? Nombre);
    }
}
