using System;
using System.Collections.Generic;

namespace IxriZo.Core.Contabilidad;

/// <summary>Un pago real para asentar en contabilidad. <paramref name="Destino"/>
/// se resuelve <i>al pagar</i>, no al comprar (INFO §3.14.4): que la misma compra
/// pueda liquidarse luego de distinta manera solo se expresa si el pago —no el
/// recibo— decide qué <i>capa de ingreso</i> se ejecuta.</summary>
public sealed record PagoProveedorParaAsentar(
    int                              IdPago,
    string                           Folio,
    DateTime                         Fecha,
    string                           Proveedor,
    decimal                          ImporteMxn,
    DestinoPagoProveedor             Destino,
    string                           FormaPago,
    IReadOnlyList<AplicacionACompra> Aplicaciones,
    string?                          CuentaBanco           = null,
    string?                          NombreCuentaBancaria  = null,
    int?                             NumeroCheque          = null);

/// <summary>Las cuentas del catálogo contable con las que se asienta un pago.
/// Las produce <c>CatalogoPolizas.ResolverPagoProveedor</c> por <i>rol</i>; el asiento
/// nunca toma un número de cuenta escrito a mano.</summary>
public sealed record CuentasPagoProveedor(
    string  Proveedores,
    string? Caja                     = null,
    string? Bancos                   = null,
    string? IvaAcreditable           = null,
    string? UtilidadCambiaria        = null,
    string? PerdidaCambiaria         = null,
    string? IvaRetenido              = null,
    string? IsrRetenidoHonorarios    = null,
    string? IsrRetenidoArrendamiento = null,
    string? IsrRetenidoOtros         = null,
    string? LocalRetenido            = null);

/// <summary>El descuadre menor a <c>0.01</c> se absorbe en la cuenta de
/// diferencias cambiarias (Manual §16.1.16).</summary>
/// <param name="Fluctuacion">Neto del asiento: positivo si pagamos en menos MXN de
/// los que costó lo que se ha pagado (utilidad cambiaria), negativo si en más
/// (pérdida cambiaria) — Manual §16.2.8.</param>
public sealed record PlanPolizaPago(
    IReadOnlyList<PartidaIngreso> Partidas,
    decimal                       TotalCargos,
    decimal                       TotalAbonos,
    decimal                       IvaReclasificado,
    IReadOnlyList<string>         RolesFaltantes,
    string?                       Motivo,
    decimal                       Fluctuacion = 0m)
{
    /// <summary>Hay al menos una partida que ligar.</summary>
    public bool Emite => Partidas.Count > 0;

    /// <summary>La cuenta de bancos o de caja a la que se aplicó la salida de dinero,
    /// o nulo si el plan no emite o esa cuenta no existe en el catálogo.</summary>
    public string? CuentaDinero { get; init; }

    /// <summary>(TotalCargos − TotalAbonos), redondeado a 4 decimales.</summary>
    public decimal Descuadre => Math.Round(TotalCargos - TotalAbonos, 4);

    /// <summary>Si el plan cuadra dentro de la absorción de 0.01.</summary>
    public bool Cuadra => Math.Abs(Descuadre) < 0.005m;
}
