namespace IxriZo.Impresion
{
    partial class CotizacionReport
    {
        private System.ComponentModel.IContainer components = null;

        private DevExpress.XtraReports.UI.TopMarginBand topMarginBand1;
        private DevExpress.XtraReports.UI.BottomMarginBand bottomMarginBand1;
        private DevExpress.XtraReports.UI.ReportHeaderBand reportHeaderBand1;
        private DevExpress.XtraReports.UI.PageHeaderBand pageHeaderBand1;
        private DevExpress.XtraReports.UI.DetailBand detailBand1;
        private DevExpress.XtraReports.UI.GroupFooterBand groupFooterBand1;
        private DevExpress.XtraReports.UI.PageFooterBand pageFooterBand1;

        private DevExpress.XtraReports.UI.XRPictureBox picLogoCotizacion;
        private DevExpress.XtraReports.UI.XRLabel lblEmpresaNombre;
        private DevExpress.XtraReports.UI.XRLabel lblEmpresaDireccion;
        private DevExpress.XtraReports.UI.XRLabel lblEmpresaTelefono;
        private DevExpress.XtraReports.UI.XRLabel lblEmpresaCorreo;
        private DevExpress.XtraReports.UI.XRLabel lblTitulo;
        private DevExpress.XtraReports.UI.XRLabel lblFolio;
        private DevExpress.XtraReports.UI.XRLabel lblFecha;
        private DevExpress.XtraReports.UI.XRLabel lblVigencia;
        private DevExpress.XtraReports.UI.XRLabel lblVendedor;
        private DevExpress.XtraReports.UI.XRLabel lblClienteNombre;
        private DevExpress.XtraReports.UI.XRLabel lblClienteDireccion;
        private DevExpress.XtraReports.UI.XRLabel lblClienteTelefono;
        private DevExpress.XtraReports.UI.XRLabel lblClienteCorreo;

        private DevExpress.XtraReports.UI.XRTable xrTableHeader;
        private DevExpress.XtraReports.UI.XRTable xrTableDetail;

        private DevExpress.XtraReports.UI.XRLabel lblSubtotal;
        private DevExpress.XtraReports.UI.XRLabel lblDescuento;
        private DevExpress.XtraReports.UI.XRLabel lblImpuestos;
        private DevExpress.XtraReports.UI.XRLabel lblTotal;
        private DevExpress.XtraReports.UI.XRLabel lblObservaciones;

        private DevExpress.XtraReports.UI.XRLabel lblAgradecimiento;
        private DevExpress.XtraReports.UI.XRLabel lblContactoFooter;
        private DevExpress.XtraReports.UI.XRLabel lblFirmaSistema;

        private DevExpress.XtraReports.Parameters.Parameter id_cotizacion;
        private DevExpress.XtraReports.Parameters.Parameter EmpresaNombre;
        private DevExpress.XtraReports.Parameters.Parameter EmpresaDireccion;
        private DevExpress.XtraReports.Parameters.Parameter EmpresaTelefono;
        private DevExpress.XtraReports.Parameters.Parameter EmpresaCorreo;
        private DevExpress.XtraReports.Parameters.Parameter Folio;
        private DevExpress.XtraReports.Parameters.Parameter Fecha;
        private DevExpress.XtraReports.Parameters.Parameter Vigencia;
        private DevExpress.XtraReports.Parameters.Parameter Vendedor;
        private DevExpress.XtraReports.Parameters.Parameter ClienteNombre;
        private DevExpress.XtraReports.Parameters.Parameter ClienteDireccion;
        private DevExpress.XtraReports.Parameters.Parameter ClienteTelefono;
        private DevExpress.XtraReports.Parameters.Parameter ClienteCorreo;
        private DevExpress.XtraReports.Parameters.Parameter Subtotal;
        private DevExpress.XtraReports.Parameters.Parameter Descuento;
        private DevExpress.XtraReports.Parameters.Parameter Impuestos;
        private DevExpress.XtraReports.Parameters.Parameter ImpuestosDesglose;
        private DevExpress.XtraReports.Parameters.Parameter Total;
        private DevExpress.XtraReports.Parameters.Parameter Observaciones;
        private DevExpress.XtraReports.Parameters.Parameter MensajeAgradecimiento;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.topMarginBand1 = new DevExpress.XtraReports.UI.TopMarginBand();
            this.bottomMarginBand1 = new DevExpress.XtraReports.UI.BottomMarginBand();
            this.reportHeaderBand1 = new DevExpress.XtraReports.UI.ReportHeaderBand();
            this.pageHeaderBand1 = new DevExpress.XtraReports.UI.PageHeaderBand();
            this.detailBand1 = new DevExpress.XtraReports.UI.DetailBand();
            this.groupFooterBand1 = new DevExpress.XtraReports.UI.GroupFooterBand();
            this.pageFooterBand1 = new DevExpress.XtraReports.UI.PageFooterBand();

            this.picLogoCotizacion = new DevExpress.XtraReports.UI.XRPictureBox();
            this.lblEmpresaNombre = new DevExpress.XtraReports.UI.XRLabel();
            this.lblEmpresaDireccion = new DevExpress.XtraReports.UI.XRLabel();
            this.lblEmpresaTelefono = new DevExpress.XtraReports.UI.XRLabel();
            this.lblEmpresaCorreo = new DevExpress.XtraReports.UI.XRLabel();
            this.lblTitulo = new DevExpress.XtraReports.UI.XRLabel();
            this.lblFolio = new DevExpress.XtraReports.UI.XRLabel();
            this.lblFecha = new DevExpress.XtraReports.UI.XRLabel();
            this.lblVigencia = new DevExpress.XtraReports.UI.XRLabel();
            this.lblVendedor = new DevExpress.XtraReports.UI.XRLabel();
            this.lblClienteNombre = new DevExpress.XtraReports.UI.XRLabel();
            this.lblClienteDireccion = new DevExpress.XtraReports.UI.XRLabel();
            this.lblClienteTelefono = new DevExpress.XtraReports.UI.XRLabel();
            this.lblClienteCorreo = new DevExpress.XtraReports.UI.XRLabel();

            this.xrTableHeader = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableDetail = new DevExpress.XtraReports.UI.XRTable();

            this.lblSubtotal = new DevExpress.XtraReports.UI.XRLabel();
            this.lblDescuento = new DevExpress.XtraReports.UI.XRLabel();
            this.lblImpuestos = new DevExpress.XtraReports.UI.XRLabel();
            this.lblTotal = new DevExpress.XtraReports.UI.XRLabel();
            this.lblObservaciones = new DevExpress.XtraReports.UI.XRLabel();
            this.lblAgradecimiento = new DevExpress.XtraReports.UI.XRLabel();
            this.lblContactoFooter = new DevExpress.XtraReports.UI.XRLabel();
            this.lblFirmaSistema = new DevExpress.XtraReports.UI.XRLabel();

            this.id_cotizacion = new DevExpress.XtraReports.Parameters.Parameter();
            this.EmpresaNombre = new DevExpress.XtraReports.Parameters.Parameter();
            this.EmpresaDireccion = new DevExpress.XtraReports.Parameters.Parameter();
            this.EmpresaTelefono = new DevExpress.XtraReports.Parameters.Parameter();
            this.EmpresaCorreo = new DevExpress.XtraReports.Parameters.Parameter();
            this.Folio = new DevExpress.XtraReports.Parameters.Parameter();
            this.Fecha = new DevExpress.XtraReports.Parameters.Parameter();
            this.Vigencia = new DevExpress.XtraReports.Parameters.Parameter();
            this.Vendedor = new DevExpress.XtraReports.Parameters.Parameter();
            this.ClienteNombre = new DevExpress.XtraReports.Parameters.Parameter();
            this.ClienteDireccion = new DevExpress.XtraReports.Parameters.Parameter();
            this.ClienteTelefono = new DevExpress.XtraReports.Parameters.Parameter();
            this.ClienteCorreo = new DevExpress.XtraReports.Parameters.Parameter();
            this.Subtotal = new DevExpress.XtraReports.Parameters.Parameter();
            this.Descuento = new DevExpress.XtraReports.Parameters.Parameter();
            this.Impuestos = new DevExpress.XtraReports.Parameters.Parameter();
            this.ImpuestosDesglose = new DevExpress.XtraReports.Parameters.Parameter();
            this.Total = new DevExpress.XtraReports.Parameters.Parameter();
            this.Observaciones = new DevExpress.XtraReports.Parameters.Parameter();
            this.MensajeAgradecimiento = new DevExpress.XtraReports.Parameters.Parameter();

            ((System.ComponentModel.ISupportInitialize)(this.xrTableHeader)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTableDetail)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();

            this.topMarginBand1.HeightF = 20;
            this.topMarginBand1.Name = "topMarginBand1";

            this.bottomMarginBand1.HeightF = 20;
            this.bottomMarginBand1.Name = "bottomMarginBand1";

            this.reportHeaderBand1.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
                this.picLogoCotizacion, this.lblEmpresaNombre, this.lblEmpresaDireccion, this.lblEmpresaTelefono,
                this.lblEmpresaCorreo, this.lblTitulo, this.lblFolio, this.lblFecha, this.lblVigencia, this.lblVendedor,
                this.lblClienteNombre, this.lblClienteDireccion, this.lblClienteTelefono, this.lblClienteCorreo});
            this.reportHeaderBand1.HeightF = 230;
            this.reportHeaderBand1.Name = "reportHeaderBand1";

            this.pageHeaderBand1.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] { this.xrTableHeader });
            this.pageHeaderBand1.HeightF = 30;
            this.pageHeaderBand1.Name = "pageHeaderBand1";

            this.detailBand1.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] { this.xrTableDetail });
            this.detailBand1.HeightF = 24;
            this.detailBand1.Name = "detailBand1";

            this.groupFooterBand1.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
                this.lblSubtotal, this.lblDescuento, this.lblImpuestos, this.lblTotal, this.lblObservaciones});
            this.groupFooterBand1.HeightF = 140;
            this.groupFooterBand1.Name = "groupFooterBand1";

            this.pageFooterBand1.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
                this.lblAgradecimiento, this.lblContactoFooter, this.lblFirmaSistema});
            this.pageFooterBand1.HeightF = 62;
            this.pageFooterBand1.Name = "pageFooterBand1";

            this.picLogoCotizacion.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.picLogoCotizacion.LocationFloat = new DevExpress.Utils.PointFloat(550, 0);
            this.picLogoCotizacion.Name = "picLogoCotizacion";
            this.picLogoCotizacion.SizeF = new System.Drawing.SizeF(160, 70);
            this.picLogoCotizacion.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;

            this.lblEmpresaNombre.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[Parameters.EmpresaNombre]"));
            this.lblEmpresaNombre.Font = new DevExpress.Drawing.DXFont("Segoe UI", 12f, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblEmpresaNombre.LocationFloat = new DevExpress.Utils.PointFloat(0, 0);
            this.lblEmpresaNombre.Name = "lblEmpresaNombre";
            this.lblEmpresaNombre.SizeF = new System.Drawing.SizeF(540, 26);

            this.lblEmpresaDireccion.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[Parameters.EmpresaDireccion]"));
            this.lblEmpresaDireccion.Font = new DevExpress.Drawing.DXFont("Segoe UI", 9f);
            this.lblEmpresaDireccion.LocationFloat = new DevExpress.Utils.PointFloat(0, 28);
            this.lblEmpresaDireccion.Multiline = true;
            this.lblEmpresaDireccion.Name = "lblEmpresaDireccion";
            this.lblEmpresaDireccion.SizeF = new System.Drawing.SizeF(540, 32);

            this.lblEmpresaTelefono.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "'Tel: ' + [Parameters.EmpresaTelefono]"));
            this.lblEmpresaTelefono.Font = new DevExpress.Drawing.DXFont("Segoe UI", 9f);
            this.lblEmpresaTelefono.LocationFloat = new DevExpress.Utils.PointFloat(0, 62);
            this.lblEmpresaTelefono.Name = "lblEmpresaTelefono";
            this.lblEmpresaTelefono.SizeF = new System.Drawing.SizeF(260, 20);

            this.lblEmpresaCorreo.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "'Email: ' + [Parameters.EmpresaCorreo]"));
            this.lblEmpresaCorreo.Font = new DevExpress.Drawing.DXFont("Segoe UI", 9f);
            this.lblEmpresaCorreo.LocationFloat = new DevExpress.Utils.PointFloat(264, 62);
            this.lblEmpresaCorreo.Name = "lblEmpresaCorreo";
            this.lblEmpresaCorreo.SizeF = new System.Drawing.SizeF(276, 20);

            this.lblTitulo.Font = new DevExpress.Drawing.DXFont("Segoe UI", 18f, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblTitulo.ForeColor = System.Drawing.Color.FromArgb(30, 56, 91);
            this.lblTitulo.LocationFloat = new DevExpress.Utils.PointFloat(0, 90);
            this.lblTitulo.Name = "lblTitulo";
            this.lblTitulo.SizeF = new System.Drawing.SizeF(710, 34);
            this.lblTitulo.Text = "COTIZACIÓN";
            this.lblTitulo.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;

            this.lblFolio.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "'Folio: ' + [Parameters.Folio]"));
            this.lblFolio.Font = new DevExpress.Drawing.DXFont("Segoe UI", 9f, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblFolio.LocationFloat = new DevExpress.Utils.PointFloat(0, 132);
            this.lblFolio.Name = "lblFolio";
            this.lblFolio.SizeF = new System.Drawing.SizeF(220, 22);

            this.lblFecha.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "'Fecha: ' + [Parameters.Fecha]"));
            this.lblFecha.Font = new DevExpress.Drawing.DXFont("Segoe UI", 9f, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblFecha.LocationFloat = new DevExpress.Utils.PointFloat(230, 132);
            this.lblFecha.Name = "lblFecha";
            this.lblFecha.SizeF = new System.Drawing.SizeF(220, 22);

            this.lblVigencia.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "'Vigencia: ' + [Parameters.Vigencia]"));
            this.lblVigencia.Font = new DevExpress.Drawing.DXFont("Segoe UI", 9f, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblVigencia.LocationFloat = new DevExpress.Utils.PointFloat(460, 132);
            this.lblVigencia.Name = "lblVigencia";
            this.lblVigencia.SizeF = new System.Drawing.SizeF(250, 22);

            this.lblVendedor.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "'Vendedor: ' + [Parameters.Vendedor]"));
            this.lblVendedor.Font = new DevExpress.Drawing.DXFont("Segoe UI", 9f, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblVendedor.LocationFloat = new DevExpress.Utils.PointFloat(0, 156);
            this.lblVendedor.Name = "lblVendedor";
            this.lblVendedor.SizeF = new System.Drawing.SizeF(350, 22);

            this.lblClienteNombre.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "'Cliente: ' + [Parameters.ClienteNombre]"));
            this.lblClienteNombre.Font = new DevExpress.Drawing.DXFont("Segoe UI", 9f);
            this.lblClienteNombre.LocationFloat = new DevExpress.Utils.PointFloat(0, 184);
            this.lblClienteNombre.Name = "lblClienteNombre";
            this.lblClienteNombre.SizeF = new System.Drawing.SizeF(710, 18);

            this.lblClienteDireccion.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "'Dirección: ' + [Parameters.ClienteDireccion]"));
            this.lblClienteDireccion.Font = new DevExpress.Drawing.DXFont("Segoe UI", 9f);
            this.lblClienteDireccion.LocationFloat = new DevExpress.Utils.PointFloat(0, 204);
            this.lblClienteDireccion.Name = "lblClienteDireccion";
            this.lblClienteDireccion.SizeF = new System.Drawing.SizeF(710, 18);

            this.lblClienteTelefono.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "'Teléfono: ' + [Parameters.ClienteTelefono]"));
            this.lblClienteTelefono.Font = new DevExpress.Drawing.DXFont("Segoe UI", 9f);
            this.lblClienteTelefono.LocationFloat = new DevExpress.Utils.PointFloat(0, 222);
            this.lblClienteTelefono.Name = "lblClienteTelefono";
            this.lblClienteTelefono.SizeF = new System.Drawing.SizeF(330, 18);

            this.lblClienteCorreo.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "'Correo: ' + [Parameters.ClienteCorreo]"));
            this.lblClienteCorreo.Font = new DevExpress.Drawing.DXFont("Segoe UI", 9f);
            this.lblClienteCorreo.LocationFloat = new DevExpress.Utils.PointFloat(340, 222);
            this.lblClienteCorreo.Name = "lblClienteCorreo";
            this.lblClienteCorreo.SizeF = new System.Drawing.SizeF(370, 18);

            this.xrTableHeader.BackColor = System.Drawing.Color.FromArgb(30, 56, 91);
            this.xrTableHeader.Borders = DevExpress.XtraPrinting.BorderSide.All;
            this.xrTableHeader.BorderColor = System.Drawing.Color.White;
            this.xrTableHeader.Font = new DevExpress.Drawing.DXFont("Segoe UI", 9f, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableHeader.ForeColor = System.Drawing.Color.White;
            this.xrTableHeader.LocationFloat = new DevExpress.Utils.PointFloat(0, 0);
            this.xrTableHeader.Name = "xrTableHeader";
            var xrHeaderRow = new DevExpress.XtraReports.UI.XRTableRow();
            xrHeaderRow.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
                new DevExpress.XtraReports.UI.XRTableCell { Text = "SKU", Weight = 0.12, TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter },
                new DevExpress.XtraReports.UI.XRTableCell { Text = "Descripción", Weight = 0.36, TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter },
                new DevExpress.XtraReports.UI.XRTableCell { Text = "Unidad", Weight = 0.10, TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter },
                new DevExpress.XtraReports.UI.XRTableCell { Text = "Cantidad", Weight = 0.10, TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter },
                new DevExpress.XtraReports.UI.XRTableCell { Text = "Precio Unitario", Weight = 0.16, TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter },
                new DevExpress.XtraReports.UI.XRTableCell { Text = "Importe", Weight = 0.16, TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter }});
            this.xrTableHeader.Rows.Add(xrHeaderRow);
            this.xrTableHeader.SizeF = new System.Drawing.SizeF(710, 30);

            this.xrTableDetail.Borders = DevExpress.XtraPrinting.BorderSide.Bottom;
            this.xrTableDetail.BorderColor = System.Drawing.Color.Gainsboro;
            this.xrTableDetail.Font = new DevExpress.Drawing.DXFont("Segoe UI", 9f);
            this.xrTableDetail.LocationFloat = new DevExpress.Utils.PointFloat(0, 0);
            this.xrTableDetail.Name = "xrTableDetail";
            var xrDetailRow = new DevExpress.XtraReports.UI.XRTableRow();
            xrDetailRow.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
                CrearCeldaDetalle("[SKU]", DevExpress.XtraPrinting.TextAlignment.MiddleLeft, 0.12),
                CrearCeldaDetalle("[Descripcion]", DevExpress.XtraPrinting.TextAlignment.MiddleLeft, 0.36),
                CrearCeldaDetalle("[Unidad]", DevExpress.XtraPrinting.TextAlignment.MiddleCenter, 0.10),
                CrearCeldaDetalle("[Cantidad]", DevExpress.XtraPrinting.TextAlignment.MiddleRight, 0.10, "{0:N2}"),
                CrearCeldaDetalle("[PrecioUnitario]", DevExpress.XtraPrinting.TextAlignment.MiddleRight, 0.16, "{0:N2}"),
                CrearCeldaDetalle("[Importe]", DevExpress.XtraPrinting.TextAlignment.MiddleRight, 0.16, "{0:N2}")});
            this.xrTableDetail.Rows.Add(xrDetailRow);
            this.xrTableDetail.SizeF = new System.Drawing.SizeF(710, 24);

            this.lblSubtotal.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "'Subtotal: ' + FormatString('{0:N2}', [Parameters.Subtotal])"));
            this.lblSubtotal.Font = new DevExpress.Drawing.DXFont("Segoe UI", 9f);
            this.lblSubtotal.LocationFloat = new DevExpress.Utils.PointFloat(460, 10);
            this.lblSubtotal.Name = "lblSubtotal";
            this.lblSubtotal.SizeF = new System.Drawing.SizeF(250, 20);
            this.lblSubtotal.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;

            this.lblDescuento.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "'Descuento: ' + FormatString('{0:N2}', [Parameters.Descuento])"));
            this.lblDescuento.Font = new DevExpress.Drawing.DXFont("Segoe UI", 9f);
            this.lblDescuento.LocationFloat = new DevExpress.Utils.PointFloat(460, 30);
            this.lblDescuento.Name = "lblDescuento";
            this.lblDescuento.SizeF = new System.Drawing.SizeF(250, 20);
            this.lblDescuento.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;

            this.lblImpuestos.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[Parameters.ImpuestosDesglose]"));
            this.lblImpuestos.Font = new DevExpress.Drawing.DXFont("Segoe UI", 9f);
            this.lblImpuestos.LocationFloat = new DevExpress.Utils.PointFloat(460, 50);
            this.lblImpuestos.Multiline = true;
            this.lblImpuestos.CanGrow = true;
            this.lblImpuestos.WordWrap = false;
            this.lblImpuestos.Name = "lblImpuestos";
            this.lblImpuestos.SizeF = new System.Drawing.SizeF(250, 20);
            this.lblImpuestos.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;

            this.lblTotal.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "'Total: ' + FormatString('{0:N2}', [Parameters.Total])"));
            this.lblTotal.Font = new DevExpress.Drawing.DXFont("Segoe UI", 11f, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblTotal.LocationFloat = new DevExpress.Utils.PointFloat(460, 70);
            this.lblTotal.Name = "lblTotal";
            this.lblTotal.SizeF = new System.Drawing.SizeF(250, 24);
            this.lblTotal.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;

            this.lblObservaciones.Borders = DevExpress.XtraPrinting.BorderSide.All;
            this.lblObservaciones.BorderColor = System.Drawing.Color.LightGray;
            this.lblObservaciones.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "'Observaciones: ' + [Parameters.Observaciones]"));
            this.lblObservaciones.Font = new DevExpress.Drawing.DXFont("Segoe UI", 9f);
            this.lblObservaciones.LocationFloat = new DevExpress.Utils.PointFloat(0, 100);
            this.lblObservaciones.Multiline = true;
            this.lblObservaciones.Name = "lblObservaciones";
            this.lblObservaciones.Padding = new DevExpress.XtraPrinting.PaddingInfo(6, 6, 4, 4, 100F);
            this.lblObservaciones.SizeF = new System.Drawing.SizeF(710, 36);

            this.lblAgradecimiento.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[Parameters.MensajeAgradecimiento]"));
            this.lblAgradecimiento.Font = new DevExpress.Drawing.DXFont("Segoe UI", 9f, DevExpress.Drawing.DXFontStyle.Italic);
            this.lblAgradecimiento.LocationFloat = new DevExpress.Utils.PointFloat(0, 0);
            this.lblAgradecimiento.Name = "lblAgradecimiento";
            this.lblAgradecimiento.SizeF = new System.Drawing.SizeF(710, 20);
            this.lblAgradecimiento.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;

            this.lblContactoFooter.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[Parameters.EmpresaTelefono] + '  |  ' + [Parameters.EmpresaCorreo]"));
            this.lblContactoFooter.Font = new DevExpress.Drawing.DXFont("Segoe UI", 8f);
            this.lblContactoFooter.LocationFloat = new DevExpress.Utils.PointFloat(0, 22);
            this.lblContactoFooter.Name = "lblContactoFooter";
            this.lblContactoFooter.SizeF = new System.Drawing.SizeF(710, 18);
            this.lblContactoFooter.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;

            this.lblFirmaSistema.Font = new DevExpress.Drawing.DXFont("Segoe UI", 7f);
            this.lblFirmaSistema.ForeColor = System.Drawing.Color.Gray;
            this.lblFirmaSistema.LocationFloat = new DevExpress.Utils.PointFloat(0, 42);
            this.lblFirmaSistema.Name = "lblFirmaSistema";
            this.lblFirmaSistema.SizeF = new System.Drawing.SizeF(710, 16);
            this.lblFirmaSistema.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;

            this.id_cotizacion.Description = "id_cotizacion";
            this.id_cotizacion.Name = "id_cotizacion";
            this.id_cotizacion.Type = typeof(int);
            this.id_cotizacion.Visible = false;

            this.EmpresaNombre.Name = "EmpresaNombre"; this.EmpresaNombre.Visible = false;
            this.EmpresaDireccion.Name = "EmpresaDireccion"; this.EmpresaDireccion.Visible = false;
            this.EmpresaTelefono.Name = "EmpresaTelefono"; this.EmpresaTelefono.Visible = false;
            this.EmpresaCorreo.Name = "EmpresaCorreo"; this.EmpresaCorreo.Visible = false;
            this.Folio.Name = "Folio"; this.Folio.Visible = false;
            this.Fecha.Name = "Fecha"; this.Fecha.Visible = false;
            this.Vigencia.Name = "Vigencia"; this.Vigencia.Visible = false;
            this.Vendedor.Name = "Vendedor"; this.Vendedor.Visible = false;
            this.ClienteNombre.Name = "ClienteNombre"; this.ClienteNombre.Visible = false;
            this.ClienteDireccion.Name = "ClienteDireccion"; this.ClienteDireccion.Visible = false;
            this.ClienteTelefono.Name = "ClienteTelefono"; this.ClienteTelefono.Visible = false;
            this.ClienteCorreo.Name = "ClienteCorreo"; this.ClienteCorreo.Visible = false;
            this.Subtotal.Name = "Subtotal"; this.Subtotal.Type = typeof(decimal); this.Subtotal.ValueInfo = "0"; this.Subtotal.Visible = false;
            this.Descuento.Name = "Descuento"; this.Descuento.Type = typeof(decimal); this.Descuento.ValueInfo = "0"; this.Descuento.Visible = false;
            this.Impuestos.Name = "Impuestos"; this.Impuestos.Type = typeof(decimal); this.Impuestos.ValueInfo = "0"; this.Impuestos.Visible = false;
            this.ImpuestosDesglose.Name = "ImpuestosDesglose"; this.ImpuestosDesglose.Type = typeof(string); this.ImpuestosDesglose.ValueInfo = ""; this.ImpuestosDesglose.Visible = false;
            this.Total.Name = "Total"; this.Total.Type = typeof(decimal); this.Total.ValueInfo = "0"; this.Total.Visible = false;
            this.Observaciones.Name = "Observaciones"; this.Observaciones.Visible = false;
            this.MensajeAgradecimiento.Name = "MensajeAgradecimiento"; this.MensajeAgradecimiento.Visible = false;

            this.Bands.AddRange(new DevExpress.XtraReports.UI.Band[] {
                this.topMarginBand1, this.reportHeaderBand1, this.pageHeaderBand1, this.detailBand1,
                this.groupFooterBand1, this.pageFooterBand1, this.bottomMarginBand1});
            this.Font = new DevExpress.Drawing.DXFont("Segoe UI", 9f);
            this.Margins = new DevExpress.Drawing.DXMargins(35, 35, 20, 20);
            this.PageHeight = 1100;
            this.PageWidth = 850;
            this.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Letter;
            this.Parameters.AddRange(new DevExpress.XtraReports.Parameters.Parameter[] {
                this.id_cotizacion, this.EmpresaNombre, this.EmpresaDireccion, this.EmpresaTelefono,
                this.EmpresaCorreo, this.Folio, this.Fecha, this.Vigencia, this.Vendedor, this.ClienteNombre,
                this.ClienteDireccion, this.ClienteTelefono, this.ClienteCorreo, this.Subtotal,
                this.Descuento, this.Impuestos, this.ImpuestosDesglose, this.Total, this.Observaciones, this.MensajeAgradecimiento});
            this.Version = "25.2";

            ((System.ComponentModel.ISupportInitialize)(this.xrTableHeader)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTableDetail)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
        }

        private static DevExpress.XtraReports.UI.XRTableCell CrearCeldaDetalle(
            string expression,
            DevExpress.XtraPrinting.TextAlignment alignment,
            double weight,
            string format = "")
        {
            var cell = new DevExpress.XtraReports.UI.XRTableCell
            {
                Weight = weight,
                TextAlignment = alignment,
                Padding = new DevExpress.XtraPrinting.PaddingInfo(3, 3, 0, 0, 96f)
            };
            cell.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", expression));
            if (!string.IsNullOrWhiteSpace(format))
            {
                cell.TextFormatString = format;
            }

            return cell;
        }
    }
}
