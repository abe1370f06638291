namespace IxriZo.Impresion;

/// <summary>
/// Un documento al que el usuario le elige el papel.
/// </summary>
/// <param name="Permitidos">
/// Los papeles en que puede salir el documento.
/// </param>
/// <param name="AjustaLetra">
/// Si el documento admite ajustar su tamaño de letra.
/// </param>
public sealed record DocumentoImprimible(
    string Clave,
    string Nombre,
    string Descripcion,
    TipoFormatoImpresion[] Permitidos,
    bool AjustaLetra = false);
