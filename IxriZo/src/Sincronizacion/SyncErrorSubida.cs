using System.Text.RegularExpressions;

namespace IxriZo.Sincronizacion;

/// <summary>
/// Lectura del error de SQL Server con que la central rechazó la subida de una tabla: si es una llave
/// duplicada, qué llave fue, y el texto que queda en el resultado de la tabla.
/// </summary>
internal static class SyncErrorSubida
{
    /// <summary>2627: restricción PRIMARY KEY o UNIQUE; 2601: índice único.</summary>
    public static bool EsLlaveDuplicada(int numeroSql) => numeroSql is 2601 or 2627;

    /// <summary>
    /// El nombre de la llave que nombra el mensaje de una llave duplicada, o null. En el 2627 es el
    /// primer nombre entre comillas (la restricción); en el 2601 el segundo (el primero es el objeto).
    /// </summary>
    public static string? NombreDeLaLlave(int numeroSql, string? mensaje)
    {
        if (!EsLlaveDuplicada(numeroSql) || string.IsNullOrEmpty(mensaje)) return null;
        var nombres = Regex.Matches(mensaje, @"'([^']+)'");
        int i = numeroSql == 2627 ? 0 : 1;
        return nombres.Count > i ? nombres[i].Groups[1].Value : null;
    }

    /// <summary>
    /// El texto del error de la tabla. Una llave duplicada se dice con su nombre y, si la llave
    /// lleva el folio, que el folio ya lo usó otro equipo; cualquier otro error queda con su mensaje.
    /// </summary>
    public static string Describir(int numeroSql, string? mensaje, string tabla, bool seFiltroLaLlaveDelFolio)
    {
        if (!EsLlaveDuplicada(numeroSql)) return mensaje ?? string.Empty;
        var llave = NombreDeLaLlave(numeroSql, mensaje) ?? "sin nombre";
        var texto = $"{tabla}: la central ya tiene un registro con la misma llave ({llave}).";
        if (seFiltroLaLlaveDelFolio)
            texto += " La llave incluye el folio: ese folio ya lo usó otra caja o tienda; revise la serie de folios de esta caja.";
        return texto + " Detalle: " + mensaje;
    }
}
