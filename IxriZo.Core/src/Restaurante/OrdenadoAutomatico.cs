namespace IxriZo.Core.Restaurante;

/// <summary>
/// Reglas PURAS del automático de envío a cocina y surtido.
/// Las llaves no las lee este archivo: las lee el llamador y le pasa los booleanos.
/// </summary>
public static class OrdenadoAutomatico
{
    /// <summary>Clave de la casilla «enviar en cuanto el platillo se captura».</summary>
    public const string ClaveOrdenaAlCapturar = "REST_ORDENA_AL_CAPTURAR";

    /// <summary>Clave de la casilla «enviar Y marcar surtido al capturar» (manda sobre la anterior).</summary>
    public const string ClaveSurteAlCapturar = "REST_SURTE_AL_CAPTURAR";

    /// <summary>Clave de la casilla «al cerrar la comanda».</summary>
    public const string ClaveOrdenaAlSalir = "REST_ORDENA_AL_SALIR";

    /// <summary>Clave de la casilla «al cobrar, enviar lo pendiente antes de la ventana de pago».</summary>
    public const string ClaveOrdenaAlCobrar = "REST_ORDENA_AL_COBRAR";

    /// <summary>Clave de la casilla «surtir al cobrar».</summary>
    public const string ClaveSurteAlCerrar = "REST_SURTE_AL_CERRAR";

    /// <summary>
    /// Qué toca al capturar: nada, solo enviar a cocina, o enviar y dar por surtido.
    /// </summary>
    /// <param name="ordena">La casilla «enviar al capturar» está encendida.</param>
    /// <param name="surte">La casilla «surtir al capturar» está encendida (manda sobre la anterior).</param>
    /// <param name="tienePermisoOrdenar">El usuario puede ordenar a cocina; sin el permiso la captura se queda quieta.</param>
    /// <param name="tienePermisoSurtir">El usuario puede surtir; sin el permiso solo se envía.</param>
    /// <returns>La acción que toca al capturar.</returns>
    public static AccionAlCapturar AlCapturar(bool ordena, bool surte, bool tienePermisoOrdenar, bool tienePermisoSurtir)
    {
        // Without permission to order, nothing happens, even if "surtir al capturar" is on.
        // Marking an item served is never allowed without sending it.
        if (!tienePermisoOrdenar)
            return AccionAlCapturar.Nada;
        // "Surtir" wins over "ordenar" whatever that box says. Without permission to serve, it
        // still sends the item, so the dish is not left pending.
        if (surte)
            return tienePermisoSurtir ? AccionAlCapturar.OrdenarYSurtir : AccionAlCapturar.Ordenar;
        // With both boxes off, the item waits for a manual send to the kitchen.
        return ordena ? AccionAlCapturar.Ordenar : AccionAlCapturar.Nada;
    }

    /// <summary>
    /// ¿Hay que enviar los pendientes al salir o al cobrar?
    /// </summary>
    /// <param name="casilla">La casilla de envío (al salir o al cobrar) está encendida.</param>
    /// <param name="pendientes">Cuántas partidas siguen sin enviarse.</param>
    /// <param name="tienePermisoOrdenar">El usuario puede ordenar a cocina.</param>
    /// <returns>Verdadero cuando toca enviar los pendientes.</returns>
    public static bool EnviaPendientes(bool casilla, int pendientes, bool tienePermisoOrdenar)
        => casilla && pendientes > 0 && tienePermisoOrdenar;

    /// <summary>
    /// Status de las partidas que toca la casilla «surtir al cobrar».
    /// </summary>
    public static readonly IReadOnlyList<int> StatusQueSurteAlCerrar = new int[] { 2, 3, 6 };
}
