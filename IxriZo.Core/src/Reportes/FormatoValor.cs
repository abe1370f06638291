namespace IxriZo.Core.Reportes;

/// <summary>Cómo se presenta el valor de un campo del documento.</summary>
public enum FormatoValor
{
    Auto,
    Texto,
    Fecha,
    FechaHora,
    SiNo,
    Dinero,
    Cantidad,
}
