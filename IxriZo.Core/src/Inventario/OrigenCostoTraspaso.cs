namespace IxriZo.Core.Inventario;

/// <summary>De dónde salió el costo con que entra un traspaso.</summary>
public enum OrigenCostoTraspaso
{
    Desconocido,
    PromedioDelOrigen,
    UltimoDelOrigen,
    CatalogoDelArticulo,
}
