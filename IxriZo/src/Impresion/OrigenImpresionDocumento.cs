using System.Linq;

namespace IxriZo.Impresion;

/// <summary>
/// Definición de un documento imprimible del módulo (Cotización o Pedido).
/// Cada instancia declara: tabla origen, vista de cabecera, vista de detalle
/// y los alias posibles del Id en la cabecera.
/// </summary>
public sealed record OrigenImpresionDocumento(
    string Tabla,
    string ColumnaId,
    string Vista,
    string VistaDetalle,
    string[] TablasDetalle,
    string[] AliasColumnaId,
    string Titulo)
{
    /// <summary>
    /// Quote definition. TipoImpresora and IdDocumentoOpciones give "Cotizacion" and "COTIZACION"
    /// for any Tabla other than "Pedidos", so this instance gets them by default. Its AliasEnVista
    /// yields IdCotizacion, id_cotizacion, CotizacionId, id.
    /// </summary>
    public static readonly OrigenImpresionDocumento Cotizacion = new(
        Tabla: "Cotizaciones",
        ColumnaId: "IdCotizacion",
        Vista: "vw_cotizaciones",
        VistaDetalle: "vw_cotizaciones_detalle",
        TablasDetalle: ["DetalleCotizaciones", "CotizacionesDetalle", "DetailCotizaciones"],
        AliasColumnaId: ["IdCotizacion", "id_cotizacion", "CotizacionId"],
        Titulo: "Cotización");

    /// <summary>
    /// Tabla must stay exactly "Pedidos", case included. The derived properties compare that
    /// string, and any other value would give this order the quote printer type "Cotizacion" and
    /// option code "COTIZACION".
    /// </summary>
    public static readonly OrigenImpresionDocumento Pedido = new(
        Tabla: "Pedidos",
        ColumnaId: "IdPedido",
        Vista: "vw_pedidos",
        VistaDetalle: "vw_pedidos_detalle",
        TablasDetalle: ["DetailPedidos", "DetallePedidos", "PedidosDetalle"],
        AliasColumnaId: ["IdPedido", "id_pedido", "PedidoId"],
        Titulo: "Pedido");

    /// <summary>Alias de la columna Id que puede aparecer en la vista, incluyendo "id" genérico.</summary>
    public string[] AliasEnVista => AliasColumnaId.Concat(new[] { "id" }).ToArray();

    /// <summary>Tipo de impresora esperado para este documento.</summary>
    public string TipoImpresora => Tabla == "Pedidos" ? "Pedido" : "Cotizacion";

    /// <summary>ID del documento en la tabla de Documentos de Impresora (opciones).</summary>
    public string IdDocumentoOpciones => Tabla == "Pedidos" ? "PEDIDO" : "COTIZACION";
}
