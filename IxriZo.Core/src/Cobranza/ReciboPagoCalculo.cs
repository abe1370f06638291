using System.Globalization;
using System.Text;

namespace IxriZo.Core.Cobranza;

/// <summary>
/// Reglas de cálculo y de correspondencia del recibo de pago, para poder probarlas sin la base ni la cola.
/// </summary>
public static class ReciboPagoCalculo
{
    /// <summary>Prefijo del folio del recibo que se le cobra al cliente.</summary>
    public const string PrefijoCliente = "RC";

    /// <summary>Prefijo del folio del recibo que guardamos cuando le pagamos al proveedor.</summary>
    public const string PrefijoProveedor = "RP";

    private const int DigitosFolio = 6;

    /// <summary>
    /// Folio impreso del recibo. Sale de la fila del movimiento, no de un contador propio: así el
    /// mismo pago imprime siempre el mismo folio y se puede buscar después en la BD.
    /// </summary>
    public static string FolioDe(ParteRecibo parte, long idMovimiento)
    {
        // Ids of zero or below yield an empty folio, which Validar then reports as an unregistered
        // payment.
        if (idMovimiento <= 0L)
            return string.Empty;

        string prefijo = parte == ParteRecibo.Proveedor ? PrefijoProveedor : PrefijoCliente;
        // Zero-padded to six digits with invariant culture, e.g. RC-000042 for movement 42; ids
        // above six digits print in full, unpadded.
        return prefijo + "-" + idMovimiento.ToString(new string('0', DigitosFolio), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Dice por qué el recibo no se debería imprimir, o devuelve vacío si está completo.
    /// Se revisa antes de mostrar la vista previa.
    /// </summary>
    public static IReadOnlyList<string> Validar(ReciboPagoDocumento? d)
    {
        var faltantes = new List<string>();
        if (d == null)
        {
            faltantes.Add("No hay comprobante que revisar.");
            return faltantes;
        }

        // The printed balance must equal the one recomputed from the previous balance, concept and
        // amount, so the receipt never contradicts the account statement.
        decimal saldoEsperado = CobranzaSaldoCalculo.NuevoSaldo(d.SaldoAnterior, d.Concepto, d.Importe);
        if (saldoEsperado != d.SaldoNuevo)
            faltantes.Add("El saldo del movimiento no cuadra con su importe; no se imprime el comprobante para no entregar un documento que contradice el estado de cuenta.");

        // Zero or negative amounts are rejected even though the balance check alone could pass
        // with them.
        if (d.Importe <= 0m)
            faltantes.Add("El importe del pago debe ser mayor que cero.");
        // An unset date is default(DateTime), which is how a missing date is detected.
        if (d.Fecha == default(DateTime))
            faltantes.Add("Falta la fecha del pago.");
        if (string.IsNullOrWhiteSpace(d.ContraparteNombre))
            faltantes.Add(d.Parte == ParteRecibo.Proveedor ? "Falta el nombre del proveedor al que se le paga." : "Falta el nombre del cliente que hace el pago.");
        if (string.IsNullOrWhiteSpace(d.EmpresaNombre))
            faltantes.Add("Faltan los datos del negocio que expide el comprobante; captúrelos en Configuración, Generales.");
        if (string.IsNullOrWhiteSpace(d.ImporteLetra))
            faltantes.Add("Falta el importe con letra.");
        if (string.IsNullOrWhiteSpace(d.Folio))
            faltantes.Add("Falta el folio del comprobante; el pago aún no está registrado.");

        return faltantes;
    }

    /// <summary>
    /// Con estas formas de pago el movimiento queda como SALVO BUEN COBRO: el dinero todavía no
    /// llegó. El cheque no es efectivo: puede rebotar, y hasta que el banco lo abone la venta no
    /// está pagada de veras.
    /// </summary>
    public static bool RequiereSalvoBuenCobro(string? formaPago)
    {
        // Accents and extra spaces are stripped and the text upper-cased first, so "Transferencia"
        // and "TRANSFERENCIA  SPEI" both match.
        string f = ClaveNombre(formaPago);
        if (f.Length == 0)
            return false;

        // Substring matching catches variants such as "CHEQUE NOMINATIVO" or "TRANSFERENCIA", and
        // any name containing these words is flagged as pending clearance.
        return f.Contains("CHEQUE", StringComparison.Ordinal)
            || f.Contains("CHECK", StringComparison.Ordinal)
            || f.Contains("TRANSFER", StringComparison.Ordinal)
            || f.Contains("SPEI", StringComparison.Ordinal)
            || f.Contains("WIRE", StringComparison.Ordinal);
    }

    // La comparación ignora acentos y espacios de más ("DÉBITO", "DEBITO  CREDITO").
    private static string ClaveNombre(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
            return string.Empty;

        var sb = new StringBuilder();
        bool espacio = false;
        // FormD splits accented letters into base letter plus combining mark, so skipping the
        // marks removes accents.
        foreach (char c in valor.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            if (char.IsWhiteSpace(c))
            {
                // Leading whitespace never sets the flag, so no leading space is emitted; runs of
                // spaces collapse to one.
                espacio = sb.Length > 0;
                continue;
            }
            // The pending space is written only before the next visible character, so trailing
            // spaces are dropped.
            if (espacio)
            {
                sb.Append(' ');
                espacio = false;
            }
            sb.Append(c);
        }

        // Recomposed to FormC before upper-casing so the comparisons see composed characters.
        return sb.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant();
    }
}

/// <summary>
/// Movimiento ya validado y presentado, que es todo lo que necesita el formato del recibo: ni un
/// solo dato se calcula dentro de la impresión.
/// </summary>
public sealed class ReciboPagoDocumento
{
    public ParteRecibo Parte { get; set; }

    public string Folio { get; set; } = "";

    public long IdMovimiento { get; set; }

    public DateTime Fecha { get; set; }

    public string Concepto { get; set; } = "";

    /// <summary>Siempre es un monto positivo.</summary>
    public decimal Importe { get; set; }

    public string ImporteLetra { get; set; } = "";

    public string Moneda { get; set; } = "MXN";

    public string FormaPago { get; set; } = "";

    public string Referencia { get; set; } = "";

    public decimal SaldoAnterior { get; set; }

    public decimal SaldoNuevo { get; set; }

    /// <summary>Movimiento recibido sin afectar el monto del cliente: no lleva dos columnas de saldo que nadie leería.</summary>
    public bool SinSaldos { get; set; }

    public bool SalvoBuenCobro { get; set; }

    public string Observaciones { get; set; } = "";

    public string EmpresaNombre { get; set; } = "";

    public string EmpresaRFC { get; set; } = "";

    public string EmpresaDomicilio { get; set; } = "";

    /// <summary>Cliente cuyo saldo se movió, o proveedor al que se le pagó.</summary>
    public string ContraparteNombre { get; set; } = "";

    public string ContraparteRFC { get; set; } = "";

    public string ContraparteDomicilio { get; set; } = "";

    /// <summary>Persona de la casa que registró el movimiento, para que el cliente pueda aclararlo.</summary>
    public string RecibioNombre { get; set; } = "";

    /// <summary>
    /// Ventas y devoluciones con folio que respalda este movimiento, ya resueltas en un solo texto.
    /// Vacío cuando no hay ninguna.
    /// </summary>
    public string DocumentosAplicados { get; set; } = "";

    public string UuidRelacionado { get; set; } = "";
}
