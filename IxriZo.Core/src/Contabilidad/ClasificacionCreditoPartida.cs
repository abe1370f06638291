using System;
using System.Collections.Generic;
using System.Linq;
using IxriZo.Core.Compras;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Parte del aplicar credito de una compra: la compra a ajustar, su desglose, el
/// efecto de IVA/IEPS y la cuenta donde vive el pendiente de IVA/IEPS.
/// </summary>
public sealed record ParteCreditoCompra(
    /// <summary>IdCompra de la compra-parte a ajustar.</summary>
    int IdCompra,
    /// <summary>Folio de esa compra a ajustar.</summary>
    string FolioCompra,
    /// <summary>Desglose de esa compra.</summary>
    DesgloseCredito Desglose,
    /// <summary>Efecto de IVA/IEPS de esta parte.</summary>
    EfectoIvaCompra Efecto,
    /// <summary>Cuenta donde vive el pendiente de IVA/IEPS de esta compra.</summary>
    string CuentaPendiente);

/// <summary>
/// Reintegro del credito de proveedor: destino y forma de pago.
/// </summary>
public sealed record ReintegroCreditoProveedor(
    /// <summary>Destino del reintegro de nuestro proveedor.</summary>
    DestinoPagoProveedor Destino,
    /// <summary>Forma de pago del reintegro, o null si no aplica.</summary>
    string FormaPago);

/// <summary>
/// Vista contable del aplicar credito de proveedor: la factura de origen, sus
/// partes ajustadas, el remanente, el canal y el reintegro.
/// </summary>
public sealed record CreditoProveedorContable(
    /// <summary>Clase del credito de proveedor.</summary>
    ClaseCreditoProveedor Clase,
    /// <summary>IdCompra de la factura.</summary>
    long Id,
    /// <summary>Folio de la factura.</summary>
    string Folio,
    /// <summary>Fecha de la factura.</summary>
    DateTime Fecha,
    /// <summary>Proveedor de la factura.</summary>
    string Proveedor,
    /// <summary>Parte(s) ajustada(s), una por compra-parte.</summary>
    IReadOnlyList<ParteCreditoCompra> Partes,
    /// <summary>Remanente del credito; null si no aplica.</summary>
    DesgloseCredito? Remanente = null,
    /// <summary>Canal del remanente; null si no aplica.</summary>
    CanalCreditoProveedor? Canal = null,
    /// <summary>Destino y forma del reintegro; null si no aplica.</summary>
    ReintegroCreditoProveedor? Reintegro = null)
{
    /// <summary>Total contable del aplicar: suma de las partes + remanente.</summary>
    public decimal Importe => Partes.Sum(p => p.Desglose.Total)
        + (Remanente?.Total ?? 0m);
}

/// <summary>
/// Cuentas contables del credito de proveedor.
/// </summary>
public sealed record CuentasCreditoProveedor(
    /// <summary>Cuenta de proveedores.</summary>
    string Proveedores,
    /// <summary>Cuenta de inventarios.</summary>
    string Inventarios,
    /// <summary>Cuenta de descuentos sobre compras.</summary>
    string DescuentosCompras,
    /// <summary>Cuenta de IVA acreditable.</summary>
    string IvaAcreditable,
    /// <summary>Cuenta de IVA pendiente.</summary>
    string IvaPendiente,
    /// <summary>Cuenta de IEPS acreditable.</summary>
    string IepsAcreditable,
    /// <summary>Cuenta de caja, opcional.</summary>
    string? Caja = null,
    /// <summary>Cuenta de bancos, opcional.</summary>
    string? Bancos = null);
