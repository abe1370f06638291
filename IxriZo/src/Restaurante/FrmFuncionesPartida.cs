/*
 * Shows one large button for each action that can be taken on an order line, chosen from whether
 * the line was already sent, is a kit, or has an adjustment. Clicking a button stores its action
 * in Accion and closes the modal with OK. Cerrar or Esc closes with Cancel and leaves Accion
 * unset. Actions the user lacks permission for can still be clicked: they only carry a lock and a
 * tooltip, and the caller decides what to do with the chosen action.
 */
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Pantalla que muestra lo que se puede hacer con una partida, con botones grandes.
    /// Las acciones para las que el usuario no tiene permiso se marcan con un candado (requieren supervisor).
    /// Quien abre la pantalla actúa según <see cref="Accion"/>.
    /// </summary>
    public sealed partial class FrmFuncionesPartida : XtraForm
    {
        /// <summary>
        /// The caller's base font size. The description uses this size plus 1.5 and the buttons use
        /// plus 2, so a base of 12 gives 13.5 and 14.
        /// </summary>
        private readonly float _tamanoLetra;

        public AccionPartida Accion { get; private set; }

        public FrmFuncionesPartida(string descripcion, bool yaEnviada, bool esKit, bool tieneAjuste, float tamanoLetra)
        {
            InitializeComponent();
            _tamanoLetra = tamanoLetra;
            lblDescripcion.Text = descripcion;
            ConfigurarUi(yaEnviada, esKit, tieneAjuste);
        }

        /// <summary>
        /// The order of the Agregar calls is the order in which the buttons flow into the panel.
        /// </summary>
        private void ConfigurarUi(bool yaEnviada, bool esKit, bool tieneAjuste)
        {
            lblDescripcion.Appearance.Font = new Font("Segoe UI", _tamanoLetra + 1.5f, FontStyle.Bold);
            lblDescripcion.Appearance.Options.UseFont = true;

            // El cierre (también con Esc) usa el mismo tamaño de letra que las acciones.
            Diseno.Boton(btnCerrar, EstiloBoton.Secundario, null, new Font("Segoe UI", _tamanoLetra + 2f, FontStyle.Regular));

            // Acciones que dependen del estado de la partida
            if (!yaEnviada)
            {
                // Lines not yet sent are edited directly (quantity, and components for kits). Sent
                // lines only get the correction action, which uses a different permission.
                Agregar("🔢  Cantidad", AccionPartida.Cantidad, "FUNC_REST_EDITAR_LINEA", Diseno.Paleta.Azul);
                if (esKit)
                    Agregar("🍱  Componentes", AccionPartida.Componentes, "FUNC_REST_EDITAR_LINEA", Diseno.Paleta.Azul);
            }
            else
            {
                Agregar("✏  Cantidad o precio", AccionPartida.CorregirEnviada, "FUNC_REST_CORREGIR_ENVIADA", Diseno.Paleta.Naranja);
            }

            Agregar("🎁  Cortesía / descuento", AccionPartida.Cortesia, "FUNC_REST_CORTESIA", Diseno.Paleta.Morado);
            // Removing a courtesy appears only when the line has an adjustment, and it uses the
            // same permission as granting one.
            if (tieneAjuste)
                Agregar("↩  Quitar cortesía", AccionPartida.QuitarAjuste, "FUNC_REST_CORTESIA", Diseno.Paleta.Gris);

            Agregar("％  Descuento a la cuenta", AccionPartida.DescuentoCuenta, "FUNC_REST_DESCUENTO_CUENTA", Diseno.Paleta.Morado);
            Agregar("✂  Dividir platillo", AccionPartida.Dividir, "FUNC_REST_DIVIDIR_PLATILLO", Diseno.Paleta.Teal);
            Agregar("↗  Pasar a otra mesa", AccionPartida.Transferir, "FUNC_REST_TRANSFERIR_MESA", Diseno.Paleta.Azul);
            Agregar("💬  Observaciones", AccionPartida.Observaciones, null, Diseno.Paleta.Verde);
            Agregar("✕  Cancelar partida", AccionPartida.Cancelar, "FUNC_REST_CANCELAR_LINEA", Diseno.Paleta.Rojo, destructivo: true);
        }

        private void Agregar(string texto, AccionPartida accion, string permiso, System.Drawing.Color color, bool destructivo = false)
        {
            // A null permission means the action is always allowed, as with Observaciones.
            bool autoriza = permiso == null;
            if (!autoriza)
            {
                // If the permission check throws, the exception is swallowed, autoriza stays
                // false, and the button gets the lock.
                try { autoriza = RoleGuard.HasPermission(permiso); }
                catch { }
            }
            var b = new SimpleButton
            {
                Text = autoriza ? texto : texto + "  🔒",
                Size = new Size(258, 76),
                Margin = new System.Windows.Forms.Padding(6),
                Tag = accion
            };
            Diseno.Boton(b, destructivo ? EstiloBoton.Destructivo : EstiloBoton.Relleno, color,
                new Font("Segoe UI", _tamanoLetra + 2f, FontStyle.Bold));
            b.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            b.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            b.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            if (!autoriza)
                b.ToolTip = "Requiere autorización de un supervisor.";
            // The lambda captures the accion parameter, so each button reports its own action.
            // Setting DialogResult closes the modal after Accion has been set.
            b.Click += (_, __) => { Accion = accion; DialogResult = DialogResult.OK; };
            flpAcciones.Controls.Add(b);
        }
    }
}
