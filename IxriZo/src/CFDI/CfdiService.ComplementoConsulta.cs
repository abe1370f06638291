/*
 * Reads one saved payments CFDI and turns it into a ComplementoGuardado for a read-only screen. It
 * builds two parallel outputs: editable payment inputs (Pagos) and viewer rows with balances
 * (Renglones). The work runs on one shared SqlConnection: first the header from PagosCFDI, then
 * the invoice rows from PagosCFDIDetalle, then the deposits from PagosCFDIPago. Each query first
 * asks sys.columns which columns exist and puts SQL defaults in place of missing ones, so older
 * schemas still load. Any failure is logged and returned in Error instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.CFDI;

/// <summary>
/// Lectura de un CFDI de Pagos YA GUARDADO (con sus cabeceras y renglones) para poder
/// consultarlo, cancelarlo o re-guardarlo desde otra pantalla en modo lectura.
/// </summary>
internal sealed partial class CfdiService
{
    /// <summary>
    /// Lee un complemento de pagos ya guardado (cabecera + pagos/depósitos + renglones de
    /// facturas relacionadas) para mostrarlo o manipularlo en modo de sólo lectura.
    /// </summary>
    internal static ComplementoGuardado LeerComplementoGuardado(int idPagoCfdi)
    {
        // Ids of zero or less return an error result without opening a connection.
        if (idPagoCfdi <= 0) { return new ComplementoGuardado { Error = "Id de complemento inválido." }; }

        // Any exception below, including conversion failures on unexpected data, is caught at the
        // end, logged and returned as Error, so callers check Error rather than catching.
        try
        {
            // The one connection is passed to every helper. Each reader is disposed before the
            // next command runs on it, which keeps the sequential reads on a single connection
            // working.
            using var cnn = SqlConnectionFactory.OpenNew();

            // Conservador ante una BD vieja: cada columna se lee sólo si existe.
            var colsPago = ColumnasDe(cnn, "PagosCFDI");
            // The column set is case-insensitive (see ColumnasDe), so a column spelled "folio"
            // also counts as present.
            bool HayColPago(string columna) => colsPago.Contains(columna);
            // Folio falls back to the IdPagoCFDI text when the column is missing or NULL. For
            // example, a NULL Folio on id 57 yields "57".
            var exFolio    = HayColPago("Folio")          ? "ISNULL(CONVERT(NVARCHAR(30), p.Folio), CONVERT(NVARCHAR(30), p.IdPagoCFDI))"
                                                          : "CONVERT(NVARCHAR(30), p.IdPagoCFDI)";
            var exSerie    = HayColPago("Serie")          ? "ISNULL(p.Serie,'')" : "''";
            // FechaComprobante falls back to FechaPago. FechaPago in turn falls back to this
            // expression in the SELECT, so each date covers for the other.
            var exFComp    = HayColPago("FechaComprobante") ? "ISNULL(p.FechaComprobante, p.FechaPago)" : "p.FechaPago";
            var exUuid     = HayColPago("UUID")           ? "ISNULL(p.UUID,'')" : "''";
            var exFTim     = HayColPago("FechaTimbrado")  ? "p.FechaTimbrado" : "NULL";
            // A missing Cancelada column reads as a typed BIT 0, so Convert.ToBoolean below still
            // gets a boolean.
            var exCanc     = HayColPago("Cancelada")      ? "ISNULL(p.Cancelada,0)" : "CAST(0 AS BIT)";
            var exEstCanc  = HayColPago("EstatusCancelacion") ? "ISNULL(p.EstatusCancelacion,'')" : "''";
            var exIdForma  = HayColPago("IdFormaPago")        ? "ISNULL(p.IdFormaPago,0)" : "0";
            var exMoneda   = HayColPago("Moneda")             ? "ISNULL(p.Moneda,'MXN')" : "'MXN'";
            // Exchange rate defaults to 1, cast to the same decimal type so the column type does
            // not depend on the schema.
            var exTc       = HayColPago("TipoCambioP")        ? "ISNULL(p.TipoCambioP,1)" : "CAST(1 AS DECIMAL(18,6))";
            var exNumOper  = HayColPago("NumOperacion")       ? "ISNULL(p.NumOperacion,'')" : "''";
            var exRfcEmOrd = HayColPago("RfcEmisorCtaOrd")    ? "ISNULL(p.RfcEmisorCtaOrd,'')" : "''";
            var exNomBcoOrd= HayColPago("NomBancoOrdExt")     ? "ISNULL(p.NomBancoOrdExt,'')" : "''";
            var exCtaOrd   = HayColPago("CtaOrdenante")       ? "ISNULL(p.CtaOrdenante,'')" : "''";
            var exRfcEmBen = HayColPago("RfcEmisorCtaBen")    ? "ISNULL(p.RfcEmisorCtaBen,'')" : "''";
            var exCtaBen   = HayColPago("CtaBeneficiario")    ? "ISNULL(p.CtaBeneficiario,'')" : "''";

            // LEFT JOINs keep the header row even when the invoice or client is gone. In that case
            // IdCliente comes back as 0 and Cliente as empty, which triggers the client fallback
            // further down.
            var sqlCab = $@"
SELECT TOP 1
    p.IdPagoCFDI,
    ISNULL(p.IdFactura,0)      AS IdFactura,
    {exFolio}                 AS Folio,
    {exSerie}                 AS Serie,
    {exFComp}             AS FechaComprobante,
    ISNULL(p.FechaPago, {exFComp}) AS FechaPago,
    ISNULL(p.Monto,0)          AS Monto,
    ISNULL(p.FormaPago,'')     AS FormaPago,
    {exUuid}                  AS UUID,
    {exFTim}         AS FechaTimbrado,
    ISNULL(p.Estatus,'')       AS Estatus,
    {exCanc}             AS Cancelada,
    {exEstCanc}           AS EstatusCancelacion,
    {exIdForma}              AS IdFormaPago,
    {exMoneda}                AS Moneda,
    {exTc}            AS TipoCambio,
    {exNumOper}                 AS NumOperacion,
    {exRfcEmOrd}                AS RfcEmisorCtaOrd,
    {exNomBcoOrd}                 AS NomBancoOrdExt,
    {exCtaOrd}                AS CtaOrdenante,
    {exRfcEmBen}                AS RfcEmisorCtaBen,
    {exCtaBen}                AS CtaBeneficiario,
    ISNULL(f.IdCliente,0)      AS IdCliente,
    ISNULL(c.Nombre,'')        AS Cliente
FROM dbo.PagosCFDI p
LEFT JOIN dbo.Facturas f ON f.IdFactura = p.IdFactura
LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente
WHERE p.IdPagoCFDI = @id";

            // Declared outside the using block so the values outlive the reader and command that
            // produce them.
            int idFacturaCab; string folio, serie; DateTime fechaComprobante, fechaPagoCab; decimal monto; string formaPagoCab;
            string uuid, estatus, estatusCanc, moneda, cliente; bool cancelada;
            int idFormaPago, idCliente; DateTime? fechaTimbrado; decimal tipoCambio;
            DatosBancariosPago cabBan;

            using (var cmd = new SqlCommand(sqlCab, cnn))
            {
                cmd.Parameters.AddWithValue("@id", idPagoCfdi);
                using var dr = cmd.ExecuteReader();
                // A missing header is reported as an error naming the id. The using declarations
                // dispose the reader, command and connection on this early return.
                if (!dr.Read()) return new ComplementoGuardado { Error = $"No existe el complemento de pago {idPagoCfdi}." };

                // Plain Convert calls are enough for most columns because the SQL already replaced
                // NULLs with 0, '' or defaults.
                idFacturaCab     = Convert.ToInt32(dr["IdFactura"]);
                folio            = dr["Folio"]?.ToString() ?? idPagoCfdi.ToString();
                serie            = dr["Serie"]?.ToString() ?? string.Empty;
                fechaComprobante = Convert.ToDateTime(dr["FechaComprobante"]);
                fechaPagoCab     = Convert.ToDateTime(dr["FechaPago"]);
                monto            = Convert.ToDecimal(dr["Monto"]);
                formaPagoCab     = dr["FormaPago"]?.ToString() ?? string.Empty;
                uuid             = dr["UUID"]?.ToString() ?? string.Empty;
                // FechaTimbrado is the one header column not coalesced in SQL, so it is checked
                // against DBNull and kept as null.
                fechaTimbrado    = dr["FechaTimbrado"] != DBNull.Value ? Convert.ToDateTime(dr["FechaTimbrado"]) : (DateTime?)null;
                estatus          = dr["Estatus"]?.ToString() ?? string.Empty;
                cancelada        = dr["Cancelada"] != DBNull.Value && Convert.ToBoolean(dr["Cancelada"]);
                estatusCanc      = dr["EstatusCancelacion"]?.ToString() ?? string.Empty;
                idFormaPago      = Convert.ToInt32(dr["IdFormaPago"]);
                moneda           = dr["Moneda"]?.ToString() ?? "MXN";
                tipoCambio       = Convert.ToDecimal(dr["TipoCambio"]);
                idCliente        = Convert.ToInt32(dr["IdCliente"]);
                cliente          = dr["Cliente"]?.ToString() ?? string.Empty;
                // Header bank data is used only when the complement has no rows in PagosCFDIPago.
                cabBan = new DatosBancariosPago
                {
                    NumOperacion = dr["NumOperacion"]?.ToString() ?? string.Empty,
                    RfcEmisorCtaOrd = dr["RfcEmisorCtaOrd"]?.ToString() ?? string.Empty,
                    NomBancoOrdExt = dr["NomBancoOrdExt"]?.ToString() ?? string.Empty,
                    CtaOrdenante = dr["CtaOrdenante"]?.ToString() ?? string.Empty,
                    RfcEmisorCtaBen = dr["RfcEmisorCtaBen"]?.ToString() ?? string.Empty,
                    CtaBeneficiario = dr["CtaBeneficiario"]?.ToString() ?? string.Empty
                };
            }

            // Renglones del complemento: cada uno con su parcialidad y saldos.
            var filas = LeerDetalleComplemento(cnn, idPagoCfdi);

            // Depósitos del complemento (multi-pago). Si existen, son la fuente: cada depósito con su
            // forma, fecha y bancarios, y sus renglones de factura por IdPagoCFDIPago.
            var lsPagosComp = LeerPagosComplementoGuardado(cnn, idPagoCfdi);

            // Fallback: si la cabecera no trae IdCliente se obtiene de la factura.
            if (idCliente <= 0 && filas.Count > 0)
            {
                // Only the first detail row's invoice is consulted. This runs only when the header
                // had no client and at least one row exists.
                var datosCliente = LeerClienteDeFactura(cnn, filas[0].IdFactura);
                idCliente = datosCliente.Item1;
                cliente = datosCliente.Item2;
            }

            // Pagos and Renglones are filled together in both branches, so each viewer row carries
            // the order number of the payment it belongs to.
            var lsPagos = new List<ComplementoPagoInput>();
            var lsRenglones = new List<ComplementoRenglonAmparado>();

            // Deposit rows, when present, take priority. Otherwise a single payment is rebuilt
            // from the header.
            if (lsPagosComp.Count > 0)
            {
                // Tracks which detail rows were assigned to some deposit so the leftovers can be
                // found afterwards.
                var consumidas = new HashSet<FilaDetalleComplemento>();
                foreach (var fp in lsPagosComp)
                {
                    // Rows are matched to a deposit by IdPagoCFDIPago. Rows read without that
                    // column carry 0 and match no deposit.
                    var det = filas.Where(d => d.IdPagoCFDIPago == fp.IdPagoCFDIPago).ToList();
                    // Tolerante a datos mal amarrados: un solo depósito sin renglones por id -> usa todos.
                    if (det.Count == 0 && lsPagosComp.Count == 1) { det = filas; }

                    // Per-deposit defaults: a form id of 0 takes the header's, blank currency
                    // becomes MXN, and a rate of 0 or less becomes 1. For example, a deposit with
                    // TipoCambio 0 ends up with 1.
                    lsPagos.Add(new ComplementoPagoInput
                    {
                        OrdenCaptura    = fp.Orden,
                        FechaPago       = fp.FechaPago,
                        FormaPago       = fp.FormaPago,
                        IdFormaPago     = fp.IdFormaPago > 0 ? fp.IdFormaPago : idFormaPago,
                        Moneda          = string.IsNullOrWhiteSpace(fp.Moneda) ? "MXN" : fp.Moneda,
                        TipoCambio      = fp.TipoCambio > 0 ? fp.TipoCambio : 1,
                        NumOperacion    = fp.Bancarios.NumOperacion,
                        RfcEmisorCtaOrd = fp.Bancarios.RfcEmisorCtaOrd,
                        NomBancoOrdExt  = fp.Bancarios.NomBancoOrdExt,
                        CtaOrdenante    = fp.Bancarios.CtaOrdenante,
                        RfcEmisorCtaBen = fp.Bancarios.RfcEmisorCtaBen,
                        CtaBeneficiario = fp.Bancarios.CtaBeneficiario,
                        Facturas        = det.Select(d => new ComplementoFacturaInput { IdFactura = d.IdFactura, Monto = d.Monto }).ToList()
                    });
                    // Each matched row becomes a viewer row with this deposit's order, date and
                    // form, and is marked as used.
                    foreach (var d in det)
                    {
                        lsRenglones.Add(RenglonDe(fp.Orden, fp.FechaPago, fp.FormaPago, d));
                        consumidas.Add(d);
                    }
                }
                // Renglones sin depósito asignado (no debería pasar) -> al orden 0.
                foreach (var huerfano in filas.Where(d => !consumidas.Contains(d)))
                {
                    // Leftover rows still appear with order 0 and the header's date and form. For
                    // example, with two deposits, a row whose IdPagoCFDIPago is 0 lands here.
                    lsRenglones.Add(RenglonDe(0, fechaPagoCab, formaPagoCab, huerfano));
                }
            }
            else
            {
                // With no deposits, the detail rows are used as they are. If there are none
                // either, one synthetic row is built from the header invoice and total, with
                // parcialidad and balances at 0.
                var facturas = filas.Count > 0
                    ? filas
                    : new List<FilaDetalleComplemento> { new() { IdFactura = idFacturaCab, Monto = monto, NumParcialidad = 0, ImpSaldoAnt = 0, ImpSaldoInsoluto = 0, FolioFactura = LeerFolioFactura(cnn, idFacturaCab) } };

                // The payment input keeps only invoice and amount per row; balances go only to the
                // viewer rows.
                var det = new List<ComplementoFacturaInput>();
                foreach (var f in facturas) { det.Add(new ComplementoFacturaInput { IdFactura = f.IdFactura, Monto = f.Monto }); }
                // The single rebuilt payment always takes order 1, matching the order given to its
                // viewer rows below.
                lsPagos.Add(new ComplementoPagoInput
                {
                    OrdenCaptura    = 1,
                    FechaPago       = fechaPagoCab,
                    FormaPago       = formaPagoCab,
                    IdFormaPago     = idFormaPago,
                    Moneda          = moneda,
                    TipoCambio      = tipoCambio > 0 ? tipoCambio : 1,
                    NumOperacion    = cabBan.NumOperacion,
                    RfcEmisorCtaOrd = cabBan.RfcEmisorCtaOrd,
                    NomBancoOrdExt  = cabBan.NomBancoOrdExt,
                    CtaOrdenante    = cabBan.CtaOrdenante,
                    RfcEmisorCtaBen = cabBan.RfcEmisorCtaBen,
                    CtaBeneficiario = cabBan.CtaBeneficiario,
                    Facturas        = det
                });
                // Every viewer row gets order 1 and the header's date and form.
                foreach (var d in facturas)
                {
                    lsRenglones.Add(RenglonDe(1, fechaPagoCab, formaPagoCab, d));
                }
            }

            // MontoTotal is the header Monto as stored, not a sum of deposits or rows.
            return new ComplementoGuardado
            {
                IdPagoCfdi          = idPagoCfdi,
                IdCliente           = idCliente,
                ClienteNombre       = cliente,
                Serie               = serie,
                Folio               = folio,
                FechaComprobante    = fechaComprobante,
                Uuid                = uuid,
                FechaTimbrado       = fechaTimbrado,
                Estatus             = estatus,
                Cancelada           = cancelada,
                EstatusCancelacion  = estatusCanc,
                MontoTotal          = monto,
                Pagos               = lsPagos,
                Renglones           = lsRenglones
            };
        }
        catch (Exception ex)
        {
            // The log entry carries the id. The caller gets only the message text.
            AppLogger.Error($"[CfdiService.LeerComplementoGuardado] Complemento {idPagoCfdi}.", ex);
            return new ComplementoGuardado { Error = ex.Message };
        }
    }

    /// <summary>Convierte un renglón leído a la forma que usa el visor (con sus saldos).</summary>
    private static ComplementoRenglonAmparado RenglonDe(int orden, DateTime fecha, string forma, FilaDetalleComplemento d)
        => new()
        {
            OrdenPago          = orden,
            FechaPago          = fecha,
            FormaPago          = forma,
            IdFactura          = d.IdFactura,
            FolioFactura       = d.FolioFactura,
            NumParcialidad     = d.NumParcialidad,
            ImpSaldoAnt        = d.ImpSaldoAnt,
            ImpPagado          = d.Monto,
            ImpSaldoInsoluto   = d.ImpSaldoInsoluto
        };

    /// <summary>Lee los depósitos del complemento dbo.PagosCFDIPago.</summary>
    private static List<FilaPagoComplemento> LeerPagosComplementoGuardado(SqlConnection cnn, int idPagoCfdi)
    {
        // An empty list tells the caller to use the header-only branch.
        var lista = new List<FilaPagoComplemento>();
        var cols = ColumnasDe(cnn, "PagosCFDIPago");
        // ColumnasDe returns no columns when the table does not exist, so nothing is queried.
        if (cols.Count == 0) return lista;

        // IdFormaPago is the only optional column here; every other selected column is expected to
        // exist.
        string exFormaPago = cols.Contains("IdFormaPago") ? "ISNULL(IdFormaPago,0)" : "0";

        // {0} is filled by string.Format with the IdFormaPago expression. The text has no other
        // braces, so Format touches nothing else.
        const string sql = @"
SELECT IdPagoCFDIPago, Orden, FechaPago, ISNULL(FormaPago,'') AS FormaPago,
       {0}                AS IdFormaPago,
       ISNULL(Moneda,'MXN')         AS Moneda,
       ISNULL(TipoCambio,1)         AS TipoCambio,
       ISNULL(Monto,0)              AS Monto,
       ISNULL(NumOperacion,'')      AS NumOperacion,
       ISNULL(RfcEmisorCtaOrd,'')   AS RfcEmisorCtaOrd,
       ISNULL(NomBancoOrdExt,'')    AS NomBancoOrdExt,
       ISNULL(CtaOrdenante,'')      AS CtaOrdenante,
       ISNULL(RfcEmisorCtaBen,'')   AS RfcEmisorCtaBen,
       ISNULL(CtaBeneficiario,'')   AS CtaBeneficiario
FROM dbo.PagosCFDIPago
WHERE IdPagoCFDI = @id
ORDER BY Orden, IdPagoCFDIPago";

        // The id stays a parameter; only the column expression is spliced into the text.
        using var cmd = new SqlCommand(string.Format(sql, exFormaPago), cnn);
        cmd.Parameters.AddWithValue("@id", idPagoCfdi);
        using var dr = cmd.ExecuteReader();
        // n is the 1-based position of the row in the Orden, IdPagoCFDIPago sort.
        int n = 0;
        while (dr.Read())
        {
            n++;
            // An Orden of 0 or less is replaced by the row's position. For example, a third row
            // stored with Orden 0 gets 3.
            int ordenLeido = Convert.ToInt32(dr["Orden"]);
            lista.Add(new FilaPagoComplemento
            {
                IdPagoCFDIPago  = Convert.ToInt32(dr["IdPagoCFDIPago"]),
                Orden           = ordenLeido > 0 ? ordenLeido : n,
                FechaPago       = Convert.ToDateTime(dr["FechaPago"]),
                FormaPago       = dr["FormaPago"]?.ToString() ?? string.Empty,
                IdFormaPago     = Convert.ToInt32(dr["IdFormaPago"]),
                Moneda          = dr["Moneda"]?.ToString() ?? "MXN",
                TipoCambio      = Convert.ToDecimal(dr["TipoCambio"]),
                Monto           = Convert.ToDecimal(dr["Monto"]),
                Bancarios       = new DatosBancariosPago
                {
                    NumOperacion    = dr["NumOperacion"]?.ToString() ?? string.Empty,
                    RfcEmisorCtaOrd = dr["RfcEmisorCtaOrd"]?.ToString() ?? string.Empty,
                    NomBancoOrdExt  = dr["NomBancoOrdExt"]?.ToString() ?? string.Empty,
                    CtaOrdenante    = dr["CtaOrdenante"]?.ToString() ?? string.Empty,
                    RfcEmisorCtaBen = dr["RfcEmisorCtaBen"]?.ToString() ?? string.Empty,
                    CtaBeneficiario = dr["CtaBeneficiario"]?.ToString() ?? string.Empty
                }
            });
        }
        return lista;
    }

    /// <summary>
    /// Renglones de facturas amparadas del complemento. Tolera PagosCFDIDetalle viejo: lee
    /// cada columna sólo si existe y deja el resto en cero.
    /// </summary>
    private static List<FilaDetalleComplemento> LeerDetalleComplemento(SqlConnection cnn, int idPagoCfdi)
    {
        // An empty list leads the caller to rows from deposits only or to the synthetic header
        // row.
        var lista = new List<FilaDetalleComplemento>();
        var cols = ColumnasDe(cnn, "PagosCFDIDetalle");
        // Stops here when PagosCFDIDetalle does not exist.
        if (cols.Count == 0) return lista;

        // Without IdPagoCFDIPago every row reads 0. With several deposits those rows end up as
        // leftovers; with one deposit they are all attached to it.
        string exPagoId       = cols.Contains("IdPagoCFDIPago")    ? "ISNULL(d.IdPagoCFDIPago,0)"    : "0";
        string exNumParcial   = cols.Contains("NumParcialidad")    ? "ISNULL(d.NumParcialidad,0)"    : "0";
        // Missing balance columns come back as typed decimal zeros, so Convert.ToDecimal works
        // either way.
        string exSaldoAnt     = cols.Contains("ImpSaldoAnt")       ? "ISNULL(d.ImpSaldoAnt,0)"       : "CAST(0 AS DECIMAL(18,2))";
        string exSaldoInsol   = cols.Contains("ImpSaldoInsoluto")  ? "ISNULL(d.ImpSaldoInsoluto,0)"  : "CAST(0 AS DECIMAL(18,2))";
        // Serie is checked on Facturas separately, since the invoice table may also be older.
        var colsFactura = ColumnasDe(cnn, "Facturas");
        string exSerieFact    = colsFactura.Contains("Serie")      ? "ISNULL(f.Serie,'')"             : "''";

        // FolioFactura is Serie followed by Folio text. For example, Serie "A" and Folio 120 give
        // "A120". CONCAT and ISNULL turn a missing invoice from the LEFT JOIN into an empty
        // string. Rows come back in IdPagoCFDIDetalle order.
        string sql = $@"
SELECT d.IdFactura,
       CONCAT({exSerieFact}, ISNULL(CONVERT(NVARCHAR(30), f.Folio),'')) AS FolioFactura,
       ISNULL(d.Monto,0) AS Monto,
       {exPagoId}      AS IdPagoCFDIPago,
       {exNumParcial}      AS NumParcialidad,
       {exSaldoAnt}  AS ImpSaldoAnt,
       {exSaldoInsol}  AS ImpSaldoInsoluto
FROM dbo.PagosCFDIDetalle d
LEFT JOIN dbo.Facturas f ON f.IdFactura = d.IdFactura
WHERE d.IdPagoCFDI = @id
ORDER BY d.IdPagoCFDIDetalle";

        using var cmd = new SqlCommand(sql, cnn);
        cmd.Parameters.AddWithValue("@id", idPagoCfdi);
        using var dr = cmd.ExecuteReader();
        // Every converted column was coalesced in SQL, so none of these reads meets DBNull.
        while (dr.Read())
        {
            lista.Add(new FilaDetalleComplemento
            {
                IdFactura        = Convert.ToInt32(dr["IdFactura"]),
                FolioFactura     = dr["FolioFactura"]?.ToString() ?? string.Empty,
                Monto            = Convert.ToDecimal(dr["Monto"]),
                IdPagoCFDIPago   = Convert.ToInt32(dr["IdPagoCFDIPago"]),
                NumParcialidad   = Convert.ToInt32(dr["NumParcialidad"]),
                ImpSaldoAnt      = Convert.ToDecimal(dr["ImpSaldoAnt"]),
                ImpSaldoInsoluto = Convert.ToDecimal(dr["ImpSaldoInsoluto"])
            });
        }
        return lista;
    }

    /// <summary>Obtiene (IdCliente, Nombre) de una factura. Es el fallback cuando la cabecera del complemento no trae cliente.</summary>
    private static (int IdCliente, string Nombre) LeerClienteDeFactura(SqlConnection cnn, int idFactura)
    {
        // The client is LEFT JOINed, so an invoice without a client still returns its IdCliente,
        // with an empty name.
        const string sql = @"
SELECT TOP 1 ISNULL(f.IdCliente,0) AS IdCliente, ISNULL(c.Nombre,'') AS Nombre
FROM dbo.Facturas f
LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente
WHERE f.IdFactura = @id";
        using var cmd = new SqlCommand(sql, cnn);
        cmd.Parameters.AddWithValue("@id", idFactura);
        using var dr = cmd.ExecuteReader();
        // No invoice row gives (0, empty), which leaves the result without a client.
        return dr.Read() ? (Convert.ToInt32(dr["IdCliente"]), dr["Nombre"]?.ToString() ?? string.Empty) : (0, string.Empty);
    }

    /// <summary>Folio visible de una factura (Serie+Folio) para el visor cuando la línea solo trae IdFactura.</summary>
    private static string LeerFolioFactura(SqlConnection cnn, int idFactura)
    {
        // The synthetic header row can carry IdFactura 0. That case returns empty without
        // querying.
        if (idFactura <= 0) return string.Empty;
        var cols = ColumnasDe(cnn, "Facturas");
        string exSerieFact = cols.Contains("Serie") ? "ISNULL(f.Serie,'')" : "''";
        // Uses the same Serie+Folio expression as LeerDetalleComplemento, so folios look the same
        // on both paths.
        using var cmd = new SqlCommand($"SELECT TOP 1 CONCAT({exSerieFact}, ISNULL(CONVERT(NVARCHAR(30), f.Folio),'')) FROM dbo.Facturas f WHERE f.IdFactura = @id", cnn);
        cmd.Parameters.AddWithValue("@id", idFactura);
        // ExecuteScalar gives null when no invoice matches, which becomes an empty string.
        return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
    }

    /// <summary>Columnas existentes de una tabla (conservador con BD viejas).</summary>
    private static HashSet<string> ColumnasDe(SqlConnection cnn, string tabla)
    {
        // Case-insensitive, so Contains matches column names whatever their casing in the catalog.
        var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = new SqlCommand(
            "SELECT c.name FROM sys.columns c WHERE c.object_id = OBJECT_ID(@obj, 'U')", cnn);
        // The dbo schema is always prefixed, matching the dbo-qualified names in the queries.
        cmd.Parameters.AddWithValue("@obj", "dbo." + tabla);
        using var dr = cmd.ExecuteReader();
        while (dr.Read()) { cols.Add(dr.GetString(0)); }
        return cols;
    }
}
