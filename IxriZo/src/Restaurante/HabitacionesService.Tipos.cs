/*
 * Positional records for a room row and for an open stay, which links a room to a guest with the
 * entry date and the current balance. Values compare by content.
 */
using System;
using Dapper;

namespace IxriZo.Restaurante;

public sealed record HabitacionRow(int IdHabitacion, string Numero, string Descripcion, bool Activo);

/// <summary>Estancia abierta — un huésped ocupando una habitación.</summary>
public sealed record EstanciaAbierta(
    int IdEstancia, int IdHabitacion, string Numero,
    int IdCliente, string NombreHuesped,
    DateTime FechaEntrada,
    decimal SaldoActual);
