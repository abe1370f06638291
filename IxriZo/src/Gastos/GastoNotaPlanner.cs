using IxriZo.Core.Gastos;

namespace IxriZo.Gastos;

/// <summary>
/// Datos de un gasto existente, listos para registrar su nota de gasto.
/// </summary>
public sealed record GastoNotaInfo(
    int IdGasto,
    string Folio,
    string Categoria,
    string Proveedor,
    int? IdProveedor,
    int? IdFormaPago,
    bool Deducible,
    bool UsoExclusivo,
    GastoParaNota Datos,
    string? TipoOperacionDiot = null)
{
    /// <summary>Monto que queda por comprobar del gasto: total menos lo ya
    /// cubierto por notas previas (0 si ya se cubrió todo).</summary>
    public decimal Queda => Math.Max(0m, Math.Round(Datos.Total - Datos.NotasPrevias, 2));
}

/// <summary>Nota de gasto registrada: su ID, folio, destino, total, IVA y el
/// aviso de la póliza, si lo hubo.</summary>
public sealed record NotaGastoResultado(
    int IdNota,
    string Folio,
    DestinoNotaGasto Destino,
    decimal Total,
    decimal Iva,
    string? AvisoPoliza);
