using IxriZo.Helpers;

namespace IxriZo.Bancos
{
    /// <summary>
    /// Cableado común de las ventanas de la conciliación bancaria: el guardia de
    /// esquema y la puerta de los permisos.
    /// </summary>
    internal static class ConciliacionUi
    {
        /// <summary>
        /// Shown as the notice text whenever the schema probe says the reconciliation tables are
        /// missing.
        /// </summary>
        public const string MotivoEsquema =
            "Esta base todavía no tiene la conciliación bancaria: falta aplicarle la " +
            "actualización de la base (V666). Se aplica sola al entrar a Administración " +
            "con esta versión, o con «Verificar/Reparar tablas».";

        /// <summary>
        /// Sin las tablas de la conciliación (base que todavía no recibió la
        /// migración) la ventana no toca nada propio: avisa y se cierra.
        /// Devuelve true si la ventana se cierra.
        /// </summary>
        public static bool CerrarSinEsquema(System.Windows.Forms.Form ventana)
        {
            // Probe before any reconciliation query runs; when the tables are present the window
            // carries on untouched.
            ResultadoSonda sonda = ConciliacionBancariaService.SondearEsquema();
            if (sonda.Disponible) return false;

            SondaEsquema.Avisar(
                ventana, sonda, "ConciliacionUi.Esquema", MotivoEsquema,
                ventana.Text, System.Windows.Forms.MessageBoxIcon.Information);

            // Con el handle ya creado, el cierre se difiere para que termine antes
            // el flujo que llamó.
            if (ventana.IsHandleCreated)
                ventana.BeginInvoke(new System.Action(ventana.Close));
            else
                ventana.Close();
            // True tells the caller the window is closing, so it should return at once and not
            // load data.
            return true;
        }

        /// <summary>Permisos de la función «Conciliación bancaria» (FUNC_BANCOS_CONCILIACION).</summary>
        public static bool Permiso(System.Windows.Forms.Form owner, string accion)
            => IxriZo.Security.RoleGuard.RequirePermission(owner, "FUNC_BANCOS_CONCILIACION", accion);
    }
}
