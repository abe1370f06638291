/*
 * Works out which table and column names a SQL Server sales database uses, then builds the grouped
 * sales-report SQL from those names. Each name is found by probing for one or more spellings in
 * turn; a name with no match falls back to a default. Probe results are cached per database name,
 * and so is the finished SchemaMap, until InvalidarCache runs. Build hands callers a copy of the
 * cached map. GetSepParts turns a separator label into SELECT, JOIN and GROUP BY fragments.
 * BuildSeparadorSQL puts those fragments together with the caller's axis, date filter and article
 * filters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas.Estadisticas;

/// <summary>
/// Both caches are static, so every connection in the process shares them; the database name inside
/// each key keeps entries for different databases apart.
/// </summary>
internal static class EstadisticasSchemaHelper
{
    // ── Caché de sondas con clave namespaced por BD ───────────────────────
    private static readonly ConcurrentDictionary<string, bool>              _sondas = new();
    /// <summary>
    /// One resolved map per database name, filled by Build; unlike the probe keys, the key here is
    /// the bare name returned by Db.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SchemaMap>         _mapas  = new();

    /// <summary>
    /// Once both caches are cleared, the next Build or probe queries the database again, so schema
    /// changes made while the process runs can be picked up.
    /// </summary>
    internal static void InvalidarCache()
    {
        _sondas.Clear();
        _mapas.Clear();
    }

    /// <summary>
    /// Returns the connection's Database value, or "" when that value is null or reading it throws;
    /// connections that fall into the "" case share one cache namespace.
    /// </summary>
    private static string Db(SqlConnection cnn)
    {
        try { return cnn.Database ?? ""; } catch { return ""; }
    }

    /// <summary>
    /// Holds the resolved table and column names. Most members are bare identifiers that callers
    /// wrap in [ ]. VentasNoCancelCondition and ArticulosClaveExpr are instead full SQL expressions
    /// that expect the aliases v and a.
    /// </summary>
    internal sealed class SchemaMap
    {
        public string VentasTable { get; set; } = string.Empty;
        public string VentasIdCol { get; set; } = string.Empty;
        public string VentasFechaCol { get; set; } = string.Empty;
        public string VentasTotalCol { get; set; } = string.Empty;
        public string VentasSubtotalCol { get; set; } = string.Empty;
        public string VentasImpuestoCol { get; set; } = string.Empty;
        public string VentasClienteIdCol { get; set; } = string.Empty;
        /// <summary>
        /// A boolean SQL expression over alias v; "1=1" when no cancellation column was found, so
        /// no sales are filtered out.
        /// </summary>
        public string VentasNoCancelCondition { get; set; } = string.Empty;
        /// <summary>
        /// This and the other three optional link columns below it are "" when no candidate column
        /// exists; GetSepParts treats "" as an unsupported separator.
        /// </summary>
        public string VentasTiendaIdCol { get; set; } = string.Empty;
        public string VentasCajaIdCol { get; set; } = string.Empty;
        public string VentasUsuarioIdCol { get; set; } = string.Empty;
        public string VentasAlmacenIdCol { get; set; } = string.Empty;

        public string DetalleTable { get; set; } = string.Empty;
        public string DetalleIdCol { get; set; } = string.Empty;
        public string DetalleVentaIdCol { get; set; } = string.Empty;
        public string DetalleArticuloIdCol { get; set; } = string.Empty;
        public string DetalleCantidadCol { get; set; } = string.Empty;
        public string DetalleTotalCol { get; set; } = string.Empty;

        public string ArticulosTable { get; set; } = string.Empty;
        public string ArticulosIdCol { get; set; } = string.Empty;
        public string ArticulosNombreCol { get; set; } = string.Empty;
        public string ArticulosFamiliaIdCol { get; set; } = string.Empty;
        public string ArticulosSubfamiliaIdCol { get; set; } = string.Empty;
        public string ArticulosCategoriaIdCol { get; set; } = string.Empty;
        /// <summary>
        /// An expression over alias a, for example a.[Clave]; it is not a bare column name.
        /// </summary>
        public string ArticulosClaveExpr { get; set; } = string.Empty;

        public string FamiliasTable { get; set; } = string.Empty;
        public string FamiliasIdCol { get; set; } = string.Empty;
        public string FamiliasDescripcionCol { get; set; } = string.Empty;

        public string SubfamiliasTable { get; set; } = string.Empty;
        public string SubfamiliasIdCol { get; set; } = string.Empty;
        public string SubfamiliasDescripcionCol { get; set; } = string.Empty;

        public string CategoriasTable { get; set; } = string.Empty;
        public string CategoriasIdCol { get; set; } = string.Empty;
        public string CategoriasDescripcionCol { get; set; } = string.Empty;

        public string TiendasTable { get; set; } = string.Empty;
        public string TiendasIdCol { get; set; } = string.Empty;
        public string TiendasNombreCol { get; set; } = string.Empty;

        public string AlmacenesTable { get; set; } = string.Empty;
        public string AlmacenesIdCol { get; set; } = string.Empty;
        public string AlmacenesNombreCol { get; set; } = string.Empty;

        public string UsuariosTable { get; set; } = string.Empty;
        public string UsuariosIdCol { get; set; } = string.Empty;
        public string UsuariosNombreCol { get; set; } = string.Empty;

        public string CajasTable { get; set; } = string.Empty;
        public string CajasIdCol { get; set; } = string.Empty;
        public string CajasNombreCol { get; set; } = string.Empty;

        // Campos de vendedor explícito (si la tabla de ventas tiene IdVendedor)
        public string VentasVendedorIdCol { get; set; } = string.Empty;
        public string VendedoresTable { get; set; } = string.Empty;
        public string VendedoresIdCol { get; set; } = string.Empty;
        public string VendedoresNombreCol { get; set; } = string.Empty;

        /// <summary>
        /// A shallow copy is enough here because every member is an immutable string, so callers
        /// can change their copy without touching the cached map.
        /// </summary>
        internal SchemaMap Copia() => (SchemaMap)MemberwiseClone();
    }

    /// <summary>
    /// The first call for a database runs ConstruirMapa; later calls reuse the stored map.
    /// Concurrent first calls may each run the factory, but ConcurrentDictionary stores only one
    /// result.
    /// </summary>
    internal static SchemaMap Build(SqlConnection cnn) =>
        _mapas.GetOrAdd(Db(cnn), _ => ConstruirMapa(cnn)).Copia();

    // ── Construcción del mapa ─────────────────────────────────────────────

    private static SchemaMap ConstruirMapa(SqlConnection cnn)
    {
        // Each table probes one spelling and otherwise takes the other spelling without checking
        // it, so the name returned may be a table that does not exist.
        var ventasTable      = TableExists(cnn, "ventas")         ? "ventas"         : "Ventas";
        var detalleTable     = TableExists(cnn, "detalle_ventas") ? "detalle_ventas" : "DetalleVentas";
        var articulosTable   = TableExists(cnn, "articulos")      ? "articulos"      : "Articulos";
        var familiasTable    = TableExists(cnn, "familias")       ? "familias"       : "Familias";
        var subfamiliasTable = TableExists(cnn, "subfamilias")    ? "subfamilias"    : "Subfamilias";
        var categoriasTable  = TableExists(cnn, "categorias")     ? "categorias"     : "Categorias";
        // Tiendas probes both spellings; if neither exists, the result is still "Tiendas".
        var tiendasTable     = TableExists(cnn, "Tiendas")        ? "Tiendas"
                             : TableExists(cnn, "tiendas")        ? "tiendas"        : "Tiendas";
        // These three tables probe the PascalCase spelling first, the reverse of the tables above.
        var almacenesTable   = TableExists(cnn, "Almacenes")      ? "Almacenes"      : "almacenes";
        var usuariosTable    = TableExists(cnn, "Usuarios")       ? "Usuarios"       : "usuarios";
        var cajasTable       = TableExists(cnn, "Cajas")          ? "Cajas"          : "cajas";

        // Columns follow the same pattern: one probe, then an unverified fallback. The tax column,
        // for example, falls back to "IVA".
        var ventasIdCol      = ColumnExists(cnn, ventasTable, "id")        ? "id"        : "IdVenta";
        var ventasFechaCol   = ColumnExists(cnn, ventasTable, "fecha")     ? "fecha"     : "Fecha";
        var ventasTotalCol   = ColumnExists(cnn, ventasTable, "total")     ? "total"     : "Total";
        var ventasSubtotalCol= ColumnExists(cnn, ventasTable, "subtotal")  ? "subtotal"  : "Subtotal";
        var ventasImpuestoCol= ColumnExists(cnn, ventasTable, "impuesto")  ? "impuesto"  : "IVA";
        var ventasClienteIdCol = ColumnExists(cnn, ventasTable, "cliente_id") ? "cliente_id" : "IdCliente";

        // The order is cancelada, then Cancelada, then estado. With a numeric flag, NULL counts as
        // not cancelled. With estado, a NULL becomes '' and the row is kept.
        string ventasNoCancelCondition;
        if      (ColumnExists(cnn, ventasTable, "cancelada"))
            ventasNoCancelCondition = "ISNULL(v.[cancelada],0)=0";
        else if (ColumnExists(cnn, ventasTable, "Cancelada"))
            ventasNoCancelCondition = "ISNULL(v.[Cancelada],0)=0";
        else if (ColumnExists(cnn, ventasTable, "estado"))
            ventasNoCancelCondition = "ISNULL(v.[estado],'') NOT IN ('cancelada','cancelado')";
        else
            ventasNoCancelCondition = "1=1";

        // These lookups use "" when nothing matches, so reports by that dimension are unavailable
        // rather than pointed at a guessed column.
        var ventasTiendaIdCol   = ColumnExists(cnn, ventasTable, "IdTienda")    ? "IdTienda"
                                : ColumnExists(cnn, ventasTable, "tienda_id")    ? "tienda_id"   : "";
        var ventasCajaIdCol     = ColumnExists(cnn, ventasTable, "IdCaja")       ? "IdCaja"
                                : ColumnExists(cnn, ventasTable, "CajaId")       ? "CajaId"
                                : ColumnExists(cnn, ventasTable, "caja_id")      ? "caja_id" : "";
        // The second candidate is IdVendedor, so a sales table that has no IdUsuario column uses
        // its seller column as the user link.
        var ventasUsuarioIdCol  = ColumnExists(cnn, ventasTable, "IdUsuario")    ? "IdUsuario"
                                : ColumnExists(cnn, ventasTable, "IdVendedor")   ? "IdVendedor"
                                : ColumnExists(cnn, ventasTable, "usuario_id")   ? "usuario_id"  : "";
        var ventasAlmacenIdCol  = ColumnExists(cnn, ventasTable, "IdAlmacen")    ? "IdAlmacen"
                                : ColumnExists(cnn, ventasTable, "almacen_id")   ? "almacen_id" : "";

        // Resolved before the detail id, because the id's last fallback reuses this value.
        var detalleVentaIdCol   = ColumnExists(cnn, detalleTable, "venta_id")    ? "venta_id" : "IdVenta";
        // If none of the three id spellings exists, the detail id falls back to the sale foreign
        // key column resolved above.
        var detalleIdCol        = ColumnExists(cnn, detalleTable, "id")          ? "id"
                                : ColumnExists(cnn, detalleTable, "IdDetalleVenta") ? "IdDetalleVenta"
                                : ColumnExists(cnn, detalleTable, "IdDetailVenta")  ? "IdDetailVenta"
                                : detalleVentaIdCol;
        var detalleArticuloIdCol= ColumnExists(cnn, detalleTable, "articulo_id") ? "articulo_id" : "IdArticulo";
        var detalleCantidadCol  = ColumnExists(cnn, detalleTable, "cantidad")    ? "cantidad"    : "Cantidad";
        // Tries total, then Subtotal, and otherwise uses an unchecked "Total".
        var detalleTotalCol     = ColumnExists(cnn, detalleTable, "total")       ? "total"
                                : ColumnExists(cnn, detalleTable, "Subtotal")    ? "Subtotal"    : "Total";

        var articulosIdCol      = ColumnExists(cnn, articulosTable, "id")           ? "id"           : "IdArticulo";
        var articulosNombreCol  = ColumnExists(cnn, articulosTable, "nombre")       ? "nombre"       : "Nombre";
        var articulosFamIdCol   = ColumnExists(cnn, articulosTable, "familia_id")   ? "familia_id"   : "IdFamilia";
        var articulosSubIdCol   = ColumnExists(cnn, articulosTable, "subfamilia_id")? "subfamilia_id": "IdSubfamilia";
        var articulosCatIdCol   = ColumnExists(cnn, articulosTable, "categoria_id") ? "categoria_id" : "IdCategoria";
        // Falls back to the article id as text when no code column exists. If the id column is
        // IdArticulo, the result is CONVERT(varchar(50), a.[IdArticulo]).
        var articulosClaveExpr  = ColumnExists(cnn, articulosTable, "Clave")    ? "a.[Clave]"
                                : ColumnExists(cnn, articulosTable, "Codigo")   ? "a.[Codigo]"
                                : ColumnExists(cnn, articulosTable, "codigo")   ? "a.[codigo]"
                                : $"CONVERT(varchar(50), a.[{articulosIdCol}])";

        var familiasIdCol   = ColumnExists(cnn, familiasTable,    "id") ? "id" : "IdFamilia";
        // Description columns try several spellings; if none exists, the first candidate is used
        // unverified.
        var familiasDescCol = ResolveTextColumn(cnn, familiasTable, "descripcion", "DESCRIPCION", "nombre", "Nombre");
        var subfamiliasIdCol= ColumnExists(cnn, subfamiliasTable, "id") ? "id" : "IdSubfamilia";
        var subfamiliasDesc = ResolveTextColumn(cnn, subfamiliasTable, "descripcion", "DESCRIPCION", "nombre", "Nombre");
        var categoriasIdCol = ColumnExists(cnn, categoriasTable,  "id") ? "id" : "IdCategoria";
        var categoriasDesc  = ResolveTextColumn(cnn, categoriasTable, "descripcion", "DESCRIPCION", "nombre", "Nombre");

        // Catalog ids probe the PascalCase key and otherwise fall back to "id".
        var tiendasIdCol    = ColumnExists(cnn, tiendasTable,    "IdTienda")    ? "IdTienda"    : "id";
        var tiendasNombreCol= ResolveTextColumn(cnn, tiendasTable, "Nombre", "nombre", "Descripcion", "descripcion");
        var almacenesIdCol  = ColumnExists(cnn, almacenesTable,  "IdAlmacen")  ? "IdAlmacen"  : "id";
        var almacenesNombreCol = ResolveTextColumn(cnn, almacenesTable, "Nombre", "nombre", "Descripcion", "descripcion");
        var usuariosIdCol   = ColumnExists(cnn, usuariosTable,   "IdUsuario")  ? "IdUsuario"   : "id";
        var usuariosNombreCol = ResolveTextColumn(cnn, usuariosTable, "Nombre", "nombre", "NombreCompleto", "nomcompleto");
        var cajasIdCol      = ColumnExists(cnn, cajasTable,      "IdCaja")     ? "IdCaja"      : "id";
        var cajasNombreCol  = ResolveTextColumn(cnn, cajasTable, "Nombre", "nombre", "NombreCaja", "Descripcion");

        // VendedoresTable stays "" when neither spelling exists. In that case the seller id and
        // name are not probed and default to "id" and "Nombre".
        var vendedoresTable = TableExists(cnn, "Vendedores") ? "Vendedores"
                            : TableExists(cnn, "vendedores") ? "vendedores" : "";
        var ventasVendedorIdCol = ColumnExists(cnn, ventasTable, "IdVendedor")  ? "IdVendedor"
                                : ColumnExists(cnn, ventasTable, "vendedor_id") ? "vendedor_id" : "";
        // The seller table's key may be IdVendedor, IdUsuario or id, checked in that order.
        var vendedoresIdCol   = !string.IsNullOrEmpty(vendedoresTable)
            ? (ColumnExists(cnn, vendedoresTable, "IdVendedor") ? "IdVendedor"
             : ColumnExists(cnn, vendedoresTable, "IdUsuario")   ? "IdUsuario" : "id")
            : "id";
        var vendedoresNombreCol = !string.IsNullOrEmpty(vendedoresTable)
            ? ResolveTextColumn(cnn, vendedoresTable, "Nombre", "nombre", "NombreCompleto", "Descripcion")
            : "Nombre";

        // The values are only gathered here; caching happens in Build, which stores this object
        // and returns copies of it.
        return new SchemaMap
        {
            VentasTable             = ventasTable,
            VentasIdCol             = ventasIdCol,
            VentasFechaCol          = ventasFechaCol,
            VentasTotalCol          = ventasTotalCol,
            VentasSubtotalCol       = ventasSubtotalCol,
            VentasImpuestoCol       = ventasImpuestoCol,
            VentasClienteIdCol      = ventasClienteIdCol,
            VentasNoCancelCondition = ventasNoCancelCondition,
            VentasTiendaIdCol       = ventasTiendaIdCol,
            VentasCajaIdCol         = ventasCajaIdCol,
            VentasUsuarioIdCol      = ventasUsuarioIdCol,
            VentasAlmacenIdCol      = ventasAlmacenIdCol,
            DetalleTable            = detalleTable,
            DetalleIdCol            = detalleIdCol,
            DetalleVentaIdCol       = detalleVentaIdCol,
            DetalleArticuloIdCol    = detalleArticuloIdCol,
            DetalleCantidadCol      = detalleCantidadCol,
            DetalleTotalCol         = detalleTotalCol,
            ArticulosTable          = articulosTable,
            ArticulosIdCol          = articulosIdCol,
            ArticulosNombreCol      = articulosNombreCol,
            ArticulosFamiliaIdCol   = articulosFamIdCol,
            ArticulosSubfamiliaIdCol= articulosSubIdCol,
            ArticulosCategoriaIdCol = articulosCatIdCol,
            ArticulosClaveExpr      = articulosClaveExpr,
            FamiliasTable           = familiasTable,
            FamiliasIdCol           = familiasIdCol,
            FamiliasDescripcionCol  = familiasDescCol,
            SubfamiliasTable        = subfamiliasTable,
            SubfamiliasIdCol        = subfamiliasIdCol,
            SubfamiliasDescripcionCol = subfamiliasDesc,
            CategoriasTable         = categoriasTable,
            CategoriasIdCol         = categoriasIdCol,
            CategoriasDescripcionCol= categoriasDesc,
            TiendasTable            = tiendasTable,
            TiendasIdCol            = tiendasIdCol,
            TiendasNombreCol        = tiendasNombreCol,
            AlmacenesTable          = almacenesTable,
            AlmacenesIdCol          = almacenesIdCol,
            AlmacenesNombreCol      = almacenesNombreCol,
            UsuariosTable           = usuariosTable,
            UsuariosIdCol           = usuariosIdCol,
            UsuariosNombreCol       = usuariosNombreCol,
            CajasTable              = cajasTable,
            CajasIdCol              = cajasIdCol,
            CajasNombreCol          = cajasNombreCol,
            VentasVendedorIdCol     = ventasVendedorIdCol,
            VendedoresTable         = vendedoresTable,
            VendedoresIdCol         = vendedoresIdCol,
            VendedoresNombreCol     = vendedoresNombreCol
        };
    }

    // ── Builder de SQL separador ──────────────────────────────────────────

    internal static string BuildSeparadorSQL(SchemaMap s,
        string separador, string ejeExpr, string ejeGroup,
        string dateWhere, int? idFamilia, int? idSubfamilia,
        int? idCategoria, int? idArticulo)
    {
        // The separator decides the query shape. Sales-level series sum the sale total.
        // Article-level series (requiereFiltroArt) join detail and article rows and sum the detail
        // total.
        var (serieExpr, serieJoin, serieGroup, supported, requiereFiltroArt)
            = GetSepParts(s, separador);

        // An unsupported separator yields "", so callers must check for an empty string before
        // running the result.
        if (!supported) return "";

        // ejeExpr, ejeGroup and dateWhere are inserted verbatim and may refer only to alias v.
        // ejeGroup serves as both GROUP BY and ORDER BY.
        if (!requiereFiltroArt)
        {
            // Article filters become an EXISTS test, so each matching sale adds its total once,
            // however many detail lines match.
            var existsFilter = BuildExistsFilter(s, idFamilia, idSubfamilia, idCategoria, idArticulo);
            // serieGroup is either "" or starts with ", ", so it joins onto ejeGroup without a
            // separator.
            return $@"SELECT {ejeExpr} AS Eje,
       {serieExpr},
       SUM(v.[{s.VentasTotalCol}]) AS TotalVentas
FROM [{s.VentasTable}] v
{serieJoin}
WHERE {dateWhere}
  AND {s.VentasNoCancelCondition}
  {existsFilter}
GROUP BY {ejeGroup}{serieGroup}
ORDER BY {ejeGroup}";
        }
        else
        {
            // Here alias a is already joined, so filters apply directly and the series join can
            // refer to article columns.
            var detArtWhere = BuildDetailArtWhere(s, idFamilia, idSubfamilia, idCategoria, idArticulo);
            // The sum covers only the detail lines that pass the filters, not whole sale totals.
            return $@"SELECT {ejeExpr} AS Eje,
       {serieExpr},
       SUM(dv.[{s.DetalleTotalCol}]) AS TotalVentas
FROM [{s.VentasTable}] v
INNER JOIN [{s.DetalleTable}] dv ON dv.[{s.DetalleVentaIdCol}] = v.[{s.VentasIdCol}]
INNER JOIN [{s.ArticulosTable}] a  ON a.[{s.ArticulosIdCol}]  = dv.[{s.DetalleArticuloIdCol}]
{serieJoin}
WHERE {dateWhere}
  AND {s.VentasNoCancelCondition}
  {detArtWhere}
GROUP BY {ejeGroup}{serieGroup}
ORDER BY {ejeGroup}";
        }
    }

    /// <summary>
    /// Uses aliases dv2 and a2 so the subquery does not clash with the outer v, dv or a. Each
    /// filter refers to a named parameter that the command running the SQL must supply.
    /// </summary>
    private static string BuildExistsFilter(SchemaMap s,
        int? idFam, int? idSub, int? idCat, int? idArt)
    {
        var conds = new List<string>();
        // With idFam = 3 and the other filters null, this produces one condition, a2.[familia_id]
        // = @IdFamilia; the value 3 travels only as the parameter.
        if (idFam.HasValue) conds.Add("a2.[" + s.ArticulosFamiliaIdCol   + "]    = @IdFamilia");
        if (idSub.HasValue) conds.Add("a2.[" + s.ArticulosSubfamiliaIdCol + "] = @IdSubfamilia");
        if (idCat.HasValue) conds.Add("a2.[" + s.ArticulosCategoriaIdCol  + "]  = @IdCategoria");
        if (idArt.HasValue) conds.Add("a2.[" + s.ArticulosIdCol           + "]           = @IdArticulo");
        // With no filters, nothing is appended and every sale passing the date and cancellation
        // tests is counted.
        if (conds.Count == 0) return "";

        // In a raw string literal, the closing quotes' indentation is removed from each line; the
        // leading AND joins the outer WHERE.
        return $"""
            AND EXISTS (
                SELECT 1 FROM [{s.DetalleTable}] dv2
                INNER JOIN [{s.ArticulosTable}] a2 ON a2.[{s.ArticulosIdCol}] = dv2.[{s.DetalleArticuloIdCol}]
                WHERE dv2.[{s.DetalleVentaIdCol}] = v.[{s.VentasIdCol}]
                  AND {string.Join(" AND ", conds)})
            """;
    }

    /// <summary>
    /// Each condition carries its own AND, so the joined text can follow the cancellation condition
    /// directly; with no filters it is "".
    /// </summary>
    private static string BuildDetailArtWhere(SchemaMap s,
        int? idFam, int? idSub, int? idCat, int? idArt)
    {
        var conds = new List<string>();
        if (idFam.HasValue) conds.Add("AND a.[" + s.ArticulosFamiliaIdCol   + "]    = @IdFamilia");
        if (idSub.HasValue) conds.Add("AND a.[" + s.ArticulosSubfamiliaIdCol + "] = @IdSubfamilia");
        if (idCat.HasValue) conds.Add("AND a.[" + s.ArticulosCategoriaIdCol  + "]  = @IdCategoria");
        if (idArt.HasValue) conds.Add("AND a.[" + s.ArticulosIdCol           + "]           = @IdArticulo");
        return string.Join("\n  ", conds);
    }

    // Expone las "partes de separador": serieExpr, serieJoin, serieGroup,
    // supported y requiereFiltroArt
    internal static (string serieExpr, string serieJoin, string serieGroup,
                     bool supported, bool requiereFiltroArt)
        SeparadorPartes(SchemaMap s, string sep) => GetSepParts(s, sep);

    /// <summary>
    /// The five parts are the series expression, an optional join, the GROUP BY suffix, whether the
    /// label is supported, and whether alias a must exist. Unsupported cases return a 'Total'
    /// placeholder with supported false.
    /// </summary>
    private static (string serieExpr, string serieJoin, string serieGroup,
                    bool supported, bool requiereFiltroArt) GetSepParts(SchemaMap s, string sep)
    {
        // Labels must match exactly, including accents such as "Almacén" and "Categoría".
        switch (sep)
        {
            case "Tienda":
                return string.IsNullOrEmpty(s.VentasTiendaIdCol)
                    ? ("'Total' AS Serie", "", "", false, false)
                    : ("ISNULL(ti.[" + s.TiendasNombreCol + "], 'Sin Tienda') AS Serie",
                       $"LEFT JOIN [{s.TiendasTable}] ti ON ti.[{s.TiendasIdCol}] = v.[{s.VentasTiendaIdCol}]",
                       ", ISNULL(ti.[" + s.TiendasNombreCol + "], 'Sin Tienda')", true, false);
            // Sales with no warehouse or no matching row keep their group through the LEFT JOIN,
            // labelled 'Sin Almacén'.
            case "Almacén":
                return string.IsNullOrEmpty(s.VentasAlmacenIdCol)
                    ? ("'Total' AS Serie", "", "", false, false)
                    : ("ISNULL(al.[" + s.AlmacenesNombreCol + "], 'Sin Almacén') AS Serie",
                       $"LEFT JOIN [{s.AlmacenesTable}] al ON al.[{s.AlmacenesIdCol}] = v.[{s.VentasAlmacenIdCol}]",
                       ", ISNULL(al.[" + s.AlmacenesNombreCol + "], 'Sin Almacén')", true, false);
            // No lookup table is joined, so the label is built from the id; id 7 becomes 'Caja 7'.
            // Grouping uses the raw column, so equal labels never merge distinct ids.
            case "Caja":
                return string.IsNullOrEmpty(s.VentasCajaIdCol)
                    ? ("'Total' AS Serie", "", "", false, false)
                    : ("ISNULL('Caja ' + CAST(v.[" + s.VentasCajaIdCol + "] AS VARCHAR(20)), 'Sin Caja') AS Serie",
                       "", ", v.[" + s.VentasCajaIdCol + "]", true, false);
            // Both labels resolve to the user join through VentasUsuarioIdCol.
            case "Cajero":
            case "Cajero / Vendedor":
                return string.IsNullOrEmpty(s.VentasUsuarioIdCol)
                    ? ("'Total' AS Serie", "", "", false, false)
                    : ("ISNULL(us.[" + s.UsuariosNombreCol + "], 'Sin Cajero') AS Serie",
                       $"LEFT JOIN [{s.UsuariosTable}] us ON us.[{s.UsuariosIdCol}] = v.[{s.VentasUsuarioIdCol}]",
                       ", ISNULL(us.[" + s.UsuariosNombreCol + "], 'Sin Cajero')", true, false);
            // Prefers a dedicated seller table together with a seller column on sales; otherwise
            // it uses the user join with a 'Sin Vendedor' label; otherwise it is unsupported.
            case "Vendedor":
                if (!string.IsNullOrEmpty(s.VentasVendedorIdCol) && !string.IsNullOrEmpty(s.VendedoresTable))
                    return ("ISNULL(ve.[" + s.VendedoresNombreCol + "], 'Sin Vendedor') AS Serie",
                            $"LEFT JOIN [{s.VendedoresTable}] ve ON ve.[{s.VendedoresIdCol}] = v.[{s.VentasVendedorIdCol}]",
                            ", ISNULL(ve.[" + s.VendedoresNombreCol + "], 'Sin Vendedor')", true, false);
                else if (!string.IsNullOrEmpty(s.VentasUsuarioIdCol))
                    return ("ISNULL(us.[" + s.UsuariosNombreCol + "], 'Sin Vendedor') AS Serie",
                            $"LEFT JOIN [{s.UsuariosTable}] us ON us.[{s.UsuariosIdCol}] = v.[{s.VentasUsuarioIdCol}]",
                            ", ISNULL(us.[" + s.UsuariosNombreCol + "], 'Sin Vendedor')", true, false);
                return ("'Total' AS Serie", "", "", false, false);
            // The join refers to alias a, which exists only in the detail-level query, so this
            // case and the two after it set requiereFiltroArt.
            case "Categoría":
                return ("ISNULL(cat.[" + s.CategoriasDescripcionCol + "], 'Sin Categoría') AS Serie",
                        $"LEFT JOIN [{s.CategoriasTable}] cat ON cat.[{s.CategoriasIdCol}] = a.[{s.ArticulosCategoriaIdCol}]",
                        ", ISNULL(cat.[" + s.CategoriasDescripcionCol + "], 'Sin Categoría')", true, true);
            case "Familia":
                return ("ISNULL(fam.[" + s.FamiliasDescripcionCol + "], 'Sin Familia') AS Serie",
                        $"LEFT JOIN [{s.FamiliasTable}] fam ON fam.[{s.FamiliasIdCol}] = a.[{s.ArticulosFamiliaIdCol}]",
                        ", ISNULL(fam.[" + s.FamiliasDescripcionCol + "], 'Sin Familia')", true, true);
            case "Subfamilia":
                return ("ISNULL(sub.[" + s.SubfamiliasDescripcionCol + "], 'Sin Subfamilia') AS Serie",
                        $"LEFT JOIN [{s.SubfamiliasTable}] sub ON sub.[{s.SubfamiliasIdCol}] = a.[{s.ArticulosSubfamiliaIdCol}]",
                        ", ISNULL(sub.[" + s.SubfamiliasDescripcionCol + "], 'Sin Subfamilia')", true, true);
            // Any other label, including null, is unsupported.
            default:
                return ("'Total' AS Serie", "", "", false, false);
        }
    }

    // ── Métodos de existencia con caché (clave namespaced por BD) ─────────

    internal static bool TableExists(SqlConnection cnn, string tableName) =>
        _sondas.GetOrAdd($"{Db(cnn)}|T|{tableName}", _ =>
        {
            // Key format: database|T|name. OBJECT_ID with type 'U' matches only a user table in
            // schema dbo. Results, including false, stay cached until InvalidarCache. If the query
            // throws, nothing is cached.
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(@n,'U') IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@n", "dbo." + tableName);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        });

    /// <summary>
    /// MONTH gives 1 to 12 and CHOOSE picks that position, so March gives N'Marzo'; a NULL date
    /// gives NULL. The column expression is inserted verbatim.
    /// </summary>
    internal static string NombreMesSql(string columnaFecha) =>
        $"CHOOSE(MONTH({columnaFecha}), N'Enero', N'Febrero', N'Marzo', N'Abril', N'Mayo', N'Junio', N'Julio', N'Agosto', N'Septiembre', N'Octubre', N'Noviembre', N'Diciembre')";

    /// <summary>
    /// OBJECT_ID is called with no type here, so any dbo object with that name returns true, not
    /// only functions.
    /// </summary>
    internal static bool FunctionExists(SqlConnection cnn, string functionName) =>
        _sondas.GetOrAdd($"{Db(cnn)}|F|{functionName}", _ =>
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(@n) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@n", "dbo." + functionName);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        });

    /// <summary>
    /// COL_LENGTH returns NULL when either the table or the column is missing, so every column
    /// probe against an absent table returns false.
    /// </summary>
    internal static bool ColumnExists(SqlConnection cnn, string tableName, string columnName) =>
        _sondas.GetOrAdd($"{Db(cnn)}|C|{tableName}|{columnName}", _ =>
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tableName);
            cmd.Parameters.AddWithValue("@c", columnName);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        });

    /// <summary>
    /// Returns the first existing candidate. For a table with only "nombre", the two description
    /// probes fail and "nombre" is returned. If nothing matches, the first candidate is returned
    /// unchecked.
    /// </summary>
    internal static string ResolveTextColumn(SqlConnection cnn,
        string tableName, params string[] candidates)
    {
        foreach (var candidate in candidates)
            if (ColumnExists(cnn, tableName, candidate)) return candidate;
        // An empty candidate list skips every probe and returns "descripcion" without checking it.
        if (candidates.Length == 0) return "descripcion";
        return candidates[0];
    }
}
