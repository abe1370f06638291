/*
 * Fills the quick article form from a single row of the Articulos table, looked up by whichever id
 * column the table has. Each field is read through helpers that take several candidate column
 * names, so the same load works against differently named schemas. Related data (components,
 * suppliers, equivalences, price tiers, sizes, extra fields, stock and image) is loaded through
 * further calls that take the same id. While the controls are being filled, _cargandoArticulo is
 * set so that change handlers such as the price checkbox and the price grid skip recalculating.
 * The flag is cleared again before the last group of loads.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraLayout;
using DevExpress.XtraLayout.Utils;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Articulos
{
    public partial class AltaRapidaArticuloFrm
    {
        private void CargarArticulo(int idArticulo)
        {
            // The id column is resolved from the cached Articulos column list; if none of the
            // names matches, the method returns before any query and leaves the loading flag
            // untouched.
            var colId = Col(_colsArticulos, "IdArticulo", "id_articulo", "id");
            if (string.IsNullOrWhiteSpace(colId)) return;

            // Set before any control is written, so handlers that check this flag treat the writes
            // below as loaded data rather than user edits.
            _cargandoArticulo = true;
            using var cn = SqlConnectionFactory.OpenNew("CargarArticulo");

            // The column name can only be placed in the SQL text, bracketed; the id value itself
            // goes in as a parameter.
            using var cmd = new SqlCommand($"SELECT TOP 1 * FROM Articulos WHERE [{colId}] = @id", cn);
            cmd.Parameters.AddWithValue("@id", idArticulo);

            var dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);

            // When no row matches, the flag is cleared and the initial-balance adjustment still
            // runs, but no field is changed and no edit id is recorded.
            if (dt.Rows.Count == 0)
            {
                _cargandoArticulo = false;
                AjustarSaldoInicialAlRegistro();
                return;
            }

            var row = dt.Rows[0];
            // The edit id is recorded only after a row has been found.
            _idArticuloEdicionActivo = idArticulo;

            txtSKU.Text = GetString(row, "Clave", "clave", "Codigo", "codigo");
            txtCodigoBarras.Text = GetString(row, "CodigoBarras", "codigo_barras", "CodBarra", "cod_barra", "CodigoDeBarras");
            txtNombre.Text = GetString(row, "Nombre", "nombre", "Descripcion", "descripcion");
            memoDescripcion.Text = GetString(row, "Descripcion", "descripcion");
            txtEquivalentes.Text = GetString(row, "Equivalentes", "equivalentes");
            if (_txtTipo != null)
            {
                _txtTipo.Text = GetString(row, "Tipo", "tipo");
            }

            lkpFamilia.EditValue = GetValue(row, "IdFamilia", "id_familia", "familia_id");
            lkpSubFamilia.EditValue = GetValue(row, "IdSubfamilia", "id_subfamilia", "subfamilia_id");
            lkpCategoria.EditValue = GetValue(row, "IdCategoria", "id_categoria", "categoria_id");
            // The second argument of GetDecimal is the value used when no listed column supplies
            // one: 0 for cost, and 1 for the purchase/sale relation below.
            txtCosto.EditValue = GetDecimal(row, 0m, "Costo", "costo");
            txtPrecioBase.EditValue = GetDecimal(row, 0m, "PrecioBase", "precio_base", "PrecioVenta", "precio_venta");
            lkpUnidadEntrada.EditValue = GetValue(row, "IdUnidadEntrada", "id_unidad_entrada");
            lkpUnidadSalida.EditValue = GetValue(row, "IdUnidadSalida", "id_unidad_salida", "IdUnidad", "id_unidad", "unidad_id", "IdUnidadMedida");
            txtRelacionCompraVenta.EditValue = GetDecimal(row, 1m,
                "RelacionCompraVenta", "relacion_compra_venta",
                "RelacionUnidadCompraVenta", "relacion_unidad_compra_venta",
                "FactorConversion", "factor_conversion",
                "FactorUnidadAuxiliar", "factor_unidad_auxiliar");
            // The null entries fill unused name slots; the last argument is the fallback, so
            // inventory control defaults to on and the composite flags default to off.
            chkManejaInventario.Checked = GetBool(row, "ManejaInventario", "maneja_inventario", "ControlInventario", null, true);
            chkEsCompuesto.Checked = GetBool(row, "EsCompuesto", "es_compuesto", null, null, false);
            chkEsProductoTerminado.Checked = GetBool(row, "EsProductoTerminado", "es_producto_terminado", null, null, false);
            // The composite tab's visibility follows the checkbox set just above, and the
            // components are loaded before the composite cost mode is applied.
            ActualizarVisibilidadPestanaCompuestos();
            CargarComponentesCompuestosDesdeTabla(idArticulo);
            AplicarModoCostoCompuesto();

            CargarArticulosProveedorDesdeTabla(idArticulo);

            lkpClaveSAT.EditValue = GetValue(row, "ClaveProdServSAT", "clave_prod_serv_sat", "ClaveProdServ", "clave_prod_serv", "ClaveSATProducto", "clave_sat_producto");
            lkpUnidadSAT.EditValue = GetValue(row, "ClaveUnidadSAT", "clave_unidad_sat", "UnidadSAT", "unidad_sat");
            // Etiqueta "Unidad SAT: · Clave SAT:" con nombres legibles.
            ActualizarPistaUnidadSat();
            if (_lkpEsquemaImpuesto != null)
            {
                _lkpEsquemaImpuesto.EditValue = GetValue(row, "IdEsquemaImpuesto", "id_esquema_impuesto", "EsquemaImpuestoId", "esquema_impuesto_id");
            }
            // When normalization of the stored tax object returns null, "02" is shown instead.
            lkpObjetoImpuesto.EditValue = ObtenerObjetoImpuestoNormalizado(GetValue(row, "ObjetoImpuesto", "objeto_impuesto", "ClaveObjetoImpuesto", "ObjetoImpCFDI", "objeto_imp_cfdi", "ObjetoImp", "objeto_imp")) ?? "02";
            var ivaDecimal = GetDecimal(row, new decimal(0.16), "IVA", "iva", "TasaIVA", "tasa_iva");
            // IVA almacenado como fracción decimal (0.16). La ficha muestra el
            // porcentaje (16). Si el valor ya está en porcentaje (>1) se respeta como está.
            txtIVA.EditValue = ivaDecimal <= 1m ? ivaDecimal * 100m : ivaDecimal;

            MostrarImpuestoEfectivoDelEsquema();

            if (_txtIeps != null)
            {
                var iepsDecimal = GetDecimal(row, 0m, "TasaIEPS", "tasa_ieps", "TasaIeps", "IEPS", "ieps");
                // IEPS is always multiplied by 100, with no >1 check as for IVA; a stored 0.08
                // shows as 8.
                _txtIeps.EditValue = iepsDecimal * 100m;
            }

            chkExento.Checked = GetBool(row, "Exento", "exento", "EsExento", "es_exento", false);
            // This records how the price was stored. CargarPreciosUnificados later reads it to
            // extract the pre-tax base and the net price, so it has to be set before that call.
            _precioGuardadoConImpuesto = GetBool(row, "PrecioIncluyeImpuesto", "precio_incluye_impuesto");
            if (_chkPrecioConImpuesto != null)
            {
                _chkPrecioConImpuesto.Checked = _precioGuardadoConImpuesto;
            }
            if (_spnDescuentoMaximo != null)
            {
                var descMaxVal = GetValue(row, "DescuentoMaximo", "descuento_maximo");
                // The stored maximum discount is clamped to 0–100, so 120 shows as 100 and -5
                // shows as 0; NULL or a missing column leaves the editor empty.
                _spnDescuentoMaximo.EditValue = descMaxVal == null || descMaxVal == DBNull.Value
                    ? (object?)null
                    : Math.Min(100m, Math.Max(0m, Convert.ToDecimal(descMaxVal)));
            }
            if (_txtNotaPreparacion != null)
            {
                var notaPrepVal = GetValue(row, "NotaPreparacion", "nota_preparacion");
                _txtNotaPreparacion.Text = notaPrepVal == null || notaPrepVal == DBNull.Value
                    ? string.Empty
                    : Convert.ToString(notaPrepVal) ?? string.Empty;
            }
            // Activo: True por defecto cuando la columna no está.
            chkActivo.Checked = GetBool(row, "Activo", "activo", null, null, true);
            chkEsPesable.Checked = GetBool(row, "EsPesable", "es_pesable");
            if (_chkPrecioSiempreLibre != null)
            {
                _chkPrecioSiempreLibre.Checked = GetBool(row, "PrecioSiempreLibre", "precio_siempre_libre");
            }
            if (_chkManejaPrecioMinimo != null)
            {
                _chkManejaPrecioMinimo.Checked = GetBool(row, "ManejaPrecioMinimo", "maneja_precio_minimo");
                if (_txtPrecioMinimo != null)
                {
                    _txtPrecioMinimo.EditValue = GetDecimal(row, 0m, "PrecioMinimo", "precio_minimo");
                }
                // The enabled state is refreshed only after both the checkbox and the minimum
                // price have been set.
                RefrescarHabilitadoPrecioMinimo();
            }
            chkRequiereReceta.Checked = GetBool(row, "RequiereReceta", "requiere_receta");
            CargarControlado(idArticulo);
            chkManejeLote.Checked = GetBool(row, "ManejeLote", "maneja_lote");
            // Tela por rollo: solo aplica cuando el artículo maneja lote.
            chkEsTelaPorRollo.Checked = chkManejeLote.Checked && GetBool(row, "EsTelaPorRollo", "es_tela_por_rollo");
            chkManejeCaducidad.Checked = GetBool(row, "ManejeCaducidad", "maneja_caducidad");
            chkPermiteVentaSinExistencia.Checked = GetBool(row, "PermiteVentaSinExistencia", "permite_venta_sin_existencia");
            chkEsInsumo.Checked = GetBool(row, "EsInsumo", "es_insumo");
            chkEsPlatillo.Checked = GetBool(row, "EsPlatillo", "es_platillo");
            if (_tiempoDisponible)
            {
                // The stored time is truncated to an int and kept only when the service catalog
                // finds it; otherwise 0 is selected.
                var tiempoGuardado = (int)GetDecimal(row, 0m, "TiempoOrden", "tiempo_orden");
                lkpTiempoOrden.EditValue = Restaurante.TiemposOrdenadoService.Catalogo().Buscar(tiempoGuardado) != null
                    ? tiempoGuardado
                    : (object?)0;
            }
            if (_chkDescontinuado != null)
            {
                _chkDescontinuado.Checked = GetBool(row, "Descontinuado", "descontinuado");
            }
            if (_chkEnBaja != null)
            {
                _chkEnBaja.Checked = GetBool(row, "EnBaja", "en_baja");
            }
            if (_chkNoPermiteDescuento != null)
            {
                _chkNoPermiteDescuento.Checked = GetBool(row, "NoPermiteDescuento", "no_permite_descuento");
            }
            if (_chkVendeEnLinea != null)
            {
                _chkVendeEnLinea.Checked = GetBool(row, "VendeEnLinea", "vende_en_linea");
            }
            if (_chkNoDaPuntos != null)
            {
                _chkNoDaPuntos.Checked = GetBool(row, "NoDaPuntos", "no_da_puntos");
            }
            if (_spnFactorPuntos != null)
            {
                // Factor por unidad; vacío cuando no hay valor guardado.
                var factorPuntos = GetDecimal(row, 0m, "FactorPuntos", "factor_puntos");
                _spnFactorPuntos.EditValue = factorPuntos > 0m ? factorPuntos : (object?)null;
            }
            if (_spnPuntosPorUnidad != null)
            {
                // 0/NULL → sin valor fijo.
                var puntosPorUnidad = GetDecimal(row, 0m, "PuntosPorUnidad", "puntos_por_unidad");
                _spnPuntosPorUnidad.EditValue = puntosPorUnidad > 0m ? puntosPorUnidad : (object?)null;
            }
            chkManejaUnidadAuxiliar.Checked = GetBool(row, "ManejaUnidadAuxiliar", "maneja_unidad_auxiliar", "UsaUnidadAuxiliar", "usa_unidad_auxiliar");
            lkpUnidadAuxiliar.EditValue = GetValue(row, "IdUnidadAuxiliar", "id_unidad_auxiliar", "UnidadAuxiliarId", "unidad_auxiliar_id");
            if (lkpUnidadAuxiliar.EditValue == null || lkpUnidadAuxiliar.EditValue == DBNull.Value)
            {
                // Respaldo por nombre de la unidad guardada como texto.
                var unidadLegacy = (GetValue(row, "UnidadAuxiliar", "unidad_auxiliar")?.ToString() ?? string.Empty).Trim();
                if (!string.IsNullOrEmpty(unidadLegacy))
                {
                    // Runs only when no auxiliary unit id was loaded and a non-blank legacy unit
                    // name exists.
                    PreseleccionarUnidadPorNombre(lkpUnidadAuxiliar, unidadLegacy);
                }
            }
            chkManejaTara.Checked = GetBool(row, "ManejaTara", "maneja_tara", "UsaTara", "usa_tara");
            txtTaraDefault.EditValue = GetDecimal(row, 0m, "TaraDefault", "tara_default", "Tara", "tara");

            CargarEquivalenciasDesdeTabla(idArticulo);
            if (_dtEquivalencias.Rows.Count == 0)
            {
                // Fallback a parseo del texto legacy si no hay filas en tabla puente.
                CargarEquivalenciasDesdeTexto(txtEquivalentes.Text);
            }
            // The equivalences text is rebuilt from the grid, so the text box matches the grid
            // whichever source filled it.
            SincronizarTextoEquivalentesDesdeGrid();

            // A default list is picked only when none is selected, because the price load needs a
            // list; without one it falls back to a single base row taken from the price field.
            if (lkpListaPrecios.EditValue == null || lkpListaPrecios.EditValue == DBNull.Value)
            {
                SeleccionarListaDefault();
            }
            // Runs after the base price, the tax rates, the cost and the stored-with-tax flag are
            // in the controls, since the tier conversion and margins read them from there.
            CargarPreciosUnificados(idArticulo);

            ActualizarEstadosCamposAuxiliares();
            // Cleared here, so the loads that follow run with the change handlers active again.
            _cargandoArticulo = false;
            CargarTallasDelArticulo();
            CargarCamposAdicionales(idArticulo);
            CargarCatalogosExtendidos(idArticulo);
            CargarInventarioPorAlmacen();
            CargarImagenArticulo(idArticulo);
            // The initial-balance adjustment runs last, as on the not-found path, after stock per
            // warehouse has been loaded.
            AjustarSaldoInicialAlRegistro();
            ActualizarTitulo();
        }
    }
}
