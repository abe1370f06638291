namespace IxriZo.Core.Impresion;

/// <summary>Lo que lleva el ticket de regalo de una venta.</summary>
public sealed class DatosTicketRegalo
{
    public string Folio { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Tienda { get; set; } = string.Empty;
    /// <summary>Días para hacer el cambio; 0 si no se fija vigencia.</summary>
    public int VigenciaDias { get; set; }
    public IReadOnlyList<LineaRegalo> Lineas { get; set; } = Array.Empty<LineaRegalo>();
}
