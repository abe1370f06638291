namespace IxriZo.Core.Produccion;

// Los cinco estados de una orden de producción: la secuencia Planeada → Liberada →
// En proceso → Terminada, con Cancelada aparte.
//
// Esta clase es el puro: el texto, el juicio que lo pinta (Juicio) y el estado
// siguiente (SiguienteEstado). Normalizar reconoce los textos sin distinguir mayúsculas
// ni espacios al inicio y al final, y devuelve siempre el texto canónico de aquí.
//
// Lógica de estados:
//   Planeada                → Liberada.
//   Liberada                → En proceso.
//   En proceso              → se cierra al aplicar la orden, no desde aquí.
//   Terminada | Cancelada   → estados cerrados: solo para consulta e impresión.
//
// Un estado fuera de estos cinco se muestra tal como está y no avanza.
public static class EstadoOrdenProduccion
{
    // La secuencia en el orden que sigue la producción.
    public static readonly IReadOnlyList<string> Todos =
        new[] { Planeada, Liberada, EnProceso, Terminada, Cancelada };

    public const string Planeada = "Planeada";
    public const string Liberada = "Liberada";
    public const string EnProceso = "En proceso";
    public const string Terminada = "Terminada";
    public const string Cancelada = "Cancelada";

    // El texto guardado se normaliza al canónico o null si no es uno de los cinco.
    // La comparación ignora mayúsculas/minúsculas y los espacios al inicio y al final,
    // así «cancelada» o «Liberada » devuelven el mismo valor que «Cancelada» o «Liberada».
    public static string? Normalizar(string? estado)
    {
        // A null state is treated as empty, which matches no state and gives null.
        var limpio = (estado ?? string.Empty).Trim();
        foreach (var k in Todos)
            if (string.Equals(limpio, k, StringComparison.OrdinalIgnoreCase)) return k;
        return null;
    }

    /// <summary>
    /// Only Terminada and Cancelada count as closed. An unknown state is not closed.
    /// </summary>
    public static bool Cerrada(string? estado)
    {
        var n = Normalizar(estado);
        return n == Terminada || n == Cancelada;
    }

    public static JuicioEstado Juicio(string? estado)
    {
        // Planeada, Liberada and any unknown state all look neutral.
        return Normalizar(estado) switch
        {
            Terminada => JuicioEstado.Bueno,
            EnProceso => JuicioEstado.Alerta,
            Cancelada => JuicioEstado.Malo,
            _ => JuicioEstado.Neutro,
        };
    }

    // Singular → plural, para los títulos de las cuentas por estado.
    public static string Plural(string? estado)
    {
        // "En proceso" has no plural form and is returned as it is. An unknown state comes back
        // just as it was passed in, without trimming.
        return Normalizar(estado) switch
        {
            Planeada => "Planeadas",
            Liberada => "Liberadas",
            EnProceso => EnProceso,
            Terminada => "Terminadas",
            Cancelada => "Canceladas",
            _ => estado!,
        };
    }

    // El paso siguiente en la lógica, o null si el estado ya no avanza (Terminada o
    // Cancelada son los cerrados; "En proceso" se cierra al aplicar la orden, no desde
    // aquí).
    public static string? SiguienteEstado(string? estado)
    {
        // "En proceso" returns null on purpose, because it only moves forward when the order is
        // applied.
        return Normalizar(estado) switch
        {
            Planeada => Liberada,
            Liberada => EnProceso,
            _ => null,
        };
    }

    // Línea de orientación por estado: qué toca en cada paso.
    public static string SiguientePaso(string? estado)
    {
        // Every case, including an unknown state, returns text, so the caller never gets null.
        return Normalizar(estado) switch
        {
            Planeada => "Siguiente paso: «Avanzar estado» para liberarla a producción, o «Aplicar orden» si ya se produjo.",
            Liberada => "Siguiente paso: «Avanzar estado» al iniciar la producción, o «Aplicar orden» si ya se produjo.",
            EnProceso => "Siguiente paso: al terminar, «Aplicar orden». Antes, si los hay, el consumo real, los costos y los subproductos.",
            Terminada => "Ya se aplicó: se consulta e imprime. «Cancelar orden» la reversa (regresa los insumos y retira lo producido).",
            Cancelada => "Está cancelada: solo se consulta.",
            _ => "Estado que el sistema no reconoce: consulte la orden.",
        };
    }
}
