namespace IxriZo.Core.Sincronizacion;

/// <summary>
/// La clase de cada tabla sincronizada (de quién es y hacia dónde viaja), armada con las listas de
/// <see cref="SyncTablas"/>: los catálogos los manda la central, los clientes se dan de alta también en
/// la tienda y lo transaccional (y lo siempre local) se captura en la tienda y sube.
/// </summary>
public static class SyncClases
{
    /// <summary>Tabla → clase, sin distinguir mayúsculas.</summary>
    public static readonly IReadOnlyDictionary<string, ClaseSync> Mapa = Armar();

    private static Dictionary<string, ClaseSync> Armar()
    {
        var m = new Dictionary<string, ClaseSync>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in SyncTablas.Transaccionales) m[t] = ClaseSync.DocumentoCentral;
        foreach (var t in SyncTablas.SoloSiempreLocal) m[t] = ClaseSync.DocumentoCentral;
        foreach (var t in SyncTablas.NombresCatalogos()) m[t] = ClaseSync.CatalogoCentral;
        // Los clientes: la tienda da de alta; la ficha existente la corrige la central (CatalogoDeLaCentral.AvisoSoloAltas).
        m["Clientes"] = ClaseSync.MaestroConAltaEnTienda;
        return m;
    }

    /// <summary>La clase de la tabla; false si no tiene.</summary>
    public static bool TryClase(string tabla, out ClaseSync clase) => Mapa.TryGetValue(tabla ?? string.Empty, out clase);

    /// <summary>Lo que la tienda captura sube; el catálogo de la central solo baja.</summary>
    public static bool Sube(ClaseSync clase) => clase != ClaseSync.CatalogoCentral;

    /// <summary>Tablas que suben desde la tienda.</summary>
    public static Func<string, bool> FiltroSubida(ModoSync modo) => t => TryClase(t, out var c) && Sube(c);

    /// <summary>Tablas de las que solo suben las altas: lo ya existente lo corrige la central.</summary>
    public static Func<string, bool> FiltroSoloAltas(ModoSync modo) =>
        t => TryClase(t, out var c) && c == ClaseSync.MaestroConAltaEnTienda;

    /// <summary>Tablas que bajan a la tienda: toda tabla con clase y las que llevan banda de identidad.</summary>
    public static Func<string, bool> FiltroBajada(ModoSync modo, IEnumerable<string>? conBanda = null)
    {
        var banda = new HashSet<string>(conBanda ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        return t => TryClase(t, out _) || banda.Contains(t);
    }

    /// <summary>Tablas de las que solo baja lo ajeno: lo que la tienda captura ya lo tiene (su banda no se pisa).</summary>
    public static Func<string, bool> FiltroBajadaSoloAjeno(ModoSync modo) => t => TryClase(t, out var c) && Sube(c);

    /// <summary>Las tablas con banda de identidad (transaccionales, siempre locales y catálogos) más las dadas.</summary>
    public static IEnumerable<string> TablasConBanda(IEnumerable<string>? conBanda = null) =>
        SyncTablas.ConBandaDeIdentidad(true).Concat(conBanda ?? Array.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Las columnas de saldo de un maestro (las que llevan sus libros: puntos, monedero, saldo del
    /// proveedor): no bajan de la central, se ajustan por diferencia en la tienda.
    /// </summary>
    public static IReadOnlyCollection<string> ColumnasQueNoBajan(string tabla) =>
        SyncSaldosDiferencia.DelMaestro(tabla).Select(l => l.ColSaldo).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Las mismas columnas de saldo: la bajada no las sobrescribe en la tienda.</summary>
    public static IReadOnlyCollection<string> ColumnasQueNoSeActualizan(string tabla) => ColumnasQueNoBajan(tabla);

    /// <summary>
    /// Las columnas de un catálogo de la central que la tienda sí escribe (los saldos que mueven
    /// sus libros): el candado y el vigía no cuentan sus cambios.
    /// </summary>
    public static IReadOnlyCollection<string> ColumnasQueEscribeLaTienda(string tabla) => ColumnasQueNoBajan(tabla);
}
