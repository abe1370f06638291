/*
 * Holds the data for one waiter's report as init-only values: store and waiter, time window, order
 * counts, tickets, commission, category and article sales, and transfers, with an EstadoBloque for
 * each block.
 */
namespace IxriZo.Core.Restaurante;

public sealed class DatosReporteMesero
{
    public string Tienda { get; init; } = string.Empty;
    public string Mesero { get; init; } = string.Empty;
    public int IdMesero { get; init; }
    public DateTime Desde { get; init; }
    public DateTime Hasta { get; init; }
    public bool VentanaConHora { get; init; }
    public DateTime Impreso { get; init; }
    public int Comensales { get; init; }
    public int Abiertas { get; init; }
    public int Cobradas { get; init; }
    public int Canceladas { get; init; }
    /// <summary>
    /// Only the count and ticket blocks default to Legible; the other EstadoBloque properties start
    /// at the enum's default value unless a caller sets them.
    /// </summary>
    public EstadoBloque EstadoConteos { get; init; } = EstadoBloque.Legible;
    public EstadoBloque EstadoTickets { get; init; } = EstadoBloque.Legible;
    /// <summary>
    /// Collections start empty rather than null, so a report built without a block can still be
    /// enumerated.
    /// </summary>
    public IReadOnlyList<TicketMesero> Tickets { get; init; } = Array.Empty<TicketMesero>();
    public IReadOnlyDictionary<int, string> NombresForma { get; init; } =
        new Dictionary<int, string>();
    public EstadoBloque EstadoComision { get; init; }
    public bool ComisionConfigurada { get; init; }
    /// <summary>
    /// Defaults to zero independently of ComisionConfigurada.
    /// </summary>
    public decimal Comision { get; init; }
    public EstadoBloque EstadoCategorias { get; init; }
    public EstadoBloque EstadoArticulos { get; init; }
    public IReadOnlyList<RenglonVentaAgrupada> Categorias { get; init; } =
        Array.Empty<RenglonVentaAgrupada>();
    public IReadOnlyList<RenglonVentaAgrupada> Articulos { get; init; } =
        Array.Empty<RenglonVentaAgrupada>();
    public EstadoBloque EstadoTransferencias { get; init; }
    public IReadOnlyList<TransferenciaMesero> Transferencias { get; init; } =
        Array.Empty<TransferenciaMesero>();
}
