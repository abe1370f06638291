/*
 * Finds out which payment-CFDI tables and columns exist in the database and builds one SELECT over
 * payment complements that fits them. Detectar probes each object with OBJECT_ID or COL_LENGTH on
 * the caller's connection and transaction and returns the flags as an Esquema. Construir takes
 * that Esquema, a date filter fragment and an optional store-filter callback. For each missing
 * column it puts in a constant of the same type, so the result always has the same column names.
 * Call Detectar before Construir, because Construir never checks the database itself. When
 * PagosCFDI or its IdFactura column is missing, Construir returns an empty string instead of SQL.
 */
using System;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using IxriZo.Consultas;

namespace IxriZo.CFDI;

/// <summary>
/// Consulta reutilizable de líneas de CFDI de pago (complementos).
///
/// Devuelve cada complemento con las facturas que ampara, sus UUID y los
/// tickets ligados a esas facturas, para que la pestaña "Complementos" del
/// historial y otros reportes partan de la misma consulta.
/// </summary>
internal static class ComplementosConsultaSql
{
    /// <summary>
    /// Each flag is true only when its table or column was found. A column flag is false whenever
    /// its table flag is false.
    /// </summary>
    internal sealed class Esquema
    {
        public bool PagosCfdi { get; init; }
        public bool Uuid { get; init; }
        public bool EstatusSat { get; init; }
        public bool FechaTimbrado { get; init; }
        public bool Folio { get; init; }
        public bool Monto { get; init; }
        public bool FormaPago { get; init; }
        public bool Moneda { get; init; }
        public bool Estatus { get; init; }
        public bool Cancelada { get; init; }
        public bool EstatusCancelacion { get; init; }
        public bool FechaCancelacion { get; init; }
        public bool Detalle { get; init; }
        public bool Facturas { get; init; }
        public bool FacturasSerie { get; init; }
        public bool FacturasUuid { get; init; }

        /// <summary>Las vías de la liga factura-ticket que existen en la base.</summary>
        public Cobranza.FacturaVentaLiga.Vias Vias { get; init; }
        public bool Ventas { get; init; }
        public bool VentasFolio { get; init; }
        public bool FacturasTienda { get; init; }
        public bool VentasTienda { get; init; }
    }

    internal static Esquema Detectar(SqlConnection cnn, SqlTransaction? trx = null)
    {
        // PagosCfdi needs the IdFactura column as well as the table, because the Facturas join and
        // the amparo helpers read p.IdFactura.
        bool hayPagos     = Tabla("PagosCFDI") && Columna("PagosCFDI", "IdFactura");
        bool hayFacturas  = Tabla("Facturas") && Columna("Facturas", "Folio");
        bool hayVentas    = Tabla("Ventas");

        // Each column probe sits behind its table flag, so && skips the COL_LENGTH query when the
        // table is missing. Detalle is probed on its own and does not depend on hayPagos.
        return new Esquema
        {
            PagosCfdi          = hayPagos,
            Uuid               = hayPagos && Columna("PagosCFDI", "UUID"),
            EstatusSat         = hayPagos && Columna("PagosCFDI", "EstatusSAT"),
            FechaTimbrado      = hayPagos && Columna("PagosCFDI", "FechaTimbrado"),
            Folio              = hayPagos && Columna("PagosCFDI", "Folio"),
            Monto              = hayPagos && Columna("PagosCFDI", "Monto"),
            FormaPago          = hayPagos && Columna("PagosCFDI", "FormaPago"),
            Moneda             = hayPagos && Columna("PagosCFDI", "Moneda"),
            Estatus            = hayPagos && Columna("PagosCFDI", "Estatus"),
            Cancelada          = hayPagos && Columna("PagosCFDI", "Cancelada"),
            EstatusCancelacion = hayPagos && Columna("PagosCFDI", "EstatusCancelacion"),
            FechaCancelacion   = hayPagos && Columna("PagosCFDI", "FechaCancelacion"),
            Detalle            = Tabla("PagosCFDIDetalle") && Columna("PagosCFDIDetalle", "IdFactura"),
            Facturas           = hayFacturas,
            FacturasSerie      = hayFacturas && Columna("Facturas", "Serie"),
            FacturasUuid       = hayFacturas && Columna("Facturas", "UUID"),
            FacturasTienda     = hayFacturas && Columna("Facturas", "IdTienda"),
            // Sin Facturas no hay liga factura-ticket posible.
            Vias               = hayFacturas ? Cobranza.FacturaVentaLiga.Detectar(cnn, trx)
                                             : new Cobranza.FacturaVentaLiga.Vias(false, false, false),
            Ventas             = hayVentas,
            VentasFolio        = hayVentas && Columna("Ventas", "Folio"),
            VentasTienda       = hayVentas && Columna("Ventas", "IdTienda")
        };

        // Lecturas por nombre: ninguna construye SQL con texto del usuario.
        bool Tabla(string tabla)
        {
            // Passing trx is required: SqlClient refuses to run a command on a connection that has
            // a pending local transaction unless the command is enlisted in it. The 'U' type
            // limits the match to user tables, so a view with the same name gives 0.
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o, 'U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            cmd.Parameters.AddWithValue("@o", "dbo." + tabla);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        bool Columna(string tabla, string columna)
        {
            // COL_LENGTH gives NULL both when the column is missing and when the table itself is
            // missing.
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }

    /// <summary>
    /// La consulta de líneas de pago para el esquema indicado. El filtro de tienda
    /// llega aparte vía <paramref name="candado"/>. Además de las columnas del
    /// complemento devuelve las facturas amparadas, sus UUID y los tickets ligados.
    /// </summary>
    internal static string Construir(Esquema e, string whereFecha,
        Func<string?, string?>? candado)
    {
        // With no PagosCFDI the caller gets "" and must not run it.
        if (!e.PagosCfdi)
            return string.Empty;

        // Every fallback keeps the type of the real column. Without a Folio column, for example,
        // complement 57 shows Folio "57". Moneda falls back to MXN both when the column is missing
        // and when the value is NULL.
        string uuidSelect        = e.Uuid ? "ISNULL(p.UUID, N'')"                       : "N''";
        string estatusSatSelect  = e.EstatusSat ? "ISNULL(p.EstatusSAT, N'')"           : "N''";
        string fechaTimbSelect   = e.FechaTimbrado ? "p.FechaTimbrado"                  : "CAST(NULL AS DATETIME)";
        string folioSelect       = e.Folio ? "ISNULL(p.Folio, N'')"                     : "CAST(p.IdPagoCFDI AS NVARCHAR(30))";
        string montoSelect       = e.Monto ? "ISNULL(p.Monto, 0)"                       : "CAST(0 AS DECIMAL(18,2))";
        string formaPagoSelect   = e.FormaPago ? "ISNULL(p.FormaPago, N'')"             : "N''";
        string monedaSelect      = e.Moneda ? "ISNULL(p.Moneda, N'MXN')"                : "N'MXN'";
        string estatusSelect     = e.Estatus ? "ISNULL(p.Estatus, N'')"                 : "N''";
        string canceladaSelect   = e.Cancelada ? "ISNULL(p.Cancelada, 0)"               : "CAST(0 AS BIT)";
        string estatusCanSelect  = e.EstatusCancelacion ? "ISNULL(p.EstatusCancelacion, N'')" : "N''";
        string fechaCanSelect    = e.FechaCancelacion ? "p.FechaCancelacion"            : "CAST(NULL AS DATETIME)";
        string clienteSelect     = e.Facturas ? "ISNULL(c.Nombre, N'')"                 : "N''";

        // LEFT JOIN keeps complements whose invoice or client row is missing. clienteSelect reads
        // c.Nombre, so it may only use the column when this join is present.
        string joinFactura = e.Facturas
            ? "\nLEFT JOIN dbo.Facturas f ON f.IdFactura = p.IdFactura"
              + "\nLEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente"
            : string.Empty;

        // Facturas amparadas por cada complemento.
        string idsFacturas = ComplementoAmparoSql.IdsFacturasDelComplemento(e.Detalle, "p");
        // Without Facturas these empty NVARCHAR(MAX) literals keep the Facturas and UUIDFacturas
        // columns in the result.
        string joinAmparo  = string.Empty;
        string folios      = "CONVERT(NVARCHAR(MAX), N'')";
        string uuidsFact   = "CONVERT(NVARCHAR(MAX), N'')";
        if (e.Facturas)
        {
            // Builds an invoice reference from any table alias. With Serie " A " and Folio 120 it
            // gives "A120". A Folio that cannot be converted becomes NULL, and CONCAT treats that
            // as empty.
            Func<string, string> referencia = e.FacturasSerie
                ? (string a) => $"CONCAT(LTRIM(RTRIM(ISNULL({a}.Serie, N''))), TRY_CONVERT(NVARCHAR(20), {a}.Folio))"
                : (string a) => "TRY_CONVERT(NVARCHAR(20), " + a + ".Folio)";
            // The alias fcx2 must match the one read below as fcx2.Facturas and fcx2.Uuids.
            joinAmparo = ComplementoAmparoSql.AplicarFacturasDelComplemento(e.Detalle, "p", "fcx2", referencia, e.FacturasUuid);
            folios     = "ISNULL(fcx2.Facturas, N'')";
            uuidsFact  = "ISNULL(fcx2.Uuids, N'')";
        }

        // Tickets ligados a las facturas amparadas.
        string? td = e.Facturas && e.Ventas
            ? IxriZo.Cobranza.FacturaVentaLiga.AplicarTicketsDe(
                e.Vias, "ltk.IdFactura IN (" + idsFacturas + ")", "tkc", e.VentasFolio, false, 20)
            : null;

        // tkc and 20 must match the alias and value passed to AplicarTicketsDe above. When td is
        // null, no ticket join is appended.
        string tickets = td is not null
            ? IxriZo.Cobranza.FacturaVentaLiga.TextoTicketsSql("tkc", 20)
            : "CONVERT(NVARCHAR(MAX), N'')";

        // Without Facturas the callback gets null. A missing callback or a null result adds no
        // store filter.
        string candadoP;
        if (!e.Facturas)
        {
            candadoP = candado?.Invoke(null) ?? string.Empty;
        }
        else
        {
            // Store filtering is handed off with a predicate over the amparo invoice ids. The two
            // store arguments are enabled only when Ventas.IdTienda or Facturas.IdTienda exist.
            candadoP = IxriZo.Consultas.CfdiPendientesSql.CandadoPorVentasDe(
                a => a + ".IdFactura IN (" + idsFacturas + ")",
                e.Vias,
                e.Ventas && e.VentasTienda,
                candado,
                e.FacturasTienda ? IxriZo.Consultas.CfdiPendientesSql.SelloDeVariasFacturas(idsFacturas) : null,
                false);
        }

        // WHERE 1=1 lets whereFecha and candadoP be appended as they are, so each must be empty or
        // start with AND. p.IdPagoCFDI and p.FechaPago are never probed, so the query needs them
        // to exist. Rows come newest complement first.
        string sql = $@"
SELECT
    p.IdPagoCFDI,
    {folioSelect}      AS Folio,
    {folios}           AS Facturas,
    {tickets}          AS Tickets,
    {clienteSelect}    AS Cliente,
    {uuidsFact}        AS UUIDFacturas,
    {uuidSelect}       AS UUIDComplemento,
    p.FechaPago,
    {fechaTimbSelect}  AS FechaTimbrado,
    {montoSelect}      AS Monto,
    {formaPagoSelect}  AS FormaPago,
    {monedaSelect}     AS Moneda,
    {estatusSelect}    AS Estatus,
    {estatusSatSelect} AS EstatusSAT,
    {canceladaSelect}  AS Cancelada,
    {estatusCanSelect} AS EstatusCancelacion,
    {fechaCanSelect}   AS FechaCancelacion
FROM dbo.PagosCFDI p{joinFactura}{joinAmparo}{td}
WHERE 1=1{whereFecha}{candadoP}
ORDER BY p.IdPagoCFDI DESC";

        return sql;
    }
}
