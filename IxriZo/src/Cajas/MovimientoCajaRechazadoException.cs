using System;

namespace IxriZo.Cajas
{
    /// <summary>Rechazo de negocio de un movimiento de caja: no se registró y el mensaje dice por qué.</summary>
    public sealed class MovimientoCajaRechazadoException : Exception
    {
        public MovimientoCajaRechazadoException(string message) : base(message) { }

        public MovimientoCajaRechazadoException(string message, Exception inner) : base(message, inner) { }
    }
}
