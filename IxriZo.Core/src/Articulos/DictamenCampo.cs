namespace IxriZo.Core.Articulos;

/// <summary>Resultado de dictaminar un valor contra su <see cref="DefinicionCampoArticulo"/>.</summary>
public readonly struct DictamenCampo
{
    /// <summary>Si el valor satisface a la definición.</summary>
    public bool Valido { get; }

    /// <summary>Valor dictaminado.</summary>
    public string Valor { get; }

    /// <summary>Por qué no, para el captador; en blanco cuando sí.</summary>
    public string Motivo { get; }

    /// <summary>
    /// Being internal, this constructor can only be called within this assembly.
    /// default(DictamenCampo) still exists, with Valido false and null strings.
    /// </summary>
    internal DictamenCampo(bool valido, string valor, string motivo)
    {
        Valido = valido;
        Valor = valor;
        Motivo = motivo;
    }
}
