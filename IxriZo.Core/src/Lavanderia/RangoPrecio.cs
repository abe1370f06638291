namespace IxriZo.Core.Lavanderia
{
    /// <summary>
    /// Un renglón de precio por escalón: de DesdeCantidad en adelante (hasta el siguiente escalón) el servicio
    /// vale PrecioUnitario. P.ej. lavado en seco: de 0 en adelante 45.00 y de 3 en adelante 40.00.
    /// </summary>
    public readonly struct RangoPrecio
    {
        /// <summary>
        /// A range applies from this quantity up to the next range's start; a range must start at 0
        /// or below or Calcular rejects the whole tariff.
        /// </summary>
        public decimal DesdeCantidad { get; }

        /// <summary>
        /// A price of 0 or less found for a quantity stops the charge with MotivoSinTarifa.
        /// </summary>
        public decimal PrecioUnitario { get; }

        public RangoPrecio(decimal desdeCantidad, decimal precioUnitario)
        {
            DesdeCantidad = desdeCantidad;
            PrecioUnitario = precioUnitario;
        }
    }

    /// <summary>
    /// La TARIFA de UN servicio, ya leida y lista para calcular: escalones de precio, el modo de cobro,
    /// la cantidad minima, el escalonamiento, el redondeo y el recargo express.
    ///
    /// Concepto es el nombre que sale en el RENGLON de la NOTA.
    /// </summary>
    public sealed class TarifaServicio
    {
        /// <summary>Nombre que sale en el renglon de la nota.</summary>
        public string Concepto { get; }

        /// <summary>Como se cobra.</summary>
        public ModoCobro Modo { get; }

        /// <summary>Escalones de precio. Nunca null.</summary>
        public IReadOnlyList<RangoPrecio> Rangos { get; }

        /// <summary>
        /// Minimo a cobrar en el MISMO renglon (p.ej. 3.000 kg aunque de menos). 0 o negativo = sin minimo.
        /// Se compara con la cantidad ya escalonada.
        /// </summary>
        public decimal CantidadMinima { get; }

        /// <summary>
        /// Tamaño del escalón de cobro (p.ej. 3). 0 o negativo = sin escalonamiento (se cobra lo capturado).
        /// </summary>
        public decimal EscalonCantidad { get; }

        /// <summary>Como se redondea la cantidad al escalón.</summary>
        public ModoRedondeoCantidad ModoRedondeo { get; }

        /// <summary>Decimales de la cantidad cobrada, 0-3.</summary>
        public int DecimalesCantidad { get; }

        /// <summary>
        /// El recargo de ENTREGA URGENTE de este servicio. 0 en los dos = el servicio no cobra express.
        /// </summary>
        public decimal RecargoExpressPct { get; }

        /// <summary>
        /// A flat amount added after the percentage, in money units rather than a percent.
        /// </summary>
        public decimal RecargoExpressFijo { get; }

        /// <summary>
        /// Nombre del renglon del recargo en la nota. Vacio = el metodo le pone "Servicio urgente".
        /// </summary>
        public string ConceptoExpress { get; }

        public TarifaServicio(
            string? concepto,
            ModoCobro modo,
            IReadOnlyList<RangoPrecio>? rangos,
            decimal cantidadMinima = 0m,
            decimal escalonCantidad = 0m,
            ModoRedondeoCantidad modoRedondeo = ModoRedondeoCantidad.EscalonIniciado,
            int decimalesCantidad = 3,
            decimal recargoExpressPct = 0m,
            decimal recargoExpressFijo = 0m,
            string? conceptoExpress = "")
        {
            // Null text is stored as empty so the note line never gets a null concept.
            Concepto = concepto ?? string.Empty;
            Modo = modo;
            // Rows may arrive in any order; PrecioParaCantidad searches all of them instead of
            // relying on the list order.
            Rangos = rangos ?? Array.Empty<RangoPrecio>();
            CantidadMinima = cantidadMinima;
            EscalonCantidad = escalonCantidad;
            ModoRedondeo = modoRedondeo;
            // Clamped to 0-3, so a value of 5 rounds to 3 decimals and -1 rounds to whole units.
            DecimalesCantidad = decimalesCantidad < 0 ? 0 : decimalesCantidad > 3 ? 3 : decimalesCantidad;
            RecargoExpressPct = recargoExpressPct;
            RecargoExpressFijo = recargoExpressFijo;
            ConceptoExpress = conceptoExpress ?? string.Empty;
        }

        /// <summary>
        /// Tarifa de UN solo precio (sin escalones): un unico escalon desde 0.
        /// </summary>
        public static TarifaServicio PrecioUnico(
            string? concepto,
            ModoCobro modo,
            decimal precio,
            decimal cantidadMinima = 0m,
            decimal escalonCantidad = 0m,
            ModoRedondeoCantidad modoRedondeo = ModoRedondeoCantidad.EscalonIniciado,
            int decimalesCantidad = 3,
            decimal recargoExpressPct = 0m,
            decimal recargoExpressFijo = 0m,
            string? conceptoExpress = "")
            => new(concepto, modo, new[] { new RangoPrecio(0m, precio) }, cantidadMinima, escalonCantidad, modoRedondeo,
                decimalesCantidad, recargoExpressPct, recargoExpressFijo, conceptoExpress);
    }
}
