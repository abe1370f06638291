using System;
using System.Collections.Generic;

namespace IxriZo.Core.Inventario;

/// <summary>Un lote con su fecha de caducidad, su estado y su disponible.</summary>
public sealed record LoteParaSalida(int IdLote, string? NumeroLote, DateTime? FechaCaducidad, string Estado, decimal Disponible);

/// <summary>Una toma: de qué lote sale y cuánto.</summary>
public sealed record TomaDeLote(int IdLote, string? NumeroLote, decimal Cantidad, bool Caducado);

/// <summary>El plan completo de una salida, con lo tomado de vigentes y de caducados.</summary>
public sealed record PlanSalidaLotes(
    TipoSalidaLote Tipo,
    decimal Requerido,
    IReadOnlyList<TomaDeLote> Tomas,
    decimal Cubierto,
    decimal DeVigentes,
    decimal DeCaducados,
    decimal VigenteDisponible,
    decimal CaducadoDisponible,
    decimal CaducadoAutorizado,
    decimal CaducadoSinTomar,
    bool RequiereAutorizacion,
    decimal Faltante,
    string? Motivo);
