namespace IxriZo.Core.Restaurante;

/// <summary>Qué tipo de valor guarda una opción del restaurante (y con qué control se edita).</summary>
public enum TipoOpcionRestaurante
{
    /// <summary>Sí o no.</summary>
    Casilla,
    Entero,
    Decimal,
    Texto,
    /// <summary>Un punto de impresión o estación (se guarda su número).</summary>
    PuntoImpresion,
}
