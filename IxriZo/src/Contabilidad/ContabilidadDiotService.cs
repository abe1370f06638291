/*
 * Builds the DIOT reading for a date range by querying SQL Server, shaping each query to the
 * tables and columns the database actually has, which it checks on the fly through Tabla and Col.
 * Leer first gathers, per compra, what was paid in the period through applications, direct
 * payments and cash purchases, along with credit notes, returns and imports. LeerCompras then
 * loads those compras with their lines and tax breakdown. Each compra passes the razón social
 * filter before it becomes a CompraDiot or DevolucionDiot. Gastos and their credit notes are
 * appended through LeerGastos and LeerNotasGasto with the same filter, and whatever cannot be
 * declared goes to descartes with its reason. PorQueVacio separately explains an empty result.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Compras;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

/// <summary>
/// Lee de la base los documentos que van a la DIOT de un periodo: compras pagadas
/// (por aplicación de pago, pago directo o de contado), importaciones con su IVA,
/// notas de crédito y devoluciones a proveedor, gastos deducibles y notas de
/// crédito sobre gastos. Lo que no se puede declarar va a descartes con su motivo.
/// </summary>
public static class ContabilidadDiotService
{
    /// <summary>Compra ya leída y lista para aplicar flujo de efectivo y NIF.</summary>
    private sealed record CompraLeida(
        string Folio, string? Rfc, string Proveedor, decimal Total,
        bool Cancelada, DesgloseDiot Desglose, DateTime Fecha, int? IdTienda,
        string? Pais = null, string? Nif = null, decimal IvaImportacion = 0m,
        string? Uuid = null, string? Lugar = null, bool ConPedimento = false,
        decimal? ProporcionPropia = null)
    {
        /// <summary>
        /// Importación de un tercero extranjero con pedimento pero sin IVA de importación.
        /// </summary>
        public bool ImportacionExenta => ConPedimento
            && IvaImportacion <= 0m && DiotCalculo.EsExtranjero(Rfc, Pais);
    }

    /// <summary>
    /// Opens its own connection and delegates to the internal overload with no transaction. Any
    /// exception is logged and turned into a LecturaDiot with no documents or returns and a single
    /// descarte. That descarte has id 0 and amount 0 and carries the error text, so the caller gets
    /// a result instead of an exception.
    /// </summary>
    public static LecturaDiot Leer(DateTime desde, DateTime hasta, int? idRazonSocial = null)
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            return Leer(cnn, null, desde, hasta, idRazonSocial);
        }
        catch (Exception ex)
        {
            AppLogger.Error("[ContabilidadDiot.Leer] " + ex.Message, ex);
            return new LecturaDiot(Array.Empty<CompraDiot>(), Array.Empty<DevolucionDiot>(),
                [new DescarteDiot(0, "", "No se pudo leer la información de la DIOT: " + ex.Message, 0)],
                Array.Empty<string>(), 0);
        }
    }

    /// <summary>
    /// Lee la DIOT con la conexión y la transacción dadas. Sin razón social elegida
    /// se toma la principal de la base.
    /// </summary>
    internal static LecturaDiot Leer(SqlConnection cnn, SqlTransaction? trx, DateTime desde, DateTime hasta,
        int? idRazonSocial = null)
    {
        // These four lists are filled in place by the steps below and by LeerGastos and
        // LeerNotasGasto, and together they become the returned LecturaDiot.
        var descartes = new List<DescarteDiot>();
        var avisos = new List<string>();
        var docs = new List<CompraDiot>();
        var devs = new List<DevolucionDiot>();

        // Razón social data is read once and reused by every filter call. Without an
        // idRazonSocial, the principal razón of the database is the target.
        var razones = RazonSocialDeDocumentos.Leer(cnn, trx);
        var elegida = idRazonSocial ?? razones.Rs.Principal;
        // Documentos de la base que quedan FUERA de la DIOT de la razón elegida porque
        // son de otra. En una base de una razón no cambia nada; en una con dos, separa.
        int deOtra = 0;
        // Shared filter for every document. It always passes the resolution to Avisar first. An
        // unresolved resolution then becomes a descarte with its error and the given amount. One
        // belonging to another razón only increments deOtra, and only a match with the chosen
        // razón returns true.
        bool Razon(ResolucionRazonSocial r, int id, string folio, decimal monto)
        {
            RazonSocialDeDocumentos.Avisar(avisos, r);
            if (!r.Resuelta) { descartes.Add(new DescarteDiot(id, folio, r.Error!, monto)); return false; }
            if (r.IdRazonSocial != elegida) { deOtra++; return false; }
            return true;
        }
        // For compras, the razón is resolved from the compra id, its tienda and its date.
        bool RazonDeCompra(int id, CompraLeida c, decimal monto)
            => Razon(razones.DeCompra(cnn, id, c.IdTienda, c.Fecha, trx), id, c.Folio, monto);
        // When razones.Rs.Separa is true for the gasto date, the razón recorded on the gasto's
        // póliza wins, and without one it is taken from the caja and tienda. When Separa is false,
        // every gasto goes to the principal razón. This function is also handed to LeerGastos and
        // LeerNotasGasto as their delLibro argument.
        bool RazonDeGasto(int id, string folio, int? caja, int? tienda, DateTime fecha, decimal total)
        {
            ResolucionRazonSocial res;
            if (razones.Rs.Separa(fecha))
            {
                var dePoliza = razones.DePoliza(cnn, "Gastos", "Gasto", id, trx);
                res = dePoliza.HasValue
                    ? new ResolucionRazonSocial(dePoliza.Value, null, null)
                    : razones.Rs.DeDocumento(caja, null, tienda, fecha);
            }
            else
                res = new ResolucionRazonSocial(razones.Rs.Principal, null, null);
            return Razon(res, id, folio, total);
        }

        // Each flag below decides which SQL fragments are emitted, so the same code runs against
        // databases with or without these tables and columns.
        bool tPago = Tabla(cnn, trx, "PagosProveedores");
        bool tApl = Tabla(cnn, trx, "PagosProveedoresAplicaciones");
        bool pagoCancelado = tPago && Col(cnn, trx, "PagosProveedores", "Cancelado");
        // Con Moneda y TipoCambio, el monto del pago se pasa a pesos.
        bool pagoMoneda = tPago && Col(cnn, trx, "PagosProveedores", "Moneda")
            && Col(cnn, trx, "PagosProveedores", "TipoCambio");
        // Example: Monto 100 with Moneda USD and TipoCambio 17.5 gives 1750. A null or MXN
        // currency, or a TipoCambio of zero or null, leaves 100. Without both columns the amount
        // is used as it is.
        string EnPesos(string alias, string importe) => pagoMoneda
            ? $"{importe} * CASE WHEN ISNULL({alias}.Moneda, N'MXN') <> N'MXN' AND ISNULL({alias}.TipoCambio, 0) > 0 THEN {alias}.TipoCambio ELSE 1 END"
            : importe;
        // Returns an empty fragment when the column is missing, so every payment counts in that
        // case.
        string SinCancelados(string alias) => pagoCancelado ? "AND ISNULL(" + alias + ".Cancelado, 0) = 0" : "";

        // pagoDir marks payments that point straight at a compra. pagoFol lets the
        // unapplied-payment descartes show the payment folio instead of its id as text.
        bool pagoDir = tPago && Col(cnn, trx, "PagosProveedores", "IdCompra");
        bool pagoFol = tPago && Col(cnn, trx, "PagosProveedores", "Folio");
        // ImporteAplicado está en la moneda de la COMPRA; el IVA del mes manda en
        // pesos. ImportePagadoMxn lo dice y cae al aplicado en lo capturado antes.
        string vuelto = tApl && Col(cnn, trx, "PagosProveedoresAplicaciones", "ImportePagadoMxn")
            ? "ISNULL(a.ImportePagadoMxn, a.ImporteAplicado)" : "a.ImporteAplicado";
        // Lo que se PAGÓ, por compra. El IVA se acredita cuando se paga.
        var pagado = new Dictionary<int, decimal>();
        // pagado holds amounts in the compra's currency per compra id, and cash purchases are
        // later added to it by their total. pagadoTc holds the pesos figure, but only for
        // payment-based amounts. Both use Sumar, so several payments to one compra accumulate.
        var pagadoTc = new Dictionary<int, decimal>();
        if (tPago && tApl)
        {
            // Only applications with TipoDocumento COMPRA count, and the period is judged by the
            // payment date rather than the compra date. This is how a credit purchase enters the
            // month it was paid.
            using var ap = new SqlCommand($@"
SELECT a.IdDocumento AS IdCompra, SUM(a.ImporteAplicado) AS Pagado, SUM({vuelto}) AS PagadoTc
  FROM dbo.PagosProveedoresAplicaciones a
  INNER JOIN dbo.PagosProveedores p ON p.IdPagoProveedor = a.IdPagoProveedor
 WHERE a.TipoDocumento = N'COMPRA'
   AND CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta
   {SinCancelados("p")}
 GROUP BY a.IdDocumento", cnn, trx);
            Rango(ap, desde, hasta);
            using var r = ap.ExecuteReader();
            while (r.Read())
            {
                // Both sums are stored under the same compra id so they can be compared when the
                // CompraDiot is built.
                Sumar(pagado, Convert.ToInt32(r["IdCompra"]), Dec(r["Pagado"]));
                Sumar(pagadoTc, Convert.ToInt32(r["IdCompra"]), Dec(r["PagadoTc"]));
            }
        }

        // Pagos con su IdCompra y sin ninguna aplicación: se suman a esa compra.
        if (tPago && pagoDir)
        {
            // A direct payment that also has applications was already counted by the application
            // query, and this clause keeps it from being added a second time.
            string vifApl = tApl ? "AND NOT EXISTS (SELECT 1 FROM dbo.PagosProveedoresAplicaciones a WHERE a.IdPagoProveedor = p.IdPagoProveedor)" : "";
            using var pd = new SqlCommand($@"
SELECT p.IdCompra, SUM(p.Monto) AS Pagado, SUM({EnPesos("p", "p.Monto")}) AS PagadoTc
  FROM dbo.PagosProveedores p
 WHERE p.IdCompra IS NOT NULL
   AND CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta
   {SinCancelados("p")}
   {vifApl}
 GROUP BY p.IdCompra", cnn, trx);
            Rango(pd, desde, hasta);
            using var r = pd.ExecuteReader();
            while (r.Read())
            {
                // Direct payments add to the same totals as applications. For them the pesos
                // figure comes from EnPesos on the payment's own currency.
                Sumar(pagado, Convert.ToInt32(r["IdCompra"]), Dec(r["Pagado"]));
                Sumar(pagadoTc, Convert.ToInt32(r["IdCompra"]), Dec(r["PagadoTc"]));
            }
        }

        // Pagos del periodo con saldo sin aplicar a una compra: no se declaran, van a
        // descartes para revisarlos uno por uno.
        if (tPago)
        {
            // The pending balance is the payment in pesos minus everything applied from it, across
            // all its applications of any type or date. When the application table is missing, the
            // always-empty derived table keeps ap.Aplicado referenceable, so the balance is the
            // full amount. Direct payments without applications are skipped because they were
            // already added to their compra. Differences of 0.01 or less count as rounding.
            // Example: a 1,000 payment with 600 applied leaves 400.
            using var sq = new SqlCommand($@"
SELECT p.IdPagoProveedor, {(pagoFol ? "ISNULL(p.Folio, '')" : "CAST(p.IdPagoProveedor AS NVARCHAR(20))")} AS Folio,
       ISNULL(pr.Nombre, '') AS Proveedor,
       {EnPesos("p", "p.Monto")} - ISNULL(ap.Aplicado, 0) AS SinAplicar
  FROM dbo.PagosProveedores p
  {(tApl ? "LEFT JOIN (SELECT a.IdPagoProveedor, SUM(" + vuelto + ") AS Aplicado FROM dbo.PagosProveedoresAplicaciones a GROUP BY a.IdPagoProveedor) ap ON ap.IdPagoProveedor = p.IdPagoProveedor" : "LEFT JOIN (SELECT CAST(NULL AS INT) AS IdPagoProveedor, CAST(0 AS DECIMAL(18,4)) AS Aplicado WHERE 1 = 0) ap ON 1 = 0")}
  LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = p.IdProveedor
 WHERE CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta
   {SinCancelados("p")}
   {(pagoDir ? "AND NOT (p.IdCompra IS NOT NULL AND ap.IdPagoProveedor IS NULL)" : "")}
   AND {EnPesos("p", "p.Monto")} - ISNULL(ap.Aplicado, 0) > 0.01", cnn, trx);
            Rango(sq, desde, hasta);
            using (var r = sq.ExecuteReader())
            {
                while (r.Read())
                {
                    // Each payment with a pending balance becomes a descarte with that balance as
                    // its amount, and none of that balance reaches the declaration.
                    decimal sinA = Dec(r["SinAplicar"]);
                    descartes.Add(new DescarteDiot(Convert.ToInt32(r["IdPagoProveedor"]), r["Folio"]?.ToString() ?? "",
                        $"Pago a {r["Proveedor"]} con {sinA:N2} sin aplicar a una compra: sin compra no se sabe a qué " +
                        "tasa se pagó. Aplíquelo en Movimientos de proveedor → «Asignar saldo a favor» y vuelva a generar la DIOT del mes en que se pagó.", sinA));
                }
            }
        }

        // Compras de contado del periodo sin pago ni aplicación: entran por su total.
        bool vm = Tabla(cnn, trx, "MovimientosProveedores");
        // tcan is reused by LeerCompras and by the import query, so cancelled compras are filtered
        // only when the column exists.
        bool tcan = Col(cnn, trx, "Compras", "Cancelada");
        // Cash purchases have no payment record. They are recognised by an active CompraContado
        // movement, enter by their full total and are dated by the compra itself. They add nothing
        // to pagadoTc, so the CompraDiot built from them gets a null pesos figure.
        if (vm)
        {
            // Compras ya cubiertas por una aplicación o por un pago directo.
            string vf = (tApl ? "AND NOT EXISTS (SELECT 1 FROM dbo.PagosProveedoresAplicaciones a WHERE a.TipoDocumento = N'COMPRA' AND a.IdDocumento = c.IdCompra) " : "") +
                  (pagoDir ? "AND NOT EXISTS (SELECT 1 FROM dbo.PagosProveedores p WHERE p.IdCompra = c.IdCompra) " : "");
            // Compras already reached by an application or a direct payment are excluded, whatever
            // that payment's date. This keeps them from being counted twice even when the payment
            // falls in another period.
            using var cm = new SqlCommand($@"
SELECT c.IdCompra, ISNULL(c.Total, 0) AS Total
  FROM dbo.Compras c
 WHERE CAST(c.Fecha AS DATE) BETWEEN @desde AND @hasta
   {(tcan ? "AND ISNULL(c.Cancelada, 0) = 0" : "")}
   AND EXISTS (SELECT 1 FROM dbo.MovimientosProveedores m
                WHERE m.IdCompra = c.IdCompra AND m.Concepto = N'CompraContado'
                  AND ISNULL(m.Activo, 1) = 1)
   {vf}", cnn, trx);
            Rango(cm, desde, hasta);
            using var r = cm.ExecuteReader();
            while (r.Read()) Sumar(pagado, Convert.ToInt32(r["IdCompra"]), Dec(r["Total"]));
        }

        // Notas de crédito de compra, aplicadas a una compra
        var ncs = new List<(int IdCompra, int IdNotaCredito, string Folio, decimal Importe, DateTime? Fecha, string? Uuid, string Concepto)>();
        // Both tables are required. Credit notes are then read two ways: the part applied to
        // compras, dated by the note, and the unapplied remainder, which goes to descartes.
        if (Tabla(cnn, trx, "NotasCreditoProveedor") && Tabla(cnn, trx, "NotasCreditoProveedorAplicaciones"))
        {
            bool cancNc = Col(cnn, trx, "NotasCreditoProveedor", "Cancelado");
            // When IdMovimientoDevolucion exists, notes linked to a return movement are left out
            // of the unapplied-balance check.
            bool ligada = Col(cnn, trx, "NotasCreditoProveedor", "IdMovimientoDevolucion");
            bool uuidNc = Col(cnn, trx, "NotasCreditoProveedor", "UUID");
            // The MAX on date and UUID only satisfies GROUP BY. A note yields one entry per compra
            // it is applied to, carrying the amount applied to that compra, and a blank UUID
            // becomes null through NULLIF.
            using var cnc = new SqlCommand($@"
SELECT a.IdDocumento AS IdCompra, n.IdNotaCredito, ISNULL(n.Folio, '') AS Folio, SUM(a.ImporteAplicado) AS Importe,
       MAX(n.Fecha) AS Fecha, {(uuidNc ? "MAX(NULLIF(LTRIM(RTRIM(n.UUID)), N''))" : "CAST(NULL AS NVARCHAR(36))")} AS Uuid
  FROM dbo.NotasCreditoProveedorAplicaciones a
  INNER JOIN dbo.NotasCreditoProveedor n ON n.IdNotaCredito = a.IdNotaCredito
 WHERE a.TipoDocumento = N'COMPRA'
   AND CAST(n.Fecha AS DATE) BETWEEN @desde AND @hasta
   {(cancNc ? "AND ISNULL(n.Cancelado, 0) = 0" : "")}
 GROUP BY a.IdDocumento, n.IdNotaCredito, n.Folio", cnn, trx);
            Rango(cnc, desde, hasta);
            using (var r = cnc.ExecuteReader())
                while (r.Read())
                    ncs.Add((Convert.ToInt32(r["IdCompra"]), Convert.ToInt32(r["IdNotaCredito"]),
                             r["Folio"]?.ToString() ?? "", Dec(r["Importe"]),
                             r["Fecha"] == DBNull.Value ? null : Convert.ToDateTime(r["Fecha"]),
                             r["Uuid"] == DBNull.Value ? null : r["Uuid"]?.ToString(),
                             "Nota de crédito"));

            // Notas de crédito SIN aplicar a una compra: no hay de dónde saber qué tasa
            // se va a cancelar.
            using (var snc = new SqlCommand($@"
SELECT n.IdNotaCredito, ISNULL(n.Folio, '') AS Folio, ISNULL(p.Nombre, '') AS Proveedor,
       n.Importe - ISNULL((SELECT SUM(a.ImporteAplicado) FROM dbo.NotasCreditoProveedorAplicaciones a
                            WHERE a.IdNotaCredito = n.IdNotaCredito AND a.TipoDocumento = N'COMPRA'), 0) AS SinAplicar
  FROM dbo.NotasCreditoProveedor n
  LEFT JOIN dbo.Proveedores p ON p.IdProveedor = n.IdProveedor
 WHERE CAST(n.Fecha AS DATE) BETWEEN @desde AND @hasta
   {(cancNc ? "AND ISNULL(n.Cancelado, 0) = 0" : "")}
   {(ligada ? "AND n.IdMovimientoDevolucion IS NULL" : "")}", cnn, trx))
            {
                Rango(snc, desde, hasta);
                using var r = snc.ExecuteReader();
                while (r.Read())
                {
                    decimal sinA = Dec(r["SinAplicar"]);
                    // Only the part applied to compras counts as applied. A remainder of 0.01 or
                    // less is ignored as rounding.
                    if (sinA <= 0.01m) continue;
                    descartes.Add(new DescarteDiot(Convert.ToInt32(r["IdNotaCredito"]), r["Folio"]?.ToString() ?? "",
                        $"Nota de crédito de {r["Proveedor"]} con {sinA:N2} sin aplicar a una compra: sin compra no se " +
                        "sabe a qué tasa corresponde la devolución. Aplíquela a sus compras y vuelva a generar la DIOT.", sinA));
                }
            }
        }

        // Return-type movements tied to a compra are netted per compra: CancelacionDevolucion
        // subtracts and the other concepts add. NotaCredito movements whose Referencia matches a
        // note folio of the same proveedor are excluded, since that note was read above. Example:
        // a 500 return and a 200 cancellation in the period give 300.
        if (vm)
        {
            // Los movimientos NotaCredito que ya tienen su nota en NotasCreditoProveedor
            // no se repiten.
            string wherolDesligadas = Tabla(cnn, trx, "NotasCreditoProveedor")
                ? "\n   AND NOT (m.Concepto = N'NotaCredito'\n            AND EXISTS (SELECT 1 FROM dbo.NotasCreditoProveedor nm\n                         WHERE nm.IdProveedor = m.IdProveedor AND nm.Folio = m.Referencia))" : "";
            using var nt = new SqlCommand($@"
SELECT m.IdCompra, MAX(m.Fecha) AS Fecha,
       SUM(CASE WHEN m.Concepto = N'CancelacionDevolucion' THEN -m.Monto ELSE m.Monto END) AS Importe
  FROM dbo.MovimientosProveedores m
 WHERE m.IdCompra IS NOT NULL
   AND ISNULL(m.Activo, 1) = 1
   AND CAST(m.Fecha AS DATE) BETWEEN @desde AND @hasta
   AND m.Concepto IN (N'DevolucionMercancia',
                      N'CancelacionDevolucion',
                      N'NotaCredito',
                      N'Bonificacion',
                      N'Descuento'){wherolDesligadas}
 GROUP BY m.IdCompra", cnn, trx);
            Rango(nt, desde, hasta);
            using var r = nt.ExecuteReader();
            while (r.Read())
            {
                decimal imp = Dec(r["Importe"]);
                // A net of 0.01 or less, including a fully cancelled return, adds nothing.
                if (imp <= 0.01m) continue;
                int idc = Convert.ToInt32(r["IdCompra"]);
                // The compra id fills both id slots and the folio is left empty, so the resulting
                // DevolucionDiot shows the compra's folio and no note UUID.
                ncs.Add((idc, idc, "", imp,
                    r["Fecha"] == DBNull.Value ? null : Convert.ToDateTime(r["Fecha"]), null, "Devolución"));
            }
        }

        // Compras del periodo con IVA de importación: salen por el pedimento, no por la factura.
        var importaciones = new List<int>();
        // Imports are picked by compra date within the period, not by payment, and only when their
        // IVA de importación is positive.
        if (Col(cnn, trx, "Compras", "IvaImportacion"))
        {
            using var ci = new SqlCommand($@"
SELECT c.IdCompra FROM dbo.Compras c
 WHERE CAST(c.Fecha AS DATE) BETWEEN @desde AND @hasta AND ISNULL(c.IvaImportacion, 0) > 0
   {(tcan ? "AND ISNULL(c.Cancelada, 0) = 0" : "")}", cnn, trx);
            Rango(ci, desde, hasta);
            using var r = ci.ExecuteReader();
            while (r.Read()) importaciones.Add(Convert.ToInt32(r["IdCompra"]));
        }

        // Every compra touched by a payment, a note or an import is loaded once, even when it
        // appears in several lists.
        var ids = pagado.Keys
            .Concat(ncs.Select(n => n.IdCompra))
            .Concat(importaciones)
            .Distinct().ToList();
        // Compras that no longer exist are simply absent from this dictionary, and the loops below
        // rely on that.
        var compras = LeerCompras(cnn, trx, ids, tcan);

        int deImportacion = 0;
        // Entries are processed in ascending id order, so documents come out in a stable order.
        // Each paid amount goes through the existence, cancellation, import and razón checks in
        // that order, and the first check that fails decides its fate.
        foreach (var (id, old) in pagado.OrderBy((KeyValuePair<int, decimal> k) => k.Key))
        {
            // The descarte uses the id as its folio, since there is no compra to take one from.
            if (!compras.TryGetValue(id, out var c))
            {
                descartes.Add(new DescarteDiot(id, id.ToString(CultureInfo.InvariantCulture),
                    "El pago está aplicado a una compra que ya no existe. Revise sus aplicaciones.", old));
                continue;
            }
            if (c.Cancelada)
            {
                descartes.Add(new DescarteDiot(id, c.Folio,
                    $"La compra {c.Folio} está CANCELADA y tiene {old:N2} pagados en el periodo: no se declara. " +
                    "Cancele o reasigne ese pago.", old));
                continue;
            }
            // These payments only feed the count in the aviso below. Their compra is declared in
            // its own row by the import loop.
            if (c.IvaImportacion > 0)
            {
                // Importación: su IVA ya no se acredita por la factura, solo por el pedimento.
                deImportacion++;
                continue;
            }
            // The razón check comes after the cancellation check, so a cancelled compra becomes a
            // descarte even when it belongs to another razón.
            if (!RazonDeCompra(id, c, old)) continue;
            if (!string.IsNullOrEmpty(c.Desglose.Aviso)) avisos.Add($"Compra {c.Folio}: {c.Desglose.Aviso}.");
            // old is what was paid in the compra's currency. The pesos figure is passed only when
            // it differs from old, so MXN payments and cash purchases carry null. Example: 100
            // paid on a USD compra at 17.5 gives old 100 and 1750 here.
            docs.Add(new CompraDiot(id, c.Folio, c.Rfc, c.Proveedor,
                DiotCalculo.EsExtranjero(c.Rfc, c.Pais),
                c.Desglose.Valor16, c.Desglose.Valor8, c.Desglose.Tasa0, c.Desglose.Exento, 0, 0m,
                c.Total, old, c.Desglose.Iva16, c.Desglose.Iva8,
                TipoOperacionDiot.EnajenacionBienes, "Compra", false, c.Nif, c.Pais, 0,
                pagadoTc.TryGetValue(id, out var t) && t != old ? t : null,
                Fecha: c.Fecha, Uuid: c.Uuid, ImportacionExenta: c.ImportacionExenta,
                LugarJurisdiccion: c.Lugar, ProporcionPropia: c.ProporcionPropia));
        }

        // Las importaciones salen en su propio renglón, por el IVA del pedimento.
        foreach (int id in importaciones)
        {
            // Missing or cancelled imports are skipped without a descarte. The amount checked by
            // the razón filter and the row totals are the base from
            // PedimentoImportacion.BaseDelIva plus the import IVA, and the invoice breakdown stays
            // at zero.
            if (!compras.TryGetValue(id, out var c) || c.Cancelada) continue;
            decimal basePed = PedimentoImportacion.BaseDelIva(c.IvaImportacion);
            if (!RazonDeCompra(id, c, basePed + c.IvaImportacion)) continue;
            docs.Add(new CompraDiot(id, c.Folio, c.Rfc, c.Proveedor,
                DiotCalculo.EsExtranjero(c.Rfc, c.Pais),
                0m, 0m, 0m, 0m, 0m, basePed,
                basePed + c.IvaImportacion, basePed + c.IvaImportacion, 0m, 0m,
                TipoOperacionDiot.EnajenacionBienes, "Importación", false,
                c.Nif, c.Pais, c.IvaImportacion, Fecha: c.Fecha,
                Uuid: c.Uuid, LugarJurisdiccion: c.Lugar, ProporcionPropia: c.ProporcionPropia));
        }

        // Los pagos de compras importadas no se declaran: se avisa cuántos hubo.
        if (deImportacion > 0)
            avisos.Add($"{deImportacion} pago(s) del periodo son de compras IMPORTADAS: no se vuelven a declarar, porque la " +
                "importación se declara con su pedimento en el mes de la compra.");

        // =========================================================
        // DEVOLUCIONES (nota de crédito con importe aplicado a una compra).
        // =========================================================
        foreach (var nc in ncs)
        {
            // Notes on missing or cancelled compras are dropped without a descarte. The razón
            // filter receives the note amount, so a note of another razón also increments deOtra.
            if (!compras.TryGetValue(nc.IdCompra, out var c)) continue;
            if (c.Cancelada) continue;
            if (!RazonDeCompra(nc.IdCompra, c, nc.Importe)) continue;

            if (c.IvaImportacion > 0)
            {
                // Devolución de una importación: en proporción a la base del pedimento.
                decimal basePed = PedimentoImportacion.BaseDelIva(c.IvaImportacion);
                // A note covers at most the whole compra. With Total 10,000 and a 2,500 note the
                // share is 0.25 of the pedimento base. A note above the total is capped at 1, and
                // a zero or negative total gives 0, which the next check drops.
                decimal proporcion = c.Total <= 0m ? 0m : Math.Min(1m, nc.Importe / c.Total);
                decimal baseDev = basePed * proporcion;
                if (baseDev <= 0m) continue;
                devs.Add(new DevolucionDiot(nc.IdNotaCredito, nc.Folio.Length > 0 ? nc.Folio : c.Folio,
                    c.Rfc, c.Proveedor, baseDev, 0m, 0m, 0m,
                    TipoOperacionDiot.EnajenacionBienes, DiotCalculo.EsExtranjero(c.Rfc, c.Pais), c.Nif, c.Pais,
                    nc.Fecha, c.Uuid, nc.Uuid, nc.Concepto, true, c.Lugar,
                    false, false, null, 0m));
                continue;
            }
            // Without a positive Desglose.Suma there is nothing to split. The note prorates each
            // rate's value and IVA: with Suma 1,000 a 250 note gives prop 0.25, and a 1,500 note
            // is capped at 1.
            if (c.Desglose.Suma <= 0) continue;
            decimal prop = Math.Min(1m, nc.Importe / c.Desglose.Suma);
            devs.Add(new DevolucionDiot(nc.IdNotaCredito, nc.Folio.Length > 0 ? nc.Folio : c.Folio,
                c.Rfc, c.Proveedor, c.Desglose.Valor16 * prop, c.Desglose.Valor8 * prop,
                c.Desglose.Iva16 * prop, c.Desglose.Iva8 * prop,
                TipoOperacionDiot.EnajenacionBienes, DiotCalculo.EsExtranjero(c.Rfc, c.Pais), c.Nif, c.Pais,
                nc.Fecha, c.Uuid, nc.Uuid, nc.Concepto, false, c.Lugar,
                false, false, null, 0m));
        }

        // Gastos deducibles y notas de crédito sobre gastos, si la base tiene la tabla.
        LeerGastos(cnn, trx, desde, hasta, docs, descartes, avisos, RazonDeGasto);
        // LeerGastos adds gastos to docs and descartes, and LeerNotasGasto adds gasto credit notes
        // to devs. Both reuse RazonDeGasto, so their documents also feed deOtra and the razón
        // descartes.
        LeerNotasGasto(cnn, trx, desde, hasta, devs, avisos, RazonDeGasto);

        if (!tPago)
            avisos.Add("Esta base no tiene la tabla de pagos a proveedores: solo entran compras de contado y gastos.");
        // deOtra counts every document skipped as belonging to another razón, whether payment,
        // note, import or gasto. It is also returned inside the LecturaDiot.
        if (deOtra > 0)
            avisos.Add($"{deOtra} documento(s) del periodo son de otra razón social: van en la DIOT de su RFC.");
        return new LecturaDiot(docs, devs, descartes, avisos, deOtra);
    }

    /// <summary>
    /// Columnas de extranjero de un proveedor, según que la migración ya haya corrido.
    /// </summary>
    private static (string Pais, string Nif, string Lugar) ColumnasExtranjero(SqlConnection cnn, SqlTransaction? trx, string alias)
        => (Col(cnn, trx, "Proveedores", "PaisResidenciaFiscal") ? $"{alias}.PaisResidenciaFiscal" : "CAST(NULL AS NVARCHAR(3))",
            Col(cnn, trx, "Proveedores", "NumRegIdTrib") ? $"{alias}.NumRegIdTrib" : "CAST(NULL AS NVARCHAR(40))",
            Col(cnn, trx, "Proveedores", "LugarJurisdiccionFiscal") ? $"{alias}.LugarJurisdiccionFiscal" : "CAST(NULL AS NVARCHAR(300))");

    /// <summary>
    /// Returns the compras by id, or an empty dictionary without running any query when ids is
    /// empty. conCancelada says whether Compras has a Cancelada column; without it, every compra
    /// reads as not cancelled.
    /// </summary>
    private static Dictionary<int, CompraLeida> LeerCompras(SqlConnection cnn, SqlTransaction? trx, IReadOnlyCollection<int> ids, bool conCancelada)
    {
        var r = new Dictionary<int, CompraLeida>();
        if (ids.Count == 0) return r;

        // Each flag swaps a real column for a typed NULL or zero in the SELECT, so the reader
        // always sees the same column names.
        bool tieneieps = Col(cnn, trx, "Compras", "Ieps");
        bool csub = Col(cnn, trx, "Compras", "Subtotal");
        bool dieps = Col(cnn, trx, "DetalleCompras", "Ieps");
        bool dsub = Col(cnn, trx, "DetalleCompras", "Subtotal");
        bool diva = Col(cnn, trx, "DetalleCompras", "IVA");
        bool aex = Col(cnn, trx, "Articulos", "Exento");
        bool tienda = Col(cnn, trx, "Compras", "IdTienda");
        var (cPais, cNif, cLug) = ColumnasExtranjero(cnn, trx, "p");

        // ConPedimento is 1 only when the Pedimento column exists and holds non-blank text.
        // Together with a zero import IVA and a foreign supplier, it makes the compra's
        // ImportacionExenta true.
        bool pedimento = Col(cnn, trx, "Compras", "IvaImportacion");
        bool factProp = Col(cnn, trx, "Compras", "UUID_CFDI");
        bool pedNum = Col(cnn, trx, "Compras", "Pedimento");
        bool prop = Col(cnn, trx, "Compras", "ProporcionIva");
        // Headers and lines are collected separately by id across all chunks, and they are
        // combined only at the end.
        var encs = new Dictionary<int, (string Folio, string? Rfc, string Proveedor, EncabezadoCompraDiot E, bool Cancelada, DateTime Fecha, int? IdTienda,
            (string? Pais, string? Nif, decimal IvaImp, string? Uuid, string? Lugar, bool Pedimento, decimal? Prop) Ext)>();
        var rens = new Dictionary<int, List<RenglonCompraDiot>>();

        // Las compras se leen de 500 en 500.
        foreach (var chunk in ids.Chunk(500))
        {
            // The ids are formatted with the invariant culture, so each one becomes a plain
            // integer in the IN list. Chunks of 500 keep each list bounded: for example, 1,200 ids
            // give lists of 500, 500 and 200.
            string inList = string.Join(",", chunk.Select(i => i.ToString(CultureInfo.InvariantCulture)));

            // Without a Subtotal column, the subtotal is derived as Total minus IVA. A missing
            // proveedor leaves the RFC null and the name empty.
            using (var c = new SqlCommand($@"
SELECT c.IdCompra, ISNULL(c.Folio, CAST(c.IdCompra AS NVARCHAR(20))) AS Folio,
       p.RFC AS Rfc, ISNULL(p.Nombre, '') AS Proveedor,
       {(csub ? "ISNULL(c.Subtotal, 0)" : "ISNULL(c.Total, 0) - ISNULL(c.IVA, 0)")} AS Subtotal,
       ISNULL(c.IVA, 0) AS Impuestos,
       {(tieneieps ? "c.Ieps" : "CAST(NULL AS DECIMAL(18,4))")} AS Ieps,
       ISNULL(c.Total, 0) AS Total,
       {(conCancelada ? "ISNULL(c.Cancelada, 0)" : "CAST(0 AS BIT)")} AS Cancelada,
       c.Fecha AS Fecha,
       {(tienda ? "c.IdTienda" : "CAST(NULL AS INT)")} AS IdTienda,
       {cPais} AS Pais, {cNif} AS Nif,
       {(pedimento ? "ISNULL(c.IvaImportacion, 0)" : "CAST(0 AS DECIMAL(18,2))")} AS IvaImportacion,
       {(factProp ? "NULLIF(LTRIM(RTRIM(c.UUID_CFDI)), N'')" : "CAST(NULL AS NVARCHAR(36))")} AS Uuid,
       {cLug} AS Lugar,
       {(pedNum ? "CASE WHEN NULLIF(LTRIM(RTRIM(c.Pedimento)), N'') IS NULL THEN 0 ELSE 1 END" : "0")} AS ConPedimento,
       {(prop ? "c.ProporcionIva" : "CAST(NULL AS DECIMAL(9,4))")} AS ProporcionIva
  FROM dbo.Compras c
  LEFT JOIN dbo.Proveedores p ON p.IdProveedor = c.IdProveedor
 WHERE c.IdCompra IN ({inList})", cnn, trx))
            using (var rd = c.ExecuteReader())
            while (rd.Read())
            {
                // Nullable columns are mapped from DBNull to null, and amounts go through Dec, so
                // a missing amount reads as zero.
                encs[Convert.ToInt32(rd["IdCompra"])] =
                    (rd["Folio"]?.ToString() ?? "", rd["Rfc"] == DBNull.Value ? null : rd["Rfc"]?.ToString(), rd["Proveedor"]?.ToString() ?? "",
                     new EncabezadoCompraDiot(
                         Dec(rd["Subtotal"]), Dec(rd["Impuestos"]),
                         rd["Ieps"] == DBNull.Value ? null : Convert.ToDecimal(rd["Ieps"]), Dec(rd["Total"])),
                     Convert.ToBoolean(rd["Cancelada"]), Convert.ToDateTime(rd["Fecha"]),
                     rd["IdTienda"] == DBNull.Value ? (int?)null : Convert.ToInt32(rd["IdTienda"]),
                     (rd["Pais"] == DBNull.Value ? null : rd["Pais"]?.ToString(),
                      rd["Nif"] == DBNull.Value ? null : rd["Nif"]?.ToString(),
                      Dec(rd["IvaImportacion"]),
                      rd["Uuid"] == DBNull.Value ? null : rd["Uuid"]?.ToString(),
                      rd["Lugar"] == DBNull.Value ? null : rd["Lugar"]?.ToString(), Convert.ToInt32(rd["ConPedimento"]) == 1,
                      rd["ProporcionIva"] == DBNull.Value ? null : Convert.ToDecimal(rd["ProporcionIva"])));
            }

            // Lines are read only when DetalleCompras has both Subtotal and IVA. Otherwise no
            // compra has lines, and DesglosarCompra receives null.
            if (dsub && diva)
            {
                using var cd = new SqlCommand($@"
SELECT d.IdCompra, ISNULL(d.Subtotal, 0) AS Subtotal, ISNULL(d.IVA, 0) AS Impuestos,
       {(dieps ? "d.Ieps" : "CAST(NULL AS DECIMAL(18,4))")} AS Ieps,
       {(aex ? "ISNULL(a.Exento, 0)" : "CAST(0 AS BIT)")} AS Exento
  FROM dbo.DetalleCompras d
  LEFT JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo
 WHERE d.IdCompra IN ({inList})", cnn, trx);
                using var rd2 = cd.ExecuteReader();
                while (rd2.Read())
                {
                    int idc = Convert.ToInt32(rd2["IdCompra"]);
                    // Lines are grouped into one list per compra, and each list is created the
                    // first time its compra is seen.
                    if (!rens.TryGetValue(idc, out var list)) rens[idc] = list = new List<RenglonCompraDiot>();
                    list.Add(new RenglonCompraDiot(
                        Dec(rd2["Subtotal"]), Dec(rd2["Impuestos"]),
                        rd2["Ieps"] == DBNull.Value ? null : Convert.ToDecimal(rd2["Ieps"]), Convert.ToBoolean(rd2["Exento"])));
                }
            }
        }

        // Compras without a line list pass null to DesglosarCompra. The resulting breakdown and
        // the extra columns are packed into one CompraLeida per id.
        foreach (var (id, (folio, rfc, prov, enc, cancelada, fecha, idTienda, ext)) in encs)
        {
            rens.TryGetValue(id, out var list);
            var desg = DiotCalculo.DesglosarCompra(enc, list);
            r[id] = new CompraLeida(folio, rfc, prov, enc.Total, cancelada, desg, fecha, idTienda,
                ext.Pais, ext.Nif, ext.IvaImp, ext.Uuid, ext.Lugar, ext.Pedimento, ext.Prop);
        }
        return r;
    }

    // =========================================================
    // GASTOS DEDUCIBLES
    // =========================================================
    private static void LeerGastos(SqlConnection cnn, SqlTransaction? trx,
        DateTime desde, DateTime hasta, List<CompraDiot> docs,
        List<DescarteDiot> descartes, List<string> avisos,
        Func<int, string, int?, int?, DateTime, decimal, bool> delLibro)
    {
        // Without the Gastos table, or without its Deducible or IdProveedor columns, no gasto is
        // read and nothing is added.
        if (!Tabla(cnn, trx, "Gastos")) return;

        bool colDeduc = Col(cnn, trx, "Gastos", "Deducible");
        bool colCred = Col(cnn, trx, "Gastos", "EsCredito");
        bool colAct = Col(cnn, trx, "Gastos", "Activo");
        bool colProv = Col(cnn, trx, "Gastos", "IdProveedor");

        if (!colDeduc || !colProv) return;

        bool tieneCaja = Col(cnn, trx, "Gastos", "IdCaja");
        bool tieneTda = Col(cnn, trx, "Gastos", "IdTienda");
        // Categories are joined only when both the link column and the table exist.
        // TipoOperacionDiot and NaturalezaIvaDiot then each depend on their own column.
        bool conCat = Col(cnn, trx, "Gastos", "IdCategoriaGasto") && Tabla(cnn, trx, "CategoriasGastos");
        bool catOp = conCat && Col(cnn, trx, "CategoriasGastos", "TipoOperacionDiot");
        // Un gasto no deducible con IVA entra solo si su categoría afecta la utilidad.
        string aftU = conCat && Col(cnn, trx, "CategoriasGastos", "AfectaUtilidad") ? "ISNULL(cg.AfectaUtilidad, 1) = 1" : "1 = 1";
        bool gastoRetIva = Col(cnn, trx, "Gastos", "IvaRetenido");
        // The retentions expression comes from GastoPorPagar.RetencionesSql. When it returns an
        // empty string, the query uses zero retentions.
        string gastoRet = IxriZo.Core.Compras.GastoPorPagar.RetencionesSql("g",
            gastoRetIva,
            Col(cnn, trx, "Gastos", "IsrRetenido"),
            Col(cnn, trx, "Gastos", "LocalRetenido"));

        bool uuidGasto = Col(cnn, trx, "Gastos", "Uuid");
        bool natCat = conCat && Col(cnn, trx, "CategoriasGastos", "NaturalezaIvaDiot");
        bool propGasto = Col(cnn, trx, "Gastos", "ProporcionIva");

        // Las notas de crédito del gasto con destino «Deuda» se restan del gasto.
        bool tieneNotasGasto = Tabla(cnn, trx, "GastosNotasCredito");
        // Notes with Destino Deuda are subtracted inside the query from the gasto's subtotal, IVA,
        // total and retentions. Notes with Caja, Banco or Saldo destinations are instead read by
        // LeerNotasGasto as returns.
        bool retNotasGasto = tieneNotasGasto && Col(cnn, trx, "GastosNotasCredito", "IvaRetenido");
        // Lo retenido de esas notas, solo si la tabla ya tiene la columna.
        string NotaRetDeuda(string expr) => retNotasGasto
            ? $"ISNULL((SELECT SUM({expr}) FROM dbo.GastosNotasCredito n WHERE n.IdGasto = g.IdGasto AND n.Activo = 1 AND n.Destino = N'Deuda'), 0)"
            : "0";
        string NotaDeuda(string col) => tieneNotasGasto
            ? $"ISNULL((SELECT SUM(n.{col}) FROM dbo.GastosNotasCredito n WHERE n.IdGasto = g.IdGasto AND n.Activo = 1 AND n.Destino = N'Deuda'), 0)"
            : "0";

        var (gPais, gNif, gLug) = ColumnasExtranjero(cnn, trx, "p");

        // El pago a un gasto a crédito, por fecha de ese pago — igual que las compras.
        bool g_pag = colCred && Tabla(cnn, trx, "PagosProveedores") && Tabla(cnn, trx, "PagosProveedoresAplicaciones");
        // g_pagado sums applications with TipoDocumento GASTO whose payment falls in the period,
        // leaving out cancelled payments when that column exists. Without the payment tables it is
        // NULL.
        string g_canc = g_pag && Col(cnn, trx, "PagosProveedores", "Cancelado") ? "AND ISNULL(pp.Cancelado, 0) = 0" : "";
        string g_mon = "a.ImporteAplicado";
        string g_pagado = g_pag
            ? $"(SELECT SUM({g_mon}) FROM dbo.PagosProveedoresAplicaciones a\r\n                    INNER JOIN dbo.PagosProveedores pp ON pp.IdPagoProveedor = a.IdPagoProveedor\r\n                    WHERE a.TipoDocumento = N'GASTO' AND a.IdDocumento = g.IdGasto\r\n                      AND CAST(pp.Fecha AS DATE) BETWEEN @desde AND @hasta {g_canc})"
            : "NULL";
        // Cash gastos enter by their own date. Credit gastos enter only when something was paid on
        // them in the period, whatever their own date. Without the payment tables every gasto is
        // taken by its date, and credit ones are discarded below.
        string wFecha = g_pag
            ? $"AND ((ISNULL(g.EsCredito, 0) = 0 AND CAST(g.Fecha AS DATE) BETWEEN @desde AND @hasta) OR (ISNULL(g.EsCredito, 0) = 1 AND {g_pagado} > 0))"
            : "AND CAST(g.Fecha AS DATE) BETWEEN @desde AND @hasta";
        // All rows are copied into dictionaries before any of them is processed. This closes the
        // reader before delLibro runs, since delLibro may run its own commands on the same
        // connection.
        var res = new List<Dictionary<string, object?>>();
        using (var cmd = new SqlCommand($@"
SELECT g.IdGasto, ISNULL(g.Folio, CAST(g.IdGasto AS NVARCHAR(20))) AS Folio,
       g.IdProveedor, p.RFC AS Rfc, ISNULL(p.Nombre, ISNULL(g.Concepto, '')) AS Proveedor,
       ISNULL(g.Subtotal, 0) - {NotaDeuda("Subtotal")} AS Subtotal, ISNULL(g.Iva, 0) - {NotaDeuda("Iva")} AS Iva,
       ISNULL(g.Total, 0) - {NotaDeuda("Total")} AS Total,
       {(colCred ? "ISNULL(g.EsCredito, 0)" : "CAST(0 AS BIT)")} AS EsCredito,
       g.Fecha AS Fecha,
       {(tieneCaja ? "g.IdCaja" : "CAST(NULL AS INT)")} AS IdCaja,
       {(tieneTda ? "g.IdTienda" : "CAST(NULL AS INT)")} AS IdTienda,
       CAST(ISNULL(g.Deducible, 0) AS BIT) AS Deducible,
       {(catOp ? "cg.TipoOperacionDiot" : "CAST(NULL AS NVARCHAR(2))")} AS TipoOperacionDiot,
       {(gastoRetIva ? "ISNULL(g.IvaRetenido, 0) - " + NotaRetDeuda("n.IvaRetenido") : "CAST(0 AS DECIMAL(18,2))")} AS IvaRetenido,
       {(gastoRet.Length > 0 ? gastoRet + " - " + NotaRetDeuda("n.IvaRetenido + n.IsrRetenido + n.LocalRetenido") : "CAST(0 AS DECIMAL(18,2))")} AS Retenciones,
       {gPais} AS Pais, {gNif} AS Nif, {gLug} AS Lugar,
       {(natCat ? "cg.NaturalezaIvaDiot" : "CAST(NULL AS NVARCHAR(2))")} AS NaturalezaIvaDiot,
       {(uuidGasto ? "NULLIF(LTRIM(RTRIM(g.Uuid)), N'')" : "CAST(NULL AS NVARCHAR(36))")} AS Uuid,
       {g_pagado} AS PagadoEnPeriodo,
       {(propGasto ? "g.ProporcionIva" : "CAST(NULL AS DECIMAL(9,4))")} AS ProporcionIva
  FROM dbo.Gastos g
  LEFT JOIN dbo.Proveedores p ON p.IdProveedor = g.IdProveedor
  {(conCat ? "LEFT JOIN dbo.CategoriasGastos cg ON cg.IdCategoriaGasto = g.IdCategoriaGasto" : "")}
 WHERE (ISNULL(g.Deducible, 0) = 1 OR (ISNULL(g.Iva, 0) > 0 AND {aftU}))
   {(colAct ? "AND ISNULL(g.Activo, 1) = 1" : "")}
   {wFecha}", cnn, trx))
        {
            Rango(cmd, desde, hasta);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (int c = 0; c < rd.FieldCount; c++) row[rd.GetName(c)] = rd.GetValue(c);
                res.Add(row);
            }
        }
        // Gastos sin tipo de operación y no deducibles: se cuentan para el aviso
        int sinTipo = 0, noDescontables = 0;
        foreach (var row in res)
        {
            int idg = Convert.ToInt32(row["IdGasto"]);
            string folio = row["Folio"]?.ToString() ?? "";
            decimal gTotal = Dec(row["Total"]);
            // Only gastos that pass the razón filter go on; the rest have already been counted in
            // deOtra or discarded by the filter.
            if (delLibro(idg, folio,
                    row["IdCaja"] == DBNull.Value ? null : Convert.ToInt32(row["IdCaja"]),
                    row["IdTienda"] == DBNull.Value ? null : Convert.ToInt32(row["IdTienda"]),
                    Convert.ToDateTime(row["Fecha"]), gTotal))
            {
                decimal valor = gTotal;
                // For a credit gasto, the paid amount declared is what was applied in the period,
                // not the gasto total.
                if (Convert.ToBoolean(row["EsCredito"]))
                {
                    // This case arises only when EsCredito exists but the payment tables do not.
                    // The gasto then cannot be placed in a month and is discarded with its total.
                    if (!g_pag)
                    {
                        descartes.Add(new DescarteDiot(idg, folio,
                            $"El gasto {folio} es a CRÉDITO y esta base no liga sus pagos: no se sabe en qué mes se pagó. " +
                            "Declárelo en el aplicativo en el mes del pago.", gTotal));
                        continue;
                    }
                    valor = Dec(row["PagadoEnPeriodo"]);
                    // Lo pagado se lleva del neto de retenciones al total del gasto.
                    decimal brutoNc = gTotal - Dec(row["Retenciones"]);
                    // Payments settle the total net of retentions, so the paid amount is scaled
                    // back up to the gross total. Example: a total of 1,000 with 100 retained
                    // gives a net of 900, and a 900 payment becomes 900 × 1,000 / 900 = 1,000.
                    // Without retentions, the paid amount is kept as it is.
                    if (brutoNc > 0m && brutoNc < gTotal) valor = Math.Round(valor * gTotal / brutoNc, 6);
                }
                bool deduc = Convert.ToBoolean(row["Deducible"]);
                // A deductible gasto without a proveedor is discarded because it has no RFC. A
                // non-deductible one without a proveedor still enters, under the gasto concept as
                // its name.
                if (deduc && row["IdProveedor"] == DBNull.Value)
                    descartes.Add(new DescarteDiot(idg, folio,
                        $"El gasto deducible {folio} no tiene proveedor: sin su RFC no se puede declarar. " +
                        "Captúrele el proveedor en el módulo de gastos.", gTotal));
                else
                {
                // A blank category type increments sinTipo for the aviso. Its operation type then
                // comes from DiotCalculo.OperacionDeGasto with that blank value.
                string? tipo = row["TipoOperacionDiot"] == DBNull.Value ? null : row["TipoOperacionDiot"]?.ToString();
                if (string.IsNullOrWhiteSpace(tipo)) sinTipo++;
                if (!deduc) noDescontables++;
                // The breakdown uses the subtotal, IVA and total already reduced by Deuda notes.
                var d = DiotCalculo.DesglosarGasto(Dec(row["Subtotal"]), Dec(row["Iva"]), gTotal);
                if (!string.IsNullOrEmpty(d.Aviso)) avisos.Add($"Gasto {folio}: {d.Aviso}.");
                    string? gastoRfc = row["Rfc"] == DBNull.Value ? null : row["Rfc"]?.ToString();
                    string? gastoPais = row["Pais"] == DBNull.Value ? null : row["Pais"]?.ToString();
                    // The naturaleza sets two flags, one for "IS" and one for "NO", and the
                    // exclusive-use value passed with the row. The row also passes !deduc right
                    // after its "Gasto" label and leaves the pesos slot null.
                    string naturaleza = DiotCalculo.NaturalezaDeGasto(
                        row["NaturalezaIvaDiot"] == DBNull.Value ? null : row["NaturalezaIvaDiot"]?.ToString());
                    docs.Add(new CompraDiot(idg, folio,
                        gastoRfc, row["Proveedor"]?.ToString() ?? "",
                        DiotCalculo.EsExtranjero(gastoRfc, gastoPais),
                        d.Valor16, d.Valor8, d.Tasa0, d.Exento, Dec(row["IvaRetenido"]), 0m, gTotal, valor,
                        d.Iva16, d.Iva8, DiotCalculo.OperacionDeGasto(tipo), "Gasto", !deduc,
    row["Nif"] == DBNull.Value ? null : row["Nif"]?.ToString(), gastoPais, 0m, null,
                        Convert.ToDateTime(row["Fecha"]),
                        row["Uuid"] == DBNull.Value ? null : row["Uuid"]?.ToString(),
                        false, naturaleza == "IS", naturaleza == "NO",
                        row["Lugar"] == DBNull.Value ? null : row["Lugar"]?.ToString(),
                        DiotCalculo.UsoExclusivoDe(naturaleza),
                        row["ProporcionIva"] == DBNull.Value ? null : Convert.ToDecimal(row["ProporcionIva"])));
                }
            }
        }
        // Both counts cover only gastos that reached a declaration row, so one aviso reports each
        // whole group.
        if (sinTipo > 0)
            avisos.Add($"{sinTipo} gasto(s) van como «85 Otros» porque su categoría no tiene tipo de operación: elíjalo en " +
                "Categorías de gastos (02 compra de bienes, 03 servicios profesionales, 06 renta).");
        if (noDescontables > 0)
            avisos.Add($"{noDescontables} gasto(s) NO deducible(s) se declaran con su IVA como no acreditable («no cumple con " +
                "requisitos»): su IVA no se acredita, pero la operación con el tercero sí se informa.");
    }

    // =========================================================
    // NOTAS DE CRÉDITO SOBRE UN GASTO
    // =========================================================
    /// <summary>
    /// Notas de crédito de un gasto con destino Caja, Banco o Saldo: salen como
    /// devolución del gasto al que están ligadas.
    /// </summary>
    private static void LeerNotasGasto(SqlConnection cnn, SqlTransaction? trx,
        DateTime desde, DateTime hasta, List<DevolucionDiot> devs,
        List<string> avisos, Func<int, string, int?, int?, DateTime, decimal, bool> delLibro)
    {
        // Both tables are required. Notes are selected by the note's own date and only for the
        // Caja, Banco or Saldo destinations, so Deuda notes, already subtracted in LeerGastos, are
        // not reported twice.
        if (!Tabla(cnn, trx, "GastosNotasCredito") || !Tabla(cnn, trx, "Gastos")) return;

        bool conCat = Col(cnn, trx, "Gastos", "IdCategoriaGasto") && Tabla(cnn, trx, "CategoriasGastos");
        bool catOp = conCat && Col(cnn, trx, "CategoriasGastos", "TipoOperacionDiot");
        bool naturaleza = conCat && Col(cnn, trx, "CategoriasGastos", "NaturalezaIvaDiot");
        bool uuidGasto = Col(cnn, trx, "Gastos", "Uuid");
        bool retIva = Col(cnn, trx, "GastosNotasCredito", "IvaRetenido");
        var (gPais, gNif, gLug) = ColumnasExtranjero(cnn, trx, "p");

        // The gasto folio falls back to G- followed by its id when blank. RFC, country and
        // category data come from the gasto's proveedor and category, not from the note.
        using var cmd = new SqlCommand($@"
SELECT n.IdNotaGasto, n.Folio, n.Fecha, n.Subtotal, n.Iva, n.Total, NULLIF(LTRIM(RTRIM(n.Uuid)), N'') AS UuidNota,
       {(retIva ? "n.IvaRetenido" : "CAST(0 AS DECIMAL(18,2))")} AS IvaRetenidoNota,
       g.IdGasto, ISNULL(NULLIF(g.Folio, N''), CONCAT(N'G-', g.IdGasto)) AS FolioGasto, g.IdCaja, g.IdTienda, g.Fecha AS FechaGasto,
       CAST(ISNULL(g.Deducible, 0) AS BIT) AS Deducible, p.RFC AS Rfc, ISNULL(p.Nombre, N'') AS Proveedor,
       {(catOp ? "cg.TipoOperacionDiot" : "CAST(NULL AS NVARCHAR(2))")} AS TipoOperacionDiot,
       {(naturaleza ? "cg.NaturalezaIvaDiot" : "CAST(NULL AS NVARCHAR(2))")} AS NaturalezaIvaDiot,
       {(uuidGasto ? "NULLIF(LTRIM(RTRIM(g.Uuid)), N'')" : "CAST(NULL AS NVARCHAR(36))")} AS Uuid,
       {gPais} AS Pais, {gNif} AS Nif, {gLug} AS Lugar
  FROM dbo.GastosNotasCredito n
 INNER JOIN dbo.Gastos g ON g.IdGasto = n.IdGasto
  LEFT JOIN dbo.Proveedores p ON p.IdProveedor = g.IdProveedor
  {(conCat ? "LEFT JOIN dbo.CategoriasGastos cg ON cg.IdCategoriaGasto = g.IdCategoriaGasto" : "")}
 WHERE n.Activo = 1 AND n.Destino IN (N'Caja', N'Banco', N'Saldo')
   AND CAST(n.Fecha AS DATE) BETWEEN @desde AND @hasta", cnn, trx);
        Rango(cmd, desde, hasta);
        // Rows are buffered as in LeerGastos, so the reader is closed before delLibro runs.
        var res = new List<Dictionary<string, object?>>();
        using (var rd = cmd.ExecuteReader())
            while (rd.Read())
            {
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (int c = 0; c < rd.FieldCount; c++) row[rd.GetName(c)] = rd.GetValue(c);
                res.Add(row);
            }

        foreach (var row in res)
        {
            int idg = Convert.ToInt32(row["IdGasto"]);
            string folioG = row["FolioGasto"]?.ToString() ?? "";
            decimal totalG = Dec(row["Total"]);
            // The razón is resolved as for the gasto itself, with its caja, tienda and date, but a
            // resulting descarte carries the note total.
            if (!delLibro(idg, folioG,
                    row["IdCaja"] == DBNull.Value ? null : Convert.ToInt32(row["IdCaja"]),
                    row["IdTienda"] == DBNull.Value ? null : Convert.ToInt32(row["IdTienda"]),
                    Convert.ToDateTime(row["FechaGasto"]), totalG)) continue;

            string? rfc = row["Rfc"] == DBNull.Value ? null : row["Rfc"]?.ToString();
            string? pais = row["Pais"] == DBNull.Value ? null : row["Pais"]?.ToString();
            string natNc = DiotCalculo.NaturalezaDeGasto(row["NaturalezaIvaDiot"] == DBNull.Value ? null : row["NaturalezaIvaDiot"]?.ToString());
            if (natNc == "NO")
            {
                // El formato SAT no tiene fila para una devolución de lo no objeto; se
                // avisa en vez de meterla con un tipo cualquiera.
                avisos.Add($"La nota de crédito {row["Folio"]} es de un gasto NO OBJETO del IVA: el formato no tiene " +
                    "devoluciones de lo no objeto; si hace falta, corríjalo en el aplicativo.");
                continue;
            }
            // The note's own subtotal, IVA and total are broken down by rate, in the same way as a
            // gasto.
            var d = DiotCalculo.DesglosarGasto(Dec(row["Subtotal"]), Dec(row["Iva"]), totalG);
            string? tipo = row["TipoOperacionDiot"] == DBNull.Value ? null : row["TipoOperacionDiot"]?.ToString();
            // The row is keyed by the note id and folio and carries both the gasto UUID and the
            // note UUID. It flags "IS" naturaleza and non-deductible gastos and includes the
            // note's withheld IVA.
            devs.Add(new DevolucionDiot(Convert.ToInt32(row["IdNotaGasto"]), row["Folio"]?.ToString() ?? "",
                rfc, row["Proveedor"]?.ToString() ?? "",
                d.Valor16, d.Valor8, d.Iva16, d.Iva8, DiotCalculo.OperacionDeGasto(tipo),
                DiotCalculo.EsExtranjero(rfc, pais),
                row["Nif"] == DBNull.Value ? null : row["Nif"]?.ToString(), pais,
                Convert.ToDateTime(row["Fecha"]),
                row["Uuid"] == DBNull.Value ? null : row["Uuid"]?.ToString(),
                row["UuidNota"] == DBNull.Value ? null : row["UuidNota"]?.ToString(), "Nota de crédito del gasto", false,
                row["Lugar"] == DBNull.Value ? null : row["Lugar"]?.ToString(), natNc == "IS",
                !Convert.ToBoolean(row["Deducible"]),
                DiotCalculo.UsoExclusivoDe(natNc),
                Dec(row["IvaRetenidoNota"])));
        }
    }

    /// <summary>
    /// Adds to an existing key or creates it: with d[7] = 100, Sumar(d, 7, 50) leaves 150, and with
    /// no key 7 it stores 50.
    /// </summary>
    private static void Sumar(Dictionary<int, decimal> d, int k, decimal v)
        => d[k] = d.TryGetValue(k, out var a) ? a + v : v;

    /// <summary>
    /// Both bounds are sent as SQL dates without a time. Every query here compares CAST(... AS
    /// DATE) with BETWEEN, so both ends are inclusive: 1 to 31 March covers all of the 31st.
    /// </summary>
    private static void Rango(SqlCommand cmd, DateTime desde, DateTime hasta)
    {
        cmd.Parameters.Add("@desde", System.Data.SqlDbType.Date).Value = desde.Date;
        cmd.Parameters.Add("@hasta", System.Data.SqlDbType.Date).Value = hasta.Date;
    }

    /// <summary>
    /// OBJECT_ID with type U finds only a user table in the dbo schema, and a null scalar counts as
    /// absent.
    /// </summary>
    private static bool Tabla(SqlConnection cnn, SqlTransaction? trx, string tabla)
    {
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID('dbo." + tabla + "','U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>
    /// COL_LENGTH returns NULL when either the table or the column is missing, so this also reports
    /// false when the table is absent.
    /// </summary>
    private static bool Col(SqlConnection cnn, SqlTransaction? trx, string tabla, string columna)
    {
        using var cmd = new SqlCommand(
            $"SELECT CASE WHEN COL_LENGTH('dbo.{tabla}','{columna}') IS NULL THEN 0 ELSE 1 END", cnn, trx);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>
    /// DBNull and null both read as zero, so empty sums and outer-join gaps never throw here.
    /// </summary>
    private static decimal Dec(object? o) => o == DBNull.Value || o == null ? 0m : Convert.ToDecimal(o);

    /// <summary>
    /// Explica por qué la DIOT del periodo salió vacía: sin tabla de pagos a proveedores,
    /// sin pagos en el periodo o con proveedores sin RFC.
    /// </summary>
    public static string PorQueVacio(DateTime desde, DateTime hasta)
    {
        // The checks run in order, and the first one that explains the empty result returns. The
        // order is: no payments table, then no payments in the period (with or without any at
        // all), then proveedores without RFC, then a generic message pointing to the descartes.
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            // Local helper that binds the period to a count query on the shared connection. A null
            // scalar counts as zero.
            int Cuenta(string sql)
            {
                using var c = new SqlCommand(sql, cnn);
                Rango(c, desde, hasta);
                return Convert.ToInt32(c.ExecuteScalar() ?? 0);
            }
            if (!Tabla(cnn, null, "PagosProveedores"))
                return "Esta base no tiene el módulo de pagos a proveedores, y la DIOT declara lo PAGADO: sin él no hay de dónde sacarla.";

            // When the Cancelado column exists, cancelled payments are left out of every count
            // below.
            string canc = Col(cnn, null, "PagosProveedores", "Cancelado") ? " AND ISNULL(p.Cancelado, 0) = 0" : "";
            int enPeriodo = Cuenta($@"
SELECT COUNT(*) FROM dbo.PagosProveedores p
 WHERE CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta{canc}");
            if (enPeriodo == 0)
            {
                // With no payment in the period, the whole table is checked. If there are none at
                // all, one message returns; otherwise the first and last payment dates are added
                // to help pick the right period.
                int alGuna = 0;
                using (var c = new SqlCommand("SELECT COUNT(*) FROM dbo.PagosProveedores p WHERE 1=1" + canc, cnn))
                    alGuna = Convert.ToInt32(c.ExecuteScalar() ?? 0);
                if (alGuna == 0)
                    return $"La DIOT declara lo que se les PAGÓ a los proveedores, y en esta base no hay ningún pago " +
                        $"a proveedor capturado todavía.\n\nLa compra a crédito no entra a la DIOT hasta que se paga: " +
                        $"el IVA se acredita por flujo de efectivo. Capture los pagos en Compras → Pagos a proveedores.";
                string rango = "";
                // The same cancelled filter applies here. An empty MIN leaves the range text
                // empty.
                using (var c = new SqlCommand("SELECT MIN(CAST(p.Fecha AS DATE)), MAX(CAST(p.Fecha AS DATE))\r\n                             FROM dbo.PagosProveedores p WHERE 1=1" + canc, cnn))
                using (var rd = c.ExecuteReader())
                    if (rd.Read() && rd[0] != DBNull.Value)
                        rango = $" Los pagos capturados van del {Convert.ToDateTime(rd[0]):dd/MM/yyyy} " +
                            $"al {Convert.ToDateTime(rd[1]):dd/MM/yyyy}.";
                return $"No hay pagos a proveedores entre el {desde:dd/MM/yyyy} y el {hasta:dd/MM/yyyy}, " +
                    $"así que no hay nada que declarar en ese periodo.{rango}";
            }

            // Counts the distinct proveedores paid in the period that are missing from Proveedores
            // or have a blank RFC. Any such proveedor returns this explanation.
            if (Tabla(cnn, null, "Proveedores") && Col(cnn, null, "Proveedores", "RFC"))
            {
                int sRFC = Cuenta($@"
SELECT COUNT(DISTINCT p.IdProveedor) FROM dbo.PagosProveedores p
  LEFT JOIN dbo.Proveedores v ON v.IdProveedor = p.IdProveedor
 WHERE CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta{canc}
   AND (v.IdProveedor IS NULL OR LTRIM(RTRIM(ISNULL(v.RFC, N''))) = N'')");
                if (sRFC > 0)
                    return $"Hubo {enPeriodo} pago(s) a proveedores en el periodo, pero {sRFC} proveedor(es) " +
                        $"NO tienen RFC capturado, y sin RFC la DIOT no los puede declarar.\n\n" +
                        $"Captúrelo en Catálogos → Proveedores. El SAT rechaza el archivo con un RFC vacío, así que " +
                        $"esos pagos quedan fuera hasta que el dato esté.";
            }
            // Reached when payments exist and every paid proveedor has an RFC, or when the RFC
            // column cannot be checked.
            return $"Hubo {enPeriodo} pago(s) a proveedores en el periodo y ninguno llegó al renglón de la " +
                $"declaración. El detalle de «QUEDARON FUERA» dice por qué, uno por uno.";
        }
        catch (Exception ex)
        {
            // Failures are logged as a warning and explained in the returned text rather than
            // thrown.
            AppLogger.Warn("[ContabilidadDiotService.PorQueVacio] " + ex.Message, null);
            return "La DIOT salió vacía y no se pudo averiguar por qué (falla al leer los pagos a proveedores): " +
                "no significa que el periodo no tenga pagos. Vuelva a consultar. " + ex.Message;
        }
    }
}
