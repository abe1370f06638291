using System;

namespace IxriZo.Core.Bancario;

/// <summary>Solicitud de devolución bancaria a evaluar.</summary>
/// <param name="Origen">Origen de la operación.</param>
/// <param name="Estatus">Estatus de la operación.</param>
/// <param name="Resolucion">Resolución de la operación.</param>
/// <param name="Monto">Monto de la operación.</param>
/// <param name="IdFormaPago">Identificador de la forma de pago.</param>
/// <param name="IdFormaPagoLiquida">Identificador de la forma de pago de liquidación.</param>
/// <param name="Asentado">Indica si la operación está asentada.</param>
/// <param name="Codigo">Código o referencia de la operación (opcional).</param>
/// <param name="FechaSolicitud">Fecha en que se registró la solicitud (opcional).</param>
public sealed record SolicitudDevolucion(
    string  Origen,
    string  Estatus,
    string  Resolucion,
    decimal Monto,
    int     IdFormaPago,
    int?    IdFormaPagoLiquida,
    bool    Asentado,
    string? Codigo       = null,
    DateTime? FechaSolicitud = null);
