namespace IxriZo.Core.Correo;

/// <summary>Por dónde se envía el correo (el orden es el del combo de la configuración).</summary>
public enum CorreoProveedor
{
    SmtpBasico,
    GraphAplicacion,
    GraphDelegado,
}
