using System.Collections.Generic;
using System.Linq;
using IxriZo.Core.Security;

namespace IxriZo.Security
{
    /// <summary>Datos de presentación de una función: catálogo estático de fábrica + módulos y grupos dinámicos.</summary>
    public static class PermisosPresentacion
    {
        // Una sola pasada sobre el catálogo en lugar de un bucle por cada consulta (AreaDe/TextoDe/EsSensible).
        private static readonly Dictionary<string, Permisos.FuncionDef> PorClave =
            Permisos.Catalogo.ToDictionary(f => f.Clave, System.StringComparer.OrdinalIgnoreCase);

        public static Permisos.FuncionDef Buscar(string clave)
            => clave != null && PorClave.TryGetValue(clave.Trim(), out var f) ? f : null;

        /// <summary>
        /// Área de la función; si no está en el catálogo, la que resuelva <c>AreasPermiso</c> para
        /// funciones sin catálogo.
        /// </summary>
        public static AreasPermiso.Area AreaDe(string clave)
            => AreasPermiso.Buscar(Buscar(clave)?.Area
                ?? AreasPermiso.AreaSinCatalogo(clave));

        /// <summary>
        /// Caption/descripción para mostrar en la UI. Cuando la función no está en el catálogo cae al
        /// texto que traiga la base y, en última instancia, a una descripción genérica.
        /// </summary>
        public static string TextoDe(string clave, string textoDeLaBase = null)
            => Buscar(clave)?.Descripcion ?? AreasPermiso.TextoSinCatalogo(clave, textoDeLaBase);

        public static bool EsSensible(string clave) => Buscar(clave)?.Sensible ?? false;
    }
}
