namespace IxriZo.Core.Inventario;

/// <summary>Cómo quedó la verificación del doble conteo de un renglón.</summary>
public enum EstadoVerificacion
{
    NoRequeria,
    Discrepante,
    FaltaSegunda,
    SinDiferencia,
    MismoUsuario,
    Verificado,
}
