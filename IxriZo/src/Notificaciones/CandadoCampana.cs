/*
 * Builds the SQL filter fragments that keep a franchise user's campaign queries to their own data,
 * or hands back the shared SinRestriccion instance when no franchise lock applies. Armar
 * precomputes one clause per known store or warehouse expression, keyed by AvisoCampana.Llave, and
 * also captures the customer set, effective stores and promotion scope. Callers append what
 * Clausula, Tienda, Almacen, AlmacenDelLote or SusClientes return to a WHERE. An unrestricted
 * instance returns an empty string from each of them.
 */
using IxriZo.Cobranza;
using IxriZo.Consultas;
using IxriZo.CuentasPorPagar;
using IxriZo.Franquicias;
using IxriZo.Precios;
using Microsoft.Data.SqlClient;

namespace IxriZo.Notificaciones;

/// <remarks>EL blindaje de las campañas: que un franquiciatario no se entere de lo que no es
/// suyo. Sin candado, SinRestriccion: la sede lleva las campañas completas.</remarks>
public sealed class CandadoCampana
{
    /// <summary>
    /// Only these store expressions get a precomputed clause, so any other string passed in is
    /// denied.
    /// </summary>
    private static readonly string[] ColumnasTienda =
        { TiendaVenta, TiendaSinAlias, TiendaCotizacion };
    /// <summary>
    /// Both lot expressions are listed so either result of ExpresionAlmacenLote has a matching key
    /// in AlmacenDelLote.
    /// </summary>
    private static readonly string[] ColumnasAlmacen =
        { AlmacenExistencia, AlmacenSinAlias, AlmacenSurte, AlmacenDestino,
          IxriZo.Core.Franquicias.AvisoCampana.ExpresionAlmacenLote(true),
          IxriZo.Core.Franquicias.AvisoCampana.ExpresionAlmacenLote(false) };

    /// <summary>
    /// Lookup goes by the exact string, so "v.IdTienda" and "IdTienda" are separate entries.
    /// </summary>
    public const string TiendaVenta = "v.IdTienda";
    public const string TiendaSinAlias = "IdTienda";
    public const string TiendaCotizacion = "c.IdTienda";
    public const string AlmacenExistencia = "e.IdAlmacen";
    public const string AlmacenSinAlias = "IdAlmacen";
    public const string AlmacenSurte = "o.IdAlmacenSurte";
    public const string AlmacenDestino = "t.IdAlmacenDestino";

    private readonly IReadOnlyDictionary<string, string> _clausulas;
    /// <summary>
    /// Null makes SusClientes deny every row.
    /// </summary>
    private readonly string? _susClientes;

    public bool Restringido { get; }
    public CandadoCxP CxP { get; }
    public IReadOnlyList<int> Tiendas { get; }
    public Core.Franquicias.UsuarioPromociones Promociones { get; }

    private CandadoCampana(bool restringido, CandadoCxP cxp,
        IReadOnlyDictionary<string, string> clausulas, string? susClientes,
        IReadOnlyList<int> tiendas, Core.Franquicias.UsuarioPromociones promociones)
    {
        Restringido = restringido;
        CxP = cxp;
        _clausulas = clausulas;
        _susClientes = susClientes;
        Tiendas = tiendas;
        Promociones = promociones;
    }

    /// <remarks>Una cláusula por cada expresión posible: el consumidor prueba lo que exista
    /// sin ver el esquema. El almacén del lote dos veces, con alias y sin él.</remarks>
    public static CandadoCampana Armar()
    {
        // With no franchise lock, the shared instance is returned and nothing is precomputed.
        if (!ReporteFiltros.HayCandadoDeFranquicia())
            return SinRestriccion;

        // The key with both columns null serves queries whose column was not found, since Tienda
        // and Almacen then ask for it.
        var clausulas = new Dictionary<string, string>
        {
            [IxriZo.Core.Franquicias.AvisoCampana.Llave(null, null)]
                = ReporteFiltros.CandadoFranquicia(null, null, null, null, false),
        };
        foreach (var col in ColumnasTienda)
            clausulas[IxriZo.Core.Franquicias.AvisoCampana.Llave(col, null)]
                = ReporteFiltros.CandadoFranquicia(col, null, null, null, false);
        foreach (var col in ColumnasAlmacen)
            clausulas[IxriZo.Core.Franquicias.AvisoCampana.Llave(null, col)]
                = ReporteFiltros.CandadoFranquicia(null, null, col, null, false);

        // Effective stores are resolved starting from an empty list.
        return new CandadoCampana(true, CandadoCxP.Armar(), clausulas,
            SaldoClienteService.PrepararSusClientes(), FranquiciaReportGuard.TomarTiendasEfectivas(new List<int>()),
            AlcancePromocionesRepo.UsuarioActual());
    }

    /// <remarks>Una columna que no está en la lista se niega (cero filas, no «todo»).</remarks>
    public string Clausula(string? colTienda, string? colAlmacen)
    {
        if (!Restringido) return string.Empty;
        // Example: Clausula("v.IdTienda", null) looks up Llave("v.IdTienda", null), which the
        // store loop filled.
        if (_clausulas.TryGetValue(IxriZo.Core.Franquicias.AvisoCampana.Llave(colTienda, colAlmacen), out var cl))
            return cl;
        // The log names whichever column was given.
        IxriZo.Helpers.AppLogger.Warn($"[CandadoCampana] la columna «{colTienda ?? colAlmacen}» no está en la lista que se arma: se niega.", null);
        return " AND 1=0";
    }

    /// <summary>
    /// When the column is missing from the table, the null expression falls back to the clause
    /// stored for no column.
    /// </summary>
    public string Tienda(SqlConnection cnn, string tabla, string columna, string expresion)
        => !Restringido ? string.Empty : Clausula(ReporteFiltros.ColExiste(cnn, tabla, columna, null) ? expresion : null, null);

    public string Almacen(SqlConnection cnn, string tabla, string columna, string expresion)
        => !Restringido ? string.Empty : Clausula(null, ReporteFiltros.ColExiste(cnn, tabla, columna, null) ? expresion : null);

    public string AlmacenDelLote(bool hayIdAlmacen)
        => !Restringido ? string.Empty : Clausula(null, IxriZo.Core.Franquicias.AvisoCampana.ExpresionAlmacenLote(hayIdAlmacen));

    /// <summary>
    /// Customer detection uses the live connection each call; only the prepared set is cached.
    /// </summary>
    public string SusClientes(SqlConnection cnn, string exprIdCliente)
        => !Restringido ? string.Empty : _susClientes is null ? " AND 1=0"
            : SaldoClienteService.SusClientes(_susClientes, LibroClientesSql.Detectar(cnn, null), exprIdCliente);

    /// <summary>
    /// Delegates using only the Restringido flag.
    /// </summary>
    public string DeSusTiendas => IxriZo.Core.Franquicias.AvisoCampana.DeSusTiendas(Restringido);

    /// <remarks>El objeto sin candado.</remarks>
    public static readonly CandadoCampana SinRestriccion = new(false, CandadoCxP.SinRestriccion,
        new Dictionary<string, string>(), null, Array.Empty<int>(), Core.Franquicias.UsuarioPromociones.SinRestriccion);
}
