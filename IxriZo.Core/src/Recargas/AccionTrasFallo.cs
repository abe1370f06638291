namespace IxriZo.Core.Recargas;

/// <summary>Qué hacer tras un intento de recarga fallido: reenviar, consultar el folio o rendirse.</summary>
public enum AccionTrasFallo
{
    Reenviar,
    Consultar,
    Rendirse,
}
