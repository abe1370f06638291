namespace IxriZo.Recargas.Models;

/// <summary>Lo común de toda respuesta de Emida: el XML crudo y los códigos y mensaje del proveedor.</summary>
public abstract class EmidaResponseBase
{
    public string RawXml { get; set; } = string.Empty;
    public string ResponseCode { get; set; } = string.Empty;
    public string H2HResultCode { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;

    /// <summary>El proveedor aprobó: su código está entre los aprobatorios.</summary>
    public virtual bool IsSuccessful =>
        IxriZo.Core.Recargas.ResultadoRecarga.CodigosAprobatorios.ContainsKey((ResponseCode ?? string.Empty).Trim());
}
