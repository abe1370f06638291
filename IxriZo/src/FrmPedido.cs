/*
 * Defines the pedido variant of the shared sales document form: it supplies the folio series TP
 * and the permission that opens it, and sets MostrarPagos to false. When constructed with an id,
 * the Shown handler loads that pedido. In Consultar mode it then locks the editors and hides the
 * Agregar, Modificar and Guardar buttons.
 */
using DevExpress.XtraEditors;


using System;
using System.Collections.Generic;
using System.Windows.Forms;
using IxriZo;
using IxriZo.Consultas;
using IxriZo.Diagnostico;

namespace IxriZo
{
    public class FrmPedido : FrmDocumentoVentaBase
    {
        private readonly ModoCapturaConsulta _modo;
        private readonly int? _idDocumento;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Overrides supplied to the base document form for the folio series and the permission
        /// that opens it.
        /// </summary>
        protected override string SerieFolio => "TP";
        protected override string PermisoParaAbrir => "FUNC_VENTA_PEDIDO";
        protected override string NombreParaPermiso => "Crear pedido";

        /// <summary>
        /// The parameterless form opens a new, editable pedido.
        /// </summary>
        public FrmPedido() : this(ModoCapturaConsulta.Nuevo, null) { }

        public FrmPedido(ModoCapturaConsulta modo, int? idDocumento = null)
        {
            InitializeComponent();
            _modo = modo;
            _idDocumento = idDocumento;
            MostrarPagos = false;
            this.Text = "Pedido";
            this.Shown += FrmPedido_Shown;
        }

        private void FrmPedido_Shown(object sender, EventArgs e)
        {
            // Loading comes before the lock, so the read-only pass sees the controls as the loaded
            // pedido leaves them.
            if (_idDocumento.HasValue) CargarPedidoEnVenta(_idDocumento.Value);
            if (_modo == ModoCapturaConsulta.Consultar) ConfigurarSoloLectura(this);
        }
        /// <summary>
        /// Same walk as in FrmNotaVenta: Cancelar becomes Cerrar and Agregar, Modificar and Guardar
        /// are hidden, but buttons containing Cobrar stay visible here.
        /// </summary>
        private static void ConfigurarSoloLectura(Control parent)
        {
            foreach (var c in ObtenerControles(parent))
            {
                if (c is DevExpress.XtraEditors.BaseEdit be) be.Properties.ReadOnly = true;
                if (c is SimpleButton btn)
                {
                    if (btn.Text.Equals("Cancelar", StringComparison.OrdinalIgnoreCase)) btn.Text = "Cerrar";
                    else if (btn.Text.Equals("Agregar", StringComparison.OrdinalIgnoreCase) ||
                             btn.Text.Equals("Modificar", StringComparison.OrdinalIgnoreCase) ||
                             btn.Text.Equals("Guardar", StringComparison.OrdinalIgnoreCase)) btn.Visible = false;
                }
            }
        }
        private static IEnumerable<Control> ObtenerControles(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                yield return control;
                foreach (var c in ObtenerControles(control)) yield return c;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Name = "FrmPedido";
            this.ResumeLayout(false);
        }
    }
}
