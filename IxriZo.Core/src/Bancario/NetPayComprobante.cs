using System.Globalization;
using System.Text;

namespace IxriZo.Core.Bancario;

/// <summary>
/// Arma el comprobante lógico de una operación NetPay aprobada o cancelada
/// (spec §9.6 y §14.1). Función pura: lee el
/// <see cref="NetPayResultado"/> del módulo <c>bancomer-net-pay</c>
/// v1.2.13 —cada dato NetPay vive en la bolsa
/// <see cref="NetPayResultado.Campos"/>— y produce la secuencia
/// ordenada por pantalla o impresora; la forma visual queda a la capa
/// de UI. Solo se arma con autorización positiva (<c>00</c>) o
/// cancelación (§14.1.2 #12 y §14.1.9); una declinación (<c>05</c>) no
/// produce comprobante porque no hay transacción que comprobar.
/// El carril es local: no imprime ni exige red, así que vale sin
/// terminal (§12.6).
///
/// Los renglones respetan las reglas del campo
/// (<see cref="NetPayResultado.Campo"/>): importes a "dos decimales" —
/// el total lleva el signo adelante, como en el módulo ("-30.00"), y el
/// resto va sin signo—; el enmascarado del número de cuenta deja las
/// cuatro últimas dígitos y nunca sale completo ni en la copia del
/// negocio; y el nombre del comercio se saca de los propios campos
/// (<c>cardTypeName</c>, <c>storeName</c>) cuando la caja no lo da.
/// </summary>
public static class NetPayComprobante
{
    /// <summary>Destino "terminal" o "impresora" en los datos del bloque.</summary>
    public const string ClaveDestino = "NETPAY_COMPROBANTE";
    public const string DestinoTerminal = "TERMINAL";
    public const string DestinoImpresora = "IMPRESORA";

    /// <summary>
    /// Preferencia "imprimir también la copia del negocio" en los datos
    /// del bloque (plan N10, T3): "0" (default) o "1", en clave aparte
    /// para no romper los bloques que solo guardan el destino.
    /// </summary>
    public const string ClaveCopiaNegocio = "NETPAY_COMPROBANTE_COPIA_NEGOCIO";

    /// <summary>Renglón de reimpresión (<c>{receipt}</c> del §14.1.2 #12).</summary>
    public const string Duplicado = "-----DUPLICADO-----";

    /// <summary>Leyenda del cargo NetPay (§14.1.2 #12); el logo va aparte.</summary>
    public const string LeyendaNetPay =
        "RECUERDA QUE EN TU ESTADO DE CUENTA EL CARGO APARECERÁ A NOMBRE DE NETPAY";

    /// <summary>Línea de autorización según el lector (§14.1.2 #12): NIP, chip+firma o sin firma.</summary>
    public const string ConNip = "FIRMADO ELECTRÓNICAMENTE";
    public const string ConFirma = "FIRMA DIGITALIZADA";
    public const string SinFirma = "AUTORIZADO SIN FIRMA";

    /// <summary>Rótulos de las dos copias del ticket físico (spec v1.8 §9.6).</summary>
    public const string CopiaCliente = "COPIA CLIENTE";
    public const string CopiaNegocio = "COPIA NEGOCIO";

    /// <summary>
    /// ¿El valor guardado en los datos del bloque pide el comprobante en
    /// impresora? Solo ese valor lo decide; el default —ausente o
    /// cualquier otro— es la terminal (plan N10, T2).
    /// </summary>
    public static bool EnImpresora(string? valor) =>
        string.Equals(valor?.Trim(), DestinoImpresora, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ¿Hay comprobante que armar? Solo con un resultado aprobado, de
    /// cancelación o de reimpresión; en cualquier otro no hay transacción
    /// que comprobar y no se arma nada (spec v1.8 §14.1.2 #12).
    /// </summary>
    public static bool SePuedeArmar(NetPayResultado r) =>
        r is not null && (r.Aprobada || r.Clase is
            ClaseResultadoNetPay.Cancelacion or ClaseResultadoNetPay.Reimpresion);

    /// <summary>Variante fiscal del ticket físico (spec v1.8 §9.6).</summary>
    public static VarianteComprobanteNetPay Variante(NetPayResultado r)
    {
        ArgumentNullException.ThrowIfNull(r);

        string modulo = Mayus(r.ReprintModule);
        // A non-"00" response code, or a module code of D, RV or PRV, is treated as a decline
        // before any cancellation check, so a cancellation that came back rejected still prints as
        // a decline.
        if (r.ResponseCode != "00"
            || modulo is "D" or "RV" or "PRV")
            return VarianteComprobanteNetPay.Declinacion;

        return EsCancelacion(r, modulo)
            ? VarianteComprobanteNetPay.Cancelacion
            : VarianteComprobanteNetPay.Venta;
    }

    /// <summary>
    /// ¿La impresión sostiene la copia del negocio? En declinación no hay
    /// ticket (spec v1.8 §9.6).
    /// </summary>
    public static bool LlevaCopiaNegocio(NetPayResultado r) =>
        SePuedeArmar(r) && Variante(r) != VarianteComprobanteNetPay.Declinacion;

    /// <summary>
    /// Arma el comprobante lógico de la copia indicada del ticket físico
    /// (cliente o negocio). La impresión aplica los saltos de línea entre
    /// copias.
    /// </summary>
    public static IReadOnlyList<LineaComprobanteNetPay> Armar(
        NetPayResultado r,
        string? nombreComercio,
        CopiaComprobanteNetPay copia,
        string? storeIdDeLaCaja = null)
    {
        var lineas = new List<LineaComprobanteNetPay>();
        if (!SePuedeArmar(r)) return lineas;

        string modulo = Mayus(r.ReprintModule);
        VarianteComprobanteNetPay variante = Variante(r);
        bool declinacion = variante == VarianteComprobanteNetPay.Declinacion;

        // ---- Cabecera ---------------------------------------------------
        if (r.EsReimpresion) Adicionar(Duplicado);
        Etiqueta("AFILIACIÓN", r.Campo("affiliation"));
        Etiqueta("TIPO DE TRANSACCIÓN", TipoDeTransaccion(r, modulo));
        Adicionar(r.Campo("streetName"));
        Etiqueta("NÚMERO DE COMERCIO", r.Campo("storeId") ?? storeIdDeLaCaja);
        Adicionar(r.Campo("cityName"));
        // Número de cuenta enmascarado con las 4 últimas (o, si el módulo
        // lo manda ya enmascarado, el spanRoute ".. 0013").
        string digitos = Ultimos4(r.CardNumber ?? r.Campo("spanRoute"));
        if (digitos.Length > 0)
        {
            // Amex accounts get 11 asterisks and the rest get 12, so with the four digits added
            // the line runs 15 or 16 positions. For example, "1234567890120013" prints as twelve
            // asterisks followed by "0013".
            int asteriscos = EsAmex(r.CardTypeName) ? 11 : 12;
            lineas.Add(new LineaComprobanteNetPay(
                "NÚMERO DE CUENTA: " + new string('*', asteriscos) + digitos,
                Fuerte: false, Centrada: false));
        }
        Adicionar(RenglonTarjeta(r));

        // ---- Detalle de importes ----------------------------------------
        decimal? total = Importe(r.Amount) ?? Importe(r.Campo("authAmount"))
            ?? Importe(r.Campo("tipLessAmount"));
        if (!declinacion)
        {
            decimal retiro = Importe(r.Campo("cashbackAmount")) ?? 0m;
            decimal comision = Importe(r.Campo("cashbackFee")) ?? 0m;
            decimal propina = Importe(r.TipAmount) ?? 0m;

            if (retiro > 0m) Etiqueta("RETIRO DE EFECTIVO", Dinero(retiro));
            if (retiro > 0m && comision > 0m) Etiqueta("COMISIÓN POR RETIRO", Dinero(comision));
            // Con retiro, a la base se le restan el retiro y la comisión.
            if (retiro > 0m && total is not null) Etiqueta("SUBTOTAL", Dinero(total.Value - retiro - comision));
            else if (propina > 0m)
            {
                // A tipLessAmount sent by the module wins over the arithmetic. Otherwise, a total
                // of 105.23 with a 5.23 tip gives SUBTOTAL $100.00.
                decimal? baseSin = Importe(r.Campo("tipLessAmount"))
                    ?? (total is null ? null : total.Value - propina);
                if (baseSin is not null) Etiqueta("SUBTOTAL", Dinero(baseSin.Value));
            }
            if (propina > 0m) Etiqueta("PROPINA", Dinero(propina));
        }
        // A missing, non-numeric, zero or negative promotion prints no installment line.
        if (int.TryParse(Limpio(r.Promotion), NumberStyles.Integer, CultureInfo.InvariantCulture, out int meses)
            && meses > 0)
            Adicionar(meses.ToString(CultureInfo.InvariantCulture) + " MESES SIN INTERESES");

        // ---- Total ------------------------------------------------------
        if (total is not null)
            lineas.Add(new LineaComprobanteNetPay(
                "TOTAL: M.N. " + (variante == VarianteComprobanteNetPay.Cancelacion ? "-" : "")
                + Dinero(Math.Abs(total.Value)), Fuerte: true, Centrada: true));

        // ---- Identificadores --------------------------------------------
        Etiqueta("FOLIO", r.FolioNumber);
        Etiqueta("LOT NUM", r.Campo("moduleLote"));
        Etiqueta("CARGO", r.Campo("moduleCharge"));
        Etiqueta(DestinoTerminal, r.TerminalId);
        if (!declinacion)
        {
            Etiqueta("RRN", r.Campo("rrnNumber"));
            Etiqueta("ORDERID", r.OrderId);
            Etiqueta("APROBACIÓN", r.AuthCode);
        }
        Etiqueta("FECHA Y HORA", r.TransDate ?? r.TicketDate);

        // ---- Chip / firma / titular / leyenda ---------------------------
        if (declinacion)
        {
            string? causa = Limpio(r.Message);
            string motivo = modulo is "RV" or "PRV"
                ? NetPayResultado.DescribirModulo(modulo)
                : string.Empty;
            Adicionar(r.ResponseCode);
            // The module message is printed only when the RV/PRV description doesn't already
            // contain it, so the same text doesn't appear twice.
            if (causa.Length > 0
                && motivo.IndexOf(causa, StringComparison.OrdinalIgnoreCase) < 0)
                Adicionar(causa);
            Adicionar(motivo);
        }
        else
        {
            Etiqueta("ARQC", Enmascarado(r.Campo("arqc")));
            Etiqueta("TC", Enmascarado(r.Campo("transactionCertificate")));
            Etiqueta("AID", r.Campo("aid"));
            Etiqueta("APP LABEL", r.Campo("applicationLabel"));
            // A PIN takes priority over a captured signature. If neither is present, the line
            // reads "AUTORIZADO SIN FIRMA".
            Adicionar(EsVerdadero(r.Campo("hasPin")) ? ConNip
                : Limpio(r.Campo("hexSign")).Length > 0 ? ConFirma : SinFirma);
            Adicionar(r.Campo("customerName"));
        }

        Adicionar(copia == CopiaComprobanteNetPay.Negocio
            ? CopiaNegocio
            : CopiaCliente);
        if (!declinacion) Adicionar(LeyendaNetPay);

        // ---- Pie --------------------------------------------------------
        Adicionar(r.Campo("rePrintDate"));
        // The name supplied by the register wins, and the module's storeName is used only when
        // that is blank or the literal "null".
        string? comercio = Limpio(nombreComercio);
        if (comercio.Length == 0) comercio = Limpio(r.Campo("storeName"));
        Adicionar(comercio.Length > 0 ? "Ticket Personalizado de " + comercio : "Ticket Personalizado");

        return lineas;

        // Blank values are dropped here, so every optional field simply leaves no line and the
        // caller never needs to check for null.
        void Adicionar(string? linea)
        {
            string t = Limpio(linea);
            if (t.Length > 0) lineas.Add(new LineaComprobanteNetPay(t, Fuerte: false, Centrada: true));
        }

        void Etiqueta(string rotulo, string? valor)
        {
            string t = Limpio(valor);
            if (t.Length > 0) lineas.Add(new LineaComprobanteNetPay(rotulo + ": " + t, Fuerte: false, Centrada: false));
        }
    }

    /// <summary>Cancelación: <c>R</c> con <c>trans_type = V</c> (§14.1.9).</summary>
    private static bool EsCancelacion(NetPayResultado r, string modulo)
        => r.Clase == ClaseResultadoNetPay.Cancelacion
        || Mayus(r.TransType) == "V"
        || modulo == "V";

    private static string TipoDeTransaccion(NetPayResultado r, string modulo)
    {
        if (EsCancelacion(r, modulo)) return "CANCELACIÓN";
        return Mayus(r.TransType) switch
        {
            "PRE" => "CHECK IN",
            "POA" => "CHECK OUT",
            _ => "VENTA",
        };
    }

    /// <summary>"BBVA DIGITAL / VISA / CRÉDITO" (§14.1.2 #12 y #17).</summary>
    private static string RenglonTarjeta(NetPayResultado r)
    {
        // cardType: "C" crédito, "D" débito, "V" valera; otros valores
        // pasan tal cual.
        string tipoTexto = Mayus(r.CardType) switch
        {
            "C" => "CRÉDITO",
            "D" => "DÉBITO",
            "V" => "VALERA",
            var otro => otro,
        };
        // Un "U" como dato no dice nada útil y se omite.
        var partes = new List<string>(3);
        foreach (string? candidata in new[] { r.CardTypeName, r.BankName, tipoTexto })
        {
            string? t = Limpio(candidata);
            // A lone "U" is skipped in any of the three parts. For example, a bank name of "U"
            // gives "VISA / CRÉDITO".
            if (t.Length > 0 && !t.Equals("U", StringComparison.OrdinalIgnoreCase))
                partes.Add(t);
        }
        return string.Join(" / ", partes);
    }

    private static bool EsAmex(string? marca)
    {
        string m = Mayus(marca).Replace(" ", string.Empty);
        return m is "AMEX" or "AMERICANEXPRESS";
    }

    /// <summary>Las cuatro últimas dígitos del número de cuenta, o lo poco que haya.</summary>
    private static string Ultimos4(string? cuenta)
    {
        var digitos = new StringBuilder();
        string texto = cuenta ?? string.Empty;
        for (int i = 0; i < texto.Length; i++)
            if (char.IsDigit(texto[i])) digitos.Append(texto[i]);
        // With four digits or fewer, all of them are returned, so a short value still prints with
        // the full asterisk prefix.
        return digitos.Length <= 4 ? digitos.ToString() : digitos.ToString(digitos.Length - 4, 4);
    }

    /// <summary>El ARQC o el <c>transactionCertificate</c> sin el cripto completo.</summary>
    private static string Enmascarado(string? valor)
    {
        string? t = Limpio(valor);
        if (t.Length == 0) return string.Empty;
        // There are always 12 asterisks, whatever the real length, so the printed line never
        // reveals how long the cryptogram is.
        return new string('*', 12) + (t.Length <= 4 ? t : t.Substring(t.Length - 4));
    }

    private static decimal? Importe(string? texto)
        => decimal.TryParse(
            Limpio(texto),
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out decimal importe)
           ? importe
           : null;

    /// <summary>Dos decimales y miles (spec v1.8 §9.6: "$1,002.00").</summary>
    private static string Dinero(decimal importe)
        => "$" + Math.Round(importe, 2, MidpointRounding.AwayFromZero).ToString("#,##0.00", CultureInfo.InvariantCulture);

    private static string Limpio(string? s)
    {
        string t = (s ?? string.Empty).Trim();
        // A literal "null" text from the module is treated the same as an empty value.
        return t.Equals("null", StringComparison.OrdinalIgnoreCase) ? string.Empty : t;
    }

    private static string Mayus(string? s) => Limpio(s).ToUpperInvariant();

    /// <summary>
    /// Only "true" (any case) or exactly "1" counts as true. Anything else, including "yes" or "
    /// 1", is false.
    /// </summary>
    private static bool EsVerdadero(string? v)
        => v is not null && (v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1");
}
