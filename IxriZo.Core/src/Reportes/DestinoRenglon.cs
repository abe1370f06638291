/*
 * Decides which detail screen a report row should open, using the row's column names alone.
 * Resolver first looks for a movement key from _movimientos. If none applies, it takes the row's
 * first id column per EsColumnaId and opens it only when that column is one of the catalog keys in
 * _catalogos. The result is a RutaRenglon: a class, destination and source column on success, or a
 * reason text when nothing applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Reportes;

/// <summary>
/// Immutable result of DestinoRenglon.Resolver. Its two factories keep Motivo empty on a route, and
/// leave Destino and Columna empty with ClaseRenglon.Ninguno when there is no route.
/// </summary>
public sealed class RutaRenglon
{
    public ClaseRenglon Clase { get; }
    public string Destino { get; }
    public string Columna { get; }
    public string Motivo { get; }

    private RutaRenglon(ClaseRenglon clase, string destino, string columna, string motivo)
    {
        Clase = clase;
        Destino = destino;
        Columna = columna;
        Motivo = motivo;
    }

    public static RutaRenglon A(ClaseRenglon clase, string destino, string columna)
        => new(clase, destino, columna, string.Empty);

    public static RutaRenglon Sin(string motivo)
        => new(ClaseRenglon.Ninguno, string.Empty, string.Empty, motivo);
}

public static class DestinoRenglon
{
    /// <summary>
    /// Movement keys. Both PascalCase and snake_case spellings are listed because matching ignores
    /// case but not underscores. The generic IdMovimiento counts only next to an almacén, origin or
    /// movement-type column.
    /// </summary>
    private static readonly Entrada[] _movimientos =
    {
        new() { Columna = "IdFactura", Destino = "Factura" },
        new() { Columna = "id_factura", Destino = "Factura" },
        new() { Columna = "IdOrdenCompra", Destino = "OrdenCompra" },
        new() { Columna = "id_orden_compra", Destino = "OrdenCompra" },
        new() { Columna = "IdVenta", Destino = "Venta" },
        new() { Columna = "id_venta", Destino = "Venta" },
        new() { Columna = "IdCompra", Destino = "Compra" },
        new() { Columna = "id_compra", Destino = "Compra" },
        new() { Columna = "IdCotizacion", Destino = "Cotizacion" },
        new() { Columna = "IdPedido", Destino = "Pedido" },
        new() { Columna = "IdMovimientoCliente", Destino = "MovimientoCliente", Corrobora = new[] { "IdCliente", "id_cliente" } },
        new() { Columna = "IdMovimientoProveedor", Destino = "MovimientoProveedor", Corrobora = new[] { "IdProveedor", "id_proveedor" } },
        new() { Columna = "IdMovimientoCaja", Destino = "MovimientoCaja" },
        new() { Columna = "IdGasto", Destino = "Gasto" },
        new() { Columna = "IdMovimiento", Destino = "MovimientoInventario", Corrobora = new[] { "IdAlmacen", "id_almacen", "Almacen", "Almacén", "origen_documento", "OrigenDocumento", "Origen", "TipoMovimiento", "tipo_movimiento" } },
        new() { Columna = "id_movimiento", Destino = "MovimientoInventario", Corrobora = new[] { "IdAlmacen", "id_almacen", "Almacen", "Almacén", "origen_documento", "OrigenDocumento", "Origen", "TipoMovimiento", "tipo_movimiento" } },
    };

    private static readonly Entrada[] _catalogos =
    {
        new() { Columna = "IdArticulo", Destino = "Articulo" },
        new() { Columna = "id_articulo", Destino = "Articulo" },
        new() { Columna = "IdCliente", Destino = "Cliente" },
        new() { Columna = "id_cliente", Destino = "Cliente" },
        new() { Columna = "IdProveedor", Destino = "Proveedor" },
        new() { Columna = "id_proveedor", Destino = "Proveedor" },
        new() { Columna = "IdFamilia", Destino = "Familia" },
        new() { Columna = "id_familia", Destino = "Familia" },
        new() { Columna = "IdSubfamilia", Destino = "Subfamilia" },
        new() { Columna = "id_subfamilia", Destino = "Subfamilia" },
        new() { Columna = "IdCategoria", Destino = "Categoria" },
        new() { Columna = "id_categoria", Destino = "Categoria" },
        new() { Columna = "IdAlmacen", Destino = "Almacen" },
        new() { Columna = "id_almacen", Destino = "Almacen" },
        new() { Columna = "IdTienda", Destino = "Tienda" },
        new() { Columna = "id_tienda", Destino = "Tienda" },
        new() { Columna = "IdUnidad", Destino = "Unidad" },
        new() { Columna = "IdFormaPago", Destino = "FormaPago" },
        new() { Columna = "IdCaja", Destino = "Caja" },
        new() { Columna = "IdVendedor", Destino = "Vendedor" },
        new() { Columna = "IdCajero", Destino = "Cajero" },
        new() { Columna = "IdEsquemaImpuesto", Destino = "EsquemaImpuesto" },
        new() { Columna = "IdListaPrecios", Destino = "ListaPrecios" },
        new() { Columna = "IdTipoCredito", Destino = "TipoCredito" },
        new() { Columna = "IdOferta", Destino = "Oferta" },
        new() { Columna = "IdPromocionAxB", Destino = "PromocionAxB" },
    };

    /// <summary>
    /// Builds a new list on each access, with duplicate destinations removed and table order kept.
    /// </summary>
    public static IReadOnlyList<string> DestinosMovimiento
        => _movimientos.Select(m => m.Destino).Distinct(StringComparer.Ordinal).ToList();

    public static IReadOnlyList<string> DestinosCatalogo
        => _catalogos.Select(c => c.Destino).Distinct(StringComparer.Ordinal).ToList();

    public static RutaRenglon Resolver(IReadOnlyList<string> columnas)
    {
        // A null or empty list yields no route rather than an exception.
        if (columnas == null || columnas.Count == 0)
            return RutaRenglon.Sin("el renglón no trae columnas");

        // Set of trimmed, non-blank names compared ignoring case, used only for the corroboration
        // lookups.
        HashSet<string> presentes = new(
            columnas.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()),
            StringComparer.OrdinalIgnoreCase);

        // Gana la llave que aparece PRIMERO en el renglón, no la que va primero
        // en _movimientos. Una llave con columnas de corroboración solo cuenta
        // si alguna de ellas viene también en el renglón.
        int mejor = int.MaxValue;
        Entrada elegido = null;
        foreach (Entrada movimiento in _movimientos)
        {
            int pos = Posicion(columnas, movimiento.Columna);
            // Skips keys that are absent from the row or found later than the current best.
            // Example: for ["IdVenta", "IdCliente", "IdMovimientoCliente"], IdVenta at index 0
            // wins even though IdMovimientoCliente is corroborated.
            if (pos < 0 || pos >= mejor) continue;
            if (movimiento.Corrobora.Length == 0
                || movimiento.Corrobora.Any(presentes.Contains))
            { mejor = pos; elegido = movimiento; }
        }
        // Returns the column text as it appears in the row, untrimmed, taken by index.
        if (elegido != null)
            return RutaRenglon.A(ClaseRenglon.Movimiento, elegido.Destino, columnas[mejor]);

        // Only the first id column is considered, so ["IdPartida", "IdArticulo"] yields no route
        // because IdPartida is not a catalog key, even though IdArticulo is. ["IdMovimiento",
        // "Fecha"] also ends without a route: the uncorroborated movement key is ignored, and
        // IdMovimiento is not a catalog.
        string propia = columnas.FirstOrDefault(EsColumnaId);
        if (propia == null)
            return RutaRenglon.Sin("el renglón no trae ninguna columna de id");

        // La primera columna de id es la propia del renglón; solo se abre si
        // corresponde a un catálogo con ficha propia.
        foreach (Entrada catalogo in _catalogos)
            if (string.Equals(propia.Trim(), catalogo.Columna, StringComparison.OrdinalIgnoreCase))
                return RutaRenglon.A(ClaseRenglon.Catalogo, catalogo.Destino, propia);
        return RutaRenglon.Sin("«" + propia + "» no es un catálogo con ficha propia");
    }

    /// <summary>
    /// Index of the first column equal to nombre after trimming, ignoring case; -1 when absent, and
    /// null entries never match.
    /// </summary>
    private static int Posicion(IReadOnlyList<string> columnas, string nombre)
    {
        for (int i = 0; i < columnas.Count; i++)
            if (string.Equals((columnas[i] ?? string.Empty).Trim(), nombre, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    /// <summary>
    /// Una columna «id», que termina en «_id», o que empieza con «id» seguido
    /// de «_» o de mayúscula — «id_cliente», «IdProveedor» —. «Ideal» o
    /// «Idioma» no son ids.
    /// </summary>
    public static bool EsColumnaId(string columna)
    {
        string c = (columna ?? string.Empty).Trim();
        if (c.Length == 0) return false;
        if (c.Equals("id", StringComparison.OrdinalIgnoreCase)) return true;
        // The length check rejects a bare "_id".
        if (c.EndsWith("_id", StringComparison.OrdinalIgnoreCase) && c.Length > 3) return true;
        return c.Length > 2 && c.StartsWith("id", StringComparison.OrdinalIgnoreCase)
               && (c[2] == '_' || char.IsUpper(c[2]));
    }

    /// <summary>
    /// Table entry; an empty Corrobora means the key needs no companion column.
    /// </summary>
    private sealed class Entrada
    {
        public string Columna = string.Empty;
        public string Destino = string.Empty;
        public string[] Corrobora = Array.Empty<string>();
    }
}
