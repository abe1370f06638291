using System;

namespace IxriZo.Compras;

/// <summary>
/// Lo que el usuario eligió ya se deshizo y hay que volver a la lista: es un caso
/// ESPERADO, no una falla. El texto lo fija quien la lanza.
/// </summary>
public sealed class DevolucionProveedorRevertidaException : InvalidOperationException
{
    /// <summary>
    /// The message is shown as is; this class adds no text of its own.
    /// </summary>
    public DevolucionProveedorRevertidaException(string motivo) : base(motivo) { }
}
