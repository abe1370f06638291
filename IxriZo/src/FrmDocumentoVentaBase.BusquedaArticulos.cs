using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Helpers;
using Anthropic.SDK;
using IxriZo.Diagnostico;
using IxriZo.Core.Ventas;
using IxriZo.Recargas;
using IxriZo.Actualizacion;
using IxriZo.Articulos;
using IxriZo.Clientes;
using IxriZo.Impresion;
using IxriZo.Pagos;
using IxriZo.Core.Contabilidad;
using IxriZo.Contabilidad;
using IxriZo.Core.Seguridad;
using IxriZo.Core.Articulos;
using IxriZo.Core.Datos;
using IxriZo.Ventas;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Forms;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : XtraForm, IAvisoRecargas, IDocumentoEnCurso
    {
        private void AgregarFilaPago()
        {
            DataRow newRow = dtPagos.NewRow();
            // La fila nueva nace en la forma de pago predeterminada de la sucursal (POS_FORMA_PAGO_DEFAULT,
            // en Configuraciones); si no hay una clara, cae a Efectivo (EsEfectivo) y, por último, al
            // primero de la lista.
            DataRow forma = FormaPagoPorOmision();
            // A null method happens only with an empty dtFormasPago. The row is then added with
            // IdFormaPago and FormaPago left unset.
            if (forma != null)
            {
                newRow["IdFormaPago"] = Convert.ToInt32(forma["IdFormaPago"]);
                // The text shown is "id - name". For example, id 3 and name "Tarjeta" give "3 -
                // Tarjeta".
                newRow["FormaPago"] = (forma["IdFormaPago"]?.ToString() ?? "") + " - " + (forma["Nombre"]?.ToString() ?? string.Empty);
            }
            newRow["Monto"] = 0.00m;
            newRow["RecargaEmidaOk"] = false;
            dtPagos.Rows.Add(newRow);
        }

        /// <summary>
        /// Forma de pago con la que arranca una fila de cobro nueva. Respeta la predeterminada de la sucursal
        /// (cfg POS_FORMA_PAGO_DEFAULT); si no hay, prefiere la que está marcada como Efectivo y, de
        /// último, la primera de la lista. Devuelve null sólo si no hay formas de pago.
        /// </summary>
        private DataRow FormaPagoPorOmision()
        {
            if (dtFormasPago.Rows.Count == 0) return null;
            DataRow forma = null;
            int idPredeterminada = ObtenerFormaPagoPredeterminada();
            if (idPredeterminada > 0)
            {
                // The saved id may point to a payment method that is not in this list. In that
                // case forma stays null and the Efectivo rule applies.
                forma = dtFormasPago.AsEnumerable()
                    .FirstOrDefault(r => r["IdFormaPago"] != DBNull.Value && Convert.ToInt32(r["IdFormaPago"]) == idPredeterminada);
            }
            if (forma == null)
            {
                // The EsEfectivo column is checked on each row because older payment-method tables
                // may not have it.
                forma = dtFormasPago.AsEnumerable()
                    .FirstOrDefault(r => r.Table.Columns.Contains("EsEfectivo") && r["EsEfectivo"] != DBNull.Value && Convert.ToBoolean(r["EsEfectivo"]));
            }
            // This is reached only with at least one row, so Rows[0] always exists.
            return forma ?? dtFormasPago.Rows[0];
        }

        /// <summary>
        /// ID de la forma de pago que la SUCURSAL marcó como predeterminada (cfg POS_FORMA_PAGO_DEFAULT, en
        /// Configuraciones). 0 = no hay una clara. Se lee perezoso y se queda por instancia de la ventana.
        /// Un fallo de lectura se traga y devuelve 0 (se cae a Efectivo), para no romper nunca al abrir la venta.
        /// </summary>
        private int ObtenerFormaPagoPredeterminada()
        {
            // -1 or any negative value means "not read yet". After the first call the value is at
            // least 0 and stays cached for the window.
            if (_idFormaPagoPredeterminada >= 0) return _idFormaPagoPredeterminada;
            // 0 is set before the read so that a failure still marks the value as read, and the
            // config is not read again.
            _idFormaPagoPredeterminada = 0;
            try
            {
                // A value that is not a number, or is 0 or less, leaves 0, which means there is no
                // clear default.
                if (int.TryParse(_configService.Get("POS_FORMA_PAGO_DEFAULT"), out int id) && id > 0)
                    _idFormaPagoPredeterminada = id;
            }
            catch { /* sucursal sin la cfg o sin red: forma por omisión = Efectivo */ }
            return _idFormaPagoPredeterminada;
        }

        private void txtArticuloCodigo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.B)
            {
                AbrirBusquedaArticulos();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            // Enter y Tab buscan el artículo tecleado.
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)
            {
                BuscarArticulo();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Arma la pantalla táctil de búsqueda de artículos. Con <paramref name="conCarrito"/> recibe el detalle del ticket
        /// y las acciones de editar y quitar la línea que se toque; sin él se arma sin ellas.
        /// </summary>
        private IxriZo.Ventas.FrmBusquedaArticulosTouch NuevaBusquedaTouch(bool conCarrito)
        {
            // Undo is also wired when _simplificadaParaMedir is on, even if the config leaves it
            // off.
            bool deshacer = _simplificadaParaMedir || DeshacerTouchConfig.Activo;
            return new IxriZo.Ventas.FrmBusquedaArticulosTouch(
                _simplificadaParaMedir ? 1 : ObtenerIdAlmacenSeleccionado(),
                ImpuestosPrendidos(), AgregarArticuloDesdeTouch,
                conCarrito ? dtDetalle : null,
                conCarrito ? row => EditarLineaTouch(row) : null,
                conCarrito ? row => EliminarLineaTouch(row) : null,
                NivelPrecioPromosEfectivo(),
                deshacer ? () => TomarFotoDetalleTouch() : null,
                deshacer ? foto => DeshacerHastaFotoTouch((FotoDetalleTouch)foto) : null)
            {
                // In the simplified mode the quantity prompt is always off and warehouse 1 is
                // used.
                PedirCantidad = !_simplificadaParaMedir && SolicitarCantidadManualHabilitado(),
                UsarIva = _usarIvaGlobal, UsarIeps = _usarIepsGlobal
            };
        }

        private void AbrirBusquedaArticulos()
        {
            // Verdadero si la clave vale 'TRUE' o '1' en la configuración; si falta o falla la lectura, falso.
            bool EsVerdaderoCfg(string clave)
            {
                try
                {
                    string v = new IxriZo.Configuracion.ConfigService().Get(clave);
                    return string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase) || v == "1";
                }
                catch { return false; }
            }
            try
            {
                _idsInsumo = null; // vuelve a leer por si el catálogo cambió mientras tanto
                bool ocultarExistencias = EsVerdaderoCfg("POS_BUSQUEDA_OCULTAR_EXISTENCIAS");
                bool ocultarNiveles     = EsVerdaderoCfg("POS_BUSQUEDA_OCULTAR_NIVELES_PRECIO");
                bool soloAlmacenCaja    = EsVerdaderoCfg("POS_BUSQUEDA_EXISTENCIA_SOLO_ALMACEN");
                // With touch search on, the hide-stock, hide-levels and warehouse-only settings
                // read above are not passed to the touch screen.
                if (EsVerdaderoCfg("POS_BUSQUEDA_TOUCH"))
                {
                    // Con la búsqueda táctil prendida se abre la pantalla táctil con el carrito del ticket.
                    using (var formTactil = NuevaBusquedaTouch(true))
                        formTactil.ShowDialog(this);
                    return;
                }

                using (var frm = new IxriZo.Ventas.FrmBusquedaArticulos())
                {
                    frm.Configurar(new IxriZo.Ventas.FrmBusquedaArticulos.Opciones
                    {
                        OcultarExistencias = ocultarExistencias,
                        OcultarNiveles = ocultarNiveles,
                        ImpuestosPrendidos = ImpuestosPrendidos(),
                        IdAlmacen = ObtenerIdAlmacenSeleccionado(),
                        NombreListaCaja = NombreListaCajaActual(),
                        PedirCantidad = cantidadPrevia <= 0 && montoPrevia <= 0 && SolicitarCantidadManualHabilitado(),
                        TamanoLetra = IxriZo.Helpers.FuenteGridPos.Tamano(),
                        Buscar = (criterio, ambito, idGrupo, idCatalogoExt) => { var t = BuscarArticulosConFallback(criterio, ambito, idGrupo, idCatalogoExt); AgregarColumnaPrecioNeto(t); return t; },
                        NivelesDe = id => ObtenerNivelesPrecioArticulo(id, ImpuestosPrendidos(), NivelPrecioPromosEfectivo(), _usarIvaGlobal, _usarIepsGlobal),
                        ExistenciasDe = id => { int? alm = soloAlmacenCaja ? (int?)ObtenerIdAlmacenSeleccionado() : null; return ObtenerExistenciasArticuloDetalle(id, alm); },
                        AplicarColumnas = AplicarColumnasBuscador,
                        GuardarColumnas = GuardarColumnasBuscador
                    });

                    if (frm.ShowDialog(this) == DialogResult.OK)
                    {
                        DataRow rowArt = frm.ArticuloElegido;
                        if (rowArt != null)
                        {
                            txtArticuloCodigo.Text = rowArt["Clave"].ToString();
                            BuscarArticulo(); // Carga la partida del artículo elegido
                        }
                    }
                }
            }
            catch (Exception ex) { IxriZo.Diagnostico.ErroresUi.Registrar(nameof(FrmDocumentoVentaBase), ex); XtraMessageBox.Show("Error al abrir búsqueda: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Artículo tocado en el POS táctil: se agrega igual que si se tecleara su clave, con la cantidad que
        /// se haya marcado en el teclado de la pantalla (si no se marcó ninguna, queda la que ya había).
        /// </summary>
        private void AgregarArticuloDesdeTouch(string clave, decimal cantidad)
        {
            if (string.IsNullOrWhiteSpace(clave)) return;
            // A quantity of 0 or less keeps the earlier cantidadPrevia.
            cantidadPrevia = cantidad > 0 ? cantidad : cantidadPrevia;
            // The manual price is reset so that a price typed for an earlier search does not carry
            // over to this article.
            _precioManualBusqueda = 0m;
            txtArticuloCodigo.Text = clave;
            BuscarArticulo();
        }

        /// <summary>
        /// Borra la partida del ticket de ESTA venta y deja los totales al día. Lo llama el POS táctil.
        /// </summary>
        internal void EliminarLineaTouch(DataRow row)
        {
            // This runs before the null and deleted checks, so leaving the payment step happens
            // even when nothing ends up being removed.
            SalirDelCobroPorCambioDelTicket();
            if (row == null || row.RowState == DataRowState.Deleted) return;
            // Renglones de recarga: se confirma antes de quitarlos.
            if (!ConfirmarQuitarRenglonesDeRecarga(new[] { row })) return;
            // Se pide autorización para quitar la partida y se deja rastro de quién la autorizó.
            if (!AutorizarQuitarPartida(row)) return;
            // The snapshot is taken before Delete, because a deleted DataRow can no longer be
            // read.
            FotoPartidaRastro quitada = FotografiarPartida(row);
            row.Delete();
            MarcarRecargasQuitadas();
            AnotarRastro(AccionPartidaQuitada.Quitada, quitada, 0m, _autorizoQuitarPartida);
            // Si se fue una pieza de un combo, se reconcilian los combos y se recalcula el detalle.
            if (ReconciliarCombos())
                RecalcularDetalleConTasa();
            // Totals are updated on every removal, whether or not combos changed.
            ActualizarTotales();
        }

        /// <summary>
        /// Abre la edición de la partida del ticket: ubica la partida en el grid por su DataRow y la entrega a la
        /// misma edición de la partida seleccionada. Si ya no está en el grid, no hace nada.
        /// </summary>
        internal void EditarLineaTouch(DataRow row)
        {
            if (row == null || row.RowState == DataRowState.Deleted) return;
            // The match is by reference. A row filtered out of the grid view is not found, and
            // nothing happens.
            for (int i = 0; i < gridViewDetalle.RowCount; i++)
            {
                if (gridViewDetalle.GetDataRow(i) == row)
                {
                    gridViewDetalle.FocusedRowHandle = i;
                    EditarPartidaSeleccionada();
                    return;
                }
            }
        }

        /// <summary>
        /// Niveles de precio de un artículo (dbo.Precios, según la lista de la caja), con su precio neto al cliente
        /// y su cantidad mínima. Sólo salen los niveles visibles para el cliente. Un artículo inválido queda sin niveles.
        /// </summary>
        internal static DataTable ObtenerNivelesPrecioArticulo(int idArticulo, bool impuestosPrendidos, int nivelDelCliente = 0, bool usarIva = true, bool usarIeps = true)
        {
            var dt = new DataTable("NivelesPrecio");
            dt.Columns.Add("NivelPrecio", typeof(int));
            dt.Columns.Add("PrecioNeto", typeof(decimal));
            dt.Columns.Add("CantidadMinima", typeof(decimal));
            // An id of 0 or less returns the empty table with its columns, without a query.
            if (idArticulo <= 0) return dt;
            try
            {
                using (var conn = Helpers.SqlConnectionFactory.OpenNew())
                {
                    bool incluyeImpuesto = IxriZo.Articulos.ArticuloCache.Obtener(idArticulo).PrecioIncluyeImpuesto;
                    var tasaPrecios = IxriZo.Ventas.PrecioPiezaPos.Tasas(idArticulo, usarIva, usarIeps);
                    // Niveles de la lista de la caja. Sin caja no se filtra por lista.
                    int? idLista = Program.IdCaja is int idCaja && idCaja > 0 ? PrecioNetoSqlHelper.ResolverListaDeCaja(conn, idCaja) : null;
                    using (var cmd = new SqlCommand(@"
SELECT NivelPrecio, CantidadMinima, Precio
FROM dbo.Precios
WHERE ArticuloId = @id AND ISNULL(Activo, 1) = 1
  AND (@lista IS NULL OR ListaPrecioId = @lista)
ORDER BY NivelPrecio, CantidadMinima", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", idArticulo);
                        cmd.Parameters.AddWithValue("@lista", (object)idLista ?? DBNull.Value);
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                // A NULL price is passed on as 0 to the net price calculation.
                                decimal pieza = rd["Precio"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Precio"]);
                                decimal neto = IxriZo.Core.Ventas.PrecioAlCliente.DeUnaPieza(pieza, incluyeImpuesto, impuestosPrendidos, tasaPrecios);
                                // A missing level is treated as level 1 and a missing minimum
                                // quantity as 1, before the visibility rule is applied.
                                int nivel = rd["NivelPrecio"] == DBNull.Value ? 1 : Convert.ToInt32(rd["NivelPrecio"]);
                                decimal cantMin = rd["CantidadMinima"] == DBNull.Value ? 1m : Convert.ToDecimal(rd["CantidadMinima"]);
                                // Los niveles que no son visibles (por el máximo configurado o el nivel del cliente) no se muestran.
                                if (!IxriZo.Core.Ventas.NivelesVisibles.SeMuestra(nivel, IxriZo.Ventas.NivelesVisiblesConfig.NivelMaximo, nivelDelCliente))
                                    continue;
                                dt.Rows.Add(nivel, neto, cantMin);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[VentasFrm.ObtenerNivelesPrecioArticulo] " + ex.Message); }
            return dt;
        }

        /// <summary>
        /// Nombre de la lista de precios de esta caja (dbo.ListasPrecios).
        /// Cadena vacía si la caja no tiene lista.
        /// </summary>
        internal static string NombreListaCajaActual()
        {
            try
            {
                // The caja check is inside the try, so any failure here yields the empty name.
                if (!(Program.IdCaja is int idCaja && idCaja > 0)) return string.Empty;
                using (var conn = Helpers.SqlConnectionFactory.OpenNew())
                {
                    int? idLista = PrecioNetoSqlHelper.ResolverListaDeCaja(conn, idCaja);
                    if (idLista == null) return string.Empty;
                    using (var cmd = new SqlCommand("SELECT TOP 1 ISNULL(Nombre,'') FROM dbo.ListasPrecios WHERE IdListaPrecio = @l", conn))
                    {
                        cmd.Parameters.AddWithValue("@l", idLista.Value);
                        return cmd.ExecuteScalar()?.ToString()?.Trim() ?? string.Empty;
                    }
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[VentasFrm.NombreListaCajaActual] " + ex.Message); return string.Empty; }
        }

        /// <summary>
        /// Existencias de un artículo desglosadas por almacén activo. Un almacén sin fila de existencias sale con 0.
        /// Con <paramref name="soloIdAlmacen"/> deja uno solo; sin él se muestran todos.
        /// </summary>
        internal static DataTable ObtenerExistenciasArticuloDetalle(int idArticulo, int? soloIdAlmacen = null)
        {
            var dt = new DataTable("ExistenciasDetalle");
            dt.Columns.Add("Almacen", typeof(string));
            dt.Columns.Add("Descripcion", typeof(string));
            dt.Columns.Add("ExistenciaActual", typeof(decimal));
            if (idArticulo <= 0) return dt;

            try
            {
                using (var conn = Helpers.SqlConnectionFactory.OpenNew())
                {
                    // An id of 0 or less is treated like null, and all active warehouses are
                    // shown.
                    bool soloUno = soloIdAlmacen.HasValue && soloIdAlmacen.Value > 0;
                    using (var cmd = new SqlCommand(@"
SELECT ISNULL(al.Clave, '')        AS Almacen,
       ISNULL(al.Nombre, '')       AS Descripcion,
       ISNULL(e.Existencia, 0)     AS ExistenciaActual
FROM dbo.Almacenes al
LEFT JOIN dbo.Existencias e ON e.IdAlmacen = al.IdAlmacen AND e.IdArticulo = @id
WHERE ISNULL(al.Activo, 1) = 1" + (soloUno ? "\n  AND al.IdAlmacen = @idAlm" : "") + @"
ORDER BY al.Nombre", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", idArticulo);
                        if (soloUno) cmd.Parameters.AddWithValue("@idAlm", soloIdAlmacen.Value);
                        new SqlDataAdapter(cmd).Fill(dt);
                    }
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[VentasFrm.ObtenerExistenciasArticuloDetalle] " + ex.Message); }

            return dt;
        }

        private DataTable EjecutarConsultaConFallback((string sql, Action<SqlCommand> setParams)[] consultas)
        {
            using (var conn = Helpers.SqlConnectionFactory.OpenNew())
            {
                foreach (var consulta in consultas)
                {
                    try
                    {
                        using (var cmd = new SqlCommand(consulta.sql, conn))
                        {
                            consulta.setParams?.Invoke(cmd);
                            var dtRes = new DataTable();
                            new SqlDataAdapter(cmd).Fill(dtRes);
                            // A result with no columns is not accepted, so the next query in the
                            // list is tried. An empty result that does have columns is returned,
                            // and the remaining fallbacks are then not tried.
                            if (dtRes.Columns.Count > 0) return dtRes;
                        }
                    }
                    catch (Exception ex)
                    {
                        IxriZo.Helpers.AppLogger.Debug($"[FrmDocumentoVentaBase] {ex.Message}");
                        // A failure here, such as a view missing from this database, is logged and
                        // the next query is tried. All of them share one open connection.
                        continue;
                    }
                }
                // If every query fails, an empty table with no columns is returned. FiltrarInsumos
                // and AgregarColumnaPrecioNeto return early when the IdArticulo column is missing,
                // so this case passes through both.
                return new DataTable();
            }
        }

        /// <summary>Agrega la columna "Precio Neto" de la caja — con IVA/IEPS según la caja —
        /// para que la rejilla tenga con qué ordenar y buscar.</summary>
        private void AgregarColumnaPrecioNeto(DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0 || !dt.Columns.Contains("IdArticulo")) return;
            try
            {
                // Junta los artículos que vienen en la búsqueda para traer su precio de lista de una pasada.
                var ids = new List<int>();
                foreach (DataRow r in dt.Rows)
                    if (r["IdArticulo"] != DBNull.Value)
                    {
                        int iidArt = Convert.ToInt32(r["IdArticulo"]);
                        // List.Contains makes this loop quadratic in the number of rows. The third
                        // fallback query returns at most 300 rows, but the views have no such
                        // limit.
                        if (!ids.Contains(iidArt)) ids.Add(iidArt);
                    }
                if (ids.Count == 0) return;

                using (var conn = Helpers.SqlConnectionFactory.OpenNew())
                {
                    var sq = PrecioNetoSqlHelper.Construir(conn, Program.IdTienda, "a", "IdArticulo", "PrecioVenta", Program.IdCaja);
                    string sql = $@"
SELECT a.IdArticulo, {sq.PrecioLista} AS PrecioLista
FROM dbo.Articulos a{sq.OuterApply}
WHERE a.IdArticulo IN ({string.Join(",", ids)})";
                    var listaBase = new Dictionary<int, decimal>();
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        sq.AgregarParametros(cmd);
                        using (var rd = cmd.ExecuteReader())
                            while (rd.Read())
                                if (rd["IdArticulo"] != DBNull.Value)
                                    listaBase[Convert.ToInt32(rd["IdArticulo"])] = rd["PrecioLista"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["PrecioLista"]);
                    }

                    // Se precarga el caché de artículos antes de calcular el precio de cada uno.
                    IxriZo.Articulos.ArticuloCache.Precargar(listaBase.Keys);

                    // El precio neto sale del mismo cálculo por pieza que usa el cobro.
                    bool impPrendidos = ImpuestosPrendidos();
                    var precios = new Dictionary<int, decimal>();
                    foreach (var kv in listaBase)
                    {
                        int id = kv.Key;
                        decimal pieza = kv.Value;
                        precios[id] = IxriZo.Ventas.PrecioPiezaPos.Precio(id, pieza, impPrendidos, _usarIvaGlobal, _usarIepsGlobal);
                    }

                    // The column is added only if it does not exist yet, so calling this again on
                    // the same table just overwrites the values.
                    if (!dt.Columns.Contains("Precio Neto")) dt.Columns.Add("Precio Neto", typeof(decimal));
                    foreach (DataRow r in dt.Rows)
                    {
                        int iidArt = r["IdArticulo"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdArticulo"]);
                        // An article with no price row gets 0 rather than DBNull, so the grid can
                        // always sort by this column.
                        r["Precio Neto"] = precios.TryGetValue(iidArt, out var pn) ? pn : 0m;
                    }
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[VentasFrm.AgregarColumnaPrecioNeto] " + ex.Message); }
        }

        /// <summary>Búsqueda de artículos sin catálogo seleccionado.</summary>
        private DataTable BuscarArticulosConFallback(string criterio)
        {
            return BuscarArticulosConFallback(criterio, AgrupacionBusqueda.Ninguna, 0);
        }

        /// <summary>Con catálogo seleccionado agrega a la búsqueda el filtro por ese catálogo.</summary>
        private DataTable BuscarArticulosConFallback(string criterio, AgrupacionBusqueda agrupacion, int idAgrupacion, int idCatalogoExt = 0)
        {
            bool filtrar = !string.IsNullOrWhiteSpace(criterio);
            // criterio.Trim() is called before the blank check is used, so a null criterio throws
            // here. An empty or whitespace criterio runs the queries without LIKE.
            string like = TextoBusqueda.ParametroLikeContiene(criterio.Trim());

            // Cuando se escogió un catálogo, el filtro se arma sobre la columna del artículo que le corresponde.
            string columnaAgrupacion = agrupacion == AgrupacionBusqueda.Ninguna
                ? string.Empty
                : IxriZo.Articulos.AgrupacionCatalogoRepo.ColumnaEnArticulos(agrupacion);
            string filtro = FiltroAgrupacionArticulo.Para(agrupacion, idAgrupacion, idCatalogoExt, "a.IdArticulo", columnaAgrupacion).Sql;

            // El filtro del catálogo se agrega al WHERE de cada consulta, antes del ORDER BY.
            string ConFiltro(string consultaSql)
            {
                if (string.IsNullOrWhiteSpace(filtro)) return consultaSql;
                // LastIndexOf is used so that an ORDER BY inside the body is not taken; the last
                // one found is treated as the main query's ORDER BY and is moved behind the added
                // filter.
                int iOrden = consultaSql.LastIndexOf("ORDER BY", StringComparison.OrdinalIgnoreCase);
                string cuerpo = iOrden >= 0 ? consultaSql.Substring(0, iOrden).TrimEnd() : consultaSql.TrimEnd();
                string orden = iOrden >= 0 ? "\n" + consultaSql.Substring(iOrden) : string.Empty;
                int iWhere = cuerpo.IndexOf("WHERE ", StringComparison.OrdinalIgnoreCase);
                // Only the first "WHERE " is wrapped: the existing condition is put in parentheses
                // before "AND filtro", so an OR chain such as Clave LIKE ... OR Nombre LIKE ... is
                // not split by the AND. A subquery with its own WHERE placed before the main WHERE
                // would be wrapped instead.
                cuerpo = iWhere >= 0
                    ? cuerpo.Substring(0, iWhere) + "WHERE (" + cuerpo.Substring(iWhere + 6) + ") AND " + filtro
                    : cuerpo + "\nWHERE " + filtro;
                return cuerpo + orden;
            }

            // Parámetros del catálogo, además de los de la búsqueda.
            Action<SqlCommand> ConParametrosFiltro(Action<SqlCommand> parametros)
            {
                return cmd =>
                {
                    parametros?.Invoke(cmd);
                    if (string.IsNullOrWhiteSpace(filtro)) return;
                    // The two catalog parameters are added only when a filter exists, which keeps
                    // them in step with ConFiltro adding the filter text.
                    cmd.Parameters.AddWithValue("@idGrupo", idAgrupacion);
                    cmd.Parameters.AddWithValue("@idCatalogoExt", idCatalogoExt);
                };
            }

            return FiltrarInsumos(EjecutarConsultaConFallback(new[]
            {
                (ConFiltro(filtrar ? @"SELECT a.IdArticulo, a.Clave, a.Nombre, a.Descripcion, a.PrecioVenta, a.UnidadNombre
                            FROM vwArticulos a
                            WHERE a.Clave LIKE @criterio OR a.Nombre LIKE @criterio OR a.Descripcion LIKE @criterio
                            ORDER BY a.Nombre" : @"SELECT a.IdArticulo, a.Clave, a.Nombre, a.Descripcion, a.PrecioVenta, a.UnidadNombre
                            FROM vwArticulos a
                            ORDER BY a.Nombre")
                , ConParametrosFiltro(filtrar ? new Action<SqlCommand>(cmd => cmd.Parameters.AddWithValue("@criterio", like)) : null)),

                (ConFiltro(filtrar ? @"SELECT a.IdArticulo, a.Clave, a.Nombre, a.Descripcion, a.PrecioVenta, a.UnidadNombre
                            FROM vw_articulos a
                            WHERE a.Clave LIKE @criterio OR a.Nombre LIKE @criterio OR a.Descripcion LIKE @criterio
                            ORDER BY a.Nombre" : @"SELECT a.IdArticulo, a.Clave, a.Nombre, a.Descripcion, a.PrecioVenta, a.UnidadNombre
                            FROM vw_articulos a
                            ORDER BY a.Nombre")
                , ConParametrosFiltro(filtrar ? new Action<SqlCommand>(cmd => cmd.Parameters.AddWithValue("@criterio", like)) : null)),

                // Último recurso: la tabla directa, para una BD que no tenga las vistas de artículos.
                (ConFiltro(filtrar ? @"SELECT TOP 300 a.IdArticulo, a.Clave, a.Nombre, a.Descripcion, a.PrecioVenta, '' AS UnidadNombre
                            FROM Articulos a
                            WHERE a.Clave LIKE @criterio OR a.Nombre LIKE @criterio OR a.Descripcion LIKE @criterio
                            ORDER BY a.Nombre" : @"SELECT TOP 300 a.IdArticulo, a.Clave, a.Nombre, a.Descripcion, a.PrecioVenta, '' AS UnidadNombre
                            FROM Articulos a
                            ORDER BY a.Nombre")
                , ConParametrosFiltro(filtrar ? new Action<SqlCommand>(cmd => cmd.Parameters.AddWithValue("@criterio", like)) : null)),
            }));
        }

        /// <summary>Quita los insumos de la rejilla: EsInsumo = 1 (uso interno, no se venden) y, a su lado, EnBaja = 1
        /// (artículo dado de baja). Si la columna falta en una BD vieja, ese criterio no aplica.
        /// Vacío o error → no toca nada.</summary>
        private DataTable FiltrarInsumos(DataTable dt)
        {
            try
            {
                if (dt == null || dt.Rows.Count == 0 || !dt.Columns.Contains("IdArticulo")) return dt;
                // The cache is filled on first use. AbrirBusquedaArticulos sets it to null each
                // time it opens, so every search dialog reads the flags once.
                if (_idsInsumo == null) _idsInsumo = CargarIdsInsumo();
                var prohibidos = _idsInsumo;
                // An empty set means there is nothing to remove, or the read failed. In both cases
                // the table is returned unchanged.
                if (prohibidos.Count == 0) return dt;
                // The loop runs backwards so that RemoveAt does not shift rows that have not been
                // checked yet.
                for (int i = dt.Rows.Count - 1; i >= 0; i--)
                {
                    var v = dt.Rows[i]["IdArticulo"];
                    if (v != DBNull.Value && prohibidos.Contains(Convert.ToInt32(v)))
                        dt.Rows.RemoveAt(i);
                }
            }
            catch (Exception) { /* no tirar la rejilla por esto */ }
            return dt;
        }

        /// <summary>IdArticulo marcados fuera del buscador de ventas: EsInsumo = 1 (uso interno; si la columna no existe, vacío) y EnBaja = 1 (baja; si la columna no existe, vacío). Falla silenciosa → vacío.</summary>
        private HashSet<int> CargarIdsInsumo()
        {
            var set = new HashSet<int>();
            try
            {
                using (var conn = Helpers.SqlConnectionFactory.OpenNew())
                {
                    // --- EsInsumo ---
                    using (var cChk = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Articulos','EsInsumo') IS NULL THEN 0 ELSE 1 END", conn))
                    {
                        // COL_LENGTH is null when the column is missing, so on a database without
                        // EsInsumo that query is skipped instead of failing.
                        if (Convert.ToInt32(cChk.ExecuteScalar() ?? (object)0) == 1)
                        {
                            using (var cmd = new SqlCommand("SELECT IdArticulo FROM dbo.Articulos WHERE ISNULL(EsInsumo,0) = 1", conn))
                            using (var rd = cmd.ExecuteReader())
                                while (rd.Read()) set.Add(Convert.ToInt32(rd["IdArticulo"]));
                        }
                    }
                    // --- EnBaja ---
                    using (var cChk = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Articulos','EnBaja') IS NULL THEN 0 ELSE 1 END", conn))
                    {
                        if (Convert.ToInt32(cChk.ExecuteScalar() ?? (object)0) == 1)
                        {
                            using (var cmd = new SqlCommand("SELECT IdArticulo FROM dbo.Articulos WHERE ISNULL(EnBaja,0) = 1", conn))
                            using (var rd = cmd.ExecuteReader())
                                while (rd.Read()) set.Add(Convert.ToInt32(rd["IdArticulo"]));
                        }
                    }
                }
            }
            catch (Exception) { /* sin columna o sin red → no se prohibe nada por aquí */ }
            return set;
        }
    }
}
