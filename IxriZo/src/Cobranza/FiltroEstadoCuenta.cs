/*
 * Carries the criteria for an account-statement query as settable properties; SoloConSaldo starts
 * true, and every other flag and bound starts unset or false.
 */
using System;
using IxriZo.Cobranza;
using IxriZo.Configuracion;

namespace IxriZo.Cobranza
{
    /// <summary>Parametros de filtro para consultar estados de cuenta.</summary>
    public sealed class FiltroEstadoCuenta
    {
        public int?      IdCliente    { get; set; }
        public string?   TipoCliente  { get; set; }   // CREDITO, CONTADO, AMBOS, null=todos
        public DateTime? Desde        { get; set; }
        public DateTime? Hasta        { get; set; }
        /// <summary>
        /// Evaluated once per instance when it is constructed, taking the date part of
        /// HorarioSistema.Ahora(), so a filter kept past midnight still holds the earlier day.
        /// </summary>
        public DateTime  FechaCorte   { get; set; } = HorarioSistema.Ahora().Date;
        public bool      SoloConSaldo { get; set; } = true;
        public bool      SoloVencidos { get; set; }
        public decimal?  MontoMinimo  { get; set; }
        public decimal?  MontoMaximo  { get; set; }
    }

}
