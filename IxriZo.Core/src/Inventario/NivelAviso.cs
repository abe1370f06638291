namespace IxriZo.Core.Inventario;

/// <summary>Severidad de un aviso para el operador.</summary>
public enum NivelAviso
{
    /// <summary>Sólo informa.</summary>
    Info,
    /// <summary>Conviene atenderlo pronto.</summary>
    Advertencia,
    /// <summary>Hay que atenderlo ya.</summary>
    Critico,
}
