namespace IxriZo.Core.Reportes;

/// <summary>Tipos de gráfica.</summary>
public enum TipoGrafica
{
    Barras,
    Lineas,
    Pastel,
}
