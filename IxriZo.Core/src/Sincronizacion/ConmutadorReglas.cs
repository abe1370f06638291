namespace IxriZo.Core.Sincronizacion;

/// <summary>
/// El criterio del conmutador puro, separado del tráfico y del reloj para que se
/// pueda probar sin red. Decide dos cosas: cuándo dejar de apuntar a Azure y
/// cuándo regresar.
/// <para>
/// — Dejar de apuntar: con <see cref="UmbralFallos"/> fallos de red o de base
/// en una ventana corta, el cliente salta a la base local desde la cola.
/// </para>
/// <para>
/// — Regresar: <i>solo</i> con el servidor probado en uso real, con la
/// <b>cola vacía</b> y tras un periodo de estabilidad, y con margen de tiempo
/// desde el último cambio para no oscilar.
/// </para>
/// </summary>
public sealed class ConmutadorReglas
{
    /// <summary>Fallos de red/base, en <see cref="VentanaFallos"/>, para conmutar a local.</summary>
    public int UmbralFallos { get; }

    /// <summary>Ventana en la que se cuentan los fallos.</summary>
    public System.TimeSpan VentanaFallos { get; }

    /// <summary>Cuánto debe haberse probado Azure sano antes de regresar.</summary>
    public System.TimeSpan EstabilidadRegreso { get; }

    /// <summary>Margen mínimo entre cambios, para no oscilar.</summary>
    public System.TimeSpan Cooldown { get; }

    /// <summary>
    /// Times of the recent failures, oldest first; entries older than the window are dropped only
    /// when a new failure arrives.
    /// </summary>
    private readonly System.Collections.Generic.Queue<System.DateTime> _fallos = new();
    private System.DateTime? _ultimoCambio;

    /// <param name="umbralFallos">Fallos necesarios para conmutar.</param>
    public ConmutadorReglas(int umbralFallos = 3,
                            System.TimeSpan? ventanaFallos = null,
                            System.TimeSpan? estabilidadRegreso = null,
                            System.TimeSpan? cooldown = null)
    {
        // A threshold of zero would switch on the first call regardless of failures, so it is
        // rejected.
        if (umbralFallos < 1)
            throw new System.ArgumentException("El umbral de fallos debe ser ≥ 1.");
        UmbralFallos       = umbralFallos;
        VentanaFallos      = ventanaFallos      ?? System.TimeSpan.FromMinutes(2);
        EstabilidadRegreso = estabilidadRegreso ?? System.TimeSpan.FromMinutes(5);
        Cooldown           = cooldown           ?? System.TimeSpan.FromMinutes(2);
    }

    /// <summary>
    /// Anota un fallo de red/base y dice si toca conmutar a la base local.
    /// </summary>
    public bool RegistrarFalloAzure(System.DateTime ahora)
    {
        // The new failure is queued before pruning, so it always counts toward the threshold
        // itself.
        _fallos.Enqueue(ahora);
        // Pruning assumes non-decreasing timestamps; an older time after a newer one would leave
        // stale entries at the front.
        while (_fallos.Count > 0 && ahora - _fallos.Peek() > VentanaFallos)
            _fallos.Dequeue();

        // During cooldown the failure is still recorded, so once the margin ends a single further
        // failure can trigger the switch if the others remain within the window.
        if (EnCooldown(ahora))
            return false;
        return _fallos.Count >= UmbralFallos;
    }

    /// <summary>Un exitoso en Azure limpia los fallos acumulados.</summary>
    public void RegistrarExitoAzure(System.DateTime ahora)
    {
        // The time is unused; clearing does not depend on it.
        _ = ahora;
        _fallos.Clear();
    }

    /// <summary>Fallos acumulados y vigentes.</summary>
    public int FallosVigentes => _fallos.Count;

    /// <summary>
    /// Dice si ya se puede regresar a Azure: cola vacía, Azure estable el tiempo
    /// necesario y fuera del cooldown.
    /// </summary>
    public bool PuedeRegresarAAzure(System.DateTime ahora,
                                    System.DateTime? azureEstableDesde,
                                    bool colaDrenada)
    {
        // All three conditions are required; a null stability start means Azure has not been
        // proven healthy yet.
        if (!colaDrenada || azureEstableDesde is null || EnCooldown(ahora))
            return false;
        return ahora - azureEstableDesde.Value >= EstabilidadRegreso;
    }

    /// <summary>Anota el cambio de modo (empieza el cooldown).</summary>
    public void RegistrarCambio(System.DateTime ahora)
    {
        // Clearing here keeps failures from before the switch from counting toward the next one.
        _ultimoCambio = ahora;
        _fallos.Clear();
    }

    /// <summary>Dice si seguimos dentro del margen desde el último cambio.</summary>
    public bool EnCooldown(System.DateTime ahora) =>
        _ultimoCambio is not null && ahora - _ultimoCambio.Value < Cooldown;
}
