using DevExpress.Drawing;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Articulos
{
    public partial class AltaRapidaArticuloFrm : DevExpress.XtraEditors.XtraForm
    {
        // Segunda declaración de estos campos: ya están en AltaRapidaArticuloFrm.cs; esta queda fuera de la compilación.
#if COPIA_REPETIDA
        private DevExpress.XtraEditors.SpinEdit _txtIeps;
        private DevExpress.XtraEditors.CheckEdit _chkPrecioSiempreLibre;
        private DevExpress.XtraEditors.CheckEdit _chkManejaPrecioMinimo;
        private DevExpress.XtraEditors.CheckEdit _chkDescontinuado;
        private DevExpress.XtraEditors.CheckEdit _chkEnBaja;
        private DevExpress.XtraEditors.CheckEdit _chkNoPermiteDescuento;
        private DevExpress.XtraEditors.CheckEdit _chkVendeEnLinea;
        private DevExpress.XtraEditors.CheckEdit _chkNoDaPuntos;
        private DevExpress.XtraEditors.SpinEdit _spnFactorPuntos;
        private DevExpress.XtraEditors.SpinEdit _spnPuntosPorUnidad;
        private DevExpress.XtraEditors.SpinEdit _spnDescuentoMaximo;
        private DevExpress.XtraEditors.MemoEdit _txtNotaPreparacion;
        private bool _platilloDisponible;
        private bool _tiempoDisponible;
        private DevExpress.XtraEditors.TextEdit _txtTipo;
        private DevExpress.XtraEditors.TextEdit txtCodigoBarras;
        private DevExpress.XtraEditors.TextEdit txtEquivalentes;
        private DevExpress.XtraEditors.LookUpEdit lkpFamilia;
        private DevExpress.XtraEditors.LookUpEdit lkpSubFamilia;
        private DevExpress.XtraEditors.LookUpEdit lkpCategoria;
        private DevExpress.XtraEditors.CheckEdit chkActivo;
        private DevExpress.XtraEditors.CheckEdit chkEsCompuesto;
        private DevExpress.XtraEditors.CheckEdit chkEsInsumo;
        private DevExpress.XtraEditors.CheckEdit chkEsPlatillo;
        private DevExpress.XtraEditors.LookUpEdit lkpUnidadEntrada;
        private DevExpress.XtraEditors.LookUpEdit lkpUnidadSalida;
        private DevExpress.XtraEditors.CheckEdit chkManejaInventario;
        private DevExpress.XtraEditors.LookUpEdit lkpClaveSAT;
        private DevExpress.XtraEditors.LookUpEdit lkpUnidadSAT;
        private DevExpress.XtraEditors.LookUpEdit lkpObjetoImpuesto;
        private DevExpress.XtraEditors.CheckEdit chkExento;
        private DevExpress.XtraEditors.CheckEdit chkEsPesable;
        private DevExpress.XtraEditors.CheckEdit chkRequiereReceta;
        private DevExpress.XtraEditors.CheckEdit chkManejeLote;
        private DevExpress.XtraEditors.CheckEdit chkEsTelaPorRollo;
        private DevExpress.XtraEditors.CheckEdit chkManejeCaducidad;
        private DevExpress.XtraEditors.CheckEdit chkPermiteVentaSinExistencia;
        private DevExpress.XtraEditors.CheckEdit chkManejaUnidadAuxiliar;
        private DevExpress.XtraEditors.LookUpEdit lkpUnidadAuxiliar;
        private DevExpress.XtraEditors.CheckEdit chkManejaTara;
        private DevExpress.XtraEditors.TextEdit txtTaraDefault;
        private DevExpress.XtraEditors.CheckEdit chkEsProductoTerminado;
#endif
        private readonly Dictionary<string, string> _colsArticulos;

        #region Duplicidad

        /// <summary>
        /// True si ya existe otro artículo con el mismo SKU (Clave/Código). Usar antes de Insertar/Actualizar.
        /// </summary>
        private bool SkuDuplicado(string sku, int? idExcluir = null)
        {
            // With no SKU column in Articulos the check has nothing to compare, so it reports no
            // duplicate and never blocks a save.
            string col = Col(_colsArticulos, "Clave", "clave", "Codigo", "codigo");
            if (string.IsNullOrWhiteSpace(col)) return false;
            string colId = Col(_colsArticulos, "IdArticulo", "id_articulo", "id");
            string sql = "SELECT COUNT(1) FROM Articulos WHERE [" + col + "] = @sku";
            // The exclusion is added only when both an id and an id column exist. On an update
            // this keeps the article from counting as its own duplicate; without an id column it
            // would.
            if (idExcluir.HasValue && !string.IsNullOrWhiteSpace(colId)) sql += " AND [" + colId + "] <> @idExcluir";
            using (var cn = SqlConnectionFactory.OpenNew("SkuDuplicado", "C:\\ixrizo-inst\\IxriZo\\Articulos\\AltaRapidaArticuloFrm.cs"))
            using (var cmd = new SqlCommand(sql, cn))
            {
                cmd.Parameters.AddWithValue("@sku", sku);
                // This parameter is added under exactly the same condition as the clause above, so
                // the SQL and its parameters always match.
                if (idExcluir.HasValue && !string.IsNullOrWhiteSpace(colId)) cmd.Parameters.AddWithValue("@idExcluir", idExcluir.Value);
                // Any matching row counts as a duplicate. For example, a COUNT of 1 on an update
                // that excludes the current id means another article already holds the SKU.
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        #endregion

        #region Nota de preparación (salida a comanda)

        /// <summary>Valor para guardar en BD: vacío se guarda como DBNull; se recorta a 500 caracteres.</summary>
        private object ObtenerNotaPreparacionValor()
        {
            // The text is trimmed before the empty check, so a note of only spaces is stored as
            // DBNull rather than as blanks.
            string txt = (_txtNotaPreparacion?.Text ?? string.Empty).Trim();
            if (txt.Length == 0) return DBNull.Value;
            // The cut happens after trimming. A 620-character note keeps its first 500 characters,
            // and anything past 500 is dropped without warning.
            return txt.Length > 500 ? txt[..500] : txt;
        }

        #endregion

        #region Descuento máximo

        /// <summary>Valor para guardar en Articulos.DescuentoMaximo: DBNull si vacío o 0; 0–100 en otro caso.</summary>
        private object ObtenerDescuentoMaximoValor()
        {
            // A null or DBNull editor value means nothing was captured and is stored as DBNull,
            // not as 0.
            if (_spnDescuentoMaximo?.EditValue == null || _spnDescuentoMaximo.EditValue == DBNull.Value)
                return DBNull.Value;
            // The value is clamped to 0–100 before use: 150 becomes 100, and -5 becomes 0, which
            // the next line then turns into DBNull.
            decimal v = Math.Min(100, Math.Max(0, _spnDescuentoMaximo.Value));
            // A zero discount is stored as DBNull, so a stored 0 never appears; readers must treat
            // DBNull as "no limit set".
            if (v <= 0) return DBNull.Value;
            return v;
        }

        #endregion



        #region Inserción / actualización artículo

        /// <summary>
        /// Builds and runs an INSERT on Articulos inside the caller's transaction, writing only
        /// columns that exist in _colsArticulos, and returns the new article id. iva arrives as a
        /// percentage, for example 16.
        /// </summary>
        private int InsertarArticulo(SqlTransaction trx, string sku, string nombre, string descripcion, decimal costo, decimal precioBase, decimal iva, decimal relacionCompraVenta)
        {
            // Keys ignore case, so alias variants that differ only in case, such as "Clave" and
            // "clave", end up as a single column entry.
            var cols = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

            SetIfExists(cols, _colsArticulos, new[] { "Clave", "clave", "Codigo", "codigo" }, sku);
            SetIfExists(cols, _colsArticulos, new[] { "CodigoBarras", "codigo_barras", "CodBarra", "cod_barra", "CodigoDeBarras" }, txtCodigoBarras.Text.Trim());
            SetIfExists(cols, _colsArticulos, new[] { "Nombre", "nombre" }, nombre);
            SetIfExists(cols, _colsArticulos, new[] { "Descripcion", "descripcion" }, descripcion);
            SetIfExists(cols, _colsArticulos, new[] { "Equivalentes", "equivalentes" }, txtEquivalentes.Text.Trim());
            SetIfExists(cols, _colsArticulos, new[] { "Tipo", "tipo" }, _txtTipo?.Text.Trim() ?? string.Empty);
            SetIfExists(cols, _colsArticulos, new[] { "IdFamilia", "id_familia", "familia_id" }, lkpFamilia.EditValue ?? DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "IdSubfamilia", "id_subfamilia", "subfamilia_id" }, lkpSubFamilia.EditValue ?? DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "IdCategoria", "id_categoria", "categoria_id" }, lkpCategoria.EditValue ?? DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "Costo", "costo" }, costo);
            SetIfExists(cols, _colsArticulos, new[] { "PrecioBase", "precio_base", "PrecioVenta", "precio_venta" }, precioBase);
            SetIfExists(cols, _colsArticulos, new[] { "IdUnidadEntrada", "id_unidad_entrada" }, lkpUnidadEntrada.EditValue ?? DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "IdUnidadSalida", "id_unidad_salida" }, lkpUnidadSalida.EditValue ?? DBNull.Value);
            // The generic unit prefers the sale unit and falls back to the purchase unit, then
            // DBNull. An item with only a purchase unit still gets an IdUnidad.
            SetIfExists(cols, _colsArticulos, new[] { "IdUnidad", "id_unidad", "unidad_id", "IdUnidadMedida" }, lkpUnidadSalida.EditValue ?? lkpUnidadEntrada.EditValue ?? DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "ManejaInventario", "maneja_inventario", "ControlInventario" }, chkManejaInventario.Checked);
            SetIfExists(cols, _colsArticulos, new[] { "EsCompuesto", "es_compuesto" }, chkEsCompuesto.Checked);
            // Finished product is stored true only for composite items, whatever the checkbox says
            // when EsCompuesto is off.
            SetIfExists(cols, _colsArticulos, new[] { "EsProductoTerminado", "es_producto_terminado" }, chkEsCompuesto.Checked && chkEsProductoTerminado.Checked);
            SetIfExists(cols, _colsArticulos, new[] { "ClaveProdServSAT", "clave_prod_serv_sat", "ClaveProdServ", "clave_prod_serv", "ClaveSATProducto", "clave_sat_producto" }, lkpClaveSAT.EditValue ?? DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "ClaveUnidadSAT", "clave_unidad_sat", "UnidadSAT", "unidad_sat" }, lkpUnidadSAT.EditValue ?? DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "IdEsquemaImpuesto", "id_esquema_impuesto", "EsquemaImpuestoId", "esquema_impuesto_id" }, EsquemaImpuestoParaGuardar(iva));
            // A null normalized tax-object value becomes DBNull so the column is written as SQL
            // NULL.
            var objetoImpVal = (object?)ObtenerObjetoImpuestoNormalizado(lkpObjetoImpuesto.EditValue) ?? DBNull.Value;
            SetIfExists(cols, _colsArticulos, new[] { "ObjetoImpuesto", "objeto_impuesto", "ClaveObjetoImpuesto", "ObjetoImpCFDI", "objeto_imp_cfdi", "ObjetoImp", "objeto_imp" }, objetoImpVal);
            // The rate is stored as a fraction: a 16 entered as IVA is saved as 0.16, and 0 is
            // saved as 0, not as NULL.
            SetIfExists(cols, _colsArticulos, new[] { "IVA", "iva", "TasaIVA", "tasa_iva" }, (object)(iva / 100m));
            decimal iepsPct = _txtIeps != null ? Convert.ToDecimal(_txtIeps.Value) : 0m;
            // IEPS behaves unlike IVA here: 8 is stored as 0.08, but 0 or a negative entry is
            // stored as DBNull. A missing IEPS editor also means DBNull.
            object iepsVal = iepsPct > 0 ? (object)(iepsPct / 100m) : DBNull.Value;
            SetIfExists(cols, _colsArticulos, new[] { "TasaIEPS", "tasa_ieps", "TasaIeps", "IEPS", "ieps" }, iepsVal);
            SetIfExists(cols, _colsArticulos, new[] { "DescuentoMaximo", "descuento_maximo" }, ObtenerDescuentoMaximoValor());
            SetIfExists(cols, _colsArticulos, new[] { "NotaPreparacion", "nota_preparacion" }, ObtenerNotaPreparacionValor());
            SetIfExists(cols, _colsArticulos, new[] { "Exento", "exento", "EsExento", "es_exento" }, chkExento.Checked);
            // The stored price-includes-tax flag comes from the form's pricing convention, not
            // from a checkbox, so both save paths share the same rule.
            var convencion = ConvencionDeLaFicha();
            SetIfExists(cols, _colsArticulos, new[] { "PrecioIncluyeImpuesto", "precio_incluye_impuesto" }, convencion.BanderaAGuardar);
            SetIfExists(cols, _colsArticulos, new[] { "EsPesable", "es_pesable" }, chkEsPesable.Checked);
            // Optional editors may be null; comparing with "== true" stores false for a missing
            // control instead of throwing.
            SetIfExists(cols, _colsArticulos, new[] { "PrecioSiempreLibre", "precio_siempre_libre" }, _chkPrecioSiempreLibre?.Checked == true);
            SetIfExists(cols, _colsArticulos, new[] { "ManejaPrecioMinimo", "maneja_precio_minimo" }, _chkManejaPrecioMinimo?.Checked == true);
            SetIfExists(cols, _colsArticulos, new[] { "PrecioMinimo", "precio_minimo" }, ObtenerPrecioMinimoCapturado());
            SetIfExists(cols, _colsArticulos, new[] { "RequiereReceta", "requiere_receta" }, chkRequiereReceta.Checked);
            SetIfExists(cols, _colsArticulos, new[] { "ManejeLote", "maneja_lote" }, chkManejeLote.Checked);
            // Roll fabric is stored true only when lot tracking is also on.
            SetIfExists(cols, _colsArticulos, new[] { "EsTelaPorRollo", "es_tela_por_rollo" }, chkManejeLote.Checked && chkEsTelaPorRollo.Checked);
            SetIfExists(cols, _colsArticulos, new[] { "ManejeCaducidad", "maneja_caducidad" }, chkManejeCaducidad.Checked);
            SetIfExists(cols, _colsArticulos, new[] { "PermiteVentaSinExistencia", "permite_venta_sin_existencia" }, chkPermiteVentaSinExistencia.Checked);
            SetIfExists(cols, _colsArticulos, new[] { "EsInsumo", "es_insumo" }, chkEsInsumo.Checked);
            // EsPlatillo and TiempoOrden are written only when the form has flagged them as
            // available, so other schemas never receive these columns.
            if (_platilloDisponible) SetIfExists(cols, _colsArticulos, new[] { "EsPlatillo" }, chkEsPlatillo.Checked);
            if (_tiempoDisponible) SetIfExists(cols, _colsArticulos, new[] { "TiempoOrden" }, TiempoOrdenAGuardar());
            SetIfExists(cols, _colsArticulos, new[] { "Descontinuado" }, _chkDescontinuado?.Checked == true);
            SetIfExists(cols, _colsArticulos, new[] { "EnBaja" }, _chkEnBaja?.Checked == true);
            SetIfExists(cols, _colsArticulos, new[] { "NoPermiteDescuento" }, _chkNoPermiteDescuento?.Checked == true);
            SetIfExists(cols, _colsArticulos, new[] { "VendeEnLinea" }, _chkVendeEnLinea?.Checked == true);
            SetIfExists(cols, _colsArticulos, new[] { "NoDaPuntos" }, _chkNoDaPuntos?.Checked == true);
            // Only a decimal EditValue greater than 0 is stored. Null, a non-decimal value, 0 or a
            // negative value all become DBNull. The same rule applies to PuntosPorUnidad.
            SetIfExists(cols, _colsArticulos, new[] { "FactorPuntos" }, _spnFactorPuntos?.EditValue is decimal v1 && v1 > 0 ? v1 : DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "PuntosPorUnidad" }, _spnPuntosPorUnidad?.EditValue is decimal v2 && v2 > 0 ? v2 : DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "ManejaUnidadAuxiliar", "maneja_unidad_auxiliar", "UsaUnidadAuxiliar", "usa_unidad_auxiliar" }, chkManejaUnidadAuxiliar.Checked);
            SetIfExists(cols, _colsArticulos, new[] { "IdUnidadAuxiliar", "id_unidad_auxiliar", "UnidadAuxiliarId", "unidad_auxiliar_id" }, lkpUnidadAuxiliar.EditValue ?? DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "UnidadAuxiliar", "unidad_auxiliar" }, ObtenerNombreUnidadAuxiliar());
            SetIfExists(cols, _colsArticulos, new[] { "RelacionCompraVenta", "relacion_compra_venta", "RelacionUnidadCompraVenta", "relacion_unidad_compra_venta", "FactorConversion", "factor_conversion", "FactorUnidadAuxiliar", "factor_unidad_auxiliar" }, relacionCompraVenta);
            SetIfExists(cols, _colsArticulos, new[] { "ManejaTara", "maneja_tara", "UsaTara", "usa_tara" }, chkManejaTara.Checked);
            // An empty tare editor is stored as 0, not as NULL.
            SetIfExists(cols, _colsArticulos, new[] { "TaraDefault", "tara_default", "Tara", "tara" }, Convert.ToDecimal(string.IsNullOrWhiteSpace(Convert.ToString(txtTaraDefault.EditValue)) ? 0m : txtTaraDefault.EditValue));
            SetIfExists(cols, _colsArticulos, new[] { "Activo", "activo" }, chkActivo.Checked);
            // On insert the creation and update stamps both come from HorarioSistema, so a new row
            // starts with both dates set.
            SetIfExists(cols, _colsArticulos, new[] { "FechaCreacion", "fecha_creacion", "created_at" }, HorarioSistema.Ahora());
            SetIfExists(cols, _colsArticulos, new[] { "updated_at", "FechaActualizacion", "fecha_actualizacion" }, HorarioSistema.Ahora());

            // If none of the candidate names matched a column, the form and the table share
            // nothing, and the insert is refused instead of running an empty INSERT.
            if (cols.Count == 0) throw new InvalidOperationException("No se pudo mapear columnas para insertar en Articulos.");

            // The id column is taken from the known aliases first. Only if none match is the
            // table's identity column looked up, inside the same transaction.
            string colIdArticulo = Col(_colsArticulos, "IdArticulo", "id_articulo", "id") ?? ObtenerIdentityColumna("Articulos", trx);
            string colsSql = string.Join(", ", cols.Keys.Select(c => $"[{c}]"));
            // Parameters are named by position in the dictionary's enumeration order. The loop
            // below enumerates the same unchanged dictionary, so @p0 always binds to the first
            // listed column.
            string paramsSql = string.Join(", ", cols.Keys.Select((_, i) => $"@p{i}"));
            // With a known id column the new id comes back through OUTPUT INSERTED. Otherwise
            // SCOPE_IDENTITY supplies it, and that only works when the table has an identity
            // column.
            string outputClause = !string.IsNullOrWhiteSpace(colIdArticulo) ? $"OUTPUT INSERTED.[{colIdArticulo}]" : string.Empty;
            string sql = $"INSERT INTO Articulos ({colsSql}) {outputClause} VALUES ({paramsSql});";
            if (string.IsNullOrWhiteSpace(outputClause))
                sql += " SELECT CAST(SCOPE_IDENTITY() AS INT);";

            using var cmd = new SqlCommand(sql, trx.Connection, trx);
            int i2 = 0;
            // A null value is sent as DBNull so the parameter carries SQL NULL.
            foreach (var kv in cols)
                cmd.Parameters.AddWithValue($"@p{i2++}", kv.Value ?? DBNull.Value);

            // The single scalar is the new article id from either OUTPUT or SCOPE_IDENTITY,
            // converted to int.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Writes the same field set as InsertarArticulo to an existing row, inside the caller's
        /// transaction. It does not touch the creation date, and it never writes the id column.
        /// </summary>
        private void ActualizarArticulo(SqlTransaction trx, int idArticulo, string sku, string nombre, string descripcion, decimal costo, decimal precioBase, decimal iva, decimal relacionCompraVenta)
        {
            // An UPDATE without a WHERE on the id would hit every row, so a missing id column is
            // an error here rather than a fallback.
            string colId = Col(_colsArticulos, "IdArticulo", "id_articulo", "id");
            if (string.IsNullOrWhiteSpace(colId))
                throw new InvalidOperationException("No se pudo determinar la columna ID de Articulos.");

            var cols = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            SetIfExists(cols, _colsArticulos, new[] { "Clave", "clave", "Codigo", "codigo" }, sku);
            SetIfExists(cols, _colsArticulos, new[] { "CodigoBarras", "codigo_barras", "CodBarra", "cod_barra", "CodigoDeBarras" }, txtCodigoBarras.Text.Trim());
            SetIfExists(cols, _colsArticulos, new[] { "Nombre", "nombre" }, nombre);
            SetIfExists(cols, _colsArticulos, new[] { "Descripcion", "descripcion" }, descripcion);
            SetIfExists(cols, _colsArticulos, new[] { "Equivalentes", "equivalentes" }, txtEquivalentes.Text.Trim());
            SetIfExists(cols, _colsArticulos, new[] { "Tipo", "tipo" }, _txtTipo?.Text.Trim() ?? string.Empty);
            SetIfExists(cols, _colsArticulos, new[] { "IdFamilia", "id_familia", "familia_id" }, lkpFamilia.EditValue ?? DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "IdSubfamilia", "id_subfamilia", "subfamilia_id" }, lkpSubFamilia.EditValue ?? DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "IdCategoria", "id_categoria", "categoria_id" }, lkpCategoria.EditValue ?? DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "Costo", "costo" }, costo);
            SetIfExists(cols, _colsArticulos, new[] { "PrecioBase", "precio_base", "PrecioVenta", "precio_venta" }, precioBase);
            SetIfExists(cols, _colsArticulos, new[] { "IdUnidadEntrada", "id_unidad_entrada" }, lkpUnidadEntrada.EditValue ?? DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "IdUnidadSalida", "id_unidad_salida" }, lkpUnidadSalida.EditValue ?? DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "IdUnidad", "id_unidad", "unidad_id", "IdUnidadMedida" }, lkpUnidadSalida.EditValue ?? lkpUnidadEntrada.EditValue ?? DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "ManejaInventario", "maneja_inventario", "ControlInventario" }, chkManejaInventario.Checked);
            SetIfExists(cols, _colsArticulos, new[] { "EsCompuesto", "es_compuesto" }, chkEsCompuesto.Checked);
            SetIfExists(cols, _colsArticulos, new[] { "EsProductoTerminado", "es_producto_terminado" }, chkEsCompuesto.Checked && chkEsProductoTerminado.Checked);
            SetIfExists(cols, _colsArticulos, new[] { "ClaveProdServSAT", "clave_prod_serv_sat", "ClaveProdServ", "clave_prod_serv", "ClaveSATProducto", "clave_sat_producto" }, lkpClaveSAT.EditValue ?? DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "ClaveUnidadSAT", "clave_unidad_sat", "UnidadSAT", "unidad_sat" }, lkpUnidadSAT.EditValue ?? DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "IdEsquemaImpuesto", "id_esquema_impuesto", "EsquemaImpuestoId", "esquema_impuesto_id" }, EsquemaImpuestoParaGuardar(iva));
            var objetoImpVal = (object?)ObtenerObjetoImpuestoNormalizado(lkpObjetoImpuesto.EditValue) ?? DBNull.Value;
            SetIfExists(cols, _colsArticulos, new[] { "ObjetoImpuesto", "objeto_impuesto", "ClaveObjetoImpuesto", "ObjetoImpCFDI", "objeto_imp_cfdi", "ObjetoImp", "objeto_imp" }, objetoImpVal);
            SetIfExists(cols, _colsArticulos, new[] { "IVA", "iva", "TasaIVA", "tasa_iva" }, (object)(iva / 100m));
            decimal iepsPct = _txtIeps != null ? Convert.ToDecimal(_txtIeps.Value) : 0m;
            object iepsVal = iepsPct > 0 ? (object)(iepsPct / 100m) : DBNull.Value;
            SetIfExists(cols, _colsArticulos, new[] { "TasaIEPS", "tasa_ieps", "TasaIeps", "IEPS", "ieps" }, iepsVal);
            SetIfExists(cols, _colsArticulos, new[] { "DescuentoMaximo", "descuento_maximo" }, ObtenerDescuentoMaximoValor());
            SetIfExists(cols, _colsArticulos, new[] { "NotaPreparacion", "nota_preparacion" }, ObtenerNotaPreparacionValor());
            SetIfExists(cols, _colsArticulos, new[] { "Exento", "exento", "EsExento", "es_exento" }, chkExento.Checked);
            var convencion = ConvencionDeLaFicha();
            SetIfExists(cols, _colsArticulos, new[] { "PrecioIncluyeImpuesto", "precio_incluye_impuesto" }, convencion.BanderaAGuardar);
            SetIfExists(cols, _colsArticulos, new[] { "EsPesable", "es_pesable" }, chkEsPesable.Checked);
            SetIfExists(cols, _colsArticulos, new[] { "PrecioSiempreLibre", "precio_siempre_libre" }, _chkPrecioSiempreLibre?.Checked == true);
            SetIfExists(cols, _colsArticulos, new[] { "ManejaPrecioMinimo", "maneja_precio_minimo" }, _chkManejaPrecioMinimo?.Checked == true);
            SetIfExists(cols, _colsArticulos, new[] { "PrecioMinimo", "precio_minimo" }, ObtenerPrecioMinimoCapturado());
            SetIfExists(cols, _colsArticulos, new[] { "RequiereReceta", "requiere_receta" }, chkRequiereReceta.Checked);
            SetIfExists(cols, _colsArticulos, new[] { "ManejeLote", "maneja_lote" }, chkManejeLote.Checked);
            SetIfExists(cols, _colsArticulos, new[] { "EsTelaPorRollo", "es_tela_por_rollo" }, chkManejeLote.Checked && chkEsTelaPorRollo.Checked);
            SetIfExists(cols, _colsArticulos, new[] { "ManejeCaducidad", "maneja_caducidad" }, chkManejeCaducidad.Checked);
            SetIfExists(cols, _colsArticulos, new[] { "PermiteVentaSinExistencia", "permite_venta_sin_existencia" }, chkPermiteVentaSinExistencia.Checked);
            SetIfExists(cols, _colsArticulos, new[] { "EsInsumo", "es_insumo" }, chkEsInsumo.Checked);
            if (_platilloDisponible) SetIfExists(cols, _colsArticulos, new[] { "EsPlatillo" }, chkEsPlatillo.Checked);
            if (_tiempoDisponible) SetIfExists(cols, _colsArticulos, new[] { "TiempoOrden" }, TiempoOrdenAGuardar());
            SetIfExists(cols, _colsArticulos, new[] { "Descontinuado" }, _chkDescontinuado?.Checked == true);
            SetIfExists(cols, _colsArticulos, new[] { "EnBaja" }, _chkEnBaja?.Checked == true);
            SetIfExists(cols, _colsArticulos, new[] { "NoPermiteDescuento" }, _chkNoPermiteDescuento?.Checked == true);
            SetIfExists(cols, _colsArticulos, new[] { "VendeEnLinea" }, _chkVendeEnLinea?.Checked == true);
            SetIfExists(cols, _colsArticulos, new[] { "NoDaPuntos" }, _chkNoDaPuntos?.Checked == true);
            SetIfExists(cols, _colsArticulos, new[] { "FactorPuntos" }, _spnFactorPuntos?.EditValue is decimal v1 && v1 > 0 ? v1 : DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "PuntosPorUnidad" }, _spnPuntosPorUnidad?.EditValue is decimal v2 && v2 > 0 ? v2 : DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "ManejaUnidadAuxiliar", "maneja_unidad_auxiliar", "UsaUnidadAuxiliar", "usa_unidad_auxiliar" }, chkManejaUnidadAuxiliar.Checked);
            SetIfExists(cols, _colsArticulos, new[] { "IdUnidadAuxiliar", "id_unidad_auxiliar", "UnidadAuxiliarId", "unidad_auxiliar_id" }, lkpUnidadAuxiliar.EditValue ?? DBNull.Value);
            SetIfExists(cols, _colsArticulos, new[] { "UnidadAuxiliar", "unidad_auxiliar" }, ObtenerNombreUnidadAuxiliar());
            SetIfExists(cols, _colsArticulos, new[] { "RelacionCompraVenta", "relacion_compra_venta", "RelacionUnidadCompraVenta", "relacion_unidad_compra_venta", "FactorConversion", "factor_conversion", "FactorUnidadAuxiliar", "factor_unidad_auxiliar" }, relacionCompraVenta);
            SetIfExists(cols, _colsArticulos, new[] { "ManejaTara", "maneja_tara", "UsaTara", "usa_tara" }, chkManejaTara.Checked);
            SetIfExists(cols, _colsArticulos, new[] { "TaraDefault", "tara_default", "Tara", "tara" }, Convert.ToDecimal(string.IsNullOrWhiteSpace(Convert.ToString(txtTaraDefault.EditValue)) ? 0m : txtTaraDefault.EditValue));
            SetIfExists(cols, _colsArticulos, new[] { "Activo", "activo" }, chkActivo.Checked);
            // Only the update stamp is set on an update, so the original creation date is kept.
            SetIfExists(cols, _colsArticulos, new[] { "updated_at", "FechaActualizacion", "fecha_actualizacion" }, HorarioSistema.Ahora());
            // The id column is dropped in case an alias mapped to it, so the key is matched in
            // WHERE but never reassigned in SET.
            cols.Remove(colId);

            // With nothing left to set, the method returns without touching the database and
            // without an error.
            if (cols.Count == 0) return;
            // SET pairs use the same positional @p numbering as the parameter loop below; both
            // enumerate the same dictionary after the Remove.
            string setSql = string.Join(", ", cols.Keys.Select((c, i) => $"[{c}] = @p{i}"));
            string sql = $"UPDATE Articulos SET {setSql} WHERE [{colId}] = @id";
            using var cmd = new SqlCommand(sql, trx.Connection, trx);
            int j = 0;
            foreach (var kv in cols)
                cmd.Parameters.AddWithValue($"@p{j++}", kv.Value ?? DBNull.Value);
            // The id is bound separately as @id so it never collides with the positional @p names.
            cmd.Parameters.AddWithValue("@id", idArticulo);
            cmd.ExecuteNonQuery();
        }

        #endregion
    }
}
