using IxriZo.Core.Estacionamiento;

namespace IxriZo.Estacionamiento;

/// <summary>Un boleto de estacionamiento en la base (<c>dbo.EstBoletos</c>): abierto mientras
/// no tiene venta ni fecha de salida (<see cref="Abierto"/>).</summary>
public sealed class Boleto
{
    public int IdBoleto { get; set; }
    public string Folio { get; set; } = "";
    public string Placas { get; set; } = "";
    public bool SinPlaca { get; set; }
    public string Modelo { get; set; } = "";
    public string Color { get; set; } = "";

    public decimal ImporteValores { get; set; }

    public DateTime FechaEntrada { get; set; }

    /// <summary>Cuándo salió, o <c>null</c> mientras sigue adentro.</summary>
    public DateTime? FechaSalida { get; set; }

    public string Observaciones { get; set; } = "";

    public string ValoresDeclarados { get; set; } = "";

    /// <summary>Nombre de la tarifa con la que se cotizó.</summary>
    public string NombreTarifa { get; set; } = "";

    /// <summary>
    /// The default is the same zero-amount single-tier rate used by TarifaVigente.
    /// </summary>
    public TarifaEstacionamiento Tarifa { get; set; } = TarifaEstacionamiento.UnTramo(0m, 60, 0, 0, 0, ModoRedondeo.Exacto);

    /// <summary>La tarifa con la que se cotizó; <c>null</c> si no tiene una.</summary>
    public int? IdTarifa { get; set; }

    /// <summary>El servicio ligado a la tarifa; <c>null</c> si la tarifa no tiene uno.</summary>
    public int? IdArticuloServicio { get; set; }

    /// <summary>Venta con la que se cobró el boleto; <c>null</c> mientras no se ha cobrado.</summary>
    public int? IdVenta { get; set; }

    /// <summary><c>true</c> mientras el boleto no se ha cobrado (no tiene venta) ni tiene fecha de
    /// salida.</summary>
    public bool Abierto => IdVenta is null && FechaSalida is null;
}

/// <summary>Una línea del cobro de un boleto en la base (<c>dbo.EstBoletoConceptos</c>): un
/// artículo extra con su cantidad y precio.</summary>
public sealed class ConceptoBoleto
{
    public int IdConcepto { get; set; }
    public int IdArticulo { get; set; }
    public string Descripcion { get; set; } = "";
    /// <summary>
    /// The quantity starts at 1, so a new line is worth its unit price.
    /// </summary>
    public decimal Cantidad { get; set; } = 1;
    public decimal PrecioUnitario { get; set; }

    /// <summary>Redondeo <b>AwayFromZero</b> a dos decimales.</summary>
    public decimal Importe => Math.Round(Cantidad * PrecioUnitario, 2, MidpointRounding.AwayFromZero);
}
