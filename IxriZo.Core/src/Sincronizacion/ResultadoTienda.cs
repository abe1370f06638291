namespace IxriZo.Core.Sincronizacion;

/// <summary>Cómo terminó la corrida del consolidador en una tienda.</summary>
public enum ResultadoTienda
{
    Exito,
    Rechazado,
    Fallo,
}
