namespace IxriZo.Core.Reportes;

/// <summary>A dónde lleva el doble clic en un renglón de reporte.</summary>
public enum ClaseRenglon
{
    Ninguno,
    Movimiento,
    Catalogo,
}
