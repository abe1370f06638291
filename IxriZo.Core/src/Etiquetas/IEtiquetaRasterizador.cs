namespace IxriZo.Core.Etiquetas;

/// <summary>
/// Dibuja un elemento como imagen en grises para mandarlo como gráfico a la etiquetadora.
/// </summary>
public interface IEtiquetaRasterizador
{
    /// <summary>La imagen del elemento con los datos de la etiqueta; <c>null</c> si no hay nada que dibujar.</summary>
    EtiquetaGrises? Rasterizar(EtiquetaElemento el, EtiquetaDatos d, int dpi);
}
