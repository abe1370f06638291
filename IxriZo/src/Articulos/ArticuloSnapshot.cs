using System;
using System.Collections.Generic;

namespace IxriZo.Articulos
{
    public sealed class ArticuloSnapshot
    {
        public int IdArticulo { get; init; }

        /// <summary>
        /// false cuando el artículo no pudo cargarse: quien lo consume bloquea la operación
        /// (caso venta) o simplemente registra sin reglas de artículo (caso compra).
        /// </summary>
        public bool Leido { get; init; }

        // Identidad y disponibilidad
        public bool EnBaja { get; init; }
        /// <summary>
        /// Defaults to true, so a snapshot built without this value still applies inventory rules.
        /// </summary>
        public bool ManejaInventario { get; init; } = true;

        // Impuestos
        /// <summary>
        /// Tasa de IVA del esquema del artículo. null = el artículo no tiene esquema propio.
        /// </summary>
        public decimal? TasaIvaEsquema { get; init; }

        /// <summary>
        /// Empty string when not set.
        /// </summary>
        public string ObjetoImp { get; init; } = string.Empty;
        public bool Exento { get; init; }
        public bool PrecioIncluyeImpuesto { get; init; }
        /// <summary>Artículo con IEPS.</summary>
        public bool TieneIeps { get; init; }
        /// <summary>Naturaleza de IepsTasaOCuota: true ⇒ es una cuota.</summary>
        public bool IepsEsCuota { get; init; }
        /// <summary>
        /// Ad valorem: tasa (0.53 = 53%). Cuota: monto por unidad de referencia.
        /// </summary>
        public decimal IepsTasaOCuota { get; init; }

        // Ventas
        public bool EsPesable { get; init; }
        public bool RequiereReceta { get; init; }
        public bool ManejaTallas { get; init; }
        public bool PermiteVentaSinExistencia { get; init; }
        public bool PrecioSiempreLibre { get; init; }
        public bool ManejaPrecioMinimo { get; init; }
        public decimal PrecioMinimo { get; init; }
        /// <summary>
        /// These limits are stored as they were read; nothing in this class checks them against
        /// each other.
        /// </summary>
        public decimal PrecioMaximo { get; init; }
        public decimal DescuentoMaximo { get; init; }
        public bool NoPermiteDescuento { get; init; }

        // Puntos: null = regla base 1:1.
        public decimal? FactorPuntos { get; init; }
        public bool NoDaPuntos { get; init; }

        // Costos
        public decimal CostoActual { get; init; }

        // Unidades y peso
        public bool ManejaUnidadAuxiliar { get; init; }
        public string UnidadAuxiliar { get; init; } = "Auxiliar";
        /// <summary>
        /// Defaults to 1 so that an unset conversion leaves quantities unchanged.
        /// </summary>
        public decimal FactorConversion { get; init; } = 1m;
        public decimal RelacionCompraVenta { get; init; } = 1m;

        /// <summary>
        /// Tara: envase o material que mide la romana junto con el producto. Neto = bruto − tara.
        /// </summary>
        public bool ManejaTara { get; init; }
        /// <summary>
        /// Used only when ManejaTara is set. Example: gross 1.250 with tare 0.050 gives net 1.200.
        /// </summary>
        public decimal TaraDefault { get; init; }

        // Lote y caducidad
        public bool ManejeLote { get; init; }
        public bool ManejeCaducidad { get; init; }
        public bool EsTelaPorRollo { get; init; }

        // Stock
        public decimal StockMinimo { get; init; }
        public decimal StockMaximo { get; init; }

        // Compuestos
        public bool EsCompuesto { get; init; }
        public bool EsProductoTerminado { get; init; }
        /// <summary>
        /// Never null; defaults to an empty list when the item has no components.
        /// </summary>
        public IReadOnlyList<ComponenteArticulo> Componentes { get; init; } = Array.Empty<ComponenteArticulo>();
    }
}
