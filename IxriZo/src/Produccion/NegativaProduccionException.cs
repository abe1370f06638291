/*
 * Signals that a production operation was refused. It derives from InvalidOperationException, so
 * handlers that catch that base type also catch it.
 */
using System;

namespace IxriZo.Produccion
{
    public sealed class NegativaProduccionException : InvalidOperationException
    {
        public NegativaProduccionException(string mensaje) : base(mensaje)
        {
        }

        public NegativaProduccionException(string mensaje, Exception causa) : base(mensaje, causa)
        {
        }
    }
}
