using System;

namespace IxriZo.Cajas;

/// <summary>
/// Un <see cref="InvalidOperationException"/> propio —no el genérico— para que la UI distinga
/// «no dejó sacar esa lana» de cualquier otro <c>InvalidOperationException</c>.
/// </summary>
internal sealed class RetiroNoPermitidoException : InvalidOperationException
{
    /// <summary>
    /// Callers can catch this type apart from other InvalidOperationException cases.
    /// </summary>
    public RetiroNoPermitidoException(string mensaje) : base(mensaje) { }
}
