namespace IxriZo.Core.Etiquetas;

/// <summary>De dónde sale el contenido del código (en el orden del combo del diseñador).</summary>
public enum EtiquetaOrigenCodigo
{
    /// <summary>El código de barras del artículo.</summary>
    Codigo,
    /// <summary>La clave.</summary>
    Clave,
    /// <summary>El texto del elemento.</summary>
    Texto,
    /// <summary>El folio consecutivo.</summary>
    Folio,
}
