/*
 * Shows the startup warning for a database that cannot be reached and turns the clicked button
 * into a RespuestaSinBase. Retry maps to Reintentar, Yes to ConfigurarConexion, and anything else,
 * including closing the box, maps to Salir.
 */
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Configuracion;

namespace IxriZo.Configuracion
{
    internal static partial class ArranqueCajaFlujo
    {
        /// <summary>
        /// El aviso de base no alcanzable al arrancar: «Reintentar», «Configurar conexión» (cuando
        /// se ofrece) y «Salir».
        /// </summary>
        private static RespuestaSinBase PreguntarSinBase(string texto, string titulo, bool ofrecerConexion)
        {
            // The Yes button exists only when ofrecerConexion is true, so the Showing handler
            // renames it under that same condition.
            var botones = ofrecerConexion
                ? new[] { DialogResult.Retry, DialogResult.Yes, DialogResult.Cancel }
                : new[] { DialogResult.Retry, DialogResult.Cancel };
            var args = new XtraMessageBoxArgs(null, texto, titulo, botones, SystemIcons.Warning, 0);
            args.Showing += (_, e) =>
            {
                // Only the captions change; the standard DialogResult values stay, so the switch
                // below can still tell the buttons apart.
                e.Buttons[DialogResult.Retry].Text = "Reintentar";
                if (ofrecerConexion) e.Buttons[DialogResult.Yes].Text = "Configurar conexión";
                e.Buttons[DialogResult.Cancel].Text = "Salir";
            };
            switch (XtraMessageBox.Show(args))
            {
                case DialogResult.Retry: return RespuestaSinBase.Reintentar;
                case DialogResult.Yes: return RespuestaSinBase.ConfigurarConexion;
                default: return RespuestaSinBase.Salir;
            }
        }
    }
}
