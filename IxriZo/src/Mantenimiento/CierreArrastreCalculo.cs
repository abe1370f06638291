using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Mantenimiento
{
    /// <summary>
    /// Fórmula del arrastre que "arropa" la depuración: al borrar la historia
    /// antigua, el saldo que arrastra cada entidad se vuelve un renglón de
    /// apertura FECHADO al propio corte, que sobrevive en el dataset nuevo.
    ///
    /// El movimiento de apertura se junta en una sola suma, así que se
    /// respeta el signo: el efecto puede ser + o −.
    ///
    /// La fórmula vive APARTE del SQL para poder probarla sin base de datos.
    /// </summary>
    public static class CierreArrastreCalculo
    {
        /// <summary>
        /// Saldo de apertura: movimientos ANTES del corte.
        /// </summary>
        public static decimal SaldoApertura(IEnumerable<MovArrastre> movs, DateTime corte)
        {
            // The comparison is strict, so movements dated exactly at the cutoff stay out of the
            // opening balance and are kept as rows instead. Together with the >= below, each
            // movement is counted exactly once.
            return movs.Where(m => m.Fecha < corte).Sum(m => m.Efecto);
        }

        /// <summary>
        /// Saldo TOTAL: todos los movimientos, tengan la fecha que tengan.
        /// </summary>
        public static decimal SaldoTotal(IEnumerable<MovArrastre> movs)
        {
            return movs.Sum(m => m.Efecto);
        }

        /// <summary>
        /// Lo que queda de la entidad tras borrar lo anterior al corte: el
        /// renglón de apertura más los movimientos de ese día en adelante.
        /// La apertura se agrega aunque su efecto sea cero, para que el estado
        /// de cuenta de la entidad abra con su saldo del corte.
        /// </summary>
        public static List<MovArrastre> AplicarCierre(IEnumerable<MovArrastre> movs, DateTime corte)
        {
            // The sequence is materialized so that the two passes below read the same data and a
            // lazy source is not enumerated twice.
            var lista = movs as ICollection<MovArrastre> ?? movs.ToList();

            var resultado = new List<MovArrastre>
            {
                new MovArrastre
                {
                    // The opening is dated at the cutoff itself, so a later purge with the same
                    // cutoff keeps it (see AperturaSobrevive).
                    Fecha = corte,
                    Efecto = SaldoApertura(lista, corte),
                    EsApertura = true
                }
            };

            // The total is preserved. With effects 100 and −30 before the cutoff and 20 on it, the
            // opening is 70 and the result totals 90, the same as SaldoTotal of the input.
            resultado.AddRange(lista.Where(m => m.Fecha >= corte));
            return resultado;
        }

        /// <summary>
        /// ¿La apertura creada por un cierre anterior se conserva en este
        /// corte? Solo si es apertura y cae A LA MISMA FECHA o después.
        /// </summary>
        public static bool AperturaSobrevive(MovArrastre apertura, DateTime corte)
        {
            // An older opening dated before the new cutoff is dropped. When it is among the
            // movements given to AplicarCierre, its effect is folded into the new opening through
            // SaldoApertura.
            return apertura.EsApertura && apertura.Fecha >= corte;
        }
    }
}
