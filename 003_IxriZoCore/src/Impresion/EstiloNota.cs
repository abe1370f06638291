namespace IxriZo.Core.Impresion;

/// <summary>Cómo se imprime una nota del papel.</summary>
public enum EstiloNota
{
    Normal,
    Alerta,
    Tenue,
}
