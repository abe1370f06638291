using System;

namespace IxriZo.Ventas;

/// <summary>
/// Representa una receta médica que se adjunta a un ticket de venta.
/// </summary>
public sealed record RecetaEnTicket(
    string  Folio,
    int     IdMedico,
    int     IdTipoReceta,
    DateTime? FechaEmision,
    string  Paciente,
    int?    Edad,
    string? Sexo,
    string? Domicilio,
    int     IdArticulo,
    decimal Cantidad,
    decimal? CantidadRecetada,
    int?    DiasTratamiento
);
