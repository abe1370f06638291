using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace IxriZo.Core.Sincronizacion;

/// <summary>
/// Universo de tablas que participan en la sincronización: transaccionales, maestros globales y
/// banda de identidad.
/// </summary>
public static class SyncTablas
{
    // --- Transaccionales ---
    public static readonly string[] Transaccionales =
    [
        "Ventas", "DetalleVentas", "Pagos",
        "movimientos_inventario", "movimientos_caja",
        "MovimientosCaja", "CorteCaja", "arqueos_caja",
        "Facturas", "FacturasDetalle", "FacturasVentasDetalle",
        "Cotizaciones", "DetalleCotizaciones", "CotizacionesDetalle", "DetailCotizaciones",
        "Pedidos", "DetailPedidos", "DetallePedidos", "PedidosDetalle",
        "PedidoRepartidor", "PedidoEstatusHist",
        // Comandas (cocina KDS + órdenes de plataformas app-firstparty)
        "MaestroComandas", "DetalleComandas",
        "DetalleComandaModificadores", "DetalleComandaKitItems",
        "Compras", "DetalleCompras",
        "MovimientosClientes", "PagosClientes", "PagosAplicaciones",
        "MovimientosProveedores",
        // Trazabilidad (caducidad/lotes/serie/monederos)
        "TrazabilidadConfig", "ConfiguracionCaducidad",
        "Lotes", "NumerosSerie", "MovimientosLote",
        "PuntosClientes", "Monederos", "MovimientosMonedero",
        "Pagares",
        // Estacionamiento
        "EstTarifas", "EstTarifaTramos", "EstBoletos",
        "EstBoletoConceptos", "EstCartasResponsivas",
        // Lavandería
        "LavEstatusOrden", "LavTiposPrenda", "LavDefectos", "LavUbicaciones",
        "LavTiposServicio", "LavServicioRangos",
        "LavOrdenes", "LavOrdenDetalle", "LavOrdenHistorial", "LavOrdenAnticipos",
        "LavTiposReclamo", "LavOrdenDefectos", "LavReclamos",
        // Partidas que se sacaron de la venta después de mandar a cocina (desperdicio de
        // producto en preparación o mermas de venta múltiple). Hija de la venta: la banda
        // PadreOLocal pasa sola con su venta.
        "PartidasQuitadasVenta",
    ];

    // --- Maestros globales del central ---
    public static readonly SyncCatalogoDef[] Catalogos =
    [
        // Primero el esquema: sus renglones son hijos de él y el borde ordena por dependencia.
        new("EsquemasImpuesto", "IdEsquemaImpuesto", true),
        new("FormasPago", "IdFormaPago", true),
        new("Articulos", "IdArticulo", true),
        new("Clientes", "IdCliente", true),
        new("Precios", "Id", true),
    ];

    // --- Siempre local ---
    public static readonly string[] SoloSiempreLocal =
    [
        "PromocionesConsumo",
        "AsignacionListaCliente",
    ];

    // --- Columnas hijas que el central acepta nulas y el cliente llena al recibir el padre ---
    public sealed record ColumnaDiferida(string Tabla, string Columna, string Padre);

    public static readonly IReadOnlyList<ColumnaDiferida> ColumnasDiferidas =
    [
        new("MaestroComandas", "IdVenta", "Ventas"),
        new("MaestroComandas", "IdOrdenPlataforma", "PlataformaOrdenes"),
    ];

    // --- Banda de identidad: lo transaccional primero, luego siempre-local y
    //     despues catálogos. ---
    public static IEnumerable<string> ConBandaDeIdentidad(bool siempreLocal = false)
    {
        // Transactional tables always come first and in array order; callers that rely on this
        // order (parents before children) break if entries are reordered.
        foreach (var t in Transaccionales) yield return t;

        // Always-local tables enter the identity band only when the caller asks for them; by
        // default only transactional tables and catalogs are returned.
        if (siempreLocal)
            foreach (var t in SoloSiempreLocal)
                yield return t;

        foreach (var t in NombresCatalogos())
            yield return t;
    }

    // --- De la subida (maestros primero, luego transaccionales, luego siempre-local, luego catálogos) ---
    public static IEnumerable<string> DeLaSubida(
        Func<string, bool>? soloTablas = null,
        Func<string, bool>? maestrosPrimero = null)
    {
        // With no marking predicate this first pass yields nothing, and every catalog goes out at
        // the end instead.
        if (maestrosPrimero != null)
            foreach (var t in NombresCatalogos())
                if (maestrosPrimero(t) && (soloTablas == null || soloTablas(t)))
                    yield return t;

        // Each transactional table is emitted at most once, filtered only by soloTablas.
        foreach (var t in Transaccionales)
            if (soloTablas == null || soloTablas(t)) yield return t;

        // Always-local tables go up only when the caller passes an explicit filter; with a null
        // filter they are never yielded here.
        if (soloTablas != null)
            foreach (var t in SoloSiempreLocal)
                if (soloTablas(t)) yield return t;

        // Lo marcado ya salió en la pasada primera; aquí no se repite.
        foreach (var t in NombresCatalogos())
            if ((maestrosPrimero == null || !maestrosPrimero(t)) && (soloTablas == null || soloTablas(t)))
                yield return t;
    }

    /// <summary>
    /// Quita de cada tabla del esquema los padres que solo llegan por una columna diferida:
    /// esas aristas no son de llave foránea y las aplica el borde, no el orden.
    /// </summary>
    public static IReadOnlyList<TablaEsquema> SinAristasDiferidas(IEnumerable<TablaEsquema> esquema)
    {
        // Fail early: the enumeration below is lazy-free, so a null would otherwise surface as a
        // less clear NullReferenceException.
        if (esquema is null) throw new ArgumentNullException(nameof(esquema));
        // Table names are matched case-insensitively, so "maestrocomandas" still loses its
        // deferred parents.
        var comparador = StringComparer.OrdinalIgnoreCase;
        var s = new List<TablaEsquema>();
        foreach (var t in esquema)
        {
            var diferidas = new HashSet<string>(comparador);
            foreach (var arista in ColumnasDiferidas)
                if (comparador.Equals(arista.Tabla, t.Nombre)) diferidas.Add(arista.Padre);
            // Tables with no deferred column, or with no parent list, pass through as the same
            // instance.
            if (diferidas.Count == 0 || t.Padres is null) { s.Add(t); continue; }

            // A new list is built instead of editing t.Padres, so the caller's schema records are
            // left unchanged.
            var padres = new List<string>();
            foreach (var p in t.Padres)
                if (!diferidas.Contains(p)) padres.Add(p);
            // The with-copy keeps every other field; only Padres changes. For MaestroComandas with
            // parents [Ventas, Usuarios], the result is [Usuarios].
            s.Add(t with { Padres = padres });
        }
        return s;
    }

    /// <summary>
    /// Tablas del plan del central que este ciclo SUBE según su clase.
    /// </summary>
    public static IReadOnlyList<string> DeLaSubidaSiempreLocal(PlanSync planCentral)
    {
        if (planCentral == null) throw new ArgumentNullException(nameof(planCentral));
        var r = new List<string>();
        foreach (var tabla in planCentral.Incluidas)
        {
            // Tables with no known class are skipped instead of throwing, so an unknown name in
            // the central plan is ignored.
            if (!SyncClases.TryClase(tabla, out var clase)) continue;
            if (SyncClases.Sube(clase)) r.Add(tabla);
        }
        return r;
    }

    /// <summary>
    /// Las tablas que este ciclo SUBE por su clase pero que el central no incluyó en su plan.
    /// Cada nombre de la tienda cuenta una sola vez; los vacíos se ignoran.
    /// </summary>
    /// <param name="planCentral">Plan que el central construyó con este mismo catálogo.</param>
    /// <param name="tablasDeLaTienda">Las tablas que tiene la tienda.</param>
    public static IReadOnlyList<string> SubenSinSalirEnElPlan(
        PlanSync planCentral,
        IEnumerable<string>? tablasDeLaTienda)
    {
        if (planCentral == null) throw new ArgumentNullException(nameof(planCentral));
        // The plan is compared case-insensitively, so "ventas" in the store counts as planned
        // "Ventas".
        var enPlan = new HashSet<string>(planCentral.Incluidas, StringComparer.OrdinalIgnoreCase);
        var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var r = new List<string>();
        foreach (var tabla in tablasDeLaTienda ?? Array.Empty<string>())
        {
            // Null, empty or blank names are dropped before they are trimmed.
            if (string.IsNullOrWhiteSpace(tabla)) continue;
            var nombre = tabla.Trim();
            // Duplicates are detected after trimming and ignoring case: " Ventas" and "VENTAS"
            // count as one name, and only the first is kept.
            if (!vistas.Add(nombre)) continue;
            if (!SyncClases.TryClase(nombre, out var clase)) continue;
            if (!SyncClases.Sube(clase)) continue;
            // Lo que el central ya pidió en su plan sale normal: no se repite aquí.
            if (enPlan.Contains(nombre)) continue;
            r.Add(nombre);
        }
        return r;
    }

    /// <summary>Nombres de catálogo, en el orden de la tabla.</summary>
    public static IEnumerable<string> NombresCatalogos()
    {
        foreach (var c in Catalogos) yield return c.Tabla;
    }
}
