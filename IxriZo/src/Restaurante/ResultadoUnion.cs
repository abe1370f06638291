namespace IxriZo.Restaurante;

/// <summary>Resultado de unir una mesa a una comanda: lo que se pasó de la cuenta absorbida.</summary>
public sealed class ResultadoUnion
{
    public string FolioAbsorbido { get; set; } = "";
    public decimal ImporteAbsorbido { get; set; }
    public int PartidasMovidas { get; set; }
    public int RelojesMovidos { get; set; }
}
