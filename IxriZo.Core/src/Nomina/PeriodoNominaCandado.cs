using System.Globalization;

namespace IxriZo.Core.Nomina;

/// <summary>
/// Candado de un período de nómina. Una vez cerrado ya no se calcula, recalcula ni borra sobre él.
/// </summary>
/// <remarks>
/// La autorización que exige cerrar o reabrir y el registro en la bitácora se resuelven fuera de
/// esta clase; aquí solo vive el modelo.
/// </remarks>
public static class PeriodoNominaCandado
{
    /// <summary>Valores de <c>nom_Estado</c>.</summary>
    public const string Abierto = "Abierto";
    /// <summary>Valores de <c>nom_Estado</c>.</summary>
    public const string Cerrado = "Cerrado";

    /// <summary>Códigos de <c>nom_Accion</c> en la bitácora.</summary>
    public const string AccionCierre = "NominaPeriodoCerrado";
    /// <summary>Códigos de <c>nom_Accion</c> en la bitácora.</summary>
    public const string AccionReapertura = "NominaPeriodoReabierto";

    /// <summary>Nombre de la entidad del periodo en la bitácora.</summary>
    public const string Entidad = "NominaPeriodo";

    /// <summary>
    /// <c>true</c> si el estado corresponde a un período cerrado. La comparación no distingue
    /// mayúsculas e ignora espacios alrededor, de modo que un valor no canónico (<c>CERRADO</c>,
    /// <c> Cerrado</c>) también cuenta como cerrado. Cualquier estado distinto de <c>Cerrado</c>
    /// se toma como abierto.
    /// </summary>
    public static bool EsCerrado(string? estado) =>
        string.Equals((estado ?? string.Empty).Trim(), Cerrado, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// <c>true</c> si los recibos del período todavía se pueden capturar, recalcular o borrar.
    /// </summary>
    public static bool PermiteCambiarRecibos(string? estado) => !EsCerrado(estado);

    /// <summary>Mensaje del bloqueo. Se repite en la captura, el recálculo y el borrado.</summary>
    public static string MensajeCerrado(DateTime inicio, DateTime fin) =>
        $"El período del {Fecha(inicio)} al {Fecha(fin)} está CERRADO: sus recibos ya no se capturan, recalculan ni "
        + "borran. Se pueden consultar, imprimir y timbrar. Para corregirlo, reabra el período (requiere el permiso «Cierre y reapertura de periodos de nómina»).";

    /// <summary>
    /// Validación de <b>negocio</b> del cierre: un período ya cerrado no se vuelve a cerrar.
    /// </summary>
    public static string? ValidarCierre(string? estado) =>
        EsCerrado(estado) ? "El período ya está cerrado." : null;

    /// <summary>
    /// Validación de <b>negocio</b> de la reapertura: solo aplica a un período cerrado y exige el
    /// motivo.
    /// </summary>
    public static string? ValidarReapertura(string? estado, string? motivo)
    {
        // The state is checked before the reason, so an open period reports "not closed" even when
        // the reason is also blank.
        if (!EsCerrado(estado)) return "El período no está cerrado.";
        // A reason of spaces alone counts as missing, the same as null or empty.
        if (string.IsNullOrWhiteSpace(motivo))
            return "El motivo es obligatorio: queda en la bitácora y es lo que se consulta cuando un recibo pagado cambia.";
        return null;
    }

    /// <summary>Detalle con el que queda el evento de <see cref="AccionCierre"/>.</summary>
    public static string DetalleCierre(DateTime inicio, DateTime fin, int recibos, string autorizo) =>
        $"Se cierra el período del {Fecha(inicio)} al {Fecha(fin)} con {recibos.ToString(CultureInfo.InvariantCulture)} "
        + $"recibo(s). Autorizó {autorizo}.";

    /// <summary>
    /// Detalle con el que queda el evento de <see cref="AccionReapertura"/>. Distingue si se sabe
    /// quién cerró el período, si solo se sabe cuándo, o si no se sabe ninguna de las dos cosas.
    /// </summary>
    public static string DetalleReapertura(DateTime inicio, DateTime fin,
        string? cerradoPor, DateTime? fechaCierre, string autorizo, string motivo)
    {
        // Three cases: with cerradoPor the closer is named, with the date added when it is known;
        // without cerradoPor but with a date only the date is given; with neither both are
        // reported as unknown. An empty cerradoPor is handled like null, but one made only of
        // spaces takes the first branch and leaves a blank name.
        string quien = string.IsNullOrEmpty(cerradoPor)
            ? fechaCierre is { } f
                ? $"Se había cerrado el {Fecha(f)}; quién lo cerró no se registraba antes de octubre de 2026."
                : "No se sabe quién lo cerró ni cuándo."
            : $"Lo había cerrado {cerradoPor.Trim()}" + (fechaCierre is { } c ? $" el {Fecha(c)}." : ".");
        // The reason is trimmed and null becomes empty, so the text always ends in "Motivo:" even
        // with no reason. ValidarReapertura should run first so that a blank reason is never
        // logged.
        return $"Se reabre el período del {Fecha(inicio)} al {Fecha(fin)}. {quien} Autorizó {autorizo}. "
            + $"Motivo: {(motivo ?? string.Empty).Trim()}";
    }

    /// <summary>
    /// A fixed format and the invariant culture make messages and log details read the same on any
    /// server culture, for example "05/03/2026".
    /// </summary>
    private static string Fecha(DateTime d) => d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
}
