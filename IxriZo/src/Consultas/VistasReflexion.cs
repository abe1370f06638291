using System;

namespace IxriZo.Consultas;

/// <summary>Publicación de una vista rechazada.</summary>
internal sealed class PublicacionRechazadaException : Exception
{
    /// <summary>
    /// Takes only the message.
    /// </summary>
    public PublicacionRechazadaException(string mensaje) : base(mensaje)
    {
    }

    /// <summary>
    /// Takes the message and keeps the cause as the inner exception.
    /// </summary>
    public PublicacionRechazadaException(string mensaje, Exception interna) : base(mensaje, interna)
    {
    }
}

/// <summary>Vista de la base: nombre, dónde se publicó y su id de publicación.</summary>
public sealed record VistaDeBase(string Nombre, string PublicadaEn, int? IdPublicada = null);
