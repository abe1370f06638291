namespace IxriZo.Core.Produccion;

/// <summary>El color del semáforo de un estado: bueno, alerta, malo o neutro.</summary>
public enum JuicioEstado
{
    Neutro,
    Bueno,
    Alerta,
    Malo,
}
