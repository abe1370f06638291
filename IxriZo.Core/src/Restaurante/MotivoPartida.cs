namespace IxriZo.Core.Restaurante;

/// <summary>Datos y reglas del MOTIVO de las partidas: las casillas que obligan a escribir por que se cancela o se elimina una partida,
/// el catalogo de acciones de bitacora que cuentan como «quitadas» y los textos que usa la ventana de motivo.
/// La logica pura vive aqui para que se pueda probar sin la base ni la ventana.</summary>
public static class MotivoPartida
{
    /// <summary>Opcion «al cancelar una partida hay que capturar el motivo».</summary>
    public const string ClaveCancelar = "REST_MOTIVO_CANCELAR_OBLIGATORIO";

    /// <summary>Opcion «al eliminar una partida hay que capturar el motivo».</summary>
    public const string ClaveEliminar = "REST_MOTIVO_ELIMINAR_OBLIGATORIO";

    /// <summary>Opcion que muestra en el cobro del cliente los platillos que ya se quitaron (<see cref="AccionesQuitadas"/>).</summary>
    public const string ClaveMuestraQuitados = "REST_MUESTRA_CANCELADOS";

    /// <summary>Largo maximo del motivo: lo que pase de aqui se recorta al normalizar.</summary>
    public const int LargoMaximo = 400;

    /// <summary>Las acciones de bitacora que cuentan como «platillo quitado»: lo que ya NO esta en el pedido.</summary>
    public static readonly string[] AccionesQuitadas = ["Eliminada", "Cancelada", "Devuelta"];

    /// <summary>Condicion SQL que lee «esta partida ya NO esta en el pedido» sobre la columna Accion del alias dado. La lista NACE de
    /// <see cref="AccionesQuitadas"/>: agregar una accion ahi le cambia el comportamiento AQUI en automatico. El alias debe ser un
    /// identificador simple.</summary>
    public static string CondicionQuitadasSql(string alias)
    {
        // The alias is concatenated straight into SQL, so anything beyond a plain identifier is
        // rejected here rather than quoted.
        if (string.IsNullOrEmpty(alias) || !System.Text.RegularExpressions.Regex.IsMatch(alias, "^[A-Za-z_][A-Za-z0-9_]*$"))
            throw new System.ArgumentException("El alias no es un identificador.", nameof(alias));
        // Each action becomes an N'...' literal; with the current list this yields e.g. "p.Accion
        // IN (N'Eliminada', N'Cancelada', N'Devuelta')". The action names contain no quotes, which
        // this concatenation relies on.
        return alias + ".Accion IN (" + string.Join(", ", System.Array.ConvertAll(AccionesQuitadas, a => "N'" + a + "'")) + ")";
    }

    /// <summary>La casilla leida de Opciones_Comandas con la regla comun de <see cref="OpcionesRestaurante.LeerCasilla"/>; por omision,
    /// apagada.</summary>
    public static bool LeerCasilla(string valor) => OpcionesRestaurante.LeerCasilla(valor, "FALSE");

    /// <summary>¿Hay que escribir el motivo en esta operacion? Eliminar sigue su propia casilla; lo demas, la de cancelar.</summary>
    public static bool Exige(OperacionPartida op, bool cancelarObligatorio, bool eliminarObligatorio)
        => op == OperacionPartida.Eliminar ? eliminarObligatorio : cancelarObligatorio;

    /// <summary>El motivo tal como lo escribio el cajero: cambios de linea y tabuladores como espacios, espacios repetidos reducidos a
    /// uno y recortado en los extremos. VACIO = sin motivo (null). Mas largo que <see cref="LargoMaximo"/> se recorta.</summary>
    public static string? Normalizar(string? motivo)
    {
        if (motivo is null) return null;
        // "\r\n" is replaced first so a Windows line break becomes one space, not two.
        string d = motivo.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
        while (d.Contains("  ", System.StringComparison.Ordinal)) d = d.Replace("  ", " ", System.StringComparison.Ordinal);
        // Checked after collapsing, so a motive of only spaces, tabs or line breaks counts as no
        // motive.
        if (d.Length == 0) return null;
        if (d.Length > LargoMaximo)
        {
            // No cortar en medio de un par sustituto.
            var k = LargoMaximo;
            // If char 399 is the first half of a surrogate pair, cut at 399 so the pair is dropped
            // whole; the result may then be 399 chars or fewer after TrimEnd.
            if (char.IsHighSurrogate(d[k - 1])) k--;
            d = d[..k].TrimEnd();
        }
        return d;
    }

    /// <summary>Lo que falta si la operacion lo exige y no hay motivo (null = puede seguir).</summary>
    public static string? Validar(OperacionPartida op, bool exige, string? motivo)
    {
        // Validation runs on the normalized text, so whitespace-only input fails exactly as null
        // does.
        if (!exige || Normalizar(motivo) is not null) return null;
        // Any operation other than Eliminar or Devolver gets the cancel wording.
        return op switch
        {
            OperacionPartida.Eliminar => "Para eliminar una partida hay que escribir el motivo (así lo configuró el negocio).",
            OperacionPartida.Devolver => "Para devolver un platillo entregado hay que escribir el motivo (así lo configuró el negocio).",
            _ => "Para cancelar un platillo hay que escribir el motivo (así lo configuró el negocio).",
        };
    }

    /// <summary>El rotulo de la ventana de motivo.</summary>
    public static string Rotulo(bool exige) => exige ? "Motivo (obligatorio):" : "Motivo (opcional):";
}
