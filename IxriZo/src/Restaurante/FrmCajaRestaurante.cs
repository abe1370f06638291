/*
 * Shows a dialog menu of restaurant cash operations. The constructor builds the designer controls
 * and then restyles them. Each of the nine menu buttons sends its click to
 * OperacionesCajaRestaurante.Ejecutar, passing this form and one member of that class. The form
 * keeps no state of its own.
 */
using IxriZo.Helpers;
using System;
using System.Windows.Forms;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Menú de las operaciones de caja del restaurante. No tiene lógica propia: cada
    /// botón abre su formulario a través de <see cref="OperacionesCajaRestaurante"/>.
    /// </summary>
    public sealed partial class FrmCajaRestaurante : DevExpress.XtraEditors.XtraForm
    {
        public FrmCajaRestaurante()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because the controls it styles are only created
            // there and are null before that.
            ConfigurarUi();
        }

        /// <summary>
        /// Gives every control its font and colour through Diseno. Habilitar is green, Corte Z red,
        /// Movimiento gray, the two billing buttons teal and the rest blue.
        /// </summary>
        private void ConfigurarUi()
        {
            Diseno.Rotulo(lblTitulo, Diseno.Tipo.Titulo3);

            Diseno.Boton(btnHabilitar, EstiloBoton.Tinte, Diseno.Paleta.Verde, Diseno.Tipo.Realce);
            Diseno.Boton(btnMovimiento, EstiloBoton.Tinte, Diseno.Paleta.Gris, Diseno.Tipo.Realce);
            Diseno.Boton(btnArqueo, EstiloBoton.Tinte, Diseno.Paleta.Azul, Diseno.Tipo.Realce);
            Diseno.Boton(btnCorteX, EstiloBoton.Tinte, Diseno.Paleta.Azul, Diseno.Tipo.Realce);
            Diseno.Boton(btnCorteZ, EstiloBoton.Tinte, Diseno.Paleta.Rojo, Diseno.Tipo.Realce);
            Diseno.Boton(btnRepetirCorte, EstiloBoton.Tinte, Diseno.Paleta.Azul, Diseno.Tipo.Realce);
            Diseno.Boton(btnTerminal, EstiloBoton.Tinte, Diseno.Paleta.Azul, Diseno.Tipo.Realce);
            Diseno.Boton(btnFacturar, EstiloBoton.Tinte, Diseno.Paleta.Teal, Diseno.Tipo.Realce);
            Diseno.Boton(btnFacturarMultiples, EstiloBoton.Tinte, Diseno.Paleta.Teal, Diseno.Tipo.Realce);

            // Cerrar has no Click handler. The designer sets its DialogResult to Cancel and makes
            // it the CancelButton, so clicking it or pressing Escape closes the form when it is
            // shown as a modal dialog.
            Diseno.Boton(btnCerrar, EstiloBoton.Neutro, fuente: Diseno.Tipo.Realce);
        }

        /// <summary>
        /// Each handler passes this form and the matching OperacionesCajaRestaurante member to
        /// Ejecutar and does nothing else.
        /// </summary>
        private void btnHabilitar_Click(object sender, EventArgs e) =>
            OperacionesCajaRestaurante.Ejecutar(this, OperacionesCajaRestaurante.HabilitarCaja);

        private void btnMovimiento_Click(object sender, EventArgs e) =>
            OperacionesCajaRestaurante.Ejecutar(this, OperacionesCajaRestaurante.MovimientoCaja);

        private void btnArqueo_Click(object sender, EventArgs e) =>
            OperacionesCajaRestaurante.Ejecutar(this, OperacionesCajaRestaurante.Arqueo);

        private void btnCorteX_Click(object sender, EventArgs e) =>
            OperacionesCajaRestaurante.Ejecutar(this, OperacionesCajaRestaurante.CorteX);

        private void btnCorteZ_Click(object sender, EventArgs e) =>
            OperacionesCajaRestaurante.Ejecutar(this, OperacionesCajaRestaurante.CorteZ);

        private void btnRepetirCorte_Click(object sender, EventArgs e) =>
            OperacionesCajaRestaurante.Ejecutar(this, OperacionesCajaRestaurante.RepetirCorte);

        private void btnTerminal_Click(object sender, EventArgs e) =>
            OperacionesCajaRestaurante.Ejecutar(this, OperacionesCajaRestaurante.OperacionesTerminal);

        private void btnFacturar_Click(object sender, EventArgs e) =>
            OperacionesCajaRestaurante.Ejecutar(this, OperacionesCajaRestaurante.FacturarTicket);

        private void btnFacturarMultiples_Click(object sender, EventArgs e) =>
            OperacionesCajaRestaurante.Ejecutar(this, OperacionesCajaRestaurante.FacturarMultiples);
    }
}
