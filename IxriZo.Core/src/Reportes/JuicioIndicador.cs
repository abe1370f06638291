namespace IxriZo.Core.Reportes;

/// <summary>Cómo le fue a un indicador contra el periodo anterior.</summary>
public enum JuicioIndicador
{
    NoComparable,
    Igual,
    Mejora,
    Empeora,
}
