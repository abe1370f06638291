namespace IxriZo.Core.Inventario;

/// <summary>
/// Un artículo del archivo ya encontrado en el catálogo, con lo que el plan necesita de él.
/// </summary>
public sealed class ArticuloDelArchivo
{
    /// <summary>Clave del artículo tal como viene en el archivo.</summary>
    public string Clave { get; set; } = string.Empty;

    /// <summary>Motivo por el que la clave no se resolvió como artículo, o vacío si sí.</summary>
    public string MotivoSinArticulo { get; set; } = string.Empty;

    /// <summary>Nombre del artículo.</summary>
    public string Nombre { get; set; } = string.Empty;

    /// <summary>Detalle de la línea del archivo: lote, talla o código de rollo.</summary>
    public string? Detalle { get; set; }

    /// <summary>Renglón del archivo, para indicarlo en los mensajes.</summary>
    public int Linea { get; set; }

    /// <summary>Idartículo del catálogo.</summary>
    public int IdArticulo { get; set; }

    /// <summary>Cantidad de la línea del archivo.</summary>
    public decimal Cantidad { get; set; }

    /// <summary>Equivalente a la línea base cuando la presentación no es la base. Uno si lo es.</summary>
    public decimal FactorEquivalente { get; set; } = 1m;

    /// <summary>Artículo con variantes de talla.</summary>
    public bool ManejaTallas { get; set; }

    /// <summary>Artículo con control de lote.</summary>
    public bool ManejaLote { get; set; }

    /// <summary>Artículo por rollo: el detalle de la línea es el código de rollo, no un lote.</summary>
    public bool PorRollo { get; set; }

    /// <summary>Cantidad embebida del artículo.</summary>
    public decimal CantidadEmbebida { get; set; }

    /// <summary>Tallas válidas del artículo.</summary>
    public IReadOnlyList<string> TallasValidas { get; set; } = Array.Empty<string>();

    /// <summary>Lotes válidos del artículo.</summary>
    public IReadOnlyList<string> LotesValidos { get; set; } = Array.Empty<string>();

    /// <summary>Costo del archivo, o <c>null</c> si no trae costo.</summary>
    public decimal? CostoArchivo { get; set; }

    /// <summary>Costo del proveedor cargado en la base.</summary>
    public decimal CostoProveedor { get; set; }

    /// <summary>Costo de almacén cargado en la base.</summary>
    public decimal CostoAlmacen { get; set; }
}

/// <summary>Una línea del archivo que el plan acepta: artículo resuelto y cantidad en piezas.</summary>
public sealed class LineaImportada
{
    /// <summary>Idartículo del catálogo.</summary>
    public int IdArticulo { get; set; }

    /// <summary>Cantidad en piezas.</summary>
    public decimal Cantidad { get; set; }

    /// <summary>Costo unitario con que entra la línea.</summary>
    public decimal Costo { get; set; }

    /// <summary>Clave tal como viene en el archivo, para indicarla en los mensajes.</summary>
    public string Clave { get; set; } = string.Empty;

    /// <summary>Nombre del artículo, para mostrarlo.</summary>
    public string Nombre { get; set; } = string.Empty;

    /// <summary>Detalle de la línea: lote, talla o código de rollo.</summary>
    public string Detalle { get; set; } = string.Empty;

    /// <summary>
    /// La línea no puede quedar completa con lo que trae el archivo y el bodeguero la asigna en el
    /// diálogo.
    /// </summary>
    public bool RequiereAsignacion { get; set; }

    /// <summary>De dónde salió el costo de la línea: del archivo, del proveedor o del almacén.</summary>
    public OrigenCosto Origen { get; set; }
}

/// <summary>Una línea descartada y la razón en una sola frase, para exponerla al gerente tal cual.</summary>
public sealed class RechazoImportacion
{
    /// <summary>Renglón del archivo donde ocurrió el rechazo.</summary>
    public int Linea { get; set; }

    /// <summary>Clave tal como fue leída, o vacía cuando la falla es del propio renglón.</summary>
    public string Clave { get; set; } = string.Empty;

    /// <summary>La razón del rechazo en una sola frase.</summary>
    public string Motivo { get; set; } = string.Empty;
}

/// <summary>
/// Resultado de una importación ya resuelta contra la base: los renglones que el movimiento
/// grabará y los que se descartaron, con su razón.
/// </summary>
public sealed class PlanImportacionMovimiento
{
    /// <summary>Renglones que el movimiento grabará, cantidad en piezas.</summary>
    public IReadOnlyList<LineaImportada> Aceptadas { get; init; } = Array.Empty<LineaImportada>();

    /// <summary>Líneas descartadas, en orden de aparición en el archivo.</summary>
    public IReadOnlyList<RechazoImportacion> Rechazadas { get; init; } = Array.Empty<RechazoImportacion>();

    /// <summary>Piezas que el movimiento grabará: la suma de <see cref="Aceptadas"/>.</summary>
    public decimal TotalUnidades => Aceptadas.Sum(a => a.Cantidad);

    /// <summary>Renglones que el bodeguero debe asignar en el diálogo.</summary>
    public int PorAsignar => Aceptadas.Count(a => a.RequiereAsignacion);

    /// <summary>Renglones con costo propio del archivo.</summary>
    public int ConCostoDelArchivo => Aceptadas.Count(a => a.Origen == OrigenCosto.Archivo);

    /// <summary>Renglones con el costo del proveedor.</summary>
    public int ConCostoDelProveedor => Aceptadas.Count(a => a.Origen == OrigenCosto.Proveedor);

    /// <summary>Renglones con el costo de almacén del artículo.</summary>
    public int ConCostoDelAlmacen => Aceptadas.Count(a => a.Origen == OrigenCosto.Almacen);

    /// <summary>Suma de cantidad por costo de los renglones aceptados.</summary>
    public decimal TotalCosto => Aceptadas.Sum(a => a.Cantidad * a.Costo);

    /// <summary>Con cuántos renglones quedó la importación y las razones de los que no, en una línea.</summary>
    public string Resumen { get; init; } = string.Empty;
}
