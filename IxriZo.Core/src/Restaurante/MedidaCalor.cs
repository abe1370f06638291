namespace IxriZo.Core.Restaurante;

/// <summary>Qué se mide en el mapa de calor de mesas (en el orden del combo del reporte).</summary>
public enum MedidaCalor
{
    Venta,
    Comensales,
    Cuentas,
}
