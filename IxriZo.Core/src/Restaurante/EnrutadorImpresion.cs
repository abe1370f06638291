using System;
using System.Collections.Generic;

namespace IxriZo.Core.Restaurante
{
    public readonly record struct ForzadoCaja(int IdArticulo, int IdCaja, int IdPuntoImpresion);
    public readonly record struct CambioForzadoCaja(int IdArticulo, int IdCaja, int? IdPuntoImpresion);
    public readonly record struct CambioCuentaCaja(int IdCaja, int? IdPuntoImpresion);

    /// <summary>
    /// Las REGLAS de enrutamiento, sin SQL: las reglas, los forzados por caja y la asignación
    /// de cuenta que se cargaron de la base.</summary>
    public sealed class EstadoRuteo
    {
        /// <summary>
        /// Lazily built cache; it is filled on first call and never rebuilt, so Forzados must not
        /// change afterwards.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, IReadOnlyDictionary<int, int>> _forzadosPorArticulo;
        public EstadoRuteo(IReadOnlyList<ReglaRuteo> reglas, IReadOnlyList<ForzadoCaja> forzados, IReadOnlyList<AsignacionCuenta> cuenta)
        {
            Reglas = reglas ?? Array.Empty<ReglaRuteo>();
            Forzados = forzados ?? Array.Empty<ForzadoCaja>();
            Cuenta = cuenta ?? Array.Empty<AsignacionCuenta>();
        }

        public IReadOnlyList<ReglaRuteo> Reglas { get; }
        public IReadOnlyList<ForzadoCaja> Forzados { get; }
        public IReadOnlyList<AsignacionCuenta> Cuenta { get; }

        /// <summary>Lo que forza UN platillo: caja → punto de impresión, o null si no tiene
        /// forzados. Se calcula una vez y se guarda.
        ///
        /// Cuando dos filas fuerzan la misma caja, gana el punto de impresión de número menor.</summary>
        public IReadOnlyDictionary<int, int> ForzadosDe(int idArticulo)
        {
            if (_forzadosPorArticulo == null)
            {
                var mapas = new Dictionary<int, Dictionary<int, int>>();
                foreach (var f in Forzados)
                {
                    // Rows with a non-positive print point are ignored, so they never force an
                    // item.
                    if (f.IdPuntoImpresion <= 0) continue;
                    if (!mapas.TryGetValue(f.IdArticulo, out var por)) mapas[f.IdArticulo] = por = new Dictionary<int, int>();
                    // Ties on the same register resolve to the lowest print point number, giving a
                    // stable result whatever the row order.
                    if (!por.TryGetValue(f.IdCaja, out int prev) || f.IdPuntoImpresion < prev) por[f.IdCaja] = f.IdPuntoImpresion;
                }
                _forzadosPorArticulo = new Dictionary<int, IReadOnlyDictionary<int, int>>();
                foreach (var kv in mapas) _forzadosPorArticulo[kv.Key] = kv.Value;
            }
            // Null, not an empty map, means the item has no forced printers; callers must check
            // for it.
            return _forzadosPorArticulo.TryGetValue(idArticulo, out var dicc) ? dicc : null;
        }
    }
}
