using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using IxriZo.Configuracion;
using IxriZo.Core.Pagares;
using IxriZo.Helpers;

namespace IxriZo.Impresion;

/// <summary>
/// Imprime el pagaré (arts. 170 a 174 LGTOC para su validez como título de crédito).
///
/// Esta clase solo imprime un documento ya armado: el título muestra UNA sola cifra ("Bueno por") y la cifra
/// nunca se calcula aquí a partir de subtotal + IVA: llega ya armada.
/// </summary>
public sealed class PagarePrintService
{
    private const TextAlignment Izquierda = TextAlignment.TopLeft;
    private const TextAlignment Centro = TextAlignment.TopCenter;
    private const TextAlignment Derecha = TextAlignment.TopRight;

    /// <summary>
    /// Imprime un pagaré suelto. El documento DEBE corresponder a un pagaré YA APROBADO y persistido.
    /// </summary>
    public void Imprimir(PagareDocumento documento, decimal? saldoCliente = null, string referenciaVenta = "")
    {
        ArgumentNullException.ThrowIfNull(documento);
        ExigirValido(documento);

        // The output is chosen before the report is built; if the cashier cancels, nothing is
        // built or printed.
        var salida = ResolverSalida([documento.Folio]);
        if (salida is null) return;

        var report = CrearReporte(documento, salida.Formato, saldoCliente, referenciaVenta);
        Salida(report, salida, [documento.Folio]);
    }

    /// <summary>
    /// Imprime TODA la serie de pagarés de una venta (uno por cada parcialidad) en un solo trabajo de impresión.
    /// </summary>
    public void ImprimirLote(
        IReadOnlyList<PagareDocumento> documentos,
        decimal? saldoCliente = null,
        string referenciaVenta = "")
    {
        if (documentos is null || documentos.Count == 0)
        {
            AppLogger.Error("[PagarePrintService] se pidió imprimir una serie de pagarés VACÍA: " +
                            "no se imprimió ningún título.");
            return;
        }

        // Every note is validated before anything prints: a single invalid one aborts the whole
        // series with an exception, so a partial series never comes out.
        foreach (var d in documentos)
        {
            ArgumentNullException.ThrowIfNull(d);
            ExigirValido(d);
        }

        // UNA sola decisión de formato/vista para toda la serie.
        var salida = ResolverSalida(documentos.Select(d => d.Folio).ToList());
        if (salida is null) return;
        var formato = salida.Formato;

        // A single note skips the page merge and prints directly.
        if (documentos.Count == 1)
        {
            var unico = CrearReporte(documentos[0], formato, saldoCliente, referenciaVenta);
            Salida(unico, salida, [documentos[0].Folio]);
            return;
        }

        // The first report's document is created first, then the pages of every other instalment
        // are appended in order, so the series prints as one job with the folios in sequence.
        var report = CrearReporte(documentos[0], formato, saldoCliente, referenciaVenta);
        try
        {
            report.CreateDocument();
            for (int i = 1; i < documentos.Count; i++)
            {
                var extra = CrearReporte(documentos[i], formato, saldoCliente, referenciaVenta);
                extra.CreateDocument();
                foreach (var page in extra.PrintingSystem.Pages)
                    report.PrintingSystem.Pages.Add(page);
            }
        }
        catch (Exception ex)
        {
            // Si no se pueden unir las páginas, se imprime cada título en su propio trabajo para que salga
            // la serie completa.
            AppLogger.Warn($"[PagarePrintService] no se pudieron unir los {documentos.Count} pagarés en un solo " +
                           "trabajo de impresión; se imprimen uno por uno.", ex);
            // The fallback rebuilds every report, including the first, so no instalment is skipped
            // even if the failure happened partway through the merge.
            foreach (var d in documentos)
                Salida(CrearReporte(d, formato, saldoCliente, referenciaVenta), salida, [d.Folio]);
            return;
        }

        // The log gets one entry per folio even though it was a single print job.
        Salida(report, salida, documentos.Select(d => d.Folio).ToList());
    }

    /// <summary>
    /// Decide A DÓNDE va la impresión de un título antes de crearla. Null = el cajero canceló: NO sale el título.
    /// </summary>
    private static SalidaImpresion? ResolverSalida(IReadOnlyList<string> folios)
    {
        var salida = SalidaImpresionUi.Resolver(
            null,
            "PAGARE",
            FormatoDelPagare(),
            null,
            TicketVenta.DebeMostrarVistaPrevia(),
            false,
            null,
            1,
            f => f.Tipo == TipoFormatoImpresion.Termico58           // 58 mm → 80 mm
                ? FormatoImpresion.De(TipoFormatoImpresion.Termico80)
                : f);
        if (salida is not null) return salida;

        // El adeudo YA existe y no salió su título: queda asentado en el log para saber qué venta reimprimir.
        AppLogger.Error($"[PagarePrintService] se canceló la impresión de {folios.Count} pagaré(s) " +
                        $"({string.Join(", ", folios)}): el adeudo existe y no salió su título. " +
                        "Se reimprime desde la venta.");
        return null;
    }

    /// <summary>
    /// Formato que usa el pagaré: el guardado como "FORMATO_IMPRESION_PAGARE". Sin configurar se usa Carta;
    /// el térmico de 58 mm se sube a 80 mm.
    /// </summary>
    public static FormatoImpresion FormatoDelPagare()
    {
        var guardado = FormatoImpresion.Para("FORMATO_IMPRESION_PAGARE");
        if (!guardado.Configurado) return FormatoImpresion.De(TipoFormatoImpresion.Carta);
        return guardado.Tipo == TipoFormatoImpresion.Termico58
            ? FormatoImpresion.De(TipoFormatoImpresion.Termico80)
            : guardado;
    }

    public static XtraReport CrearReporte(
        PagareDocumento documento,
        FormatoImpresion formato,
        decimal? saldoCliente = null,
        string referenciaVenta = "")
    {
        ArgumentNullException.ThrowIfNull(documento);
        ArgumentNullException.ThrowIfNull(formato);

        // Reporte PERSONALIZADO del pagaré: si hay layout propio vigente, manda y se le aplica el formato de
        // página; si no, se arma el reporte incluido (carta o ticket).
        var custom = new PlantillaImpresionService()
            .CrearReportePersonalizado("PAGARE", () => new PagareReport(formato));
        // A custom layout takes priority over the built-in Carta and ticket layouts; the paper
        // format is applied only to the custom one, because the built-in layouts set it
        // themselves.
        var report = custom
            ?? (formato.EsTermico
                ? CrearTicket(formato, documento, saldoCliente, referenciaVenta)
                : CrearCarta(formato, documento, saldoCliente, referenciaVenta));
        if (custom is not null) TicketVenta.AplicarFormatoPagina(report, formato);

        // Parameters are published for both the custom and the built-in layouts, so a designed
        // template can bind to the same names.
        PublicarParametrosDelTitulo(report, documento);
        PublicarDatosDelPagare(report, documento, saldoCliente, referenciaVenta);
        return report;
    }

    /// <summary>
    /// Publica en los parámetros del reporte los datos del pagaré que la plantilla (incluida o diseñada) pinta:
    /// el folio, los importes, los moratorios y los datos informativos.
    /// </summary>
    private static void PublicarDatosDelPagare(
        XtraReport report, PagareDocumento d, decimal? saldoCliente, string? referenciaVenta)
    {
        ParametrosDocumento.Publicar(report, new Dictionary<string, object?>
        {
            ["Folio"] = d.Folio,
            ["Parcialidad"] = d.Parcialidad,
            ["TotalParcialidades"] = d.TotalParcialidades,
            ["ParcialidadTexto"] = d.TotalParcialidades > 1 ? $"Parcialidad {d.Parcialidad} de {d.TotalParcialidades}" : "",
            ["FechaSuscripcion"] = FechaLarga(d.FechaSuscripcion),
            ["LugarSuscripcion"] = d.LugarSuscripcion,
            ["FechaVencimiento"] = FechaLarga(d.FechaVencimiento),
            ["LugarPago"] = d.LugarPago,
            ["Importe"] = d.Importe,
            ["ImporteLetra"] = d.ImporteLetra,
            ["Moneda"] = d.Moneda,
            ["BeneficiarioNombre"] = d.BeneficiarioNombre,
            ["BeneficiarioRFC"] = d.BeneficiarioRFC,
            ["BeneficiarioDomicilio"] = d.BeneficiarioDomicilio,
            ["SuscriptorNombre"] = d.SuscriptorNombre,
            ["SuscriptorRFC"] = d.SuscriptorRFC,
            ["SuscriptorDomicilio"] = d.SuscriptorDomicilio,
            ["SuscriptorTelefono"] = d.SuscriptorTelefono,
            ["InteresMoratorio"] = d.InteresMoratorioPct is > 0
                ? $"En caso de mora, este pagaré causará intereses moratorios a razón del {d.InteresMoratorioPct.Value:N2}% mensual desde la fecha de vencimiento hasta su total liquidación."
                : "",
            ["NoNegociable"] = d.NoNegociable ? "NO NEGOCIABLE" : "",
            ["ReferenciaVenta"] = string.IsNullOrWhiteSpace(referenciaVenta) ? "" : "Referencia: " + referenciaVenta,
            ["SaldoCliente"] = saldoCliente.HasValue
                ? $"Saldo del cliente a la fecha: {saldoCliente.Value:N2} {d.Moneda}"
                : ""
        });
    }

    /// <summary>
    /// Identidad del TÍTULO: la empresa es el BENEFICIARIO del pagaré, no la empresa configurada en la estación.
    /// </summary>
    private static void PublicarParametrosDelTitulo(XtraReport report, PagareDocumento d)
    {
        // Station company data is cleared first and then the beneficiary's data is written over
        // the Empresa* parameters, so the note never carries the station's identity.
        ParametrosEmpresa.Aplicar(report, (EmpresaIdentidad?)null);
        FijarParametro(report, "EmpresaRazonSocial", d.BeneficiarioNombre);
        FijarParametro(report, "EmpresaRFC", d.BeneficiarioRFC);
        FijarParametro(report, "EmpresaDireccion", d.BeneficiarioDomicilio);
    }

    /// <summary>
    /// Parámetro oculto de un report por NOMBRE, creado si no existe.
    /// </summary>
    private static void FijarParametro(XtraReport report, string nombre, string? valor)
    {
        try
        {
            var p = report.Parameters.Cast<DevExpress.XtraReports.Parameters.Parameter>()
                .FirstOrDefault(x => string.Equals(x.Name, nombre, StringComparison.OrdinalIgnoreCase));
            if (p is null)
            {
                p = new DevExpress.XtraReports.Parameters.Parameter
                {
                    Name = nombre,
                    Type = typeof(string)
                };
                report.Parameters.Add(p);
            }

            p.Visible = false;
            // The value is trimmed and a null becomes an empty string before it is assigned.
            p.Value = ReportParamGuard.ValorSeguro(p, (valor ?? string.Empty).Trim());
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[PagarePrintService] No se pudo fijar el parámetro '{nombre}'.", ex);
        }
    }

    /// <summary>Un título al que le falta un requisito del art. 170 LGTOC no se imprime.</summary>
    private static void ExigirValido(PagareDocumento documento)
    {
        var faltantes = PagareCalculo.Validar(documento);
        if (faltantes.Count > 0)
            throw new InvalidOperationException(
                "No se puede imprimir el pagaré porque le faltan requisitos de ley (art. 170 LGTOC): " +
                string.Join("; ", faltantes));
    }

    /// <summary>
    /// Muestra la vista previa o imprime en la impresora resuelta, y lo anota en la bitácora de impresión.
    /// </summary>
    private static void Salida(
        XtraReport report,
        SalidaImpresion salida,
        IReadOnlyList<string>? folios = null)
    {
        var tool = new ReportPrintTool(report, false);
        // In preview mode the log entry is written with 0 copies and no printer, before the dialog
        // opens.
        if (TicketVenta.DebeMostrarVistaPrevia())
        {
            AnotarEnBitacora(folios, null, 0, esPrevia: true);
            tool.ShowPreviewDialog();
            return;
        }
        var impresora = salida.Impresora;

        if (!string.IsNullOrWhiteSpace(impresora))
            tool.Print(PrinterResolver.ResolverImpresora(impresora));
        else
            tool.Print();

        // The log entry is written only after Print returns; if printing throws, nothing is
        // logged.
        AnotarEnBitacora(folios, impresora, 1, esPrevia: false);
    }

    private static void AnotarEnBitacora(IReadOnlyList<string>? folios, string? impresora, int copias, bool esPrevia)
    {
        // Without folios a single entry is written with a null folio, so the print is still
        // recorded.
        if (folios is null || folios.Count == 0)
        {
            BitacoraImpresionService.Registrar(new RegistroImpresion("PAGARE", null), impresora, copias, esPrevia);
            return;
        }

        foreach (var folio in folios)
            BitacoraImpresionService.Registrar(new RegistroImpresion("PAGARE", folio), impresora, copias, esPrevia);
    }

    // ----------- textos -----------

    /// <summary>
    /// Promesa en términos del art. 170 LGTOC: el importe sale UNA sola vez, nunca en dos partes.
    /// </summary>
    public static string TextoPromesa(PagareDocumento d) =>
        $"Debo(emos) y pagaré(mos) incondicionalmente por este PAGARÉ a la orden de {d.BeneficiarioNombre}, " +
        $"la cantidad de {CifraConMoneda(d)} ({d.ImporteLetra}), el día {FechaLarga(d.FechaVencimiento)}, pagadero en {d.LugarPago}.";

    public static string CifraConMoneda(PagareDocumento d)
    {
        // The currency falls back to MXN when it is empty. The amount uses the invariant culture
        // so it always shows a comma for thousands and a period for decimals, whatever the
        // station's culture is.
        var moneda = string.IsNullOrWhiteSpace(d.Moneda) ? "MXN" : d.Moneda.Trim();
        return "$" + d.Importe.ToString("N2", CultureInfo.InvariantCulture) + " " + moneda;
    }

    private static string TextoMoratorios(PagareDocumento d) =>
        d.InteresMoratorioPct.HasValue
            ? $"En caso de no pagarse a su vencimiento, este pagaré causará intereses moratorios a " +
              $"razón del {d.InteresMoratorioPct.Value.ToString("0.##", CultureInfo.InvariantCulture)}% " +
              $"mensual, desde la fecha de vencimiento hasta el día de su total liquidación."
            : string.Empty;

    // ----------- carta -----------

    private static readonly string[] Meses =
    ["enero", "febrero", "marzo", "abril", "mayo", "junio", "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre"];

    private static XtraReport CrearCarta(
        FormatoImpresion formato,
        PagareDocumento d,
        decimal? saldoCliente,
        string referenciaVenta)
    {
        var report = new XtraReport
        {
            DisplayName = "Pagare_" + d.Folio,
            PaperKind = formato.PaperKind,
            Margins = new Margins(formato.MargenIzquierdo, formato.MargenDerecho, 30, 30)
        };

        // El pagaré se diseña para CARTA (770 pt útiles); anchos, tamaños de fuente y aires se reducen
        // proporcionalmente al ancho útil del papel activo.
        float escala = Math.Clamp(formato.Util / 770f, 0.78f, 1f);
        float AC(float v) => Ancho(formato, v);
        // Scale factor example: on a paper with 600 pt usable width, 600/770 = 0.779, clamped to
        // 0.78, so a 12 pt font becomes 9.4 pt. On Carta (770 pt) the factor stays 1 and sizes are
        // unchanged.
        float P(float pt) => (float)Math.Round(pt * escala, 1);   // tamaños de fuente reducidos con el papel
        float E(float v) => v * escala;                           // aires (cabecera y firma)
        float MARGEN = AC(730f);

        var header = new ReportHeaderBand { HeightF = 600 };
        report.Bands.AddRange(new Band[]
        {
            new TopMarginBand(), header, new DetailBand { HeightF = 0 }, new BottomMarginBand()
        });

        float y = 0f;

        // Beneficiario
        y = AddFila(header, 0f, y, MARGEN, d.BeneficiarioNombre, true, P(12f), Centro);
        y = AddFila(header, 0f, y, MARGEN, Etiquetado("RFC: ", d.BeneficiarioRFC), false, P(8.5f), Centro);
        y = AddFila(header, 0f, y, MARGEN, d.BeneficiarioDomicilio, false, P(8.5f), Centro);

        y += E(10f);
        y = AddFila(header, 0f, y, MARGEN, "PAGARÉ", true, P(18f), Centro);

        // The folio and the instalment label share one row: the instalment label is placed on the
        // same y and does not advance it, so y is moved once past the row height here.
        float filaFolio = y;
        AddFila(header, 0f, y, AC(360f), "Folio: " + d.Folio, true, P(9.5f), Izquierda);
        if (d.TotalParcialidades > 1)
            AddFila(header, AC(370f), filaFolio, AC(360f), $"Pagaré {d.Parcialidad} de {d.TotalParcialidades}",
                    true, P(9.5f), Derecha);
        y = filaFolio + AltoLinea(P(9.5f)) + E(10f);

        string buenoPor = "Bueno por: " + CifraConMoneda(d);
        string vence = "Vence el: " + FechaCorta(d.FechaVencimiento);
        // Both boxes get the height of the taller text so "Bueno por" and "Vence el" line up as a
        // pair, plus 8 pt of padding inside the border.
        float altoBueno = Math.Max(Lineas(buenoPor, AC(360f), P(12f)), Lineas(vence, AC(360f), P(12f)))
                          * AltoLinea(P(12f)) + 8f;
        header.Controls.Add(MakeLabel(buenoPor, 0f, y, AC(360f), altoBueno, true, P(12f), TextAlignment.MiddleCenter, borde: true));
        header.Controls.Add(MakeLabel(vence, AC(370f), y, AC(360f), altoBueno, true, P(12f), TextAlignment.MiddleCenter, borde: true));

        y += altoBueno + E(16f);
        y = AddFila(header, 0f, y, MARGEN, TextoPromesa(d), false, P(11f), Izquierda);
        y += E(6f);
        y = AddFila(header, 0f, y, MARGEN, TextoMoratorios(d), false, P(9f), Izquierda);

        if (d.NoNegociable)
        {
            y += E(4f);
            y = AddFila(header, 0f, y, MARGEN, "NO NEGOCIABLE", true, P(11f), Centro);
        }

        // Suscriptor (deudor)
        y += E(10f);
        y = AddFila(header, 0f, y, MARGEN, "DATOS DEL SUSCRIPTOR (DEUDOR)", true, P(9f), Izquierda);
        y = AddFila(header, 0f, y, MARGEN, "Nombre: " + d.SuscriptorNombre, false, P(9.5f), Izquierda);
        y = AddFila(header, 0f, y, MARGEN, Etiquetado("RFC: ", d.SuscriptorRFC), false, P(9.5f), Izquierda);
        y = AddFila(header, 0f, y, MARGEN, Etiquetado("Domicilio: ", d.SuscriptorDomicilio), false, P(9.5f), Izquierda);
        y = AddFila(header, 0f, y, MARGEN, Etiquetado("Teléfono: ", d.SuscriptorTelefono), false, P(9.5f), Izquierda);

        y += E(10f);
        y = AddFila(header, 0f, y, MARGEN,
            $"Suscrito en {d.LugarSuscripcion}, a {FechaLarga(d.FechaSuscripcion)}.",
            false, P(10f), Izquierda);

        // Firma
        float firmaX = AC(155f);
        float firmaW = AC(420f);
        y += E(46f);
        y = AddFila(header, firmaX, y, firmaW, new string('.', PuntosQueCaben(firmaW, P(9f))), false, P(9f), Centro);
        y = AddFila(header, firmaX, y, firmaW, d.SuscriptorNombre, true, P(9f), Centro);
        y = AddFila(header, firmaX, y, firmaW, "Firma del suscriptor", false, P(8f), Centro);

        y = AddInformativo(header, 0f, y, MARGEN, formato, saldoCliente, referenciaVenta, P(8f));
        // The header height grows to fit what was laid out, plus 30 pt; the 600 it started with is
        // replaced.
        header.HeightF = y + 30;
        return report;
    }

    // ----------- ticket 80/58 mm -----------

    private static XtraReport CrearTicket(
        FormatoImpresion formato,
        PagareDocumento d,
        decimal? saldoCliente,
        string referenciaVenta)
    {
        // On thermal paper every block takes the full usable width, with fixed font sizes and no
        // Carta scaling.
        var ancho = formato.Util;

        var report = new XtraReport
        {
            DisplayName = "Pagare_" + d.Folio,
            PaperKind = formato.PaperKind,
            PageWidth = formato.PageWidth,
            Margins = new Margins(formato.MargenIzquierdo, formato.MargenDerecho, 8, 8)
        };

        var header = new ReportHeaderBand { HeightF = 600 };
        report.Bands.AddRange(new Band[]
        {
            new TopMarginBand { HeightF = 8 }, header, new DetailBand { HeightF = 0 }, new BottomMarginBand { HeightF = 8 }
        });

        float y = 0f;

        y = AddFila(header, 0f, y, ancho, d.BeneficiarioNombre, true, 9f, Centro);
        y = AddFila(header, 0f, y, ancho, Etiquetado("RFC: ", d.BeneficiarioRFC), false, 7.5f, Centro);
        y = AddFila(header, 0f, y, ancho, d.BeneficiarioDomicilio, false, 7.5f, Centro);
        y = AddSeparador(header, ancho, formato, y);

        y = AddFila(header, 0f, y, ancho, "PAGARÉ", true, 12f, Centro);
        y = AddFila(header, 0f, y, ancho, "Folio: " + d.Folio, true, 8f, Centro);
        if (d.TotalParcialidades > 1)
            y = AddFila(header, 0f, y, ancho, $"Pagaré {d.Parcialidad} de {d.TotalParcialidades}", true, 8f, Centro);
        y = AddSeparador(header, ancho, formato, y);

        y = AddFila(header, 0f, y, ancho, "BUENO POR: " + CifraConMoneda(d), true, 9f, Centro);
        y = AddFila(header, 0f, y, ancho, "VENCE EL: " + FechaCorta(d.FechaVencimiento), true, 9f, Centro);
        y = AddSeparador(header, ancho, formato, y);

        y = AddFila(header, 0f, y, ancho, TextoPromesa(d), false, 8f, Izquierda);
        y += 4f;
        y = AddFila(header, 0f, y, ancho, TextoMoratorios(d), false, 7.5f, Izquierda);
        if (d.NoNegociable)
            y = AddFila(header, 0f, y, ancho, "NO NEGOCIABLE", true, 8f, Centro);

        y = AddSeparador(header, ancho, formato, y);
        y = AddFila(header, 0f, y, ancho, "SUSCRIPTOR (DEUDOR)", true, 8f, Izquierda);
        y = AddFila(header, 0f, y, ancho, d.SuscriptorNombre, false, 8f, Izquierda);
        y = AddFila(header, 0f, y, ancho, Etiquetado("RFC: ", d.SuscriptorRFC), false, 8f, Izquierda);
        y = AddFila(header, 0f, y, ancho, Etiquetado("Domicilio: ", d.SuscriptorDomicilio), false, 8f, Izquierda);
        y = AddFila(header, 0f, y, ancho, Etiquetado("Tel: ", d.SuscriptorTelefono), false, 8f, Izquierda);

        y = AddSeparador(header, ancho, formato, y);
        y = AddFila(header, 0f, y, ancho, $"Suscrito en {d.LugarSuscripcion}, a {FechaLarga(d.FechaSuscripcion)}.", false, 8f, Izquierda);

        y += 34f;
        y = AddFila(header, 0f, y, ancho, new string('.', PuntosQueCaben(ancho, 8f)), false, 8f, Centro);
        y = AddFila(header, 0f, y, ancho, d.SuscriptorNombre, true, 8f, Centro);
        y = AddFila(header, 0f, y, ancho, "Firma del suscriptor", false, 7.5f, Centro);

        y = AddInformativo(header, 0f, y, ancho, formato, saldoCliente, referenciaVenta, 7.5f);

        header.HeightF = y + 10;
        // Thermal paper has no fixed length: the page is sized to the content (8 pt top margin,
        // the header, 8 pt bottom margin) plus 60 pt of extra feed.
        report.PageHeight = (int)Math.Ceiling(8f + header.HeightF + 8f) + 60;
        return report;
    }

    // ----------- recuadro informativo -----------

    /// <summary>
    /// Datos que ayudan pero que NO forman parte de la promesa de pago: van aparte, como informativos.
    /// </summary>
    private static float AddInformativo(
        Band band, float x, float y, float w, FormatoImpresion formato,
        decimal? saldoCliente, string? referenciaVenta, float fontSize)
    {
        bool conSaldo = saldoCliente.HasValue;
        bool conReferencia = !string.IsNullOrWhiteSpace(referenciaVenta);
        // With neither a balance nor a reference, the box is left out entirely and the vertical
        // position is unchanged.
        if (!conSaldo && !conReferencia) return y;

        y += 12f;
        y = AddFila(band, x, y, w, new string('-', formato.Guiones), false, fontSize, Izquierda);
        y = AddFila(band, x, y, w, "DATOS INFORMATIVOS. NO FORMAN PARTE DE LA PROMESA DE PAGO", true, fontSize, Izquierda);

        if (conReferencia)
            y = AddFila(band, x, y, w, "Referencia de venta: " + referenciaVenta, false, fontSize, Izquierda);

        if (conSaldo)
            y = AddFila(band, x, y, w,
                $"Saldo del cliente al emitirse: ${saldoCliente!.Value.ToString("N2", CultureInfo.InvariantCulture)}",
                false, fontSize, Izquierda);

        return y;
    }

    // ----------- helpers de layout -----------

    private static float AddFila(Band band, float x, float y, float ancho, string? texto, bool bold, float fontSize, TextAlignment alineacion)
    {
        // An empty or whitespace text adds no label and takes no space, so optional fields
        // collapse without leaving gaps.
        if (string.IsNullOrWhiteSpace(texto)) return y;
        float alto = Lineas(texto, ancho, fontSize) * AltoLinea(fontSize);
        band.Controls.Add(MakeLabel(texto, x, y, ancho, alto, bold, fontSize, alineacion));
        // Every row leaves 2 pt of space below it.
        return y + alto + 2f;
    }

    private static float AddSeparador(Band band, float w, FormatoImpresion formato, float y) =>
        AddFila(band, 0f, y, w, new string('-', formato.Guiones), false, 8f, Izquierda);

    private static string Etiquetado(string prefijo, string? valor) =>
        string.IsNullOrWhiteSpace(valor) ? string.Empty : prefijo + valor.Trim();

    /// <summary>
    /// Alto de una línea a partir de su tamaño de fuente (factor 1,95): cada fila se coloca por su alto, así que
    /// el alto generoso evita que una fila se encime con la de abajo.
    /// </summary>
    private static float AltoLinea(float fontSize) =>
        (float)Math.Round(fontSize * 1.95f, 1);

    private static int Lineas(string texto, float ancho, float fontSize)
    {
        float anchoChar = fontSize * 0.78f;                   // factor medio para fuentes proporcionales
        // The floor of 8 characters per line keeps a very narrow block or a large font from giving
        // zero, which would make the division below divide by zero.
        int porLinea = Math.Max(8, (int)(ancho / anchoChar));
        int lineas = (int)Math.Ceiling(texto.Length / (double)porLinea);

        // Margen extra en alto: si el texto pasa del 85 % de una línea se reserva una más. Peor caso, un
        // espacio en blanco, nunca texto encimado.
        if (texto.Length > porLinea * 0.85) lineas++;

        // An empty text gives 0 lines; the floor of 1 keeps every label at least one line tall.
        return Math.Max(1, lineas);
    }

    /// <summary>Ancho de un bloque en puntos: la medida pensada para Carta escalada al ancho útil del papel.</summary>
    private static float Ancho(FormatoImpresion formato, float medidaEnCarta) =>
        (float)Math.Round(medidaEnCarta * formato.Util / 770d);

    private static int PuntosQueCaben(float ancho, float fontSize) =>
        Math.Max(10, (int)(ancho / (fontSize * 0.63f)));

    /// <summary>
    /// Etiqueta del layout: solo DIBUJA borde si el caller pasa <c>borde: true</c>.
    /// </summary>
    private static XRLabel MakeLabel(
        string text, float x, float y, float w, float h,
        bool bold = false, float fontSize = 9f, TextAlignment alignment = Izquierda,
        bool borde = false)
    {
        return new XRLabel
        {
            Text = text,
            BoundsF = new RectangleF(x, y, w, h),
            Font = new Font("Tahoma", fontSize, bold ? FontStyle.Bold : FontStyle.Regular),
            TextAlignment = alignment,
            Multiline = true,
            Borders = borde ? DevExpress.XtraPrinting.BorderSide.All : DevExpress.XtraPrinting.BorderSide.None,
            BorderWidth = 1f
        };
    }

    /// <summary>
    /// Long date with the month name in Spanish from the table; for example, 5 March 2025 prints as
    /// "5 de marzo de 2025", whatever the station's culture is.
    /// </summary>
    private static string FechaLarga(DateTime f) => $"{f.Day} de {Meses[f.Month - 1]} de {f.Year}";

    private static string FechaCorta(DateTime f) => Core.Impresion.FormatoFechaDocumento.SoloFecha(f);
}
