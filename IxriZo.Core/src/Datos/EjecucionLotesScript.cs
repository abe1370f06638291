namespace IxriZo.Core.Datos;

/// <summary>
/// Ejecuta en orden los lotes de un script (separados por GO) y lleva la cuenta: un lote cuyo
/// objeto ya existe se omite, uno que falla se anota y se sigue con el siguiente, y sin conexión
/// la corrida se detiene dejando el resto sin ejecutar.
/// </summary>
public static class EjecucionLotesScript
{
    /// <summary>Largo del principio del lote que se guarda para reconocerlo.</summary>
    private const int LargoInicio = 80;

    /// <summary>Ejecuta los lotes con <paramref name="ejecutar"/>; <paramref name="clasificar"/> dice qué fue cada falla.</summary>
    public static ResultadoLotes Ejecutar(IEnumerable<string> lotes, Action<string> ejecutar,
        Func<Exception, ClaseFalloLote> clasificar)
    {
        var lista = lotes.Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        int ejecutados = 0, omitidos = 0;
        var fallidos = new List<FalloLote>();
        for (var i = 0; i < lista.Count; i++)
        {
            try
            {
                ejecutar(lista[i]);
                ejecutados++;
            }
            catch (Exception ex)
            {
                var clase = clasificar(ex);
                if (clase == ClaseFalloLote.Ignorable) { omitidos++; continue; }
                if (clase == ClaseFalloLote.SinConexion)
                    return new ResultadoLotes(ejecutados, omitidos, fallidos, lista.Count - i,
                        $"no se pudo conectar a la base en el lote {i + 1}: {ex.Message}");
                fallidos.Add(new FalloLote(i + 1, clase, ex.Message, Inicio(lista[i])));
            }
        }
        return new ResultadoLotes(ejecutados, omitidos, fallidos, 0, null);
    }

    /// <summary>El resumen de lo que quedó sin aplicar; null si la corrida fue completa.</summary>
    public static string? Aviso(ResultadoLotes r, string script)
    {
        if (r.Completo) return null;
        var partes = new List<string>();
        if (r.Fallidos.Count > 0) partes.Add($"{r.Fallidos.Count} lote(s) fallaron");
        if (r.NoEjecutados > 0) partes.Add($"{r.NoEjecutados} lote(s) no se ejecutaron");
        var texto = $"{script}: {string.Join(" y ", partes)} (aplicados {r.Ejecutados}, omitidos {r.Omitidos}).";
        return r.MotivoDetencion == null ? texto : texto + " Se detuvo: " + r.MotivoDetencion + ".";
    }

    /// <summary>Un renglón por lote fallido: número, clase, mensaje y con qué empieza.</summary>
    public static string RenglonFallo(FalloLote f, string script) =>
        $"{script} lote {f.Numero} ({Describir(f.Clase)}): {f.Mensaje} — {f.Inicio}";

    private static string Describir(ClaseFalloLote c) => c switch
    {
        ClaseFalloLote.SinConexion => "sin conexión",
        ClaseFalloLote.TiempoAgotado => "tiempo agotado",
        ClaseFalloLote.Ignorable => "ya estaba",
        _ => "error",
    };

    /// <summary>El principio del lote en un renglón.</summary>
    private static string Inicio(string lote)
    {
        var t = string.Join(" ", lote.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return t.Length <= LargoInicio ? t : t.Substring(0, LargoInicio) + "…";
    }
}
