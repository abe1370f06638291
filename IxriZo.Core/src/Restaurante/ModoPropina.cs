namespace IxriZo.Core.Restaurante;

/// <summary>Cómo se sugiere la propina.</summary>
public enum ModoPropina
{
    /// <summary>Sobre el total de la cuenta.</summary>
    Global,
    PorGrupo,
    PorComensal,
}
