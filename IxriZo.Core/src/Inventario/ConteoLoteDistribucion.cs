using System.Collections.Generic;

namespace IxriZo.Core.Inventario
{
    /// <summary>El conteo de un lote al capturar un inventario: lo contado frente a lo del sistema y lo que hay en viva.</summary>
    public readonly record struct LoteConteoInput(int IdLote, string NumeroLote, decimal ExistenciaSistema, decimal ExistenciaViva, decimal? Contado);

    /// <summary>
    /// Lo que el conteo manda a un lote: cuánto se le mete o se le saca.
    /// </summary>
    public readonly record struct LoteAjuste(int IdLote, string NumeroLote, decimal Delta, bool EsNuevo)
    {
        /// <summary>Sobrante: entra al lote.</summary>
        public bool EsEntrada => Delta > 0m;

        /// <summary>Faltante: sale del lote.</summary>
        public bool EsSalida => Delta < 0m;

        /// <summary>En valor absoluto: lo que se le mueve a un lote, entre o salga.</summary>
        public decimal Magnitud => Delta < 0m ? -Delta : Delta;
    }

    /// <summary>
    /// Reparte el conteo de un artículo entre sus lotes.
    /// </summary>
    public static class ConteoLoteDistribucion
    {
        /// <summary>
        /// Lo que se le mete o se le saca a cada lote cuando se guarda el conteo de un artículo.
        /// </summary>
        public static IReadOnlyList<LoteAjuste> Calcular(
            IEnumerable<LoteConteoInput> lotes, bool conciliar, bool ceroNoCapturado)
        {
            // Lots that produce no movement are never added, so the list holds only real
            // adjustments and may be empty.
            var ajustes = new List<LoteAjuste>();
            foreach (var (idLote, numero, existenciaSistema, existenciaViva, contado) in lotes)
            {
                decimal cifra;
                // An uncounted lot is skipped unless ceroNoCapturado is set, in which case it is
                // treated as counted at zero and can produce a full outflow.
                if (contado is { } medido) cifra = medido;
                else if (ceroNoCapturado) cifra = 0m;
                else continue;

                var delta = ConteoConciliacion.Calcular(
                    cifra, existenciaSistema, existenciaViva, conciliar).Delta;
                // Zero deltas are dropped so that a lot whose count matches produces no entry.
                if (delta == 0m) continue;

                // An id of zero or less marks a lot that does not exist yet and must be created by
                // this adjustment.
                ajustes.Add(new LoteAjuste(idLote, numero, delta, EsNuevo: idLote <= 0));
            }
            return ajustes;
        }

        /// <summary>El movimiento neto de un artículo: la suma de los ajustes de sus lotes.</summary>
        public static decimal DeltaArticulo(IEnumerable<LoteAjuste> ajustes)
        {
            // Inflows and outflows cancel each other, so lots at +3 and −3 give a net of 0 even
            // though two lots move.
            decimal suma = 0m;
            foreach (var a in ajustes) suma += a.Delta;
            return suma;
        }
    }
}
