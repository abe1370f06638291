using System.Globalization;
using System.Text;

namespace IxriZo.Core.Recargas;

/// <summary>
/// Constructor puro del archivo de conciliación mensual que el proveedor compara contra su
/// <c>balance_trx_details</c>.
/// <para>
/// UNA línea por operación (<c>TransactionId</c>), con el monto de mostrador — el mismo que se
/// cobró al cliente.
/// </para>
/// </summary>
public static class ArchivoConciliacionEmida
{
    /// <summary>Encabezado FIJO, en el orden que el proveedor espera leer (no se reordena).</summary>
    public const string Encabezado = "FechaHora|TerminalId|TransactionId|InvoiceNo|ProductId|Monto|AccountId|ResponseCode|H2H";

    private const string FormatoFecha = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Los formatos de fecha con que puede llegar la fecha del proveedor, en orden de intento.
    /// </summary>
    private static readonly string[] FormatosProveedor =
    {
        FormatoFecha,
        "yyyy-MM-dd HH:mm:ss.f", "yyyy-MM-dd HH:mm:ss.ff", "yyyy-MM-dd HH:mm:ss.fff",
        "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff",
        "MM/dd/yyyy HH:mm:ss", "MM/dd/yyyy hh:mm:ss tt",
        "MM/dd/yyyy H:mm:ss:fff", "M/d/yyyy H:mm:ss:fff",
        "MM/dd/yyyy H:mm:ss"
    };

    /// <summary>
    /// Un renglón del archivo a partir de los datos de la operación.
    /// </summary>
    public static string Renglon(DateTime fechaRegistro, string fechaProveedor,
        string terminal,
        string transactionId, int invoiceNo, string productId, decimal monto, string referencia,
        string responseCode, string h2h)
    {
        // Fecha que dio el PROVEEDOR; si no vino o no se reconoce, la del registro.
        DateTime fecha;
        // Surrounding spaces are trimmed and the string is parsed with the invariant culture
        // against each format. A null, empty or unrecognised provider date falls back to the
        // registration date.
        fecha = DateTime.TryParseExact((fechaProveedor ?? string.Empty).Trim(), FormatosProveedor, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fp) ? fp : fechaRegistro;
        // The date is always written in the fixed format no matter which format it was read from,
        // and the amount always has two decimals with a period.
        return string.Join("|",
            fecha.ToString(FormatoFecha, CultureInfo.InvariantCulture),
            Campo(terminal),
            Campo(transactionId),
            invoiceNo.ToString(CultureInfo.InvariantCulture),
            Campo(productId),
            monto.ToString("0.00", CultureInfo.InvariantCulture),
            Campo(referencia),
            Campo(responseCode),
            Campo(h2h));
    }

    /// <summary>
    /// El archivo completo: encabezado + renglones, cada uno terminado con salto CR+LF.
    /// </summary>
    public static string Archivo(IEnumerable<string> renglones)
    {
        var sb = new StringBuilder();
        // The header is always written, so an empty or null list gives a file with only the header
        // line and its CR+LF.
        sb.Append(Encabezado).Append("\r\n");
        foreach (var renglon in renglones ?? Array.Empty<string>())
            sb.Append(renglon).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Nombre sugerido del archivo para descargar/mandar (el período abarcado en su nombre).
    /// </summary>
    public static string NombreSugerido(DateTime desde, DateTime hasta)
        => $"Conciliacion_Emida_{desde.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}_{hasta.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.txt";

    /// <summary>
    /// Sanea un campo de texto para que nunca rompa el archivo (pipe, saltos, tabuladores) y le quita
    /// los espacios de los lados.
    /// </summary>
    private static string Campo(string? valor)
    {
        // Pipes, line breaks and tabs become spaces before trimming, so a field made only of these
        // becomes empty. The column count always matches the header.
        var s = (valor ?? string.Empty)
            .Replace('|', ' ').Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        return s.Trim();
    }
}
