/*
 * Prints a payroll receipt by its id from SQL data. The header row is joined with its period and
 * employee, and the detail lines are split into perceptions and deductions. Issuer data comes from
 * the CFDI printed representation, read through the stored SelloSat. An A4 XtraReport is then
 * built in code by stacking labels and tables down one detail band, tracking a running vertical
 * offset. Both public entry points call LeerDatos and then CrearReporte, then either show a
 * preview or export a PDF and return its bytes. Company-identity and parameter failures are logged
 * and skipped, while a missing receipt throws.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Linq;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;

using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Configuracion;
using IxriZo.Fiscal;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Imprime un recibo de nómina leyéndolo de las tablas persistidas
    /// (NominaRecibos + NominaReciboDetalle), no del formulario que se ve en pantalla.
    /// </summary>
    public sealed class NominaReciboPrintService
    {
        /// <summary>
        /// Flattened view of one receipt for layout. String members start empty, and the Emisor*
        /// fields stay empty unless the CFDI reports itself stamped.
        /// </summary>
        private sealed class ReciboPrintData
        {
            public int IdRecibo { get; set; }
            public string Estado { get; set; } = "";
            public string Uuid { get; set; } = "";
            public string SelloSat { get; set; } = "";
            public DateTime? FechaTimbrado { get; set; }
            public decimal TotalPercepciones { get; set; }
            public decimal TotalDeducciones { get; set; }
            public decimal Neto { get; set; }
            public DateTime FechaInicio { get; set; }
            public DateTime FechaFin { get; set; }
            public DateTime FechaPago { get; set; }
            public string EmpleadoNombre { get; set; } = "";
            public string EmpleadoRfc { get; set; } = "";
            public string EmpleadoCurp { get; set; } = "";
            public string EmpleadoNss { get; set; } = "";
            public string EmpleadoPuesto { get; set; } = "";
            public decimal EmpleadoSbc { get; set; }
            public decimal EmpleadoSdi { get; set; }
            public DateTime EmpleadoFechaIngreso { get; set; }
            public string EmisorNombre { get; set; } = "";
            public string EmisorRfc { get; set; } = "";
            public string EmisorRegimen { get; set; } = "";
            public string EmisorLugarExpedicion { get; set; } = "";
            /// <summary>
            /// Filled in the order the detail query returns rows, so each table lists its concepts
            /// alphabetically.
            /// </summary>
            public List<(string Concepto, decimal Gravado, decimal Exento)> Percepciones { get; set; } = new();
            public List<(string Concepto, decimal Importe)> Deducciones { get; set; } = new();
        }

        /// <summary>
        /// Imprime el recibo ya timbrado (o persistido) leyéndolo de SQL, con vista previa.
        /// </summary>
        public void ImprimirRecibo(int idRecibo)
        {
            // LeerDatos runs first, so a missing receipt throws before any report exists. The
            // report is disposed once the preview call returns.
            using (XtraReport report = CrearReporte(LeerDatos(idRecibo)))
            {
                PrintTool tool = new ReportPrintTool(report, false);
                tool.ShowPreviewDialog();
            }
        }

        /// <summary>
        /// Exporta el mismo recibo a PDF y devuelve los bytes de ese archivo.
        /// </summary>
        public byte[] ExportarReciboPdf(int idRecibo, string rutaPdf)
        {
            // Data is read and the layout built exactly as for the preview, so the PDF and the
            // on-screen receipt match.
            using (XtraReport report = CrearReporte(LeerDatos(idRecibo)))
            {
                // GetDirectoryName returns null for a root path and empty for a bare file name. In
                // both cases the temp folder is created instead, but the export still writes to
                // rutaPdf as given.
                Directory.CreateDirectory(Path.GetDirectoryName(rutaPdf) is { Length: > 0 } dir ? dir : Path.GetTempPath());
                report.ExportToPdf(rutaPdf);
                // The exported file is left on disk at rutaPdf; its full contents are read back
                // and returned to the caller.
                return File.ReadAllBytes(rutaPdf);
            }
        }

        // ------------------------------------------------------------------
        // LECTURA
        // ------------------------------------------------------------------

        private static ReciboPrintData LeerDatos(int idRecibo)
        {
            // One connection serves both queries in sequence. The header reader is disposed before
            // the detail command executes, so only one reader is open at a time.
            using (SqlConnection cn = SqlConnectionFactory.OpenNew())
            {
                ReciboPrintData data = new ReciboPrintData();

                const string SqlCab = @"
                SELECT r.IdRecibo, r.Estado, r.UUID, r.SelloSat, r.FechaTimbrado,
                       r.TotalPercepciones, r.TotalDeducciones, r.Neto,
                       p.FechaInicio, p.FechaFin, p.FechaPago,
                       e.Nombre, e.Apellidos, e.RFC, e.CURP, e.NSS, e.Puesto,
                       e.SalarioBaseCotiz, e.SalarioDiarioIntegrado, e.FechaIngreso
                FROM dbo.NominaRecibos r
                JOIN dbo.NominaPeriodos p ON p.IdPeriodo = r.IdPeriodo
                JOIN dbo.Empleados e ON e.IdEmpleado = r.IdEmpleado
                WHERE r.IdRecibo=@r";
                using (SqlCommand cmd = new SqlCommand(SqlCab, cn))
                {
                    cmd.Parameters.AddWithValue("@r", idRecibo);
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        // Zero rows means the id does not exist. An exception is thrown and no
                        // report is built.
                        if (!rd.Read())
                        {
                            throw new InvalidOperationException($"No existe el recibo de nómina {idRecibo}.");
                        }

                        data.IdRecibo = idRecibo;
                        // A DBNull Estado becomes an empty string through ToString, so a null
                        // status prints blank rather than failing.
                        data.Estado = rd["Estado"]?.ToString() ?? "";
                        // An empty Uuid later hides the UUID in the subtitle and suppresses the
                        // whole stamp block at the bottom.
                        data.Uuid = rd["UUID"] == DBNull.Value ? "" : rd["UUID"].ToString() ?? "";
                        data.SelloSat = rd["SelloSat"] == DBNull.Value ? "" : rd["SelloSat"].ToString() ?? "";
                        data.FechaTimbrado = rd["FechaTimbrado"] == DBNull.Value ? null : Convert.ToDateTime(rd["FechaTimbrado"]);
                        // Convert.ToDecimal and Convert.ToDateTime throw on DBNull. These totals,
                        // period dates and employee salary/ingress columns must therefore be
                        // non-null, or the read fails.
                        data.TotalPercepciones = Convert.ToDecimal(rd["TotalPercepciones"]);
                        data.TotalDeducciones = Convert.ToDecimal(rd["TotalDeducciones"]);
                        data.Neto = Convert.ToDecimal(rd["Neto"]);
                        data.FechaInicio = Convert.ToDateTime(rd["FechaInicio"]);
                        data.FechaFin = Convert.ToDateTime(rd["FechaFin"]);
                        data.FechaPago = Convert.ToDateTime(rd["FechaPago"]);
                        // DBNull parts interpolate as empty, and Trim drops the leftover space.
                        // For example, Nombre "Ana" with null Apellidos gives "Ana " and then
                        // "Ana".
                        data.EmpleadoNombre = $"{rd["Nombre"]} {rd["Apellidos"]}".Trim();
                        data.EmpleadoRfc = rd["RFC"] == DBNull.Value ? "" : rd["RFC"].ToString() ?? "";
                        data.EmpleadoCurp = rd["CURP"] == DBNull.Value ? "" : rd["CURP"].ToString() ?? "";
                        data.EmpleadoNss = rd["NSS"] == DBNull.Value ? "" : rd["NSS"].ToString() ?? "";
                        data.EmpleadoPuesto = rd["Puesto"] == DBNull.Value ? "" : rd["Puesto"].ToString() ?? "";
                        data.EmpleadoSbc = Convert.ToDecimal(rd["SalarioBaseCotiz"]);
                        data.EmpleadoSdi = Convert.ToDecimal(rd["SalarioDiarioIntegrado"]);
                        data.EmpleadoFechaIngreso = Convert.ToDateTime(rd["FechaIngreso"]);
                    }
                }

                // Datos del EMISOR desde la representación impresa del CFDI de este recibo.
                CfdiImpreso cfdi = CfdiRepresentacionImpresa.Leer(data.SelloSat);
                // The issuer is taken from the CFDI only when it could be read and is stamped.
                // Otherwise the four Emisor fields stay empty, and the header falls back to the
                // company configuration.
                if (cfdi != null && cfdi.EstaTimbrado)
                {
                    data.EmisorNombre = cfdi.Emisor.Nombre;
                    data.EmisorRfc = cfdi.Emisor.Rfc;
                    data.EmisorRegimen = cfdi.Emisor.RegimenFiscal;
                    data.EmisorLugarExpedicion = cfdi.LugarExpedicion;
                }

                // EsPercepcion DESC puts perception rows before deductions, then sorts by concept
                // name. ISNULL turns missing amounts into 0 so the decimal conversions below never
                // meet DBNull.
                const string SqlDet = @"
                SELECT c.Nombre AS Concepto, c.EsPercepcion,
                       ISNULL(d.ImporteGravado,0) AS ImporteGravado, ISNULL(d.ImporteExento,0) AS ImporteExento,
                       ISNULL(d.Importe,0) AS Importe
                FROM dbo.NominaReciboDetalle d
                JOIN dbo.NominaConceptos c ON c.IdConcepto = d.IdConcepto
                WHERE d.IdRecibo=@r ORDER BY c.EsPercepcion DESC, c.Nombre";
                using (SqlCommand cmd = new SqlCommand(SqlDet, cn))
                {
                    cmd.Parameters.AddWithValue("@r", idRecibo);
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            // The flag alone routes each row. Perceptions keep the taxed/exempt
                            // pair, while deductions keep only Importe.
                            if (Convert.ToBoolean(rd["EsPercepcion"]))
                            {
                                data.Percepciones.Add((
                                    rd["Concepto"]?.ToString() ?? "",
                                    Convert.ToDecimal(rd["ImporteGravado"]),
                                    Convert.ToDecimal(rd["ImporteExento"])));
                            }
                            else
                            {
                                // For deductions, ImporteGravado and ImporteExento are read by the
                                // query but not used.
                                data.Deducciones.Add((
                                    rd["Concepto"]?.ToString() ?? "",
                                    Convert.ToDecimal(rd["Importe"])));
                            }
                        }
                    }
                }

                return data;
            }
        }

        // ------------------------------------------------------------------
        // CONSTRUCCIÓN DEL REPORTE
        // ------------------------------------------------------------------

        private static XtraReport CrearReporte(ReciboPrintData data)
        {
            // DisplayName carries the receipt id, which gives the document a distinct name per
            // receipt.
            XtraReport report = new XtraReport
            {
                DisplayName = $"ReciboNomina_{data.IdRecibo}",
                PaperKind = DXPaperKind.A4,
                Margins = new DevExpress.Drawing.DXMargins(35, 35, 30, 30),
            };

            // All content is placed in a single detail band with absolute positions. Its height
            // starts at 1000 and is enlarged at the end if the content runs lower.
            DetailBand detail = new DetailBand { HeightF = 1000 };
            report.Bands.Add(detail);

            // El EMISOR se muestra arriba, antes del resto: primero el del CFDI y,
            // si falta, el de la configuración de la empresa.
            IxriZo.Configuracion.EmpresaIdentidad empresa = ObtenerEmpresa();
            // Returns the offset just below the issuer header, or 0 when no header line had text.
            float y = EncabezadoEmpresa(detail, data, empresa, 0);

            XRLabel lblTitulo = new XRLabel
            {
                BoundsF = new RectangleF(0, y, 520, 28),
                Text = "RECIBO DE NÓMINA",
                Font = new DXFont("Segoe UI", 13, DXFontStyle.Bold),
            };
            detail.Controls.Add(lblTitulo);

            XRLabel lblSub = new XRLabel
            {
                BoundsF = new RectangleF(0, y + 30, 700, 20),
                Text = $"Recibo #{data.IdRecibo}    Estado: {data.Estado}" + (string.IsNullOrWhiteSpace(data.Uuid) ? "" : $"    UUID: {data.Uuid}"),
                Font = new DXFont("Segoe UI", 9, DXFontStyle.Bold),
            };
            detail.Controls.Add(lblSub);

            // The subtitle spans y+30 to y+50, so y+58 leaves an 8-unit gap before the employee
            // block.
            float yy = y + 58;
            // Each block returns the next free offset, so the sections stack without overlapping
            // whatever their line count.
            yy = AgregarSeccionBloque(detail, "EMPLEADO", yy, new[]
            {
                $"Nombre: {data.EmpleadoNombre}",
                $"RFC: {data.EmpleadoRfc}    CURP: {data.EmpleadoCurp}    NSS: {data.EmpleadoNss}",
                $"Puesto: {data.EmpleadoPuesto}    Fecha de ingreso: {data.EmpleadoFechaIngreso:yyyy-MM-dd}",
                $"SBC: {data.EmpleadoSbc:N2}    Salario diario integrado: {data.EmpleadoSdi:N2}",
            });

            yy = AgregarSeccionBloque(detail, "PERÍODO", yy, new[]
            {
                $"Del {data.FechaInicio:yyyy-MM-dd} al {data.FechaFin:yyyy-MM-dd}    Fecha de pago: {data.FechaPago:yyyy-MM-dd}",
            });

            // The heading sits 6 below the previous block and is 20 tall. Advancing by 30 places
            // the table 4 below the heading.
            XRLabel lblP = new XRLabel
            {
                BoundsF = new RectangleF(0, yy + 6, 700, 20),
                Text = "PERCEPCIONES",
                Font = new DXFont("Segoe UI", 10, DXFontStyle.Bold),
            };
            detail.Controls.Add(lblP);
            yy += 30;

            XRTable tPer = CrearTablaPercepciones(data.Percepciones);
            tPer.LocationFloat = new DevExpress.Utils.PointFloat(0, yy);
            detail.Controls.Add(tPer);
            // HeightF is read after AdjustSize in the table builder, so it reflects the actual
            // number of rows.
            yy += tPer.HeightF + 16;

            XRLabel lblD = new XRLabel
            {
                BoundsF = new RectangleF(0, yy, 700, 20),
                Text = "DEDUCCIONES",
                Font = new DXFont("Segoe UI", 10, DXFontStyle.Bold),
            };
            detail.Controls.Add(lblD);
            yy += 24;

            XRTable tDed = CrearTablaDeducciones(data.Deducciones);
            tDed.LocationFloat = new DevExpress.Utils.PointFloat(0, yy);
            detail.Controls.Add(tDed);
            yy += tDed.HeightF + 20;

            // Totals come from the stored header values, not from summing the detail rows, so they
            // print as persisted even if the lines disagree.
            XRLabel lblT = new XRLabel
            {
                BoundsF = new RectangleF(0, yy, 400, 66),
                Multiline = true,
                Font = new DXFont("Segoe UI", 10, DXFontStyle.Bold),
                Text =
                    $"Total percepciones:  {data.TotalPercepciones:N2}\n" +
                    $"Total deducciones:   {data.TotalDeducciones:N2}\n" +
                    $"NETO A PAGAR:        {data.Neto:N2}",
            };
            detail.Controls.Add(lblT);
            yy += lblT.HeightF + 16;

            // The stamp block appears only for receipts with a UUID. Unstamped receipts end at the
            // totals.
            if (!string.IsNullOrWhiteSpace(data.Uuid))
            {
                XRLabel lblF = new XRLabel
                {
                    BoundsF = new RectangleF(0, yy, 700, 60),
                    Multiline = true,
                    Font = new DXFont("Segoe UI", 7.5f),
                    Text =
                        $"UUID: {data.Uuid}\n" +
                        $"Fecha de timbrado: {(data.FechaTimbrado.HasValue ? data.FechaTimbrado.Value.ToString("yyyy-MM-dd HH:mm:ss") : "")}\n" +
                        $"Sello SAT: {Acortar(data.SelloSat)}",
                };
                detail.Controls.Add(lblF);
                // Unlike the earlier sections, no gap is added here; the final 24-unit margin is
                // added when sizing the band.
                yy += lblF.HeightF;
            }

            // The band is never shorter than 1000. For example, content ending at yy = 1100 gives
            // a height of 1124.
            detail.HeightF = System.Math.Max(1000, yy + 24);
            // Parameters are applied after the layout, so issuer values from the CFDI override the
            // company defaults.
            AplicarParametrosEmpresa(report, data, empresa);
            FirmaReporte.Asegurar(report);
            return report;
        }

        /// <summary>
        /// A failure constructing the company identity yields null. Every later use goes through ?.
        /// or is passed on as null, so the receipt still prints without the employer data.
        /// </summary>
        private static IxriZo.Configuracion.EmpresaIdentidad ObtenerEmpresa()
        {
            try { return new IxriZo.Configuracion.EmpresaIdentidad(); }
            catch (Exception ex)
            {
                // No bloquear la impresión por esto; el recibo se sigue generando y
                // basta con dejar el aviso en el log.
                AppLogger.Error("[NominaReciboPrintService] No se pudo leer la identidad de la empresa; " +
                    "el recibo sale sin los datos del patrón.", ex);
                return null;
            }
        }

        private static float EncabezadoEmpresa(DetailBand detail, ReciboPrintData data, IxriZo.Configuracion.EmpresaIdentidad empresa, float y)
        {
            // Blank text adds no label and consumes no space. Sizes of 10 or more get a 20-unit
            // row, and smaller sizes get 16.
            float Linea(string texto, float yy, bool negrita, float tam)
            {
                if (string.IsNullOrWhiteSpace(texto)) return yy;
                float alto = tam >= 10 ? 20 : 16;
                detail.Controls.Add(new XRLabel
                {
                    BoundsF = new RectangleF(0, yy, 700, alto),
                    Text = texto.Trim(),
                    Font = new DXFont("Segoe UI", tam, negrita ? DXFontStyle.Bold : DXFontStyle.Regular),
                });
                return yy + alto;
            }

            // Name and RFC prefer the CFDI issuer. Address and phone exist only in the
            // configuration, so they print only when an identity was loaded.
            string nombre = Preferir(data.EmisorNombre, empresa?.RazonSocial);
            string rfc    = Preferir(data.EmisorRfc, empresa?.RFC);
            string dir    = empresa?.Direccion ?? "";
            string tel    = empresa?.Telefono ?? "";

            float inicio = y;
            y = Linea(nombre, y, true, 11f);
            y = Linea(string.IsNullOrWhiteSpace(rfc) ? "" : "RFC: " + rfc, y, false, 8.5f);
            y = Linea(dir, y, false, 8.5f);
            y = Linea(string.IsNullOrWhiteSpace(tel) ? "" : "Tel: " + tel, y, false, 8.5f);
            // A 10-unit gap follows the header only if something printed. For example, a name (20)
            // plus an RFC line (16) starting at 0 returns 46.
            return y > inicio ? y + 10f : y;
        }

        /// <summary>
        /// Returns a trimmed value and never null. For example, ("  ", " ABC ") gives "ABC", and
        /// (null, null) gives "".
        /// </summary>
        private static string Preferir(string delComprobante, string deConfiguracion)
        {
            // El emisor del recibo timbrado manda; la configuración de Empresa sólo
            // apoya cuando el comprobante no trae el dato.
            if (string.IsNullOrWhiteSpace(delComprobante)) return (deConfiguracion ?? "").Trim();
            return delComprobante.Trim();
        }

        /// <summary>
        /// Order matters here: the configuration values go in first, then any non-blank issuer
        /// value overwrites the matching parameter.
        /// </summary>
        private static void AplicarParametrosEmpresa(XtraReport report, ReciboPrintData data, IxriZo.Configuracion.EmpresaIdentidad empresa)
        {
            // 1) Parámetros de la empresa en el reporte.
            ParametrosEmpresa.Aplicar(report, empresa);

            // 2) Encima, los parámetros existentes adoptan el valor del EMISOR de la
            //    nómina; si no hay valor no se toca el del diseño.
            FijarSiHayDato(report, "EmpresaRazonSocial", data.EmisorNombre);
            FijarSiHayDato(report, "EmpresaRFC", data.EmisorRfc);
            FijarSiHayDato(report, "EmpresaRegimenFiscal", data.EmisorRegimen);
            FijarSiHayDato(report, "EmpresaLugarExpedicion", data.EmisorLugarExpedicion);
        }

        /// <summary>
        /// Blank values leave the design's parameter untouched. The name match ignores case, and a
        /// report without that parameter is skipped silently. Errors are logged so printing
        /// continues.
        /// </summary>
        private static void FijarSiHayDato(XtraReport report, string nombre, string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return;
            try
            {
                DevExpress.XtraReports.Parameters.Parameter p = report.Parameters.Cast<DevExpress.XtraReports.Parameters.Parameter>()
                    .FirstOrDefault(x => string.Equals(x.Name, nombre, StringComparison.OrdinalIgnoreCase));
                if (p == null) return;
                // Hiding the parameter keeps it out of the preview's parameter panel, since its
                // value is already fixed here.
                p.Visible = false;
                p.Value = ReportParamGuard.ValorSeguro(p, valor.Trim());
            }
            catch (Exception ex)
            {
                AppLogger.Error("[NominaReciboPrintService] No se pudo fijar el parámetro '" + nombre + "'.", ex);
            }
        }

        /// <summary>
        /// Draws a bold 20-high title, then one multiline label 18 units per line (at least one
        /// line). Returns the next offset plus an 8-unit gap. For example, 4 lines starting at y =
        /// 100 return 100 + 20 + 72 + 8 = 200.
        /// </summary>
        private static float AgregarSeccionBloque(DetailBand detail, string titulo, float y, IEnumerable<string> lineas)
        {
            XRLabel lbl = new XRLabel
            {
                BoundsF = new RectangleF(0, y, 700, 20),
                Text = titulo,
                Font = new DXFont("Segoe UI", 10, DXFontStyle.Bold),
            };
            detail.Controls.Add(lbl);
            y += 20;

            // The lines are enumerated twice, here and in Count, so callers pass arrays rather
            // than one-shot sequences.
            string texto = string.Join("\n", lineas);
            XRLabel l = new XRLabel
            {
                BoundsF = new RectangleF(0, y, 700, 18f * System.Math.Max(1, lineas.Count())),
                Multiline = true,
                Font = new DXFont("Segoe UI", 8.8f),
                Text = texto,
            };
            detail.Controls.Add(l);
            return y + l.HeightF + 8f;
        }

        /// <summary>
        /// Column widths 280 + 110 + 110 add up to the table's 500, so the header and data rows
        /// align.
        /// </summary>
        private static XRTable CrearTablaPercepciones(List<(string Concepto, decimal Gravado, decimal Exento)> percepciones)
        {
            XRTable t = new XRTable
            {
                WidthF = 500,
                Borders = BorderSide.All,
                Font = new DXFont("Segoe UI", 8),
            };

            XRTableRow hdr = new XRTableRow { BackColor = Color.Gainsboro, Font = new DXFont("Segoe UI", 8, DXFontStyle.Bold) };
            hdr.Cells.Add(Celda("Concepto", 280, TextAlignment.MiddleLeft));
            hdr.Cells.Add(Celda("Gravado", 110, TextAlignment.MiddleRight));
            hdr.Cells.Add(Celda("Exento", 110, TextAlignment.MiddleRight));
            t.Rows.Add(hdr);

            foreach ((string Concepto, decimal Gravado, decimal Exento) p in percepciones)
            {
                XRTableRow r = new XRTableRow();
                r.Cells.Add(Celda(p.Concepto, 280, TextAlignment.MiddleLeft));
                r.Cells.Add(Celda(p.Gravado.ToString("N2"), 110, TextAlignment.MiddleRight));
                r.Cells.Add(Celda(p.Exento.ToString("N2"), 110, TextAlignment.MiddleRight));
                t.Rows.Add(r);
            }
            // With no rows, a single 500-wide cell spans all three columns so the table still has
            // a body below the header.
            if (percepciones.Count == 0)
            {
                XRTableRow r = new XRTableRow();
                r.Cells.Add(Celda("(sin percepciones capturadas)", 500, TextAlignment.MiddleLeft));
                t.Rows.Add(r);
            }

            // AdjustSize fits the table to its rows, so the HeightF that CrearReporte reads
            // afterwards matches the row count.
            t.AdjustSize();
            return t;
        }

        private static XRTable CrearTablaDeducciones(List<(string Concepto, decimal Importe)> deducciones)
        {
            XRTable t = new XRTable
            {
                WidthF = 500,
                Borders = BorderSide.All,
                Font = new DXFont("Segoe UI", 8),
            };

            XRTableRow hdr = new XRTableRow { BackColor = Color.Gainsboro, Font = new DXFont("Segoe UI", 8, DXFontStyle.Bold) };
            // Column widths 390 + 110 also total 500, keeping the deductions table as wide as the
            // perceptions table.
            hdr.Cells.Add(Celda("Concepto", 390, TextAlignment.MiddleLeft));
            hdr.Cells.Add(Celda("Importe", 110, TextAlignment.MiddleRight));
            t.Rows.Add(hdr);

            foreach ((string Concepto, decimal Importe) d in deducciones)
            {
                XRTableRow r = new XRTableRow();
                r.Cells.Add(Celda(d.Concepto, 390, TextAlignment.MiddleLeft));
                r.Cells.Add(Celda(d.Importe.ToString("N2"), 110, TextAlignment.MiddleRight));
                t.Rows.Add(r);
            }
            // The empty-case message cell spans both columns at the full 500 width.
            if (deducciones.Count == 0)
            {
                XRTableRow r = new XRTableRow();
                r.Cells.Add(Celda("(sin deducciones capturadas)", 500, TextAlignment.MiddleLeft));
                t.Rows.Add(r);
            }

            t.AdjustSize();
            return t;
        }

        /// <summary>
        /// Padding is left, right, top and bottom at 96 dpi, and is shared by every header, data
        /// and empty-message cell.
        /// </summary>
        private static XRTableCell Celda(string texto, float ancho, TextAlignment align = TextAlignment.MiddleLeft)
        {
            return new XRTableCell
            {
                Text = texto,
                WidthF = ancho,
                TextAlignment = align,
                Padding = new PaddingInfo(3, 3, 2, 2, 96),
            };
        }

        /// <summary>
        /// Null becomes empty. Strings over 150 characters keep their first 150 plus "...", giving
        /// 153 characters.
        /// </summary>
        private static string Acortar(string value)
        {
            string s = value ?? string.Empty;
            return s.Length <= 150 ? s : s.Substring(0, 150) + "...";
        }
    }
}
