namespace IxriZo.Core.Sincronizacion;

/// <summary>
/// Criterio único del catálogo que administra la oficina: qué puede
/// editarse en la tienda según la clasificación de sincronización de cada
/// tabla, y el aviso que corresponde a cada caso.
/// </summary>
public static class CatalogoDeLaCentral
{
    /// <summary>Frase de las secciones SOLO CONSULTA.</summary>
    public const string Aviso =
        "Los precios y el catálogo de esta tienda los administra la oficina central.";

    /// <summary>
    /// Notice for SoloAltas tables, returned by AvisoDe.
    /// </summary>
    public const string AvisoSoloAltas =
        "Desde esta tienda se dan de alta registros nuevos; la ficha de un registro que ya existe la corrige la oficina central.";

    /// <summary>
    /// Aviso del alta de artículo: el artículo nuevo se da de alta en la
    /// oficina y llega con la siguiente sincronización.
    /// </summary>
    public const string AvisoAltaArticulo =
        "Los precios y el catálogo de esta tienda los administra la oficina central. El artículo nuevo se da de alta en la oficina y llega a esta caja con la siguiente sincronización.";

    /// <summary>
    /// Aviso de la compra: el precio de venta y los impuestos los administra
    /// la oficina; la compra queda registrada con su costo.
    /// </summary>
    public const string AvisoPrecioEImpuestos =
        "El precio y los impuestos los administra la oficina central. La compra quedó registrada con su costo; el precio de venta y los impuestos del artículo se cambian en la oficina y llegan a esta caja con la siguiente sincronización.";

    /// <summary>
    /// Límite, plazo y bloqueo del crédito de los clientes: la tienda los
    /// consulta y el cambio se decide en la oficina.
    /// </summary>
    public const string AvisoCredito =
        "El límite, el plazo y el bloqueo del crédito de los clientes los administra la oficina central. Desde esta tienda se consultan; el cambio se hace en la oficina y llega con la siguiente sincronización.";

    /// <summary>
    /// Tipo de cambio: la tienda lo consulta; se captura u obtiene en la
    /// oficina.
    /// </summary>
    public const string AvisoTipoCambio =
        "El tipo de cambio lo administra la oficina central. Desde esta tienda se consulta; se captura u obtiene de Banxico en la oficina y llega con la siguiente sincronización.";

    /// <summary>
    /// Edición de una tabla en la tienda según su clase de sincronización.
    /// Sin tienda siempre local, o con una tabla sin clasificar, es libre.
    /// </summary>
    public static EdicionEnTienda Edicion(string tabla, bool tiendaSiempreLocal)
    {
        // Outside an always-local store, and for any table not known to SyncClases, there is no
        // restriction. Unknown tables therefore stay editable rather than locked.
        if (!tiendaSiempreLocal || !SyncClases.TryClase(tabla, out ClaseSync clase))
            return EdicionEnTienda.Libre;
        // Any class other than the central catalog, central document or master-with-store-entry
        // classes falls through to Libre.
        return clase switch
        {
            ClaseSync.CatalogoCentral or ClaseSync.DocumentoCentral =>
                EdicionEnTienda.SoloConsulta,
            ClaseSync.MaestroConAltaEnTienda =>
                EdicionEnTienda.SoloAltas,
            _ => EdicionEnTienda.Libre
        };
    }

    /// <summary>Aviso a mostrar; null cuando no aplica.</summary>
    public static string? AvisoDe(EdicionEnTienda edicion)
        => edicion switch
        {
            EdicionEnTienda.SoloConsulta => Aviso,
            EdicionEnTienda.SoloAltas => AvisoSoloAltas,
            _ => null
        };

    /// <summary>
    /// Guardar no es posible en SOLO CONSULTA; en SOLO ALTAS solo se guarda
    /// un alta.
    /// </summary>
    public static bool PuedeGuardar(EdicionEnTienda edicion, bool esAlta)
        => edicion switch
        {
            EdicionEnTienda.SoloConsulta => false,
            EdicionEnTienda.SoloAltas => esAlta,
            _ => true
        };

    /// <summary>Eliminar solo existe en los maestros que la tienda administra.</summary>
    public static bool PuedeEliminar(EdicionEnTienda edicion)
        => edicion == EdicionEnTienda.Libre;
}
