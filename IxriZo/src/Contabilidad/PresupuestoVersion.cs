/*
 * Positional record of six immutable values; equality compares all six by value.
 */
using System;

namespace IxriZo.Contabilidad;

public sealed record PresupuestoVersion(
    int IdPresupuesto,
    int Version,
    string Nombre,
    string Estatus,
    string Motivo,
    DateTime Fecha
);
