using System;

namespace IxriZo.Ventas;

/// <summary>Rechazo de la API de WhatsApp Cloud (mensaje de error que devolvió Meta).</summary>
public sealed class WhatsAppCloudException : Exception
{
    public WhatsAppCloudException(string mensaje) : base(mensaje) { }
}
