namespace IxriZo.Core.Inventario;

/// <summary>Qué pasa al corregir el almacén de una pieza.</summary>
public enum VeredictoCorreccion
{
    SeMueve,
    /// <summary>La pieza ya está en ese almacén.</summary>
    YaEstaAhi,
    /// <summary>Choca con otra pieza del destino.</summary>
    Colision,
    Rechazada,
}
