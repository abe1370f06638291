namespace IxriZo.Core.Restaurante;

/// <summary>
/// Tiempo que lleva abierta una cuenta, mirando al reloj en tiempo real
/// a partir de un valor leído antes.
/// </summary>
public static class TiempoAbierto
{
    /// <summary>
    /// Segundos transcurridos: valor leído + la edad de la lectura, así el
    /// reloj sigue corriendo entre lecturas. <c>null</c> si no hubo valor.
    /// Una <paramref name="desdeLaLectura"/> negativa se toma como cero.
    /// </summary>
    public static TimeSpan? Transcurrido(int? segundosAlLeer, TimeSpan desdeLaLectura)
    {
        if (segundosAlLeer is not int segundos)
            return null;
        if (desdeLaLectura < TimeSpan.Zero)
            desdeLaLectura = TimeSpan.Zero;
        // Example: 125 s read and 10 s since the read gives 135 s; a negative stored value can
        // still result in zero.
        var transcurrido = TimeSpan.FromSeconds(segundos) + desdeLaLectura;
        return transcurrido < TimeSpan.Zero ? TimeSpan.Zero : transcurrido;
    }

    /// <summary>
    /// Minutos completos de un lapso en segundos (entero truncado).
    /// <c>null</c> si no hay valor o es negativo.
    /// </summary>
    public static int? MinutosCompletos(int? segundos)
    {
        if (segundos is null || segundos.Value < 0)
            return null;
        // Integer division truncates: 119 s gives 1 minute.
        return segundos.Value / 60;
    }
}
