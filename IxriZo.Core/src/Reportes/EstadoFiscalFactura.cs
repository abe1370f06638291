namespace IxriZo.Core.Reportes;

/// <summary>Estado fiscal de una factura ante el SAT; el número es el que devuelve la consulta.</summary>
public enum EstadoFiscalFactura
{
    PendienteTimbrar = 0,
    Timbrada = 1,
    EnCancelacion = 2,
    Cancelada = 3
}
