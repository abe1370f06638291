/*
 * Turns a warehouse receipt captured in this form into a purchase, and resolves the article costs
 * it uses. InsertarCompraDesdeMovimiento writes the Compras header, using only the columns the
 * database actually has, and returns the new IdCompra. InsertarDetalleCompraDesdeMovimiento and
 * AplicarPagosCompra both need that id, so the header insert must come first; all three can share
 * one SqlTransaction. AplicarPagosCompra records the supplier charge, cash payments, return
 * credits and the cash-box effect. The cost helpers try the last cost of the article in its
 * warehouse, then fall back to Articulos.Costo. Several form fields feed this work: the imported
 * CFDI or manual currency capture, the XML tax totals, the detail table and a cached cost-column
 * expression.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Cajas;
using IxriZo.Compras;
using IxriZo.Core.Compras;
using IxriZo.Helpers;
using IxriZo.Servicios;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Inventario
{
    public partial class FrmMovimientoInventario : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// The comparison against OrigenDevolucion ignores case, so "devolucion" and "DEVOLUCION"
        /// both count.
        /// </summary>
        private static bool EsDevolucion(string tipo) => string.Equals(tipo, OrigenDevolucion, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Builds a SQL expression that picks the first nonzero last-cost column of Existencias,
        /// probing the schema at most once per form instance. If both columns exist, the result is
        /// COALESCE(NULLIF([UltimoCosto],0),NULLIF([CostoUltimo],0),0), so a zero in the first
        /// column falls through to the second. If neither column exists, the result is null.
        /// </summary>
        private string ExprUltimoCostoExistencias(SqlTransaction trx)
        {
            if (_exprUltCostoInit)
            {
                return _exprUltCostoExist;
            }

            // The flag is set before the probe runs, so a failed probe leaves cols empty and
            // caches null; later calls then return null without querying again.
            _exprUltCostoInit = true;
            var cols = new List<string>();
            try
            {
                // A connection is opened only when no transaction is given; otherwise the probe
                // runs on the transaction's connection and inside it.
                using var conn = trx == null ? SqlConnectionFactory.OpenNew() : null;
                using var cmd = trx == null
                    ? new SqlCommand(@"SELECT COL_LENGTH('dbo.Existencias','UltimoCosto'), COL_LENGTH('dbo.Existencias','CostoUltimo')", conn)
                    : new SqlCommand(@"SELECT COL_LENGTH('dbo.Existencias','UltimoCosto'), COL_LENGTH('dbo.Existencias','CostoUltimo')", trx.Connection, trx);
                using var dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    // COL_LENGTH returns NULL when the column does not exist, so only the columns
                    // that are present get added.
                    if (dr[0] != DBNull.Value)
                    {
                        cols.Add("UltimoCosto");
                    }

                    if (dr[1] != DBNull.Value)
                    {
                        cols.Add("CostoUltimo");
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmMovInv.Costo] cols: " + ex.Message);
            }

            _exprUltCostoExist = cols.Count == 0
                ? null
                : "COALESCE(" + string.Join(",", cols.ConvertAll(c => "NULLIF([" + c + "],0)")) + ",0)";
            return _exprUltCostoExist;
        }

        /// <summary>
        /// Asks PrecioService for the price of one unit at the current till and store. A customer
        /// id is passed only when the return-customer lookup holds a value that parses to a
        /// positive integer; any exception yields 0.
        /// </summary>
        private decimal ObtenerPrecioListaArticulo(int idArticulo)
        {
            try
            {
                int? idCliente = null;
                if (_lueClienteDev?.EditValue != null && _lueClienteDev.EditValue != DBNull.Value && int.TryParse(_lueClienteDev.EditValue.ToString(), out int c) && c > 0)
                {
                    idCliente = c;
                }

                return new PrecioService().ObtenerPrecio(
                    idArticulo,
                    idCliente,
                    Program.IdCaja,
                    Program.IdTienda,
                    1m
                );
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmMovimientoInventario.ObtenerPrecioListaArticulo] " + ex.Message);
                return 0m;
            }
        }

        /// <summary>
        /// Records everything that follows from the payments of an already inserted purchase. If
        /// externalTrx is given, the caller owns the commit and disposal; otherwise this method
        /// opens a connection and a transaction, then commits, rolls back and disposes them itself.
        /// </summary>
        private void AplicarPagosCompra(int idCompra, int idProveedor, decimal totalCompra, List<PagoCompraSeleccionado> pagos, SqlTransaction externalTrx = null, string referenciaProveedor = null)
        {
            bool ownTransaction = externalTrx == null;
            SqlConnection conn = externalTrx?.Connection ?? SqlConnectionFactory.OpenNew();
            SqlTransaction trx = externalTrx ?? conn.BeginTransaction();

            try
            {
                bool esCredito = EsCompraCredito(pagos);
                // Cash total: payments that are neither supplier credit nor return credit, with
                // negative amounts clamped to zero, rounded to 2 decimals away from zero.
                decimal pagadoContado = Math.Round(pagos
                    .Where(p => !EsFormaPagoCredito(p.IdFormaPago, p.FormaPago) && !EsCreditoDevolucionDelPago(p))
                    .Sum(p => Math.Max(0m, p.Monto)), 2, MidpointRounding.AwayFromZero);
                decimal pagadoCreditoDevolucion = Math.Round(pagos
                    .Where(EsCreditoDevolucionDelPago)
                    .Sum(p => Math.Max(0m, p.Monto)), 2, MidpointRounding.AwayFromZero);
                // Example: total 1000, cash 600, return credit 150 gives a pending balance of 250.
                // A full-credit purchase keeps all 1000 pending, and overpayment is clamped to 0.
                decimal saldoPendiente = esCredito
                    ? totalCompra
                    : Math.Max(0m, Math.Round(totalCompra - pagadoContado - pagadoCreditoDevolucion, 2, MidpointRounding.AwayFromZero));

                // The header takes the first payment that has a positive form id; if none has one,
                // it falls back to ObtenerIdFormaPagoInicial.
                int idFormaPagoInicial = pagos.FirstOrDefault(p => p.IdFormaPago > 0)?.IdFormaPago ?? ObtenerIdFormaPagoInicial();
                // The status comes from the computed pending balance, although the SaldoPendiente
                // column below is written with the full totalCompra.
                string estatus = EstatusCompra.De(saldoPendiente, false);

                // Each column update runs only if that column exists, so older schemas skip it
                // instead of failing.
                if (ColumnaExiste("Compras", "IdFormaPago", trx))
                {
                    using var cmd = new SqlCommand(@"UPDATE Compras SET IdFormaPago = @IdFormaPago WHERE IdCompra = @IdCompra", conn, trx);
                    cmd.Parameters.AddWithValue("@IdFormaPago", idFormaPagoInicial);
                    cmd.Parameters.AddWithValue("@IdCompra", idCompra);
                    cmd.ExecuteNonQuery();
                }

                if (ColumnaExiste("Compras", "SaldoPendiente", trx))
                {
                    using var cmd = new SqlCommand(@"UPDATE Compras SET SaldoPendiente = @SaldoPendiente WHERE IdCompra = @IdCompra", conn, trx);
                    cmd.Parameters.AddWithValue("@SaldoPendiente", totalCompra);
                    cmd.Parameters.AddWithValue("@IdCompra", idCompra);
                    cmd.ExecuteNonQuery();
                }

                if (ColumnaExiste("Compras", "Estatus", trx))
                {
                    using var cmd = new SqlCommand(@"UPDATE Compras SET Estatus = @Estatus WHERE IdCompra = @IdCompra", conn, trx);
                    cmd.Parameters.AddWithValue("@Estatus", estatus);
                    cmd.Parameters.AddWithValue("@IdCompra", idCompra);
                    cmd.ExecuteNonQuery();
                }

                // Unlike saldoPendiente, this ignores return credits. With total 1000, cash 600
                // and credit 150, the result is 400 > 0, so true.
                bool haySaldoPorPagar = Math.Max(0m,
                    Math.Round(totalCompra - pagadoContado, 2, MidpointRounding.AwayFromZero)) > 0m;

                int? idUsuario = Program.UsuarioActual?.IdUsuario;
                string usuario = Program.UsuarioActual?.NombreCompleto ?? Program.UsuarioActual?.Usuario;

                // The charge plan gets only the positive cash amounts, and its concept text is
                // used for both the charge and the payment movements below.
                var planCargo = IxriZo.Core.Compras.CargoCompraPlan.Planear(
                    haySaldoPorPagar,
                    totalCompra,
                    pagos.Where(x => !EsFormaPagoCredito(x.IdFormaPago, x.FormaPago)
                                     && !EsCreditoDevolucionDelPago(x)
                                     && x.Monto > 0m).Select(x => x.Monto).ToList(),
                    IxriZo.Compras.ContadoEstadoCuentaConfig.Activa);

                // The supplier is charged the full total. Currency details come from a CFDI that
                // was converted to pesos if there is one, otherwise from a manual currency
                // capture, otherwise none.
                IxriZo.Proveedores.MovimientosProveedoresService.RegistrarMovimiento(
                    idProveedor,
                    IxriZo.Core.Compras.CargoCompraPlan.ConceptoDelCargo(planCargo),
                    totalCompra,
                    idCompra,
                    referencia: referenciaProveedor ?? "Compra (Mov. Almacén)",
                    observaciones: "Cargo por compra",
                    idUsuario: idUsuario,
                    trx: trx,
                    enMoneda: _cfdiImportado is { ConvertidoAPesos: true }
                        ? MonedaProveedor.EnMoneda.De(_cfdiImportado.Moneda, _cfdiImportado.TipoCambioAplicado, _cfdiImportado.TotalMoneda)
                        : (_capturaEnMoneda is { } captura ? MonedaProveedor.EnMoneda.De(captura.Tc.Moneda, captura.Tc.TipoCambio, captura.TotalMoneda) : null));

                // Each positive cash payment becomes a supplier payment at exchange rate 1 in MXN.
                // Credit forms and return credits are skipped here because they do not move money.
                foreach (PagoCompraSeleccionado pago in pagos)
                {
                    if (EsFormaPagoCredito(pago.IdFormaPago, pago.FormaPago))
                    {
                        continue;
                    }

                    if (EsCreditoDevolucionDelPago(pago))
                    {
                        continue;
                    }

                    if (pago.Monto <= 0m)
                    {
                        continue;
                    }

                    IxriZo.Proveedores.MovimientosProveedoresService.RegistrarPago(
                        idProveedor,
                        pago.Monto,
                        pago.IdFormaPago,
                        idCompra,
                        "Pago desde Movimientos al Almacén - " + ObtenerNombreFormaPago(pago.IdFormaPago),
                        "Pago de compra",
                        idUsuario,
                        usuario,
                        1m,
                        "MXN",
                        IxriZo.Core.Compras.CargoCompraPlan.ConceptoDelAbono(planCargo),
                        trx);
                }

                // Crédito por devolución: se liga al crédito elegido (la compra cubre su saldo).
                foreach (PagoCompraSeleccionado pago in pagos)
                {
                    if (!EsCreditoDevolucionDelPago(pago) || pago.Monto <= 0m)
                    {
                        continue;
                    }

                    // A missing credit folio is passed as an empty string; the chosen credit
                    // movement id travels with the amount.
                    CreditoCompraUi.AplicarEnTx(conn, trx, idCompra, idProveedor,
                        new CreditoCompraUi.Eleccion(pago.FolioCreditoProveedor ?? string.Empty, pago.Monto, pago.IdMovimientoCredito),
                        "FrmMovimientoInventario.AplicarPagosCompra");
                }

                // The cash box receives every payment, including credit ones flagged with
                // EsCredito, so it can tell them apart. The resulting plan is kept in
                // _planCajaCompra for the form.
                _planCajaCompra = IxriZo.Cajas.CajaService.AplicarCompraEnCaja(
                    Program.IdTienda, Program.IdCaja, idCompra,
                    pagos.Select(p => new IxriZo.Cajas.CajaService.PagoCompraCaja
                    {
                        IdFormaPago = p.IdFormaPago,
                        NombreForma = ObtenerNombreFormaPago(p.IdFormaPago),
                        Monto = p.Monto,
                        EsCredito = EsFormaPagoCredito(p.IdFormaPago, p.FormaPago) || EsCreditoDevolucionDelPago(p),
                        EsCreditoDevolucion = EsCreditoDevolucionDelPago(p)
                    }),
                    trx);

                if (ownTransaction)
                {
                    trx.Commit();
                }
            }
            catch
            {
                // A rollback failure is only logged, so the original exception is what propagates.
                if (ownTransaction)
                {
                    try { trx.Rollback(); } catch (Exception ex) { AppLogger.Debug("[FrmMovimientoInventario] " + ex.Message); }
                }

                throw;
            }
            finally
            {
                if (ownTransaction)
                {
                    trx.Dispose();
                    conn.Dispose();
                }
            }
        }

        /// <summary>Compra a crédito = todo lo pagado va a la forma de crédito de proveedores y no hay
        /// ningún cobro de contado. No aplica cuando es "mitad contado, mitad crédito".</summary>
        private bool EsCompraCredito(List<PagoCompraSeleccionado> pagos)
        {
            // Traced cases: [credit 1000] gives true; [credit 500, cash 500] gives false at the
            // cash line; [cash 0, credit 1000] gives true, because zero-amount lines are ignored;
            // an empty list gives false.
            bool todoCredito = false;
            foreach (PagoCompraSeleccionado pago in pagos)
            {
                if (EsFormaPagoCredito(pago.IdFormaPago, pago.FormaPago))
                {
                    todoCredito = true;
                    continue;
                }

                if (pago.Monto > 0m)
                {
                    return false;
                }
            }

            return todoCredito;
        }

        /// <summary>
        /// Return credit is recognised only by the form-of-payment id, through CreditoCompraUi.
        /// </summary>
        private static bool EsCreditoDevolucionDelPago(PagoCompraSeleccionado pago)
        {
            return CreditoCompraUi.EsCreditoDevolucion(pago.IdFormaPago);
        }

        private bool EsFormaPagoCredito(int idFormaPago, string descripcion = null)
        {
            // Se decide por la bandera de la forma, no por su nombre: renombrarla no debe cambiar
            // cómo se cobra.
            return FormasPagoFlags.EsCreditoProveedores(idFormaPago);
        }

        /// <summary>
        /// Looks the name up in _dtFormasPagoCompra. It falls back to the id as text when no row
        /// matches, when Nombre is null, or when the lookup throws (for example if the table is not
        /// loaded).
        /// </summary>
        private string ObtenerNombreFormaPago(int idFormaPago)
        {
            try
            {
                DataRow row = _dtFormasPagoCompra.AsEnumerable().FirstOrDefault(r => r["IdFormaPago"] != DBNull.Value && Convert.ToInt32(r["IdFormaPago"]) == idFormaPago);
                return row?["Nombre"]?.ToString() ?? idFormaPago.ToString();
            }
            catch
            {
                return idFormaPago.ToString();
            }
        }

        /// <summary>
        /// Only the total of the breakdown is used; the other four outputs are discarded.
        /// </summary>
        private decimal CalcularTotalCompraEstimado()
        {
            decimal total;
            CalcularDesgloseCompra(out _, out _, out _, out _, out total);
            return total;
        }

        /// <summary>
        /// Inserts the purchase header and returns its identity. It throws if the Compras table is
        /// missing or none of the wanted columns exist.
        /// </summary>
        private int InsertarCompraDesdeMovimiento(SqlTransaction trx, int idProveedor, int idFormaPago, decimal total, string referencia, string observaciones)
        {
            string hdr = TablaExiste("Compras", trx) ? "Compras" : null;
            if (hdr == null)
            {
                throw new InvalidOperationException("No existe la tabla 'Compras'.");
            }
            int idCajaCompra = IxriZo.Configuracion.ContextoCaja.IdCajaRequerida;
            // The folio uses series "C" for the required till and is generated inside the same
            // transaction as the insert.
            string folio = new IxriZo.Servicios.FolioService().GenerarFolioEnTx(trx.Connection, trx, "C", idCajaCompra);

            HashSet<string> cols = ObtenerColumnasTabla(hdr, trx);
            List<string> insertCols = new List<string>();
            List<string> insertVals = new List<string>();
            using SqlCommand cmd = new SqlCommand { Connection = trx.Connection, Transaction = trx };

            // Adds a column and its parameter only if the table has that column; null values are
            // sent as DBNull. Each parameter is named after its column, so each column may be
            // added at most once.
            void AddCol(string col, object value)
            {
                if (!cols.Contains(col))
                {
                    return;
                }

                string p = "@" + col;
                insertCols.Add("[" + col + "]");
                insertVals.Add(p);
                cmd.Parameters.AddWithValue(p, value ?? DBNull.Value);
            }

            AddCol("Folio", folio);
            AddCol("Fecha", IxriZo.Configuracion.HorarioSistema.Ahora().Date);
            AddCol("Hora", IxriZo.Configuracion.HorarioSistema.Ahora().TimeOfDay);
            AddCol("IdProveedor", idProveedor);
            AddCol("IdFormaPago", idFormaPago);
            AddCol("IdUsuario", Program.UsuarioActual?.IdUsuario ?? 1);
            AddCol("IdTienda", Program.IdTienda);

            // Without XML taxes, the whole total is stored as the subtotal, with zero IVA, IEPS
            // and discount. With XML, all five values come from the invoice totals.
            decimal subtotal = total;
            decimal iva = 0m;
            decimal totalFinal = total;
            decimal ieps = 0m;
            decimal descuento = 0m;

            if (_impuestosDesdeXml)
            {
                subtotal = _xmlSubtotal;
                iva = _xmlImpuestos;
                totalFinal = _xmlTotal;
                ieps = _xmlIeps;
                descuento = _xmlDescuento;
            }

            AddCol("Subtotal", subtotal);
            AddCol("Descuento", descuento);
            AddCol("IVA", iva);
            AddCol("Ieps", ieps);
            AddCol("Total", totalFinal);
            // The header starts fully pending; AplicarPagosCompra later overwrites the status when
            // the schema has that column.
            AddCol("SaldoPendiente", totalFinal);
            AddCol("Estatus", "Pendiente");

            // Vence según el plazo del proveedor; sin plazo se queda vacío.
            if (IxriZo.CuentasPorPagar.VencimientoCompra.Para(idProveedor, IxriZo.Configuracion.HorarioSistema.Ahora().Date, trx) is DateTime vence)
            {
                AddCol("FechaVencimiento", vence);
            }
            AddCol("FechaRecepcion", IxriZo.Configuracion.HorarioSistema.Ahora());
            AddCol("Referencia", (object)referencia ?? DBNull.Value);

            string obs = (observaciones ?? string.Empty).Trim();
            // Observations are trimmed; an empty result is stored as NULL, and anything longer
            // than 500 characters is cut to its first 500.
            AddCol("Observaciones", obs.Length == 0 ? (object)DBNull.Value : (obs.Length <= 500 ? obs : obs.Substring(0, 500)));

            if (_cfdiImportado != null && !string.IsNullOrWhiteSpace(_cfdiImportado.UUID))
            {
                // If normalising the UUID returns null, the raw imported text is stored instead.
                AddCol("UUID_CFDI", IxriZo.Core.Compras.UuidCfdi.Normalizar(_cfdiImportado.UUID) ?? _cfdiImportado.UUID);
            }
            else
            {
                // Sin XML, el UUID se captura a mano.
                string uuidManual = UuidCapturado();
                if (uuidManual != null)
                {
                    AddCol("UUID_CFDI", uuidManual);
                }
            }

            // Factura en dólares/euros: el import ya trae el total convertido a pesos;
            // aquí se guarda también en la moneda y el tipo de cambio de referencia.
            if (_cfdiImportado is { ConvertidoAPesos: true } convertido)
            {
                AddCol("Moneda", MonedaProveedor.Normalizar(convertido.Moneda));
                AddCol("TipoCambio", convertido.TipoCambioAplicado);
                AddCol("TotalMoneda", convertido.TotalMoneda ?? (object)DBNull.Value);
                AddCol("FuenteTipoCambio", convertido.FuenteTipoCambio ?? (object)DBNull.Value);
            }
            else if (_capturaEnMoneda is { } captura)
            {
                AddCol("Moneda", captura.Tc.Moneda);
                AddCol("TipoCambio", captura.Tc.TipoCambio);
                AddCol("TotalMoneda", captura.TotalMoneda);
                AddCol("FuenteTipoCambio", MonedaProveedor.Texto(captura.Tc.Fuente));
            }

            if (insertCols.Count == 0)
            {
                throw new InvalidOperationException("No hay columnas válidas para insertar la compra.");
            }

            // SCOPE_IDENTITY returns the identity created by this INSERT in the same batch, which
            // becomes the IdCompra returned to the caller.
            cmd.CommandText = $@"INSERT INTO Compras ({string.Join(", ", insertCols)}) VALUES ({string.Join(", ", insertVals)}); SELECT CAST(SCOPE_IDENTITY() AS INT);";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Inserts one DetalleCompras row per row of _dtDetalle, numbered from 1. If the table does
        /// not exist, it returns without doing anything.
        /// </summary>
        private void InsertarDetalleCompraDesdeMovimiento(SqlTransaction trx, int idCompra, int idAlmacenOrigen)
        {
            string detTable = TablaExiste("DetalleCompras", trx) ? "DetalleCompras" : null;
            if (detTable == null)
            {
                return;
            }

            HashSet<string> colsDet = ObtenerColumnasTabla("DetalleCompras", trx);
            int linea = 1;

            // El descuento del proveedor se reparte por línea.
            var repartoD = RepartoDescuentoProveedor();
            NetoDocumento fiscalD = TotalNetoLinea.Calcular(repartoD.Lineas);
            int idx = -1;
            foreach (DataRow row in _dtDetalle.Rows)
            {
                idx++;
                decimal descLinea = idx < repartoD.DescuentoPorLinea.Count
                    ? Math.Round(repartoD.DescuentoPorLinea[idx], 2, MidpointRounding.AwayFromZero)
                    : 0m;
                int idArt = Convert.ToInt32(row["IdArticulo"]);
                decimal cant = Convert.ToDecimal(row["Cantidad"]);
                decimal costo = ToDecimal(row["Costo"]);
                // A zero or unparseable cost falls back to the last cost in the origin warehouse,
                // then to Articulos.Costo.
                if (costo <= 0m)
                {
                    costo = ObtenerCostoArticulo(idArt, trx);
                }

                // Example: 3 × 12.345 = 37.035, which rounds to 37.04, away from zero.
                decimal bruto = Math.Round(cant * costo, 2, MidpointRounding.AwayFromZero);
                decimal ivaLP = 0m, iepsLP = 0m, netoDet = bruto;
                decimal brutoDet = bruto;
                // Lines that are missing from the fiscal calculation or marked SinCostear keep the
                // raw amount as both subtotal and total, with zero taxes.
                if (idx >= 0 && idx < fiscalD.Lineas.Count && !fiscalD.Lineas[idx].SinCostear)
                {
                    NetoLinea nl = fiscalD.Lineas[idx];
                    ivaLP = nl.Iva;
                    iepsLP = nl.Ieps;
                    netoDet = nl.Neto;
                    brutoDet = nl.Base;
                }

                // The IVA column receives IVA plus IEPS combined, while Ieps also holds IEPS
                // alone. Keys match column names without regard to case.
                var map = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    ["IdCompra"] = idCompra,
                    ["Linea"] = linea,
                    ["IdArticulo"] = idArt,
                    ["Cantidad"] = cant,
                    ["PrecioUnitario"] = costo,
                    ["Descuento"] = descLinea,
                    ["Subtotal"] = brutoDet,
                    ["IVA"] = ivaLP + iepsLP,
                    ["Ieps"] = iepsLP,
                    ["Total"] = netoDet,
                    ["IdAlmacen"] = idAlmacenOrigen
                };

                List<string> insertCols = new List<string>();
                List<string> insertVals = new List<string>();
                using SqlCommand cmd = new SqlCommand { Connection = trx.Connection, Transaction = trx };
                foreach (KeyValuePair<string, object> item in map)
                {
                    if (!colsDet.Contains(item.Key))
                    {
                        continue;
                    }

                    string p = "@" + item.Key;
                    insertCols.Add("[" + item.Key + "]");
                    insertVals.Add(p);
                    cmd.Parameters.AddWithValue(p, item.Value);
                }

                // A row with no matching columns is skipped, but the line number still advances.
                if (insertCols.Count > 0)
                {
                    cmd.CommandText = $@"INSERT INTO {detTable} ({string.Join(", ", insertCols)}) VALUES ({string.Join(", ", insertVals)})";
                    cmd.ExecuteNonQuery();
                }

                linea++;
            }
        }

        /// <summary>
        /// Returns 0 when the origin warehouse lookup is empty, DBNull, or not convertible to an
        /// integer.
        /// </summary>
        private int ObtenerIdAlmacenOrigenSeguro()
        {
            try
            {
                if (lueAlmacenOrigen.EditValue != null && lueAlmacenOrigen.EditValue != DBNull.Value)
                {
                    return Convert.ToInt32(lueAlmacenOrigen.EditValue);
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Uses the warehouse currently selected as origin; with none selected, the lookup goes
        /// straight to Articulos.Costo.
        /// </summary>
        private decimal ObtenerCostoArticulo(int idArticulo, SqlTransaction trx = null)
        {
            return ObtenerCostoArticulo(idArticulo, ObtenerIdAlmacenOrigenSeguro(), trx);
        }

        /// <summary>Costo al lado del producto: el último costo del almacén donde se captura; si es
        /// la primera vez en ese almacén, cae a Articulos.Costo.</summary>
        private decimal ObtenerCostoArticulo(int idArticulo, int idAlmacen, SqlTransaction trx)
        {
            // A zero or negative article id returns 0 without touching the database.
            if (idArticulo <= 0)
            {
                return 0m;
            }

            decimal costoAlmacen = ObtenerUltimoCostoAlmacen(idArticulo, idAlmacen, trx);
            if (costoAlmacen > 0m)
            {
                return costoAlmacen;
            }

            try
            {
                using SqlConnection conn = trx == null ? SqlConnectionFactory.OpenNew() : null;
                // Runs inside the given transaction when there is one; otherwise it uses a new
                // connection. Any error yields 0.
                SqlCommand cmd = trx == null
                    ? new SqlCommand("SELECT TOP 1 ISNULL(Costo, 0) FROM Articulos WHERE IdArticulo = @IdArticulo", conn)
                    : new SqlCommand("SELECT TOP 1 ISNULL(Costo, 0) FROM Articulos WHERE IdArticulo = @IdArticulo", trx.Connection, trx);
                using SqlCommand c = cmd;
                c.Parameters.AddWithValue("@IdArticulo", idArticulo);
                object obj = c.ExecuteScalar();
                return obj == null || obj == DBNull.Value ? 0m : Convert.ToDecimal(obj);
            }
            catch
            {
                return 0m;
            }
        }

        /// <summary>
        /// Returns 0 when either id is not positive, when Existencias has no cost column, when no
        /// row matches, or on any error, which is logged.
        /// </summary>
        private decimal ObtenerUltimoCostoAlmacen(int idArticulo, int idAlmacen, SqlTransaction trx = null)
        {
            if (idArticulo <= 0 || idAlmacen <= 0)
            {
                return 0m;
            }

            string colCosto = ExprUltimoCostoExistencias(trx);
            if (colCosto == null)
            {
                return 0m;
            }

            try
            {
                using SqlConnection conn = trx == null ? SqlConnectionFactory.OpenNew() : null;
                // colCosto comes from ExprUltimoCostoExistencias, which builds it only from the
                // two fixed column names found by the probe.
                string sql = "SELECT TOP 1 " + colCosto + " FROM dbo.Existencias WHERE IdArticulo = @IdArticulo AND IdAlmacen = @IdAlmacen";
                using SqlCommand c = trx == null
                    ? new SqlCommand(sql, conn)
                    : new SqlCommand(sql, trx.Connection, trx);
                c.Parameters.AddWithValue("@IdArticulo", idArticulo);
                c.Parameters.AddWithValue("@IdAlmacen", idAlmacen);
                object obj = c.ExecuteScalar();
                return obj == null || obj == DBNull.Value ? 0m : Convert.ToDecimal(obj);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmMovInv.Costo] existencias: " + ex.Message);
                return 0m;
            }
        }

        /// <summary>
        /// Writes the cost into UltimoCosto for the article and warehouse inside the given
        /// transaction, which must not be null. It does nothing if any argument is not positive,
        /// and the SQL itself skips the update when the column is absent. An existing Existencias
        /// row is required; otherwise no row changes. Errors are logged, not thrown.
        /// </summary>
        private void SincronizarUltimoCostoExistencias(int idArticulo, int idAlmacen, decimal costo, SqlTransaction trx)
        {
            if (idArticulo <= 0 || idAlmacen <= 0 || costo <= 0m)
            {
                return;
            }

            try
            {
                using var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.Existencias','UltimoCosto') IS NOT NULL
    UPDATE dbo.Existencias SET UltimoCosto = @Costo
    WHERE IdArticulo = @IdArticulo AND IdAlmacen = @IdAlmacen;", trx.Connection, trx);
                cmd.Parameters.AddWithValue("@Costo", costo);
                cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
                cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmMovInv.SyncUltCosto] " + ex.Message);
            }
        }

        /// <summary>
        /// The value is parsed from its ToString text with the current culture; null, DBNull and
        /// unparseable text all become 0.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0m;
            }

            return decimal.TryParse(value.ToString(), out decimal result) ? result : 0m;
        }
    }
}
