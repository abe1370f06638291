/*
 * Immutable records for data returned by the SAT: one CFDI's parties, date, total, effect,
 * validity, cancellation and optional XML, and a request response with status, message, packages,
 * CFDI count and state.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace IxriZo.Core.Contabilidad;

public sealed record CfdiDelSat(
    string Uuid, string RfcEmisor, string NombreEmisor,
    string RfcReceptor, string NombreReceptor,
    DateTime? FechaEmision, decimal? Total,
    string Efecto, bool Vigente, DateTime? FechaCancelacion, string? Xml);

public sealed record RespuestaSat(
    bool Ok, string CodEstatus, string Mensaje, string? Valor,
    IReadOnlyList<string> Paquetes, int NumeroCfdis,
    EstadoSolicitud Estado);
