namespace IxriZo.Core.Inventario;

// Tipos de datos para el planeador de cortes de rollo de materiales que se
// venden por metraje: rollos disponibles, cortes planeados, opciones del
// planeador, plan del corte y plan de merma.

public readonly struct RolloDisponible
{
    public int IdLote { get; }
    public string NumeroRollo { get; }

    /// <summary>Metros disponibles en este rollo.</summary>
    public decimal Disponible { get; }

    /// <summary>Metros de entrada original del lote o rollo.</summary>
    public decimal Inicial { get; }

    /// <summary>Tono del lote. Vacío si el rollo no lo especifica.</summary>
    public string Tono { get; }

    public decimal Ancho { get; }
    public DateTime FechaEntrada { get; }

    /// <summary>Rollo parcial: ya salió material y queda metraje restante.</summary>
    public bool EsAbierto => Inicial > 0 && Disponible < Inicial;

    /// <summary>Rollo que no está abierto.</summary>
    public bool EsCerrado => !EsAbierto;

    public RolloDisponible(
        int idLote,
        string numeroRollo,
        decimal disponible,
        decimal inicial,
        string tono = "",
        decimal ancho = 0,
        DateTime fechaEntrada = default)
    {
        IdLote = idLote;
        NumeroRollo = numeroRollo ?? string.Empty;
        Disponible = disponible;
        Inicial = inicial;
        Tono = (tono ?? string.Empty).Trim();
        Ancho = ancho;
        // The default date is replaced by MinValue, which is the same value, so unset dates sort
        // first.
        FechaEntrada = fechaEntrada == default ? DateTime.MinValue : fechaEntrada;
    }
}

/// <summary>Corte ya planeado: qué rollo se descuenta y cuánto, y cómo queda.</summary>
public readonly struct CorteRollo
{
    public int IdLote { get; }
    public string NumeroRollo { get; }

    /// <summary>Metros que se toman del rollo.</summary>
    public decimal Metros { get; }

    /// <summary>Metros que QUEDAN en el rollo tras este corte.</summary>
    public decimal RemanenteResultante { get; }

    /// <summary>El corte deja un retazo en el rollo.</summary>
    public bool DejaRetazo { get; }

    /// <summary>El corte agota el rollo completo.</summary>
    public bool AgotaRollo { get; }

    /// <summary>Tono real del rollo que aporta este corte.</summary>
    public string Tono { get; }

    /// <summary>El corte abre una pieza del rollo.</summary>
    public bool AbrePieza { get; }

    /// <summary>El corte toma la pieza completa.</summary>
    public bool EsPiezaCompleta { get; }

    public CorteRollo(
        int idLote,
        string numeroRollo,
        decimal metros,
        decimal remanente,
        bool dejaRetazo,
        bool agotaRollo,
        string tono,
        bool abrePieza = false,
        bool esPiezaCompleta = false)
    {
        IdLote = idLote;
        NumeroRollo = numeroRollo ?? string.Empty;
        Metros = metros;
        RemanenteResultante = remanente;
        DejaRetazo = dejaRetazo;
        AgotaRollo = agotaRollo;
        Tono = tono ?? string.Empty;
        AbrePieza = abrePieza;
        EsPiezaCompleta = esPiezaCompleta;
    }
}

/// <summary>
/// Opciones del planeador. <see cref="Apagado"/> deja todas las opciones en
/// false/0.
/// </summary>
public readonly struct OpcionesCorte
{
    /// <summary>Metros a partir de los cuales un remanente vale la pena
    /// conservarse (umbral de retazo). 0 = sin umbral.</summary>
    public decimal UmbralRetazo { get; }

    /// <summary>Exigir que los rollos elegidos sean del mismo tono.</summary>
    public bool ExigeMismoTono { get; }

    /// <summary>Permitir que varios rollos se complementen en un corte.</summary>
    public bool PermiteMultiRollo { get; }

    /// <summary>Metros mínimos de un remanente para considerarse útil.
    /// 0 = sin mínimo.</summary>
    public decimal RemanenteMinimoUtil { get; }

    /// <summary>Máximo de rollos por corte. 0 = sin límite.</summary>
    public int MaxRollosPorCorte { get; }

    /// <summary>Tomar primero los rollos ya abiertos.</summary>
    public bool PrefiereRolloAbierto { get; }

    public OpcionesCorte(
        decimal umbralRetazo = 0,
        bool exigeMismoTono = false,
        bool permiteMultiRollo = false,
        decimal remanenteMinimoUtil = 0,
        int maxRollosPorCorte = 0,
        bool prefiereRolloAbierto = false)
    {
        UmbralRetazo = umbralRetazo;
        ExigeMismoTono = exigeMismoTono;
        PermiteMultiRollo = permiteMultiRollo;
        RemanenteMinimoUtil = remanenteMinimoUtil;
        MaxRollosPorCorte = maxRollosPorCorte;
        PrefiereRolloAbierto = prefiereRolloAbierto;
    }

    /// <summary>
    /// Default of the struct: every threshold 0 (no limit) and every preference false.
    /// </summary>
    public static OpcionesCorte Apagado => default;
}

/// <summary>
/// Plan completo de un corte: cortes a aplicar y, si la existencia no
/// alcanza, cuánto falta.
/// </summary>
public readonly struct PlanCorte
{
    /// <summary>Piezas independientes, una por rollo tocado.</summary>
    public IReadOnlyList<CorteRollo> Cortes { get; }

    /// <summary>Metros pedidos.</summary>
    public decimal Solicitado { get; }

    /// <summary>Metros cubiertos por los cortes planeados.</summary>
    public decimal Cubierto { get; }

    /// <summary>Metros que quedaron por surtir.</summary>
    public decimal Faltante { get; }

    public ResultadoCorte Resultado { get; }

    /// <summary>Texto para mostrar al usuario.</summary>
    public string Motivo { get; }

    /// <summary>Avisos que NO impiden el corte. El que llama decide si los
    /// muestra.</summary>
    public IReadOnlyList<string> Avisos { get; }

    /// <summary>Lo mismo que <see cref="Solicitado"/>: la base para los
    /// precios por escalón.</summary>
    public decimal CantidadParaEscalon => Solicitado;

    /// <summary>Cuántas piezas distintas se van a cortar.</summary>
    public int NumeroDeCortes => Cortes.Count;

    public PlanCorte(
        IReadOnlyList<CorteRollo> cortes,
        decimal solicitado,
        decimal cubierto,
        decimal faltante,
        ResultadoCorte resultado,
        string motivo,
        IReadOnlyList<string> avisos)
    {
        // Null lists become empty, so Cortes.Count and Avisos are always safe to read.
        Cortes = cortes ?? Array.Empty<CorteRollo>();
        Solicitado = solicitado;
        Cubierto = cubierto;
        Faltante = faltante;
        Resultado = resultado;
        Motivo = motivo ?? string.Empty;
        Avisos = avisos ?? Array.Empty<string>();
    }
}

/// <summary>
/// Plan de merma de un rollo: cuántos metros se registran, qué queda en el
/// rollo y si se aceptó o recortó.
/// </summary>
public readonly struct PlanMerma
{
    public int IdLote { get; }

    /// <summary>Metros que se registran como merma.</summary>
    public decimal Metros { get; }

    /// <summary>Lo que QUEDA en el rollo tras tomar la merma.</summary>
    public decimal RemanenteResultante { get; }

    /// <summary>false = la merma no se aceptó; <see cref="Motivo"/> lo explica.</summary>
    public bool Aceptado { get; }

    /// <summary>true = la merma se recortó.</summary>
    public bool Recortado { get; }

    public string Motivo { get; }

    public PlanMerma(int idLote, decimal metros, decimal remanente, bool aceptado, bool recortado, string motivo)
    {
        IdLote = idLote;
        Metros = metros;
        RemanenteResultante = remanente;
        Aceptado = aceptado;
        Recortado = recortado;
        Motivo = motivo ?? string.Empty;
    }
}
