namespace IxriZo.Core.Restaurante;

/// <summary>
/// Meta de tiempo de preparación capturada para un artículo.
/// </summary>
public readonly struct MetaPreparacion
{
    /// <summary>Hasta este tiempo la partida va bien (ámbar a partir de él).</summary>
    public int MinutosAmbar { get; }

    /// <summary>Pasado este tiempo la partida ya va tarde (rojo).</summary>
    public int MinutosRojo { get; }

    public MetaPreparacion(int minutosAmbar, int minutosRojo)
    {
        MinutosAmbar = minutosAmbar;
        MinutosRojo = minutosRojo;
    }

    /// <summary>True si la meta está capturada (al menos uno de los dos tiempos).</summary>
    public bool Capturada => MinutosAmbar > 0 || MinutosRojo > 0;
}

/// <summary>
/// Resultado de medir el tiempo de preparación de una partida.
/// </summary>
public readonly struct EstadoPreparacion
{
    /// <summary>Minutos transcurridos (entero hacia abajo).</summary>
    public int Minutos { get; }

    public SemaforoPreparacion Semaforo { get; }

    /// <summary>
    /// True si la partida aún no se surte: su tiempo se cuenta contra el
    /// reloj.
    /// </summary>
    public bool EnCurso { get; }

    /// <summary>
    /// Minutos que la partida lleva de demora sobre su meta ROJA (0 si va
    /// bien o no tiene meta).
    /// </summary>
    public int MinutosRetraso { get; }

    /// <summary>
    /// En lenguaje de cliente. Vacío si no hay nada raro.
    /// </summary>
    public string Motivo { get; }

    public EstadoPreparacion(int minutos, SemaforoPreparacion semaforo, bool enCurso, int minutosRetraso, string motivo)
    {
        Minutos = minutos;
        Semaforo = semaforo;
        EnCurso = enCurso;
        MinutosRetraso = minutosRetraso;
        Motivo = motivo ?? string.Empty;
    }
}

public static class SlaPreparacion
{
    /// <summary>
    /// Tope por defecto de los tiempos que se cuentan (12 h).
    /// </summary>
    public const int MinutosTopeDefault = 720;

    /// <summary>
    /// Clasifica el tiempo de preparación de una partida. Puras funciones
    /// sobre momentos ya resueltos.
    ///
    /// <paramref name="ahora"/> solo importa para una partida EN CURSO
    /// (<paramref name="surtido"/> null). Ya surtida, el reloj no avanza.
    ///
    /// Una <c>meta</c> sin capturar es
    /// <see cref="SemaforoPreparacion.SinMeta"/>, NUNCA verde; el tiempo
    /// igual se calcula para mostrarlo, solo no se juzga.
    ///
    /// Devuelve <see cref="EstadoPreparacion.Minutos"/> en 0 y
    /// <see cref="SemaforoPreparacion.SinMeta"/> cuando NO hay manera de
    /// medir (surtido antes de ordenado).
    /// </summary>
    /// <param name="minutosTope">
    /// Techo de los minutos que se cuentan: una partida que lo pasa se
    /// recorta a él y lo dice en el motivo. 0 = sin tope.
    /// </param>
    public static EstadoPreparacion Calcular(DateTime ordenado, DateTime? surtido, DateTime ahora, MetaPreparacion meta, int minutosTope = MinutosTopeDefault)
    {
        bool enCurso = surtido is null;
        var cerrado = surtido ?? ahora;

        // Covers fulfilled-before-ordered, and also "ahora" earlier than the order time for an
        // item still in progress.
        if (cerrado < ordenado)
            return new EstadoPreparacion(0, SemaforoPreparacion.SinMeta, enCurso, 0,
                "La hora de surtido es anterior a la de ordenado: no se puede medir.");

        // Floor: 14 min 59 s counts as 14.
        var minutos = (int)Math.Floor((cerrado - ordenado).TotalMinutes);
        if (minutos < 0)
            minutos = 0;

        string motivo = string.Empty;
        // Example: with the default 720, an item open for 800 min is reported as 720 with a
        // reason.
        if (minutosTope > 0 && minutos > minutosTope)
        {
            minutos = minutosTope;
            motivo = $"Se recortó al tope de {minutosTope} min: la partida quedó abierta sin surtir.";
        }

        // A clamp reason takes priority over the "no target" text, since only one reason is kept.
        if (!meta.Capturada)
            return new EstadoPreparacion(minutos, SemaforoPreparacion.SinMeta, enCurso, 0,
                motivo.Length > 0 ? motivo : "El artículo no tiene tiempo de preparación capturado.");

        // Si falta uno de los dos tiempos se usa el otro; si vienen
        // intercambiados, se ordenan.
        int ambar = meta.MinutosAmbar > 0 ? meta.MinutosAmbar : meta.MinutosRojo;
        int rojo = meta.MinutosRojo > 0 ? meta.MinutosRojo : meta.MinutosAmbar;
        if (ambar > rojo)
            (ambar, rojo) = (rojo, ambar);
        // Both thresholds are inclusive: with 10/20, minute 10 is Buena, minute 20 is Atencion,
        // minute 21 is Mala with 1 minute of delay.
        var semaforo = minutos <= ambar ? SemaforoPreparacion.Buena
                     : minutos <= rojo ? SemaforoPreparacion.Atencion
                     : SemaforoPreparacion.Mala;
        var retraso = semaforo == SemaforoPreparacion.Mala && minutos > rojo ? minutos - rojo : 0;
        return new EstadoPreparacion(minutos, semaforo, enCurso, retraso, motivo);
    }

    /// <summary>
    /// Minutos enteros hacia abajo entre dos momentos; 0 si
    /// <paramref name="hasta"/> es anterior a <paramref name="desde"/>.
    /// </summary>
    public static int MinutosEntre(DateTime desde, DateTime hasta)
    {
        if (hasta < desde)
            return 0;
        return (int)Math.Floor((hasta - desde).TotalMinutes);
    }
}
