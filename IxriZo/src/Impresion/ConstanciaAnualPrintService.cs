/*
 * Reads one employee's record and a year's payroll detail from SQL Server, lays that data out as a
 * DevExpress report, and then either previews the report or exports it to PDF. Both public methods
 * run the same steps in order: LeerDatos fills a private data holder, CrearReporte builds the
 * report from it, and the output step runs last. The layout moves down the page with a running Y
 * position: company header, title, employee block, perceptions table, deductions table, then
 * totals. Each piece is placed under the measured height of the one before it. The totals are
 * summed while the rows are read and are not recomputed from the tables.
 */
using System.Drawing;
using System.Drawing.Printing;
using DevExpress.Drawing.Printing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Impresion;

/// <summary>
/// Imprime la constancia anual: percepciones gravado/exento y deducciones del ejercicio.
/// </summary>
public sealed class ConstanciaAnualPrintService
{
    public void ImprimirConstancia(int idEmpleado, int ejercicio)
    {
        // An unknown employee throws here, before any report is built, so no preview opens.
        var datos = LeerDatos(idEmpleado, ejercicio);
        // The report is disposed when the method exits, after ShowPreviewDialog returns.
        using var reporte = CrearReporte(datos);
        var pt = new ReportPrintTool(reporte, false);
        pt.ShowPreviewDialog();
    }

    /// <summary>Exporta la constancia a PDF en la ruta indicada y devuelve los bytes.</summary>
    public byte[] ExportarConstanciaPdf(int idEmpleado, int ejercicio, string rutaPdf)
    {
        var datos = LeerDatos(idEmpleado, ejercicio);
        using var reporte = CrearReporte(datos);

        // This makes sure the target folder exists so the export does not fail on a missing
        // directory. If the path has no directory part (for example a bare "constancia.pdf"), or
        // is a root path, GetDirectoryName yields "" or null and the temp folder is created
        // instead.
        Directory.CreateDirectory(Path.GetDirectoryName(rutaPdf) is { Length: > 0 } dir ? dir : Path.GetTempPath());
        reporte.ExportToPdf(rutaPdf);
        // The bytes are read back from the written file, so the PDF stays on disk and the caller
        // gets the same content.
        return File.ReadAllBytes(rutaPdf);
    }

    private static ConstanciaData LeerDatos(int idEmpleado, int ejercicio)
    {
        // Both queries share this one connection. The first reader is disposed at the end of its
        // using block before the second command runs, because a connection allows only one open
        // reader at a time unless MARS is enabled.
        using var cn = SqlConnectionFactory.OpenNew();

        var data = new ConstanciaData { Ejercicio = ejercicio };
        using (var cmd = new SqlCommand(@"
                SELECT Nombre, Apellidos, RFC, CURP, NSS, Puesto FROM dbo.Empleados WHERE IdEmpleado=@e", cn))
        {
            cmd.Parameters.AddWithValue("@e", idEmpleado);
            using var r = cmd.ExecuteReader();
            // A missing employee raises InvalidOperationException, which stops both printing and
            // export.
            if (!r.Read()) throw new InvalidOperationException("Empleado no encontrado.");
            // A DBNull column converts to "" through ToString, and Trim removes the leftover
            // space. For example, null Apellidos with Nombre "X" gives "X".
            data.EmpleadoNombre = $"{r["Nombre"]} {r["Apellidos"]}".Trim();
            data.EmpleadoRfc = r["RFC"] != DBNull.Value ? r["RFC"].ToString() ?? "" : "";
            data.EmpleadoCurp = r["CURP"] != DBNull.Value ? r["CURP"].ToString() ?? "" : "";
            data.EmpleadoNss = r["NSS"] != DBNull.Value ? r["NSS"].ToString() ?? "" : "";
            data.EmpleadoPuesto = r["Puesto"] != DBNull.Value ? r["Puesto"].ToString() ?? "" : "";
        }

        // Amounts are summed per concept name and EsPercepcion flag for receipts whose period
        // payment date falls in the year. ISNULL turns an all-null sum into 0. Because grouping is
        // by name, two concept ids with the same name merge into one row. Sorting EsPercepcion
        // DESC lists perceptions first, then orders alphabetically.
        using (var cmd = new SqlCommand(@"
                SELECT c.Nombre AS Concepto, c.EsPercepcion,
                       ISNULL(SUM(d.ImporteGravado),0) AS Gravado, ISNULL(SUM(d.ImporteExento),0) AS Exento,
                       ISNULL(SUM(d.Importe),0) AS Importe
                FROM dbo.NominaReciboDetalle d
                JOIN dbo.NominaConceptos c ON c.IdConcepto = d.IdConcepto
                JOIN dbo.NominaRecibos r ON r.IdRecibo = d.IdRecibo
                JOIN dbo.NominaPeriodos p ON p.IdPeriodo = r.IdPeriodo
                WHERE r.IdEmpleado=@e AND YEAR(p.FechaPago)=@a
                GROUP BY c.Nombre, c.EsPercepcion
                ORDER BY c.EsPercepcion DESC, c.Nombre", cn))
        {
            cmd.Parameters.AddWithValue("@e", idEmpleado);
            cmd.Parameters.AddWithValue("@a", ejercicio);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // This flag decides which list the row goes to and which totals it feeds.
                bool esPercepcion = Convert.ToBoolean(r["EsPercepcion"]);
                if (esPercepcion)
                {
                    decimal g = Convert.ToDecimal(r["Gravado"]);
                    decimal e = Convert.ToDecimal(r["Exento"]);
                    data.Percepciones.Add((r["Concepto"]?.ToString() ?? "", g, e));
                    // These running totals are what the totals label prints.
                    data.TotalGravado += g;
                    data.TotalExento += e;
                }
                else
                {
                    decimal impt = Convert.ToDecimal(r["Importe"]);
                    data.Deducciones.Add((r["Concepto"]?.ToString() ?? "", impt));
                    // A deduction counts toward ISR withheld when its name contains "ISR",
                    // ignoring case. For example, "ISR" at 1,200 plus "Ajuste isr" at 50 gives
                    // 1,250. Other deductions are listed but not summed.
                    if (r["Concepto"]?.ToString()?.Contains("ISR", StringComparison.OrdinalIgnoreCase) == true)
                        data.TotalIsrRetenido += impt;
                }
            }
        }
        return data;
    }

    private static XtraReport CrearReporte(ConstanciaData data)
    {
        // DisplayName combines the employee name and the year.
        var report = new XtraReport
        {
            DisplayName = $"ConstanciaAnual_{data.EmpleadoNombre}_{data.Ejercicio}",
            PaperKind = DXPaperKind.A4,
            Margins = new Margins(35, 35, 30, 30)
        };

        // All content goes into this single detail band. The starting height of 700 is only a
        // minimum and is raised at the end to fit the content.
        var detail = new DetailBand { HeightF = 700 };
        report.Bands.Add(detail);

        // ── Encabezado: datos del patrón (RFC y domicilio) ───────────────
        var empresa = ObtenerEmpresa();
        // The returned value is 0 when there is no company data, so the title then starts at the
        // top.
        float y = EncabezadoEmpresa(detail, empresa, 0);

        var lblTitulo = new XRLabel
        {
            BoundsF = new RectangleF(0, y, 520, 28),
            Text = "CONSTANCIA DE PERCEPCIONES Y RETENCIONES",
            Font = new Font("Segoe UI", 12, FontStyle.Bold)
        };
        detail.Controls.Add(lblTitulo);

        var lblEjercicio = new XRLabel
        {
            BoundsF = new RectangleF(0, y + 30, 400, 20),
            Text = $"Ejercicio: {data.Ejercicio}",
            Font = new Font("Segoe UI", 9, FontStyle.Bold)
        };
        detail.Controls.Add(lblEjercicio);

        var lblEmp = new XRLabel
        {
            BoundsF = new RectangleF(0, y + 58, 700, 60),
            Multiline = true,
            Font = new DevExpress.Drawing.DXFont("Segoe UI", 8.8f),
            Text = $"Nombre: {data.EmpleadoNombre}\n" +
                   $"RFC: {data.EmpleadoRfc}    CURP: {data.EmpleadoCurp}    NSS: {data.EmpleadoNss}\n" +
                   $"Puesto: {data.EmpleadoPuesto}"
        };
        detail.Controls.Add(lblEmp);

        // The 128 offset is the employee block's top at 58, plus its 60-unit height, plus a
        // 10-unit gap.
        float y2 = y + 128;
        var lblPerc = new XRLabel
        {
            BoundsF = new RectangleF(0, y2, 700, 20),
            Text = "PERCEPCIONES DEL EJERCICIO (acumulado)",
            Font = new Font("Segoe UI", 10, FontStyle.Bold)
        };
        detail.Controls.Add(lblPerc);
        y2 += 24;

        // Each table is sized by AdjustSize before it is returned, so its HeightF is already valid
        // for placing the next element.
        var tablaPerc = CrearTablaPercepciones(data.Percepciones);
        tablaPerc.LocationFloat = new DevExpress.Utils.PointFloat(0, y2);
        detail.Controls.Add(tablaPerc);
        y2 += tablaPerc.HeightF + 16;

        var lblDed = new XRLabel
        {
            BoundsF = new RectangleF(0, y2, 700, 20),
            Text = "DEDUCCIONES DEL EJERCICIO (acumulado)",
            Font = new Font("Segoe UI", 10, FontStyle.Bold)
        };
        detail.Controls.Add(lblDed);
        y2 += 24;

        var tablaDed = CrearTablaDeducciones(data.Deducciones);
        tablaDed.LocationFloat = new DevExpress.Utils.PointFloat(0, y2);
        detail.Controls.Add(tablaDed);
        y2 += tablaDed.HeightF + 20;

        // The height of 66 fits three 20-unit lines plus 6.
        var lblTot = new XRLabel
        {
            BoundsF = new RectangleF(0, y2, 400, 20f * 3 + 6),
            Multiline = true,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Text = $"Total percepciones gravadas: {data.TotalGravado:N2}\n" +
                   $"Total percepciones exentas:  {data.TotalExento:N2}\n" +
                   $"Total ISR retenido:          {data.TotalIsrRetenido:N2}"
        };
        detail.Controls.Add(lblTot);

        // The band grows to fit the content. For example, y2 = 650 with the 66-unit totals label
        // gives 650 + 66 + 24 = 740.
        detail.HeightF = Math.Max(700, y2 + lblTot.HeightF + 24);

        ParametrosEmpresa.Aplicar(report, empresa);
        FirmaReporte.Asegurar(report);
        return report;
    }

    /// <summary>
    /// Any exception while building the company identity is logged and turned into null, so the
    /// constancia still prints, just without the employer header.
    /// </summary>
    private static Configuracion.EmpresaIdentidad? ObtenerEmpresa()
    {
        try { return new Configuracion.EmpresaIdentidad(); }
        catch (Exception ex)
        {
            AppLogger.Error("[ConstanciaAnualPrintService] No se pudo leer la identidad de la empresa; la constancia sale sin los datos del retenedor.", ex);
            return null;
        }
    }

    /// <summary>
    /// Coloca los datos del patrón (razón social, RFC, dirección, teléfono)
    /// como encabezado de la constancia y devuelve la siguiente posición Y.
    /// </summary>
    private static float EncabezadoEmpresa(DetailBand detail, Configuracion.EmpresaIdentidad? empresa, float y)
    {
        // Blank text adds no label and takes no space. Line height is 20 for font sizes of 10 or
        // more, otherwise 16.
        float Linea(string texto, float yy, bool negrita, float tam)
        {
            if (string.IsNullOrWhiteSpace(texto)) return yy;
            float alto = tam >= 10 ? 20f : 16f;
            detail.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0, yy, 700, alto),
                Text = texto.Trim(),
                Font = new Font("Segoe UI", tam, negrita ? FontStyle.Bold : FontStyle.Regular)
            });
            return yy + alto;
        }

        if (empresa is null) return y;
        float inicio = y;
        y = Linea(empresa.RazonSocial, y, true, 11f);
        // The prefix is added only when a value exists, so an empty RFC or phone is skipped
        // entirely instead of printing a bare label.
        y = Linea(string.IsNullOrWhiteSpace(empresa.RFC) ? "" : "RFC: " + empresa.RFC, y, false, 8.5f);
        y = Linea(empresa.Direccion, y, false, 8.5f);
        y = Linea(string.IsNullOrWhiteSpace(empresa.Telefono) ? "" : "Tel: " + empresa.Telefono, y, false, 8.5f);
        // The 10-unit gap is added only if at least one line was written. For example, with only a
        // name and an RFC: 0 → 20 → 36, then 46.
        return y > inicio ? y + 10f : y;
    }

    private static XRTable CrearTablaPercepciones(List<(string Concepto, decimal Gravado, decimal Exento)> percepciones)
    {
        var tbl = new XRTable
        {
            WidthF = 500,
            Borders = DevExpress.XtraPrinting.BorderSide.All,
            Font = new DevExpress.Drawing.DXFont("Segoe UI", 8)
        };
        // Fila header
        var hdr = new XRTableRow { BackColor = Color.Gainsboro, Font = new Font("Segoe UI", 8, FontStyle.Bold) };
        // The column widths 280 + 110 + 110 add up to the table width of 500.
        hdr.Cells.Add(Celda("Concepto", 280, DevExpress.XtraPrinting.TextAlignment.MiddleLeft));
        hdr.Cells.Add(Celda("Gravado", 110, DevExpress.XtraPrinting.TextAlignment.MiddleRight));
        hdr.Cells.Add(Celda("Exento", 110, DevExpress.XtraPrinting.TextAlignment.MiddleRight));
        tbl.Rows.Add(hdr);

        foreach (var (concepto, gravado, exento) in percepciones)
        {
            var row = new XRTableRow();
            row.Cells.Add(Celda(concepto, 280, DevExpress.XtraPrinting.TextAlignment.MiddleLeft));
            row.Cells.Add(Celda($"{gravado:N2}", 110, DevExpress.XtraPrinting.TextAlignment.MiddleRight));
            row.Cells.Add(Celda($"{exento:N2}", 110, DevExpress.XtraPrinting.TextAlignment.MiddleRight));
            tbl.Rows.Add(row);
        }

        // An empty list gets one placeholder cell that spans the full 500 width.
        if (percepciones.Count == 0)
        {
            var row = new XRTableRow();
            row.Cells.Add(Celda("(sin percepciones en el ejercicio)", 500, DevExpress.XtraPrinting.TextAlignment.MiddleLeft));
            tbl.Rows.Add(row);
        }

        // AdjustSize sets the table height from its rows, and the caller reads that height for the
        // layout.
        tbl.AdjustSize();
        return tbl;
    }

    private static XRTable CrearTablaDeducciones(List<(string Concepto, decimal Importe)> deducciones)
    {
        var tbl = new XRTable
        {
            WidthF = 500,
            Borders = DevExpress.XtraPrinting.BorderSide.All,
            Font = new DevExpress.Drawing.DXFont("Segoe UI", 8)
        };
        var hdr = new XRTableRow { BackColor = Color.Gainsboro, Font = new Font("Segoe UI", 8, FontStyle.Bold) };
        // The column widths 390 + 110 add up to the table width of 500.
        hdr.Cells.Add(Celda("Concepto", 390, DevExpress.XtraPrinting.TextAlignment.MiddleLeft));
        hdr.Cells.Add(Celda("Importe", 110, DevExpress.XtraPrinting.TextAlignment.MiddleRight));
        tbl.Rows.Add(hdr);

        foreach (var (concepto, importe) in deducciones)
        {
            var row = new XRTableRow();
            row.Cells.Add(Celda(concepto, 390, DevExpress.XtraPrinting.TextAlignment.MiddleLeft));
            row.Cells.Add(Celda($"{importe:N2}", 110, DevExpress.XtraPrinting.TextAlignment.MiddleRight));
            tbl.Rows.Add(row);
        }
        if (deducciones.Count == 0)
        {
            var row = new XRTableRow();
            row.Cells.Add(Celda("(sin deducciones en el ejercicio)", 500, DevExpress.XtraPrinting.TextAlignment.MiddleLeft));
            tbl.Rows.Add(row);
        }

        tbl.AdjustSize();
        return tbl;
    }

    private static XRTableCell Celda(string texto, float ancho, DevExpress.XtraPrinting.TextAlignment align = DevExpress.XtraPrinting.TextAlignment.MiddleLeft)
    {
        // The padding is 3 units left and right and 2 units top and bottom, at 96 dpi.
        return new XRTableCell
        {
            Text = texto,
            WidthF = ancho,
            TextAlignment = align,
            Padding = new PaddingInfo(3, 3, 2, 2, 96)
        };
    }

    /// <summary>
    /// LeerDatos fills this holder and CrearReporte only reads it. The totals are kept in step with
    /// the lists as each row is added.
    /// </summary>
    private sealed class ConstanciaData
    {
        public int Ejercicio { get; set; }
        public string EmpleadoNombre { get; set; } = "";
        public string EmpleadoRfc { get; set; } = "";
        public string EmpleadoCurp { get; set; } = "";
        public string EmpleadoNss { get; set; } = "";
        public string EmpleadoPuesto { get; set; } = "";
        public decimal TotalGravado { get; set; }
        public decimal TotalExento { get; set; }
        public decimal TotalIsrRetenido { get; set; }
        public List<(string Concepto, decimal Gravado, decimal Exento)> Percepciones { get; set; } = new();
        public List<(string Concepto, decimal Importe)> Deducciones { get; set; } = new();
    }
}
