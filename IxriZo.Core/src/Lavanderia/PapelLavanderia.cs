using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Lavanderia;

/// <summary>
/// Qué imprime cada papel de la orden de lavandería, y el recibo al ENTREGAR.
///
/// En una lavandería la orden recorre dos papeles físicos: el ticket de taller que acompaña a la prenda
/// (<see cref="IxriZo.Core.Lavanderia.TicketLavanderiaBuilder"/>) y el recibo de caja con todo el total.
/// Antes el recibo de cobro traía fechas, estado de las prendas, ubicación y el carnet del
/// pendiente, y el ticket de taller, si acaso, el folio: doble papeleo y el cliente daba vueltas pidiendo
/// la ficha para reclamar. Esta configuración reparte la información y deja que cada comercio decida qué
/// va en cada hoja.
///
/// Vive aparte en este archivo para cerrar el ciclo igual que <see cref="FichaRecepcion"/> y
/// <see cref="PapelFichaRecepcion"/>: lo no leído es detectable, una casilla nueva no rompe la
/// instalación que ya tiene el archivo hecho, y la pantalla va por <see cref="DeFabrica"/> aunque el
/// negocio nunca llegue a guardar.
///
/// Es configuración de la aplicación y se guarda en <c>AppConfig</c>: llaves con prefijo <c>LAV_</c>,
/// reservado para lo de lavandería; lo de la ficha lleva <c>LAV_RECEP_</c>.
///
/// POR QUÉ por omisión el ticket de taller VA CALLADO: la ficha ya es la lista de prendas con todo
/// (<see cref="FichaRecepcion"/>); repetirlo en el taller sería que el que lava lea de nuevo para lo que no
/// tiene caso. Y el contrato entra por defecto en el RECIBO porque el aviso de abandono (LFPC art. 130,
/// 90 días hábiles) tiene que estar en el papel que firma el cliente. Lo que va por defecto es AVISO
/// INFORMATIVO: lo que el cliente tiene que firmar lo redacta la abogada del comercio, esto nunca.
/// </summary>
public static class PapelLavanderia
{
    // --- Qué imprime cada papel ------------------------------------------

    /// <summary>Si en el recibo de cobro de la orden imprimimos las fechas (recibido / prometido / entregado).</summary>
    public const string ClaveReciboFechas = "LAV_RECIBO_FECHAS";

    /// <summary>Si en el recibo de cobro de la orden imprimimos el o los estados con los que llegó la prenda.</summary>
    public const string ClaveReciboEstado = "LAV_RECIBO_ESTADO";

    /// <summary>Si en el recibo de cobro de la orden imprimimos en dónde quedó la prenda y quién recibió.</summary>
    public const string ClaveReciboFolio = "LAV_RECIBO_UBICACION";

    /// <summary>
    /// Si en el recibo de cobro de la orden imprimimos el aviso de abandono (LFPC art. 130).
    /// Por omisión TRUE: es la única hoja que lleva toda la orden y la que se queda con el cliente.
    /// </summary>
    public const string ClaveReciboContrato = "LAV_RECIBO_CONTRATO";

    /// <summary>
    /// Si debajo del aviso de abandono se deja el renglón para que firme el cliente.
    /// Por omisión FALSE: el recibo de cobro es el testimonio del pago y el cajero no le pide firma al
    /// cliente; sólo lo dejamos en los comercios que lo pidieron.
    /// </summary>
    public const string ClaveReciboFirma = "LAV_RECIBO_FIRMA";

    /// <summary>Si en el ticket del taller imprimimos las fechas (recibido / prometido / entregado).</summary>
    public const string ClaveTicketFechas = "LAV_TICKET_FECHAS";

    /// <summary>Si en el ticket del taller imprimimos el estado con el que llegó cada prenda.</summary>
    public const string ClaveTicketEstado = "LAV_TICKET_ESTADO";

    /// <summary>Si en el ticket del taller imprimimos la ubicación y quién recibió.</summary>
    public const string ClaveTicketFolio = "LAV_TICKET_FOLIO";

    /// <summary>
    /// Si el ticket del taller lleva el aviso de abandono. Por omisión FALSE: el pie del ticket dice que se
    /// recoge con él y la política de abandono es de todos los comercios, no de cada prenda.
    /// </summary>
    public const string ClaveTicketContrato = "LAV_TICKET_CONTRATO";

    /// <summary>
    /// El texto del aviso de abandono. Vacío = no se imprime aunque la casilla de arriba esté en TRUE, para
    /// el comercio que todavía no tiene el texto revisado.
    ///
    /// <para>Marcas: <c>{DIAS_ABANDONO}</c> y <c>{FOLIO}</c>. Un texto sin ellas sale igual.</para>
    /// </summary>
    public const string ClaveTextoContrato = "LAV_TEXTO_CONTRATO";

    // --- Los días de entrega ---------------------------------------------

    /// <summary>
    /// TRUE = la fecha prometida sale del SERVICIO que más tarda en cada prenda (el alta de
    /// <see cref="ServicioLavanderia.DiasEntrega"/>); FALSE = a X días fijos abajo.
    /// </summary>
    public const string ClavePromesaPorServicio = "LAV_PROMESA_POR_SERVICIO";

    /// <summary>Días fijos de la promesa. Es la llave previa y es la misma que usa la pantalla.</summary>
    public const string ClaveDiasPromesa = "LAV_DIAS_PROMESA";

    /// <summary>Días del abandono (LFPC art. 130 = 90). También es la llave previa.</summary>
    public const string ClaveDiasAbandono = "LAV_DIAS_ABANDONO";

    public const int DiasPromesaPorOmision = 1;

    public const int DiasAbandonoPorOmision = 90;

    public const int DiasMaximo = 3650;

    /// <summary>Marca del aviso de abandono: los días del artículo 130 de la LFPC.</summary>
    public const string MarcaDiasAbandono = "{DIAS_ABANDONO}";

    /// <summary>Marca del aviso de abandono: el folio de la orden.</summary>
    public const string MarcaFolio = "{FOLIO}";

    /// <summary>Las opciones de fábrica: el recibo de cobro lleva la orden completa y el de taller, nada.</summary>
    public static Opciones DeFabrica => Leer(_ => null);

    /// <summary>
    /// Las opciones vigentes, leídas con la misma función que usa el resto de la aplicación para sus ajustes.
    /// </summary>
    public static Opciones Leer(Func<string, string?> @get)
    {
        // A null reader is rejected here. DeFabrica passes a reader that always returns null, so
        // every value takes its default.
        if (@get is null) throw new ArgumentNullException(nameof(@get));

        return new Opciones(
            Casilla(@get(ClaveReciboFechas), porOmision: true),
            Casilla(@get(ClaveReciboEstado), porOmision: true),
            Casilla(@get(ClaveReciboFolio), porOmision: true),
            Casilla(@get(ClaveReciboContrato), porOmision: true),
            Casilla(@get(ClaveReciboFirma), porOmision: false),
            Casilla(@get(ClaveTicketFechas), porOmision: false),
            Casilla(@get(ClaveTicketEstado), porOmision: false),
            Casilla(@get(ClaveTicketFolio), porOmision: false),
            Casilla(@get(ClaveTicketContrato), porOmision: false),
            (@get(ClaveTextoContrato) ?? string.Empty).Trim(),
            Casilla(@get(ClavePromesaPorServicio), porOmision: true),
            Entero(@get(ClaveDiasPromesa), DiasPromesaPorOmision, 0, DiasMaximo),
            Entero(@get(ClaveDiasAbandono), DiasAbandonoPorOmision, 1, DiasMaximo));
    }

    /// <summary>
    /// Lo que está guardado como casilla: vacío es la omisión, <c>TRUE</c> y <c>1</c> son sí y lo demás es no.
    /// Ningún texto inventado convierte una casilla saltada en TRUE.
    /// </summary>
    public static bool Casilla(string? valor, bool porOmision)
    {
        var t = (valor ?? string.Empty).Trim();
        // An empty or blank value means the setting was never saved, so the factory default
        // applies instead of "no".
        if (t.Length == 0) return porOmision;
        // Anything not in this list counts as no, including "FALSE", "0" and typos. The comparison
        // ignores case, so "true" and "sí" are accepted too.
        return t.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || t == "1"
               || t.Equals("SI", StringComparison.OrdinalIgnoreCase) || t.Equals("SÍ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// El entero guardado, acotado a [<paramref name="minimo"/>,<paramref name="maximo"/>]. Vacío o mal
    /// escrito es la omisión; un negativo no trae el contrato para atrás.
    /// </summary>
    public static int Entero(string? valor, int porOmision, int minimo, int maximo)
    {
        // The culture is fixed as invariant so "1.5" parses the same on any machine.
        // NumberStyles.Number accepts thousands separators, so "1,000" reads as 1000 and is then
        // clamped to the maximum.
        if (!decimal.TryParse((valor ?? string.Empty).Trim(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var n))
            return porOmision;
        if (n < minimo) return minimo;
        if (n > maximo) return maximo;
        // Clamping runs before rounding, so the result never leaves [minimo, maximo]. Example:
        // "2.5" with range [0, 3650] gives 3, because AwayFromZero rounds midpoints up, not to the
        // even 2. "-4" becomes the minimum, and "abc" or an empty value gives the default.
        return (int)Math.Round(n, MidpointRounding.AwayFromZero);
    }

    /// <summary>Cómo se guarda una casilla: <c>TRUE</c> / <c>FALSE</c>, el de <see cref="FichaRecepcion"/> y el de <see cref="PapelFichaRecepcion"/>.</summary>
    public static string AGuardar(bool casilla) => casilla ? "TRUE" : "FALSE";

    /// <summary>Cómo se guarda un entero, sin separador de miles ni decimales: el de la caja de días de la pantalla.</summary>
    public static string AGuardar(int entero) => entero.ToString(System.Globalization.CultureInfo.InvariantCulture);

    // --- Fecha prometida y texto del contrato ----------------------------

    /// <summary>
    /// La fecha en que el comercio se compromete a entregar, a la hora de recibir (<paramref name="hoy"/>).
    ///
    /// <para>POR SERVICIO manda el que MÁS TARDA entre los que connoten días (<paramref name="diasServicios"/>):
    /// los piezas grandes de lavandería tardan días por naturaleza (edredón, manta, alfombra) y prometer el
    /// de <i>prenda normal</i> es mentirle. FIJO ignora el servicio y se contesta a X días de la recepción
    /// (<paramref name="diasPorOmision"/>, por lo común 1 = al día siguiente, sábado/domingo inclusive: es lo
    /// que dijo la caja y la promesa se usa para el aviso de abandono, art. 130 LFPC).</para>
    ///
    /// <para>Los días se acotan a [0, <see cref="DiasMaximo"/>] y la fecha sale sin hora.</para>
    /// </summary>
    public static DateTime FechaPrometida(DateTime hoy, IEnumerable<int?> diasServicios, bool porServicio, int diasPorOmision)
    {
        // The fixed days are clamped here as well, because callers can pass a value that never
        // went through Entero. A negative value would otherwise move the date into the past.
        var dias = Math.Max(0, Math.Min(DiasMaximo, diasPorOmision));
        if (porServicio)
        {
            // Only positive days count, so null, zero and negative service days are ignored. An
            // empty or null list gives 0, and 0 falls back to the fixed days instead of promising
            // for today. Example: {null, 2, 5} gives 5.
            var mayor = diasServicios?.Where(x => x is > 0).Select(x => x!.Value).DefaultIfEmpty(0).Max() ?? 0;
            // The largest service value replaces the fixed days outright, even when it is smaller.
            // Example: fixed 3 with services {1} promises 1 day.
            if (mayor > 0) dias = Math.Min(DiasMaximo, mayor);
        }
        // .Date drops the reception time, so the promise is always a midnight date. Calendar days
        // are added, weekends included.
        return hoy.Date.AddDays(dias);
    }

    /// <summary>
    /// El texto del aviso de abandono con sus marcas reemplazadas. Devuelve vacío si el comercio no escribió
    /// el texto (o lo dejó en blanco): el aviso por omisión es informativo, así que un papel sin texto es un
    /// papel donde no se miente.
    /// </summary>
    public static string Contrato(string texto, int diasAbandono, string folio)
    {
        // Line endings are normalised first, so the later Split('\n') in BloqueTicket leaves no
        // stray '\r' at the end of a line.
        var t = (texto ?? string.Empty).Replace("\r\n", "\n").Trim();
        if (t.Length == 0) return string.Empty;
        // Markers match without regard to case, so "{folio}" is also replaced. An unknown marker
        // is left as written.
        return t.Replace(MarcaDiasAbandono, diasAbandono.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    StringComparison.OrdinalIgnoreCase)
                .Replace(MarcaFolio, (folio ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
    }

    // --- Lo que va en el ticket de taller ---------------------------------

    /// <summary>
    /// Los renglones de fecha / estado / folio del ticket de taller, en el orden en que sale.
    ///
    /// <para>No incluye línea, separador ni títulos: eso lo arma <see cref="TicketLavanderiaBuilder"/>, que
    /// ya es el dueño de la plantilla del ancho angosto. Fuera del taller, el formato es el de
    /// <see cref="IxriZo.Core.Impresion.FormatoFechaDocumento"/>, igual que en el recibo de caja y en el
    /// recibo de cobro de la orden.</para>
    /// </summary>
    public static IReadOnlyList<string> BloqueTicket(Opciones o, DatosOrden d)
    {
        var filas = new List<string>();
        // A null option set or null order data yields an empty list instead of an exception, and
        // TextoTicket then returns "".
        if (o is null || d is null) return filas;

        // The folio line shares the TicketFolio switch with location and receiver. It is skipped
        // when the folio is blank, even if location and receiver still print.
        if (o.TicketFolio && !string.IsNullOrWhiteSpace(d.Folio)) filas.Add("Orden de lavandería: " + d.Folio.Trim());
        if (o.TicketFechas)
        {
            if (d.FechaRecepcion is not null) filas.Add("Recibida: " + Impresion.FormatoFechaDocumento.FechaHora(d.FechaRecepcion.Value));
            if (d.FechaPrometida is not null) filas.Add("Prometida: " + Impresion.FormatoFechaDocumento.FechaHora(d.FechaPrometida.Value));
            if (d.FechaEntrega is not null) filas.Add("Entregada: " + Impresion.FormatoFechaDocumento.FechaHora(d.FechaEntrega.Value));
        }
        if (o.TicketFolio)
        {
            if (!string.IsNullOrWhiteSpace(d.Ubicacion)) filas.Add("Ubicación: " + d.Ubicacion.Trim());
            if (!string.IsNullOrWhiteSpace(d.Recibio)) filas.Add("Recibió: " + d.Recibio.Trim());
        }
        if (o.TicketEstado && !string.IsNullOrWhiteSpace(d.EstadoPrendas))
        {
            // El estado de las prendas SALE AMPLIADO como línea aparte: no se trunca en el ticket.
            filas.Add("Estado de las prendas al recibir:");
            // Blank lines and surrounding spaces in the garment condition are dropped, so every
            // printed line has content.
            foreach (var l in Renglones(d.EstadoPrendas)) filas.Add(l);
        }
        if (o.TicketContrato)
        {
            // The folio is passed as empty when it is null, so the {FOLIO} marker then disappears
            // from the text.
            var texto = Contrato(o.TextoContrato, o.DiasAbandono, d.Folio ?? string.Empty);
            if (texto.Length > 0)
            {
                // A blank line separates the notice from the rows above it, but only when there
                // are rows, so the block never starts with a blank line.
                if (filas.Count > 0) filas.Add(string.Empty);
                foreach (var l in texto.Split('\n')) filas.Add(l.TrimEnd());
            }
        }
        return filas;
    }

    /// <summary>
    /// <see cref="BloqueTicket"/> renglón por renglón, listo para el campo <c>ExtraContent</c> de
    /// <see cref="IxriZo.Core.Lavanderia.ImpresionLavanderiaInput"/> (uno por renglón del ticket).
    /// </summary>
    public static string TextoTicket(Opciones o, DatosOrden d)
        => string.Join("\n", BloqueTicket(o, d));

    /// <summary>
    /// Agrega el bloque de fecha/estado/folio a las observaciones que se guardan en la orden, para que el
    /// duplicado muestre los mismos datos que el ticket. No duplica nada que ya esté: si el bloque ya es
    /// parte de las observaciones, las devuelve tal cual.
    /// </summary>
    public static string AgregarAObservaciones(string? observaciones, string bloque)
    {
        var obs = (observaciones ?? string.Empty).Trim();
        var blq = (bloque ?? string.Empty).Trim();
        // An empty block leaves the notes untouched, apart from trimming.
        if (blq.Length == 0) return obs;
        if (obs.Length == 0) return blq;
        // The check is an ordinal substring match, so calling this again with the same block does
        // not append it a second time. If the block's text changes, for example because a date
        // changed, it is appended again.
        return obs.Contains(blq, StringComparison.Ordinal) ? obs : obs + "\n" + blq;
    }

    private static IEnumerable<string> Renglones(string texto)
        => texto.Replace("\r\n", "\n").Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0);

    // --- Las partidas de la orden en una línea ---------------------------

    /// <summary>
    /// Las partidas de la orden como texto, para guardarlas en <c>SaleHistory.TicketText</c>: el duplicado
    /// de la orden sale de ese texto y antes salía en crudo —<c>"LV-ORD0003LV-ORD0003"</c>— porque se sacaba
    /// de <c>InvoiceFormat</c>, donde la pantalla sólo puede guardar el estado de la nota.
    ///
    /// <para>En una línea cada una: <c>kit   x 1   $45.00</c>. Sin columnas (<paramref name="columnas"/> = 0)
    /// todo va pegado con dos espacios, para el área angosta del taller.</para>
    /// </summary>
    public static string PartidasTexto(IEnumerable<PartidaRecibo> partidas, int columnas)
    {
        var filas = new List<string>();
        // A null list of items produces an empty string, and null items are skipped.
        foreach (var p in partidas ?? Array.Empty<PartidaRecibo>())
        {
            if (p is null) continue;
            var desc = (p.Descripcion ?? string.Empty).Trim();
            // The amount format uses invariant culture, so the output is always "1,234.50"
            // whatever the machine's regional settings are.
            var importe = "$" + p.Importe.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);
            // Both quantities are shown only when the captured amount is positive and differs from
            // the charged one. Example: captured 3, charged 2.5 prints "3 (se cobra 2.5)".
            var cant = p.Capturada > 0 && p.Capturada != p.Cobrada
                ? $"{Cant(p.Capturada)} (se cobra {Cant(p.Cobrada)})"
                : Cant(p.Cobrada);

            if (columnas <= 0)
            {
                // A surcharge has no quantity, so only the description and the amount are printed.
                filas.Add(p.EsRecargo ? $"{desc}  {importe}" : $"{cant} x {desc}  {importe}");
            }
            else
            {
                filas.Add(desc);
                var izq = p.EsRecargo ? string.Empty : "  " + cant;
                // Example: width 32, quantity "  2" and amount "$45.00" leave a gap of 32 − 3 − 6
                // = 23 spaces, which puts the amount flush right.
                var hueco = columnas - izq.Length - importe.Length;
                if (hueco >= 1) filas.Add(izq + new string(' ', hueco) + importe);
                else
                {
                    if (izq.Length > 0) filas.Add(izq);
                    filas.Add(new string(' ', Math.Max(0, columnas - importe.Length)) + importe);
                }
            }

            var nota = (p.Notas ?? string.Empty).Trim();
            if (nota.Length > 0) filas.Add("   (" + nota + ")");
        }
        return string.Join("\n", filas);
    }

    /// <summary>
    /// Up to three decimals are kept and trailing zeros are removed. Example: 2.500 prints "2.5"
    /// and 1000 prints "1,000".
    /// </summary>
    private static string Cant(decimal c) => c.ToString("#,##0.###", System.Globalization.CultureInfo.InvariantCulture);

    public sealed record Opciones(
        bool ReciboFechas,
        bool ReciboEstado,
        bool ReciboUbicacion,
        bool ReciboContrato,
        bool ReciboFirma,
        bool TicketFechas,
        bool TicketEstado,
        bool TicketFolio,
        bool TicketContrato,
        string TextoContrato,
        bool PromesaPorServicio,
        int DiasPromesa,
        int DiasAbandono)
    {
        /// <summary>True si el ticket del taller trae algo además del aviso de abandono, que a su vez es opcional.</summary>
        public bool TicketLlevaAlgo => TicketFechas || TicketEstado || TicketFolio
                                       || (TicketContrato && !string.IsNullOrWhiteSpace(TextoContrato));
    }

    /// <summary>Los datos de la orden que se imprimen. Lo arma CajaForm con la orden que está en pantalla.</summary>
    public sealed record DatosOrden(
        string Folio,
        DateTime? FechaRecepcion,
        DateTime? FechaPrometida,
        DateTime? FechaEntrega,
        string? Ubicacion,
        string? Recibio,
        string? EstadoPrendas);

    /// <summary>
    /// Una partida de la orden para imprimir los importes en el recibo de cobro: la descripción incluida,
    /// lo que se recibió y lo que se cobra, el importe y si es un cargo (recargo u overhead) sin cantidad.
    /// CajaForm la arma desde <c>_carrito</c>.
    /// </summary>
    public sealed record PartidaRecibo(
        string Descripcion,
        decimal Capturada,
        decimal Cobrada,
        decimal Importe,
        bool EsRecargo,
        string? Notas);
}
