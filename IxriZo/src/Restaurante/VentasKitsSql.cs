/*
 * Builds the T-SQL text for the combo (kit) sales reports, shaping each query to the columns and
 * tables that `EsquemaKits` says exist. Every query starts from the V CTE made by `CteTickets`,
 * which keeps non-cancelled sales that match the caller's `where` and origin. On top of V sit
 * either R (one row per sale line) or K (one row per component taken out of a combo), plus T/TC
 * for the per-ticket sums used by the channel and waiter breakdowns. `Pista` appends the closing
 * OPTION clause. The queries from `TicketsDe` read `@llave` (and `@llaveCombo` and `@llaveHueco`
 * for options), which `ParametrosLlave` must bind on the command before it runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using IxriZo.Core.Restaurante;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante;

/// <summary>
/// Consultas de <see cref="KitsVentasDao"/>. El reparto, por artículo, entre combos y piezas sueltas
/// sale de <b>DetalleVentasKitItems</b> (mostrador) y <b>DetalleComandaKitItems</b> (restaurante): son
/// los componentes que se descontaron y, con ellos, de cuál hueco y qué porción vende el combo.
/// </summary>
internal static class VentasKitsSql
{
    public const int ClaveSinMesero = -2;

    /// <summary>
    /// Reads the G CTE built by `PorCanal` and `PorMesero`. NULLIF turns a zero total into NULL, so
    /// the percentage comes out NULL instead of raising a divide-by-zero error. For example, 250 in
    /// combos out of 1000 total gives 25.0.
    /// </summary>
    private const string MedidasSumadas = "CAST(G.CombosVendidos AS DECIMAL(18,4)) AS CombosVendidos,\r\n       CAST(G.VentaEnCombos AS DECIMAL(18,2)) AS VentaEnCombos,\r\n       G.CuentasConCombo,\r\n       G.Cuentas,\r\n       CAST(G.VentaTotal AS DECIMAL(18,2)) AS VentaTotal,\r\n       CAST(100.0 * G.VentaEnCombos / NULLIF(G.VentaTotal, 0) AS DECIMAL(9,1)) AS PorcentajeVentaTotal";

    /// <summary>
    /// Aggregates TC, which has one row per ticket, so COUNT(*) counts tickets and SUM(ConCombo)
    /// counts tickets with at least one combo line.
    /// </summary>
    private const string SumasDeTickets = "SUM(TC.Combos) AS CombosVendidos, SUM(TC.VentaEnCombos) AS VentaEnCombos,\r\n           SUM(TC.ConCombo) AS CuentasConCombo, COUNT(*) AS Cuentas, SUM(TC.Venta) AS VentaTotal";

    /// <summary>
    /// Works straight over R lines, so ticket counts need COUNT(DISTINCT IdVenta). A CASE with no
    /// ELSE yields NULL for non-combo lines, and COUNT DISTINCT skips it.
    /// </summary>
    private const string MedidasDimension = "CAST(SUM(CASE WHEN R.EsCombo = 1 THEN R.Cantidad ELSE 0 END) AS DECIMAL(18,4)) AS CombosVendidos,\r\n       CAST(SUM(CASE WHEN R.EsCombo = 1 THEN R.Importe ELSE 0 END) AS DECIMAL(18,2)) AS VentaEnCombos,\r\n       COUNT(DISTINCT CASE WHEN R.EsCombo = 1 THEN R.IdVenta END) AS CuentasConCombo,\r\n       COUNT(DISTINCT R.IdVenta) AS Cuentas,\r\n       CAST(SUM(R.Importe) AS DECIMAL(18,2)) AS VentaTotal,\r\n       CAST(100.0 * SUM(CASE WHEN R.EsCombo = 1 THEN R.Importe ELSE 0 END) / NULLIF(SUM(R.Importe), 0) AS DECIMAL(9,1)) AS PorcentajeVentaTotal";

    /// <summary>
    /// Pista de plan para las consultas de kits: LOOP JOIN cuando están los índices que la sostienen
    /// (o cuando <see cref="ForzarPistas"/> lo decide). FORCE ORDER solo cuando <paramref name="forzarOrden"/> = true.
    /// </summary>
    internal static string Pista(
        EsquemaKits e,
        bool tocaComandas,
        bool forzarOrden = false)
    {
        // A non-null `ForzarPistas` overrides the index check completely. When it is null, the
        // hint needs the DetalleVentas index and, if comandas are read, the comanda index too. For
        // example, with the detail index present, `tocaComandas` true and no comanda index, the
        // result is "".
        if (!(ForzarPistas ?? (e.HayIndiceDetalleVenta && (!tocaComandas || e.HayIndiceComandaVenta))))
        {
            return "";
        }
        // The OPTION clause must close the statement, so every caller appends `Pista` as the very
        // last text of its query.
        return forzarOrden ? "\nOPTION (LOOP JOIN, FORCE ORDER)" : "\nOPTION (LOOP JOIN)";
    }

    /// <summary>
    /// Si la consulta lee <c>MaestroComandas</c>: solo cuando hay liga a comandas y, además, el origen corta por
    /// comanda (<c>o != Todos</c>) o la propia consulta lo pide (<paramref name="ademas"/>).
    /// </summary>
    private static bool TocaComandas(
        EsquemaKits e,
        OrigenKits o,
        bool ademas) => e.LigaComanda && (o != OrigenKits.Todos || ademas);

    /// <summary>
    /// Static, so it is shared by every query built in the process: true always adds the hint,
    /// false never does, and null defers to the schema.
    /// </summary>
    internal static bool? ForzarPistas { get; set; }

    /// <summary>
    /// Without an hour column the sale date stands in, so `PorHora` and the hour drill-down take
    /// DATEPART(HOUR) from Fecha.
    /// </summary>
    private static string Hora(EsquemaKits e) => e.HayHora ? "v.Hora" : "v.Fecha";

    /// <summary>
    /// Picks the line amount in this order: Total, then Subtotal + IVA when both exist, then
    /// Subtotal alone, else zero. For example, no Total with Subtotal but no IVA gives
    /// ISNULL(dv.Subtotal, 0). The alias lets `TotalTicket` reuse it on `dt`.
    /// </summary>
    private static string Importe(EsquemaKits e, string alias = "dv") => e.HayTotalRenglon
        ? $"ISNULL({alias}.Total, 0)"
        : !e.HaySubtotalRenglon || !e.HayIvaRenglon ? (e.HaySubtotalRenglon ? $"ISNULL({alias}.Subtotal, 0)" : "CAST(0 AS DECIMAL(18,2))")
        : $"(ISNULL({alias}.Subtotal, 0) + ISNULL({alias}.IVA, 0))";

    /// <summary>
    /// Without an EsKit column no line is a combo, so every combo measure comes out zero while
    /// totals still add up.
    /// </summary>
    private static string EsKit(EsquemaKits e, string alias = "a") => e.HayEsKit ? $"{alias}.EsKit = 1" : "1 = 0";

    /// <summary>
    /// El periodo y el origen cortan sobre <b>la venta</b>, no sobre el renglón.
    /// <para>
    /// <paramref name="conComanda"/> une la comanda a la venta solo en las dimensiones de mesero y canal, las únicas
    /// que leen de ella.
    /// </para>
    /// </summary>
    private static string CteTickets(string where, OrigenKits o, EsquemaKits e, bool conComanda)
    {
        // "1 = 1" keeps the WHERE valid when there is no Cancelada column, because the caller's
        // filter and the origin cut are appended right after it.
        var saleDeVentas = e.HayCancelada ? "ISNULL(v.Cancelada, 0) = 0" : "1 = 1";
        var cortePorFlujo = o switch
        {
            OrigenKits.Restaurante => e.LigaComanda ? "\n      AND EXISTS (SELECT 1 FROM dbo.MaestroComandas mo WHERE mo.IdVenta = v.IdVenta)" : "\n      AND 1 = 0",
            OrigenKits.Mostrador => e.LigaComanda ? "\n      AND NOT EXISTS (SELECT 1 FROM dbo.MaestroComandas mo WHERE mo.IdVenta = v.IdVenta)" : "",
            _ => "",
        };
        // Only `TicketsDe` asks for this, for the Canal and Mesero keys, which are evaluated
        // directly on V's comanda columns.
        var (meseroTk, meseroSel) = conComanda ? Comanda(e, "v.IdVenta") : ("", "");
        // `where` is pasted verbatim after the cancel filter, so it must be empty or begin with
        // AND, and it may refer to alias v.
        return $"""
V AS (
    SELECT v.IdVenta, v.Fecha, {Hora(e)} AS Hora{meseroTk}
      FROM dbo.Ventas v{meseroSel}
     WHERE {saleDeVentas}{where}{cortePorFlujo}
)
""";
    }

    /// <summary>La primera comanda de la venta (la de menor IdComanda), con servicio, plataforma y mesero.</summary>
    private static (string tk, string sel) Comanda(EsquemaKits e, string idVenta)
    {
        // Without the link, typed NULL columns keep the same shape so the `Canal` and `Mesero`
        // expressions still compile. The NULL IdComanda makes every sale read as counter.
        if (!e.LigaComanda)
        {
            return (",\n           CAST(NULL AS INT) AS IdComanda, CAST(NULL AS INT) AS TipoServicio, CAST(NULL AS INT) AS IdPlataformaDelivery, CAST(NULL AS INT) AS IdMesero", "");
        }

        var sel = ",\n           c.IdComanda, " + (e.HayTipoServicio ? "c.TipoServicio" : "CAST(NULL AS INT) AS TipoServicio") + ", "
            + (e.HayPlataforma ? "c.IdPlataformaDelivery" : "CAST(NULL AS INT) AS IdPlataformaDelivery") + ", "
            + (e.HayMesero ? "c.IdMesero" : "CAST(NULL AS INT) AS IdMesero");
        // TOP (1) ordered by IdComanda keeps one comanda per sale, so a sale split over several
        // comandas is not repeated. OUTER APPLY keeps sales without a comanda, with NULL columns.
        var join = "\n      OUTER APPLY (SELECT TOP (1) mc.IdComanda"
            + (e.HayTipoServicio ? ", CAST(mc.TipoServicio AS INT) AS TipoServicio" : "")
            + (e.HayPlataforma ? ", mc.IdPlataformaDelivery" : "")
            + (e.HayMesero ? ", mc.IdMesero" : "")
            + " FROM dbo.MaestroComandas mc WHERE mc.IdVenta = " + idVenta + " ORDER BY mc.IdComanda) c";
        return (sel, join);
    }

    /// <summary>
    /// Suma por ticket en la misma consulta, y no en el llamador: así un ticket con un combo y muchos otros
    /// artículos cuenta una sola vez en los meseros y los canales.
    /// </summary>
    private static string CteTicketsSumados(EsquemaKits e)
    {
        // T collapses R to one row per ticket, with ConCombo = 1 if any line is a combo. TC then
        // adds that ticket's first-comanda columns, so channel and waiter keys are computed once
        // per ticket.
        var (tcSel, tJoin) = Comanda(e, "T.IdVenta");
        return $"""
T AS (
    SELECT R.IdVenta,
           SUM(CASE WHEN R.EsCombo = 1 THEN R.Cantidad ELSE 0 END) AS Combos,
           SUM(CASE WHEN R.EsCombo = 1 THEN R.Importe ELSE 0 END) AS VentaEnCombos,
           MAX(CASE WHEN R.EsCombo = 1 THEN 1 ELSE 0 END) AS ConCombo,
           SUM(R.Importe) AS Venta
      FROM R
     GROUP BY R.IdVenta
),
TC AS (
    SELECT T.*{tcSel}
      FROM T{tJoin}
)
""";
    }

    /// <summary>Un renglón por cada renglón de venta, con su importe y si el artículo es combo.</summary>
    private static string CteRenglones(EsquemaKits e) => $"""
R AS (
    SELECT V.*, dv.IdArticulo, CAST(dv.Cantidad AS DECIMAL(18,4)) AS Cantidad,
           CAST({Importe(e)} AS DECIMAL(18,2)) AS Importe,
           CAST(CASE WHEN {EsKit(e)} THEN 1 ELSE 0 END AS BIT) AS EsCombo{(e.HayLinea ? ", dv.Linea" : ", CAST(NULL AS INT) AS Linea")}
      FROM V
      JOIN dbo.DetalleVentas dv ON dv.IdVenta = V.IdVenta
      LEFT JOIN dbo.Articulos a ON a.IdArticulo = dv.IdArticulo
)
""";

    /// <summary>
    /// Los componentes de cada combo, de los dos orígenes. <c>Hueco</c> es la etiqueta; <c>IdKitSlot</c> el enlace
    /// al hueco, que queda nulo cuando el esquema no lo tiene.
    /// </summary>
    private static string CteComponentes(EsquemaKits e)
    {
        // The slot link exists only with fixed slots, and `QueSeElige` joins KitSlots only in that
        // case.
        var idKitSlot = e.HayHuecoFijo ? "ki.IdKitSlot" : "CAST(NULL AS INT)";
        var piezas = new List<string>();
        if (e.HayKitMostrador)
        {
            // Counter components hang off the sale line by IdVenta + Linea. Piezas multiplies the
            // combos sold by the component quantity: 2 combos with a component of quantity 3 give
            // 6. The collation and fixed NVARCHAR sizes give both UNION ALL branches matching
            // types.
            piezas.Add($"""
    SELECT V.IdVenta, dv.Linea, dv.IdArticulo AS IdCombo, ki.IdArticulo,
           CAST(ISNULL(ki.EtiquetaSlot, N'') COLLATE DATABASE_DEFAULT AS NVARCHAR(80)) AS Hueco,
           CAST(ki.NombreSnapshot COLLATE DATABASE_DEFAULT AS NVARCHAR(200)) AS NombreSnapshot,
           CAST(dv.Cantidad AS DECIMAL(18,4)) AS CantidadCombo,
           CAST(dv.Cantidad * ki.Cantidad AS DECIMAL(18,4)) AS Piezas,
           {idKitSlot} AS IdKitSlot
      FROM V
      JOIN dbo.DetalleVentas dv ON dv.IdVenta = V.IdVenta
      JOIN dbo.DetalleVentasKitItems ki ON ki.IdVenta = dv.IdVenta AND ki.Linea = dv.Linea
""");
        }

        if (e.HayRestaurante)
        {
            // Restaurant components are reached through the sale's comandas and their detail rows
            // with Status other than 5, matched back to the sale line by Linea.
            piezas.Add($"""
    SELECT V.IdVenta, dv.Linea, dv.IdArticulo AS IdCombo, ki.IdArticulo,
           CAST(ISNULL(ki.EtiquetaSlot, N'') COLLATE DATABASE_DEFAULT AS NVARCHAR(80)) AS Hueco,
           CAST(ki.NombreSnapshot COLLATE DATABASE_DEFAULT AS NVARCHAR(200)) AS NombreSnapshot,
           CAST(dv.Cantidad AS DECIMAL(18,4)) AS CantidadCombo,
           CAST(dv.Cantidad * ki.Cantidad AS DECIMAL(18,4)) AS Piezas,
           {idKitSlot} AS IdKitSlot
      FROM V
      JOIN dbo.MaestroComandas mc ON mc.IdVenta = V.IdVenta
      JOIN dbo.DetalleComandas dc ON dc.IdComanda = mc.IdComanda AND dc.Status <> 5
      JOIN dbo.DetalleVentas dv ON dv.IdVenta = V.IdVenta AND dv.Linea = dc.Linea
      JOIN dbo.DetalleComandaKitItems ki ON ki.IdDetalleComanda = dc.IdDetalleComanda
""");
        }

        // With neither source, K is an empty set of typed columns (WHERE 1 = 0), so the queries
        // that use it still compile and return no rows.
        if (!piezas.Any())
        {
            piezas.Add("""
    SELECT CAST(NULL AS INT) AS IdVenta, CAST(NULL AS INT) AS Linea, CAST(NULL AS INT) AS IdCombo, CAST(NULL AS INT) AS IdArticulo,
           CAST(N'' AS NVARCHAR(80)) AS Hueco, CAST(NULL AS NVARCHAR(200)) AS NombreSnapshot,
           CAST(0 AS DECIMAL(18,4)) AS CantidadCombo, CAST(0 AS DECIMAL(18,4)) AS Piezas, CAST(NULL AS INT) AS IdKitSlot
     WHERE 1 = 0
""");
        }

        return "K AS (\n" + string.Join("\n    UNION ALL\n", piezas) + "\n)";
    }

    /// <summary>Lo mismo de arriba, en condiciones: el renglón de venta que sí descontó componentes.</summary>
    private static string TieneComponentes(EsquemaKits e, string dv)
    {
        // Same two sources as `CteComponentes`, written as EXISTS tests. Callers put NOT in front
        // to find lines that did not break into components, and the outer parentheses make NOT
        // cover the whole OR.
        var piezas = new List<string>();
        if (e.HayKitMostrador)
        {
            piezas.Add($"EXISTS (SELECT 1 FROM dbo.DetalleVentasKitItems km WHERE km.IdVenta = {dv}.IdVenta AND km.Linea = {dv}.Linea)");
        }

        if (e.HayRestaurante)
        {
            piezas.Add($"EXISTS (SELECT 1 FROM dbo.MaestroComandas mk JOIN dbo.DetalleComandas dk ON dk.IdComanda = mk.IdComanda AND dk.Linea = {dv}.Linea AND dk.Status <> 5"
                + $" JOIN dbo.DetalleComandaKitItems kk ON kk.IdDetalleComanda = dk.IdDetalleComanda WHERE mk.IdVenta = {dv}.IdVenta)");
        }

        // With no source the test is always false, so under NOT every sale line counts as loose
        // pieces.
        return piezas.Count switch { 0 => "(1 = 0)", _ => "(" + string.Join(" OR ", piezas) + ")" };
    }

    /// <summary>
    /// Tries the trimmed name, then the fallback, then "Artículo " plus the id. For example, a
    /// blank name with a NULL fallback and id 17 gives "Artículo 17".
    /// </summary>
    private static string NombreArticulo(string alias, string idExpr, string respaldo) =>
        $"COALESCE(NULLIF(LTRIM(RTRIM({alias}.Nombre)), N''), {respaldo}, N'Artículo ' + CAST({idExpr} AS NVARCHAR(20)))";

    /// <summary>
    /// K stores a missing slot label as an empty string, and this shows it as "(sin hueco)".
    /// </summary>
    private static string Hueco(string expr) => $"CASE WHEN {expr} = N'' THEN N'(sin hueco)' ELSE {expr} END";

    /// <summary>El canal de servicio, como en las comandas: llevar, entrega a domicilio o pick up, una plataforma, la mesa o el mostrador.</summary>
    private static (string clave, string nombre, string join) Canal(EsquemaKits e, string t)
    {
        // `t` is the alias of a row that carries IdComanda, TipoServicio and IdPlataformaDelivery:
        // TC, G or V.
        var servicio = t + ".TipoServicio";
        var plataforma = t + ".IdPlataformaDelivery";
        // The service codes are written with the invariant culture because they are pasted into
        // the SQL as literals.
        var P = 2.ToString(CultureInfo.InvariantCulture);
        var D = 3.ToString(CultureInfo.InvariantCulture);
        var S = 4.ToString(CultureInfo.InvariantCulture);
        // The order of the WHENs decides the key. No comanda gives 'M' first, and a platform wins
        // over the service type. Then service 4 gives 'P0', 2 gives 'L', 3 gives 'D', and anything
        // else gives 'S'. For example, a comanda with platform 7 gives 'P7'.
        var clave = $"""
CASE WHEN {t}.IdComanda IS NULL THEN N'M'
                WHEN {plataforma} IS NOT NULL THEN N'P' + CAST({plataforma} AS NVARCHAR(20))
                WHEN {servicio} = {S} THEN N'P0'
                WHEN {servicio} = {P} THEN N'L'
                WHEN {servicio} = {D} THEN N'D'
                ELSE N'S' END
""";
        // Without the platform table, the name falls back to "Plataforma #" plus the id.
        var nombrePlataforma = e.HayPlataforma
            ? $"COALESCE(NULLIF(LTRIM(RTRIM(p.Nombre)), N''), N'Plataforma #' + CAST({plataforma} AS NVARCHAR(20)))"
            : $"N'Plataforma #' + CAST({plataforma} AS NVARCHAR(20))";
        // Follows the same branch order as the key, so each key has one name. Service names come
        // from `CanalesPedido.Servicio` when the string is built and are embedded as literals.
        var nombre = $"""
CASE WHEN {t}.IdComanda IS NULL THEN N'Mostrador'
                WHEN {plataforma} IS NOT NULL THEN {nombrePlataforma}
                WHEN {servicio} = {S} THEN N'{CanalesPedido.Servicio(4)}'
                WHEN {servicio} = {P} THEN N'{CanalesPedido.Servicio(2)}'
                WHEN {servicio} = {D} THEN N'{CanalesPedido.Servicio(3)}'
                ELSE N'Mesa' END
""";
        var join = e.HayPlataforma
            ? "\n      LEFT JOIN dbo.PlataformasDelivery p ON p.IdPlataforma = " + plataforma
            : "";
        return (clave, nombre, join);
    }

    /// <summary>El mesero de la comanda. Venta de mostrador, comanda sin mesero y mesero: tres cosas.</summary>
    private static (string clave, string nombre, string join) Mesero(EsquemaKits e, string t)
    {
        // Three cases: -1 for a sale with no comanda, `ClaveSinMesero` for a comanda with no
        // waiter, and otherwise the waiter id.
        var clave = $"CASE WHEN {t}.IdComanda IS NULL THEN -1 WHEN {t}.IdMesero IS NULL THEN {VentasKitsSql.ClaveSinMesero} ELSE {t}.IdMesero END";
        // Joins first and last names when Apellidos exists. A name that trims to empty becomes
        // NULL and falls through to "Mesero #" plus the id.
        var completo = e.HayApellidosMesero
            ? "NULLIF(LTRIM(RTRIM(ISNULL(m.Nombre, N'') + N' ' + ISNULL(m.Apellidos, N''))), N'')"
            : "NULLIF(LTRIM(RTRIM(m.Nombre)), N'')";
        // Without a waiter column, `Comanda` yields a NULL IdMesero, so every comanda sale is
        // named "(sin mesero)", matching its -2 key.
        var nombre = e.HayMesero ? $"""
CASE WHEN {t}.IdComanda IS NULL THEN N'Mostrador'
                WHEN {t}.IdMesero IS NULL THEN N'(sin mesero)'
                ELSE COALESCE({completo}, N'Mesero #' + CAST({t}.IdMesero AS NVARCHAR(20))) END
""" : $"CASE WHEN {t}.IdComanda IS NULL THEN N'Mostrador' ELSE N'(sin mesero)' END";
        var join = e.HayMesero ? "\n      LEFT JOIN dbo.Meseros m ON m.IdMesero = " + t + ".IdMesero" : "";
        return (clave, nombre, join);
    }

    /// <summary>
    /// Los indicadores de la tarjeta: combos vendidos, venta en combos, venta total, cuentas con combo y
    /// cuentas del periodo.
    /// </summary>
    public static string Indicadores(string where, OrigenKits o, EsquemaKits? e = null)
    {
        // A null schema defaults to `EsquemaKits.Completo`, and every public query does the same.
        e ??= EsquemaKits.Completo;
        var parteDeVentas = CteTickets(where, o, e, conComanda: false);
        // Cuentas counts V, so a ticket with no lines still counts, while CuentasConCombo comes
        // from R. ISNULL makes an empty period return zeros instead of NULLs.
        return $"""
WITH {parteDeVentas},
{CteRenglones(e)}
SELECT CAST(ISNULL(SUM(CASE WHEN R.EsCombo = 1 THEN R.Cantidad END), 0) AS DECIMAL(18,4)) AS CombosVendidos,
       CAST(ISNULL(SUM(CASE WHEN R.EsCombo = 1 THEN R.Importe END), 0) AS DECIMAL(18,2)) AS VentaEnCombos,
       CAST(ISNULL(SUM(R.Importe), 0) AS DECIMAL(18,2)) AS VentaTotal,
       COUNT(DISTINCT CASE WHEN R.EsCombo = 1 THEN R.IdVenta END) AS CuentasConCombo,
       (SELECT COUNT(*) FROM V) AS Cuentas
  FROM R{Pista(e, TocaComandas(e, o, false))}
""";
    }

    public static string PorCombo(string where, OrigenKits o, EsquemaKits? e = null)
    {
        e ??= EsquemaKits.Completo;
        var parteDeVentas = CteTickets(where, o, e, conComanda: false);
        // Only combo lines are grouped. PrecioPromedio is sales over quantity, for example 450 / 3
        // = 150, and NULLIF keeps a zero quantity from dividing.
        return $"""
WITH {parteDeVentas},
{CteRenglones(e)}
SELECT R.IdArticulo AS IdCombo,
       MAX(a.Clave) AS Clave,
       MAX({NombreArticulo("a", "R.IdArticulo", "NULL")}) AS Combo,
       CAST(SUM(R.Cantidad) AS DECIMAL(18,4)) AS CombosVendidos,
       CAST(SUM(R.Importe) AS DECIMAL(18,2)) AS VentaEnCombos,
       COUNT(DISTINCT R.IdVenta) AS CuentasConCombo,
       CAST(SUM(R.Importe) / NULLIF(SUM(R.Cantidad), 0) AS DECIMAL(18,2)) AS PrecioPromedio
  FROM R
  LEFT JOIN dbo.Articulos a ON a.IdArticulo = R.IdArticulo
 WHERE R.EsCombo = 1
 GROUP BY R.IdArticulo
 ORDER BY CombosVendidos DESC, VentaEnCombos DESC, Combo{Pista(e, TocaComandas(e, o, false))}
""";
    }

    /// <summary>Qué se eligió dentro de cada combo: el desglose de <c>DetalleVentasKitItems</c> / <c>DetalleComandaKitItems</c>.</summary>
    public static string QueSeElige(string where, OrigenKits o, EsquemaKits? e = null)
    {
        e ??= EsquemaKits.Completo;
        // A slot is fixed when its KitSlots row has IdArticuloFijo. The window runs after GROUP
        // BY, hence the aggregate nested inside MAX … OVER, and it spreads the flag to every
        // option row of the same combo and slot. If any option row of a slot is fixed, all of them
        // get " (fijo)".
        var activo = e.HayHuecoFijo ? "MAX(CASE WHEN ks.IdArticuloFijo IS NOT NULL THEN 1 ELSE 0 END)" : "0";
        var fijoPorHueco = "MAX(" + activo + ") OVER (PARTITION BY K.IdCombo, K.Hueco)";
        var parteDeVentas = CteTickets(where, o, e, conComanda: false);
        // The third argument to `Pista` is `HayRestaurante` because K's restaurant branch reads
        // MaestroComandas.
        return $"""
WITH {parteDeVentas},
{CteComponentes(e)}
SELECT K.IdCombo,
       MAX({NombreArticulo("ca", "K.IdCombo", "NULL")}) AS Combo,
       K.Hueco AS ClaveHueco,
       MAX({Hueco("K.Hueco")}) + CASE WHEN {fijoPorHueco} = 1 THEN N' (fijo)' ELSE N'' END AS Hueco,
       CAST({fijoPorHueco} AS BIT) AS EsFijo,
       K.IdArticulo,
       MAX(a.Clave) AS Clave,
       MAX({NombreArticulo("a", "K.IdArticulo", "NULLIF(LTRIM(RTRIM(K.NombreSnapshot)), N'')")}) AS Opcion,
       CAST(SUM(K.CantidadCombo) AS DECIMAL(18,4)) AS Combos,
       CAST(SUM(K.Piezas) AS DECIMAL(18,4)) AS Piezas
  FROM K
  LEFT JOIN dbo.Articulos a ON a.IdArticulo = K.IdArticulo
  LEFT JOIN dbo.Articulos ca ON ca.IdArticulo = K.IdCombo
  {(e.HayHuecoFijo ? "LEFT JOIN dbo.KitSlots ks ON ks.IdKitSlot = K.IdKitSlot" : string.Empty)}
 GROUP BY K.IdCombo, K.Hueco, K.IdArticulo
 ORDER BY Combo, K.IdCombo, Hueco, Piezas DESC, Opcion{Pista(e, TocaComandas(e, o, e.HayRestaurante))}
""";
    }

    /// <summary>
    /// Por artículo, las piezas vendidas sueltas y las que salieron dentro de combos; solo los artículos que
    /// aparecen en algún combo.
    /// </summary>
    public static string PiezasSueltasYEnCombos(string where, OrigenKits o, EsquemaKits? e = null)
    {
        e ??= EsquemaKits.Completo;
        var parteDeVentas = CteTickets(where, o, e, conComanda: false);
        // Loose pieces are sale lines that did not break into components, so a combo line with
        // components adds only its pieces, not itself. HAVING keeps articles that appear in some
        // combo. For example, 5 loose and 3 in combos give a total of 8 and 37.5%.
        var esquemaTf = TieneComponentes(e, "dv");
        return $"""
WITH {parteDeVentas},
{CteComponentes(e)},
P AS (
    SELECT K.IdArticulo, CAST(0 AS DECIMAL(18,4)) AS Sueltas, K.Piezas AS EnCombos FROM K
    UNION ALL
    SELECT dv.IdArticulo, CAST(dv.Cantidad AS DECIMAL(18,4)), CAST(0 AS DECIMAL(18,4))
      FROM V
      JOIN dbo.DetalleVentas dv ON dv.IdVenta = V.IdVenta
     WHERE NOT {esquemaTf}
),
C AS (
    SELECT P.IdArticulo, SUM(P.Sueltas) AS Sueltas, SUM(P.EnCombos) AS EnCombos
      FROM P
     GROUP BY P.IdArticulo
    HAVING SUM(P.EnCombos) > 0
)
SELECT C.IdArticulo,
       a.Clave,
       {NombreArticulo("a", "C.IdArticulo", "NULL")} AS Articulo,
       CAST(C.Sueltas AS DECIMAL(18,4)) AS PiezasSueltas,
       CAST(C.EnCombos AS DECIMAL(18,4)) AS PiezasEnCombos,
       CAST(C.Sueltas + C.EnCombos AS DECIMAL(18,4)) AS TotalPiezas,
       CAST(100.0 * C.EnCombos / NULLIF(C.Sueltas + C.EnCombos, 0) AS DECIMAL(9,1)) AS PorcentajeEnCombos
  FROM C
  LEFT JOIN dbo.Articulos a ON a.IdArticulo = C.IdArticulo
 ORDER BY TotalPiezas DESC, Articulo{Pista(e, TocaComandas(e, o, e.HayRestaurante))}
""";
    }

    // Los desgloses por día, canal, mesero y hora comparten las mismas medidas.
    public static string PorDia(string where, OrigenKits o, EsquemaKits? e = null)
    {
        e ??= EsquemaKits.Completo;
        // Groups by the date part of the sale's Fecha, so the time of day does not split a day.
        var parteDeVentas = CteTickets(where, o, e, conComanda: false);
        return $"""
WITH {parteDeVentas},
{CteRenglones(e)}
SELECT CAST(R.Fecha AS DATE) AS Dia,
       {MedidasDimension}
  FROM R
 GROUP BY CAST(R.Fecha AS DATE)
 ORDER BY Dia{Pista(e, TocaComandas(e, o, false))}
""";
    }

    /// <summary>
    /// Por canal se <b>agrupan los tickets</b>, no los renglones: un ticket con combo y otros cincuenta artículos
    /// se repetiría cincuenta veces y multiplicaría las cuentas con combo.
    /// </summary>
    public static string PorCanal(string where, OrigenKits o, EsquemaKits? e = null)
    {
        // The key is computed over TC to group tickets, and the name over G after grouping. Every
        // ticket in a group took the same branch, so G's MAX columns land in that branch again.
        // `TocaComandas` gets true because TC reads MaestroComandas.
        e ??= EsquemaKits.Completo;
        var (tCve, _, tJoin) = Canal(e, "TC");
        var (gCve, gNom, gJoin) = Canal(e, "G");
        var parteDeVentas = CteTickets(where, o, e, conComanda: false);
        return $"""
WITH {parteDeVentas},
{CteRenglones(e)},
{CteTicketsSumados(e)},
G AS (
    SELECT {tCve} AS ClaveCanal,
           MAX(TC.IdComanda) AS IdComanda, MAX(TC.TipoServicio) AS TipoServicio, MAX(TC.IdPlataformaDelivery) AS IdPlataformaDelivery,
           {SumasDeTickets}
      FROM TC
     GROUP BY {tCve}
)
SELECT G.ClaveCanal, {gNom} AS Canal,
       {MedidasSumadas}
  FROM G{gJoin}
 ORDER BY CombosVendidos DESC, Canal{Pista(e, TocaComandas(e, o, true))}
""";
    }

    /// <summary>Por mesero se <b>agrupan los tickets</b>, no los renglones. Ventas de mostrador sin comanda quedan aparte.</summary>
    public static string PorMesero(string where, OrigenKits o, EsquemaKits? e = null)
    {
        // Same scheme as `PorCanal`: a -1 group has only NULL comandas and a -2 group only NULL
        // waiters, so the MAX values reproduce the name.
        e ??= EsquemaKits.Completo;
        var (tCve, _, tJoin) = Mesero(e, "TC");
        var (gCve, gNom, gJoin) = Mesero(e, "G");
        var parteDeVentas = CteTickets(where, o, e, conComanda: false);
        return $"""
WITH {parteDeVentas},
{CteRenglones(e)},
{CteTicketsSumados(e)},
G AS (
    SELECT {tCve} AS IdMeseroClave, MAX(TC.IdComanda) AS IdComanda, MAX(TC.IdMesero) AS IdMesero,
           {SumasDeTickets}
      FROM TC
     GROUP BY {tCve}
)
SELECT G.IdMeseroClave AS IdMesero, {gNom} AS Mesero,
       {MedidasSumadas}
  FROM G{gJoin}
 ORDER BY CombosVendidos DESC, Mesero{Pista(e, TocaComandas(e, o, true))}
""";
    }

    public static string PorHora(string where, OrigenKits o, EsquemaKits? e = null)
    {
        e ??= EsquemaKits.Completo;
        var parteDeVentas = CteTickets(where, o, e, conComanda: false);
        // Groups by hour 0–23 of Hora, or of Fecha when there is no hour column.
        return $"""
WITH {parteDeVentas},
{CteRenglones(e)}
SELECT DATEPART(HOUR, R.Hora) AS Hora,
       {MedidasDimension}
  FROM R
 GROUP BY DATEPART(HOUR, R.Hora)
 ORDER BY Hora{Pista(e, TocaComandas(e, o, false))}
""";
    }

    /// <summary>La lista de los tickets que entran en una cifra de cualquiera de las dimensiones.</summary>
    public static string TicketsDe(
        string where,
        string dimension,
        object llave,
        OrigenKits o = OrigenKits.Todos,
        EsquemaKits? e = null)
    {
        // The generated SQL reads `@llave` (plus `@llaveCombo` and `@llaveHueco` for Opcion),
        // which `ParametrosLlave` binds with matching types.
        e ??= EsquemaKits.Completo;
        if (!DimensionKits.Todas.Contains(dimension))
        {
            throw new ArgumentException("Dimensión desconocida: «" + dimension + "».", nameof(dimension));
        }

        if (dimension == "Opcion" && llave is not LlaveOpcion)
        {
            throw new ArgumentException("La dimensión «Opcion» lleva una LlaveOpcion (combo, hueco y artículo).", nameof(llave));
        }

        // Canal and Mesero keys are evaluated on V, so V needs the comanda columns. Combo, Opcion
        // and Articulo sum sale lines per ticket.
        var unePorRenglon = dimension is "Canal" or "Mesero";
        var desdeRenglon = dimension is "Combo" or "Opcion" or "Articulo";
        string cteKit;
        string sel;
        string como;
        bool unaComanda;

        // Por combo, por opción o por artículo, cada ticket lleva la suma de lo que aporta a la cifra.
        if (desdeRenglon)
        {
            // Each case builds X with one row per ticket, and `sel` names the columns listed by
            // `ColumnasConTotalTickets` for that dimension.
            switch (dimension)
            {
                case "Combo":
                    // Keeps only lines of the keyed article that are kits and sums its quantity
                    // and amount per ticket.
                    cteKit = $"X AS (\r\n    SELECT V.IdVenta, SUM(CAST(dv.Cantidad AS DECIMAL(18,4))) AS Combos, SUM(CAST({Importe(e)} AS DECIMAL(18,2))) AS VentaEnCombos\r\n      FROM V\r\n      JOIN dbo.DetalleVentas dv ON dv.IdVenta = V.IdVenta\r\n      JOIN dbo.Articulos a ON a.IdArticulo = dv.IdArticulo\r\n     WHERE dv.IdArticulo = @llave AND {EsKit(e)}\r\n     GROUP BY V.IdVenta\r\n)";
                    sel = "CAST(X.Combos AS DECIMAL(18,4)) AS CombosVendidos,\r\n       CAST(X.VentaEnCombos AS DECIMAL(18,2)) AS VentaEnCombos";
                    unaComanda = false;
                    break;
                case "Opcion":
                    // Matches combo, slot label and chosen article. An empty `@llaveHueco` matches
                    // unlabelled components, because K stores them as an empty string.
                    cteKit = CteComponentes(e) + ",\r\nX AS (\r\n    SELECT K.IdVenta, SUM(K.CantidadCombo) AS Combos, SUM(K.Piezas) AS Piezas\r\n      FROM K\r\n     WHERE K.IdCombo = @llaveCombo AND K.Hueco = @llaveHueco AND K.IdArticulo = @llave\r\n     GROUP BY K.IdVenta\r\n)";
                    sel = "CAST(X.Combos AS DECIMAL(18,4)) AS CombosConLaOpcion,\r\n       CAST(X.Piezas AS DECIMAL(18,4)) AS PiezasDeLaOpcion";
                    // The restaurant branch of K reads MaestroComandas, and that decides the hint.
                    unaComanda = e.HayRestaurante;
                    break;
                default:
                    // The same loose/in-combo split as `PiezasSueltasYEnCombos`, narrowed to one
                    // article and summed per ticket.
                    cteKit = CteComponentes(e) + ",\r\nP AS (\r\n    SELECT K.IdVenta, CAST(0 AS DECIMAL(18,4)) AS Sueltas, K.Piezas AS EnCombos FROM K WHERE K.IdArticulo = @llave\r\n    UNION ALL\r\n    SELECT dv.IdVenta, CAST(dv.Cantidad AS DECIMAL(18,4)), CAST(0 AS DECIMAL(18,4))\r\n      FROM V\r\n      JOIN dbo.DetalleVentas dv ON dv.IdVenta = V.IdVenta\r\n     WHERE dv.IdArticulo = @llave AND NOT " + TieneComponentes(e, "dv") + "\r\n),\r\nX AS (\r\n    SELECT P.IdVenta, SUM(P.Sueltas) AS Sueltas, SUM(P.EnCombos) AS EnCombos\r\n      FROM P\r\n     GROUP BY P.IdVenta\r\n)";
                    sel = "CAST(X.Sueltas AS DECIMAL(18,4)) AS PiezasSueltas,\r\n       CAST(X.EnCombos AS DECIMAL(18,4)) AS PiezasEnCombos,\r\n       CAST(X.Sueltas + X.EnCombos AS DECIMAL(18,4)) AS TotalPiezas";
                    unaComanda = e.HayRestaurante;
                    break;
            }

            como = e.HayHora ? "v2.Hora" : "v2.Fecha";
            return $"""
WITH {CteTickets(where, o, e, false)},
{cteKit}
SELECT X.IdVenta, {Folio(e)} AS Folio, CAST(v2.Fecha AS DATE) AS Fecha, {como} AS Hora,
       {sel},
       {TotalTicket(e, "X.IdVenta")} AS TotalDelTicket
  FROM X
  JOIN dbo.Ventas v2 ON v2.IdVenta = X.IdVenta
 ORDER BY v2.Fecha{(e.HayHora ? ", v2.Hora" : "")}, X.IdVenta{Pista(e, TocaComandas(e, o, unaComanda), true)}
""";
        }

        // Los combos del ticket y su venta, porque una cuenta con combo puede venir acompañada de otros artículos.
        var esCombo = EsKit(e, "a1");
        // Lists only tickets with at least one combo line, the same tickets counted as
        // CuentasConCombo in the breakdowns.
        var tieneCombo = "EXISTS (SELECT 1 FROM dbo.DetalleVentas d1 JOIN dbo.Articulos a1 ON a1.IdArticulo = d1.IdArticulo WHERE d1.IdVenta = V.IdVenta AND " + esCombo + ")";
        // Reuses the key expression of the matching summary query so the list adds up to that
        // figure. The default branch is the hour, read from Fecha when there is no hour column.
        var aquella = dimension switch
        {
            "Dia" => tieneCombo + " AND CAST(V.Fecha AS DATE) = @llave",
            "Canal" => tieneCombo + " AND " + Canal(e, "V").clave + " = @llave",
            "Mesero" => tieneCombo + " AND " + Mesero(e, "V").clave + " = @llave",
            _ => tieneCombo + " AND DATEPART(HOUR, V.Hora) = @llave",
        };

        // Ventas is joined again only when `Folio` or `TotalTicket` read from v2; otherwise
        // neither expression refers to it.
        var cola = e.HayFolioVenta || e.HayTotalVenta ? "\n  JOIN dbo.Ventas v2 ON v2.IdVenta = F.IdVenta" : "";
        return $"""
WITH {CteTickets(where, o, e, unePorRenglon)},
F AS (
    SELECT V.IdVenta, V.Fecha, V.Hora FROM V WHERE {aquella}
)
SELECT F.IdVenta, {Folio(e)} AS Folio, CAST(F.Fecha AS DATE) AS Fecha, F.Hora,
       CAST(ISNULL(x.Combos, 0) AS DECIMAL(18,4)) AS CombosVendidos,
       CAST(ISNULL(x.VentaEnCombos, 0) AS DECIMAL(18,2)) AS VentaEnCombos,
       {TotalTicket(e, "F.IdVenta")} AS TotalDelTicket
  FROM F{cola}
  OUTER APPLY (SELECT SUM(CASE WHEN {EsKit(e)} THEN dv.Cantidad END) AS Combos,
                      SUM(CASE WHEN {EsKit(e)} THEN {Importe(e)} END) AS VentaEnCombos
                 FROM dbo.DetalleVentas dv
                 LEFT JOIN dbo.Articulos a ON a.IdArticulo = dv.IdArticulo
                WHERE dv.IdVenta = F.IdVenta) x
 ORDER BY F.Fecha, F.Hora, F.IdVenta{Pista(e, TocaComandas(e, o, unePorRenglon), true)}
""";
    }

    /// <summary>
    /// Folio is NULL when the sale has no folio column.
    /// </summary>
    private static string Folio(EsquemaKits e) => e.HayFolioVenta ? "CAST(v2.Folio AS NVARCHAR(100))" : "CAST(NULL AS NVARCHAR(100))";

    /// <summary>
    /// Uses the sale's stored Total when it exists; otherwise it sums the line amounts through
    /// `Importe` on alias dt.
    /// </summary>
    private static string TotalTicket(EsquemaKits e, string idVenta) =>
        e.HayTotalVenta ? "CAST(ISNULL(v2.Total, 0) AS DECIMAL(18,2))" : $"CAST(ISNULL((SELECT SUM({Importe(e, "dt")}) FROM dbo.DetalleVentas dt WHERE dt.IdVenta = {idVenta}), 0) AS DECIMAL(18,2))";

    /// <summary>
    /// Names the figure columns that each drill-down returns, matching the `sel` aliases in
    /// `TicketsDe`. Combo and the non-line dimensions share the default.
    /// </summary>
    internal static IReadOnlyCollection<string> ColumnasConTotalTickets(string dimension) => dimension switch
    {
        "Opcion" => ["CombosConLaOpcion", "PiezasDeLaOpcion"],
        "Articulo" => ["PiezasSueltas", "PiezasEnCombos", "TotalPiezas"],
        _ => ["CombosVendidos", "VentaEnCombos"],
    };

    /// <summary>
    /// Binds the key with the SQL type that each dimension's query compares against. `Poner` reuses
    /// a parameter already on the command, so the same command can run again with a new key without
    /// a duplicate-name error.
    /// </summary>
    public static void ParametrosLlave(SqlCommand cmd, string dimension, object llave)
    {
        void Poner(string nombre, SqlDbType tipo, object? valor)
        {
            if (cmd.Parameters.Contains(nombre))
            {
                cmd.Parameters[nombre].Value = valor;
            }
            else
            {
                cmd.Parameters.Add(nombre, tipo).Value = valor;
            }
        }

        switch (dimension)
        {
            case "Opcion":
                // `TicketsDe` already requires a `LlaveOpcion` here. A null slot becomes "" to
                // match K's empty label.
                var op = (LlaveOpcion)llave;
                Poner("@llave", SqlDbType.Int, op.IdArticulo);
                Poner("@llaveCombo", SqlDbType.Int, op.IdCombo);
                Poner("@llaveHueco", SqlDbType.NVarChar, op.Hueco ?? "");
                break;
            case "Dia":
                // `.Date` drops the time so the value compares with CAST(V.Fecha AS DATE).
                Poner("@llave", SqlDbType.Date, Convert.ToDateTime(llave).Date);
                break;
            case "Canal":
                // Channel keys are text, such as "M" or "P7".
                Poner("@llave", SqlDbType.NVarChar, Convert.ToString(llave) ?? "");
                break;
            default:
                // Combo and article ids, the waiter key (including -1 and -2) and the hour are all
                // integers.
                Poner("@llave", SqlDbType.Int, Convert.ToInt32(llave));
                break;
        }
    }
}
