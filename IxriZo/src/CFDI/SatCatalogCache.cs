/*
 * Keeps the SAT catalog tables in static fields shared by the whole process. The first access to
 * any property, or a call to LoadCatalogs, triggers one load of all six tables from
 * SatCatalogService. After that, every caller gets the same DataTable instances without querying
 * again.
 */
using System.Data;
using IxriZo.Helpers;

namespace IxriZo.CFDI;

/// <summary>
/// Caché en memoria de catálogos SAT para evitar llamadas SQL repetidas.
/// Cargado una sola vez, en el primer acceso.
/// </summary>
public static class SatCatalogCache
{
    /// <summary>
    /// Lock object for the load. _loaded is tested once before taking this lock and again inside
    /// it, so only one thread performs the load.
    /// </summary>
    private static readonly object _sync = new();
    private static bool _loaded;
    /// <summary>
    /// These fields start as empty tables, but every property calls EnsureLoaded before returning
    /// one, so callers never see them empty.
    /// </summary>
    private static DataTable _clavesProdServ = new();
    private static DataTable _formasPago = new();
    private static DataTable _metodosPago = new();
    private static DataTable _regimenesFiscales = new();
    private static DataTable _unidades = new();
    private static DataTable _usosCfdi = new();

    public static DataTable ClavesProdServ    { get { EnsureLoaded(); return _clavesProdServ; } }
    public static DataTable FormasPago        { get { EnsureLoaded(); return _formasPago; } }
    public static DataTable MetodosPago       { get { EnsureLoaded(); return _metodosPago; } }
    public static DataTable RegimenesFiscales { get { EnsureLoaded(); return _regimenesFiscales; } }
    public static DataTable Unidades          { get { EnsureLoaded(); return _unidades; } }
    public static DataTable UsosCfdi          { get { EnsureLoaded(); return _usosCfdi; } }

    public static void LoadCatalogs()
    {
        EnsureLoaded();
    }

    /// <summary>
    /// If any service call throws, _loaded stays false and the exception reaches the caller. Any
    /// tables already assigned are kept, and the next access retries the whole load.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_loaded) return;
        lock (_sync)
        {
            if (_loaded) return;
            var svc = new SatCatalogService();
            _clavesProdServ    = svc.ObtenerClavesProdServ();
            _formasPago        = svc.ObtenerFormasPago();
            _metodosPago       = svc.ObtenerMetodosPago();
            _regimenesFiscales = svc.ObtenerRegimenesFiscales();
            _unidades          = svc.ObtenerUnidades();
            _usosCfdi          = svc.ObtenerUsosCfdi();
            _loaded = true;
        }
    }
}
