using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Consultas.Ventas
{
    // Los reportes de totales de venta (totales, utilidad, dispersiones y demás) son
    // vistas SQL: vw_totvtas_<clave>. Esta tabla es la única lista de esos reportes.
    public sealed class PresetTotalesVentas
    {
        /// <summary>
        /// Shared empty array for presets with no grouping columns, such as Total, which then
        /// produces a single row.
        /// </summary>
        private static readonly string[] Ninguno = System.Array.Empty<string>();

        /// <summary>
        /// Each preset is built once with an object initializer because its properties are
        /// init-only. Properties left out keep their defaults: false for the flags and an empty
        /// list for Eje.
        /// </summary>
        public static readonly PresetTotalesVentas Total = new PresetTotalesVentas
        {
            Clave = "total", Titulo = "Totales de venta",
            Ayuda = "Cuánto se vendió en el periodo: venta, impuestos, costo, utilidad y margen, en un renglón",
            Eje = Ninguno,
        };

        public static readonly PresetTotalesVentas Periodo = new PresetTotalesVentas
        {
            Clave = "periodo", Titulo = "Ventas por período",
            Ayuda = "Un renglón por mes del periodo elegido",
            Eje = new[] { "Mes" },
        };

        public static readonly PresetTotalesVentas Diarias = new PresetTotalesVentas
        {
            Clave = "diarias", Titulo = "Ventas diarias",
            Ayuda = "Un renglón por día: venta, tickets, costo y utilidad",
            Eje = new[] { "Fecha" },
        };

        /// <summary>
        /// It shares the Fecha axis with Diarias but has its own key, so it reads its own view,
        /// vw_totvtas_grafica.
        /// </summary>
        public static readonly PresetTotalesVentas Grafica = new PresetTotalesVentas
        {
            Clave = "grafica", Titulo = "Gráfica de ventas",
            Ayuda = "Los mismos totales por día, dibujados: barras, línea, pastel o acumulado",
            Eje = new[] { "Fecha" },
            AbrirEnGrafica = true,
        };

        public static readonly PresetTotalesVentas Utilidad = new PresetTotalesVentas
        {
            Clave = "utilidad", Titulo = "Utilidad por período",
            Ayuda = "Venta, costo, utilidad y margen mes por mes",
            Eje = new[] { "Mes" }, EsDeUtilidad = true,
        };

        /// <summary>
        /// The article presets group by both Clave and Articulo, and ArticuloCliente adds Cliente,
        /// giving one row per article and customer pair.
        /// </summary>
        public static readonly PresetTotalesVentas Articulo = new PresetTotalesVentas
        {
            Clave = "articulo", Titulo = "Ventas por artículo",
            Ayuda = "Qué se vendió, artículo por artículo: unidades, venta e impuestos",
            Eje = new[] { "Clave", "Articulo" },
        };

        public static readonly PresetTotalesVentas ArticuloPromedio = new PresetTotalesVentas
        {
            Clave = "articuloprom", Titulo = "Promedio de ventas por artículo",
            Ayuda = "Cuánto se vende de cada artículo por ticket, en promedio",
            Eje = new[] { "Clave", "Articulo" }, Promedios = true,
        };

        public static readonly PresetTotalesVentas ArticuloUtilidad = new PresetTotalesVentas
        {
            Clave = "articuloutil", Titulo = "Utilidad de ventas por artículo",
            Ayuda = "Qué deja cada artículo: venta, costo, utilidad y margen",
            Eje = new[] { "Clave", "Articulo" }, EsDeUtilidad = true,
        };

        public static readonly PresetTotalesVentas ArticuloCliente = new PresetTotalesVentas
        {
            Clave = "articulocliente", Titulo = "Ventas por artículo y por cliente",
            Ayuda = "Qué le compró cada cliente: un renglón por artículo y cliente",
            Eje = new[] { "Clave", "Articulo", "Cliente" },
        };

        public static readonly PresetTotalesVentas Tienda = new PresetTotalesVentas
        {
            Clave = "tienda", Titulo = "Totales de venta por tienda",
            Ayuda = "Cuánto vendió cada tienda en el periodo",
            Eje = new[] { "Tienda" },
        };

        public static readonly PresetTotalesVentas Caja = new PresetTotalesVentas
        {
            Clave = "caja", Titulo = "Totales de venta por caja",
            Ayuda = "Cuánto vendió cada caja en el periodo",
            Eje = new[] { "Caja" },
        };

        public static readonly PresetTotalesVentas Almacen = new PresetTotalesVentas
        {
            Clave = "almacen", Titulo = "Totales de venta por almacén",
            Ayuda = "De qué almacén salió la mercancía vendida",
            Eje = new[] { "Almacen" },
        };

        public static readonly PresetTotalesVentas CajeroVendedor = new PresetTotalesVentas
        {
            Clave = "cajerovendedor", Titulo = "Totales de venta por cajero / vendedor",
            Ayuda = "Cuánto cobró cada cajero y cuánto vendió cada vendedor",
            Eje = new[] { "Cajero", "Vendedor" },
        };

        /// <summary>
        /// The trailing underscore is needed because the class already has a property named
        /// Promedios. This preset and ArticuloPromedio are the ones that set that flag.
        /// </summary>
        public static readonly PresetTotalesVentas Promedios_ = new PresetTotalesVentas
        {
            Clave = "promedios", Titulo = "Promedios de venta por período",
            Ayuda = "Venta por ticket y artículos por ticket, mes a mes y por tienda; en Filtros se agrega caja, almacén, cajero o vendedor",
            Eje = new[] { "Mes", "Tienda" }, Promedios = true,
        };

        public static readonly PresetTotalesVentas Familia = new PresetTotalesVentas
        {
            Clave = "familia", Titulo = "Ventas por familia",
            Ayuda = "Cuánto se vendió de cada familia",
            Eje = new[] { "Familia" },
        };

        public static readonly PresetTotalesVentas Subfamilia = new PresetTotalesVentas
        {
            Clave = "subfamilia", Titulo = "Ventas por subfamilia",
            Ayuda = "Cuánto se vendió de cada subfamilia",
            Eje = new[] { "Subfamilia" },
        };

        public static readonly PresetTotalesVentas Categoria = new PresetTotalesVentas
        {
            Clave = "categoria", Titulo = "Ventas por categoría",
            Ayuda = "Cuánto se vendió de cada categoría",
            Eje = new[] { "Categoria" },
        };

        public static readonly PresetTotalesVentas Semanal = new PresetTotalesVentas
        {
            Clave = "semanal", Titulo = "Ventas por semana",
            Ayuda = "Un renglón por semana (de lunes a domingo): venta, tickets, costo y utilidad",
            Eje = new[] { "Semana" },
        };

        public static readonly PresetTotalesVentas Descuentos = new PresetTotalesVentas
        {
            Clave = "descuentos", Titulo = "Descuentos otorgados",
            Ayuda = "Cuánto se rebajó y quién lo rebajó, por cajero y vendedor",
            Eje = new[] { "Cajero", "Vendedor" },
        };

        /// <summary>
        /// The key contains an underscore, so its view name is vw_totvtas_descuentos_cliente, and
        /// PorVista has to match that whole string.
        /// </summary>
        public static readonly PresetTotalesVentas DescuentosCliente = new PresetTotalesVentas
        {
            Clave = "descuentos_cliente", Titulo = "Descuentos otorgados por cliente",
            Ayuda = "Cuánto se le rebajó a cada cliente en el periodo",
            Eje = new[] { "Cliente" },
        };

        public static readonly PresetTotalesVentas Ieps = new PresetTotalesVentas
        {
            Clave = "ieps", Titulo = "IEPS por tasa (bebidas)",
            Ayuda = "El IEPS del periodo repartido por tasa: 26.5 % cerveza, 30 % de 14° a 20°, 53 % destilados",
            Eje = new[] { "TasaIeps" },
        };

        public static readonly PresetTotalesVentas Tipo = new PresetTotalesVentas
        {
            Clave = "tipo", Titulo = "Ventas por tipo",
            Ayuda = "Cuánto se vendió de cada tipo de artículo",
            Eje = new[] { "Tipo" },
        };

        public static IReadOnlyList<PresetTotalesVentas> Todos { get; } = new[]
        {
            Total, Periodo, Diarias, Grafica, Utilidad, Articulo, ArticuloPromedio, ArticuloUtilidad,
            ArticuloCliente, Tienda, Caja, Almacen, CajeroVendedor, Promedios_, Familia, Subfamilia,
            Categoria, Tipo, Semanal, Descuentos, DescuentosCliente, Ieps,
        };

        public string Clave { get; init; } = "";
        public string Titulo { get; init; } = "";
        public string Ayuda { get; init; } = "";

        // Columnas por las que agrupa el reporte; vacío para un solo renglón.
        public IReadOnlyList<string> Eje { get; init; } = new List<string>();

        // Los promedios no se suman: un promedio sumado es otro número distinto.
        public bool Promedios { get; init; }

        /// <summary>
        /// Grafica is the only preset here that sets this.
        /// </summary>
        public bool AbrirEnGrafica { get; init; }

        /// <summary>
        /// Set by Utilidad and ArticuloUtilidad, while every other preset leaves it false.
        /// </summary>
        public bool EsDeUtilidad { get; init; }

        /// <summary>
        /// Computed from Clave on every read, so Articulo gives vw_totvtas_articulo, and changing a
        /// key also changes which view is named.
        /// </summary>
        public string NombreVista => "vw_totvtas_" + Clave;

        /// <summary>
        /// Null or blank input returns null without scanning. Otherwise the whole key is compared
        /// ignoring case, so Por("ARTICULO") returns Articulo and not ArticuloPromedio, and an
        /// unknown key also returns null. PorVista works the same way on NombreVista, so
        /// PorVista("VW_TOTVTAS_TOTAL") returns Total.
        /// </summary>
        public static PresetTotalesVentas Por(string clave) =>
            string.IsNullOrWhiteSpace(clave)
                ? null
                : Todos.FirstOrDefault(p => string.Equals(p.Clave, clave, System.StringComparison.OrdinalIgnoreCase));

        // Por el nombre de la vista.
        public static PresetTotalesVentas PorVista(string nombreVista) =>
            string.IsNullOrWhiteSpace(nombreVista)
                ? null
                : Todos.FirstOrDefault(p => string.Equals(p.NombreVista, nombreVista, System.StringComparison.OrdinalIgnoreCase));
    }
}
