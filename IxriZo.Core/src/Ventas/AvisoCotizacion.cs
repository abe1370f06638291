using IxriZo.Core.Inventario;

namespace IxriZo.Core.Ventas;

/// <summary>
/// La advertencia de las cotizaciones pendientes: que NADIE se entere
/// que uno de sus pedidos se le venció por no saberlo.
///
/// <para>
/// <b>Por qué es un aviso y no un bloqueo.</b> Una cotización es una PROMESA DE PRECIO: «te lo guardo y no te lo suben». Una
/// cotización de hace tres meses ya no la puede cobrar el cajero. Pero bloquearle la VENTA AL CLIENTE porque tiene una cotización
/// vencida sería el mal cliente de la historia: el que quiere comprar hoy no es culpa de que otro no haya cobrado hace un mes.
/// </para>
///
/// <para>
/// <b>Avisa, no impide.</b> Es un <see cref="AvisoPendiente"/>: informa y manda a la pantalla de consulta, no detiene nada.
/// </para>
///
/// <para>
/// <b>La distinción «por vencer» / «vencidas».</b> Por vencer sube de nivel conforme se acerca el día (aún se puede salvar:
/// llamarle, o volver a cotizar); vencida es <b>información</b> (ya no hay nada que hacer, salvo revisarla). Presentarlas igual
/// sería avisar dos veces de lo mismo, o peor: de lo que ya no se puede remediar.
/// </para>
/// </summary>
public static class AvisoCotizacion
{
    /// <summary>La línea del aviso — que el cajero RECONOZCA de dónde viene, sin abrir el detalle.</summary>
    public const string Tipo = "Cotizaciones";

    /// <summary>La pantalla a la que manda el aviso.</summary>
    public const string Modulo = "Consulta de cotizaciones";

    /// <summary>Valor por defecto. Los días de anticipación son PARAMETRIZABLES: cada plaza negocia su ventana de reacción.</summary>
    public const int DiasAvisoDefault = 3;

    /// <summary>
    /// Los pendientes de un puñado de cifras. Puro: sin red, sin clock.
    /// <para>
    /// <paramref name="diasMasCercana"/> es el de la más PRÓXIMA (0 = vence hoy, 1 = mañana, …), no el de la más lejana: «una vence
    /// el viernes» y «tres vencen el viernes» no se atienden igual, y es la de menos días la que manda el nivel del aviso.
    /// </para>
    /// </summary>
    public static IReadOnlyList<AvisoPendiente> Evaluar(int porVencer, int diasMasCercana, int vencidas, int vigenciaDias, int diasAviso, bool deSusTiendas = false)
    {
        // Returns a list that is empty when there is nothing to warn about, so the caller can show
        // the items as they come without checking for null.
        var items = new List<AvisoPendiente>();
        // This suffix is inserted into both messages so that a supervisor who sees several stores
        // reads "de sus tiendas", while a single register reads plain text.
        var deEstas = deSusTiendas ? " de sus tiendas" : "";

        // Con vigencia en cero ninguna cotización vence nunca: no hay vencimientos que avisar.
        if (vigenciaDias <= 0)
        {
            // The vigency check goes before both warnings, so a zero or negative vigency also
            // hides the "vencidas" count even when it is above zero.
            return items;
        }

        // Cero días de anticipación es un parámetro válido («avísenme solo las que vencen hoy»), y entonces la ventana
        // de «por vencer» queda vacía por definición -> no hay que avisar.
        if (porVencer > 0 && diasAviso > 0)
        {
            // Lo que se puede salvar todavía.
            var quedan = diasMasCercana <= 0 ? "la más próxima vence HOY" : diasMasCercana == 1 ? "la más próxima vence mañana" : $"la más próxima vence en {diasMasCercana} días";
            // The level follows only the nearest quote, so diasMasCercana 0 gives Alerta, 1 gives
            // Advertencia, and 3 gives Info, whatever porVencer is. A negative value is treated
            // the same as today.
            items.Add(new AvisoPendiente(
                Tipo,
                porVencer == 1 ? "1 cotización por vencer" : $"{porVencer} cotizaciones por vencer",
                porVencer == 1
                    ? $"Una cotización vigente{deEstas} está por vencer: {quedan}. Al vencer, el precio " +
                      "deja de estar congelado y hay que volver a cotizar."
                    : $"{porVencer} cotizaciones vigentes{deEstas} están por vencer: {quedan}. Al vencer, " +
                      "el precio deja de estar congelado y hay que volver a cotizar.",
                // Vence HOY -> alerta; mañana -> advertencia; más adelante todavía hay margen: información.
                diasMasCercana <= 0 ? NivelAviso.Critico : diasMasCercana == 1 ? NivelAviso.Advertencia : NivelAviso.Info,
                Modulo));
        }

        // Vencida no es una advertencia: ES información. Ya venció; ahora el trabajo es revisarla.
        if (vencidas > 0)
        {
            // Expired quotes always come out at Info and come after the "por vencer" item, so the
            // list stays in the order of what can still be saved first.
            items.Add(new AvisoPendiente(
                Tipo,
                vencidas == 1 ? "1 cotización vencida sin cerrar" : $"{vencidas} cotizaciones vencidas sin cerrar",
                vencidas == 1
                    ? $"Una cotización{deEstas} venció sin que se convirtiera en venta ni se cerrara. Revísela: o se vuelve a cotizar, o se da por perdida."
                    : $"{vencidas} cotizaciones{deEstas} vencieron sin convertirse en venta ni cerrarse. " +
                      "Revíselas: o se vuelven a cotizar, o se dan por perdidas.",
                NivelAviso.Info,
                Modulo));
        }

        // At most two items: one for "por vencer" and one for "vencidas".
        return items;
    }
}
