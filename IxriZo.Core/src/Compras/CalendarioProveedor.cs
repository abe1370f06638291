using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Compras;

/// <summary>Un día marcado en la agenda de un proveedor.</summary>
public sealed class DiaProveedor
{
    /// <summary>1=lunes … 7=domingo.</summary>
    public int Dia { get; set; }

    /// <summary>El proveedor pasa a tomar el pedido ese día.</summary>
    public bool Visita { get; set; }

    /// <summary>El proveedor entrega ese día.</summary>
    public bool Entrega { get; set; }
}

/// <summary>
/// La agenda de un proveedor ya resuelta contra una fecha: qué día es hoy para
/// él y cuándo vuelven a verlo y a recibirle.
/// </summary>
public readonly struct AgendaProveedor
{
    /// <summary>Hoy es su día de visita.</summary>
    public bool VisitaHoy { get; }

    /// <summary>Hoy entrega.</summary>
    public bool EntregaHoy { get; }

    /// <summary>Próxima visita; null si no trae días de visita capturados.</summary>
    public DateTime? ProximaVisita { get; }

    /// <summary>Próxima entrega; null si no trae días de entrega capturados.</summary>
    public DateTime? ProximaEntrega { get; }

    /// <summary>Trae calendario capturado. Sin calendario NO se sabe: no se
    /// asume "todos los días pasan".</summary>
    public bool TieneCalendario { get; }

    /// <summary>Frase lista para mostrar al comprador o al vendedor.</summary>
    public string Resumen { get; }

    internal AgendaProveedor(
        bool visitaHoy,
        bool entregaHoy,
        DateTime? proxV,
        DateTime? proxE,
        bool tiene,
        string resumen)
    {
        VisitaHoy = visitaHoy;
        EntregaHoy = entregaHoy;
        ProximaVisita = proxV;
        ProximaEntrega = proxE;
        TieneCalendario = tiene;
        Resumen = resumen;
    }
}

/// <summary>
/// Calendario semanal de visita y entrega de cada proveedor. Semana LUN–DOM.
/// </summary>
public static class CalendarioProveedor
{
    public const int PrimerDia = 1;
    public const int UltimoDia = 7;

    /// <summary>Número de día de la convención: lunes=1 … domingo=7.</summary>
    public static int DiaDe(DateTime fecha) =>
        fecha.DayOfWeek == DayOfWeek.Sunday ? UltimoDia : (int)fecha.DayOfWeek;

    /// <summary>
    /// Any number outside 1..7 gives an empty name.
    /// </summary>
    public static string NombreDia(int dia) => dia switch
    {
        PrimerDia => "Lunes",
        2 => "Martes",
        3 => "Miércoles",
        4 => "Jueves",
        5 => "Viernes",
        6 => "Sábado",
        UltimoDia => "Domingo",
        _ => string.Empty,
    };

    public static bool DiaValido(int dia) => dia is >= PrimerDia and <= UltimoDia;

    /// <summary>
    /// Resuelve hoy contra la agenda del proveedor. <paramref name="hoy"/> se
    /// recibe por parámetro (no se lee el reloj adentro) para que sea
    /// comprobable sin reloj.
    /// </summary>
    public static AgendaProveedor Resolver(IEnumerable<DiaProveedor> dias, DateTime hoy)
    {
        // Un mismo día puede venir repetido con datos distintos: se mezcla con OR.
        var vistos = (dias ?? Enumerable.Empty<DiaProveedor>())
            .Where(d => d != null && DiaValido(d.Dia) && (d.Visita || d.Entrega))
            .GroupBy(d => d.Dia)
            .Select(g => new DiaProveedor
            {
                Dia = g.Key,
                Visita = g.Any(x => x.Visita),
                Entrega = g.Any(x => x.Entrega),
            })
            .OrderBy(d => d.Dia)
            .ToList();

        // Without a valid day, nothing is assumed. Both next dates stay null and TieneCalendario
        // is false.
        if (vistos.Count == 0)
        {
            return new AgendaProveedor(false, false, null, null, false,
                "Sin calendario capturado: no se sabe qué días pasa ni cuándo entrega.");
        }

        // The time of day is dropped, so the next dates fall at midnight and day differences are
        // whole days.
        var fecha = hoy.Date;
        int hoyNum = DiaDe(fecha);

        var visitaHoy = vistos.Any(d => d.Dia == hoyNum && d.Visita);
        var entregaHoy = vistos.Any(d => d.Dia == hoyNum && d.Entrega);
        var proxV = Proxima(vistos, fecha, hoyNum, v => v.Visita);
        var proxE = Proxima(vistos, fecha, hoyNum, v => v.Entrega);

        return new AgendaProveedor(visitaHoy, entregaHoy, proxV, proxE, true,
            Describir(vistos, visitaHoy, entregaHoy, proxV, proxE, fecha));
    }

    /// <summary>La siguiente fecha en que aplica lo pedido, hoy incluido.</summary>
    private static DateTime? Proxima(
        List<DiaProveedor> dias,
        DateTime hoy,
        int hoyNum,
        Func<DiaProveedor, bool> aplica)
    {
        // Returns null when no day qualifies, so the loop only runs when a match is certain.
        if (!dias.Any(aplica)) return null;

        // Offsets 0 through 7 cover a full week starting from today. Offset 0 means a matching day
        // returns today itself.
        for (int desplaza = 0; desplaza <= UltimoDia; desplaza++)
        {
            // Maps hoyNum plus an offset back into 1..7. Example: Saturday (6) with offset 3 gives
            // (5+3)%7+1 = 2, Tuesday.
            int dia = (hoyNum - PrimerDia + desplaza) % UltimoDia + PrimerDia;
            if (dias.Any(d => d.Dia == dia && aplica(d)))
            {
                return hoy.AddDays(desplaza);
            }
        }

        return null;
    }

    private static string Describir(
        List<DiaProveedor> dias,
        bool visitaHoy,
        bool entregaHoy,
        DateTime? proxV,
        DateTime? proxE,
        DateTime hoy)
    {
        var partes = new List<string>();

        // When today matches, the "HOY" sentence replaces the next-date sentence, because Proxima
        // would have returned today anyway.
        if (visitaHoy)
        {
            partes.Add("HOY pasa a tomar el pedido.");
        }
        else if (proxV is DateTime v)
        {
            partes.Add($"Próxima visita: {NombreDia(DiaDe(v))} {v:dd/MM} ({EnCuantos(hoy, v)}).");
        }
        else
        {
            partes.Add("No tiene días de visita capturados.");
        }

        if (entregaHoy)
        {
            partes.Add("HOY entrega.");
        }
        else if (proxE is DateTime e)
        {
            partes.Add($"Próxima entrega: {NombreDia(DiaDe(e))} {e:dd/MM} ({EnCuantos(hoy, e)}).");
        }
        else
        {
            partes.Add("No tiene días de entrega capturados.");
        }

        // The two sentences are joined with two spaces.
        return string.Join("  ", partes);
    }

    private static string EnCuantos(DateTime hoy, DateTime fecha)
    {
        // Both dates are truncated to midnight, so the cast gives an exact day count between 0 and
        // 6 for the dates Proxima produces.
        var dias = (int)(fecha.Date - hoy.Date).TotalDays;
        return dias switch
        {
            0 => "hoy",
            1 => "mañana",
            _ => $"en {dias} días",
        };
    }

    /// <summary>Lista corta de los días que aplican, en orden de la semana.</summary>
    public static string Etiqueta(IEnumerable<DiaProveedor> dias, ActividadProveedor que)
    {
        // A day is included if it matches any flag in que. Repeated day entries appear only once,
        // in Monday-to-Sunday order.
        var nombres = (dias ?? Enumerable.Empty<DiaProveedor>())
            .Where(d => d != null && DiaValido(d.Dia) && (
                (que.HasFlag(ActividadProveedor.Visita) && d.Visita) ||
                (que.HasFlag(ActividadProveedor.Entrega) && d.Entrega)))
            .Select(d => d.Dia)
            .Distinct()
            .OrderBy(d => d)
            .Select(NombreDia)
            .ToList();

        // Returns an empty string, not a placeholder, when nothing applies.
        return nombres.Count == 0 ? string.Empty : string.Join(", ", nombres);
    }
}
