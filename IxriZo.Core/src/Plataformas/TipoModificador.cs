namespace IxriZo.Core.Plataformas;

/// <summary>
/// Tipos de modificador del catálogo, como se guardan en <c>Tipo</c> (byte).
/// </summary>
public static class TipoModificador
{
    /// <summary>Quita un ingrediente del platillo.</summary>
    public const byte Remover = 1;

    /// <summary>Agrega con costo: el único que puede llevar precio.</summary>
    public const byte Extra = 3;
}
