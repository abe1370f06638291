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

        public FrmCotizacion() : this(ModoCapturaConsulta.Nuevo, null) { }

        public FrmCotizacion(ModoCapturaConsulta modo, int? idDocumento = null)
        {
            _modo = modo;
            _idDocumento = idDocumento;
            Name = "FrmCotizacion";
            MostrarPagos = false;
            Text = "Cotización";
            Shown += (_, _) => { if (_modo == ModoCapturaConsulta.Consultar) SoloLectura(this); };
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
