using IxriZo.Core.Impresion;

namespace IxriZo.Impresion;

/// <summary>
/// Lee de la configuración el texto de la propuesta económica, el agrupador
/// de partidas y si el importe va con impuestos.
/// <para>
/// Cachea y lee en la primera consulta; el texto queda fijo hasta que se
/// llama a <see cref="Refrescar"/>.
/// </para>
/// </summary>
public static class PropuestaConfig
{
    /// <summary>
    /// A single lock guards all three caches, so a Refrescar racing a read never leaves one cache
    /// cleared and another half filled.
    /// </summary>
    private static readonly object _lock = new();
    private static Dictionary<BloquePropuesta, string>? _textos;
    private static AgrupadorPropuesta? _agrupador;
    private static bool? _importeConImpuestos;

    /// <summary>Vacía la caché; la siguiente consulta vuelve a leer la configuración.</summary>
    public static void Refrescar()
    {
        lock (_lock)
        {
            _textos     = null;
            _agrupador  = null;
            _importeConImpuestos = null;
        }
    }

    /// <summary>
    /// Cómo se escribe el total de cada partida en la propuesta: con
    /// impuestos incluidos o separando el subtotal y el IVA.
    /// </summary>
    public static bool ImporteConImpuestos
    {
        get
        {
            // The ??= runs inside the lock, so two threads asking at once read the configuration
            // key only once; a null result is not possible once the bool is set.
            lock (_lock)
                return _importeConImpuestos ??= PropuestaEconomica.ImporteConImpuestosDesde(
                    Leer("COTIZACION_PROPUESTA_IMPORTE_CON_IMPUESTOS"));
        }
    }

    /// <summary>Texto capturado para un bloque. Vacío si el admin no lo puso.</summary>
    public static string Texto(BloquePropuesta bloque)
    {
        lock (_lock)
        {
            // The first call reads every block in one pass; afterwards a block missing from the
            // dictionary yields an empty string, not an exception.
            _textos ??= LeerTodos();
            return _textos.TryGetValue(bloque, out var t) ? t : string.Empty;
        }
    }

    /// <summary>Por qué campo se agrupan las partidas.</summary>
    public static AgrupadorPropuesta Agrupador
    {
        get
        {
            lock (_lock)
                return _agrupador ??= PropuestaEconomica.AgrupadorDesde(Leer("COTIZACION_PROPUESTA_AGRUPADOR"));
        }
    }

    private static Dictionary<BloquePropuesta, string> LeerTodos()
    {
        var dict = new Dictionary<BloquePropuesta, string>();
        // Each block has its own key, so a failed read in Leer leaves only that block empty and
        // the rest still fill in.
        foreach (var bloque in PropuestaEconomica.Bloques)
            dict[bloque] = PropuestaEconomica.Texto(Leer(PropuestaEconomica.ClaveDe(bloque)));
        return dict;
    }

    /// <summary>
    /// Una llave mal leída deja solo su bloque sin texto: el fallo se
    /// registra y se devuelve vacío en vez de propagarse.
    /// </summary>
    private static string Leer(string clave)
    {
        try
        {
            // A missing key comes back as an empty string, so callers never see null.
            return new IxriZo.Configuracion.ConfigService().Get(clave) ?? string.Empty;
        }
        catch (Exception ex)
        {
            Helpers.AppLogger.Error($"[PropuestaConfig] No se pudo leer «{clave}»; " +
                "ese bloque de la propuesta sale vacío.", ex);
            return string.Empty;
        }
    }
}
