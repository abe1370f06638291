/*
 * Immutable records describing delivery people, order statuses, non-delivery reasons and an order
 * summary row; the first three override ToString to return only Nombre.
 */
using System;

namespace IxriZo.Pedidos;

public sealed record RepartidorInfo(int IdUsuario, string Nombre, int? IdCaja, string? Caja)
{
    public override string ToString() => Nombre;
}

public sealed record EstatusPedidoInfo(
    int Id, string Nombre, int Orden,
    bool EsFinal, bool EsEntregado, bool EsRechazado, bool EsParcial,
    bool DesdeRuta)
{
    public override string ToString() => Nombre;
}

public sealed record MotivoNoEntregaInfo(int Id, string Nombre)
{
    public override string ToString() => Nombre;
}

/// <summary>
/// Without an override, ToString here is the record default, which lists every property.
/// </summary>
public sealed record PedidoResumen(
    int IdPedido, string Folio, DateTime Fecha,
    int? IdCliente, string? Cliente, decimal Total, bool Vendida,
    int IdEstatus, string Estatus, bool EstatusEsFinal,
    int? IdRepartidor, string? Repartidor,
    string? EntregaDireccion, string? EntregaContacto, string? EntregaTelefono,
    DateTime? FechaPrometida);
