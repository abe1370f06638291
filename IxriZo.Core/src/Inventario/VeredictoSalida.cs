namespace IxriZo.Core.Inventario;

/// <summary>Si una salida procede.</summary>
public enum VeredictoSalida
{
    Libre,
    Bloqueado,
    RequiereAutorizacion,
}
