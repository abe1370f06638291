namespace IxriZo.Core.Ventas;

/// <summary>
/// Política para un escalón de precio por volumen mal configurado que se traslapa con otro.
/// La política decide a cuál de los dos escalones se le cree cuando su rango se traslapa
/// con el de otro, y si un rango inconsistente —inicia antes de que termine la cantidad
/// anterior— puede existir para empezar.
/// </summary>
public enum TraslapeVolumen
{
    /// <summary>
    /// Comportamiento de Clipper, que se conserva por compatibilidad: prevalece el
    /// rango de mayor cantidad acumulada.
    /// </summary>
    MayorSuma,

    /// <summary>
    /// Prevalece el escalón cuyo rango <b>inicia primero</b>.
    /// </summary>
    MenorOrden,

    /// <summary>
    /// La configuración inconsistente se rechaza al capturarla.
    /// </summary>
    Prohibido,
}
