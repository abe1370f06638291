using System;

namespace IxriZo.Core.Crm;

/// <summary>
/// Los enganches del generador de cotizaciones con el CRM.
///
/// Estas son las reglas PURAS de esa integración: ninguna toca la base, ninguna abre ventana y
/// ninguna persiste, igual que <see cref="EmbudoCrm"/>.
/// </summary>
public static class CotizacionCrm
{
    /// <summary>
    /// Qué camino toma el cálculo de una cotización, ANTES de crearla. Solo entra con el CRM
    /// encendido, en modo cotización y cuando NO es la reapertura de una suspendida; si viene
    /// de una oportunidad la conserva, y sin cliente real pregunta el destino.
    /// </summary>
    public static Accion Decidir(bool crmEncendido, bool esCotizacion, bool esSuspension,
                                 bool hayClienteReal, bool vieneDeOportunidad)
    {
        // With any one of these three conditions, the CRM does not change the usual flow. A
        // suspension being reopened keeps its original path.
        if (!crmEncendido || !esCotizacion || esSuspension)
            return Accion.ComoSiempre;

        // Coming from an opportunity takes priority over having a real customer, so the link
        // already made is kept.
        if (vieneDeOportunidad)
            return Accion.ConservarOportunidad;

        // With no real customer, there is no one to attach the opportunity to, so the user chooses
        // where it goes.
        return hayClienteReal ? Accion.ComoSiempre : Accion.PreguntarDestino;
    }

    /// <summary>
    /// Si la cotización que se graba ahora nace nueva aunque la sesión ya esté ligada a una
    /// oportunidad: sí, cuando su origen ya está ligado, para no reescribir la anterior.
    /// </summary>
    public static bool ForzarNueva(bool origenLigadoAOportunidad) => origenLigadoAOportunidad;

    /// <summary>
    /// El texto de la oportunidad cuando nace desde una cotización que todavía no la tenía: lo
    /// que se cotiza, recortado a 200 caracteres; si no hay nada, "Cotización" y el folio.
    /// </summary>
    public static string DescripcionPorOmision(string loQueSeCotiza, string folio)
    {
        // Null and whitespace-only both count as nothing quoted.
        var partida = (loQueSeCotiza ?? string.Empty).Trim();
        if (partida.Length > 0)
            return partida.Length <= 200 ? partida : partida.Substring(0, 200);

        var numero = (folio ?? string.Empty).Trim();
        // With no folio either, the text is just "Cotización", without a trailing space.
        return numero.Length != 0 ? "Cotización " + numero : "Cotización";
    }

    /// <summary>
    /// Lo que una cotización vale en el embudo desde el instante en que queda grabada.
    /// Consistente con <see cref="EmbudoCrm.Monto"/>: un total negativo se lee como 0.
    /// </summary>
    public static decimal MontoEstimadoInicial(decimal totalCotizacion)
        => totalCotizacion < 0 ? 0m : totalCotizacion;

    /// <summary>El camino que toma el cálculo de una cotización.</summary>
    public enum Accion
    {
        ComoSiempre = 0,
        PreguntarDestino = 1,
        ConservarOportunidad = 2,
    }
}
