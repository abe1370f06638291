using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Cobranza;
using IxriZo.Helpers;

namespace IxriZo.Cobranza;

/// <summary>
/// Arma el <see cref="ReciboPagoDocumento"/> de un pago aplicado, LEYENDO las tablas y columnas
/// ya existentes (<c>MovimientosClientes</c>/<c>MovimientosProveedores</c>, <c>Pagos*</c>,
/// <c>PagosAplicaciones*</c>). Solo consulta: no inserta, no actualiza y no invoca ningún
/// procedimiento almacenado.
/// </summary>
/// <remarks>
/// <para>
/// El esquema NO es uno solo: en clientes el documento es <c>IdVenta</c> y el pago <c>IdPago</c>,
/// mientras que en proveedores son <c>IdCompra</c>/<c>IdPagoProveedor</c>; el comprobante fiscal
/// de clientes está en <c>Facturas</c> y el de proveedores en la propia <c>Compras</c>.
/// Por eso el SELECT se arma con un descriptor (<see cref="Cartera"/>) seleccionado según la
/// parte del recibo y con sondas de existencia de tablas y columnas.
/// </para>
/// <para>
/// Los saldos anterior y nuevo NO se recalculan de <c>Ventas</c>/<c>Compras</c>: salen del propio
/// movimiento (<c>SaldoAnterior</c>/<c>SaldoNuevo</c>).
/// </para>
/// </remarks>
public static class ReciboPagoService
{
    /// <summary>Máximo de documentos a razón de los cuáles se describe la aplicación.</summary>
    private const int MaxDocumentos = 12;

    /// <summary>
    /// Concepto del movimiento que APLICA un saldo a favor sobre un documento. Este movimiento
    /// también lleva <c>IdPago</c>, por eso hay que reconocerlo aquí: no es un pago.
    /// </summary>
    private const string SaldoFavorEnviado = "SaldoFavorEnviado";

    /// <summary>Concepto del movimiento gemelo del anterior, en sentido inverso.</summary>
    private const string SaldoFavorRecibido = "SaldoFavorRecibido";

    /// <summary>
    /// Descriptor de la cartera (CxC/CxP). Resuelve las columnas `IdVenta` vs
    /// `IdCompra`, las tablas de contraparte y de pagos (`Clientes` vs `Proveedores`,
    /// `PagosClientes` vs `PagosProveedores`) y el documento comprobante
    /// (`Facturas` vía `IdVenta` con UUID en CxC; `Compras` con `UUID_CFDI` en CxP,
    /// porque en Proveedores el "comprobante" es la compra con CFDI).
    /// </summary>
    private sealed class Cartera
    {
        /// <summary>Si el documento relacionado puede ser una Factura cuando TipoDocumento='FACTURA' (solo CxC).</summary>
        public bool AplicaAFacturas;
        /// <summary>
        /// The values are fixed by the two static descriptors and are written into SQL as
        /// identifiers. They are never taken from user input.
        /// </summary>
        public string Tabla = "";
        public string ColPk = "";
        public string ColContraparteId = "";
        public string ColDocumento = "";
        public string ColPago = "";
        public string TablaContraparte = "";
        public string ColContrapartePk = "";
        public string TablaPagos = "";
        public string ColPagoPk = "";
        public string TablaAplicaciones = "";
        public string ColAplicacionPago = "";
        public string TablaDocumento = "";
        public string ColDocumentoPk = "";
        public string TipoDocumentoPrincipal = "";
        public string TablaCfdi = "";
        public string ColCfdiUuid = "";
        public string ColCfdiDocumento = "";
        public string ColCfdiPk = "";
    }

    /// <summary>Datos crudos del movimiento (el detalle del recibo), sin enriquecer.</summary>
    private sealed class Renglon
    {
        public DateTime Fecha;
        public string TipoMovimiento = "";
        public decimal Monto;
        public decimal SaldoAnterior;
        public decimal SaldoNuevo;
        public string Concepto = "";
        public string Referencia = "";
        public string Observaciones = "";
        public string FormaPago = "";
        public string Usuario = "";
        public int IdContraparte;
        public int? IdDocumento;
        public int? IdPago;
    }

    /// <summary>
    /// Customer accounts: the document is the sale, and the CFDI is looked up in Facturas by
    /// IdVenta.
    /// </summary>
    private static readonly Cartera _cliente = new()
    {
        Tabla = "dbo.MovimientosClientes",
        ColPk = "IdMovimientoCliente",
        ColContraparteId = "IdCliente",
        ColDocumento = "IdVenta",
        ColPago = "IdPago",
        TablaContraparte = "dbo.Clientes",
        ColContrapartePk = "IdCliente",
        TablaPagos = "dbo.PagosClientes",
        ColPagoPk = "IdPagoCliente",
        TablaAplicaciones = "dbo.PagosAplicaciones",
        ColAplicacionPago = "IdPagoCliente",
        TablaDocumento = "dbo.Ventas",
        ColDocumentoPk = "IdVenta",
        TipoDocumentoPrincipal = "VENTA",
        TablaCfdi = "dbo.Facturas",
        ColCfdiUuid = "UUID",
        ColCfdiDocumento = "IdVenta",
        ColCfdiPk = "IdFactura",
        AplicaAFacturas = true,
    };

    /// <summary>
    /// Supplier accounts: the purchase is both the document and the CFDI holder, so TablaCfdi and
    /// TablaDocumento are the same table.
    /// </summary>
    private static readonly Cartera _proveedor = new()
    {
        Tabla = "dbo.MovimientosProveedores",
        ColPk = "IdMovimientoProveedor",
        ColContraparteId = "IdProveedor",
        ColDocumento = "IdCompra",
        ColPago = "IdPagoProveedor",
        TablaContraparte = "dbo.Proveedores",
        ColContrapartePk = "IdProveedor",
        TablaPagos = "dbo.PagosProveedores",
        ColPagoPk = "IdPagoProveedor",
        TablaAplicaciones = "dbo.PagosProveedoresAplicaciones",
        ColAplicacionPago = "IdPagoProveedor",
        TablaDocumento = "dbo.Compras",
        ColDocumentoPk = "IdCompra",
        TipoDocumentoPrincipal = "COMPRA",
        TablaCfdi = "dbo.Compras",
        ColCfdiUuid = "UUID_CFDI",
        ColCfdiDocumento = "IdCompra",
        ColCfdiPk = "IdCompra",
        AplicaAFacturas = false,
    };

    /// <summary>Resuelve la cartera según la parte del recibo (pura, sin BD).</summary>
    private static Cartera Mapa(ParteRecibo parte) =>
        parte == ParteRecibo.Proveedor ? _proveedor : _cliente;

    /// <summary>
    /// Arma el documento del movimiento aplicado <paramref name="idMovimiento"/> de la parte indicada.
    /// </summary>
    /// <remarks>
    /// Devuelve <c>null</c> si el movimiento no existe o está cancelado: en ambos casos no hay un
    /// pago aplicado que comprobar y no debe emitirse un recibo.
    /// </remarks>
    /// <param name="parte">Cartera a la que pertenece el movimiento.</param>
    /// <param name="idMovimiento">Id del movimiento (el que devuelve el procedimiento de aplicación).</param>
    /// <param name="trx">
    /// Transacción en curso cuando la invoca el propio pago (p. ej. el PDV, que necesita el
    /// comprobante sin haber hecho commit). Con <c>null</c> la lectura se hace en una conexión propia.
    /// </param>
    public static ReciboPagoDocumento? ObtenerPorMovimiento(
        ParteRecibo parte, long idMovimiento, SqlTransaction? trx = null)
    {
        // Ids of zero or below return null without touching the database.
        if (idMovimiento <= 0)
        {
            return null;
        }

        try
        {
            var c = Mapa(parte);

            // El recibo NO duplica el pago. Un pago de N documentos crea UN movimiento por
            // documento, todos con el mismo IdPago. En ese caso el recibo se arma desde el
            // movimiento de menor Id del pago, con el total y los saldos de todos sus abonos.
            return EjecutarLectura(trx, (cnn, tx) =>
            {
                var r = LeerMovimiento(c, idMovimiento, cnn, tx);
                if (r is null)
                {
                    return null;
                }

                // Los dos movimientos que APLICAN un saldo a favor NO son un pago: son el abono
                // sobre el documento («SaldoFavorEnviado») y su gemelo («SaldoFavorRecibido»).
                if (parte == ParteRecibo.Proveedor && EsDelParDeSaldoAFavor(r.Concepto))
                {
                    AppLogger.Debug(
                        $"[ReciboPagoService] el movimiento {idMovimiento} es el par de una " +
                        $"asignación de saldo a favor; no es un pago.");
                    return null;
                }

                // Only abonos that carry a payment id are grouped. Cargos, and abonos without a
                // payment, are printed as their single movement.
                if (parte == ParteRecibo.Proveedor
                    && r.IdPago.HasValue
                    && string.Equals(r.TipoMovimiento, "Abono", StringComparison.OrdinalIgnoreCase))
                {
                    var masivo = AbonosDelPago(c, r.IdPago.Value, cnn, tx);
                    // Solo un pago MASIVO (varios movimientos) se anuncia por su total. Si el pago
                    // cubrió un solo documento hay un único movimiento y el renglón ya es el correcto.
                    if (masivo is { cuantos: > 1 } m)
                    {
                        // The folio is computed from the lowest Id of the batch, not from the Id
                        // that was requested. Any movement of a bulk payment therefore yields the
                        // same receipt and folio. For example, abonos 501, 502 and 503 of one
                        // payment all print folio 501.
                        idMovimiento = m.idPrimero;
                        // The amount and balances are replaced with the batch totals. The opening
                        // balance comes from the first abono and the closing balance from the
                        // last, so the receipt shows the whole payment.
                        r.Monto = m.monto;
                        r.SaldoAnterior = m.saldoAnterior;
                        r.SaldoNuevo = m.saldoNuevo;
                        // El pago masivo no tiene un documento: se describe en el recibo entero.
                        r.IdDocumento = null;
                    }
                }

                var d = new ReciboPagoDocumento
                {
                    Parte = parte,
                    IdMovimiento = idMovimiento,
                    Folio = ReciboPagoCalculo.FolioDe(parte, idMovimiento),
                    Fecha = r.Fecha,
                    // Un movimiento con concepto vacío se rotula por su tipo de movimiento, así el
                    // concepto del recibo nunca queda vacío.
                    Concepto = ConceptoDelLibro(r.Concepto, r.TipoMovimiento),
                    Importe = r.Monto,
                    SaldoAnterior = r.SaldoAnterior,
                    SaldoNuevo = r.SaldoNuevo,
                    Referencia = r.Referencia,
                    Observaciones = r.Observaciones,
                    FormaPago = r.FormaPago,
                    RecibioNombre = r.Usuario,
                };

                // A failure while reading the payment is logged and treated as "no payment".
                // Currency then defaults to MXN, and the receipt is still produced.
                var p = r.IdPago is { } idPago ? Opcional(() => LeerPago(c, idPago, cnn, tx), (PagoRegistro?)null, "pago") : null;
                if (p is not null)
                {
                    // Values from the movement take precedence. The payment record only fills
                    // fields that are still empty after trimming.
                    if (d.FormaPago.Length == 0) d.FormaPago = p.FormaPago;
                    if (d.RecibioNombre.Length == 0) d.RecibioNombre = p.Usuario;
                    if (d.Referencia.Length == 0) d.Referencia = p.Referencia;
                    if (d.Observaciones.Length == 0) d.Observaciones = p.Observaciones;
                }

                // This runs after the bulk override, so it compares the payment amount with the
                // batch total. For example, a 1,000 payment split 600/400 matches the 1,000 total
                // and keeps its currency. A single 600 movement compared with that same payment
                // would fall back to MXN.
                d.Moneda = MonedaDe(p, r.Monto);

                LlenarEmpresa(d);
                // El pago ya existe y la aplicación ya se hizo: si la contraparte no cargara, el
                // recibo se imprime sin el nombre de la contraparte antes que no imprimirse.
                Opcional(() => { LlenarContraparte(c, r.IdContraparte, d, cnn, tx); return 0; }, 0, "contraparte");
                d.DocumentosAplicados = Opcional(
                    () => DocumentosAplicados(c, r, cnn, tx), string.Empty, "documentos aplicados");
                d.UuidRelacionado = Opcional(
                    () => UuidRelacionado(c, r, p, cnn, tx), string.Empty, "UUID relacionado");

                d.SalvoBuenCobro = ReciboPagoCalculo.RequiereSalvoBuenCobro(d.FormaPago);
                // This is computed last because it depends on the final amount and currency, both
                // of which may have changed above.
                d.ImporteLetra = ImporteConLetra(d.Importe, d.Moneda);

                return d;
            });
        }
        catch (Exception ex)
        {
            AppLogger.Error(
                $"[ReciboPagoService] no se pudo armar el comprobante del movimiento {idMovimiento} " +
                $"de {parte}; el pago queda registrado pero SIN comprobante impreso.", ex);
            return null;
        }
    }

    /// <summary>
    /// Arma el documento a partir del id del PAGO (no del movimiento).
    /// </summary>
    /// <remarks>
    /// Útil cuando solo se conserva el id del pago: el movimiento se encuentra por la columna
    /// de pago de <c>MovimientosClientes</c>/<c>MovimientosProveedores</c>.
    /// </remarks>
    /// <returns><c>null</c> si el pago no existe o no tiene movimiento aplicado.</returns>
    public static ReciboPagoDocumento? ObtenerPorPago(
        ParteRecibo parte, int idPago, SqlTransaction? trx = null)
    {
        if (idPago <= 0)
        {
            return null;
        }

        try
        {
            var c = Mapa(parte);

            // Se toma el movimiento de mayor Id del pago; si es un abono de un pago masivo,
            // ObtenerPorMovimiento lo resuelve al movimiento principal. Si está inactivo o
            // cancelado, ObtenerPorMovimiento lo rechaza.
            long idMov = EjecutarLectura(trx, (cnn, tx) =>
            {
                // Without the table or the payment column there is no way to locate the movement.
                // Returning 0 makes the caller return null.
                if (!TablaExiste(c.Tabla, tx) || !ColumnaExiste(c.Tabla, c.ColPago, tx))
                {
                    return 0L;
                }

                // Se excluyen los movimientos del par de saldo a favor: tienen el mismo IdPago. Sin la
                // columna Concepto no se puede distinguir.
                var exclSaldoFavor = parte == ParteRecibo.Proveedor && ColumnaExiste(c.Tabla, "Concepto", tx)
                    ? "AND ISNULL(m.Concepto, N'') NOT IN (N'" + SaldoFavorEnviado + "', N'" + SaldoFavorRecibido + "')"
                    : "";

                using var cmd = new SqlCommand($@"
SELECT TOP 1 m.[{c.ColPk}]
FROM {c.Tabla} m
WHERE m.[{c.ColPago}] = @idPago
  {(ColumnaExiste(c.Tabla, "Activo", tx) ? "AND ISNULL(m.Activo, 1) = 1" : "")}
  {exclSaldoFavor}
ORDER BY m.[{c.ColPk}] DESC", cnn, tx);
                cmd.Parameters.AddWithValue("@idPago", idPago);

                var v = cmd.ExecuteScalar();
                return v is null || v == DBNull.Value ? 0L : Convert.ToInt64(v);
            });

            // The reading connection or transaction is reused through trx. When trx is null, a
            // second connection is opened for the movement itself.
            return idMov > 0 ? ObtenerPorMovimiento(parte, idMov, trx) : null;
        }
        catch (Exception ex)
        {
            AppLogger.Error(
                $"[ReciboPagoService] no se pudo localizar el movimiento del pago {idPago} de {parte}.", ex);
            return null;
        }
    }

    /// <summary>
    /// Cuántos abonos (Tipo=Abono) cayeron en un mismo pago, por cuánto y desde qué saldo a qué
    /// saldo (sobre los movimientos activos).
    ///
    /// <para>El saldo anterior sale del primer abono del pago y el saldo nuevo del último, así el
    /// encabezado refleja el pago completo.</para>
    /// </summary>
    private static (int cuantos, decimal monto, long idPrimero, decimal saldoAnterior, decimal saldoNuevo)?
        AbonosDelPago(ReciboPagoService.Cartera c, int idPago, SqlConnection cnn, SqlTransaction? tx)
    {
        // Sin las columnas de saldo no hay detalle fiel que rotular.
        if (!(ColumnaExiste(c.Tabla, "SaldoAnterior", tx) && ColumnaExiste(c.Tabla, "SaldoNuevo", tx)))
        {
            return null;
        }

        // The filter is written with the alias m. The Replace calls below rewrite it to p. and u.,
        // so both subqueries apply exactly the same conditions as the outer count.
        var filtro = (ColumnaExiste(c.Tabla, "Activo", tx) ? " AND ISNULL(m.Activo, 1) = 1" : "")
            + (ColumnaExiste(c.Tabla, "Concepto", tx)
                ? " AND ISNULL(m.Concepto, N'') NOT IN (N'" + SaldoFavorEnviado + "', N'" + SaldoFavorRecibido + "')"
                : "");

        using var cmd = new SqlCommand($@"
SELECT COUNT(*) AS Cuantos, ISNULL(SUM(m.Monto), 0) AS Suma, MIN(m.[{c.ColPk}]) AS IdPrimero,
       (SELECT TOP 1 ISNULL(p.SaldoAnterior, 0) FROM {c.Tabla} p WHERE p.[{c.ColPago}] = @idPago AND p.TipoMovimiento = N'Abono'{filtro.Replace("m.", "p.")} ORDER BY p.[{c.ColPk}]) AS SaldoAnterior,
       (SELECT TOP 1 ISNULL(u.SaldoNuevo, 0)    FROM {c.Tabla} u WHERE u.[{c.ColPago}] = @idPago AND u.TipoMovimiento = N'Abono'{filtro.Replace("m.", "u.")} ORDER BY u.[{c.ColPk}] DESC) AS SaldoNuevo
FROM {c.Tabla} m
WHERE m.[{c.ColPago}] = @idPago AND m.TipoMovimiento = N'Abono'{filtro}", cnn, tx);
        cmd.Parameters.AddWithValue("@idPago", idPago);

        using var rd = cmd.ExecuteReader();
        // An aggregate with no GROUP BY always returns one row. A null IdPrimero is the signal
        // that no abono matched, and this returns null instead of a count of zero.
        if (!rd.Read() || rd["IdPrimero"] == DBNull.Value)
        {
            return null;
        }
        return (
            Convert.ToInt32(rd["Cuantos"]),
            Convert.ToDecimal(rd["Suma"]),
            Convert.ToInt64(rd["IdPrimero"]),
            rd["SaldoAnterior"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["SaldoAnterior"]),
            rd["SaldoNuevo"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["SaldoNuevo"]));
    }

    /// <summary>Si el concepto es uno de los dos movimientos que aplican un saldo a favor.</summary>
    private static bool EsDelParDeSaldoAFavor(string? concepto) =>
        string.Equals(concepto, SaldoFavorEnviado, StringComparison.Ordinal)
        || string.Equals(concepto, SaldoFavorRecibido, StringComparison.Ordinal);

    /// <summary>
    /// Lee el movimiento <paramref name="idMovimiento"/>. Devuelve <c>null</c> si no existe, si la
    /// tabla no existe o si está inactivo o cancelado.
    /// </summary>
    private static Renglon? LeerMovimiento(
        Cartera c, long idMovimiento, SqlConnection cnn, SqlTransaction? tx)
    {
        if (!TablaExiste(c.Tabla, tx))
        {
            AppLogger.Debug($"[ReciboPagoService] no existe la tabla {c.Tabla}.");
            return null;
        }

        var hayConcepto = ColumnaExiste(c.Tabla, "Concepto", tx);
        var haySaldoAnterior = ColumnaExiste(c.Tabla, "SaldoAnterior", tx);
        var haySaldoNuevo = ColumnaExiste(c.Tabla, "SaldoNuevo", tx);
        var hayReferencia = ColumnaExiste(c.Tabla, "Referencia", tx);
        var hayObservaciones = ColumnaExiste(c.Tabla, "Observaciones", tx);
        var hayFormaPago = ColumnaExiste(c.Tabla, "IdFormaPago", tx);
        var hayDocumento = ColumnaExiste(c.Tabla, c.ColDocumento, tx);
        var hayPago = ColumnaExiste(c.Tabla, c.ColPago, tx);
        var hayActivo = ColumnaExiste(c.Tabla, "Activo", tx);
        var hayEstatus = ColumnaExiste(c.Tabla, "Estatus", tx);
        var nombreUsuario = ColumnaNombreUsuario(tx);
        var hayIdUsuario = ColumnaExiste(c.Tabla, "IdUsuario", tx) && nombreUsuario is not null;

        using var cmd = new SqlCommand($@"
SELECT TOP 1
    m.Fecha,
    m.TipoMovimiento,
    m.Monto,
    {(haySaldoAnterior ? "ISNULL(m.SaldoAnterior, 0)" : "CAST(0 AS DECIMAL(18,2))")} AS SaldoAnterior,
    {(haySaldoNuevo ? "ISNULL(m.SaldoNuevo, 0)" : "CAST(0 AS DECIMAL(18,2))")} AS SaldoNuevo,
    {(hayConcepto ? "ISNULL(m.Concepto, '')" : "''")} AS Concepto,
    {(hayReferencia ? "ISNULL(m.Referencia, '')" : "''")} AS Referencia,
    {(hayObservaciones ? "ISNULL(m.Observaciones, '')" : "''")} AS Observaciones,
    m.[{c.ColContraparteId}] AS IdContraparte,
    {(hayDocumento ? "m.[" + c.ColDocumento + "]" : "CAST(NULL AS INT)")} AS IdDocumento,
    {(hayPago ? "m.[" + c.ColPago + "]" : "CAST(NULL AS INT)")} AS IdPago,
    {(hayFormaPago ? "ISNULL(fp.Nombre, '')" : "''")} AS FormaPago,
    {(hayIdUsuario ? "ISNULL(u.[" + nombreUsuario + "], '')" : "''")} AS Usuario,
    {(hayActivo ? "CAST(ISNULL(m.Activo, 1) AS BIT)" : "CAST(1 AS BIT)")} AS Activo,
    {(hayEstatus ? "UPPER(ISNULL(m.Estatus, 'Aplicado'))" : "'APLICADO'")} AS Estatus
FROM {c.Tabla} m
{(hayFormaPago ? "LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = m.IdFormaPago" : "")}
{(hayIdUsuario ? "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = m.IdUsuario" : "")}
WHERE m.[{c.ColPk}] = @id", cnn, tx);
        cmd.Parameters.AddWithValue("@id", idMovimiento);

        using var rd = cmd.ExecuteReader();
        if (!rd.Read())
        {
            return null;
        }

        // A null Activo read here counts as inactive. The SQL already turns a null into 1, so this
        // case arises only if the cast itself yields null.
        var activo = rd["Activo"] != DBNull.Value && Convert.ToBoolean(rd["Activo"]);
        var estatus = Texto(rd["Estatus"]);
        // Estatus is uppercased in SQL, so the comparison uses the uppercase literal. A missing
        // column or a null value reads as APLICADO and passes.
        if (!activo || estatus == "CANCELADO")
        {
            AppLogger.Debug(
                $"[ReciboPagoService] el movimiento {idMovimiento} de {c.Tabla} está cancelado/inactivo; " +
                "no se emite comprobante.");
            return null;
        }

        return new Renglon
        {
            Fecha = Convert.ToDateTime(rd["Fecha"]),
            TipoMovimiento = Texto(rd["TipoMovimiento"]),
            Monto = Convert.ToDecimal(rd["Monto"]),
            SaldoAnterior = Convert.ToDecimal(rd["SaldoAnterior"]),
            SaldoNuevo = Convert.ToDecimal(rd["SaldoNuevo"]),
            Concepto = Texto(rd["Concepto"]),
            Referencia = Texto(rd["Referencia"]),
            Observaciones = Texto(rd["Observaciones"]),
            FormaPago = Texto(rd["FormaPago"]),
            Usuario = Texto(rd["Usuario"]),
            IdContraparte = rd["IdContraparte"] == DBNull.Value ? 0 : Convert.ToInt32(rd["IdContraparte"]),
            IdDocumento = rd["IdDocumento"] == DBNull.Value ? null : Convert.ToInt32(rd["IdDocumento"]),
            IdPago = rd["IdPago"] == DBNull.Value ? null : Convert.ToInt32(rd["IdPago"]),
        };
    }

    /// <summary>Detalle crudo del pago: monto, moneda, CFDI y datos administrativos.</summary>
    private sealed class PagoRegistro
    {
        public decimal Monto;
        public string Moneda = "";
        public string Referencia = "";
        public string Observaciones = "";
        public string Uuid = "";
        public string FormaPago = "";
        public string Usuario = "";
    }

    /// <summary>
    /// Concepto a mostrar en el recibo a partir del libro. Nunca devuelve vacío.
    ///
    /// Un movimiento de abono sin concepto es un pago; cualquier otro tipo sin concepto se
    /// rotula como otros cargos.
    /// </summary>
    private static string ConceptoDelLibro(string? concepto, string? tipoMovimiento)
    {
        var texto = (concepto ?? "").Trim();
        if (texto.Length > 0)
        {
            return texto;
        }

        // Any type other than Abono, including an empty type, is labeled OtrosCargos. Only an
        // abono without a concept is labeled Pago.
        if (!string.Equals((tipoMovimiento ?? "").Trim(), "Abono", StringComparison.OrdinalIgnoreCase))
        {
            return "OtrosCargos";
        }

        return "Pago";
    }

    private static PagoRegistro? LeerPago(
        Cartera c, int idPago, SqlConnection cnn, SqlTransaction? tx)
    {
        if (idPago <= 0 || !TablaExiste(c.TablaPagos, tx))
        {
            return null;
        }

        var hayMoneda = ColumnaExiste(c.TablaPagos, "Moneda", tx);
        var hayReferencia = ColumnaExiste(c.TablaPagos, "Referencia", tx);
        var hayObservaciones = ColumnaExiste(c.TablaPagos, "Observaciones", tx);
        var hayUuid = ColumnaExiste(c.TablaPagos, "UUID", tx);
        var hayFormaPago = ColumnaExiste(c.TablaPagos, "IdFormaPago", tx);
        var hayUsuario = ColumnaExiste(c.TablaPagos, "Usuario", tx);
        var nombreUsuario = ColumnaNombreUsuario(tx);
        var hayIdUsuario = ColumnaExiste(c.TablaPagos, "IdUsuario", tx) && nombreUsuario is not null;

        // Responsable en orden de preferencia:
        //   1) CATÁLOGO, por el usuario que registró (IdUsuario->Usuarios).
        //   2) TEXTO (PagosClientes/PagosProveedores.Usuario): fallback si no hay IdUsuario.
        //   3) vacío.
        var expUsuario = hayIdUsuario && hayUsuario
            ? $"ISNULL(NULLIF(u.[{nombreUsuario}], ''), ISNULL(p.Usuario, ''))"
            : hayIdUsuario
                ? $"ISNULL(u.[{nombreUsuario}], '')"
                : hayUsuario
                    ? "ISNULL(p.Usuario, '')"
                    : "''";

        using var cmd = new SqlCommand($@"
SELECT TOP 1
    ISNULL(p.Monto, 0) AS Monto,
    {(hayMoneda ? "ISNULL(p.Moneda, '')" : "''")} AS Moneda,
    {(hayReferencia ? "ISNULL(p.Referencia, '')" : "''")} AS Referencia,
    {(hayObservaciones ? "ISNULL(p.Observaciones, '')" : "''")} AS Observaciones,
    {(hayUuid ? "ISNULL(p.UUID, '')" : "''")} AS Uuid,
    {(hayFormaPago ? "ISNULL(fp.Nombre, '')" : "''")} AS FormaPago,
    {expUsuario} AS Usuario
FROM {c.TablaPagos} p
{(hayFormaPago ? "LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = p.IdFormaPago" : "")}
{(hayIdUsuario ? "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = p.IdUsuario" : "")}
WHERE p.[{c.ColPagoPk}] = @id", cnn, tx);
        cmd.Parameters.AddWithValue("@id", idPago);

        using var rd = cmd.ExecuteReader();
        if (!rd.Read())
        {
            return null;
        }

        return new PagoRegistro
        {
            Monto = Convert.ToDecimal(rd["Monto"]),
            Moneda = Texto(rd["Moneda"]),
            Referencia = Texto(rd["Referencia"]),
            Observaciones = Texto(rd["Observaciones"]),
            Uuid = Texto(rd["Uuid"]),
            FormaPago = Texto(rd["FormaPago"]),
            Usuario = Texto(rd["Usuario"]),
        };
    }

    /// <summary>Moneda del pago. El default es MXN.</summary>
    private static string MonedaDe(PagoRegistro? p, decimal montoDelLibro)
    {
        if (p is null)
        {
            return "MXN";
        }

        var m = p.Moneda.Trim().ToUpperInvariant();

        // Sin moneda → MXN. Si el importe del pago no coincide con el del movimiento no se
        // confía en la moneda del pago y se deja MXN.
        if (m.Length == 0 || p.Monto != montoDelLibro)
        {
            return "MXN";
        }

        return m;
    }

    /// <summary>
    /// Carga los datos del EMISOR desde la identidad operativa. No inventa nada: si falta (p. ej.
    /// razón social o RFC sin capturar) esos campos quedan vacíos.
    ///
    /// <para>La identidad fiscal (RFC/razón social para el comprobante) vive en Configuración →
    /// Generales.</para>
    /// </summary>
    private static void LlenarEmpresa(ReciboPagoDocumento d)
    {
        try
        {
            var id = new EmpresaIdentidad();
            d.EmpresaNombre = id.RazonSocial;
            d.EmpresaRFC = id.RFC;
            d.EmpresaDomicilio = id.Direccion;
        }
        catch (Exception ex)
        {
            AppLogger.Error(
                "[ReciboPagoService] no se pudo leer la identidad de la empresa; el comprobante de " +
                "pago no se podrá imprimir hasta que se capture en Configuración → Generales.", ex);
        }
    }

    private static void LlenarContraparte(
        Cartera c, int idContraparte, ReciboPagoDocumento d, SqlConnection cnn, SqlTransaction? tx)
    {
        // A counterparty id of zero or below means there is no counterparty row. The name, RFC and
        // address stay as they were.
        if (idContraparte <= 0 || !TablaExiste(c.TablaContraparte, tx))
        {
            return;
        }

        var hayRazon = ColumnaExiste(c.TablaContraparte, "RazonSocial", tx);
        var hayRfc = ColumnaExiste(c.TablaContraparte, "RFC", tx);
        var hayDir = ColumnaExiste(c.TablaContraparte, "Direccion", tx);

        using var cmd = new SqlCommand($@"
SELECT TOP 1
    ISNULL(x.Nombre, '') AS Nombre,
    {(hayRazon ? "ISNULL(x.RazonSocial, '')" : "''")} AS RazonSocial,
    {(hayRfc ? "ISNULL(x.RFC, '')" : "''")} AS RFC,
    {(hayDir ? "ISNULL(x.Direccion, '')" : "''")} AS Direccion
FROM {c.TablaContraparte} x
WHERE x.[{c.ColContrapartePk}] = @id", cnn, tx);
        cmd.Parameters.AddWithValue("@id", idContraparte);

        using var rd = cmd.ExecuteReader();
        if (!rd.Read())
        {
            return;
        }

        var nombre = Texto(rd["Nombre"]);
        var razon = Texto(rd["RazonSocial"]);

        // The short name takes precedence. The business name is used only when Nombre is empty
        // after trimming.
        d.ContraparteNombre = nombre.Length > 0 ? nombre : razon;
        d.ContraparteRFC = Texto(rd["RFC"]);
        d.ContraparteDomicilio = Texto(rd["Direccion"]);
    }

    /// <summary>
    /// Lista los documentos (folios) que el pago aplicó: primero el detalle de
    /// <c>PagosAplicaciones*</c> y, si no da nada, la referencia del movimiento al documento.
    /// </summary>
    private static string DocumentosAplicados(
        Cartera c, Renglon r, SqlConnection cnn, SqlTransaction? tx)
    {
        // Applications take precedence over the movement's own document. For a bulk payment,
        // IdDocumento was cleared above, so applications are the only source.
        if (r.IdPago.HasValue)
        {
            var aplicados = FoliosDeAplicaciones(c, r.IdPago.Value, cnn, tx);
            if (aplicados.Length > 0)
            {
                return aplicados;
            }
        }

        if (r.IdDocumento.HasValue)
        {
            return FolioDeDocumento(c, r.IdDocumento.Value, cnn, tx);
        }

        return string.Empty;
    }

    private static string FoliosDeAplicaciones(
        Cartera c, int idPago, SqlConnection cnn, SqlTransaction? tx)
    {
        if (!TablaExiste(c.TablaAplicaciones, tx))
        {
            return string.Empty;
        }

        if (!ColumnaExiste(c.TablaAplicaciones, c.ColAplicacionPago, tx))
        {
            return string.Empty;
        }

        if (!ColumnaExiste(c.TablaAplicaciones, "IdDocumento", tx))
        {
            return string.Empty;
        }

        // Las aplicaciones guardan IdDocumento + TipoDocumento, no el folio: el folio se resuelve con
        // LEFT JOIN a la tabla del documento, filtrando por TipoDocumento para no tomar el folio de
        // un documento de otro tipo con el mismo Id.
        var hayTipoDocumento = ColumnaExiste(c.TablaAplicaciones, "TipoDocumento", tx);
        // CxC: si el documento aplicado es una Factura (TipoDocumento='FACTURA') se resuelve por IdFactura.
        var documentoPrincipal = c.TipoDocumentoPrincipal;
        // Only customer accounts resolve invoice folios, and only when TipoDocumento and
        // dbo.Facturas both exist.
        var joinComprobante = c.AplicaAFacturas && hayTipoDocumento && TablaExiste("dbo.Facturas", tx);
        var filtroTipo = hayTipoDocumento
            ? $" AND UPPER(ISNULL(NULLIF(a.TipoDocumento, ''), '{documentoPrincipal}')) = '{documentoPrincipal}'"
            : "";
        var joinDoc = TablaExiste(c.TablaDocumento, tx) && ColumnaExiste(c.TablaDocumento, "Folio", tx)
            ? $"LEFT JOIN {c.TablaDocumento} d ON d.[{c.ColDocumentoPk}] = a.IdDocumento{filtroTipo}"
            : "";
        var joinFactura = joinComprobante
            ? "LEFT JOIN dbo.Facturas f ON f.IdFactura = a.IdDocumento AND UPPER(ISNULL(a.TipoDocumento, '')) = 'FACTURA'"
            : "";

        var sql = $@"
SELECT TOP (@max)
    a.IdDocumento,
    {(TablaExiste(c.TablaDocumento, tx) && ColumnaExiste(c.TablaDocumento, "Folio", tx) ? "ISNULL(d.Folio, '')" : "''")} AS FolioDoc,
    {(joinComprobante ? "ISNULL(f.Serie, '')" : "''")} AS SerieFactura,
    {(joinComprobante ? "f.Folio" : "CAST(NULL AS INT)")} AS FolioFactura,
    COUNT(*) OVER () AS Total
FROM {c.TablaAplicaciones} a
{joinDoc}
{joinFactura}
WHERE a.[{c.ColAplicacionPago}] = @idPago
ORDER BY a.IdAplicacion";

        var folios = new List<string>();
        var total = 0;

        using (var cmd = new SqlCommand(sql, cnn, tx))
        {
            cmd.Parameters.AddWithValue("@max", MaxDocumentos);
            cmd.Parameters.AddWithValue("@idPago", idPago);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // COUNT(*) OVER () is evaluated before TOP. Total is therefore the full number of
                // applications, even though at most MaxDocumentos rows are read.
                total = rd["Total"] == DBNull.Value ? total : Convert.ToInt32(rd["Total"]);

                var folio = Texto(rd["FolioDoc"]);

                // Sin folio del documento, se intenta con la serie y el folio de la Factura.
                if (folio.Length == 0 && rd["FolioFactura"] != DBNull.Value)
                {
                    var serie = Texto(rd["SerieFactura"]);
                    var numero = Convert.ToInt32(rd["FolioFactura"]).ToString();
                    // A series and a number are joined with a hyphen, for example series A and
                    // folio 125 give "A-125". Without a series, only the number is used.
                    folio = serie.Length > 0 ? serie + "-" + numero : numero;
                }

                if (folio.Length == 0 && rd["IdDocumento"] != DBNull.Value)
                {
                    // Si no se puede resolver el folio, al menos se deja el id: el
                    // recibo dice «qué se aplicó» aunque no siempre con el folio legible.
                    folio = "#" + Convert.ToInt32(rd["IdDocumento"]);
                }

                if (folio.Length > 0)
                {
                    folios.Add(folio);
                }
            }
        }

        if (folios.Count == 0)
        {
            return string.Empty;
        }

        var lista = new StringBuilder(string.Join(", ", folios));
        // For example, 15 applications with 12 folios read produce "F1, …, F12 y 3 más". Rows
        // without any folio are not listed but still count toward the remainder.
        if (total > folios.Count)
        {
            lista.Append(" y ").Append(total - folios.Count).Append(" más");
        }

        return lista.ToString();
    }

    /// <summary>
    /// Folio del documento al que apunta el movimiento.
    /// </summary>
    private static string FolioDeDocumento(Cartera c, int idDocumento, SqlConnection cnn, SqlTransaction? tx)
    {
        if (idDocumento <= 0 || !TablaExiste(c.TablaDocumento, tx) || !ColumnaExiste(c.TablaDocumento, "Folio", tx))
        {
            return string.Empty;
        }

        using var cmd = new SqlCommand($@"
SELECT TOP 1 ISNULL(d.Folio, CAST(d.[{c.ColDocumentoPk}] AS NVARCHAR(50)))
FROM {c.TablaDocumento} d
WHERE d.[{c.ColDocumentoPk}] = @id", cnn, tx);
        cmd.Parameters.AddWithValue("@id", idDocumento);
        var v = cmd.ExecuteScalar();
        return v is null || v == DBNull.Value ? string.Empty : (Convert.ToString(v) ?? "").Trim();
    }

    /// <summary>
    /// UUID relacionado con este pago.
    ///
    /// Orden de preferencia:
    /// <list type="number">
    /// <item><description>El UUID del propio pago (<c>PagosClientes.UUID</c>).</description></item>
    /// <item><description>El CFDI que timbró el DOCUMENTO al que apuntó el movimiento (factura/compra).</description></item>
    /// <item><description>Ninguno: UUID vacío.</description></item>
    /// </list>
    /// Los UUID pendientes (<c>PEND-</c>) no cuentan.
    /// </summary>
    private static string UuidRelacionado(
        Cartera c, Renglon r, PagoRegistro? p, SqlConnection cnn, SqlTransaction? tx)
    {
        // A UUID stored on the payment wins over the document's CFDI. A pending UUID (PEND-) does
        // not count, and the search falls through to the document.
        if (p is not null && EsUuidReal(p.Uuid))
        {
            return p.Uuid.Trim();
        }

        // With no document, as in a bulk payment, there is nothing more to search.
        if (!r.IdDocumento.HasValue)
        {
            return string.Empty;
        }

        if (!TablaExiste(c.TablaCfdi, tx) || !ColumnaExiste(c.TablaCfdi, c.ColCfdiUuid, tx)
            || !ColumnaExiste(c.TablaCfdi, c.ColCfdiDocumento, tx))
        {
            return string.Empty;
        }

        using var cmd = new SqlCommand($@"
SELECT TOP 1 ISNULL(f.[{c.ColCfdiUuid}], '')
FROM {c.TablaCfdi} f
WHERE f.[{c.ColCfdiDocumento}] = @doc
  AND ISNULL(f.[{c.ColCfdiUuid}], '') <> ''
  AND f.[{c.ColCfdiUuid}] NOT LIKE 'PEND-%'
ORDER BY f.[{c.ColCfdiPk}] DESC", cnn, tx);
        cmd.Parameters.AddWithValue("@doc", r.IdDocumento.Value);

        var v = cmd.ExecuteScalar();
        var uuid = v is null || v == DBNull.Value ? "" : (Convert.ToString(v) ?? "").Trim();
        // This check repeats the SQL filter so the result cannot depend on the collation used for
        // LIKE.
        return EsUuidReal(uuid) ? uuid : string.Empty;
    }

    private static bool EsUuidReal(string? uuid)
    {
        var u = (uuid ?? "").Trim();
        // The PEND- prefix check ignores case, while the SQL filter follows the column's
        // collation.
        return u.Length > 0 && !u.StartsWith("PEND-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Letra del importe. Con moneda extranjera se adapta la leyenda en vez de dejar
    /// «M.N.» fijo.</summary>
    private static string ImporteConLetra(decimal importe, string? moneda)
    {
        var m = (moneda ?? "").Trim().ToUpperInvariant();
        // An empty currency is treated as MXN, which matches the default in MonedaDe.
        if (m.Length == 0)
        {
            m = "MXN";
        }

        var divisa = m switch
        {
            "USD" => "dólares",
            "EUR" => "euros",
            _ => "pesos",
        };

        var letra = NumerosALetras.Convertir(importe, divisa);

        // El convertidor cierra con «M.N.»; un importe en otra moneda se cierra con el código real.
        if (m != "MXN")
        {
            // For example, an amount in USD ends in " USD" instead of " M.N.". If the converter's
            // text lacks " M.N.", it is left unchanged.
            letra = letra.Replace(" M.N.", " " + m);
        }

        return letra;
    }

    private static string? ColumnaNombreUsuario(SqlTransaction? tx)
    {
        if (!TablaExiste("dbo.Usuarios", tx))
        {
            return null;
        }

        // The most descriptive available column is chosen: NombreCompleto, then Nombre, then
        // Usuario. Null means no name can be joined.
        if (ColumnaExiste("dbo.Usuarios", "NombreCompleto", tx))
        {
            return "NombreCompleto";
        }

        if (ColumnaExiste("dbo.Usuarios", "Nombre", tx))
        {
            return "Nombre";
        }

        if (ColumnaExiste("dbo.Usuarios", "Usuario", tx))
        {
            return "Usuario";
        }

        return null;
    }

    /// <summary>
    /// Ejecuta una lectura con la misma conexión/transacción del llamador (si la hay) o con una
    /// conexión propia.
    /// </summary>
    private static T EjecutarLectura<T>(SqlTransaction? trx, Func<SqlConnection, SqlTransaction?, T> cuerpo)
    {
        if (trx is not null)
        {
            // La transacción puede haber quedado sin conexión (ya confirmada o revertida).
            if (trx.Connection is null)
            {
                throw new InvalidOperationException("La transacción recibida ya no tiene conexión abierta.");
            }
            // The caller's connection and transaction are used, so rows written but not yet
            // committed in that transaction are visible.
            return cuerpo(trx.Connection, trx);
        }

        // The connection is disposed when the read finishes. Results must be fully materialized
        // inside the body before returning.
        using var cnn = SqlConnectionFactory.OpenNew();
        return cuerpo(cnn, null);
    }

    /// <summary>
    /// Ejecuta un dato OPCIONAL del comprobante tolerando su ausencia.
    ///
    /// Si la lectura de un dato accesorio lanza, el comprobante se arma igual con el valor de
    /// respaldo en vez de no armarse.
    /// </summary>
    private static T Opcional<T>(Func<T> cuerpo, T respaldo, string queDato)
    {
        try
        {
            return cuerpo();
        }
        catch (Exception ex)
        {
            AppLogger.Warn(
                $"[ReciboPagoService] no se pudo resolver {queDato} del comprobante; el resto del " +
                "comprobante sí se imprime.", ex);
            // The fallback value is returned and the exception is logged as a warning. The rest of
            // the receipt continues.
            return respaldo;
        }
    }

    private static string Texto(object? v) =>
        v is null || v == DBNull.Value ? "" : (Convert.ToString(v) ?? "").Trim();

    /// <summary>Caché de existencia de tablas por nombre de tabla (siempre con schema).</summary>
    private static readonly ConcurrentDictionary<string, bool> _tablaCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Caché de existencia de columnas por "tabla.columna" (siempre con schema en la tabla).</summary>
    private static readonly ConcurrentDictionary<string, bool> _columnaCache =
        new(StringComparer.OrdinalIgnoreCase);

    private static bool TablaExiste(string tabla, SqlTransaction? tx = null)
    {
        if (_tablaCache.TryGetValue(tabla, out var cached))
        {
            return cached;
        }

        try
        {
            var v = EjecutarLectura(tx, (cnn, t) =>
            {
                // OBJECT_ID with type 'U' accepts only user tables. A view with the same name
                // reads as missing.
                using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, 'U') IS NULL THEN 0 ELSE 1 END", cnn, t);
                cmd.Parameters.AddWithValue("@t", tabla);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            });
            // Only successful probes are cached. A failed probe returns false without caching, so
            // the next call probes again.
            _tablaCache.TryAdd(tabla, v);
            return v;
        }
        catch (Exception ex)
        {
            // Un fallo de la sonda no se distingue de una tabla ausente; se asume ausente y se
            // deja rastro.
            AppLogger.Warn(
                $"[ReciboPagoService] falló la sonda de esquema de la tabla {tabla}; se asume ausente " +
                "y el comprobante puede salir incompleto o no salir.", ex);
            return false;
        }
    }

    private static bool ColumnaExiste(string tabla, string columna, SqlTransaction? tx = null)
    {
        // The key includes the schema-qualified table, for example "dbo.Pagos.UUID", so the same
        // column name in different tables does not collide.
        var key = tabla + "." + columna;
        if (_columnaCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        try
        {
            var v = EjecutarLectura(tx, (cnn, t) =>
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, t);
                cmd.Parameters.AddWithValue("@t", tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                // COL_LENGTH returns null for both a missing table and a missing column, so both
                // read as false.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            });
            _columnaCache.TryAdd(key, v);
            return v;
        }
        catch (Exception ex)
        {
            AppLogger.Warn(
                $"[ReciboPagoService] falló la sonda de esquema de {key}; se asume ausente y el " +
                "comprobante puede salir incompleto o ser rechazado por Validar.", ex);
            return false;
        }
    }

    /// <summary>
    /// Invalida la caché de existencia de tablas y columnas.
    /// </summary>
    internal static void InvalidarCacheEsquema()
    {
        // Cached results last for the whole process. After the schema changes, existence probes
        // keep returning old answers until this is called.
        _tablaCache.Clear();
        _columnaCache.Clear();
    }
}
