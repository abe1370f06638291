using System.Text.RegularExpressions;

namespace IxriZo.Core.Cajas;

/// <summary>
/// Recargar el monedero de un cliente es meter dinero a la caja que la atiende.
///
/// <para>El corte reconoce una recarga por su bandera declarada o por el origen
/// <see cref="OrigenRecarga"/> del documento.</para>
/// </summary>
public static class MonederoCaja
{
    /// <summary>
    /// El origen con que se etiqueta el documento de una recarga del monedero.
    /// </summary>
    public const string OrigenRecarga = "MonederoRecarga";

    /// <summary>
    /// Accepts a plain or bracketed identifier, optionally dot-qualified, such as dbo.[Origen Doc].
    /// CondicionSql inserts column names directly into SQL text, so only these shapes are let
    /// through.
    /// </summary>
    private static readonly Regex Columna = new(
        @"^(\[[^\]]+\]|[A-Za-z_@#][A-Za-z0-9_@#$]*)(\.(\[[^\]]+\]|[A-Za-z_@#][A-Za-z0-9_@#$]*))*$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Decide si una recarga se asienta como cobro de la caja y con qué forma de pago. Sin
    /// importe positivo o sin una forma de pago válida no se asienta nada.
    /// </summary>
    public static PlanRecargaCaja Planear(decimal importe, int? idFormaPago, bool hayCatalogoFormas)
    {
        // The checks run in order: amount, then missing form, then non-positive id. A zero amount
        // is rejected before the form is looked at.
        if (importe <= 0)
            return new PlanRecargaCaja(
                false, null, 0,
                "Una recarga de importe cero o negativo no mueve dinero: no se asienta nada.");

        // A null form is read as a courtesy top-up when the catalog has forms. When the catalog is
        // empty, it is read as a setup problem.
        if (idFormaPago is null)
            return new PlanRecargaCaja(
                false, null, 0,
                hayCatalogoFormas
                    ? "Recarga SIN COBRO (cortesía, promoción o corrección): no entró dinero al cajón, " +
                      "así que no se asienta. Si el cliente sí pagó, elija la forma de pago."
                    : "El catálogo de formas de pago está vacío, así que no hay con qué declarar por dónde " +
                      "entró el dinero. Capture al menos una forma en Catálogos.");

        if (idFormaPago.Value <= 0)
            return new PlanRecargaCaja(
                false, null, 0,
                "La forma de pago capturada no es válida: sin ella el corte clasificaría el movimiento " +
                "como SIN FORMA, que no cuenta como efectivo y deja el cajón descuadrado sin que nada lo diga.");

        // The amount is rounded away from zero. For example, 10.125 is saved as 10.13.
        return new PlanRecargaCaja(
            true, idFormaPago, Math.Round(importe, 2, MidpointRounding.AwayFromZero),
            string.Empty);
    }

    /// <summary>
    /// Si un documento del corte es una recarga del monedero.
    ///
    /// <para>Manda la bandera declarada; sin ella, el <c>OrigenDocumento</c>. La comparación es
    /// sin mayúsculas.</para>
    /// </summary>
    public static bool EsRecarga(bool? declarado, string? origenDocumento)
    {
        // A declared false does not decide anything. It falls through to the origin check, the
        // same as null.
        if (declarado == true) return true;
        var origen = (origenDocumento ?? string.Empty).Trim();
        // The origin is trimmed and compared case-insensitively. Null or blank is never a top-up.
        return origen.Length > 0 && origen.Equals(OrigenRecarga, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// La condición SQL que reconoce una recarga: la bandera declarada, si se indica su
    /// columna, o el origen del documento.
    /// </summary>
    public static string CondicionSql(string colDeclarado, string colOrigen)
    {
        if (string.IsNullOrWhiteSpace(colOrigen))
            throw new ArgumentException("Falta la columna de origen.", nameof(colOrigen));
        if (!Columna.IsMatch(colOrigen))
            throw new ArgumentException("La columna de origen no es un nombre de columna válido.", nameof(colOrigen));
        if (!string.IsNullOrWhiteSpace(colDeclarado) && !Columna.IsMatch(colDeclarado))
            throw new ArgumentException("La columna declarada no es un nombre de columna válido.", nameof(colDeclarado));

        // ISNULL turns a null origin into '', so documents without an origin do not match.
        var enOrigen = $"(ISNULL({colOrigen},'') = N'{OrigenRecarga}')";

        // The declared column is optional. When it is given, a null flag counts as 0, and either
        // the flag or the origin is enough.
        return string.IsNullOrWhiteSpace(colDeclarado)
            ? enOrigen
            : $"(ISNULL({colDeclarado}, 0) = 1 OR {enOrigen})";
    }
}

/// <summary>
/// Lo que toca guardar para que una recarga entre al corte de la caja que la atiende.
/// </summary>
/// <param name="Asienta">Si la recarga se declara como cobro de la caja.</param>
/// <param name="IdFormaPago">En qué forma entró el dinero; <c>null</c> cuando no se asienta.</param>
/// <param name="Importe">El importe a 2 decimales; cero cuando no se asienta.</param>
/// <param name="Motivo">Por qué no se asienta; vacío cuando sí.</param>
public readonly record struct PlanRecargaCaja(
    bool Asienta,
    int? IdFormaPago,
    decimal Importe,
    string Motivo);
