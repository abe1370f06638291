/*
 * Reads and checks the data used to report bank deposits to the top-up provider. LeerCatalogo
 * turns the provider's XML reply into banks, deposit types and invoice types, plus a shortened
 * reply code and message, and MotivoSinBancos explains an empty bank list from that code and
 * message. Referencia and ValidarReferencia normalize and check the cashier's reference against a
 * TipoDeposito from that catalog, and ValidarCuenta checks the origin account. Respuesta maps the
 * reply to a notice into a RespuestaAviso, and LeerEstado scrapes an HTML status table whose
 * statuses EsRechazo and EsAplicado classify. Every regex here shares the two-second timeout
 * Limite.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace IxriZo.Core.Recargas;

public static class DepositoEmida
{
    public const string ProductoEstado = "454";
    public const int MinutosEntreConsultas = 10;

    /// <summary>Largo máximo en bytes de la referencia bancaria al proveedor, ya con el prefijo del tipo de depósito.</summary>
    public const int MaxBytesReferencia = 64;
    /// <summary>
    /// Acotar keeps messages to at most 200 characters: a longer one becomes its first 199
    /// characters, trailing spaces trimmed, plus "…".
    /// </summary>
    public const int MaxMensajeCatalogo = 200;
    /// <summary>
    /// Codes are shortened the same way, to at most 12 characters.
    /// </summary>
    private const int MaxCodigoCatalogo = 12;

    public static CatalogoDepositos LeerCatalogo(XContainer? respuesta)
    {
        // A null reply gives three empty lists, and no code or message is read.
        if (respuesta == null)
        {
            return new CatalogoDepositos([], [], []);
        }
        // Elementos finds Bank elements at any depth, while Valor reads only their direct
        // children; a bank with no Id is dropped.
        var bancos = Elementos(respuesta, "Bank")
            .Select(b => new BancoDeposito(Valor(b, "Id"), Valor(b, "Description")))
            .Where(b => b.Id.Length > 0)
            .ToList();
        // FieldLength that is not an integer becomes 0, which ValidarReferencia reads as no length
        // limit. FieldType is uppercased so "n" still counts as numeric, and only TransferAccount
        // exactly "1" sets the transfer flag. Types with no Code are dropped.
        var depositos = Elementos(respuesta, "Deposit")
            .Select(d => new TipoDeposito(
                Valor(d, "BankId"),
                Valor(d, "Code"),
                Valor(d, "depositTypeId"),
                Valor(d, "Description"),
                Valor(d, "TransferAccount") == "1",
                int.TryParse(
                    Valor(d, "FieldLength"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int largo)
                    ? largo : 0,
                Valor(d, "FieldType").ToUpperInvariant(),
                Valor(d, "FieldPrefix"))
            {
                // An image name that ImagenApoyo rejects leaves UrlImagen empty.
                UrlImagen = DireccionImagen(Valor(d, "ImageName"))
            })
            .Where(t => t.Code.Length > 0)
            .ToList();
        // Solo los tipos de factura INV y NINV.
        var tipos = Elementos(respuesta, "Invoice")
            .Select(f => new TipoFactura(Valor(f, "Code").ToUpperInvariant(), Valor(f, "Description")))
            .Where(f => f.Code is "INV" or "NINV")
            .ToList();
        // The first name that has a non-empty leaf value wins, so ResponseCode takes priority over
        // ResultCode.
        string codigo = PrimerValor(respuesta, "ResponseCode", "ResultCode");
        string mensaje = PrimerValor(respuesta, "ResponseMessage", "Message");
        // When the reply has no code, message or banks, the provider may have sent bare text in
        // "return". A value starting with '<' is markup rather than a message, so it is not used.
        if (codigo.Length == 0 && mensaje.Length == 0 && bancos.Count == 0)
        {
            string devuelto = PrimerValor(respuesta, "return");
            if (!devuelto.StartsWith('<'))
            {
                mensaje = devuelto; // Texto suelto que devuelve el proveedor cuando rechaza el pedido.
            }
        }
        // Texto strips tags and collapses whitespace before Acotar shortens the result.
        return new CatalogoDepositos(bancos, depositos, tipos)
        {
            Codigo = Acotar(Texto(codigo), MaxCodigoCatalogo),
            Mensaje = Acotar(Texto(mensaje), MaxMensajeCatalogo),
        };
    }

    /// <summary>
    /// Returns empty when there are banks or nothing to report. For example, message "X" with code
    /// "7" yields "contestó: «X» (código 7)" inside the full sentence.
    /// </summary>
    public static string MotivoSinBancos(CatalogoDepositos catalogo)
    {
        if (catalogo == null || catalogo.Bancos.Count > 0)
        {
            return string.Empty;
        }
        string codigo = catalogo.Codigo;
        string texto = catalogo.Mensaje;
        if (codigo.Length == 0 && texto.Length == 0)
        {
            return string.Empty;
        }
        // A message is quoted, with the code appended when present; a code alone is reported as
        // having no explanation.
        string lo = texto.Length > 0
            ? "contestó: «" + texto + "»" + (codigo.Length > 0 ? " (código " + codigo + ")" : string.Empty)
            : "contestó con el código " + codigo + ", sin explicación";
        return "El proveedor de recargas no devolvió bancos para esta terminal y " + lo + ". " +
               "Con ese dato el proveedor puede indicar qué le falta a la terminal para avisar depósitos; mientras tanto, avise el depósito por los medios del proveedor.";
    }

    /// <summary>Referencia final: prefijo del tipo seguido de lo capturado, sin espacios y en mayúsculas.</summary>
    public static string Referencia(string capturada, TipoDeposito tipo)
    {
        // All whitespace is removed and the result is uppercased. With prefix "ab", both " ab 12
        // 3" and "123" become "AB123", because a prefix that was already typed is removed once
        // before it is added back.
        string normal = new string((capturada ?? string.Empty)
            .Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        string prefijo = (tipo.FieldPrefix ?? string.Empty).Trim().ToUpperInvariant();
        if (prefijo.Length > 0 && normal.StartsWith(prefijo, StringComparison.Ordinal))
        {
            normal = normal.Substring(prefijo.Length); // Por si copiaron la referencia completa.
        }
        return prefijo + normal;
    }

    /// <summary>Revisa la referencia ya con prefijo contra lo que pide el tipo (FieldType, FieldLength). Mensaje vacío si cabe.</summary>
    public static string ValidarReferencia(string capturada, TipoDeposito tipo)
    {
        string final = Referencia(capturada, tipo);
        string prefijo = (tipo.FieldPrefix ?? string.Empty).Trim().ToUpperInvariant();
        // Referencia always returns the prefix followed by the rest, so cutting the prefix's
        // length leaves exactly what the cashier entered.
        string sufijo = final.Substring(prefijo.Length);
        string aviso = prefijo.Length > 0 ? " (el sistema le agrega el prefijo «" + prefijo + "»)" : string.Empty;
        if (sufijo.Length == 0)
        {
            return "Capture la referencia del depósito que viene en el comprobante del banco" + aviso + ".";
        }
        // Only "N" and "NM" are numeric; any other FieldType, including empty, allows letters and
        // digits.
        bool numerica = tipo.FieldType is "N" or "NM";
        if (numerica && !sufijo.All(char.IsDigit))
        {
            return $"Para «{tipo.Descripcion}» la referencia lleva solo dígitos{aviso}.";
        }
        if (!numerica && !sufijo.All(char.IsLetterOrDigit))
        {
            return $"Para «{tipo.Descripcion}» la referencia lleva solo letras y números, sin guiones ni signos{aviso}.";
        }
        // The limit counts only the part after the prefix. With FieldLength 10 and 12 characters
        // captured, the message reports 12.
        if (tipo.FieldLength > 0 && sufijo.Length > tipo.FieldLength)
        {
            return $"Para «{tipo.Descripcion}» la referencia lleva hasta {tipo.FieldLength} caracteres después del prefijo; se capturaron {sufijo.Length}{aviso}.";
        }
        // This limit applies to the whole reference, prefix included, counted in UTF-8 bytes, so
        // accented letters count as two.
        if (Encoding.UTF8.GetByteCount(final) > MaxBytesReferencia)
        {
            return $"La referencia no puede pasar de {MaxBytesReferencia} caracteres.";
        }
        return string.Empty;
    }

    /// <summary>Revisa la cuenta de origen: solo dígitos, 18 si es CLABE y de 6 a 18 si no.</summary>
    public static string ValidarCuenta(string cuenta, bool esClabe)
    {
        // Whitespace is removed before counting, so "0123 4567 8901 2345 67" is a valid 18-digit
        // CLABE.
        string limpia = new string((cuenta ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        if (limpia.Length == 0 || !limpia.All(char.IsDigit))
        {
            return "La cuenta de origen lleva solo dígitos.";
        }
        if (esClabe)
        {
            return limpia.Length == 18
                ? string.Empty
                : $"La CLABE lleva 18 dígitos; se capturaron {limpia.Length}.";
        }
        return limpia.Length is < 6 or > 18
            ? $"La cuenta lleva de 6 a 18 dígitos; se capturaron {limpia.Length}."
            : string.Empty;
    }

    /// <summary>
    /// Matches English or Spanish prefixes without regard to case, so "Rejected" and "rechazado"
    /// both count.
    /// </summary>
    public static bool EsRechazo(string estatus)
    {
        string s = (estatus ?? string.Empty).Trim();
        return s.StartsWith("REJECT", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("RECHAZ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A status that matches neither this method nor EsRechazo is neither applied nor rejected.
    /// </summary>
    public static bool EsAplicado(string estatus)
    {
        string s = (estatus ?? string.Empty).Trim().ToUpperInvariant();
        return s.StartsWith("APPROV", StringComparison.Ordinal)
            || s.StartsWith("APPLIED", StringComparison.Ordinal)
            || s.StartsWith("PROCESSED", StringComparison.Ordinal)
            || s.StartsWith("APROB", StringComparison.Ordinal)
            || s.StartsWith("APLIC", StringComparison.Ordinal)
            || s.StartsWith("ACEPT", StringComparison.Ordinal);
    }

    public static string TipoCuenta(bool esClabe) => esClabe ? "CLAVE" : "PERSONAL";

    /// <summary>
    /// Non-digits are discarded first, so "12-3456" gives "3456"; fewer than five digits are
    /// returned whole.
    /// </summary>
    public static string UltimosCuatro(string cuenta)
    {
        string digitos = new string((cuenta ?? string.Empty).Where(char.IsDigit).ToArray());
        return digitos.Length > 4 ? digitos.Substring(digitos.Length - 4) : digitos;
    }

    /// <summary>
    /// Month first, with invariant digits and separators, e.g. "03/07/2024".
    /// </summary>
    public static string Fecha(DateTime fecha) => fecha.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Two decimals with a dot and no group separator, so 1234.5 gives "1234.50".
    /// </summary>
    public static string Monto(decimal monto) => monto.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// The code is trimmed, so " 00 " counts as success. The first flag is set only on success with
    /// a request id, and the second only for code -1, which also keeps the id.
    /// </summary>
    public static RespuestaAviso Respuesta(string? codigo, string mensaje, string paymentRequestId)
    {
        string cod = (codigo ?? string.Empty).Trim();
        string pid = (paymentRequestId ?? string.Empty).Trim();
        string msg = (mensaje ?? string.Empty).Trim();
        switch (cod)
        {
            case "1":
            case "01":
            case "00":
                // A success code without a request id is not taken as received.
                return pid.Length > 0
                    ? new RespuestaAviso(true, false, pid, string.Empty)
                    : new RespuestaAviso(false, false, string.Empty,
                        "El proveedor contestó sin número de solicitud; el aviso no se puede dar por recibido. Consulte el estado antes de repetirlo.");
            case "24":
                return new RespuestaAviso(false, false, string.Empty,
                    "El proveedor no reconoce el banco, el tipo de depósito o el tipo de factura (código 24). Vuelva a cargar los bancos del proveedor.");
            case "25":
                return new RespuestaAviso(false, false, string.Empty,
                    "La referencia del depósito no tiene el largo, el tipo o el prefijo que pide el banco (código 25).");
            case "-1":
                return new RespuestaAviso(false, true, pid,
                    "Este depósito ya estaba avisado al proveedor con la misma referencia bancaria (código −1); no se avisó dos veces.");
            default:
                return new RespuestaAviso(false, false, string.Empty,
                    "El proveedor rechazó el aviso" + (cod.Length > 0 ? " (código " + cod + ")" : string.Empty) + (msg.Length > 0 ? ": " + msg : string.Empty) + ".");
        }
    }

    /// <summary>
    /// The reply is unescaped first, and text with no "&lt;tr" yields an empty list.
    /// </summary>
    public static IReadOnlyList<EstadoDeposito> LeerEstado(string? respuesta)
    {
        List<EstadoDeposito> lista = [];
        string texto = CodigoRecarga.Desescapar(respuesta);
        if (!texto.Contains("<tr", StringComparison.OrdinalIgnoreCase))
        {
            return lista;
        }
        // Header texts are stripped of tags and uppercased so Col can match them.
        List<string> encabezados = Regex.Matches(texto, @"<th[^>]*>(.*?)</th>", RegexOptions.IgnoreCase | RegexOptions.Singleline, Limite)
            .Select(m => Texto(m.Groups[1].Value).ToUpperInvariant())
            .ToList();
        // Spaces are ignored when matching, so "Request Id" matches REQUESTID. A header that is
        // not found falls back to the given fixed position.
        int Col(string nombre, int porOmision) =>
            encabezados.FindIndex(u => u.Replace(" ", string.Empty, StringComparison.Ordinal) == nombre) is int i && i >= 0
                ? i : porOmision;
        int cReferencia = Col("REQUESTID", 0);
        int cFecha = Col("DATE", 1);
        int cMonto = Col("AMOUNT", 2);
        int cBanco = Col("BANK", 3);
        int cEstatus = Col("STATUS", 4);
        int cMotivo = Col("REJECTREASON", 5);
        foreach (Match tr in Regex.Matches(texto, @"<tr[^>]*>(.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline, Limite))
        {
            List<string> celdas = Regex.Matches(tr.Groups[1].Value, @"<td[^>]*>(.*?)</td>", RegexOptions.IgnoreCase | RegexOptions.Singleline, Limite)
                .Select(m => Texto(m.Groups[1].Value))
                .ToList();
            // Rows without td cells, such as a row of th headers, yield nothing.
            if (celdas.Count == 0)
            {
                continue; // Hilera de encabezados.
            }
            // A column beyond the row's cells reads as empty.
            string Celda(int c) => c < celdas.Count ? celdas[c] : string.Empty;
            // Rows without a reference are skipped.
            if (Celda(cReferencia).Length == 0)
            {
                continue;
            }
            // Dates are parsed with en-US rules and amounts with invariant rules that allow
            // thousands separators; a value that fails to parse is kept as null instead of
            // dropping the row.
            DateTime? fecha = DateTime.TryParse(Celda(cFecha), CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.None, out DateTime f)
                ? f : (DateTime?)null;
            decimal? monto = decimal.TryParse(Celda(cMonto), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal m)
                ? m : (decimal?)null;
            lista.Add(new EstadoDeposito(Celda(cReferencia), fecha, monto, Celda(cBanco), Celda(cEstatus).ToUpperInvariant(), Celda(cMotivo)));
        }
        return lista;
    }

    /// <summary>
    /// Matches by local name without regard to case or namespace, at any depth.
    /// </summary>
    private static IEnumerable<XElement> Elementos(XContainer c, string nombre) =>
        c.Descendants().Where(e => string.Equals(e.Name.LocalName, nombre, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only leaf elements are read, so a container with the same name as a wanted field is ignored.
    /// </summary>
    private static string PrimerValor(XContainer c, params string[] nombres)
    {
        foreach (string nombre in nombres)
        {
            string valor = Elementos(c, nombre).Where(e => !e.HasElements)
                .Select(e => e.Value.Trim()).FirstOrDefault(x => x.Length > 0) ?? string.Empty;
            if (valor.Length > 0)
            {
                return valor;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// The result never exceeds max. For example, with max 12 a 15-character text keeps 11
    /// characters, trailing spaces trimmed, plus "…".
    /// </summary>
    private static string Acotar(string s, int max) =>
        s.Length <= max ? s : s.Substring(0, max - 1).TrimEnd() + "…";

    /// <summary>Dirección de la imagen sin espacios; vacía si no es aceptable.</summary>
    public static string DireccionImagen(string imageName)
    {
        string limpia = Regex.Replace(imageName ?? string.Empty, @"\s+", string.Empty, RegexOptions.None, Limite);
        return ImagenApoyo.DireccionAceptable(limpia) ? limpia : string.Empty;
    }

    /// <summary>
    /// Reads the first direct child with that name, ignoring case; a missing child gives an empty
    /// string.
    /// </summary>
    private static string Valor(XElement e, string nombre) =>
        e.Elements().FirstOrDefault(x => string.Equals(x.Name.LocalName, nombre, StringComparison.OrdinalIgnoreCase))?.Value?.Trim() ?? string.Empty;

    /// <summary>
    /// Each tag becomes a space so words on either side stay apart, then whitespace runs collapse
    /// into single spaces.
    /// </summary>
    private static string Texto(string s) =>
        Regex.Replace(Regex.Replace(s ?? string.Empty, "<[^>]*>", " ", RegexOptions.None, Limite),
            @"\s+", " ", RegexOptions.None, Limite).Trim();

    /// <summary>
    /// A match that takes longer than this throws RegexMatchTimeoutException.
    /// </summary>
    private static readonly TimeSpan Limite = TimeSpan.FromSeconds(2);
}
