namespace IxriZo.Impresion;

/// <summary>Lo que el ticket de regalo lleva de la venta: folio, fecha, tienda, renglones y plazo de cambio.</summary>
public sealed class DatosTicketRegalo
{
    public string Folio { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Tienda { get; set; } = string.Empty;
    /// <summary>Días para cambiar el regalo; 0 = sin plazo.</summary>
    public int VigenciaDias { get; set; }
    public IReadOnlyList<LineaRegalo> Lineas { get; set; } = Array.Empty<LineaRegalo>();
}
