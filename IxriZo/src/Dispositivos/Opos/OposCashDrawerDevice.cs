using System;
using IxriZo.Helpers;

namespace IxriZo.Dispositivos.Opos
{
    /// <summary>
    ///     Control OPOS del cajón de dinero: abre, reclama y habilita el dispositivo
    ///     y lo abre con <c>OpenDrawer</c>.
    /// </summary>
    internal sealed class OposCashDrawerDevice : OposControlObject
    {
        public const string ProgIdDefault = "OPOS.CashDrawer";

        public OposCashDrawerDevice(string progId = null)
            : base(string.IsNullOrWhiteSpace(progId) ? ProgIdDefault : progId)
        {
        }

        /// <summary>Abre, reclama y habilita una sesión del cajón.</summary>
        public void Iniciar(string nombreLogico) => AbrirReclamarHabilitar(nombreLogico);

        /// <summary>
        ///     Abre el cajón (<c>OpenDrawer</c>). Requiere una sesión previa.
        /// </summary>
        public void Abrir()
        {
            int rc = Llamar("OpenDrawer");
            VerificarResultado("OpenDrawer", rc);
        }

        /// <summary>
        ///     Atajo: iniciar → abrir cajón → liberar, en una sola llamada. Devuelve
        ///     <c>true</c> si el cajón se abrió.
        /// </summary>
        public static bool AbrirUnaVez(string nombreLogico, string progId)
        {
            try
            {
                using var cajon = new OposCashDrawerDevice(progId);
                cajon.Iniciar(nombreLogico);
                cajon.Abrir();
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[OPOS] CashDrawer AbrirUnaVez: " + ex.Message);
                return false;
            }
        }
    }
}
