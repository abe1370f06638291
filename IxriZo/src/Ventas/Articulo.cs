using System;

namespace IxriZo.Ventas;

public sealed class Articulo
{
    /// <summary>
    /// Precio de venta sugerido (precio global) del artículo en el catálogo.
    /// </summary>
    public decimal PrecioSugerido { get; set; }

    /// <summary>
    /// When set, this presumably returns the price for a given quantity; when null, the caller uses
    /// its own pricing.
    /// </summary>
    public Func<decimal, decimal>? PrecioPorCantidad { get; set; }
    public bool OmitirSolicitudCantidad { get; set; }
    public bool EsPesable { get; set; }
    public bool ManejaUnidadAuxiliar { get; set; }
    public bool ManejaTara { get; set; }
    public decimal TaraDefault { get; set; }
    /// <summary>
    /// CantidadBase and FactorConversion both default to 1, so a product without auxiliary-unit
    /// data converts one to one.
    /// </summary>
    public decimal CantidadBase { get; set; } = 1m;
    public string UnidadAuxiliar { get; set; } = "";
    public decimal FactorConversion { get; set; } = 1m;
    public string Descripcion { get; set; } = "";

    // ── Unidades intercambiables: conversión VISUAL en la línea de venta ──
    // Se conservan para poder volver a la unidad de salida en cualquier momento.
    public decimal FactorUnidadEntrada { get; set; } = 1m;
    public string UnidadSalidaNombre { get; set; } = "";
    public string UnidadEntradaEtiqueta { get; set; } = "";

    /// <summary>El artículo siempre se vende al precio sugerido sin preguntar.</summary>
    public bool PrecioSiempreLibre { get; set; }
    /// <summary>Aplicar/verificar precio mínimo al vender.</summary>
    public bool ManejaPrecioMinimo { get; set; }
    /// <summary>
    /// The minimum and maximum prices are plain values here; nothing in this class checks them
    /// against each other or against ManejaPrecioMinimo.
    /// </summary>
    public decimal PrecioMinimo { get; set; }
    public decimal PrecioMaximo { get; set; }

    // Impuestos sugeridos (configurados en el maestro de artículo).
    public decimal IvaSugerido { get; set; }
    public decimal IepsSugerido { get; set; }

    // Línea de CORRECCIÓN de precio: no representa inventario; el POS la trata
    // como descripción opcional.
    public bool EsCorreccion { get; set; }

    /// <summary>
    /// Costo del artículo para PRECARGA en correcciones. 0 = sin dato.
    /// </summary>
    public decimal CostoUnitario { get; set; }
    /// <summary>
    /// BaseDesdeNeto is optional; when null, no conversion from a net amount to a base amount is
    /// supplied.
    /// </summary>
    public Func<decimal, decimal>? BaseDesdeNeto { get; set; }
    public bool UnitarioEsCosto { get; set; }
    /// <summary>Peso preestablecido del pesable; null = sin default.</summary>
    public decimal? PesoPreestablecido { get; set; }
}
