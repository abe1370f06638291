namespace IxriZo.Core.Restaurante;

/// <summary>Qué se hace con un platillo en cuanto se captura.</summary>
public enum AccionAlCapturar
{
    /// <summary>Se queda pendiente hasta el envío manual.</summary>
    Nada,
    /// <summary>Se envía a cocina.</summary>
    Ordenar,
    /// <summary>Se envía a cocina y se da por surtido.</summary>
    OrdenarYSurtir,
}
