namespace IxriZo.Fiscal
{
    /// <summary>
    /// Reglas SAT de retención de ISR / IVA en CFDI 4.0 — fuente única para la pantalla de arranque y el timbrado.
    /// Solo aplica con receptor persona moral (RFC de 12) y fuera de factura global.
    /// Emisor física 626 RESICO ⇒ ISR 1.25%. Emisor física 606 Arrendamiento ⇒ ISR 10% e IVA 10.6667%.
    /// </summary>
    public static class CfdiRetencionRegla
    {
        public readonly record struct Resultado(bool Permitidas, decimal AutoIsr, decimal AutoIva);

        public static Resultado Resolver(string rfcEmisor, string regimenEmisor, string rfcReceptor, bool esFacturaGlobal)
        {
            var rfcR = (rfcReceptor ?? string.Empty).Trim().ToUpperInvariant();
            // The receptor RFC is upper-cased here but the emisor RFC is not; only length decides
            // the type of person: 12 for a legal entity, 13 for an individual.
            if (rfcR.Length != 12 || esFacturaGlobal)
                return new Resultado(false, 0m, 0m);

            var rfcE = (rfcEmisor ?? string.Empty).Trim();
            var regimen = (regimenEmisor ?? string.Empty).Trim();

            // Solo emisor persona física (RFC de 13).
            if (rfcE.Length == 13)
                return regimen switch
                {
                    // Física RESICO (626): retiene ISR 1.25%.
                    "626" => new Resultado(true, 1.25m / 100m, 0m),
                    // Física arrendamiento (606): retiene ISR 10% e IVA 10.6667%.
                    "606" => new Resultado(true, 10m / 100m, 10.6667m / 100m),
                    _ => new Resultado(true, 0m, 0m),
                };

            // A legal-entity emisor, or an emisor RFC of any length other than 13, allows
            // withholding but proposes no automatic rates.
            return new Resultado(true, 0m, 0m);
        }
    }
}
