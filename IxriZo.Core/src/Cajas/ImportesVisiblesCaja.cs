using System.Globalization;

namespace IxriZo.Core.Cajas;

/// <summary>
/// Cuándo se pintan cantidades reales en una caja configurada ciega.
///
/// <para>En una caja ciega el cajero no ve los saldos del sistema, para que no pueda escribirlos
/// sin haberlos contado; quien tiene permiso de verlos, como un supervisor, los ve. Lo que el
/// cajero captura se le muestra siempre.</para>
/// </summary>
public static class ImportesVisiblesCaja
{
    /// <summary>
    /// Lo que ve el cajero en lugar del importe. La longitud es fija e independiente del monto:
    /// una raya por cada cifra le contaría el tamaño del número.
    /// </summary>
    public const string Tapado = "——";

    /// <summary>
    /// El importe tal como se le enseña al cajero: la cifra, o <see cref="Tapado"/> cuando la
    /// caja es ciega y no tiene permiso de verla.
    /// </summary>
    public static string Importe(decimal valor, bool ciego, bool puedeVer) =>
        ciego && !puedeVer ? Tapado : "$" + valor.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>Lo que el cajero capturó, sin ocultarse nunca: lo escribe él, no el sistema.</summary>
    public static string ImporteCapturado(decimal valor) =>
        "$" + valor.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>Si el motivo puede nombrar lo que le quedaba, que es el mismo dato.</summary>
    public static bool PuedeDecirCuantoQueda(bool ciego, bool puedeVer) => !ciego || puedeVer;

    /// <summary>
    /// El motivo de un movimiento que excede lo disponible. Solo nombra el disponible cuando
    /// se le puede mostrar al cajero.
    /// </summary>
    public static string MotivoExcede(decimal monto, decimal disponible, string cuenta,
        bool ciego, bool puedeVer)
    {
        // A blank account name gets a generic phrase. The available amount is named only in the
        // first branch, which runs when Importe would show the real figure. The hidden branch
        // never includes it, not even as Tapado.
        var donde = string.IsNullOrWhiteSpace(cuenta) ? "esta cuenta" : cuenta.Trim();

        // El qué y el cómo se parten en párrafos: el motivo es un mensaje que lee el cajero.
        return PuedeDecirCuantoQueda(ciego, puedeVer)
            ? $"El movimiento ({ImporteCapturado(monto)}) excede lo disponible en {donde} " +
              $"({Importe(disponible, ciego, puedeVer)})." +
              Environment.NewLine + Environment.NewLine +
              $"Puede sacar hasta {Importe(disponible, ciego, puedeVer)}."
            : $"El movimiento ({ImporteCapturado(monto)}) excede lo disponible en {donde}." +
              Environment.NewLine + Environment.NewLine +
              "Esta caja no muestra los saldos al cajero. Pida a un supervisor que autorice el " +
              "movimiento o que lo revise con usted.";
    }
}
