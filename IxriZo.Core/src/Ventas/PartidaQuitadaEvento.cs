namespace IxriZo.Core.Ventas;

/// <summary>Fila de `tblVentasPartidasQuitadas`.</summary>
public sealed record PartidaQuitadaEvento(
    AccionPartidaQuitada Accion,
    int? IdArticulo,
    string? Clave,
    string? Descripcion,
    decimal CantidadAntes,
    decimal CantidadDespues,
    decimal PrecioUnitario,
    decimal Importe)
{
    /// <summary>
    /// Planear always sets CantidadDespues below CantidadAntes, so this is positive for every event
    /// it builds.
    /// </summary>
    public decimal CantidadQuitada => CantidadAntes - CantidadDespues;
}

/// <summary>
/// Reglas de las partidas quitadas de un ticket: la clave de cada acción, su texto,
/// el evento que se registra, el destino del ticket y el resumen del reporte.
/// </summary>
public static class PartidaQuitada
{
    public const string ClaveQuitada = "QUITADA";
    public const string ClaveReducida = "REDUCIDA";
    public const string ClaveDescartada = "DESCARTADA";
    public const int DecimalesImporte = 2;
    public const int DecimalesCantidad = 4;

    public static string Clave(AccionPartidaQuitada accion) => accion switch
    {
        AccionPartidaQuitada.Quitada => ClaveQuitada,
        AccionPartidaQuitada.Reducida => ClaveReducida,
        _ => ClaveDescartada,
    };

    /// <summary>
    /// Comparison ignores case and surrounding spaces, so " quitada " reads as "Partida quitada".
    /// </summary>
    public static string Texto(string? clave) => (clave ?? "").Trim().ToUpperInvariant() switch
    {
        ClaveQuitada => "Partida quitada",
        ClaveReducida => "Cantidad reducida",
        ClaveDescartada => "Ticket descartado",
        _ => "Sin clasificar",
    };

    /// <summary>
    /// El evento de una partida tocada, o `null` si no queda nada que declarar.
    /// Solo una reducción conserva cantidad; cualquier otra acción deja la partida en cero.
    /// </summary>
    /// <param name="accion">Lo que se hizo con la partida.</param>
    /// <param name="idArticulo">Artículo de la partida; se descarta si no es positivo.</param>
    /// <param name="clave">Clave del artículo (se recorta a 60).</param>
    /// <param name="descripcion">Descripción del artículo (se recorta a 250).</param>
    /// <param name="cantidadAntes">Cantidad antes del cambio.</param>
    /// <param name="cantidadDespues">Cantidad que queda tras una reducción.</param>
    /// <param name="totalAntes">Importe de la partida antes del cambio.</param>
    public static PartidaQuitadaEvento? Planear(
        AccionPartidaQuitada accion, int? idArticulo, string clave, string descripcion,
        decimal cantidadAntes, decimal cantidadDespues, decimal totalAntes)
    {
        // With no quantity there is no unit price to derive; returning here also avoids dividing
        // by zero below.
        if (cantidadAntes <= 0m) return null;
        // A quantity after the change counts only for a reduction; Quitada and Descartada always
        // record the whole line as removed.
        decimal despues = accion == AccionPartidaQuitada.Reducida ? cantidadDespues : 0m;
        if (despues < 0m) despues = 0m;
        // A "reduction" that keeps or raises the quantity declares nothing.
        if (despues >= cantidadAntes) return null;

        // A negative total is recorded as zero, so price and amount are never negative.
        decimal totalPartida = totalAntes < 0m ? 0m : totalAntes;
        decimal quitada = cantidadAntes - despues;
        // The unit price keeps 4 decimals, the same as quantities; the amount below uses 2.
        decimal precio = Math.Round(totalPartida / cantidadAntes, DecimalesCantidad, MidpointRounding.AwayFromZero);
        // The amount is prorated from the line total rather than from the rounded unit price:
        // total 10.00 for 3 pieces, removing 1, gives 3.33, not 1 × 3.3333.
        decimal importe = Math.Round(totalPartida * quitada / cantidadAntes, DecimalesImporte, MidpointRounding.AwayFromZero);

        return new PartidaQuitadaEvento(
            accion,
            idArticulo.HasValue && idArticulo.Value > 0 ? idArticulo : null,
            Recortar(clave, 60),
            Recortar(descripcion, 250),
            Math.Round(cantidadAntes, DecimalesCantidad, MidpointRounding.AwayFromZero),
            Math.Round(despues, DecimalesCantidad, MidpointRounding.AwayFromZero),
            precio,
            importe);
    }

    /// <summary>
    /// En qué terminó el ticket: `Cobrada` si quedó como venta (id grabado);
    /// `Suspendida` si tiene folio de documento; `Descartada` si se descartó;
    /// `SinDocumento` en otro caso.
    /// </summary>
    public static DestinoTicketQuitado Destino(int? idVenta, string? folioDocumento, bool capturaConDescarte)
    {
        // A recorded sale wins even if the ticket also has a document folio.
        if (idVenta is > 0) return DestinoTicketQuitado.Cobrada;
        if (!string.IsNullOrWhiteSpace(folioDocumento)) return DestinoTicketQuitado.Suspendida;
        return capturaConDescarte ? DestinoTicketQuitado.Descartada : DestinoTicketQuitado.SinDocumento;
    }

    public static string TextoDestino(DestinoTicketQuitado destino, string? folioDocumento) => destino switch
    {
        DestinoTicketQuitado.Cobrada => $"Se cobró: {(folioDocumento ?? "").Trim()}".TrimEnd(' ', ':'),
        DestinoTicketQuitado.Suspendida => $"Se suspendió: {(folioDocumento ?? "").Trim()}",
        DestinoTicketQuitado.Descartada => "Se descartó el ticket",
        _ => "Sin documento",
    };

    /// <summary>
    /// El renglón de resumen del reporte: cuánto se quitó y, aparte, en qué terminó ese
    /// mismo dinero según el destino del ticket.
    /// </summary>
    public static string Resumen(
        int partidas, decimal importe, int tickets,
        decimal importeCobrados, decimal importeSuspendidos, decimal importeDescartados,
        decimal importeSinDocumento)
    {
        // The zero-lines check comes first, so the destination amounts are not read when nothing
        // was removed.
        if (partidas <= 0) return "No hay partidas quitadas en el periodo con los filtros elegidos.";

        var sb = $"{Plural(partidas, "partida quitada", "partidas quitadas")} por {Pesos(importe)} " +
                 $"en {Plural(tickets, "ticket", "tickets")}";

        var aparte = new List<string>();
        // Only positive destination amounts are listed; if none is positive the sentence ends
        // after the count.
        if (importeCobrados > 0m) aparte.Add($"{Pesos(importeCobrados)} de tickets que se cobraron");
        if (importeSuspendidos > 0m) aparte.Add($"{Pesos(importeSuspendidos)} de tickets suspendidos");
        if (importeDescartados > 0m) aparte.Add($"{Pesos(importeDescartados)} de tickets descartados");
        if (importeSinDocumento > 0m) aparte.Add($"{Pesos(importeSinDocumento)} de tickets que " +
                                                 "no terminaron en ningún documento (la ventana se cerró y su borrador sigue en la caja)");

        return aparte.Count == 0 ? sb + "." : sb + ": " + string.Join("; ", aparte) + ".";
    }

    private static string Plural(int n, string uno, string varios)
        => n == 1 ? $"1 {uno}" : $"{n.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture)} {varios}";

    private static string Pesos(decimal v) => "$" + v.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);

    private static string? Recortar(string? s, int largo)
    {
        string r = (s ?? "").Trim();
        // Trimming happens before the length check, so spaces do not use up the 60 or 250 limit.
        return r.Length > largo ? r[..largo] : r;
    }
}
