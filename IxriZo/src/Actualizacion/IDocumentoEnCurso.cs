namespace IxriZo.Actualizacion;

/// <summary>
/// Ventana que puede tener una venta, cobro u operación a medias: los avisos de licencia
/// esperan a que ninguna la tenga.
/// </summary>
public interface IDocumentoEnCurso
{
    /// <summary>Descripción de lo que está en curso, o null si no hay nada.</summary>
    string? DocumentoEnCurso { get; }
}
