using System.Globalization;

using IxriZo.Core.Impresion;

using IxriZo.Core.Plataformas;

namespace IxriZo.Core.Restaurante;

/// <summary>
/// Reglas UNICAS del papel de estacion (cocina y barra) que se imprime al enviar a cocina y del que imprime el monitor, para que el papel y
/// la tarjeta digan LO MISMO: mesa, quien recoge, fecha.
/// </summary>
public static class PapelCocina
{
    /// <summary>Prefijo de cada partida con su comensal: «1 · », «2 · »; vacio fuera de la comanda por comensal o sin comensal marcado.</summary>
    public static string PrefijoComensal(bool comandaPorComensal, int? lugar)
        => comandaPorComensal && lugar is > 0 ? ComensalesComanda.RotuloCorto(lugar.Value) + " · " : string.Empty;

    /// <summary>
    /// Los renglones en blanco que se avanzan al final del papel: lo capturado, acotado a 0–<see cref="MaxRenglonesEnBlanco"/>.
    /// </summary>
    /// <param name="capturado">Lineas en blanco que se configuraron al final.</param>
    /// <returns>Las lineas a imprimir, con tope en <see cref="MaxRenglonesEnBlanco"/>.</returns>
    public static int RenglonesEnBlanco(int capturado) => Math.Clamp(capturado, 0, MaxRenglonesEnBlanco);

    /// <summary>
    /// Tope de los renglones en blanco del final del papel.
    /// </summary>
    public const int MaxRenglonesEnBlanco = 10;

    /// <summary>
    /// El TITULO de un paquete tal como sale en el papel y en la tarjeta: el prefijo del comensal, la cantidad y el nombre en mayusculas.
    /// </summary>
    public static string EncabezadoKit(string prefijoComensal, decimal cantidadKit, string nombreKit)
        => (prefijoComensal ?? string.Empty) + "Kit: " + cantidadKit.ToString("0.###", CultureInfo.InvariantCulture) + " x " + (nombreKit ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// La linea de LUGAR del papel y de la tarjeta.
    /// </summary>
    /// <param name="tieneMesa">Si la venta trae mesa.</param>
    /// <param name="mesa">La mesa, o el texto del lugar cuando no hay mesa.</param>
    /// <returns>«Mesa X» si trae mesa; si no, el texto tal cual (recortado).</returns>
    public static string Destino(bool tieneMesa, string mesa)
    {
        // A null place is treated as empty. With a table and an empty name the line reads "Mesa "
        // with nothing after it.
        string m = (mesa ?? string.Empty).Trim();
        return tieneMesa ? "Mesa " + m : m;
    }

    /// <summary>
    /// La linea de QUIEN RECOGE: para llevar, domicilio y plataforma, que no traen mesa.
    /// </summary>
    /// <param name="tieneMesa">Si trae mesa (entonces no se repite quien recoge).</param>
    /// <param name="tipoServicio">El tipo de servicio de la comanda (4 plataforma).</param>
    /// <param name="plataforma">Plataforma de entrega (vacia en lo demas).</param>
    /// <param name="referencia">Con que la conoce la plataforma: su folio.</param>
    /// <param name="nombreComanda">El nombre que teclea el mesero para identificar la comanda.</param>
    /// <returns>La linea, o vacia si la venta trae mesa.</returns>
    public static string QuienRecoge(bool tieneMesa, int tipoServicio, string plataforma, string referencia, string nombreComanda)
    {
        // With a table, the place line already identifies the sale, so who picks up is left out.
        if (tieneMesa)
            return string.Empty;
        string nombre = (nombreComanda ?? string.Empty).Trim();
        // Plataforma de entrega: su nombre con el folio; si el mesero tecleo un nombre, se suma.
        if (tipoServicio == 4)
        {
            // The platform line comes from VentaPlataforma so it matches how the platform order is
            // named elsewhere.
            string pla = (plataforma ?? string.Empty).Trim();
            string cav = VentaPlataforma.NombreComanda(pla, referencia);
            // If either part is empty the other is used alone, and the join below never leaves a
            // dangling " · ".
            if (nombre.Length == 0)
                return cav;
            if (cav.Length == 0)
                return nombre;
            // Si el nombre ya lleva la plataforma (o el rotulo de la plataforma), no se repite.
            bool enLaCavecilla = pla.Length > 0 && nombre.IndexOf(pla, StringComparison.OrdinalIgnoreCase) >= 0
                || pla.Length == 0 && nombre.IndexOf(cav, StringComparison.OrdinalIgnoreCase) >= 0;
            // Example: platform "X", typed name "Ana" gives the platform line, then " · ", then
            // Ana. A typed name that already contains "x" is returned as it stands. The && binds
            // before the ||, so the test against the platform line is used only when the platform
            // name is empty.
            return enLaCavecilla ? nombre : cav + " · " + nombre;
        }
        // Takeaway and delivery show the typed name with a label. Without a name the line is
        // empty, not "Cliente: ".
        return nombre.Length > 0 ? "Cliente: " + nombre : string.Empty;
    }

    /// <summary>
    /// La hora del envio EN HORA DE LA CAJA: a la hora de la caja se le resta lo que paso en el servidor desde el envio. Si el envio no
    /// queda en el pasado del servidor, se toma la hora de la caja tal cual.
    /// </summary>
    /// <param name="envioServidor">Cuando se mando el corte, en la hora del servidor.</param>
    /// <param name="ahoraServidor">La hora del servidor ahora mismo.</param>
    /// <param name="ahoraCaja">La hora de la caja ahora mismo.</param>
    /// <returns>La hora de la caja a la que corresponde el envio.</returns>
    public static DateTime EnHoraDeLaCaja(DateTime envioServidor, DateTime ahoraServidor, DateTime ahoraCaja)
    {
        // Only the time elapsed on the server is carried over, so clock skew between server and
        // till cancels out. Example: sent 12:00 server time, now 12:10 server time and 12:07 at
        // the till gives 11:57.
        TimeSpan desfase = ahoraServidor - envioServidor;
        // A send time equal to or after the server's now (clock skew or bad data) would give a
        // time in the till's future; the till's now is used instead.
        return desfase <= TimeSpan.Zero ? ahoraCaja : ahoraCaja - desfase;
    }

    /// <summary>
    /// Las fechas del papel y la tarjeta: la <c>Fecha</c> es el primer envio de los renglones (o ahora, si ninguno se habia enviado), la
    /// impresion es ahora, y es COPIA cuando no es un envio nuevo y algun renglon ya se habia enviado.
    /// </summary>
    /// <param name="enviosEnHoraCaja">Los envios de los renglones del corte, ya en hora de la caja.</param>
    /// <param name="ahoraCaja">La hora de la caja ahora mismo.</param>
    /// <param name="noEsEnvioNuevo">La impresion es una reimpresion y no un envio nuevo.</param>
    /// <returns>Ambas fechas.</returns>
    public static FechasPapel Fechas(IEnumerable<DateTime?> enviosEnHoraCaja, DateTime ahoraCaja, bool noEsEnvioNuevo)
    {
        // Null entries are lines never sent. They are skipped, so only real send times decide the
        // paper date.
        DateTime? primerEnvio = null;
        foreach (DateTime? envio in enviosEnHoraCaja)
        {
            // The earliest send wins whatever the order, so the date of a reprint does not change
            // when lines are listed differently.
            if (envio is not null && (primerEnvio is null || envio.Value < primerEnvio.Value))
                primerEnvio = envio;
        }
        // A reprint where nothing had been sent before prints as an original, not a COPY. An empty
        // list gives Fecha equal to the print time.
        return new FechasPapel(primerEnvio ?? ahoraCaja, ahoraCaja, noEsEnvioNuevo && primerEnvio is not null);
    }
}

/// <summary>
/// Las fechas ya decididas para una impresion de papel o de tarjeta, y los renglones de anotacion de COPIA que sobre ellas se arman. Se
/// obtienen con <see cref="PapelCocina.Fechas"/>.
/// </summary>
public sealed class FechasPapel
{
    internal FechasPapel(DateTime fecha, DateTime impresa, bool esCopia)
    {
        Fecha = fecha;
        Impresa = impresa;
        EsCopia = esCopia;
    }

    /// <summary>El primer envio de los renglones, en la hora de la caja (o el momento de imprimir si ninguno se habia enviado).</summary>
    public DateTime Fecha { get; }

    /// <summary>Cuando se imprimio esta impresion.</summary>
    public DateTime Impresa { get; }

    /// <summary>La impresion es una COPIA de lo que ya habia salido a cocina.</summary>
    public bool EsCopia { get; }

    /// <summary>
    /// El renglon «Fecha:» del papel y la tarjeta.
    /// </summary>
    public string RenglonFecha => "Fecha: " + FormatoFechaDocumento.FechaHora(Fecha);

    /// <summary>
    /// El renglon «Reimpresa:» de una COPIA (vacio en el original).
    /// </summary>
    public string RenglonReimpresa => EsCopia ? "Reimpresa: " + FormatoFechaDocumento.SoloHora(Impresa) : string.Empty;

    /// <summary>
    /// La anotacion de un renglon en una COPIA: la hora de su envio, o que era nuevo. Vacia en el original y cuando el envio cae en el
    /// mismo minuto que la <see cref="Fecha"/>.
    /// </summary>
    /// <param name="envioEnHoraCaja">El envio del renglon en la hora de la caja, o ninguno si nunca se envio.</param>
    public string AnotacionRenglon(DateTime? envioEnHoraCaja)
    {
        // Line notes only appear on COPIES; the original has no annotations.
        if (!EsCopia)
            return string.Empty;
        // A null send time on a copy marks a line added since the earlier send.
        if (envioEnHoraCaja is null)
            return "NUEVO: no se había enviado";
        // Solo se anota cuando el envio es de OTRO minuto que la fecha del papel.
        return AlMinuto(envioEnHoraCaja.Value) == AlMinuto(Fecha) ? string.Empty : "Enviado: " + FormatoFechaDocumento.SoloHora(envioEnHoraCaja.Value);
    }

    /// <summary>
    /// Seconds and fractions are dropped so two sends in the same minute compare equal. Example:
    /// 12:05:10 and 12:05:55 give no note, while 12:06:00 shows "Enviado".
    /// </summary>
    private static DateTime AlMinuto(DateTime d) => new(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0);
}
