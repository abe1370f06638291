using System.Globalization;
using DevExpress.Drawing.Printing;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;

namespace IxriZo.Impresion;

/// <summary>
/// Medidas de impresión que derivan del papel elegido.
/// </summary>
public sealed class FormatoImpresion
{
    /// <summary>Claves que guardan el papel elegido, una por documento impreso.</summary>
    public const string ClaveTicketVenta = "FORMATO_IMPRESION_TICKET_VENTA";
    public const string ClaveCorte = "FORMATO_IMPRESION_CORTE";
    public const string ClaveMovCaja = "FORMATO_IMPRESION_MOV_CAJA";
    public const string ClaveAperturaCaja = "FORMATO_IMPRESION_APERTURA_CAJA";
    public const string ClaveTraspasoCaja = "FORMATO_IMPRESION_TRASPASO_CAJA";
    public const string ClaveCompra = "FORMATO_IMPRESION_COMPRA";
    public const string ClaveFactura = "FORMATO_IMPRESION_FACTURA";
    public const string ClaveComplementoPago = "FORMATO_IMPRESION_COMPLEMENTO_PAGO";
    public const string ClaveMovInventario = "FORMATO_IMPRESION_MOV_INVENTARIO";
    public const string ClaveListaSurtido = "FORMATO_IMPRESION_LISTA_SURTIDO";
    public const string ClaveProduccion = "FORMATO_IMPRESION_PRODUCCION";
    public const string ClaveCotizacion = "FORMATO_IMPRESION_COTIZACION";
    public const string ClavePagare = "FORMATO_IMPRESION_PAGARE";
    public const string ClaveReciboCliente = "FORMATO_IMPRESION_RECIBO_CLIENTE";
    public const string ClaveReciboProveedor = "FORMATO_IMPRESION_RECIBO_PROVEEDOR";
    public const string ClaveBoletoEstacionamiento = "FORMATO_IMPRESION_BOLETO_ESTAC";
    public const string ClaveReciboLavanderia = "FORMATO_IMPRESION_RECIBO_LAVANDERIA";
    // Clave heredada del formato de documentos, que siguen leyendo los documentos sin papel propio.
    private const string ClaveFormatoDocumentoHeredada = "DOC_FORMATO_TICKET";
    /// <summary>
    /// Márgenes izquierdo y derecho del área de impresión, guardados cada uno en su clave.
    /// </summary>
    public const string ClaveMargenIzquierdo = "RPT_MARGEN_IZQUIERDO";
    public const string ClaveMargenDerecho = "RPT_MARGEN_DERECHO";
    /// <summary>
    /// Tamaño general del texto de los reportes, en puntos.
    /// </summary>
    public const string ClavePuntosGlobal = "RPT_FUENTE_PUNTOS";

    // Clave del tamaño de letra propio de un documento.
    public static string ClavePuntosDe(string claveDocumento) => claveDocumento + "_PUNTOS";

    /// <summary>Clave con la que se guarda si un formato debe preguntar antes de imprimir.</summary>
    public static string ClavePreguntaDe(string claveDocumento) => claveDocumento + "_PREGUNTA";

    /// <summary>Si el formato está marcado para preguntar el medio antes de imprimir; leído al vuelo, sin guardar.</summary>
    public static bool PreguntaPapel(string claveFormato)
    {
        // Any failure to read or interpret the setting counts as not asking.
        try { return Core.Impresion.DestinoImpresora.Pregunta(new ConfigService().Get(ClavePreguntaDe(claveFormato))); }
        catch { return false; }
    }

    // Claves anteriores de la pregunta, que se trasladan a las del documento.
    public const string ClavePreguntaTicketDeAntes = "POS_PREGUNTA_FORMATO";
    public const string ClavePreguntaCotizacionDeAntes = "COTIZACION_PREGUNTA_FORMATO";

    public TipoFormatoImpresion Tipo { get; }
    public bool EsTermico { get; }
    public int PageWidth { get; }
    public int Margen { get; }
    /// <summary>
    /// Márgenes de cada lado, ya resueltos por la geometría del documento.
    /// </summary>
    public int MargenIzquierdo { get; }
    public int MargenDerecho { get; }
    /// <summary>
    /// Tamaño del cuerpo de los reportes, en puntos.
    /// </summary>
    public float Puntos { get; }
    /// <summary>
    /// Ancho medio de un carácter con el tamaño de letra resuelto.
    /// </summary>
    public float AnchoCaracter { get; }
    /// <summary>
    /// Si la geometría pedida se rechazó y se ajustó.
    /// </summary>
    public bool GeometriaAjustada { get; }
    /// <summary>
    /// Explicación de por qué se ajustó la geometría.
    /// </summary>
    public string? MotivoGeometria { get; }
    /// <summary>Texto disponible entre márgenes: de partida, 80 mm es 264 y 58 mm es 174.</summary>
    public int Util { get; }
    /// <summary>La columna de los captions: de partida, 164 en ticket de 80, 108 en ticket de 58 y 478 en carta.</summary>
    public int AnchoCaption { get; }
    public int AnchoValor => Util - AnchoCaption;
    /// <summary>Guiones de abajo de los totales: de cuántos caracteres, no el ancho del papel.</summary>
    public int Guiones { get; }
    public int Columnas { get; }
    public DXPaperKind PaperKind { get; }
    public bool Landscape { get; }
    /// <summary>Si sale del papel elegido o del predeterminado por antigüedad.</summary>
    public bool Configurado { get; }

    private FormatoImpresion(
        TipoFormatoImpresion tipo,
        bool configurado,
        int? margenIzquierdo = null,
        int? margenDerecho = null,
        float? puntos = null)
    {
        Configurado = configurado;
        switch (tipo)
        {
            case TipoFormatoImpresion.Termico58:
                Tipo = TipoFormatoImpresion.Termico58;
                EsTermico = true;
                // Each paper's Util is its PageWidth minus two margins: 190 − 2 × 8 = 174 here,
                // and 280 − 16 = 264 for 80 mm. These are starting values that the geometry below
                // may replace.
                PageWidth = 190; Margen = 8; Util = 174; AnchoCaption = 108; Guiones = 28;
                Columnas = 32;
                PaperKind = DXPaperKind.Custom;
                break;
            case TipoFormatoImpresion.Carta:
                Tipo = TipoFormatoImpresion.Carta;
                EsTermico = false;
                // Letter is 850 wide with margins of 40, leaving 770. Landscape below is 1100 − 80
                // = 1020.
                PageWidth = 850; Margen = 40; Util = 770; AnchoCaption = 478; Guiones = 126;
                Columnas = 126;
                PaperKind = DXPaperKind.Letter;
                break;
            case TipoFormatoImpresion.PropuestaEconomica:
                // Carta acostada.
                Tipo = TipoFormatoImpresion.PropuestaEconomica;
                EsTermico = false;
                Landscape = true;
                PageWidth = 1100; Margen = 40; Util = 1020; AnchoCaption = 632; Guiones = 166;
                Columnas = 166;
                PaperKind = DXPaperKind.Letter;
                break;
            case TipoFormatoImpresion.MediaCarta:
                Tipo = TipoFormatoImpresion.MediaCarta;
                EsTermico = false;
                PageWidth = 550; Margen = 30; Util = 490; AnchoCaption = 304; Guiones = 80;
                Columnas = 80;
                PaperKind = DXPaperKind.Statement;
                break;
            // Any type not listed above, including values outside the enum, is printed as 80 mm
            // thermal.
            default:
                Tipo = TipoFormatoImpresion.Termico80;
                EsTermico = true;
                PageWidth = 280; Margen = 8; Util = 264; AnchoCaption = 164; Guiones = 43;
                Columnas = 40;
                PaperKind = DXPaperKind.Custom;
                break;
        }

        // El útil, el ancho de captions y el de carácter salen juntos de los márgenes y el tamaño de letra.
        var geometria = GeometriaDocumento.Resolver(PageWidth, Margen, AnchoCaption, Util, EsTermico, margenIzquierdo, margenDerecho, puntos);
        MargenIzquierdo = geometria.MargenIzquierdo;
        MargenDerecho = geometria.MargenDerecho;
        Util = geometria.Util;
        AnchoCaption = geometria.AnchoCaption;
        Guiones = geometria.Guiones;
        Puntos = geometria.Puntos;
        AnchoCaracter = geometria.AnchoCaracter;
        GeometriaAjustada = geometria.Rechazado;
        MotivoGeometria = geometria.Motivo;

        // En papel térmico las columnas se quedan las del papel.
        if (!EsTermico)
            Columnas = geometria.Columnas;
    }

    /// <summary>Formato de un tipo de papel con los márgenes y el tamaño de letra generales.</summary>
    public static FormatoImpresion De(TipoFormatoImpresion tipo)
    {
        try
        {
            // A null document key means only the global point size is read, so any per-document
            // size is ignored here.
            var a = LeerAjustes(new ConfigService(), null);
            return new FormatoImpresion(tipo, true, a.Izquierdo, a.Derecho, a.Puntos);
        }
        catch { return DeFabrica(tipo); }
    }

    /// <summary>
    /// Formato con las medidas de fábrica, sin leer la configuración.
    /// </summary>
    public static FormatoImpresion DeFabrica(TipoFormatoImpresion tipo) => new(tipo, true);

    /// <summary>
    /// Formato para un documento que no tiene papel propio elegido.
    /// </summary>
    private static FormatoImpresion Heredado(TipoFormatoImpresion tipo, Ajustes a)
        => new(tipo, false, a.Izquierdo, a.Derecho, a.Puntos);

    /// <summary>
    /// Márgenes y tamaño de letra; el tamaño propio del documento manda sobre el de
    /// <see cref="ClavePuntosGlobal"/>.
    /// </summary>
    private static Ajustes LeerAjustes(ConfigService config, string? claveDocumento)
    {
        var porDocumento = claveDocumento is null ? null : LeerFlotante(config, ClavePuntosDe(claveDocumento));
        // A missing, empty or non-positive size for the document falls through to the global size,
        // and if that is also missing the value stays null.
        var puntos = porDocumento ?? LeerFlotante(config, ClavePuntosGlobal);
        return new Ajustes(LeerEntero(config, ClaveMargenIzquierdo), LeerEntero(config, ClaveMargenDerecho), puntos);
    }

    private static int? LeerEntero(ConfigService config, string clave)
    {
        var v = (config.Get(clave) ?? string.Empty).Trim();
        // Values are parsed with the invariant culture. Blank or unparseable text gives null, and
        // there is no range check, so negative margins reach the geometry unchanged.
        return v.Length > 0 && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    private static float? LeerFlotante(ConfigService config, string clave)
    {
        var v = (config.Get(clave) ?? string.Empty).Trim();
        // A zero or negative point size is treated as unset.
        return v.Length > 0 && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && n > 0f ? n : null;
    }

    /// <summary>
    /// Papel elegido para un documento; si no lo tiene, el del formato heredado o el del ancho
    /// del ticket.
    /// </summary>
    public static FormatoImpresion Para(string claveDocumento)
    {
        try
        {
            var config = new ConfigService();
            var ajustes = LeerAjustes(config, claveDocumento);
            // An empty or unrecognised stored value is not an error. It falls through to the
            // inherited rules.
            if (TryParse((config.Get(claveDocumento) ?? string.Empty).Trim(), out var tipo))
                return new FormatoImpresion(tipo, true, ajustes.Izquierdo, ajustes.Derecho, ajustes.Puntos);

            // Sin papel propio, algunos documentos siguen la clave de formato heredada.
            if (UsaFormatoDocumentoHeredado(claveDocumento))
            {
                var heredado = (config.Get(ClaveFormatoDocumentoHeredada) ?? string.Empty).Trim();
                // Only the value "Carta" is honoured from the inherited key, in any letter case.
                // Any other value falls through to the thermal width.
                if (string.Equals(heredado, "Carta", StringComparison.OrdinalIgnoreCase))
                    return Heredado(TipoFormatoImpresion.Carta, ajustes);
            }

            // Only the exact text "58" picks 58 mm. Anything else, including an empty value, gives
            // 80 mm.
            return Heredado(
                (config.Get("POS_ANCHO_PAPEL_MM") ?? string.Empty).Trim() == "58" ? TipoFormatoImpresion.Termico58 : TipoFormatoImpresion.Termico80,
                ajustes);
        }
        catch
        {
            // Un fallo al leer la configuración deja el ticket de 80 mm.
            return new FormatoImpresion(TipoFormatoImpresion.Termico80, false);
        }
    }

    /// <summary>
    /// True si el documento sigue la clave de formato heredada cuando no tiene papel propio.
    /// </summary>
    private static bool UsaFormatoDocumentoHeredado(string claveDocumento)
        => string.Equals(claveDocumento, ClaveMovCaja, StringComparison.OrdinalIgnoreCase)
        || string.Equals(claveDocumento, ClaveAperturaCaja, StringComparison.OrdinalIgnoreCase)
        || string.Equals(claveDocumento, ClaveCompra, StringComparison.OrdinalIgnoreCase)
        || string.Equals(claveDocumento, ClaveMovInventario, StringComparison.OrdinalIgnoreCase);

    public static string Etiqueta(TipoFormatoImpresion tipo) => tipo switch
    {
        TipoFormatoImpresion.Termico58 => "Térmico 58 mm",
        TipoFormatoImpresion.Carta => "Carta",
        TipoFormatoImpresion.MediaCarta => "Media carta",
        TipoFormatoImpresion.PropuestaEconomica => "Propuesta económica (hoja acostada)",
        _ => "Térmico 80 mm",
    };

    /// <summary>Valor con el que se guarda la elección en la configuración.</summary>
    public static string ValorConfig(TipoFormatoImpresion tipo) => tipo switch
    {
        TipoFormatoImpresion.Termico58 => "TERMICO_58",
        TipoFormatoImpresion.Carta => "CARTA",
        TipoFormatoImpresion.MediaCarta => "MEDIA_CARTA",
        TipoFormatoImpresion.PropuestaEconomica => "PROPUESTA_ECONOMICA",
        _ => "TERMICO_80",
    };

    /// <summary>Acepta el valor guardado sin importar mayúsculas.</summary>
    private static bool TryParse(string valor, out TipoFormatoImpresion tipo)
    {
        // Stored values compare in upper case with the invariant culture, so the letter case does
        // not matter.
        switch (valor.ToUpperInvariant())
        {
            case "TERMICO_80":
                tipo = TipoFormatoImpresion.Termico80;
                return true;
            case "TERMICO_58":
                tipo = TipoFormatoImpresion.Termico58;
                return true;
            case "CARTA":
                tipo = TipoFormatoImpresion.Carta;
                return true;
            case "MEDIA_CARTA":
                tipo = TipoFormatoImpresion.MediaCarta;
                return true;
            case "PROPUESTA_ECONOMICA":
                tipo = TipoFormatoImpresion.PropuestaEconomica;
                return true;
            default:
                // The out value is filled even on failure, and callers must check the return
                // value.
                tipo = TipoFormatoImpresion.Termico80;
                return false;
        }
    }

    /// <summary>Claves viejas de la pregunta y la nueva que las reemplaza.</summary>
    public static IReadOnlyList<(string Vieja, string Nueva)> PreguntaDeAntes { get; } =
    [
        (ClavePreguntaTicketDeAntes, ClavePreguntaDe(ClaveTicketVenta)),
        (ClavePreguntaCotizacionDeAntes, ClavePreguntaDe(ClaveCotizacion)),
    ];

    /// <summary>
    /// A null field means that setting is unset and the geometry uses its default.
    /// </summary>
    private readonly record struct Ajustes(int? Izquierdo, int? Derecho, float? Puntos);
}
