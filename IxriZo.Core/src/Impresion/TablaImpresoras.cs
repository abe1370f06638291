using System;
using System.Collections.Generic;

namespace IxriZo.Core.Impresion
{
    /// <summary>
    /// Índice en memoria de <c>impresoras_excepcion</c>: dos diccionarios calculados de antemano,
    /// exacto y sin acentos. Si dos filas comparten clave gana la específica de la caja actual; si
    /// son de la misma caja, la más nueva.
    /// </summary>
    public sealed class TablaImpresoras : IConsultaImpresoras
    {
        private readonly Dictionary<string, FilaImpresora> _exacta = new(StringComparer.Ordinal);
        private readonly Dictionary<string, FilaImpresora> _sinAcentos = new(StringComparer.Ordinal);

        public TablaImpresoras(IEnumerable<FilaImpresora> filas, int? idCaja)
        {
            // With no till given, caja is 0, so rows stored with IdCaja 0 pass the filter and
            // general rows rank the same as the till's own, leaving only Id to decide.
            var caja = idCaja ?? 0;
            foreach (var f in filas ?? Array.Empty<FilaImpresora>())
            {
                if (f is null || string.IsNullOrWhiteSpace(f.Clave)) continue;
                // Sólo cuentan las de esta caja y las generales; las de otro POS no aplican.
                if (f.IdCaja != caja && f.IdCaja != null) continue;

                // Each index picks its own winner, so accent-free keys that merge several exact
                // keys may keep a different row than the exact index does.
                Quedarse(_exacta, DestinoImpresora.ClaveExacta(f.Clave), f, caja);
                Quedarse(_sinAcentos, DestinoImpresora.ClaveSinAcentos(f.Clave), f, caja);
            }
        }

        private static void Quedarse(Dictionary<string, FilaImpresora> d, string clave, FilaImpresora f, int caja)
        {
            // The stored row stays unless the new one strictly wins, so of two rows with equal Id
            // the first one read is kept.
            if (d.TryGetValue(clave, out var actual) && !Gana(f, actual, caja))
                return;
            d[clave] = f;
        }

        /// <summary>Gana la específica de esta caja sobre la general; entre iguales, la más reciente.</summary>
        private static bool Gana(FilaImpresora nueva, FilaImpresora actual, int caja)
        {
            // Rank 0 for this till's rows (or general rows when caja is 0), rank 1 otherwise. The
            // lower rank wins.
            int NoSoy(FilaImpresora x) => (x.IdCaja ?? 0) == caja ? 0 : 1;
            var dn = NoSoy(nueva);
            var da = NoSoy(actual);
            if (dn != da) return dn < da;
            return nueva.Id > actual.Id;
        }

        public AsignacionImpresora Exacta(string clave)
        {
            // Returns null when no row matches, so callers must check before using the result.
            return _exacta.TryGetValue(DestinoImpresora.ClaveExacta(clave), out var f)
                ? Asignacion(f) : null;
        }

        public AsignacionImpresora SinAcentos(string clave)
        {
            return _sinAcentos.TryGetValue(DestinoImpresora.ClaveSinAcentos(clave), out var f)
                ? Asignacion(f) : null;
        }

        /// <summary>
        /// The name is trimmed here, so padding in the stored value never reaches the printer
        /// lookup.
        /// </summary>
        private static AsignacionImpresora Asignacion(FilaImpresora f)
            => new(f.Clave, (f.Impresora ?? string.Empty).Trim(), DestinoImpresora.CopiasValidas(f.Copias), f.Preguntar);
    }
}
