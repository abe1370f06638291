using System.Globalization;

namespace IxriZo.Core.Cajas;

/// <summary>
/// La forma de pago que el ticket y el corte muestran para un documento.
///
/// <para>Es una función pura —recibe cobros y catálogo, devuelve texto—. Un documento puede
/// cobrarse en varias formas: sus claves se combinan con <see cref="Separador"/> en el orden
/// en que se cobraron.</para>
/// </summary>
public static class FormaPagoDocumento
{
    /// <summary>Separador de las claves combinadas («F01+T03»).</summary>
    public const string Separador = "+";

    /// <summary>
    /// Con qué encabezado se imprime la columna del documento en el rollo, que es angosto;
    /// la hoja la nombra completa con <see cref="EncabezadoHoja"/>.
    /// </summary>
    public const string EncabezadoRollo = "F.P.";

    public const string EncabezadoHoja = "Forma de pago";

    /// <summary>
    /// Etiqueta de lo que quedó sin cobrar en un documento cuando no se indica la forma de
    /// crédito del negocio.
    /// </summary>
    public const string CreditoSinForma = "Crédito";

    /// <summary>
    /// Both legends describe the rule in Texto: keys joined by Separador, in the order they were
    /// first charged. They must change if that rule or Separador changes.
    /// </summary>
    public const string Leyenda = "F.P. = clave de la forma de pago; con «+», combinadas en el orden en que se cobraron.";
    public const string LeyendaHoja = "Forma de pago: la clave de cada forma; con «+», combinadas en el orden en que se cobraron.";

    /// <summary>Aviso del pie cuando la consulta falló: que la ausencia de la forma en un
    /// documento no signifique que no pagó.</summary>
    public const string Ilegible = "No se pudo consultar la forma de pago de todos los documentos: donde falta, " +
        "no significa que no se pagaran. Reimprima el corte para intentarlo de nuevo.";

    /// <summary>
    /// La clave con la que se imprime la forma. El catálogo manda; si faltara, la clave
    /// numérica es mejor que quedarse sin dato.
    /// </summary>
    public static string ClaveDe(int idFormaPago, string claveCatalogo)
    {
        // A null or blank catalog key falls back to the numeric id. For example, id 7 with "  "
        // prints "7". Invariant culture keeps the digits the same on every machine.
        var c = (claveCatalogo ?? string.Empty).Trim();
        return c.Length > 0 ? c : idFormaPago.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// La etiqueta que se imprime, o vacío si el documento no tiene cobros.
    ///
    /// <para>Cada forma aparece una sola vez, en el orden del primer cobro con ella; los cobros
    /// de importe cero o negativo no cuentan. Si se pide deducir el fiado y el total del
    /// documento supera lo cobrado, se agrega la forma de crédito, o <see cref="CreditoSinForma"/>
    /// si no se indicó ninguna.</para>
    /// </summary>
    /// <param name="clave">La clave de la forma (<see cref="ClaveDe"/>); se inyecta porque la
    /// resuelve el llamador, que ya trae la consulta de las claves.</param>
    /// <param name="deducirFiado">Si lo que falta por cobrar se marca como crédito.</param>
    /// <param name="idFormaCredito">La forma de crédito del negocio, si la hay.</param>
    public static string Texto(
        IEnumerable<Cobro> cobros,
        decimal totalDocumento,
        bool deducirFiado,
        int? idFormaCredito,
        Func<int, string> clave)
    {
        // This is checked before the loop because the credit branch can call clave even when there
        // are no charges.
        if (clave is null) throw new ArgumentNullException(nameof(clave));

        var etiquetas = new List<string>();
        var vistos = new HashSet<int>();
        var totalCobrado = 0m;
        foreach (var cobro in cobros ?? Enumerable.Empty<Cobro>())
        {
            // Zero and negative charges are left out of both the label and totalCobrado. A
            // negative charge therefore never lowers what counts as collected.
            if (cobro.Monto <= 0) continue;
            totalCobrado += cobro.Monto;

            // Add returns false on a repeat, so each form keeps the position of its first charge.
            // For example, F01, T03, F01 gives "F01+T03".
            if (vistos.Add(cobro.IdFormaPago))
                etiquetas.Add(clave(cobro.IdFormaPago));
        }

        // Lo que el documento debía y no se cobró: dinero que no entró a caja.
        if (deducirFiado && Fiado(totalDocumento, totalCobrado) > 0)
        {
            // A credit form that was also used for a charge is not listed twice.
            if (idFormaCredito.HasValue)
            {
                var clIdFormaCredito = idFormaCredito.Value;
                if (vistos.Add(clIdFormaCredito))
                    etiquetas.Add(clave(clIdFormaCredito));
            }
            else
            {
                // The literal label is not tracked in vistos. It can only be added once because
                // this runs after the loop.
                etiquetas.Add(CreditoSinForma);
            }
        }

        // With no labels the result is the empty string, which callers read as "no charges".
        return string.Join(Separador, etiquetas);
    }

    /// <summary>Lo que el documento debía y se quedó sin cobrar, a 2 decimales. Nunca negativo.</summary>
    public static decimal Fiado(decimal totalDocumento, decimal cobrado)
    {
        // This rounds before clamping. For example, 100.005 − 0 gives 100.01, and a total of 50
        // with 60 charged gives −10, returned as 0.
        var fiado = Math.Round(totalDocumento - cobrado, 2, MidpointRounding.AwayFromZero);
        return fiado < 0 ? 0 : fiado;
    }

    /// <summary>
    /// Si el texto es una mezcla de formas: dinero de un documento cobrado con más de una.
    /// </summary>
    public static bool EsCombinada(string texto)
        => !string.IsNullOrEmpty(texto) && texto.Contains(Separador, StringComparison.Ordinal);

    /// <summary>Un cobro ya resuelto a su forma.</summary>
    public readonly record struct Cobro(int IdFormaPago, decimal Monto);
}
