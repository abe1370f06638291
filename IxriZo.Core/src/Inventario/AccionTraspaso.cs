namespace IxriZo.Core.Inventario;

/// <summary>Qué se puede hacer con un traspaso.</summary>
public enum AccionTraspaso
{
    /// <summary>No se puede hacer nada con él.</summary>
    No,
    /// <summary>Se puede recibir lo que sigue en camino.</summary>
    Recibir,
    /// <summary>Se puede cancelar: lo que sigue en camino regresa al origen.</summary>
    Cancelar,
}
