namespace IxriZo.Core.Configuracion;

/// <summary>
/// La decisión de UN renglón de la configuración de caja al leerlo: qué mostrar si la base lo trae y qué
/// decidir si no.
/// </summary>
public static class LecturaConfigCaja
{
    /// <param name="baseTiene">El renglón venía en el resultado de la consulta que lee la base.</param>
    /// <param name="valorBase">Lo que trajo la base, tal como venía.</param>
    /// <param name="cajaMarcada">El precedente más reciente del renglón es de ESTA caja.</param>
    /// <param name="valorIni">
    /// Lectura del archivo INI. Se pasa como función para leerlo solo en la rama que lo usa.
    /// </param>
    /// <param name="valorPorOmision">Valor por omisión del renglón.</param>
    public static string Decidir(bool baseTiene, string? valorBase, bool cajaMarcada,
        Func<string> valorIni, string valorPorOmision)
    {
        // When the database has the row, its value always wins, even if it is null or empty, and
        // the INI file is never read.
        if (baseTiene) return valorBase ?? string.Empty;
        // The INI file is read only when the row is missing and this register has no mark of its
        // own; a marked register takes the default value instead.
        if (!cajaMarcada) return valorIni();

        return valorPorOmision;
    }

    /// <summary>
    /// TRUE cuando el precedente más reciente del renglón es de esta caja y su valor no es vacío, «0» ni
    /// «false».
    /// </summary>
    /// <param name="idCajaActual">Id de la caja actual; cero o nulo cuenta por «no marcada».</param>
    /// <param name="idCajaDelRenglon"><c>ID_CAJA</c> del precedente más reciente del renglón, nulo si no hay.</param>
    /// <param name="valor">
    /// <c>VALOR</c> de ese precedente. Solo se mira cuando ya se sabe que es de esta caja.
    /// </param>
    public static bool MarcaDeEstaCaja(int? idCajaActual, int? idCajaDelRenglon, string valor)
    {
        // A null, zero or negative current id never counts as marked.
        if (idCajaActual is not > 0) return false;
        // Two nulls already failed at the line above. A null row id against a valid current id
        // compares as different.
        if (idCajaDelRenglon != idCajaActual) return false;

        // «false» sin distinguir mayúsculas: «FALSE» y «False» cuentan igual.
        var decidida = (valor ?? string.Empty).Trim();

        return decidida.Length > 0 && decidida != "0" && !decidida.Equals("false", StringComparison.OrdinalIgnoreCase);
    }
}
