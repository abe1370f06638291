#nullable enable

using System;
using System.Collections.Generic;

namespace IxriZo.Core.Contabilidad;

/// <summary>Un movimiento de puntos.</summary>
/// <param name="Id">Identificador.</param>
/// <param name="Fecha">Fecha.</param>
/// <param name="IdCliente">Cliente.</param>
/// <param name="Concepto">Concepto.</param>
/// <param name="Puntos">Cantidad de puntos.</param>
/// <param name="IdVenta">Venta relacionada.</param>
/// <param name="Referencia">Referencia.</param>
/// <param name="IdTienda">Tienda (opcional).</param>
/// <param name="IdCaja">Caja (opcional).</param>
public sealed record MovimientoPuntos(
    int Id,
    DateTime Fecha,
    int IdCliente,
    string Concepto,
    decimal Puntos,
    int? IdVenta,
    string Referencia,
    int? IdTienda,
    int? IdCaja);

/// <summary>Una porción de puntos con su origen.</summary>
/// <param name="Puntos">Cantidad de puntos.</param>
/// <param name="FechaOrigen">Fecha origen.</param>
/// <param name="IdTienda">Tienda origen (opcional).</param>
/// <param name="IdCaja">Caja origen (opcional).</param>
public sealed record PorcionPuntos(
    decimal Puntos,
    DateTime? FechaOrigen,
    int? IdTienda,
    int? IdCaja);

/// <summary>Efecto de un movimiento sobre los puntos vivos.</summary>
/// <param name="Mov">Movimiento asociado.</param>
/// <param name="Otorgados">Puntos otorgados o restados.</param>
/// <param name="Liberados">Puntos liberados.</param>
/// <param name="Caducados">Puntos caducados.</param>
/// <param name="Ajuste">Ajuste aplicado.</param>
/// <param name="IdTienda">Tienda (opcional).</param>
/// <param name="IdCaja">Caja (opcional).</param>
/// <param name="Canjeados">Puntos canjeados (opcional).</param>
public sealed record EfectoPuntos(
    MovimientoPuntos Mov,
    decimal Otorgados,
    IReadOnlyList<PorcionPuntos> Liberados,
    IReadOnlyList<PorcionPuntos> Caducados,
    decimal Ajuste,
    int? IdTienda,
    int? IdCaja,
    IReadOnlyList<PorcionPuntos>? Canjeados = null);

/// <summary>Cuentas contables de puntos vivos.</summary>
/// <param name="PorRedimir">Cuenta por redimir.</param>
/// <param name="Otorgados">Cuenta de otorgados.</param>
/// <param name="Caducados">Cuenta de caducados.</param>
/// <param name="Canjeados">Cuenta de canjeados (opcional).</param>
public sealed record CuentasPuntos(
    string PorRedimir,
    string Otorgados,
    string Caducados,
    string? Canjeados = null);
