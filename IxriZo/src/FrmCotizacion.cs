using System;
using System.Windows.Forms;
using IxriZo.Consultas;

namespace IxriZo
{
    /// <summary>
    /// Cotización: el documento de venta con serie TC, sin sección de pagos; en modo
    /// Consultar sus editores quedan de sólo lectura.
    /// </summary>
    public class FrmCotizacion : FrmDocumentoVentaBase
    {
        private readonly ModoCapturaConsulta _modo;
        private readonly int? _idDocumento;

        /// <summary>Serie de folio de las cotizaciones.</summary>
        protected override string SerieFolio => "TC";
        protected override string PermisoParaAbrir => "FUNC_VENTA_COTIZACION";
        protected override string NombreParaPermiso => "Generar cotización";

        public FrmCotizacion() : this(ModoCapturaConsulta.Nuevo, null) { }

        public FrmCotizacion(ModoCapturaConsulta modo, int? idDocumento = null)
        {
            _modo = modo;
            _idDocumento = idDocumento;
            Name = "FrmCotizacion";
            MostrarPagos = false;
            Text = "Cotización";
            Shown += (_, _) =>
            {
                if (_idDocumento.HasValue) CargarCotizacionParaEdicion(_idDocumento.Value);
                if (_modo == ModoCapturaConsulta.Consultar) SoloLectura(this);
            };
        }

        /// <summary>F3 en una cotización: la Consulta de Cotizaciones, para reimprimirlas.</summary>
        protected override void AbrirReimpresiones()
        {
            using var frm = new Consultas.Ventas.FrmConsultaCotizaciones();
            frm.ShowDialog(this);
        }

        private static void SoloLectura(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is DevExpress.XtraEditors.BaseEdit be) be.Properties.ReadOnly = true;
                if (c is DevExpress.XtraEditors.SimpleButton btn && btn.Text.Equals("Guardar", StringComparison.OrdinalIgnoreCase))
                    btn.Visible = false;
                SoloLectura(c);
            }
        }
    }
}
