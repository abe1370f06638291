/*
 * Holds the stock shortages that stopped a sale, and tracks what a posting touched so shortfalls
 * can be reported afterwards. ConsumoOcurrido is filled through Anotar while a posting runs.
 * Later, Negativos or Aviso rereads current stock for each candidate inside the same transaction,
 * using the ExistenciaSalidaService helpers, and names those that ended below zero. DeUna builds a
 * one-shortage exception whose message already carries the resolved article name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Inventario;

/// <summary>
/// La venta no asentó porque faltaba existencia.
/// </summary>
public sealed class ExistenciaInsuficienteException : InvalidOperationException
{
    public IReadOnlyList<FaltanteExistencia> Faltantes { get; }

    public ExistenciaInsuficienteException(IReadOnlyList<FaltanteExistencia> faltantes, string mensaje)
        : base(mensaje)
    {
        // A null list becomes empty, so callers can iterate Faltantes without checking.
        Faltantes = faltantes ?? Array.Empty<FaltanteExistencia>();
    }

    /// <summary>Excepción con un único faltante, con el nombre del artículo ya resuelto.</summary>
    internal static ExistenciaInsuficienteException DeUna(
        SqlTransaction trx, int idArticulo, int? idArticuloTalla, decimal disponible, decimal requerido)
    {
        // When trx or its connection is null, Nombre opens its own connection and runs without a
        // transaction.
        string nombre = ExistenciaSalidaService.Nombre(trx?.Connection, trx, idArticulo, idArticuloTalla);
        var f = new FaltanteExistencia(idArticulo, idArticuloTalla, nombre, disponible, requerido);
        return new ExistenciaInsuficienteException(new[] { f },
            ExistenciaSalida.MensajeSalida(idArticulo, nombre, disponible, requerido));
    }
}

/// <summary>
/// Candidatos de un asiento cuya existencia se revisa después para informar lo que quedó
/// en negativo.
/// </summary>
public sealed class ConsumoOcurrido
{
    private readonly List<(int Id, int? Talla, int Almacen)> _candidatos = new();

    internal void Anotar(int idArticulo, int? idArticuloTalla, int idAlmacen)
    {
        // A size of zero or less is stored as null so the same article is not recorded twice. For
        // example, (5, 0, 1) and (5, null, 1) become one candidate.
        var c = (idArticulo, idArticuloTalla is > 0 ? idArticuloTalla : (int?)null, idAlmacen);
        if (!_candidatos.Contains(c)) _candidatos.Add(c);
    }

    public int Candidatos => _candidatos.Count;

    /// <summary>Lo que el asiento dejó en negativo.</summary>
    public IReadOnlyList<NegativoAsentado> Negativos(SqlTransaction trx)
    {
        var resultado = new List<NegativoAsentado>();
        // With no transaction connection or no candidates, it returns an empty list without
        // touching the database.
        if (trx?.Connection == null || _candidatos.Count == 0) return resultado;

        try
        {
            // The size-column check is done once before the loop and passed to every stock read.
            bool conTalla = ExistenciaSalidaService.ExistenciasTieneTalla(trx.Connection, trx);
            foreach (var c in _candidatos)
            {
                decimal resultante = ExistenciaSalidaService.ExistenciaEn(
                    trx.Connection, trx, c.Id, c.Talla, c.Almacen, conTalla);
                if (resultante < 0)
                    resultado.Add(new NegativoAsentado(c.Id, c.Talla,
                        ExistenciaSalidaService.Nombre(trx.Connection, trx, c.Id, c.Talla), resultante));
            }
        }
        catch (Exception ex)
        {
            // A read failure is only logged, and the negatives found before it are still returned.
            AppLogger.Warn("[ConsumoOcurrido] no se pudo leer lo que quedó en negativo: " + ex.Message);
        }
        return resultado;
    }

    public string? Aviso(SqlTransaction trx, string queSeAsento) => ExistenciaSalida.AvisoAsentado(
        Negativos(trx), queSeAsento);
}
