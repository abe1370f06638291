/*
 * Balance and product-catalog responses, both derived from EmidaResponseBase; balance success
 * comes from ResultadoRecarga.ConsultaAtendida on ResponseCode rather than a local code
 * comparison.
 */
namespace IxriZo.Recargas.Models;

using System.Collections.Generic;

public sealed class EmidaBalanceResponse : EmidaResponseBase
{
    public decimal Balance { get; set; }
    public string Currency { get; set; } = "MXN";
    public bool SaldoLeido { get; set; }
    public override bool IsSuccessful => IxriZo.Core.Recargas.ResultadoRecarga.ConsultaAtendida(ResponseCode);
}

public sealed class EmidaProductCatalogResponse : EmidaResponseBase
{
    public List<EmidaProduct> Products { get; set; } = new();
    public List<IxriZo.Core.Recargas.ProductoEmida> Catalogo { get; set; } = new();
}
