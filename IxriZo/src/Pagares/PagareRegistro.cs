using IxriZo.Core.Pagares;

namespace IxriZo.Pagares;

/// <summary>
/// Pagaré emitido, con su documento y su estado de cancelación y reimpresiones.
/// </summary>
public sealed class PagareRegistro
{
    public int IdPagare { get; set; }
    public int? IdVenta { get; set; }
    public int IdCliente { get; set; }
    public int? IdTienda { get; set; }
    public int? IdCaja { get; set; }
    public int? IdUsuario { get; set; }
    /// <summary>
    /// Cancelado, MotivoCancelacion and FechaCancelado are independent properties; nothing here
    /// keeps them consistent with each other.
    /// </summary>
    public bool Cancelado { get; set; }
    public string MotivoCancelacion { get; set; } = "";
    public DateTime? FechaCancelado { get; set; }

    /// <summary>El documento del pagaré emitido.</summary>
    public PagareDocumento Documento { get; set; } = new();

    /// <summary>
    /// Reprint count for this note; the shown code only holds it and never changes it.
    /// </summary>
    public int Reimpresiones { get; set; }
    public DateTime FechaAlta { get; set; }
}
