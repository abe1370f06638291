namespace IxriZo.Core.Restaurante;

/// <summary>Datos y reglas de las OBSERVACIONES que le deja el cliente a la MESA. La columna que las guarda puede traer tambien marcas
/// que escribe el propio sistema (<see cref="Agregados"/>); aqui se separa la parte del cliente de esas marcas.</summary>
public static class ObservacionesMesa
{
    /// <summary>CLAVE_ARG de la fila de Opciones_Comandas.</summary>
    public const string Clave = "REST_COMANDA_OBS_CLIENTE";

    /// <summary>Largo maximo del texto del cliente.</summary>
    public const int LargoMaximo = 300;

    /// <summary>Lo que escribio el cliente o el mesero: cambios de linea y tabuladores como espacios, espacios repetidos reducidos a uno,
    /// recortado en los extremos y SIN normalizar mayusculas. Mas largo que <see cref="LargoMaximo"/> se recorta. VACIO = sin
    /// observacion (cadena vacia).</summary>
    public static string Normalizar(string? texto)
    {
        // Unlike the motive, an absent note is the empty string, never null, so callers can
        // concatenate directly.
        if (texto is null) return "";
        string d = texto.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
        while (d.Contains("  ", System.StringComparison.Ordinal)) d = d.Replace("  ", " ", System.StringComparison.Ordinal);
        if (d.Length > LargoMaximo)
        {
            // No cortar en medio de un par sustituto.
            var k = LargoMaximo;
            // Same surrogate rule as the motive: a 300-char limit ending on a high surrogate keeps
            // 299.
            if (char.IsHighSurrogate(d[k - 1])) k--;
            d = d[..k].TrimEnd();
        }
        return d;
    }

    /// <summary>La PARTE DEL CLIENTE de lo guardado: todo lo que va antes del primer marcador de <see cref="Agregados"/>, recortado.</summary>
    public static string DelCliente(string? guardada)
    {
        // Null and empty both give "" so the client part is never null.
        if (string.IsNullOrEmpty(guardada)) return "";
        // El corte es el PRIMER «agregado» que se encuentre, sin importar el orden de la lista.
        var corte = guardada.Length;
        foreach (var ag in Agregados)
        {
            var n = guardada.IndexOf(ag, System.StringComparison.Ordinal);
            // Keeps the smallest index over all markers; for "sin sal | CANCELADA: x | COBRO: y"
            // the cut is at the CANCELADA marker, giving "sin sal".
            if (n >= 0 && n < corte) corte = n;
        }
        // A note with no marker returns whole, only trimmed.
        return guardada[..corte].Trim();
    }

    /// <summary>Las marcas que el SISTEMA encola a la observacion con «|»: el cobro y la cancelada.</summary>
    public static readonly string[] Agregados = [" | COBRO: ", " | CANCELADA: "];

    /// <summary>La cola de las marcas: desde el primer «agregado» que se encuentre. «» si no hay.</summary>
    public static string AgregadosDe(string? guardada)
    {
        if (string.IsNullOrEmpty(guardada)) return "";
        var corte = -1;
        foreach (var ag in Agregados)
        {
            var n = guardada.IndexOf(ag, System.StringComparison.Ordinal);
            // corte starts at -1 meaning "none found", so the first hit is always taken and later
            // ones only if earlier.
            if (n >= 0 && (corte < 0 || n < corte)) corte = n;
        }
        // The tail keeps its leading " | " so appending it to the client text rebuilds the stored
        // format.
        return corte < 0 ? "" : guardada[corte..];
    }

    /// <summary>Lo que hay que guardar: lo NUEVO del cliente + las marcas que ya traia. Asi guardar la ventana NO borra el
    /// «| COBRO: ...» ni el «| CANCELADA: ...».</summary>
    public static string Componer(string? guardadaActual, string? nueva) => Normalizar(nueva) + AgregadosDe(guardadaActual);

    /// <summary>La mesa ACEPTA cambios solo con la comanda en los status 1 a 4.</summary>
    public static bool SePuedeEditar(int statusComanda) => statusComanda is >= 1 and <= 4;

    /// <summary>Rotulo legible: «Obs. del cliente: ...». «» si no hay observacion del cliente.</summary>
    public static string Rotulo(string? guardada)
    {
        var cliente = DelCliente(guardada);
        return cliente.Length == 0 ? "" : "Obs. del cliente: " + cliente;
    }

    /// <summary>Antes → despues de la observacion de la mesa para la bitacora, describiendo SOLO la parte del cliente.</summary>
    public static string TextoBitacora(string? antes, string? despues)
    {
        var a = DelCliente(antes); var d = Normalizar(despues);
        // Passed through the motive normalizer so the log line follows the same 400-char limit and
        // whitespace rules; a result that is only whitespace is impossible here, the ?? only
        // satisfies the nullable type.
        return MotivoPartida.Normalizar("Observaciones de la mesa: «" + (a.Length == 0 ? "(vacío)" : a) + "» → «" + (d.Length == 0 ? "(vacío)" : d) + "»") ?? "";
    }
}
