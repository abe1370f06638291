/*
 * Builds audit entries for the chart of accounts: each CambioCuenta carries an action name, a
 * Spanish message and a flag marking the change as sensitive. Cambio compares a before and after
 * snapshot field by field and reports creation, edit, deactivation or reactivation. Borrado covers
 * deletion, and Siembra summarises a base-catalog seeding. Ficha, Lista, Norm, Valor and SiNo only
 * format values for these messages.
 */
namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Redacción de la bitácora de las altas, ediciones y bajas del catálogo de cuentas contables.
/// </summary>
public static class BitacoraCuentaContable
{
    public static CambioCuenta Cambio(CuentaAuditada antes, CuentaAuditada despues)
    {
        ArgumentNullException.ThrowIfNull(despues);
        // A null before-snapshot means a new account; it counts as sensitive only when the new
        // account already has a role.
        if (antes is null)
            return new CambioCuenta("AltaCuenta",
                $"Se dio de alta la cuenta {despues.Codigo} «{despues.Nombre}»: {Ficha(despues)}.",
                !string.IsNullOrWhiteSpace(despues.Rol));

        var cambios = new List<string>();
        var delicado = false;
        // The local function appends to cambios and ORs into delicado, so a single changed
        // sensitive field marks the whole entry sensitive.
        void Comparar(string campo, string a, string d, bool esDelicado)
        {
            // Ordinal: «101001» y «101.001» son cuentas distintas — no las junta un criterio cultural.
            if (string.Equals(a, d, StringComparison.Ordinal)) return;
            cambios.Add($"{campo}: {Valor(a)} → {Valor(d)}");
            delicado |= esDelicado;
        }

        // Trimming means a change made only of surrounding spaces, such as " 101" to "101", is not
        // logged.
        Comparar("Código",           antes.Codigo.Trim(),                 despues.Codigo.Trim(),                 true);
        Comparar("Nombre",           antes.Nombre.Trim(),                 despues.Nombre.Trim(),                 false);
        // Norm makes null and empty equal, so clearing a role that was already null is not logged.
        Comparar("Rol",              Norm(antes.Rol),                     Norm(despues.Rol),                     true);
        Comparar("Código agrupador", Norm(antes.Agrupador),               Norm(despues.Agrupador),               false);
        Comparar("Naturaleza",       antes.Naturaleza,                    despues.Naturaleza,                    true);
        Comparar("De título",        SiNo(antes.DeTitulo),                SiNo(despues.DeTitulo),                true);
        Comparar("Activa",           SiNo(antes.Activo),                  SiNo(despues.Activo),                  true);

        // Returns null when no field differs, so a save without changes produces no entry.
        if (cambios.Count == 0) return null;

        // The action follows the Activo transition: true to false is DesactivarCuenta, false to
        // true is ReactivarCuenta, and anything else is EditarCuenta.
        var accion = antes.Activo && !despues.Activo ? "DesactivarCuenta"
                   : !antes.Activo && despues.Activo ? "ReactivarCuenta"
                   : "EditarCuenta";
        // The message names the account by its old code and name, so a renamed account is still
        // identified as it was before.
        return new CambioCuenta(accion,
            $"Se modificó la cuenta {antes.Codigo} «{antes.Nombre}»: {string.Join("; ", cambios)}.",
            delicado);
    }

    /// <summary>Borrado total de una cuenta.</summary>
    public static CambioCuenta Borrado(CuentaAuditada c) =>
        new("BorrarCuenta",
            $"Se borró la cuenta {c.Codigo} «{c.Nombre}» ({Ficha(c)}). No tenía movimientos ni saldos iniciales.",
            !string.IsNullOrWhiteSpace(c.Rol));

    /// <summary>
    /// Siembra del catálogo base. Los «roles completados» son los más delicados: una cuenta
    /// EXISTENTE ahora se liga a un rol del sistema.
    /// </summary>
    public static CambioCuenta Siembra(IReadOnlyList<string> creadas, IReadOnlyList<(string Codigo, string Rol)> roles, int maximo = 40)
    {
        // Null lists are treated as empty.
        creadas ??= [];
        roles ??= [];
        if (creadas.Count == 0 && roles.Count == 0) return null;

        var partes = new List<string>();
        if (creadas.Count > 0)
            partes.Add($"{creadas.Count} cuenta(s) creada(s): {Lista(creadas, maximo)}");
        if (roles.Count > 0)
            partes.Add($"{roles.Count} rol(es) completado(s) en cuentas que ya existían: "
                     + Lista(roles.Select(r => r.Codigo + " → " + r.Rol).ToList(), maximo));

        // Seeding is sensitive only when existing accounts were bound to roles.
        return new CambioCuenta("SembrarCatalogo",
            "Se sembró el catálogo base del SAT. " + string.Join(". ", partes) + ".",
            roles.Count > 0);
    }

    /// <summary>
    /// With 45 items and maximo 40, it lists the first 40 followed by "y 5 más".
    /// </summary>
    private static string Lista(IReadOnlyList<string> xs, int maximo) =>
        xs.Count > maximo ? $"{string.Join(", ", xs.Take(maximo))} y {xs.Count - maximo} más"
                          : string.Join(", ", xs);

    private static string Ficha(CuentaAuditada c)
    {
        var partes = new List<string>();
        // Naturaleza is left out when blank, but agrupador and rol always appear, using the "sin
        // …" wording when they are blank.
        if (!string.IsNullOrWhiteSpace(c.Naturaleza)) partes.Add(c.Naturaleza.ToLowerInvariant());
        partes.Add(string.IsNullOrWhiteSpace(c.Agrupador) ? "sin código agrupador" : $"agrupador {c.Agrupador.Trim()}");
        partes.Add(string.IsNullOrWhiteSpace(c.Rol) ? "sin rol" : $"rol {c.Rol.Trim()}");
        if (c.DeTitulo) partes.Add("de título");
        if (!c.Activo) partes.Add("inactiva");
        return string.Join(", ", partes);
    }

    private static string Norm(string s) => (s ?? "").Trim();

    private static string Valor(string s) => s.Length == 0 ? "(vacío)" : $"«{s}»";

    private static string SiNo(bool b) => b ? "sí" : "no";
}
