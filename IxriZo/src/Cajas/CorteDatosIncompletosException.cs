using System;

namespace IxriZo.Cajas
{
    /// <summary>
    /// El corte NO se pudo calcular porque una consulta fallo (time-out, deadlock o BD caida).
    /// Se lanza en lugar de devolver cero: cerrar una caja sobre un CERO falso movia dinero
    /// (el corte quedaba firmado por un saldo inventado y la venta — que ya estaba cobrada y con
    /// su forma de pago en efectivo — no aparecia en el corte de nadie: faltante imposible de
    /// explicar al centavo). El llamador lo muestra y la caja se queda abierta para reintentar.
    /// </summary>
    public sealed class CorteDatosIncompletosException : Exception
    {
        /// <summary>
        /// The message says the register stayed open and includes the inner error so support sees
        /// the cause.
        /// </summary>
        public CorteDatosIncompletosException(string fuente, Exception inner)
            : base("No se pudieron leer " + fuente + " de este corte, así que el corte NO se puede " +
                   "calcular. NO se cerró la caja ni se movió nada: vuelva a intentarlo en unos " +
                   "segundos. Si sigue igual, avise a soporte antes de cerrar el corte — cerrar sin " +
                   "este dato dejaría un faltante que después nadie puede explicar.\n\n" +
                   "Detalle técnico: " + inner.Message, inner)
        {
            // Names which figure could not be read, so callers can tell sources apart without
            // parsing the message.
            Fuente = fuente;
        }

        public string Fuente { get; }
    }
}
