using System.Globalization;
using IxriZo.Core.Compras;

namespace IxriZo.Core.Ventas;

/// <summary>
/// Decide si un precio con descuento respeta la utilidad mínima y el costo. Cuando no los respeta, redacta
/// lo que hay que decirle al cajero o al cliente.
///
/// <para>El cálculo del precio con oferta ya existe y no cambia. Esta clase aporta el <b>juicio</b>, que
/// hace falta en dos puntos del sistema que deben coincidir al centavo:</para>
///
/// <list type="number">
///   <item><description>En la caja: si una oferta se come la utilidad del artículo, el cajero tiene que
///   saberlo ANTES de aceptarla. Según lo que el dueño configure, el sistema avisa, reduce la oferta o no
///   la deja pasar. Por defecto <b>avisa</b>: el sistema aconseja y quien cobra decide.</description></item>
///   <item><description>En el Portal Web, que arma su propio precio y por tanto debe aplicar LA MISMA
///   regla.</description></item>
/// </list>
///
/// <para>Estática, sin datos ni diálogos: RECIBE los números (el precio base sin impuestos, el costo, el
/// mínimo y el método de margen) y DEVUELVE un veredicto. No lee la base, no mira la caja, no muestra
/// nada. Así la misma regla se comprueba desde la caja, desde el Portal y desde las pruebas sin duplicarla.</para>
/// </summary>
public static class MargenMinimoRegla
{
    /// <summary>
    /// Evalúa la utilidad mínima y el costo para un precio con descuento.
    ///
    /// <para><paramref name="baseSinImpuestos"/> es el precio de la línea con la oferta aplicada, sin IVA
    /// ni IEPS. El margen, la comparación con el costo y las cifras del mensaje usan esa misma base.</para>
    /// </summary>
    /// <param name="baseSinImpuestos">Precio base de la línea ya con la oferta aplicada, SIN impuestos.</param>
    /// <param name="costoUnitario">Costo unitario del artículo; 0 o negativo = desconocido.</param>
    /// <param name="margenMinimoPct">Margen mínimo configurado; 0 o negativo = este umbral no cuenta.</param>
    /// <param name="descripcion">Descripción del artículo para los mensajes ("Coca-Cola" dice más que "el artículo").</param>
    /// <param name="mostrarCifras">Si es false, el mensaje NO lleva el margen del artículo ni los importes de
    ///   precio y costo: al cliente no le toca ver el costo del comercio ni su margen.</param>
    /// <param name="metodo">Con qué base se redacta el porcentaje en el aviso. Por defecto
    ///   <see cref="BaseMargen.SobreCosto"/>; con otra base el porcentaje se redacta con el texto de esa base.
    ///   El margen que se compara siempre se mide sobre costo (<see cref="Margen"/>).</param>
    public static ResultadoMargen Evaluar(decimal baseSinImpuestos, decimal costoUnitario, decimal margenMinimoPct, string descripcion = "", bool mostrarCifras = true,
        BaseMargen metodo = BaseMargen.SobreCosto)
    {
        // Sin política configurada: la regla no se mete donde no la usan.
        if (margenMinimoPct <= 0m)
            return new ResultadoMargen(VeredictoMargen.SinPolitica, 0m, 0m, "");

        // A blank or missing description falls back to a generic noun, so every message still
        // names something; the trimmed text is quoted so it reads as a name inside the sentence.
        string nombre = string.IsNullOrWhiteSpace(descripcion) ? "El artículo" : $"\"{descripcion.Trim()}\"";

        // Checked before the cost comparison: with no cost every price would count as above cost,
        // and the margin would be meaningless, so the verdict reports the configured minimum with
        // a zero margin.
        if (costoUnitario <= 0m)
            return new ResultadoMargen(VeredictoMargen.CostoDesconocido, 0m, margenMinimoPct,
                $"{nombre} no tiene costo capturado: no se pudo comprobar la utilidad.");

        // Computed before the below-cost check so that verdict also carries the margin. With price
        // 80 and cost 100 the margin is negative, so it rides in the result without being
        // compared.
        decimal markUp = Margen(baseSinImpuestos, costoUnitario);

        // Strictly below: a price equal to cost is not below cost and falls through to the minimum
        // check, where its 0 % margin fails any positive minimum.
        if (baseSinImpuestos < costoUnitario)
            return new ResultadoMargen(VeredictoMargen.BajoCosto, markUp, margenMinimoPct,
                mostrarCifras
                    ? $"{nombre} se estaría vendiendo POR DEBAJO DE SU COSTO " +
                      $"({Dinero(baseSinImpuestos)} contra un costo de {Dinero(costoUnitario)}, sin impuestos): " +
                      "cada pieza pierde dinero."
                    : $"{nombre} se estaría vendiendo POR DEBAJO DE SU COSTO: cada pieza pierde dinero.");

        // The comparison always uses the cost-based margin rounded to two decimals, whatever base
        // is used for the wording. Example: price 115, cost 100 gives 15.00, which fails a 16
        // minimum; price 116 equals 16 and passes.
        if (markUp < margenMinimoPct)
            // Con «Sobre costo» (la base por defecto) el aviso habla de utilidad; con otra base habla de
            // margen y redacta el porcentaje en esa base.
            return new ResultadoMargen(VeredictoMargen.BajoMinimo, markUp, margenMinimoPct,
                metodo == BaseMargen.SobreCosto
                    ? (mostrarCifras
                        ? $"{nombre} quedaría con {PctEn(markUp, metodo)} de utilidad, por debajo del mínimo de {PctEn(margenMinimoPct, metodo)} de esta caja."
                        : $"{nombre} quedaría por debajo de la utilidad mínima de {PctEn(margenMinimoPct, metodo)} de esta caja.")
                    : (mostrarCifras
                        ? $"{nombre} quedaría con un margen de {PctEn(markUp, metodo)}, por debajo del mínimo de {PctEn(margenMinimoPct, metodo)} de esta caja."
                        : $"{nombre} quedaría por debajo del margen mínimo de {PctEn(margenMinimoPct, metodo)} de esta caja."));

        // Reached only with a known cost, a price at or above cost and a rounded margin at or
        // above the minimum; the message stays empty.
        return new ResultadoMargen(VeredictoMargen.Cumple, markUp, margenMinimoPct, "");
    }

    /// <summary>
    /// Margen en porcentaje sobre el costo, redondeado a dos decimales (punto medio alejándose de cero) —
    /// el número que viaja en el veredicto y que se compara con el mínimo.
    ///
    /// <para>Usa <see cref="IxriZo.Core.Compras.MargenBase.Porcentaje"/> con la base
    /// <c>SobreCosto</c>; si no se puede calcular, vale 0.</para>
    /// </summary>
    public static decimal Margen(decimal baseSinImpuestos, decimal costoUnitario)
        => Math.Round(IxriZo.Core.Compras.MargenBase.Porcentaje(baseSinImpuestos, costoUnitario, BaseMargen.SobreCosto) ?? 0m, 2,
            MidpointRounding.AwayFromZero);

    /// <summary>Convierte el texto guardado en configuración al modo; cualquier cosa que no reconozca cae en el seguro (avisar).</summary>
    public static ModoOfertaBajoCosto ModoDesdeConfig(string? valor)
    {
        // Null, empty or blank text maps to the warning mode, the same as unknown text.
        if (string.IsNullOrWhiteSpace(valor))
            return ModoOfertaBajoCosto.Avisar;

        // Case and surrounding spaces are ignored, so " reducir " selects reduce mode; ModoAConfig
        // writes the uppercase forms that this reads back.
        return valor.Trim().ToUpperInvariant() switch
        {
            "REDUCIR" => ModoOfertaBajoCosto.Reducir,
            "BLOQUEAR" => ModoOfertaBajoCosto.Bloquear,
            _ => ModoOfertaBajoCosto.Avisar
        };
    }

    /// <summary>Texto con el que se guarda el modo en configuración.</summary>
    public static string ModoAConfig(ModoOfertaBajoCosto modo) => modo switch
    {
        ModoOfertaBajoCosto.Reducir => "REDUCIR",
        ModoOfertaBajoCosto.Bloquear => "BLOQUEAR",
        _ => "AVISAR"
    };

    /// <summary>
    /// Porcentaje redactado en su MÉTODO: «16 %» si <paramref name="metodo"/> es
    /// <see cref="BaseMargen.SobreCosto"/> y <c>MargenBase.Texto</c> en los demás. Se usa para el margen del
    /// artículo y para el mínimo en los avisos.
    /// </summary>
    private static string PctEn(decimal markUp, BaseMargen metodo) =>
        metodo == BaseMargen.SobreCosto
            ? $"{markUp.ToString("0.##", CultureInfo.InvariantCulture)} %"
            : IxriZo.Core.Compras.MargenBase.Texto(markUp, metodo);

    /// <summary>
    /// Money is formatted with the current culture, so the currency symbol and separators follow
    /// the machine running it, unlike the invariant percentage.
    /// </summary>
    private static string Dinero(decimal v) => v.ToString("C2", CultureInfo.CurrentCulture);
}
