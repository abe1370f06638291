namespace IxriZo.Core.Inventario;

/// <summary>Qué tan cerca de caducar está un lote.</summary>
public enum NivelCaducidad
{
    /// <summary>No tiene fecha de caducidad.</summary>
    SinFecha,
    Vigente,
    /// <summary>Caduca dentro del aviso de próximo.</summary>
    Proximo,
    /// <summary>Caduca dentro del aviso crítico.</summary>
    Critico,
    Caducado,
}
