namespace IxriZo.Core.Recargas;

/// <summary>Si la respuesta de la recarga es del primer envío o de un folio ya enviado.</summary>
public enum OrigenRespuestaRecarga
{
    PrimerEnvio,
    FolioYaEnviado,
}
