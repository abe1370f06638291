namespace IxriZo.Core.Ventas;

/// <summary>Por qué un componente fijo de un kit no se puede usar.</summary>
public enum MotivoFijoNoUsable
{
    /// <summary>El artículo fijo ya no existe en el catálogo.</summary>
    NoExiste,
    /// <summary>El artículo fijo está dado de baja (inactivo).</summary>
    Inactivo,
    /// <summary>El artículo fijo es a su vez un kit.</summary>
    EsKit
}
