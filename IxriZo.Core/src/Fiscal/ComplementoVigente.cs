using System.Text.RegularExpressions;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// Define qué es un complemento de pago vigente en IxriZo: timbrado con un
/// folio fiscal real y, según el caso, no cancelado. Los complementos
/// cancelados se marcan por separado (<c>Cancelada=1</c>). Esta clase es la
/// definición única para que las consultas no vuelvan a divergir.
///
/// Sin corte (p. ej. las cabeceras que renderizan el listado del admin):
/// cancelado es cancelado — <see cref="Cuenta(string, bool)"/>.
/// </summary>
public static class ComplementoVigente
{
    /// <summary>
    /// UUID provisional que se asigna cuando el PAC timbró pero la
    /// respuesta no trajo el UUID. Un registro que lo trae no tiene folio
    /// fiscal válido: todavía no pasó por el PAC.
    /// </summary>
    public const string PrefijoProvisional = "PEND-";

    /// <summary>
    /// ¿Este UUID representa un CFDI timbrado con folio fiscal real?
    /// </summary>
    public static bool Timbrado(string? uuid)
    {
        // Null, empty and whitespace-only UUIDs all count as not stamped. The provisional prefix
        // is compared case-insensitively, so "pend-..." is also rejected.
        var u = (uuid ?? string.Empty).Trim();
        return u.Length > 0
            && !u.StartsWith(PrefijoProvisional, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// ¿Cuenta como complemento vigente? Sin corte: timbrado y no cancelado.
    /// </summary>
    public static bool Cuenta(string? uuid, bool cancelado)
        => Timbrado(uuid) && !cancelado;

    /// <summary>
    /// ¿Cuenta como complemento vigente? Con corte: un cancelado sigue
    /// contándose si su <paramref name="fechaCancelacion"/> es posterior al
    /// <paramref name="corte"/>, y se descarta en otro caso. Sin fecha de
    /// cancelación no hay con qué decidirlo: se descarta.
    /// </summary>
    public static bool Cuenta(string? uuid, bool cancelado, DateTime? fechaCancelacion, DateTime? corte)
    {
        if (!Timbrado(uuid))
        {
            return false;
        }

        if (!cancelado)
        {
            return true;
        }

        // Without a cutoff there is nothing to compare against, so a cancelled complement is
        // discarded, the same as in the overload without a cutoff.
        if (corte is null)
        {
            return false;
        }

        // Only the date part is compared. A cancellation on the same calendar day as the cutoff is
        // discarded, and one the day after still counts.
        return fechaCancelacion is not null && fechaCancelacion.Value.Date > corte.Value.Date;
    }

    /// <summary>
    /// Fragmento T-SQL: filtros reusables de UUID en cualquier alias:
    ///
    /// <code>
    ///   AND NULLIF(LTRIM(RTRIM(ISNULL(pp.UUID, N''))), N'') IS NOT NULL   -- tiene UUID
    ///   AND pp.UUID NOT LIKE N'PEND-%'                                   -- no es provisional
    ///   AND ISNULL(pp.Cancelada, 0) = 0                                  -- no cancelado
    /// </code>
    /// </summary>
    /// <param name="alias">Alias tipo <c>pp</c>, <c>p</c> o <c>pc</c>.</param>
    /// <param name="tieneCancelada">
    /// <c>true</c> si la tabla trae la columna <c>Cancelada</c>; <c>false</c>
    /// para las que no la tienen.
    /// </param>
    public static string CondicionSql(string alias, bool tieneCancelada)
    {
        // The alias is checked first because it is pasted directly into the SQL text.
        var a = ValidarAlias(alias);
        // NULLIF(..., N'') cubre NULL, '' y espacios. PEND- cubre el UUID
        // provisional (inventado pero no vacío).
        var cond = $"NULLIF(LTRIM(RTRIM(ISNULL({a}.UUID, N''))), N'') IS NOT NULL "
                 + $"AND {a}.UUID NOT LIKE N'{PrefijoProvisional}%'";

        // Tables without a Cancelada column only get the UUID filter. The parentheses let the
        // caller append the fragment after AND or OR without changing its precedence.
        if (!tieneCancelada)
        {
            return "(" + cond + ")";
        }

        return $"({cond} AND ISNULL({a}.Cancelada, 0) = 0)";
    }

    /// <summary>
    /// Igual que <see cref="CondicionSql(string, bool)"/> pero sin filtrar
    /// por <c>Cancelada</c>.
    /// </summary>
    public static string CondicionTimbradoSql(string alias)
    {
        var a = ValidarAlias(alias);
        // This is the same UUID filter as in CondicionSql. Both must change together so the
        // stamped criterion is identical in every query.
        return $"(NULLIF(LTRIM(RTRIM(ISNULL({a}.UUID, N''))), N'') IS NOT NULL "
             + $"AND {a}.UUID NOT LIKE N'{PrefijoProvisional}%')";
    }

    private static string ValidarAlias(string alias)
    {
        var a = (alias ?? string.Empty).Trim();
        // The regex only accepts a plain identifier, such as "pp" or "_x1". Dots, spaces, brackets
        // and an empty alias are all rejected.
        if (!Identificador.IsMatch(a))
        {
            // El alias se concatena al SQL: nunca recibe un valor de usuario, así
            // que un alias inválido es un bug del llamador, no una entrada.
            throw new ArgumentException($"El alias '{alias}' no es un identificador válido.", nameof(alias));
        }

        return a;
    }

    private static readonly Regex Identificador = new(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);
}
