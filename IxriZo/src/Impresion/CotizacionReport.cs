/*
 * Builds the quotation report from the designer layout and, just before printing, adapts it to the
 * parameter values the caller filled in. The constructor stamps the footer signature and turns off
 * the parameter prompt, so every value must be set in code before the document is created. At
 * print time each optional parameter is read through Texto, and the labels whose value is empty
 * are collected and passed together to RenglonesVacios.Quitar. Description cells are then allowed
 * to wrap and grow, and the signature text is set again.
 */
using System;
using System.Linq;
using DevExpress.XtraReports.UI;
using IxriZo.Core.Impresion;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Reporte de cotización.
    /// </summary>
    public sealed partial class CotizacionReport : XtraReport
    {
        public CotizacionReport()
        {
            InitializeComponent();

            lblFirmaSistema.Text = FirmaProducto.Texto(VersionImpresa.Actual);
            DisplayName = "Cotizacion";
            RequestParameters = false;
        }

        /// <summary>
        /// Oculta renglones cuyo dato viene vacío: en el PDF no quedan líneas en blanco
        /// debido a un dato incompleto. Si falta la vigencia el renglón "Vigencia:"
        /// desaparece.
        /// </summary>
        protected override void OnBeforePrint(System.ComponentModel.CancelEventArgs e)
        {
            base.OnBeforePrint(e);

            var vacios = new System.Collections.Generic.List<XRControl>();

            OcultarSiVacio("EmpresaDireccion", "lblEmpresaDireccion", vacios);
            OcultarSiVacio("EmpresaTelefono", "lblEmpresaTelefono", vacios);
            OcultarSiVacio("EmpresaCorreo", "lblEmpresaCorreo", vacios);
            OcultarSiVacio("Vigencia", "lblVigencia", vacios);
            OcultarSiVacio("Vendedor", "lblVendedor", vacios);
            OcultarSiVacio("ClienteNombre", "lblClienteNombre", vacios);
            OcultarSiVacio("ClienteDireccion", "lblClienteDireccion", vacios);
            OcultarSiVacio("ClienteTelefono", "lblClienteTelefono", vacios);
            OcultarSiVacio("ClienteCorreo", "lblClienteCorreo", vacios);
            OcultarSiVacio("Observaciones", "lblObservaciones", vacios);

            // The controls are gathered first and passed in one call, after all ten checks have
            // run.
            RenglonesVacios.Quitar(vacios);

            // Las celdas de descripción larga necesitan multilínea+crecimiento;
            // aquí lo prendemos en todas las celdas con expresión [Descripcion].
            foreach (XRTableCell celda in AllControls<XRTableCell>())
            {
                // Only Text bindings count, and they are compared after trimming and ignoring
                // case, so " [descripcion] " matches while a cell bound to [SKU] does not.
                bool esDescripcion = celda.ExpressionBindings.Any(b =>
                    b.PropertyName == "Text" &&
                    string.Equals((b.Expression ?? string.Empty).Trim(), "[Descripcion]", StringComparison.OrdinalIgnoreCase));

                if (esDescripcion)
                {
                    celda.Multiline = true;
                    celda.CanGrow = true;
                }
            }

            var direccion = RenglonesVacios.Buscar(this, "lblEmpresaDireccion") as XRLabel;
            // CanShrink is set only when the address label is still visible after the empty-row
            // pass.
            if (direccion != null && direccion.Visible)
            {
                direccion.CanShrink = true;
            }

            var firma = RenglonesVacios.Buscar(this, "lblFirmaSistema") as XRLabel;
            if (firma != null)
            {
                firma.Text = FirmaProducto.Texto(VersionImpresa.Actual);
            }
        }

        private string Texto(string parametro)
        {
            // A missing parameter, a null value or whitespace such as "  " all give an empty
            // string, so each one counts as empty in OcultarSiVacio.
            return Parameters[parametro]?.Value?.ToString()?.Trim() ?? string.Empty;
        }

        private void OcultarSiVacio(string parametro, string control, System.Collections.Generic.List<XRControl> vacios)
        {
            if (Texto(parametro).Length == 0)
            {
                vacios.Add(RenglonesVacios.Buscar(this, control));
            }
        }
    }
}
