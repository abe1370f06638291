namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Aplicación de un pago a una compra, con el IVA pendiente de acreditar que consume.
/// </summary>
/// <param name="IdCompra">Identificador de la compra.</param>
/// <param name="FolioCompra">Folio de la compra.</param>
/// <param name="TotalCompra">Total de la compra contra la que se aplica.</param>
/// <param name="IvaPendiente">IVA aún por acreditar en esa compra.</param>
/// <param name="CuentaIvaPendiente">Cuenta de IVA pendiente de la compra.</param>
/// <param name="AplicadoAntes">Suma aplicada a esta compra antes de este pago.</param>
/// <param name="AplicadoEste">Importe aplicado por este pago.</param>
/// <param name="ReclasificaFijo">Importe a reclasificar, o null si no aplica.</param>
/// <param name="PagadoEste">Monto pagado de esta compra en el pago, o null.</param>
/// <param name="Retenciones">Retenciones por efectuar de la compra, o null.</param>
public readonly record struct AplicacionACompra(
    int IdCompra,
    string? FolioCompra,
    decimal TotalCompra,
    decimal IvaPendiente,
    string? CuentaIvaPendiente,
    decimal AplicadoAntes,
    decimal AplicadoEste,
    decimal? ReclasificaFijo = null,
    decimal? PagadoEste = null,
    IReadOnlyList<RetencionPorEfectuar>? Retenciones = null);
