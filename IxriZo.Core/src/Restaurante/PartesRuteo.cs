namespace IxriZo.Core.Restaurante;

/// <summary>Qué partes del ruteo de impresión se copian entre cajas.</summary>
[Flags]
public enum PartesRuteo
{
    Ninguna = 0,
    Categorias = 1,
    /// <summary>Los artículos forzados.</summary>
    Forzados = 2,
    /// <summary>La cuenta del cliente.</summary>
    Cuenta = 4,
    /// <summary>Las tres partes.</summary>
    Todo = Categorias | Forzados | Cuenta,
}
