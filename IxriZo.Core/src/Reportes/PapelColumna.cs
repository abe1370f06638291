namespace IxriZo.Core.Reportes;

/// <summary>El papel de una columna en la gráfica.</summary>
public enum PapelColumna
{
    Ninguno,
    Categoria,
    Valor,
}
