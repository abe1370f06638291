namespace IxriZo.Core.Asistencia;

/// <summary>
/// El cálculo usa ISO (lunes = 1 … domingo = 7), como usa el contador y como la columna
/// <c>DiasOperativos.DiaSemana</c> (<c>CHECK BETWEEN 1 AND 7</c>).
/// </summary>
/// <remarks>
/// La enumeración de .NET va de otra manera: el domingo es 0 y el lunes 1; los días
/// siguen en el orden civil. Sin convertir, el domingo quedaría fuera del rango 1 a 7
/// que acepta la columna.
/// </remarks>
public static class DiaSemanaIso
{
    /// <summary>D&#xed;a de .NET a ISO.</summary>
    public static byte AIso(DayOfWeek d)
    {
        // A cast integer such as (DayOfWeek)9 is not a defined value and would otherwise come out
        // as 9, outside 1–7.
        if (!Enum.IsDefined(d)) throw new ArgumentOutOfRangeException(nameof(d), d, "No es un día de la semana.");
        // Monday–Saturday are 1–6 in both numberings, so only Sunday (0) maps: Sunday gives 7.
        return d == DayOfWeek.Sunday ? (byte)7 : (byte)d;
    }

    /// <summary>ISO a d&#xed;a de .NET. Lo que no es 1-7 es un error de programaci&#xf3;n, no de dato.</summary>
    public static DayOfWeek DesdeIso(byte iso)
    {
        // Checked before casting, since 0 or 8 would cast to an undefined or wrong DayOfWeek.
        if (iso < 1 || iso > 7)
            throw new ArgumentOutOfRangeException(nameof(iso), iso, "El día de la semana ISO va de 1 (lunes) a 7 (domingo).");
        // Inverse of AIso: 7 returns Sunday (0), 3 returns Wednesday.
        return iso == 7 ? DayOfWeek.Sunday : (DayOfWeek)iso;
    }
}
