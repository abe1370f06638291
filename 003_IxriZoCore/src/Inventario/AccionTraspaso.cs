namespace IxriZo.Core.Inventario;

/// <summary>Qué se puede hacer con un traspaso.</summary>
public enum AccionTraspaso
{
    /// <summary>No se puede hacer nada con él.</summary>
    No,
}
