using System.Globalization;
using IxriZo.Core.Crm;

namespace IxriZo.Core.Crm;

// Fecha rápida del selector "próximo seguimiento".
public sealed record FechaRapidaCrm(string Texto, DateTime Fecha);

// Textos y tonos que la UI muestra del CRM: las tarjetas de la agenda, del embudo y del
// reporte, el texto del plazo del seguimiento, el aviso de enfriamiento y los accesos rápidos
// del próximo seguimiento. Del embudo toma solo resúmenes y montos que ya vienen calculados.
public static class PresentacionCrm
{
    // Forma de la cifra en moneda, con el formato de pesos del panel.
    public static string Pesos(decimal v) => "$" + v.ToString("#,##0.00", Inv);

    // Cantidad con su palabra en singular o plural; con "cero", el texto para cuando no hay ninguno.
    public static string Conteo(int n, string singular, string plural, string? cero = null) => n switch
    {
        0 when cero != null => cero,
        1 => "1 " + singular,
        _ => N(n) + " " + plural,
    };

    // Atención del día: qué toca hacer hoy. Orden de las tarjetas del tablero.
    public static IReadOnlyList<TarjetaCrm> TarjetasAgenda(
        int hoy, int vencidos, int sinActividad, int umbral,
        decimal ponderado, int abiertas, decimal montoAbierto) => new TarjetaCrm[]
    {
        new TarjetaCrm("Para hoy", N(hoy),
            hoy == 0 ? "Nada agendado para hoy"
                     : Conteo(hoy, "seguimiento por atender", "seguimientos por atender"),
            SenalCrm.Ninguna),
        new TarjetaCrm("Vencidos", N(vencidos),
            vencidos == 0 ? "Al corriente" : "Atiéndalos primero",
            vencidos > 0 ? SenalCrm.Malo : SenalCrm.Ninguna),
        new TarjetaCrm("Se están enfriando", N(sinActividad),
            umbral <= 0 ? "Aviso apagado en Configuración"
                        : sinActividad == 0 ? "Ninguno pasa de " + Conteo(umbral, "día", "días") + " sin actividad"
                                            : "Más de " + Conteo(umbral, "día", "días") + " sin actividad",
            sinActividad > 0 && umbral > 0 ? SenalCrm.Alerta : SenalCrm.Ninguna),
        new TarjetaCrm("Embudo ponderado", Pesos(ponderado),
            abiertas == 0 ? "Sin oportunidades abiertas"
                          : Conteo(abiertas, "abierta", "abiertas") + " por " + Pesos(montoAbierto),
            SenalCrm.Ninguna),
    };

    // Resumen del embudo: monto abierto, ponderado, ganado y estancadas.
    public static IReadOnlyList<TarjetaCrm> TarjetasEmbudo(
        EmbudoCrm.Resumen r, decimal montoGanado, int diasCerradas, int frias, int umbral)
    {
        // A period of zero or less leaves the card title without a day count.
        var periodo = diasCerradas <= 0 ? "Ganado" : "Ganado · últimos " + Conteo(diasCerradas, "día", "días");
        return new TarjetaCrm[]
        {
            new TarjetaCrm("Abierto", Pesos(r.MontoAbierto),
                Conteo(r.Abiertas, "oportunidad abierta", "oportunidades abiertas", "Sin oportunidades abiertas"),
                SenalCrm.Ninguna),
            new TarjetaCrm("Ponderado", Pesos(r.Ponderado),
                "Monto por la probabilidad de su etapa", SenalCrm.Ninguna),
            new TarjetaCrm(periodo, Pesos(montoGanado),
                r.Ganadas + r.Perdidas == 0 ? "Ninguna venta decidida"
                                            : Conteo(r.Ganadas, "ganada", "ganadas") + " · "
                                              + Conteo(r.Perdidas, "perdida", "perdidas"),
                r.Ganadas > 0 ? SenalCrm.Informativa : SenalCrm.Ninguna),
            new TarjetaCrm("Se están enfriando", N(frias),
                umbral <= 0 ? "Aviso apagado en Configuración"
                            : frias == 0 ? "Todos con actividad reciente"
                                         : "Más de " + Conteo(umbral, "día", "días") + " sin actividad",
                frias > 0 && umbral > 0 ? SenalCrm.Alerta : SenalCrm.Ninguna),
        };
    }

    // Lo ya vendido en un conjunto de oportunidades. Suma el monto de las que están en una
    // etapa ganada y no hace nada con las demás. Rige para el periodo que pidan.
    public static decimal MontoGanado(
        IEnumerable<EmbudoCrm.Oportunidad> oportunidades,
        IReadOnlyDictionary<int, EtapaDef> etapas) =>
        EmbudoCrm.Redondear((oportunidades ?? System.Linq.Enumerable.Empty<EmbudoCrm.Oportunidad>())
            .Where(o => etapas.TryGetValue(o.IdEtapa, out var e) && e.EsGanada)
            .Sum(o => EmbudoCrm.Monto(o.MontoEstimado, o.TotalCotizacion)));

    // Crecimiento del embudo por periodo.
    public static IReadOnlyList<TarjetaCrm> TarjetasReporte(IReadOnlyList<ReporteEmbudoCrm.Renglon> renglones)
    {
        // A null list is treated as empty. Every sum is then zero, and the close rate shows "—".
        renglones ??= Array.Empty<ReporteEmbudoCrm.Renglon>();
        var oportunidades = renglones.Sum(r => r.Oportunidades);
        var ganadas = renglones.Sum(r => r.Ganadas);
        var perdidas = renglones.Sum(r => r.Perdidas);
        // Open opportunities don't count toward the close rate. With 3 won and 1 lost, the card
        // shows 75 %.
        var decididas = ganadas + perdidas;
        // The weighted amount shown on the second card adds up the unrounded values and rounds
        // once at the end. This keeps per-row rounding from piling up.
        var ganado = renglones.Sum(r => r.MontoGanado);

        return new TarjetaCrm[]
        {
            new TarjetaCrm("Oportunidades registradas", N(oportunidades),
                Conteo(renglones.Sum(r => r.Abiertas), "sigue abierta", "siguen abiertas", "Ninguna sigue abierta"),
                SenalCrm.Ninguna),
            new TarjetaCrm("Abierto", Pesos(renglones.Sum(r => r.MontoAbierto)),
                "Ponderado: " + Pesos(EmbudoCrm.Redondear(renglones.Sum(r => r.PonderadoExacto))),
                SenalCrm.Ninguna),
            new TarjetaCrm("Ganado", Pesos(ganado),
                decididas == 0 ? "Ninguna venta decidida"
                               : Conteo(ganadas, "ganada", "ganadas", "Ninguna ganada"),
                ganadas > 0 ? SenalCrm.Informativa : SenalCrm.Ninguna),
            new TarjetaCrm("Porcentaje de cierre",
                decididas == 0 ? "—" : (EmbudoCrm.Redondear(ganadas * 100m / decididas)).ToString("0.##", Inv) + " %",
                decididas == 0 ? "Sin ventas decididas en el periodo" : N(ganadas) + " de " + Conteo(decididas, "decidida", "decididas"),
                SenalCrm.Ninguna),
        };
    }

    // Próximo seguimiento: texto de plazo y tono. Sin seguimiento, no hay nada que vigilar.
    public static (string Texto, SenalCrm Senal) ProximoSeguimiento(DateTime? fecha, DateTime ahora)
    {
        // Without a date there is nothing to check, so no tone is given.
        if (fecha is not { } d)
            return ("Sin seguimiento agendado", SenalCrm.Ninguna);

        // Only today and overdue get a warning tone. Every other state is shown as an upcoming
        // date with no signal.
        return SeguimientoCrm.Clasificar(d, false, ahora) switch
        {
            SeguimientoCrm.Estado.Hoy => ("Seguimiento hoy a las " + d.ToString("HH:mm", Inv), SenalCrm.Alerta),
            SeguimientoCrm.Estado.Vencido => ("Seguimiento vencido: " + d.ToString("dd/MM/yyyy HH:mm", Inv), SenalCrm.Malo),
            _ => ("Próximo seguimiento: " + d.ToString("dd/MM/yyyy HH:mm", Inv), SenalCrm.Ninguna),
        };
    }

    // Último contacto: texto de días sin actividad y tono, con el aviso de enfriamiento.
    public static (string Texto, SenalCrm Senal) Actividad(int diasSinActividad, bool alerta)
    {
        // The caller's flag alone decides the cooling warning. The day count only supplies the
        // text.
        var texto = SeguimientoCrm.TextoActividad(diasSinActividad);
        return alerta
            ? ("Se está enfriando · " + texto, SenalCrm.Alerta)
            : (texto, SenalCrm.Ninguna);
    }

    // Accesos rápidos: días habituales con su hora por defecto.
    public static IReadOnlyList<FechaRapidaCrm> FechasRapidas(DateTime ahora)
    {
        // One rounded time is shared by all three shortcuts, so only the day changes between them.
        var hora = HoraRedondeada(ahora.TimeOfDay);
        return new[]
        {
            new FechaRapidaCrm("Mañana", ahora.Date.AddDays(1) + hora),
            new FechaRapidaCrm("En 3 días", ahora.Date.AddDays(3) + hora),
            new FechaRapidaCrm("En una semana", ahora.Date.AddDays(7) + hora),
        };
    }

    // Hora al múltiplo de 30 minutos siguiente, hacia el futuro.
    //
    // Acota la hora a 23:30 para no pasar al día siguiente.
    public static TimeSpan HoraRedondeada(TimeSpan hora)
    {
        var paso = TimeSpan.FromMinutes(30).Ticks;
        // Seconds are dropped, then the minutes are rounded up to the next multiple of 30 by
        // ceiling division. So 10:01 becomes 10:30, 10:30 stays 10:30, and 10:30:45 also stays
        // 10:30.
        var redondeada = (new TimeSpan(hora.Hours, hora.Minutes, 0).Ticks + paso - 1) / paso * paso;
        var maximo = new TimeSpan(23, 30, 0).Ticks;
        // Anything past 23:30 would round up to 24:00 and spill into the next day when added to a
        // date, so it is capped. As a result, 23:45 gives 23:30, which is earlier than the time
        // passed in.
        return TimeSpan.FromTicks(Math.Min(redondeada, maximo));
    }

    /// <summary>
    /// Whole counts use thousands separators, so 1234 is shown as "1,234".
    /// </summary>
    private static string N(int n) => n.ToString("#,##0", Inv);

    /// <summary>
    /// Invariant culture keeps the separators fixed whatever the machine's culture: a comma for
    /// thousands and a point for decimals. For example, 1234.5 is shown as "$1,234.50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
}
