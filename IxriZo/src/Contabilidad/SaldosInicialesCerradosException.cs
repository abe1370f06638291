using System;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Se lanza cuando un proceso de cobro/devolución intenta imputar a la cuenta
    /// "Saldos iniciales", pero la cuenta está cerrada.
    /// </summary>
    public sealed class SaldosInicialesCerradosException : InvalidOperationException
    {
        /// <summary>
        /// The message is passed through unchanged, so callers can show it to the user directly.
        /// </summary>
        public SaldosInicialesCerradosException(string motivo) : base(motivo) { }
    }
}
