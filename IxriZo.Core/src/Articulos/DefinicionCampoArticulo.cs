namespace IxriZo.Core.Articulos;

/// <summary>
/// Campo personalizado que la sucursal le añade al catálogo de artículos.
/// </summary>
public sealed class DefinicionCampoArticulo
{
    /// <summary>Llave de la definición.</summary>
    public int Id { get; set; }

    /// <summary>Etiqueta que lee quien captura.</summary>
    public string Nombre { get; set; } = string.Empty;

    /// <summary>Formato del valor que admite.</summary>
    public TipoCampoArticulo Tipo { get; set; }

    /// <summary>Posibles valores de un campo <c>Lista</c>, separados por comas.</summary>
    public string Opciones { get; set; } = string.Empty;

    /// <summary>Si el campo debe capturarse.</summary>
    public bool Obligatorio { get; set; }

    /// <summary>Posición en la que se captura y se muestra.</summary>
    public int Orden { get; set; }

    /// <summary>Si el campo está en uso.</summary>
    public bool Activo { get; set; } = true;
}
