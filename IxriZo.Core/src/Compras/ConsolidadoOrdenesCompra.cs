using System.Globalization;

namespace IxriZo.Core.Compras;

/// <summary>
/// Consolida los renglones de varias ordenes de compra (<see cref="RecepcionOrdenCompra"/>)
/// en un solo pedido por articulo, con la distribucion de cantidades por tienda.
/// El mismo articulo pedido por varias tiendas se suma en una sola linea; la tienda
/// destino conserva su cantidad y su importe.
/// </summary>
public static class ConsolidadoOrdenesCompra
{
    /// <summary>Etiqueta para los renglones de artículos libres (no vienen de una orden de compra).</summary>
    public const string SinProveedor = "Sin proveedor";

    /// <summary>Diferencia de precio unitario a partir de la cual un artículo tiene precios distintos.</summary>
    public const decimal ToleranciaPrecio = 0.005m;

    /// <summary>Estatus por omisión del reporte.</summary>
    public static readonly IReadOnlyList<string> EstatusPorOmision = ["Borrador", "Aprobada"];

    /// <summary>
    /// Names are compared and sorted ignoring case and culture, so "centro" and "Centro" count as
    /// the same name both when ordering and when detecting collisions.
    /// </summary>
    private static readonly StringComparer Texto = StringComparer.Create(CultureInfo.InvariantCulture, true);

    /// <summary>
    /// Estatus a consultar según la selección del usuario, en el orden natural de
    /// <see cref="RecepcionOrdenCompra.Estatus"/>. Una selección vacía o solo con
    /// valores no reconocidos consulta todos los estatus salvo las órdenes canceladas.
    /// </summary>
    public static IReadOnlyList<string> EstatusAConsultar(IEnumerable<string>? marcados)
    {
        // Values that normalize to null are dropped, so unrecognized entries do not count as a
        // selection.
        var pedidos = (marcados ?? [])
            .Select(RecepcionOrdenCompra.Normalizar)
            .Where(e => e is not null)
            .Select(e => e!)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (pedidos.Count > 0)
        {
            // The result follows the order of RecepcionOrdenCompra.Estatus, not the order the user
            // marked them in.
            return RecepcionOrdenCompra.Estatus.Where(pedidos.Contains).ToList();
        }
        // Reached when nothing valid was selected; every status except "Cancelada" is queried.
        return RecepcionOrdenCompra.Estatus.Where(e => e != "Cancelada").ToList();
    }

    /// <summary>
    /// Llave de tienda/almacen. La tienda manda si viene; si no, se usa el almacen.
    /// </summary>
    public static string LlaveTienda(int? idTienda, int idAlmacen) =>
        idTienda is > 0
            ? $"T{idTienda.Value.ToString(CultureInfo.InvariantCulture)}"
            : $"A{idAlmacen.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Título del pedido: proveedor, periodo de las órdenes y si la copia lleva importes.
    /// </summary>
    public static string TituloPedido(string proveedor, DateTime desde, DateTime hasta, bool conImportes)
    {
        var prov = string.IsNullOrWhiteSpace(proveedor) ? "Varios proveedores" : proveedor.Trim();
        // Only the date part is compared, so two times on the same day give the single-day form.
        var periodo = desde.Date == hasta.Date
            ? $"órdenes del {desde.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}"
            : $"órdenes del {desde.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)} al {hasta.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}";
        return $"Pedido consolidado · {prov} · {periodo}" + (conImportes ? string.Empty : " · copia sin importes");
    }

    /// <summary>
    /// Agrupa los renglones. Los renglones sin cantidad especificada se excluyen:
    /// como pedido generarian una linea a cero del articulo.
    /// </summary>
    public static ConsolidadoOrdenes Consolidar(IEnumerable<RenglonOrdenCompra> renglones)
    {
        var vigentes = (renglones ?? []).Where(r => r is not null).ToList();
        // Negative quantities also count as rows without quantity and are left out of every total.
        var sinCantidad = vigentes.Count(r => r.Cantidad <= 0);
        var renglonesPedido = vigentes.Where(r => r.Cantidad > 0).ToList();

        // La etiqueta es por id y el nombre viene del primer renglon de cada llave.
        var nombreProveedor = NombresUnicos(renglonesPedido.Select(r => (Llave: LlaveProveedor(r.IdProveedor), Nombre: NombreProveedor(r), r.IdProveedor)));
        var nombreTienda = NombresUnicos(renglonesPedido.Select(r =>
        {
            var llave = LlaveTienda(r.IdTienda, r.IdAlmacen);
            var nombre = NombreTienda(r);
            // Without a store, the warehouse id is the one appended when names collide.
            return (Llave: llave, Nombre: nombre, r.IdTienda is > 0 ? r.IdTienda : (int?)r.IdAlmacen);
        }));

        var articulos = new List<ArticuloConsolidado>();
        // The key is the supplier and the article, so the same article from two suppliers gives
        // two lines. A null, zero or negative supplier id all share the key "P0".
        foreach (var grupo in renglonesPedido.GroupBy(r => (Proveedor: LlaveProveedor(r.IdProveedor), r.IdArticulo)))
        {
            var porTienda = new Dictionary<string, decimal>(StringComparer.Ordinal);
            var importePorTienda = new Dictionary<string, decimal>(StringComparer.Ordinal);
            foreach (var r in grupo)
            {
                var llave = LlaveTienda(r.IdTienda, r.IdAlmacen);
                // Rows for the same store add up, so one store can appear in several orders for
                // the same article.
                porTienda[llave] = (porTienda.TryGetValue(llave, out var c) ? c : 0) + r.Cantidad;
                importePorTienda[llave] = (importePorTienda.TryGetValue(llave, out var im) ? im : 0) + r.Importe;
            }
            // Prices are marked as different only when the spread is strictly above
            // ToleranciaPrecio. For example, 10.000 and 10.004 differ by 0.004 and are not marked,
            // while 10.00 and 10.01 differ by 0.01 and are.
            var precioMin = grupo.Min(r => r.PrecioUnitario);
            var precioMax = grupo.Max(r => r.PrecioUnitario);
            var primero = grupo.First();
            // The first non-blank name in the group is used. If every row is blank, the id is used
            // as the name instead.
            var articulo = PrimeroNoVacio(grupo.Select(r => r.Articulo));
            articulos.Add(new ArticuloConsolidado
            {
                Proveedor = nombreProveedor[grupo.Key.Proveedor],
                IdProveedor = primero.IdProveedor,
                IdArticulo = grupo.Key.IdArticulo,
                Clave = PrimeroNoVacio(grupo.Select(r => r.Clave)),
                CodigoProveedor = PrimeroNoVacio(grupo.Select(r => r.CodigoProveedor)),
                Articulo = articulo.Length > 0
                    ? articulo
                    : $"Artículo {grupo.Key.IdArticulo.ToString(CultureInfo.InvariantCulture)}",
                Unidad = PrimeroNoVacio(grupo.Select(r => r.Unidad)),
                CantidadPorTienda = porTienda,
                ImportePorTienda = importePorTienda,
                Cantidad = grupo.Sum(r => r.Cantidad),
                Importe = grupo.Sum(r => r.Importe),
                PrecioMinimo = precioMin,
                PrecioMaximo = precioMax,
                PreciosDistintos = precioMax - precioMin > ToleranciaPrecio,
                Folios = grupo.Select(r => (r.Folio ?? string.Empty).Trim()).Where(f => f.Length > 0)
                    .Distinct(StringComparer.Ordinal).OrderBy(f => f, StringComparer.Ordinal).ToList(),
            });
        }
        // Clave and IdArticulo break ties so the order is stable when names match.
        articulos = articulos
            .OrderBy(a => a.Proveedor, Texto)
            .ThenBy(a => a.Articulo, Texto)
            .ThenBy(a => a.Clave, StringComparer.Ordinal)
            .ThenBy(a => a.IdArticulo)
            .ToList();

        var tiendas = renglonesPedido
            .GroupBy(r => LlaveTienda(r.IdTienda, r.IdAlmacen))
            .Select(g => new TiendaConsolidada(
                g.Key,
                nombreTienda[g.Key],
                g.First().IdTienda is > 0 ? g.First().IdTienda : null,
                g.Sum(r => r.Importe),
                g.Select(r => r.IdOrdenCompra).Distinct().Count(),
                g.Select(r => r.IdArticulo).Distinct().Count(),
                g.Select(r => LlaveProveedor(r.IdProveedor)).Distinct().Count()))
            .OrderBy(t => t.Nombre, Texto)
            .ToList();

        var proveedores = renglonesPedido
            .GroupBy(r => LlaveProveedor(r.IdProveedor))
            .Select(g => new ProveedorConsolidado(
                nombreProveedor[g.Key],
                g.First().IdProveedor,
                g.Sum(r => r.Importe),
                g.Select(r => r.IdOrdenCompra).Distinct().Count(),
                g.Select(r => r.IdArticulo).Distinct().Count(),
                g.Select(r => LlaveTienda(r.IdTienda, r.IdAlmacen)).Distinct().Count(),
                articulos.Count(a => a.Proveedor == nombreProveedor[g.Key] && a.PreciosDistintos)))
            .OrderBy(p => p.Proveedor, Texto)
            .ToList();

        return new ConsolidadoOrdenes
        {
            Tiendas = tiendas,
            Proveedores = proveedores,
            Articulos = articulos,
            Importe = renglonesPedido.Sum(r => r.Importe),
            Ordenes = renglonesPedido.Select(r => r.IdOrdenCompra).Distinct().Count(),
            RenglonesSinCantidad = sinCantidad,
        };
    }

    /// <summary>
    /// Every row without a valid supplier id goes into the single "P0" group.
    /// </summary>
    private static string LlaveProveedor(int? idProveedor) =>
        idProveedor is > 0 ? $"P{idProveedor.Value.ToString(CultureInfo.InvariantCulture)}" : "P0";

    private static string NombreProveedor(RenglonOrdenCompra r) =>
        r.IdProveedor is null or <= 0 ? SinProveedor
        : string.IsNullOrWhiteSpace(r.Proveedor) ? $"Proveedor {r.IdProveedor.Value.ToString(CultureInfo.InvariantCulture)}" : r.Proveedor.Trim();

    private static string NombreTienda(RenglonOrdenCompra r) =>
        r.IdTienda is > 0
            ? (string.IsNullOrWhiteSpace(r.Tienda) ? $"Tienda {r.IdTienda.Value.ToString(CultureInfo.InvariantCulture)}" : r.Tienda.Trim())
            : $"{(string.IsNullOrWhiteSpace(r.Almacen) ? "Almacén " + r.IdAlmacen.ToString(CultureInfo.InvariantCulture) : r.Almacen!.Trim())} (sin tienda)";

    /// <summary>
    /// Asigna un nombre unico por llave, tomado del primer par de cada llave. Si dos
    /// llaves distintas comparten nombre se les anexa el id, para no fundirlas.
    /// </summary>
    private static Dictionary<string, string> NombresUnicos(IEnumerable<(string Llave, string Nombre, int? Id)> pares)
    {
        var porLlave = new Dictionary<string, (string Nombre, int? Id)>(StringComparer.Ordinal);
        foreach (var (llave, nombre, id) in pares)
        {
            // The first pair seen for a key wins. Later rows with a different name for the same
            // key are ignored.
            if (!porLlave.ContainsKey(llave))
            {
                porLlave[llave] = (nombre, id);
            }
        }
        var colisionan = new HashSet<string>(
            porLlave.Values.GroupBy(v => v.Nombre, Texto).Where(g => g.Count() > 1).Select(g => g.Key), Texto);
        var resultado = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (llave, (nombre, id)) in porLlave)
        {
            // For example, "Centro" under T3 and T7 becomes "Centro (3)" and "Centro (7)". A key
            // with a null id keeps the bare name even when it collides.
            resultado[llave] = colisionan.Contains(nombre) && id is { } numero ? $"{nombre} ({numero.ToString(CultureInfo.InvariantCulture)})" : nombre;
        }
        return resultado;
    }

    private static string PrimeroNoVacio(IEnumerable<string?> valores) =>
        valores.Select(v => (v ?? string.Empty).Trim()).FirstOrDefault(v => v.Length > 0) ?? string.Empty;
}
