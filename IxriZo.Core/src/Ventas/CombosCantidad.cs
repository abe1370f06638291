namespace IxriZo.Core.Ventas;

/// <summary>Repartido tal como se calculó, por si alguien quiere ver las dos columnas.</summary>
public readonly record struct RepartoCombo(decimal ConCombo, decimal SinCombo);

public readonly record struct LineaCombo(
    int Indice,
    int IdArticulo,
    decimal Cantidad,
    int ComboId,
    bool SePuedePartir,
    bool EsCandidata);

/// <summary>
/// A null Limite means no limit is recorded for that combo.
/// </summary>
public readonly record struct BeneficioLimite(int IdCombo, int? Limite);
