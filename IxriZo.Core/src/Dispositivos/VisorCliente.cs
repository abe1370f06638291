using System.Globalization;
using System.Text;

namespace IxriZo.Core.Dispositivos;

/// <summary>Líneas para el visor del cliente (display de 20×2). Solo texto, sin ESC/POS.
/// Clase pura: mismas entradas, mismas líneas; el monitor que las pinta se decide aparte y Core no sabe de ventanas.
/// </summary>
public static class VisorCliente
{
    /// <summary>Ancho y alto del display habitual de 2 líneas.</summary>
    public const int ColumnasDefault = 20;
    /// <summary>
    /// Ancho falls back to 20 columns whenever the requested width is outside 8..40.
    /// </summary>
    public const int RenglonesDefault = 2;

    /// <summary>Un artículo que se acaba de cobrar o capturar.</summary>
    /// <remarks>Total, recibido y cambio llevan la etiqueta a la izquierda y el importe alineado a la derecha porque
    /// el cliente los lee de reojo mientras el cajero cuenta. El renglón de artículos lleva la descripción arriba y
    /// el precio alineado a la derecha abajo.</remarks>
    public static PantallaVisor Articulo(string descripcion, decimal importe, int columnas = ColumnasDefault)
    {
        int cols = Ancho(columnas);
        var desc = Limpiar(descripcion);
        var msg = Money(importe);
        // NoCabe is raised only when the amount alone is wider than the display; the amount is
        // then shown whole and never cut.
        return new PantallaVisor(Recortar(desc, cols), Derecha(msg, cols), NoCabe: msg.Length > cols);
    }

    /// <summary>Total a pagar. Se llama al abrir el cobro o al cambiar el importe.</summary>
    public static PantallaVisor Total(decimal total, int columnas = ColumnasDefault)
        => Etiquetado("TOTAL", total, Ancho(columnas));

    /// <summary>Lo que el cliente entregó para cubrir el importe. Se muestra al registrar el pago.</summary>
    public static PantallaVisor Recibido(decimal recibido, int columnas = ColumnasDefault)
        => Etiquetado("RECIBIDO", recibido, Ancho(columnas));

    /// <summary>Cambio a entregar. Es lo último que se le muestra antes de regresar al reposo.</summary>
    public static PantallaVisor Cambio(decimal cambio, int columnas = ColumnasDefault)
        => Etiquetado("SU CAMBIO", cambio, Ancho(columnas));

    /// <summary>Publicidad en reposo: nombre del negocio / mensaje. Lo que se muestra entre ventas.</summary>
    public static PantallaVisor Reposo(string linea1, string linea2, int columnas = ColumnasDefault)
    {
        int cols = Ancho(columnas);
        // Idle text is always cut to fit and never flagged, because a shortened slogan does no
        // harm.
        return new PantallaVisor(Recortar(Limpiar(linea1), cols), Recortar(Limpiar(linea2), cols), NoCabe: false);
    }

    private static PantallaVisor Etiquetado(string etiqueta, decimal importe, int cols)
    {
        var msg = Money(importe);
        // El importe entero manda: si no cabe junto a la etiqueta, la etiqueta va sola en el primer renglón y el
        // número a la derecha del segundo. Recortar el número por la izquierda dejaría "00.50", que se lee como
        // $0.50. La bandera NoCabe le avisa al llamador cuando ni el número solo cabe.
        if (msg.Length >= cols)
            return new PantallaVisor(Recortar(etiqueta, cols), Derecha(msg, cols), NoCabe: msg.Length > cols);

        // La etiqueta se recorta para que quepa junto al importe, con al menos un espacio de separación.
        int restante = cols - msg.Length - 1;
        // Because of the check above this cannot be 0 or less; it only guards the subtraction.
        if (restante <= 0) return new PantallaVisor(Recortar(etiqueta, cols), Derecha(msg, cols), NoCabe: msg.Length > cols);

        var renglon1 = Recortar(etiqueta, restante);
        return new PantallaVisor(renglon1 + new string(' ', cols - renglon1.Length - msg.Length) + msg, string.Empty, NoCabe: false);
    }

    /// <summary>
    /// Narrower or wider values are treated as bad configuration and replaced with the default, not
    /// with the nearest limit.
    /// </summary>
    public static int Ancho(int columnas) => columnas is < 8 or > 40 ? ColumnasDefault : columnas;

    /// <summary>Formato de importe: dos decimales y cultura invariante, sin importar la cultura del equipo.</summary>
    public static string Money(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);

    private static string Limpiar(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        var sb = new StringBuilder(s.Length);
        // Control characters become spaces before trimming, so a tab or newline at either end
        // simply disappears.
        foreach (var c in s) sb.Append(char.IsControl(c) ? ' ' : c);
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Text is cut on the right by UTF-16 units, so a character made of a surrogate pair can be
    /// split at the edge.
    /// </summary>
    private static string Recortar(string s, int cols) => s.Length > cols ? s.Substring(0, cols) : s;

    private static string Derecha(string s, int cols) => s.Length < cols ? new string(' ', cols - s.Length) + s : s;
}

/// <summary>Lo que le toca pintar al visor del cliente en un instante.</summary>
public readonly record struct PantallaVisor(
    string Renglon1,
    string Renglon2,
    bool NoCabe = false)
{
    /// <summary>True si hay algo que escribir. Con los dos renglones vacíos no se escribe en la pantalla, para que
    /// la publicidad o el nombre del negocio sigan a la vista.</summary>
    public bool Hay => Renglon1.Length > 0 || Renglon2.Length > 0;
}

/// <summary>Un renglón de la venta para el visor del cliente.</summary>
public readonly record struct LineaVisor(
    string Descripcion,
    decimal Cantidad,
    decimal PrecioUnitario,
    decimal Descuento,
    decimal Importe);

/// <summary>Lo que ve el cliente de cada línea del visor: textos ya listos para la tabla.</summary>
/// <remarks><c>DescuentoPct</c> viene vacío cuando la línea no lleva descuento.</remarks>
public readonly record struct RenglonVisor(
    string Descripcion,
    string Cantidad,
    string PrecioUnitario,
    string DescuentoPct,
    string Importe);

/// <summary>En qué monitor se abre el visor del cliente, o por qué no se abre.</summary>
public readonly record struct EleccionMonitor(
    int Indice,
    bool Hay,
    string Motivo);

/// <summary>Reglas del visor del cliente <b>en pantalla</b>.</summary>
/// <remarks>
/// <para>
/// Lo que se le muestra al cliente durante la venta, y el <b>monitor</b> en el que se le muestra.
/// </para>
/// <para>
/// El visor nunca se abre sobre el monitor del punto de venta: taparía lo que el cajero está capturando, y una
/// ventana que no toma el teclado no puede cerrarse ni cobrar, así que el cajero se quedaría atorado.
/// </para>
/// </remarks>
public static class VisorPantalla
{
    /// <summary>En qué monitor dibujar, o por qué no dibujar. Valor puro, sin <c>Screen</c> ni <c>SystemParameters</c>:
    /// los monitores se le pasan como un número, para poder probarse sin enumerar ninguno.</summary>
    /// <param name="totalMonitores">Cuántos hay conectados, en este instante.</param>
    /// <param name="monitorDelPos">En cuál está el punto de venta.</param>
    /// <param name="configurado">El que marcó la caja, o -1 si no marcó ninguno.</param>
    /// <returns>El monitor a usar y, si no se puede, la razón honesta.</returns>
    public static EleccionMonitor ElegirMonitor(int totalMonitores, int monitorDelPos, int configurado)
    {
        // No hay pantalla: no es un defecto del visor; se dice por qué y no se abre.
        if (totalMonitores <= 0)
            return new EleccionMonitor(-1, false, "No hay monitores detectados.");

        // One monitor is refused even when configurado points at it, because it is necessarily the
        // cashier's monitor.
        if (totalMonitores == 1)
            return new EleccionMonitor(-1, false,
                "Esta caja tiene UN SOLO monitor. El visor del cliente necesita una pantalla aparte: abierto sobre el " +
                "punto de venta taparía lo que el cajero está capturando, y no se podría cerrar porque el visor no " +
                "toma el teclado.");

        // Configurado: el que marcó la caja, siempre que siga conectado y no sea el del POS. Si no marcó ninguno,
        // el primero que no sea el del POS. Cuando el configurado ya no está no se abre en otro, aunque quede uno
        // libre: podría tapar la pantalla del cajero.
        if (configurado >= 0)
        {
            // Once a monitor is configured, the screen is never chosen automatically, even if
            // others are free.
            if (configurado >= totalMonitores)
                return new EleccionMonitor(-1, false,
                    $"El monitor configurado (#{configurado + 1}) ya no está conectado. No se abre " +
                    "el visor: abrirlo en otro taparía la pantalla del cajero.");

            // Numbers in messages add 1, so index 0 is shown as "#1".
            if (configurado == monitorDelPos)
                return new EleccionMonitor(-1, false,
                    $"El monitor configurado (#{configurado + 1}) es el mismo del punto de venta. " +
                    "Elija otro en Configuración → Dispositivos → Visor del cliente.");

            return new EleccionMonitor(configurado, true, $"Monitor #{configurado + 1}.");
        }

        // With no configured monitor, the lowest index other than the POS one is used; with two
        // monitors and the POS on 0, that is 1.
        for (int i = 0; i < totalMonitores; i++)
            if (i != monitorDelPos)
                return new EleccionMonitor(i, true, $"Monitor #{i + 1} (el primero libre; nadie eligió uno).");

        // Only reachable if monitorDelPos lies outside the monitor range is not the case; with two
        // or more monitors one index always differs from it.
        return new EleccionMonitor(-1, false, "No queda ningún monitor libre para el visor.");
    }

    /// <summary>Un artículo de la venta como lo ve el cliente: los mismos datos que el cajero acaba de teclear, en
    /// texto plano.</summary>
    public static RenglonVisor Renglon(string? descripcion, decimal cantidad, decimal precioUnitario, decimal descuento, decimal importe)
    {
        // El monto de descuento se muestra en porcentaje del subtotal, con hasta dos decimales ("15.75 %").
        var subtotal = cantidad * precioUnitario;
        // Example: quantity 2 at 10.00 with a 3.15 discount gives 3.15 / 20 × 100 = 15.75 %. A
        // zero or negative subtotal gives no percentage, which avoids dividing by zero.
        var porcentaje = subtotal > 0m
            ? Math.Round(descuento / subtotal * 100m, 2, MidpointRounding.AwayFromZero)
            : 0m;
        // A negative discount (a surcharge) is shown as no discount instead of as a negative
        // percentage.
        if (porcentaje < 0m) porcentaje = 0m;

        return new RenglonVisor(
            Limpio(descripcion),
            Cant(cantidad),
            Money(precioUnitario),
            DescuentoPct: porcentaje > 0m ? porcentaje.ToString("0.##", CultureInfo.InvariantCulture) + " %" : string.Empty,
            Money(importe));
    }

    /// <summary>Todas las líneas de la venta, en el mismo orden.</summary>
    public static List<RenglonVisor> Renglones(IEnumerable<LineaVisor>? lineas)
    {
        var filas = new List<RenglonVisor>();
        // A null sequence produces an empty list, which EnReposo treats as the idle screen.
        if (lineas == null) return filas;

        foreach (var l in lineas)
            filas.Add(Renglon(l.Descripcion, l.Cantidad, l.PrecioUnitario, l.Descuento, l.Importe));

        return filas;
    }

    /// <summary>True cuando la venta no tiene renglones: se pinta la pantalla en reposo.</summary>
    public static bool EnReposo(int renglones) => renglones <= 0;

    /// <summary>Desde qué renglón se muestra cuando no caben todos. 0 si caben.</summary>
    /// <remarks>Se muestran los últimos, que son los que el cliente va leyendo.</remarks>
    public static int PrimerRenglonVisible(int total, int caben)
    {
        // A non-positive capacity shows from the start rather than computing a negative or bogus
        // offset.
        if (caben <= 0 || total <= caben) return 0;
        return total - caben;
    }

    /// <summary>Montos con dos decimales y cultura invariante, sin importar la cultura del equipo.</summary>
    public static string Money(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>Cantidad con hasta tres decimales; sin decimales cuando es entera.</summary>
    public static string Cant(decimal v)
    {
        // Example: 1.5 becomes "1.5", 2.0000 becomes "2", and 0.12345 rounds to "0.123".
        var r = Math.Round(v, 3, MidpointRounding.AwayFromZero);
        return r == Math.Truncate(r)
            ? Math.Truncate(r).ToString("0", CultureInfo.InvariantCulture)
            : r.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>Lo que viene de afuera —un nombre de artículo— no debe traer caracteres de control: un salto de
    /// línea partiría la ventana a mitad de renglón.</summary>
    private static string Limpio(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        var sb = new StringBuilder(s.Length);
        foreach (var c in s) sb.Append(char.IsControl(c) ? ' ' : c);
        return sb.ToString().Trim();
    }
}
