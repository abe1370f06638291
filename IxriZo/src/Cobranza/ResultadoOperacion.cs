namespace IxriZo.Cobranza
{
    /// <summary>Resultado de una operacion de cobranza (pago o nota de credito).</summary>
    public sealed class ResultadoOperacion
    {
        /// <summary>
        /// When false, Mensaje carries the reason and the generated id and folio are not
        /// meaningful.
        /// </summary>
        public bool   Exitoso      { get; set; }
        public int    IdGenerado   { get; set; }
        public string Mensaje      { get; set; } = "";
        /// <summary>
        /// Folio in the PAG-YYYY-NNNNNN style produced by SP_GenerarFolioPago for payments.
        /// </summary>
        public string FolioGenerado{ get; set; } = "";
    }
}
