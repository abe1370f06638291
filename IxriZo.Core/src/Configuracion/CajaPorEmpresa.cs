using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxriZo.Core.Configuracion;

/// <summary>
/// Lo que decide, de forma pura y probable, la regla de la caja por empresa: qué sección del .ini
/// manda en el arranque y a qué empresa le pertenece la caja que todavía está sin sección.
/// </summary>
public static class CajaPorEmpresa
{
    /// <summary>Sección única de la caja cuando no rige ninguna empresa.</summary>
    public const string SeccionGeneral = "General";

    /// <summary>Sección con las empresas de la caja.</summary>
    public const string SeccionEmpresas = "Empresas";

    /// <summary>Sección propia de la empresa <paramref name="indice"/> (base 1).</summary>
    public static string SeccionEmpresa(int indice) =>
        "Empresa" + indice.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Sección que manda según lo que diga el .ini. Con «Activa» 0 o inválida, o con una empresa
    /// cuyo <c>Count</c> ya no llega, regresa a <see cref="SeccionGeneral"/>.
    /// </summary>
    public static string Seccion(string? countIni, string? activaIni)
    {
        // Parsing rejects signs, spaces inside the text and overflow, so "+1" or "-1" count as
        // missing and lead to General.
        var n = LeerEntero(countIni);
        var act = LeerEntero(activaIni);
        // For example, Count "2" with Activa "3", or Activa "0", falls back to General; only
        // 1..Count chooses a company section.
        if (n is not int count || act is not int activa || activa < 1 || activa > count)
            return SeccionGeneral;
        return SeccionEmpresa(activa);
    }

    /// <summary>
    /// Si hay que subir la caja general a la sección propia de la empresa: rige una empresa, su
    /// sección todavía no tiene caja y la sección general sí la tiene.
    /// </summary>
    public static bool Adoptar(string seccion, string? cajaEmpresa, string? cajaGeneral) =>
        seccion != SeccionGeneral
        && string.IsNullOrWhiteSpace(cajaEmpresa)
        && !string.IsNullOrWhiteSpace(cajaGeneral);

    /// <summary>
    /// Base 1 de la única empresa cuya base y servidor son los de la caja corriente —«dueña» de una
    /// caja que todavía se escribe sin sección—, o 0 si no es ninguna o si son dos a la vez (no hay
    /// dueña que decir).
    /// </summary>
    public static int DuenaDeLaCajaGeneral(
        IReadOnlyList<(string Server, string Database)> empresas,
        string? servidorActual,
        string? baseActual)
    {
        // 0 means no owner; owners are reported base 1 so they match SeccionEmpresa.
        var duena = 0;
        for (var i = 0; i < empresas.Count; i++)
        {
            if (!Igual(empresas[i].Server, servidorActual) || !Igual(empresas[i].Database, baseActual))
                continue;
            // A second match cancels the first one: with two equal companies the result is 0,
            // never either index.
            if (duena != 0) return 0;
            duena = i + 1;
        }
        return duena;
    }

    /// <summary>
    /// A blank company value never matches, even when the current value is also blank; the
    /// comparison trims and ignores case.
    /// </summary>
    private static bool Igual(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a)
        && string.Equals(a.Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

    // NumberStyles.None: rechaza signos, basura y desbordes, que dan null en vez de una excepción.
    private static int? LeerEntero(string? s) =>
        int.TryParse(s?.Trim(), System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            ? n : null;
}
