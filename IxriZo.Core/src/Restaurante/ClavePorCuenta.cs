namespace IxriZo.Core.Restaurante;

/// <summary>
/// El modo «credenciales por cuenta»: apagado, la
/// clave se teclea para ENTRAR al sistema y basta en todo — una sola
/// terminal es de un mesero y los demás le entran por ella.
///
/// <para>
/// Encendido, se pide CADA VEZ que se cambia la cuenta activa (atribuir,
/// retomar, cambiar de control o de terminal): la cocina atiende a varios en
/// la misma máquina y la cuenta dice quién es, no la puerta por la que
/// entró. El modo no borra nada: la sesión sigue existiendo, y apagarlo no
/// pincha la terminal de quien la abrió.
/// </para>
///
/// <para>
/// El CRITERIO es el mismo para el boton de atribuir y para el de hacerla
/// activa (el de atribuir exigía sesión y el de retomar, no, y dos
/// botones para una misma decisión es el bug de siempre). El ROSTRO de cada
/// uno se queda donde está: el mesero sigue entrando por la misma
/// puerta.
/// </para>
/// </summary>
public static class ClavePorCuenta
{
    /// <summary>La clave del catálogo de configuración de Restaurante.
    /// Ausente importa como encendida (94): un negocio nuevo no debe perder
    /// el candado por no tener la fila.</summary>
    public const string Clave = "REST_CLAVE_POR_CUENTA";

    /// <summary>Del texto guardado a <c>bool</c>: ausente o vacío es
    /// encendida, única excepción a la regla del modo (94) por la seguridad
    /// que la decide; cualquier otra cosa que no sea TRUE, 1, SI o SÍ la
    /// apaga.</summary>
    public static bool Leer(string? valor)
    {
        // Surrounding spaces are ignored, so "  " counts as empty and leaves the mode on.
        string v = (valor ?? string.Empty).Trim();
        // Absent or blank turns it on; any unrecognised text such as "NO" or "X" turns it off.
        if (v.Length == 0) return true;
        // "SÍ" with an accent and "SI" without one are both accepted, since keyboards differ.
        return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
            || v.Equals("1", StringComparison.OrdinalIgnoreCase)
            || v.Equals("SI", StringComparison.OrdinalIgnoreCase)
            || v.Equals("SÍ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// ¿Pide clave para atribuir la cuenta? Encendido, SIEMPRE: la cuenta es
    /// de un mesero distinto de quien está en la caja, y la clave es lo que
    /// decide a quién se le descuenta. Apagado, la
    /// caja es del que abrió la sesión y la pide sólo cuando no lo es: lo
    /// que se exige, que cualquiera atribuya a la primera.
    /// </summary>
    public static bool PideClaveAlAtribuir(bool encendida, bool sesionEsMesero)
        => encendida || !sesionEsMesero;

    /// <summary>¿Pide clave para HACER ACTIVA una cuenta de la mesa? Lo
    /// mismo que atribuir: encendido, todas; apagado, sólo las de otro
    /// mesero.</summary>
    public static bool PideClaveAlRetomar(bool encendida, bool cuentaEsDeLaSesion)
        => encendida || !cuentaEsDeLaSesion;

    /// <summary>Por qué se pide (o no) la clave, para el aviso.</summary>
    public static string Motivo(bool encendida, bool esDeLaSesion)
    {
        // With the mode on, the password is always asked for, and this text only explains whose
        // account it is.
        if (encendida)
            return esDeLaSesion
                ? "clave en cada cuenta: la terminal es compartida y también el mesero de la sesión firma"
                : "clave en cada cuenta: la cuenta es de otro mesero";
        return esDeLaSesion
            ? "la sesión es del mesero: entra a lo suyo sin teclear"
            : "la cuenta es de otro mesero: se piden sus credenciales";
    }
}
