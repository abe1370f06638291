using IxriZo.Cobranza;
using IxriZo.Core.Fiscal;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.CFDI;

/// <summary>
/// Punto único de la regla de negocio de ventas facturadas: la cancelación y el resto de los
/// consumidores leen la misma forma de la base. Como no se migra nada, el esquema se resuelve en
/// caliente, leyendo el catálogo en cada momento en vez de amarrarse a uno esperado.
///
/// El veredicto en sí es uno solo y lo da VentaFacturada.
///
/// Todas las consultas reciben la conexión y, donde hay transacción, la transacción de quien las
/// llama; sólo Evaluar(idVenta) abre su propia conexión. Aquí la transacción no se toca: quien la
/// trae la cierra.
/// </summary>
internal static class VentaFacturadaService
{
    /// <summary>Un renglón de las facturas del ticket. IdVenta ni aparece aquí: el veredicto no
    /// necesita nada más que esto, y el renglón nunca viaja salvo para calcular.</summary>
    internal sealed class FacturaDelTicket
    {
        public int IdFactura { get; init; }
        public string Documento { get; init; } = string.Empty;
        public string Uuid { get; init; } = string.Empty;
        public bool Cancelada { get; init; }
        public string EstatusCancelacion { get; init; } = string.Empty;
        public bool EsParcial { get; init; }
        public bool EsGlobal { get; init; }
        public bool FueraDeGlobal { get; init; }

        /// <summary>En vigor NO es sólo estar sin cancelar: un ticket que quedó fuera de la global
        /// tampoco cuenta esa global como vigente.</summary>
        public bool Vigente => !Cancelada && !FueraDeGlobal;

        /// <summary>Hay un UUID válido que conciliar contra el SAT.</summary>
        public bool Timbrada => Guid.TryParse((Uuid ?? string.Empty).Trim(), out _);

        /// <summary>La cancelación ante el SAT ya empezó pero todavía está en vilo.</summary>
        public bool CancelacionEnProceso => string.Equals((EstatusCancelacion ?? string.Empty).Trim(), "EnProceso", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>El veredicto completo de una venta junto con las facturas que lo sostienen.</summary>
    internal sealed class Estado
    {
        public EsquemaFacturacion Esquema { get; init; }
        public VeredictoFacturado Veredicto { get; init; }
        public bool Facturado => Veredicto.Facturado;
        public IReadOnlyList<FacturaDelTicket> Facturas { get; init; } = Array.Empty<FacturaDelTicket>();

        /// <summary>La factura viva que sostiene el veredicto, si la hay.</summary>
        public FacturaDelTicket? FacturaViva { get; init; }
        public bool Bandera { get; init; }
        public string Motivo { get; init; } = string.Empty;
    }

    /// <summary>Qué columnas y tablas de facturación tiene la base. Preguntado columna por columna
    /// y tabla por tabla, jamás por nombre del servidor u otro atajo.</summary>
    internal static EsquemaFacturacion Detectar(SqlConnection cnn, SqlTransaction? trx = null)
    {
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH('dbo.Facturas','IdVenta') IS NULL THEN 0 ELSE 1 END," +
            "       CASE WHEN COL_LENGTH('dbo.Facturas','DocumentoOrigenId') IS NULL" +
            "              OR COL_LENGTH('dbo.Facturas','TipoDocumentoOrigen') IS NULL THEN 0 ELSE 1 END," +
            "       CASE WHEN OBJECT_ID('dbo.FacturasVentas','U') IS NULL OR OBJECT_ID('dbo.Facturas','U') IS NULL THEN 0 ELSE 1 END," +
            "       CASE WHEN COL_LENGTH('dbo.Facturas','Cancelada') IS NULL THEN 0 ELSE 1 END," +
            "       CASE WHEN COL_LENGTH('dbo.Ventas','Facturado') IS NULL THEN 0 ELSE 1 END," +
            "       CASE WHEN OBJECT_ID('dbo.FacturasVentasDetalle','U') IS NULL THEN 0 ELSE 1 END," +
            "       CASE WHEN OBJECT_ID('dbo.TicketsFueraDeGlobal','U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
        using var r = cmd.ExecuteReader();
        // The query has no FROM, so it always returns exactly one row, and Read is not checked.
        r.Read();
        return new EsquemaFacturacion(
            r.GetInt32(0) == 1,    // FacturaIdVenta
            r.GetInt32(1) == 1,    // FacturaOrigen
            r.GetInt32(2) == 1,    // TablaPuente
            r.GetInt32(3) == 1,    // FacturaCancelada
            r.GetInt32(4) == 1,    // BanderaVenta
            r.GetInt32(5) == 1,    // TablaPartidas
            r.GetInt32(6) == 1);   // TablaFueraDeGlobal
    }

    // La condición SQL de "venta facturada" para el esquema actual de la base.
    internal static string CondicionFacturado(SqlConnection cnn, SqlTransaction? trx, string aliasVenta, bool incluirOrigen)
        => VentaFacturada.Condicion(Detectar(cnn, trx), aliasVenta, incluirOrigen);

    internal static Estado Evaluar(int idVenta)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        // This connection has no transaction, so each query here runs on its own and is disposed
        // when evaluation ends.
        return Evaluar(cnn, null, idVenta);
    }

    internal static Estado Evaluar(SqlConnection cnn, SqlTransaction? trx, int idVenta)
    {
        // The schema is read again on every evaluation rather than cached, so a column added while
        // the program runs is picked up on the next call.
        var e = Detectar(cnn, trx);
        var facturas = LeerFacturas(cnn, trx, e, idVenta);
        // Sin columna Ventas.Facturado no hay bandera que leer.
        var bandera = e.BanderaVenta && LeerBandera(cnn, trx, idVenta);
        // A ticket left out of a global passes that global as cancelled, so Decidir never lets it
        // hold up the verdict.
        var v = VentaFacturada.Decidir(
            facturas.Select(f => new FacturaLigada(f.IdFactura, !f.Vigente, f.EsParcial)), bandera);
        // IdFacturaViva of 0 or less means no live invoice backs the verdict. The match by id does
        // not depend on the newest-first order from LeerFacturas.
        var viva = v.IdFacturaViva > 0 ? facturas.FirstOrDefault(f => f.IdFactura == v.IdFacturaViva) : null;
        return new Estado
        {
            Esquema = e, Veredicto = v, Facturas = facturas, FacturaViva = viva, Bandera = bandera,
            Motivo = VentaFacturada.Describir(v, viva?.Documento, viva?.Uuid, viva?.CancelacionEnProceso ?? false)
        };
    }

    /// <summary>
    /// Aparta la venta para facturarla: si ya estaba facturada no vuelve a tocarse y devuelve false;
    /// si no, prende la bandera donde existe la columna y devuelve true.
    /// </summary>
    internal static bool Apartar(SqlConnection cnn, SqlTransaction? trx, int idVenta, out Estado estado)
    {
        // Evaluation and update share the caller's connection and transaction, so the check and
        // the flag write see the same state.
        estado = Evaluar(cnn, trx, idVenta);
        if (estado.Facturado)
        {
            return false;
        }
        // Without the Ventas.Facturado column nothing is written, but the sale still counts as
        // reserved and true is returned.
        if (estado.Esquema.BanderaVenta)
        {
            using var cmd = new SqlCommand("UPDATE dbo.Ventas SET Facturado = 1 WHERE IdVenta = @v", cnn, trx);
            cmd.Parameters.AddWithValue("@v", idVenta);
            cmd.ExecuteNonQuery();
        }
        return true;
    }

    /// <summary>Los tickets a los que liga una factura: por la tabla puente, por
    /// Facturas.IdVenta y por el documento de origen, según las vías que tenga la base.</summary>
    internal static IReadOnlyList<int> VentasDeFactura(SqlConnection cnn, SqlTransaction? trx, int idFactura)
        => VentasDeFactura(cnn, trx, Detectar(cnn, trx), idFactura);

    private static List<int> VentasDeFactura(SqlConnection cnn, SqlTransaction? trx, EsquemaFacturacion e, int idFactura)
    {
        var ramas = new List<string>(3);
        // Each route contributes a single IdVenta column so the routes can be joined with UNION.
        if (e.TablaPuente) ramas.Add("SELECT fv.IdVenta FROM dbo.FacturasVentas fv WHERE fv.IdFactura = @f");
        if (e.FacturaIdVenta) ramas.Add("SELECT f.IdVenta FROM dbo.Facturas f WHERE f.IdFactura = @f AND f.IdVenta IS NOT NULL");
        if (e.FacturaOrigen) ramas.Add("SELECT f.DocumentoOrigenId FROM dbo.Facturas f WHERE f.IdFactura = @f AND UPPER(ISNULL(f.TipoDocumentoOrigen,'')) = 'VENTA' AND f.DocumentoOrigenId IS NOT NULL");
        var ids = new List<int>();
        // With no route or an id of 0 or less, the result is empty and no query is sent.
        if (ramas.Count == 0 || idFactura <= 0) return ids;
        using var cmd = new SqlCommand(
            "SELECT DISTINCT x.IdVenta FROM (" + string.Join(" UNION ", ramas) + ") AS x(IdVenta) WHERE x.IdVenta > 0 ORDER BY 1", cnn, trx);
        cmd.Parameters.AddWithValue("@f", idFactura);
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids.Add(Convert.ToInt32(r[0]));
        return ids;
    }

    /// <summary>Tras cancelar una factura, apaga la bandera de las ventas que liga y que, ya sin
    /// contar la factura muerta, dejan de estar facturadas según VentaFacturada.Decidir.</summary>
    internal static int LiberarVentasDeFactura(SqlConnection cnn, SqlTransaction? trx, int idFactura)
    {
        var e = Detectar(cnn, trx);
        // With no flag column there is nothing to turn off, so the result is 0 and no sale is
        // read.
        if (!e.BanderaVenta)
        {
            return 0;
        }
        var liberadas = 0;
        foreach (var id in VentasDeFactura(cnn, trx, e, idFactura))
        {
            // Each sale is judged again within the same transaction. The cancelled invoice already
            // counts as dead, so a sale that another live invoice still covers keeps its flag.
            if (Evaluar(cnn, trx, id).Facturado)
            {
                continue;
            }
            // The ISNULL(Facturado, 0) = 1 guard means only rows that actually change are counted.
            // A sale whose flag was already off adds 0 to the total.
            using var cmd = new SqlCommand("UPDATE dbo.Ventas SET Facturado = 0 WHERE IdVenta = @v AND ISNULL(Facturado, 0) = 1", cnn, trx);
            cmd.Parameters.AddWithValue("@v", id);
            liberadas += cmd.ExecuteNonQuery();
        }
        return liberadas;
    }

    /// <summary>Las facturas de una venta, listas para que la cancelación las costee, junto con
    /// cuántos tickets ampara cada factura vigente, y la bandera de la venta.</summary>
    internal static (IReadOnlyList<CancelacionVentaFacturada.Factura> Facturas, bool Bandera) LeerParaCancelar(SqlConnection cnn, SqlTransaction? trx, int idVenta)
    {
        var e = Detectar(cnn, trx);
        var facturas = new List<CancelacionVentaFacturada.Factura>();
        foreach (var f in LeerFacturas(cnn, trx, e, idVenta))
        {
            // Sólo las vigentes miden cuántos tickets ampara; las demás cuentan uno.
            var cubre = f.Vigente ? Math.Max(1, VentasDeFactura(cnn, trx, e, f.IdFactura).Count) : 1;
            facturas.Add(new CancelacionVentaFacturada.Factura(f.IdFactura, f.Documento, f.Uuid, !f.Vigente, f.EsParcial, f.CancelacionEnProceso, cubre, f.EsGlobal));
        }
        // This holds the sale's Facturado flag, read the same way as in Evaluar.
        var cancelada = e.BanderaVenta && LeerBandera(cnn, trx, idVenta);
        return (facturas, cancelada);
    }

    /// <summary>Las ventas de esos folios que también ampara otra factura vigente, nombrada por su
    /// documento. Liberar la factura mala descolgaría la bandera que la buena también cuenta.</summary>
    internal static Dictionary<int, string> VentasConOtraFacturaVigente(SqlConnection cnn, SqlTransaction? trx, int idFactura, IReadOnlyCollection<int> idsVenta)
    {
        var amparadas = new Dictionary<int, string>();
        // An empty list returns before the schema is read.
        if (idsVenta.Count == 0)
        {
            return amparadas;
        }
        var e = Detectar(cnn, trx);
        var ligas = FacturaVentaLiga.TablaLigas(new FacturaVentaLiga.Vias(e.FacturaIdVenta, e.FacturaOrigen, e.TablaPuente));
        // A null value means the database has no route between invoices and sales.
        if (ligas is null)
        {
            // Sin vía de ligas no hay cruce que hacer.
            return amparadas;
        }
        var compartidos = new List<int>();
        // Duplicates are removed first, and batches of 500 keep each IN list bounded. The ids are
        // ints, so they are written into the text directly.
        foreach (var lote in idsVenta.Distinct().Chunk(500))
        {
            using var cmd = new SqlCommand(
                $"""

SELECT DISTINCT lv.IdVenta
  FROM ({ligas}) AS lv
  JOIN dbo.Facturas fo ON fo.IdFactura = lv.IdFactura
 WHERE lv.IdFactura <> @f
   AND lv.IdVenta IN ({string.Join(",", lote)}){(e.FacturaCancelada ? " AND ISNULL(fo.Cancelada, 0) = 0" : string.Empty)};
""", cnn, trx) { CommandTimeout = 120 };
            // The id of the invoice being cancelled is excluded here and again in the per-sale
            // check below.
            cmd.Parameters.AddWithValue("@f", idFactura);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                compartidos.Add(Convert.ToInt32(r[0]));
            }
        }
        // El nombre pasa por el mismo criterio que la cancelación usa al costear: lo que cuenta
        // como factura viva es lo que CancelacionVentaFacturada.Vigentes cuenta, no todo lo sin
        // cancelar.
        foreach (var id in compartidos)
        {
            // Being linked is not enough. A sale is listed only if an invoice other than this one
            // survives the same Vigentes rule that the cancellation uses.
            var vivas = CancelacionVentaFacturada.Vigentes(LeerParaCancelar(cnn, trx, id).Facturas).Where(f => f.IdFactura != idFactura).ToList();
            if (vivas.Count > 0)
            {
                // Several invoices are joined as "A1, B7". An invoice with a blank series and
                // folio is shown as "(sin folio)".
                amparadas[id] = string.Join(", ", vivas.Select(f => string.IsNullOrWhiteSpace(f.Documento) ? "(sin folio)" : f.Documento.Trim()));
            }
        }
        return amparadas;
    }

    // Lee las facturas ligadas a la venta, con sólo las columnas que existen en la base.
    private static List<FacturaDelTicket> LeerFacturas(SqlConnection cnn, SqlTransaction? trx, EsquemaFacturacion e, int idVenta)
    {
        var facturas = new List<FacturaDelTicket>();
        if (idVenta <= 0)
        {
            // Sin venta válida no hay nada que leer.
            return facturas;
        }
        // The same alias "f" and parameter "@v" must be used in the SELECT built below.
        var cond = FacturaVentaLiga.Clausula(new FacturaVentaLiga.Vias(e.FacturaIdVenta, e.FacturaOrigen, e.TablaPuente), "f", "@v");
        if (cond is null)
        {
            // Sin vía por la que llegarle no hay cuenta que hacer.
            return facturas;
        }
        // These three columns are checked here rather than in Detectar because only this read
        // needs them.
        bool porUuid, porEstatus, global;
        using (var cmdCols = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH('dbo.Facturas','UUID') IS NULL THEN 0 ELSE 1 END," +
            "       CASE WHEN COL_LENGTH('dbo.Facturas','EstatusCancelacion') IS NULL THEN 0 ELSE 1 END," +
            "       CASE WHEN COL_LENGTH('dbo.Facturas','EsFacturaGlobal') IS NULL THEN 0 ELSE 1 END", cnn, trx))
        using (var rCols = cmdCols.ExecuteReader())
        {
            rCols.Read();
            porUuid = rCols.GetInt32(0) == 1;
            porEstatus = rCols.GetInt32(1) == 1;
            global = rCols.GetInt32(2) == 1;
        }
        // Every column keeps its alias even when the source column is missing, and a constant
        // stands in for it. That way the reader below always finds the same names, and a missing
        // column reads as empty or 0.
        using var cmd = new SqlCommand($"""

SELECT f.IdFactura,
       LTRIM(RTRIM(ISNULL(CONVERT(NVARCHAR(30), f.Serie), '') + ISNULL(CONVERT(NVARCHAR(30), f.Folio), ''))) AS Documento,
       {(porUuid ? "ISNULL(CONVERT(NVARCHAR(100), f.UUID), '')" : "CAST('' AS NVARCHAR(100))")} AS UUID,
       {(e.FacturaCancelada ? "CAST(ISNULL(f.Cancelada, 0) AS INT)" : "0")} AS Cancelada,
       {(porEstatus ? "ISNULL(f.EstatusCancelacion, '')" : "CAST('' AS NVARCHAR(30))")} AS EstatusCancelacion,
       {(e.TablaPartidas ? "CASE WHEN EXISTS (SELECT 1 FROM dbo.FacturasVentasDetalle d WHERE d.IdFactura = f.IdFactura) THEN 1 ELSE 0 END" : "0")} AS EsParcial,
       {(global ? "CAST(ISNULL(f.EsFacturaGlobal, 0) AS INT)" : "0")} AS EsGlobal,
       {(e.TablaFueraDeGlobal ? "CASE WHEN EXISTS (SELECT 1 FROM dbo.TicketsFueraDeGlobal x WHERE x.IdFacturaGlobal = f.IdFactura AND x.IdVenta = @v AND x.Activo = 1) THEN 1 ELSE 0 END" : "0")} AS FueraDeGlobal
FROM dbo.Facturas f
WHERE {cond}
ORDER BY f.IdFactura DESC
""", cnn, trx);
        cmd.Parameters.AddWithValue("@v", idVenta);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            facturas.Add(new FacturaDelTicket
            {
                IdFactura = Convert.ToInt32(r["IdFactura"]),
                Documento = r["Documento"]?.ToString() ?? string.Empty,
                Uuid = r["UUID"]?.ToString() ?? string.Empty,
                Cancelada = Convert.ToInt32(r["Cancelada"]) == 1,
                EstatusCancelacion = r["EstatusCancelacion"]?.ToString() ?? string.Empty,
                EsParcial = Convert.ToInt32(r["EsParcial"]) == 1,
                EsGlobal = Convert.ToInt32(r["EsGlobal"]) == 1,
                FueraDeGlobal = Convert.ToInt32(r["FueraDeGlobal"]) == 1
            });
        }
        return facturas;
    }

    private static bool LeerBandera(SqlConnection cnn, SqlTransaction? trx, int idVenta)
    {
        using var cmd = new SqlCommand("SELECT CAST(ISNULL(Facturado, 0) AS INT) FROM dbo.Ventas WHERE IdVenta = @v", cnn, trx);
        cmd.Parameters.AddWithValue("@v", idVenta);
        var o = cmd.ExecuteScalar();
        // A missing row gives null, which is read as not flagged.
        return o != null && o != DBNull.Value && Convert.ToInt32(o) == 1;
    }
}
