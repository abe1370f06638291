namespace IxriZo.Core.Restaurante;

/// <summary>Tamaño de las tarjetas de la comanda en pantalla.</summary>
public enum TamanoTarjetasComanda
{
    /// <summary>Según la pantalla.</summary>
    Automatico,
    Normal,
    Grande,
    MasGrande,
}
