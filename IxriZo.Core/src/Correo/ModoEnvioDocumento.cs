namespace IxriZo.Core.Correo;

/// <summary>Qué se hace con un documento al emitirlo: imprimir, preguntar, enviar por correo o ambas.</summary>
public enum ModoEnvioDocumento
{
    Imprimir,
    Preguntar,
    SoloCorreo,
    ImprimirYEnviar,
}
