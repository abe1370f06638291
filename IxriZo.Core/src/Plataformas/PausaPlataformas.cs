/*
 * Decides whether a pause is in effect and validates a requested length. No length means the pause
 * is indefinite, and 1 to 1440 minutes yields a resume time in whole UTC seconds with Spanish
 * text.
 */
using System.Globalization;

namespace IxriZo.Core.Plataformas;

public static class PausaPlataformas
{
    public const int MinutosMaximos = 24*60;

    public static bool EstaPausada(bool ultimaPausa, DateTime? reanudarUtc, DateTime ahoraUtc)
    {
        if (!ultimaPausa) return false;

        // A null resume time pauses until someone resumes it. At the exact resume instant the
        // pause has already ended.
        return reanudarUtc.HasValue ? reanudarUtc.Value > ahoraUtc : true;
    }

    public static (bool Valido, DateTime? ReanudarUtc, string Detalle) Regreso(DateTime ahoraUtc, int? minutos)
    {
        if (minutos is not { } m)
            return (true, null, "Hasta que alguien la reanude.");

        if (m<1)
            return (false, null, "La pausa tiene que durar al menos un minuto.");

        if (m>MinutosMaximos)
            return (false, null,
                   "Una pausa no puede durar más de un día: para dejar de vender más tiempo, dé de baja el enlace.");

        DateTime regreso=ahoraUtc.AddMinutes(m);
        // Drops the sub-second ticks, so 10:15:30.750 becomes 10:15:30, and marks the result as
        // Utc.
        var solo=new DateTime(regreso.Ticks-(regreso.Ticks%TimeSpan.TicksPerSecond), DateTimeKind.Utc);
        return (true, solo, "Se reanuda sola en "+Duracion(m)+".");
    }

    public static string Duracion(int minutos)
    {
        if (minutos<60)
            return minutos==1? "1 minuto" : minutos.ToString(CultureInfo.InvariantCulture)+" minutos";

        // For example, 90 gives "1 h 30 min" and 120 gives "2 horas".
        int h=minutos/60, m=minutos%60;
        string horas=h==1? "1 hora" : h.ToString(CultureInfo.InvariantCulture)+" horas";
        return m==0? horas : h.ToString(CultureInfo.InvariantCulture)+" h "+m.ToString(CultureInfo.InvariantCulture)+" min";
    }
}
