namespace IxriZo.Core.Reportes;

/// <summary>Qué clase de dato lleva una columna, para darle formato.</summary>
public enum NaturalezaDato
{
    Texto,
    Numero,
    Entero,
    Cantidad,
    Dinero,
    Porcentaje,
    Identificador,
    Codigo,
    Fecha,
    FechaHora,
}
