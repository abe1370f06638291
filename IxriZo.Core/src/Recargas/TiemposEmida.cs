namespace IxriZo.Core.Recargas;

/// <summary>
/// Reglas de los tiempos con que se le pregunta a Emida por una venta sin respuesta: la primera consulta
/// no antes de la espera del envío, las siguientes cada intervalo, y todo dentro de la ventana de la cola.
/// </summary>
public static class TiemposEmida
{
    /// <summary>Tope de la edad con que la cola vuelve a consultar (ColaRecargas.EdadMinimaSegundos).</summary>
    private const int TopeSegundos = 240;

    /// <summary>Lleva los tiempos a los rangos que admite la configuración (espera 5–180 s, intervalo 3–120 s, 1–30 consultas).</summary>
    public static TiemposConsulta Normalizar(TiemposConsulta t) => new(
        Math.Min(Math.Max(t.EsperaSegundos, 5), 180),
        Math.Min(Math.Max(t.IntervaloSegundos, 3), 120),
        Math.Min(Math.Max(t.Consultas, 1), 30));

    /// <summary>Segundos desde el envío hasta la última consulta: la espera más un intervalo entre cada dos consultas.</summary>
    public static int PeorCaso(TiemposConsulta t)
    {
        var n = Normalizar(t);
        return n.EsperaSegundos + (n.Consultas - 1) * n.IntervaloSegundos;
    }

    /// <summary>Segundos (hacia arriba) de las pausas entre reintentos de envío.</summary>
    public static long Pausas(int reintentos, int esperaReintentoMs)
        => ((long)Math.Max(0, reintentos) * Math.Max(0, esperaReintentoMs) + 999) / 1000;

    /// <summary>
    /// Vacío si el peor caso, las pausas y el margen de la cola caben en su tope; si no, el motivo.
    /// </summary>
    public static string CabeEnVentana(TiemposConsulta t, int reintentos, int esperaReintentoMs)
    {
        var n = Normalizar(t);
        long total = PeorCaso(n) + Pausas(reintentos, esperaReintentoMs) + ColaRecargas.MargenSegundos;
        if (total <= TopeSegundos) return string.Empty;
        return $"la espera de {n.EsperaSegundos} s, {n.Consultas} consultas cada {n.IntervaloSegundos} s, las pausas de reintento " +
               $"y {ColaRecargas.MargenSegundos} s de margen suman {total} s y pasan de {TopeSegundos} s. Baje la espera, el intervalo o las consultas.";
    }

    /// <summary>
    /// Cuánto falta para poder hacer la consulta número <paramref name="intento"/> (desde 1): la espera
    /// contada desde el envío y, de la segunda en adelante, el intervalo desde la anterior. Cero = ya.
    /// </summary>
    public static TimeSpan FaltaParaConsulta(TiemposConsulta t, int intento, TimeSpan desdeElEnvio, TimeSpan desdeLaAnterior)
    {
        var n = Normalizar(t);
        var falta = TimeSpan.FromSeconds(n.EsperaSegundos) - desdeElEnvio;
        if (intento > 1)
        {
            var intervalo = TimeSpan.FromSeconds(n.IntervaloSegundos) - desdeLaAnterior;
            if (intervalo > falta) falta = intervalo;
        }
        return falta > TimeSpan.Zero ? falta : TimeSpan.Zero;
    }
}
