using System.Collections.Generic;
using System.Windows.Forms;
using IxriZo.Core.Franquicias;
using IxriZo.Ventas;

namespace IxriZo.Franquicias
{
    /// <summary>
    /// Alcance RESUELTO del usuario logueado, listo para filtrar reportes/consultas:
    /// la lista de Id efectivos, si el usuario está restringido, y los universos
    /// permitidos de tiendas y almacenes. Restringido = false ⇒ no filtra nada.
    /// </summary>
    public sealed class TiendasEfectivas : List<int>
    {
        /// <summary>
        /// The list itself holds the effective Ids, which may be a subset of TiendasPermitidas when
        /// the user picked only some stores.
        /// </summary>
        internal TiendasEfectivas(IEnumerable<int> efectivas, bool restringido,
            IReadOnlyCollection<int> tiendasPermitidas, IReadOnlyCollection<int> almacenesPermitidos)
            : base(efectivas)
        {
            Restringido        = restringido;
            TiendasPermitidas  = tiendasPermitidas;
            AlmacenesPermitidos = almacenesPermitidos;
        }

        public bool Restringido { get; }
        /// <summary>Universo de tiendas permitidas.</summary>
        public IReadOnlyCollection<int> TiendasPermitidas { get; }
        /// <summary>Universo de almacenes permitidos.</summary>
        public IReadOnlyCollection<int> AlmacenesPermitidos { get; }
        /// <summary>True si el usuario eligió un subconjunto del franquiciatario.</summary>
        public bool SeleccionParcial =>
            Restringido && !new HashSet<int>(this).SetEquals(TiendasPermitidas);

        /// <summary>Cláusula IN sobre la columna de almacén indicada, limitada a los
        /// almacenes permitidos.</summary>
        public string ClausulaAlmacen(string colIdAlmacen) =>
            FranquiciaAlcance.ClausulaIn(colIdAlmacen, Restringido, AlmacenesPermitidos, null);

        /// <summary>Filtro para informes sin dimensión de tienda/almacén, según el alcance.</summary>
        public string SinDimension => FranquiciaAlcance.SinDimension(Restringido);
    }
}
