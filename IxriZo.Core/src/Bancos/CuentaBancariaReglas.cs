namespace IxriZo.Core.Bancos;

/// <summary>
/// Las reglas del catálogo de cuentas de banco: la revisión de los datos que se capturan de
/// una cuenta y la forma corta con la que se nombra en pantalla.
/// </summary>
public static class CuentaBancariaReglas
{
    /// <summary>Largo máximo del nombre de la cuenta.</summary>
    public const int MaximoNombre = 100;

    /// <summary>Largo máximo del nombre del banco.</summary>
    public const int MaximoBanco = 100;

    /// <summary>Largo máximo del número de cuenta de la sucursal.</summary>
    public const int MaximoNumeroCuenta = 30;

    /// <summary>Las monedas en que puede capturarse una cuenta.</summary>
    public static readonly IReadOnlyList<string> Monedas = ["MXN", "USD", "EUR"];

    /// <summary>
    /// Revisa los datos de una cuenta. La CLABE se valida con <c>ClabeValidador</c>. Los errores
    /// impiden guardar; las advertencias solo informan.
    /// </summary>
    /// <param name="otrasConLaMismaContable">
    /// Los nombres de las OTRAS cuentas que ya usan la cuenta contable que se quiere asignar.
    /// Solo se mira cuando <see cref="Captura.IdCuentaContable"/> viene con un valor.
    /// </param>
    public static Veredicto Validar(Captura c, IReadOnlyCollection<string>? otrasConLaMismaContable = null)
    {
        var errores = new List<string>();
        var advertencias = new List<string>();

        var nombre = (c.Nombre ?? string.Empty).Trim();
        if (nombre.Length == 0)
        {
            errores.Add("Escriba el nombre de la cuenta, como se reconoce en el negocio (por ejemplo «BBVA operación 1234»).");
        }
        else if (nombre.Length > MaximoNombre)
        {
            errores.Add($"El nombre pasa de {MaximoNombre} caracteres.");
        }

        if ((c.Banco ?? string.Empty).Trim().Length > MaximoBanco)
        {
            errores.Add($"El nombre del banco pasa de {MaximoBanco} caracteres.");
        }

        var numeroCuenta = (c.NumeroCuenta ?? string.Empty).Trim();
        if (numeroCuenta.Length > MaximoNumeroCuenta)
        {
            errores.Add($"El número de cuenta pasa de {MaximoNumeroCuenta} caracteres.");
        }
        else if (numeroCuenta.Length > 0 && !numeroCuenta.All(ch => ch is >= '0' and <= '9' or '-' or ' '))
        {
            errores.Add("El número de cuenta solo lleva dígitos (se aceptan guiones y espacios para leerlo mejor).");
        }

        // La CLABE se compara SOLO DIGITADA: se aceptan guiones y espacios al capturarla.
        var soloDigitos = SoloDigitos(c.Clabe);
        // The trimmed raw text decides whether a CLABE was entered at all; a value of only spaces
        // or dashes is treated as blank and raises no error, since an empty CLABE is optional.
        var textoClabe = (c.Clabe ?? string.Empty).Trim();
        if (textoClabe.Length > 0)
        {
            // Both checks are needed: the digit count alone would let letters through, because
            // SoloDigitos drops them. For example "0121 8000-1234" passes the character check but
            // fails with 12 digits.
            if (soloDigitos.Length != 18 || textoClabe.Any(ch => ch is not (>= '0' and <= '9' or ' ' or '-')))
            {
                errores.Add("La CLABE lleva exactamente 18 dígitos.");
            }
            else if (!IxriZo.Core.Bancario.ClabeValidador.EsValida(soloDigitos))
            {
                errores.Add("La CLABE no es válida: su dígito verificador no corresponde. Revise que no haya un dígito cambiado.");
            }
        }

        // Case and surrounding spaces are ignored, so " usd " is accepted as USD; an empty or null
        // currency always fails.
        var moneda = (c.Moneda ?? string.Empty).Trim().ToUpperInvariant();
        if (!Monedas.Contains(moneda))
        {
            errores.Add("Elija la moneda de la cuenta (MXN, USD o EUR).");
        }

        // El siguiente número de cheque: de 1 a 99999999.
        if (c.SiguienteCheque is { } nc && (nc < 1 || nc > 99999999))
        {
            errores.Add("El siguiente número de cheque no es válido.");
        }

        if (c.IdCuentaContable is null)
        {
            advertencias.Add("Sin cuenta contable, la póliza de los pagos de esta cuenta usa la cuenta con el rol BANCOS.");
        }
        else if (otrasConLaMismaContable is { Count: > 0 })
        {
            advertencias.Add("La cuenta contable ya la usa(n): " + string.Join(", ", otrasConLaMismaContable)
                + ". Así la balanza no se puede conciliar contra el estado de cuenta de cada banco.");
        }

        return new Veredicto(errores, advertencias);
    }

    /// <summary>Los dígitos de un texto, sin guiones, espacios ni nada más.</summary>
    public static string SoloDigitos(string? texto)
        => new((texto ?? string.Empty).Where(ch => ch is >= '0' and <= '9').ToArray());

    /// <summary>
    /// La forma corta con la que se nombra una cuenta en pantalla y en un renglón: «BBVA operación
    /// 1234 · ****4567», y se añade la moneda cuando no es MXN.
    /// </summary>
    public static string Etiqueta(string? nombre, string? numeroCuenta, string? moneda)
    {
        var n = (nombre ?? string.Empty).Trim();
        var solo = SoloDigitos(numeroCuenta);
        // The tail uses the last four digits after separators are removed, e.g. "0123-4567" gives
        // " · ****4567"; fewer than four digits omit the tail.
        var cola = solo.Length >= 4 ? " · ****" + solo[^4..] : string.Empty;
        var m = (moneda ?? string.Empty).Trim().ToUpperInvariant();
        // MXN and a blank currency add no suffix, so only USD or EUR labels show it.
        return n + cola + (m.Length > 0 && m != "MXN" ? " · " + m : string.Empty);
    }

    /// <summary>Los datos que el operador captura de una cuenta, ya sin la llave primaria.</summary>
    public sealed record Captura(
        string? Nombre,
        string? Banco,
        string? NumeroCuenta,
        string? Clabe,
        string? Moneda,
        int? SiguienteCheque,
        int? IdCuentaContable);

    /// <summary>El resultado de <see cref="Validar"/>: lo que veta y lo que solo avisa.</summary>
    public sealed record Veredicto(
        IReadOnlyList<string> Errores,
        IReadOnlyList<string> Advertencias)
    {
        /// <summary>
        /// Si la captura se puede guardar. Las advertencias NUNCA vetan.
        /// </summary>
        public bool Procede => Errores.Count == 0;
    }
}
