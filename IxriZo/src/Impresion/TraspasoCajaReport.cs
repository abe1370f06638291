using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;

using System;
using System.Drawing;

namespace IxriZo.Impresion;

/// <summary>
/// Formato del traspaso entre cajas: encabezado de la empresa, folio, origen y destino, forma de
/// pago, importe e importe con letra, el envío, los datos de la resolución y las firmas.
/// </summary>
public sealed class TraspasoCajaReport : DocumentoEditableReport
{
    /// <summary>
    /// These names are internal so other code can find the controls by name. Renaming a control
    /// here without updating that code leaves it unmatched.
    /// </summary>
    internal const string NombreLogo = "picLogo";
    internal const string NombreImporteLetra = "lblImporteLetra";
    internal const string NombreRazonSocial = "lblEmpresaRazonSocial";
    internal const string NombreDomicilio = "lblEmpresaDireccion";

    /// <summary>
    /// Row keys shared with Campo. Each key is both the parameter name and the suffix of the
    /// control names, so one key has to serve both.
    /// </summary>
    internal const string CampoTurnoOrigen = "TurnoOrigen";
    internal const string CampoTurnoDestino = "TurnoDestino";
    internal const string CampoResolvio = "Resolvio";
    internal const string CampoFechaResolucion = "FechaResolucion";
    internal const string CampoMotivo = "Motivo";
    internal const string CampoMotivoResolucion = "MotivoResolucion";
    internal const string CampoFirmaRecibe = "FirmaRecibe";

    // Ancho máximo de la etiqueta en la hoja; folio y fecha usan uno más corto.
    internal const float AnchoRotuloHoja = 160f;
    private const float AnchoRotuloCorto = 56f;

    /// <summary>Reporte del traspaso entre cajas en el formato predeterminado.</summary>
    public TraspasoCajaReport() : this(null)
    {
    }

    /// <summary>Reporte del traspaso entre cajas en un formato de impresión.</summary>
    /// <param name="formato">Formato de impresión elegido; <c>null</c> usa el predeterminado.</param>
    public TraspasoCajaReport(FormatoImpresion? formato) : base(formato)
    {
        DisplayName = "TraspasoCaja";
        // Parameters are created before the layout, so every [Parameters.X] expression in the
        // layout has a matching parameter when the report is built.
        CrearParametros();
        CrearMaqueta();
    }

    /// <summary>
    /// Los dos controles de un renglón de dos columnas: la etiqueta y el valor.
    /// </summary>
    /// <param name="clave">Clave de la fila, la misma con la que se crea.</param>
    internal static string[] Controles(string clave) => [$"cap{clave}", $"val{clave}"];

    private void CrearParametros()
    {
        Param("TituloDocumento", typeof(string), "TRASPASO ENTRE CAJAS");
        Param("Estatus", typeof(string), "");
        Param("Folio", typeof(string), "");
        Param("Fecha", typeof(string), "");

        Param("TiendaOrigen", typeof(string), "");
        Param("CajaOrigen", typeof(string), "");
        Param(CampoTurnoOrigen, typeof(string), "");
        Param("TiendaDestino", typeof(string), "");
        Param("CajaDestino", typeof(string), "");
        Param(CampoTurnoDestino, typeof(string), "");

        Param("FormaPago", typeof(string), "");
        Param("Monto", typeof(decimal), 0m);
        Param("MontoTexto", typeof(string), "");
        Param("MontoLetra", typeof(string), "");

        Param("EnviadoPor", typeof(string), "");
        Param("ResolvioEtiqueta", typeof(string), "");
        Param("ResueltoPor", typeof(string), "");
        Param(CampoFechaResolucion, typeof(string), "");
        Param(CampoMotivo, typeof(string), "");
        Param("MotivoResolucionEtiqueta", typeof(string), "");
        Param(CampoMotivoResolucion, typeof(string), "");
        Param("FirmaEntrega", typeof(string), "");
        Param(CampoFirmaRecibe, typeof(string), "");
    }

    private void CrearMaqueta()
    {
        DetailBand cuerpo = new() { HeightF = 100f };
        // KeepTogether mantiene el pie —el folio de las firmas, las firmas y los datos del
        // sistema— en una sola página.
        ReportFooterBand pie = new() { HeightF = 100f, KeepTogether = true };

        // El rollo térmico lleva un margen fijo; la hoja, el del formato.
        float margen = Papel.EsTermico ? 8f : Papel.Margen;

        Bands.AddRange([
            new TopMarginBand { HeightF = margen },
            cuerpo,
            pie,
            new BottomMarginBand { HeightF = margen }]);

        float y = 0f;

        // Logotipo de la empresa, encima del nombre.
        cuerpo.Controls.Add(new XRPictureBox
        {
            Name = NombreLogo,
            BoundsF = new RectangleF(0f, y, Util, 48f),
            Sizing = ImageSizeMode.ZoomImage,
            Borders = BorderSide.None,
        });
        y += 52f;

        // Razón social y domicilio de la tienda con el ancho de la hoja, no con el de una columna.
        XRLabel razonSocial = Texto("[Parameters.EmpresaRazonSocial]", 0f, y, Util, 11f, true, multilinea: true);
        razonSocial.Name = NombreRazonSocial;
        razonSocial.TextAlignment = TextAlignment.TopCenter;
        cuerpo.Controls.Add(razonSocial);
        y += 22f;
        XRLabel domicilio = Texto("[Parameters.EmpresaDireccion]", 0f, y, Util, 8.5f, multilinea: true, alto: EsAngosto ? 34f : 20f);
        domicilio.Name = NombreDomicilio;
        domicilio.TextAlignment = TextAlignment.TopCenter;
        cuerpo.Controls.Add(domicilio);
        y += EsAngosto ? 40f : 24f;

        XRLabel titulo = EsAngosto ? Texto("[Parameters.TituloDocumento]", 0f, y, Util, 11f, true) : Titulo("[Parameters.TituloDocumento]", y);
        titulo.TextAlignment = TextAlignment.MiddleCenter;
        cuerpo.Controls.Add(titulo);
        y += EsAngosto ? 24f : Compacta ? 30f : 34f;

        XRLabel estatus = Texto("'ESTATUS: ' + [Parameters.Estatus]", 0f, y, Util, EsAngosto ? 10f : 11f, true);
        estatus.TextAlignment = TextAlignment.MiddleCenter;
        cuerpo.Controls.Add(estatus);
        y += EsAngosto ? 22f : Compacta ? 22f : 26f;

        cuerpo.Controls.Add(Linea(y));
        y += AireDespuesDeRaya;

        // Folio y fecha en una fila de dos columnas en la hoja; en el rollo angosto, uno encima
        // del otro.
        if (DosColumnas)
        {
            // Each half column leaves 10 units on each side of the centre. With Util 700 each
            // column is 340 wide, and the date starts at 360.
            float mitad = (Util / 2f) - 10f;
            // The short fixed label width stops the 0.45 rule in Campo from giving "Folio:" and
            // "Fecha:" up to 153 units each in a 340 column.
            float yTrasCampos = Campo(cuerpo, "Folio", "Folio:", "[Parameters.Folio]", 0f, y, mitad, negrita: true, anchoRotulo: AnchoRotuloCorto);
            Campo(cuerpo, "Fecha", "Fecha:", "[Parameters.Fecha]", (Util / 2f) + 10f, y, mitad, anchoRotulo: AnchoRotuloCorto);
            // Both fields sit on the same row, so either return value works. Only the folio's is
            // kept.
            y = yTrasCampos;
        }
        else
        {
            y = Campo(cuerpo, "Folio", "Folio:", "[Parameters.Folio]", 0f, y, Util, negrita: true);
            y = Campo(cuerpo, "Fecha", "Fecha:", "[Parameters.Fecha]", 0f, y, Util);
        }

        y = Separador(cuerpo, y);
        y = Bloque(cuerpo, "ORIGEN (entrega)", 0f, y, Util,
            ("TiendaOrigen", "Tienda:"), ("CajaOrigen", "Caja:"), (CampoTurnoOrigen, "Turno:"));
        y += AireAntesDeRaya;
        y = Bloque(cuerpo, "DESTINO (recibe)", 0f, y, Util,
            ("TiendaDestino", "Tienda:"), ("CajaDestino", "Caja:"), (CampoTurnoDestino, "Turno:"));

        y = Separador(cuerpo, y);
        y = Campo(cuerpo, "FormaPago", "Forma de pago:", "[Parameters.FormaPago]", 0f, y, Util);
        y += AireAntesDeRaya;
        y = Importe(cuerpo, y);

        XRLabel importeLetra = Texto("[Parameters.MontoLetra]", 0f, y, Util, 9f, multilinea: true, alto: EsAngosto ? 26f : 20f);
        importeLetra.Name = NombreImporteLetra;
        cuerpo.Controls.Add(importeLetra);
        y += EsAngosto ? 30f : Compacta ? 20f : 24f;

        cuerpo.Controls.Add(Linea(y));
        y += AireDespuesDeRaya;
        // Quién lo envía, y quién resolvió y cuándo.
        y = Campo(cuerpo, "Envio", "Envió:", "[Parameters.EnviadoPor]", 0f, y, Util);
        // A null label with rotuloExpr set takes the label text from a parameter. When rotuloExpr
        // is null, Campo needs a non-null rotulo.
        y = Campo(cuerpo, CampoResolvio, null, "[Parameters.ResueltoPor]", 0f, y, Util, rotuloExpr: "[Parameters.ResolvioEtiqueta]");
        y = Campo(cuerpo, CampoFechaResolucion, "Resuelto el:", "[Parameters.FechaResolucion]", 0f, y, Util);
        // El motivo del envío y el de la resolución, este con su rótulo por parámetro.
        y = Campo(cuerpo, CampoMotivo, "Motivo:", "[Parameters.Motivo]", 0f, y, Util);
        y = Campo(cuerpo, CampoMotivoResolucion, null, "[Parameters.MotivoResolucion]", 0f, y, Util, rotuloExpr: "[Parameters.MotivoResolucionEtiqueta]");

        y += AireAntesDeRaya;
        cuerpo.Controls.Add(Linea(y));
        y += EsAngosto ? 2f : Compacta ? 4f : 8f;

        // The body height follows the running y, so the band holds exactly what was placed in it.
        cuerpo.HeightF = y;

        // Pie: el título con el folio (fuera del rollo angosto), las firmas y los datos del sistema.
        float yPie = 0f;
        if (!EsAngosto)
        {
            // Printed only outside the narrow roll. The narrow layout saves the line, and yPie
            // stays at 0 there.
            XRLabel titFirmas = Texto("'Firmas del traspaso ' + [Parameters.Folio]", 0f, yPie, Util, 8f);
            titFirmas.Name = "lblFolioDeLasFirmas";
            pie.Controls.Add(titFirmas);
            yPie += Compacta ? 13f : 16f;
        }
        yPie = Firmas(pie, yPie);

        XRLabel pieSis = PieSistema(yPie);
        pie.Controls.Add(pieSis);
        yPie += pieSis.HeightF + 8f;

        pie.HeightF = yPie;

        // The roll height is taken from the body and footer heights together. Add any new band
        // height to this total as well.
        AjustarAlturaDeRollo(y + yPie);
    }

    /// <summary>Si el rótulo y su valor van en un mismo renglón, de dos columnas.</summary>
    private bool DosColumnas => !EsAngosto;

    /// <summary>Si la hoja carece del aire de la grande.</summary>
    private bool Compacta => !EsAngosto && Util < 700f;

    /// <summary>Alto del renglón de un rótulo que va al lado de su valor.</summary>
    private float AltoFila => Compacta ? 18f : 20f;

    /// <summary>Paso entre un renglón de dos columnas y el siguiente, con su aire.</summary>
    private float PasoFila => Compacta ? 19f : 22f;

    /// <summary>Aire entre el último renglón y la raya que lo cierra.</summary>
    private float AireAntesDeRaya => Compacta ? 2f : 4f;

    /// <summary>Aire entre la raya y lo que la continúa.</summary>
    private float AireDespuesDeRaya => Compacta ? 6f : 10f;

    private float Separador(Band cuerpo, float y)
    {
        y += AireAntesDeRaya;
        cuerpo.Controls.Add(Linea(y));
        return y + AireDespuesDeRaya;
    }

    /// <summary>
    /// Un renglón; sus dos labels son la etiqueta y el valor.
    /// </summary>
    /// <remarks>
    /// En la hoja va de dos columnas: el rótulo a la izquierda, el valor a continuación. En el
    /// rollo angosto el valor cae debajo de su etiqueta, a lo ancho de la página.
    /// </remarks>
    /// <param name="clave">Clave del renglón, para nombrar los controles.</param>
    /// <param name="rotulo">Texto fijo del rótulo; <c>null</c> si el rótulo va por expresión.</param>
    /// <param name="valorExpr">Expresión del valor.</param>
    /// <param name="x">Inicio de la columna del rótulo.</param>
    /// <param name="y">Posición vertical del renglón.</param>
    /// <param name="ancho">Ancho de la columna entera.</param>
    /// <param name="negrita">Si el valor va en negrita.</param>
    /// <param name="rotuloExpr">Expresión del rótulo, cuando depende de un parámetro.</param>
    /// <param name="anchoRotulo">Anchura de la etiqueta en la hoja; <c>null</c> la calcula con el
    /// ancho de la columna.</param>
    /// <returns>La posición vertical para el siguiente renglón.</returns>
    private float Campo(Band cuerpo, string clave, string? rotulo, string valorExpr, float x, float y, float ancho,
        bool negrita = false, string? rotuloExpr = null, float? anchoRotulo = null)
    {
        XRLabel lbRotulo;
        XRLabel lbValor;
        float paso;
        if (EsAngosto)
        {
            lbRotulo = rotuloExpr != null
                ? Texto(rotuloExpr, x, y, ancho, 8f, true)
                : Fijo(rotulo!, x, y, ancho, 8f, true);
            // El valor va debajo del rótulo, a todo el ancho.
            lbRotulo.HeightF = 12f;
            // In the narrow roll the value starts 12 below the label, just under the 12-high
            // label. The 29 step leaves about 17 for a single value line before the next row.
            lbValor = Texto(valorExpr, x, y + 12f, ancho, 9f, negrita, multilinea: true, alto: 14f);
            paso = 29f;
        }
        else
        {
            // The label gets 45% of the column, capped at 160. A 300 column gives a 135 label, and
            // a 500 column gives 160, leaving 340 for the value.
            float anchuraRotulo = anchoRotulo ?? Math.Min(AnchoRotuloHoja, ancho * 0.45f);
            lbRotulo = rotuloExpr != null
                ? Texto(rotuloExpr, x, y, anchuraRotulo, 9f, true)
                : Fijo(rotulo!, x, y, anchuraRotulo, 9f, true);
            lbRotulo.TextAlignment = TextAlignment.TopLeft;
            lbRotulo.HeightF = AltoFila;
            // The value starts where the label ends and fills the rest of the column. Its minimum
            // height equals the row height.
            lbValor = Texto(valorExpr, x + anchuraRotulo, y, ancho - anchuraRotulo, 9f, negrita, multilinea: true, alto: AltoFila);
            paso = PasoFila;
        }
        lbRotulo.Name = $"cap{clave}";
        lbValor.Name = $"val{clave}";
        cuerpo.Controls.AddRange([lbRotulo, lbValor]);
        return y + paso;
    }

    /// <summary>Bloque Origen/Destino: un rótulo de titular y sus pares etiqueta-valor.</summary>
    private float Bloque(Band cuerpo, string titulo, float x, float y, float ancho, params (string Clave, string Rotulo)[] campos)
    {
        XRLabel titular = Fijo(titulo, x, y, ancho, 9f, true);
        if (EsAngosto)
        {
            titular.HeightF = 14f;
        }
        else if (Compacta)
        {
            titular.HeightF = 18f;
        }
        cuerpo.Controls.Add(titular);
        // The heading step in compact sheets matches its 18 height. In full sheets the default
        // height is used with a 22 step.
        y += EsAngosto ? 16f : (Compacta ? 18f : 22f);
        foreach ((string clave, string rotulo) in campos)
        {
            // Every key in the block must also be a parameter name, because the value expression
            // is built from the key.
            y = Campo(cuerpo, clave, rotulo, $"[Parameters.{clave}]", x, y, ancho);
        }
        return y;
    }

    private float Importe(Band cuerpo, float y)
    {
        if (EsAngosto)
        {
            XRLabel lbRotulo = Fijo("IMPORTE:", 0f, y, Util, 8f, true);
            lbRotulo.HeightF = 12f;
            cuerpo.Controls.Add(lbRotulo);
            y += 12f;
            XRLabel lbValor = Texto("[Parameters.MontoTexto]", 0f, y, Util, 13f, true);
            lbValor.Name = "valImporte";
            cuerpo.Controls.Add(lbValor);
            return y + 26f;
        }

        // The label takes 32% of the width, capped at AnchoCaption. The figure gets the rest in 16
        // pt so it stands out.
        float anchoRotulo = Math.Min(AnchoCaption, Util * 0.32f);
        cuerpo.Controls.Add(Fijo("Importe:", 0f, y, anchoRotulo, 11f, true));
        // Named "valImporte" like the narrow-roll label, so the amount can be found by the same
        // name in either layout.
        XRLabel lbVal = Texto("[Parameters.MontoTexto]", anchoRotulo, y, Util - anchoRotulo, 16f, true, alto: 28f);
        lbVal.Name = "valImporte";
        cuerpo.Controls.Add(lbVal);
        return y + (Compacta ? 28f : 32f);
    }

    /// <summary>
    /// Los bloques de firma de quien entrega y de quien recibe: lado a lado en la hoja, uno debajo
    /// del otro en el rollo angosto.
    /// </summary>
    private float Firmas(Band cuerpo, float y)
    {
        // x2 is the width of each signature block. On a sheet it is 40% of Util, so two blocks fit
        // side by side. On the narrow roll one block is 85% of Util and is centred.
        float x2 = EsAngosto ? Util * 0.85f : Util * 0.4f;
        // Sheet: a 4% left margin. With Util 700 the first block spans 28 to 308. Narrow: half of
        // the spare width, so with Util 200 the block spans 15 to 185.
        float ancho = EsAngosto ? (Util - x2) / 2f : Util * 0.04f;
        // Sheet: the second block starts at 56%, so with Util 700 it spans 392 to 672, mirroring
        // the 28 margin. Narrow: it reuses the left offset, so "RECIBE" lines up under "ENTREGA".
        float x = EsAngosto ? ancho : Util * 0.56f;
        float aire = EsAngosto ? 24f : (Compacta ? 30f : 44f);

        y += aire;
        cuerpo.Controls.AddRange(Firma("ENTREGA", ancho, y, x2));
        if (!EsAngosto)
        {
            cuerpo.Controls.AddRange(Firma("RECIBE", x, y, x2));
        }
        // The printed names go 24 below the signature line.
        float yNombres = y + 24f;
        XRLabel lbEntrega = NombreFirma("valFirmaEntrega", "[Parameters.FirmaEntrega]", ancho, yNombres, x2);
        cuerpo.Controls.Add(lbEntrega);
        if (EsAngosto)
        {
            // After the delivery name (22) and the same gap again, the receiving signature starts.
            // Each block is separated by the same air as at the top.
            y = yNombres + 22f;
            // En el rollo la firma de quien recibe va debajo de la de la entrega.
            y += aire;
            cuerpo.Controls.AddRange(Firma("RECIBE", x, y, x2));
            yNombres = y + 24f;
            XRLabel lbRecibe = NombreFirma("valFirmaRecibe", "[Parameters.FirmaRecibe]", x, yNombres, x2);
            cuerpo.Controls.Add(lbRecibe);
            return yNombres + 24f;
        }
        // On a sheet both names share one row, because both signature blocks sit at the same y.
        XRLabel lbRecibeHoja = NombreFirma("valFirmaRecibe", "[Parameters.FirmaRecibe]", x, yNombres, x2);
        cuerpo.Controls.Add(lbRecibeHoja);
        return yNombres + (Compacta ? 24f : 28f);
    }

    private XRLabel NombreFirma(string nombre, string expresion, float x, float y, float ancho)
    {
        XRLabel lb = Texto(expresion, x, y, ancho, 8.5f, multilinea: true);
        lb.Name = nombre;
        lb.TextAlignment = TextAlignment.TopCenter;
        return lb;
    }
}
