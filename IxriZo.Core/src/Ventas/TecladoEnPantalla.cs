namespace IxriZo.Core.Ventas;

/// <summary>Qué teclado VIRTUAL corresponde a un campo de la UI.
///
/// La decisión es PURA: entra el dato que indica el tipo de campo y sale el teclado.</summary>
public enum TipoTeclado
{
    /// <summary>Texto normal (alfanumérico).</summary>
    Alfanumerico,
    /// <summary>Numérico con decimales.</summary>
    Numerico,
    /// <summary>SOLO enteros `0-9`. Para cantidades que no admiten fracción.</summary>
    Entero,
    /// <summary>Teclado numérico para una contraseña, cuando el login pide clave numérica.</summary>
    ClaveNumerica
}

/// <summary>Datos del campo que la decisión necesita. El número de decimales se deriva
/// de [Mascara]; no hay bandera aparte.</summary>
/// <param name="EsContrasena">`true` si el campo enmascara su valor.</param>
/// <param name="ClaveNumericaEnLogin">Con él activo, las contraseñas usan el teclado
/// numérico.</param>
/// <param name="EsEditorNumerico">El campo solo admite números.</param>
/// <param name="Mascara">Máscara de formato del control, o `null` cuando el control no
/// la lleva.</param>
/// <param name="SpinSoloEnteros">El spin del control avanza de uno en uno: fuerza el
/// teclado entero.</param>
/// <param name="ValorActual">El valor con el que se abre el campo. Un valor negativo
/// no admite el teclado numérico sin signo, así que se reserva el alfanumérico.</param>
public sealed record CampoTeclado(
    bool EsContrasena,
    bool ClaveNumericaEnLogin,
    bool EsEditorNumerico,
    string? Mascara,
    bool SpinSoloEnteros,
    decimal? ValorActual);

/// <summary>Decide el teclado virtual de un campo.</summary>
public static class TecladoEnPantalla
{
    /// <summary>El tipo de teclado que le toca a un campo.</summary>
    /// <returns>Contraseña: clave numérica si el login la pide, si no alfanumérico;
    /// campo no numérico o valor negativo: alfanumérico; spin entero o máscara sin
    /// decimales: entero; en otro caso, numérico.</returns>
    public static TipoTeclado Decidir(CampoTeclado c)
    {
        // Passwords are decided first, so a password field never gets the integer or decimal
        // keyboard, even when it is numeric or masked.
        if (c.EsContrasena)
            return c.ClaveNumericaEnLogin
                ? TipoTeclado.ClaveNumerica
                : TipoTeclado.Alfanumerico;

        // The decimals are worked out before the numeric check, which also uses them, and
        // again in the final choice.
        int? decimales = c.Mascara is null ? null : DecimalesDeMascara(c.Mascara);

        // A numeric mask, even one that yields no decimals, makes the field count as numeric.
        bool esNumerico = c.EsEditorNumerico || decimales is not null;
        if (!esNumerico)
            return TipoTeclado.Alfanumerico;

        // Negativo → alfanumérico: el numérico no lleva signo.
        if (c.ValorActual is < 0)
            return TipoTeclado.Alfanumerico;

        // A null decimals value, such as an unrecognised mask, falls through to the decimal
        // keyboard unless the spin forces whole numbers.
        return c.SpinSoloEnteros || decimales == 0
            ? TipoTeclado.Entero
            : TipoTeclado.Numerico;
    }

    /// <summary>Decimales que admite una máscara, o `null` si la máscara no es
    /// numérica. Vacía: `null`; `d`/`dN`: `0`; `C`, `F`, `N`, `P` solos: `2`, con
    /// dígitos: esos decimales; una máscara con `0` o `#` cuenta los que siguen al
    /// punto (`0` si no hay punto).</summary>
    public static int? DecimalesDeMascara(string mascara)
    {
        string m = (mascara ?? string.Empty).Trim();
        if (m.Length == 0) return null;

        char letra = char.ToLowerInvariant(m[0]);
        // "d" followed by anything that is not pure digits, for example "d-1", is not treated as
        // an integer format here.
        if (letra == 'd' && (m.Length == 1 || int.TryParse(m[1..], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out _)))
            // `d`/`dN`: entero. Cualquier otra forma se cae a la rama explícita de abajo.
            return 0;
        // Only the letter plus unsigned digits is accepted. "N3" returns 3, "N" returns 2, and
        // "Nx" falls through to the pattern scan.
        if (letra is 'c' or 'f' or 'n' or 'p' &&
            (m.Length == 1 || int.TryParse(m[1..], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out _)))
            // Letra de formato: sin dígitos, dos decimales; con dígitos, esos decimales.
            return m.Length == 1 ? 2
                : int.Parse(m[1..], System.Globalization.CultureInfo.InvariantCulture);

        // This is a custom pattern. "#,##0" has no point and gives 0, and "0.00#" gives 3.
        if (m.IndexOfAny(['0', '#']) >= 0)
        {
            int punto = m.IndexOf('.');
            if (punto < 0) return 0;
            int cuantos = 0;
            // Counting stops at the first character that is not 0 or #, so "0.00%" gives 2.
            for (int i = punto + 1; i < m.Length && (m[i] == '0' || m[i] == '#'); i++) cuantos++;
            return cuantos;
        }

        // Text with no format letter and no 0 or # placeholder is not a numeric mask.
        return null;
    }

    /// <summary>Fuerza el entero cuando el teclado es de entero: descarta la fracción
    /// sin redondear.</summary>
    public static decimal Ajustar(TipoTeclado tipo, decimal valor)
        => tipo == TipoTeclado.Entero ? decimal.Truncate(valor) : valor;
}
