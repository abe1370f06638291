namespace IxriZo.Core.Etiquetas;

/// <summary>
/// Un nivel de precio para esta etiqueta: el importe que le toca, desde qué cantidad
/// aplica y, si se conoce, lo que vale sin impuestos.
/// </summary>
public readonly record struct EtiquetaPrecioNivel(
    int Nivel, decimal CantidadMinima, decimal Precio, decimal? PrecioSinImpuestos = null)
{
    /// <summary>Sin impuestos; si el nivel no lo trae, lo mismo que <see cref="Precio"/>.</summary>
    public decimal Base => PrecioSinImpuestos ?? Precio;

    /// <summary>El importe a imprimir: sin impuestos o con ellos.</summary>
    public decimal Importe(bool sinImpuestos) => sinImpuestos ? Base : Precio;
}

/// <summary>
/// Los datos de un artículo (o de una persona, para credenciales) que se imprimen en
/// una etiqueta. Lo que no se conoce queda vacío.
/// </summary>
public sealed class EtiquetaDatos
{
    /// <summary>Unos datos llenos a mano, para ver la plantilla terminada sin vender nada.</summary>
    public static EtiquetaDatos Ejemplo() => new()
    {
        Clave = "ABC123",
        Nombre = "Nombre del artículo",
        CodigoBarras = "7501000000005",
        Familia = "Abarrotes",
        Subfamilia = "Enlatados",
        Categoria = "General",
        Tipo = "Producto",
        Proveedor = "Distribuidora S.A.",
        Unidad = "PZA",
        Almacen = "Almacén general",
        Tienda = "Matriz",
        Empresa = "Mi Negocio S.A. de C.V.",
        Precio = 99.00m,
        PrecioSinImpuestos = 85.34m,
        Existencia = 24,
        Puesto = "Cajera",
        Rfc = "LOPM800101AB1",
        Curp = "LOPM800101MDFPRR09",
        Nss = "12345678901",
        Usuario = "mlopez",
        FechaIngreso = new DateTime(2024, 3, 15),
        Vigencia = new DateTime(2027, 12, 31),
        Folio = "000123",
        Niveles =
        {
            new EtiquetaPrecioNivel(1, 1, 99.00m, 85.34m),
            new EtiquetaPrecioNivel(2, 10, 89.00m, 76.72m),
            new EtiquetaPrecioNivel(3, 50, 79.00m, 68.10m),
        },
    };

    /// <summary>Copia superficial, para que cada etiqueta de la cola lleve su propia foto sin compartir el resto con las demás.</summary>
    public EtiquetaDatos Clonar() => (EtiquetaDatos)MemberwiseClone();

    /// <summary>
    /// Empty strings are used rather than null, so text fields can be read without null checks.
    /// </summary>
    public string Clave { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string CodigoBarras { get; set; } = string.Empty;
    public string Familia { get; set; } = string.Empty;
    public string Subfamilia { get; set; } = string.Empty;
    public string Categoria { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Proveedor { get; set; } = string.Empty;
    public string Unidad { get; set; } = string.Empty;
    public string Almacen { get; set; } = string.Empty;
    public string Tienda { get; set; } = string.Empty;
    public string Empresa { get; set; } = string.Empty;

    public decimal Precio { get; set; }
    /// <summary>El precio sin impuestos; null cuando no se conoce.</summary>
    public decimal? PrecioSinImpuestos { get; set; }
    /// <summary>Sin impuestos; si no se conoce, <see cref="Precio"/>.</summary>
    public decimal PrecioBase => PrecioSinImpuestos ?? Precio;
    /// <summary>
    /// This is null when no maximum price is set. It is independent of PrecioBase.
    /// </summary>
    public decimal? PrecioMaximo { get; set; }
    public decimal Existencia { get; set; }
    public string Moneda { get; set; } = "$";
    /// <summary>
    /// This is shallow-copied by Clonar: clones share the same list, so adding or removing levels
    /// on one affects all of them. Assign a new list to change it for a single clone.
    /// </summary>
    public List<EtiquetaPrecioNivel> Niveles { get; set; } = new();

    public string Folio { get; set; } = string.Empty;
    /// <summary>
    /// This defaults to the moment the object is created, not the moment it is printed.
    /// </summary>
    public DateTime Fecha { get; set; } = DateTime.Now;
    public string Puesto { get; set; } = string.Empty;
    public string Rfc { get; set; } = string.Empty;
    public string Curp { get; set; } = string.Empty;
    public string Nss { get; set; } = string.Empty;
    public string Usuario { get; set; } = string.Empty;
    public DateTime? FechaIngreso { get; set; }
    public DateTime? Vigencia { get; set; }
    /// <summary>
    /// This is shared, not copied, by Clonar, so changing its bytes in one clone changes them in
    /// every clone.
    /// </summary>
    public byte[]? Foto { get; set; }
}
