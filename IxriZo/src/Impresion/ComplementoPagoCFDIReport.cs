/*
 * Builds a fixed A4 layout for a CFDI 4.0 payment complement. It stacks labels, a documents table,
 * a stamp block, a QR code and its text down a single detail band. Only the title, the table
 * caption and the table header carry fixed text. The other labels, the QR code and the table body
 * start empty here.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraReports.UI;

namespace IxriZo.Impresion;

public sealed class ComplementoPagoCFDIReport : XtraReport
{
    public ComplementoPagoCFDIReport()
    {
        DisplayName = "ComplementoPagoCFDI";
        // The margins are 35 on the left and right and 30 on the top and bottom.
        PaperKind = DXPaperKind.A4;
        Margins = new Margins(35, 35, 30, 30);

        // The band's 1020 height covers the lowest fixed control, the QR text, which ends at 960.
        var detail = new DetailBand { HeightF = 1020f };
        Bands.Add(detail);

        XRLabel titulo = new()
        {
            Name = "lblTitulo",
            BoundsF = new RectangleF(0, 0, 520, 28),
            Text = "COMPLEMENTO DE PAGO CFDI 4.0 (PAGO 2.0)",
            Font = new Font("Segoe UI", 13, FontStyle.Bold)
        };
        detail.Controls.Add(titulo);

        // Each block starts a few units below the previous one: comprobante 30–50, emisor 58–130,
        // receptor 136–226, payment data 232–358.
        XRLabel comprobante = new()
        {
            Name = "lblComprobante",
            BoundsF = new RectangleF(0, 30, 700, 20),
            Font = new Font("Segoe UI", 9, FontStyle.Bold)
        };
        detail.Controls.Add(comprobante);

        XRLabel emisor = new()
        {
            Name = "lblEmisor",
            BoundsF = new RectangleF(0, 58, 700, 72),
            Font = new Font("Segoe UI", 8.8f),
            Multiline = true
        };
        detail.Controls.Add(emisor);

        XRLabel receptor = new()
        {
            Name = "lblReceptor",
            BoundsF = new RectangleF(0, 136, 700, 90),
            Font = new Font("Segoe UI", 8.8f),
            Multiline = true
        };
        detail.Controls.Add(receptor);

        XRLabel datosPago = new()
        {
            Name = "lblDatosPago",
            BoundsF = new RectangleF(0, 232, 700, 126),
            Font = new Font("Segoe UI", 8.8f),
            Multiline = true
        };
        detail.Controls.Add(datosPago);

        XRLabel tablaDocs = new()
        {
            Name = "lblTablaDocumentos",
            BoundsF = new RectangleF(0, 364, 700, 22),
            Text = "DOCUMENTOS RELACIONADOS",
            Font = new Font("Segoe UI", 10, FontStyle.Bold)
        };
        detail.Controls.Add(tablaDocs);

        // The table holds only its header row here. Its 28 height is that single row.
        XRTable tabla = new()
        {
            Name = "tblDocumentos",
            BoundsF = new RectangleF(0, 392, 700, 28),
            Borders = BorderSide.All,
            Font = new Font("Segoe UI", 8)
        };

        XRTableRow header = new()
        {
            Name = "rowHeaderDocumentos",
            BackColor = Color.Gainsboro,
            Font = new Font("Segoe UI", 8, FontStyle.Bold)
        };
        // The seven column widths add up to 700, matching the table width: 90+240+45+55+90+90+90.
        header.Cells.Add(new XRTableCell { Text = "Factura", WidthF = 90 });
        header.Cells.Add(new XRTableCell { Text = "UUID Factura", WidthF = 240 });
        header.Cells.Add(new XRTableCell { Text = "Parc.", WidthF = 45 });
        header.Cells.Add(new XRTableCell { Text = "Moneda", WidthF = 55 });
        header.Cells.Add(new XRTableCell { Text = "Saldo Ant.", WidthF = 90 });
        header.Cells.Add(new XRTableCell { Text = "Pagado", WidthF = 90 });
        header.Cells.Add(new XRTableCell { Text = "Saldo Insoluto", WidthF = 90 });
        tabla.Rows.Add(header);
        detail.Controls.Add(tabla);

        XRLabel timbre = new()
        {
            Name = "lblTimbre",
            BoundsF = new RectangleF(0, 430, 700, 78),
            Font = new Font("Segoe UI", 7.5f),
            Multiline = true
        };
        detail.Controls.Add(timbre);

        // The QR sits below the timbre label at y 514, inside the printable width of 757.
        XRBarCode qr = new()
        {
            Name = "qrSat",
            BoundsF = new RectangleF(0, 514, 200, 200),
            AutoModule = true,
            ShowText = false,
            Symbology = new QRCodeGenerator
            {
                CompactionMode = QRCodeCompactionMode.Byte,
                ErrorCorrectionLevel = QRCodeErrorCorrectionLevel.H
            }
        };
        detail.Controls.Add(qr);

        // CanGrow lets this text extend past its 240 height when the content is longer.
        XRLabel qrTexto = new()
        {
            Name = "lblQrTexto",
            BoundsF = new RectangleF(0, 720, 210, 240),
            Font = new Font("Segoe UI", 7),
            Multiline = true,
            CanGrow = true
        };
        detail.Controls.Add(qrTexto);
    }
}
