using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase
    {
        /// <summary>El botón llena su celda de la botonera, con la separación táctil.</summary>
        private SimpleButton AplicarFormasBotonesGrandes(SimpleButton boton)
        {
            boton.Dock = DockStyle.Fill;
            boton.Margin = new Padding(0, 0, Esc(6), Esc(6));
            return boton;
        }

        /// <summary>Dispara el clic de un botón del cobro clásico aunque esté oculto (PerformClick no dispara en uno oculto).</summary>
        private void ClickBoton(SimpleButton boton)
        {
            if (boton != null) InvokeOnClick(boton, EventArgs.Empty);
        }

        /// <summary>El panel de la búsqueda táctil toma la mitad del piso que deja libre el cobro.</summary>
        private void CentroDelPiso(Control centro)
        {
            if (centro == null || xtraTabPagePuntoDeVenta == null) return;
            var libre = xtraTabPagePuntoDeVenta.ClientSize.Width - (_panelCobroLateral?.Width ?? 0);
            centro.Width = Math.Max(0, libre / 2);
        }
    }
}
