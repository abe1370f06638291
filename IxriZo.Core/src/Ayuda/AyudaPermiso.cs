using System.Text.RegularExpressions;

namespace IxriZo.Core.Ayuda
{
    /// <summary>
    /// Decide si un usuario puede ver el detalle de un apartado y dice de forma determinista qué
    /// permiso hace falta que un supervisor autorice.
    /// </summary>
    public static class AyudaPermiso
    {
        /// <summary>
        /// Código de permiso FUNC_…: cualquiera que aparezca en el permiso o en el cuerpo de la sección
        /// cuenta como permiso declarado.
        /// </summary>
        private static readonly Regex Rx = new Regex(@"\bFUNC_[A-Z0-9_]{2,60}\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Permisos conocidos que no se pueden autorizar con la clave de un supervisor.
        /// </summary>
        public static readonly string[] EstrictasConocidas =
        {
            "FUNC_CFG_USUARIOS", "FUNC_CFG_ROLES", "FUNC_ADMIN_TOGO",
            "FUNC_NOM_CONCEPTO_CONFIGURAR", "FUNC_CONT_CIERRE", "FUNC_CFG_VISTAS"
        };

        /// <summary>
        /// Permisos que solo son estrictos en parte de sus acciones, descritas en el valor: en el resto
        /// pueden concederse con la clave de un supervisor.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> EstrictasEnAlgunasAcciones =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["FUNC_CFG_SISTEMA"] = "elegir la caja de esta computadora, permitir que una caja use el almacén de otra "
                    + "tienda, importar del conexion.ini, verificar y reparar las tablas, crear una base de datos, exportar "
                    + "el diagnóstico, ver la telemetría, buscar actualizaciones y el cierre y depuración del sistema"
            };

        public static List<string> Extraer(SeccionAyuda seccion)
        {
            if (seccion == null) { return new List<string>(); }
            List<string> claves = new List<string>();
            // Codes found in Permiso come before codes found in Cuerpo. The first code in this
            // order becomes the key reported by Decidir.
            foreach (Match m in Rx.Matches(seccion.Permiso ?? "")) { claves.Add(m.Value); }
            foreach (Match m in Rx.Matches(seccion.Cuerpo ?? "")) { claves.Add(m.Value); }
            return claves.Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Permitido si el usuario tiene alguna de las claves declaradas. Si no tiene ninguna, la
        /// decisión es NoDelegable cuando la primera clave es estricta o la sección lo declara, y
        /// RequiereAutorizacion en otro caso. Sin <paramref name="tienePermiso"/> no se puede comprobar
        /// nada y se pide autorización.
        /// </summary>
        public static Decision Decidir(SeccionAyuda seccion, Func<string, bool> tienePermiso, Func<string, bool> esEstricto = null)
        {
            Decision d = new Decision();
            // With no section, or no declared code, access is Libre; nothing is restricted.
            if (seccion == null)
            {
                d.Veredicto = Veredicto.Libre;
                return d;
            }
            d.Declaradas = Extraer(seccion);
            if (d.Declaradas.Count == 0)
            {
                d.Veredicto = Veredicto.Libre;
                return d;
            }
            // Without a way to check permissions, the result leans toward asking for authorization
            // rather than granting access.
            if (tienePermiso == null)
            {
                d.Veredicto = Veredicto.RequiereAutorizacion;
                d.Clave = d.Declaradas[0];
                d.Motivo = "No se pudieron comprobar los permisos de este usuario.";
                return d;
            }
            foreach (string clave in d.Declaradas)
            {
                // Access is granted if the user has any one of the declared codes. Clave is set to
                // the code that actually granted it.
                if (!tienePermiso(clave)) { continue; }
                d.Veredicto = Veredicto.Permitido;
                d.Clave = clave;
                return d;
            }
            d.Clave = d.Declaradas[0];
            // Only the first declared code is tested for strictness. A strict code declared later,
            // when the user has none of them, still leads to RequiereAutorizacion unless the
            // section has the mark.
            if ((esEstricto != null && esEstricto(d.Clave)) || DeclaraSinSupervisor(seccion))
            {
                d.Veredicto = Veredicto.NoDelegable;
                d.Motivo = "Esto necesita el permiso " + d.Clave + ", que no se puede autorizar con la clave de un supervisor. Solicítelo al administrador del sistema.";
                return d;
            }
            d.Veredicto = Veredicto.RequiereAutorizacion;
            d.Motivo = "Para consultar esta explicación hace falta el permiso " + d.Clave + ", que este usuario no tiene.";
            return d;
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, and the codes matched by Rx are always
        /// uppercase.
        /// </summary>
        public static bool EsEstrictaConocida(string clave) => EstrictasConocidas.Contains(clave, StringComparer.Ordinal);

        /// <summary>
        /// This only reports that a code is listed. Which actions are strict is described in the
        /// free text of the value, not checked here.
        /// </summary>
        public static bool EsEstrictaEnAlgunasAcciones(string clave) =>
            clave != null && EstrictasEnAlgunasAcciones.ContainsKey(clave);

        /// <summary>
        /// Marca con la que el permiso de una sección declara que no se delega: basta para que el
        /// veredicto sea NoDelegable aunque la clave no se juzgue estricta.
        /// </summary>
        public const string MarcaSinSupervisor = "no se puede autorizar con supervisor";

        public static bool DeclaraSinSupervisor(SeccionAyuda seccion) =>
            seccion?.Permiso != null
            && seccion.Permiso.Contains(MarcaSinSupervisor, StringComparison.OrdinalIgnoreCase);

        public sealed class Decision
        {
            public Veredicto Veredicto { get; set; }
            public string Clave { get; set; } = "";
            public List<string> Declaradas { get; set; } = new List<string>();
            public string Motivo { get; set; } = "";
        }

        public enum Veredicto
        {
            Libre = 0,
            Permitido = 1,
            RequiereAutorizacion = 2,
            NoDelegable = 3
        }
    }
}
