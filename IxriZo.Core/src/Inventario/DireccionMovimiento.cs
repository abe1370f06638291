/*
 * Maps a free-text movement type to a stock direction (in, out, transfer or unknown) and builds
 * Spanish labels and confirmation text from it. Every public method passes the type through
 * Normalizar, so matching ignores case, surrounding spaces and accented vowels. De decides the
 * direction, NombreLegible picks the display name, and Banda and Confirmacion combine both.
 * Nothing is stored between calls.
 */
using System.Globalization;

namespace IxriZo.Core.Inventario;

public static class DireccionMovimiento
{
    public enum Sentido { NoSe, Entra, Sale, Pasa }

    public static Sentido De(string tipo)
    {
        string normal = Normalizar(tipo);
        // Checked before the switch because a supplier return takes stock out, while a plain
        // "devolucion" brings it in.
        if (normal == Normalizar("Devolucion Proveedor")) return Sentido.Sale;
        return normal switch
        {
            "compra" or "devolucion" or "ajuste entrada" => Sentido.Entra,
            "merma" or "ajuste salida" or "desperdicio"  => Sentido.Sale,
            "transferencia"                              => Sentido.Pasa,
            _                                            => Sentido.NoSe
        };
    }

    public static string NombreLegible(string tipo)
    {
        string limpio = (tipo ?? string.Empty).Trim();
        string normal = Normalizar(limpio);
        if (normal == Normalizar("Devolucion Proveedor")) return "Devolución al proveedor";
        if (normal == "devolucion") return "Devolución";
        // Types with no special name keep the caller's trimmed text with its case and accents, so
        // " Compra " becomes "Compra" and Banda gives "ENTRADA · Compra".
        return limpio;
    }

    /// <summary>
    /// La etiqueta que el renglón lleva colgando, en mayúsculas: ENTRADA · Compra. Quien mira
    /// el kárdex sabe a un golpe de vista si se le está cargando o descargando.
    /// </summary>
    public static string Banda(string tipo)
    {
        string nombre = NombreLegible(tipo);
        // An unknown direction with a blank name falls back to the generic label.
        return De(tipo) switch
        {
            Sentido.Entra => "ENTRADA · " + nombre,
            Sentido.Sale  => "SALIDA · " + nombre,
            Sentido.Pasa  => "TRASPASO · " + nombre,
            _             => nombre.Length > 0 ? nombre : "Movimientos al Almacén",
        };
    }

    /// <summary>
    /// La confirmación que se le muestra al usuario antes de escribir: dice qué va a pasar,
    /// con cuántas unidades y en qué almacén. Si la operación es de doble almacén, nombra los dos.
    /// </summary>
    public static string Confirmacion(string tipo, string almacen, string almacenDestino,
        int articulos, decimal unidades)
    {
        string nombre  = NombreLegible(tipo);
        string origen  = string.IsNullOrWhiteSpace(almacen) ? "(sin almacén)" : almacen.Trim();
        // The destination only appears in the transfer sentence; other directions ignore it.
        string destino = string.IsNullOrWhiteSpace(almacenDestino) ? "(sin almacén destino)" : almacenDestino.Trim();
        string cuanto  = Cantidad(unidades);
        string piezas  = articulos == 1 ? "1 artículo" : $"{articulos.ToString(CultureInfo.InvariantCulture)} artículos";

        string que = De(tipo) switch
        {
            Sentido.Entra => $"Se METERÁN {cuanto} ({piezas}) al almacén {origen}.",
            Sentido.Sale  => $"Se SACARÁN {cuanto} ({piezas}) del almacén {origen}.",
            Sentido.Pasa  => $"Se PASARÁN {cuanto} ({piezas}) del almacén {origen} al almacén {destino}.",
            _             => $"Tipo: {nombre}. Almacén: {origen}. {cuanto} ({piezas}).",
        };

        // For example, "ajuste entrada" opens with "¿Registrar este AJUSTE ENTRADA?".
        string apertura = De(tipo) == Sentido.NoSe
            ? "¿Registrar este movimiento?"
            : $"¿Registrar {Demostrativo(tipo)} {Mayusculas(nombre)}?";

        return apertura + "\n\n" + que;
    }

    public static string Cantidad(decimal unidades)
    {
        // Up to four decimals with trailing zeros dropped: 1234.5 gives "1,234.5".
        string total = unidades.ToString("#,##0.####", CultureInfo.InvariantCulture);
        // Decimal equality ignores scale, so 1.00 is also singular; 0.5 gives "0.5 unidades".
        return unidades == 1m ? "1 unidad" : total + " unidades";
    }

    private static string Mayusculas(string nombre) => nombre.ToUpper(CultureInfo.InvariantCulture);

    private static string Demostrativo(string tipo)
    {
        string normal = Normalizar(tipo);
        return normal.StartsWith("ajuste", StringComparison.Ordinal) || normal == "desperdicio" ? "este" : "esta";
    }

    private static string Normalizar(string tipo)
    {
        // Lowercasing first lets uppercase accented vowels match too; null becomes empty, which De
        // maps to NoSe.
        return (tipo ?? string.Empty).Trim().ToLowerInvariant()
            .Replace('á', 'a').Replace('é', 'e').Replace('í', 'i').Replace('ó', 'o').Replace('ú', 'u');
    }
}
