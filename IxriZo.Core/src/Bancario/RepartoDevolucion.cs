using System.Collections.Generic;

namespace IxriZo.Core.Bancario;

/// <summary>Cobro sobre el que se puede devolver efectivo.</summary>
/// <param name="Referencia">Referencia del cobro.</param>
/// <param name="TransactionId">Identificador de la transacción.</param>
/// <param name="Disponible">Monto disponible para devolución.</param>
public sealed record CobroDevolvible(
    string Referencia,
    string TransactionId,
    decimal Disponible);

/// <summary>Parte del reparto calculado: un cobro y el monto a devolver en él.</summary>
/// <param name="Cobro">Cobro devolvible.</param>
/// <param name="Monto">Monto a devolver del cobro.</param>
public sealed record ParteDevolucion(CobroDevolvible Cobro, decimal Monto);

/// <summary>Resultado del cálculo de reparto de una solicitud de devolución.</summary>
/// <param name="Partes">Partes de devolución calculadas.</param>
/// <param name="SinCubrir">Monto que no puede cubrirse.</param>
/// <param name="Motivo">Motivo por el cual no se cubre totalmente.</param>
public sealed record RepartoDevolucion(
    IReadOnlyList<ParteDevolucion> Partes,
    decimal SinCubrir,
    string Motivo);
