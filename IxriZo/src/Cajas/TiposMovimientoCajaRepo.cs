using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Cajas;
using IxriZo.Helpers;

namespace IxriZo.Cajas;

/// <summary>
/// Dónde vive «un tipo de movimiento» en la tabla: cada tipo se busca por las marcas de su fila en
/// <c>dbo.TiposMovimientoCaja</c>, no por cómo se llamó.
/// </summary>
internal static class TiposMovimientoCajaRepo
{
    // El catálogo casi no cambia: se lee una vez y se guarda hasta que se invalide.
    private static List<Fila> _cache;
    /// <summary>
    /// Remembers that the table does not exist, so later lookups return null without asking the
    /// database again until Invalidar.
    /// </summary>
    private static bool _tablaAusente;
    private static readonly object _candado = new();

    /// <summary>
    /// Descarta el catálogo leído para que la próxima consulta lo vuelva a leer.
    /// </summary>
    public static void Invalidar()
    {
        lock (_candado)
        {
            _cache = null;
            // Both flags are cleared together so a newly created table is found on the next read.
            _tablaAusente = false;
        }
    }

    private sealed class Fila
    {
        public int Id;
        public short Signo;
        public bool EsPagoVenta;
        public bool EsCambio;
        public bool EsRetiro;
        public bool EsIncremento;
        public bool EsDevolucion;
        public bool EsGasto;
        public bool EsCobranza;
        public bool EsFondoInicial;
        public int Orden;
    }

    /// <summary>
    /// Lee el catálogo una sola vez.
    /// </summary>
    private static List<Fila> Cargar(SqlConnection cnn, SqlTransaction trx)
    {
        // The lock covers only the cache checks; two threads may both read the database, and the
        // last one to finish sets the cache.
        lock (_candado)
        {
            if (_tablaAusente)
                return null;
            if (_cache != null)
                return _cache;
        }

        var lista = new List<Fila>();
        try
        {
            bool tablaExiste;
            using (var existe = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.TiposMovimientoCaja','U') IS NULL THEN 0 ELSE 1 END",
                cnn, trx))
            {
                // The existence check runs on the caller's connection and transaction so it sees
                // the same schema state.
                tablaExiste = Convert.ToInt32(existe.ExecuteScalar() ?? 0) == 1;
            }

            if (!tablaExiste)
            {
                lock (_candado)
                    _tablaAusente = true;
                return null;
            }

            // Una base sin la columna EsFondoInicial la lee como 0.
            bool hayRol;
            using (var existe = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.TiposMovimientoCaja','EsFondoInicial') IS NULL THEN 0 ELSE 1 END",
                cnn, trx))
                hayRol = Convert.ToInt32(existe.ExecuteScalar() ?? 0) == 1;

            // The column name is chosen from the check above, never from outside input, before
            // being concatenated into the query.
            using var cmd = new SqlCommand(
                @"
SELECT IdTipoMovimientoCaja, Signo, EsPagoVenta, EsCambio, EsRetiro, EsIncremento,
       EsDevolucion, EsGasto, EsCobranza, Orden,
       " + (hayRol ? "EsFondoInicial" : "CAST(0 AS BIT)") + @" AS EsFondoInicial
FROM dbo.TiposMovimientoCaja
WHERE ISNULL(Activo, 1) = 1", cnn, trx);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                // Columns are read by position, so the SELECT order must match these indexes.
                lista.Add(new Fila
                {
                    Id = Convert.ToInt32(dr[0]),
                    Signo = Convert.ToInt16(dr[1]),
                    EsPagoVenta = Convert.ToBoolean(dr[2]),
                    EsCambio = Convert.ToBoolean(dr[3]),
                    EsRetiro = Convert.ToBoolean(dr[4]),
                    EsIncremento = Convert.ToBoolean(dr[5]),
                    EsDevolucion = Convert.ToBoolean(dr[6]),
                    EsGasto = Convert.ToBoolean(dr[7]),
                    EsCobranza = Convert.ToBoolean(dr[8]),
                    Orden = Convert.ToInt32(dr[9]),
                    EsFondoInicial = Convert.ToBoolean(dr[10])
                });
            }
        }
        catch (Exception ex)
        {
            // No se hace cache del fallo: la próxima lectura lo vuelve a intentar.
            AppLogger.Debug("[TiposMovimientoCajaRepo] no se pudo leer el catálogo: " + ex.Message);
            // A failed read returns null like a missing table, but stays uncached so it is
            // retried.
            return null;
        }

        lock (_candado)
        {
            _cache = lista;
        }
        return lista;
    }

    private static int? Buscar(SqlConnection cnn, SqlTransaction trx, Func<Fila, bool> criterio)
    {
        var filas = Cargar(cnn, trx);
        // An empty catalog and an unreadable one both give null to every lookup.
        if (filas == null || filas.Count == 0)
            return null;

        // Si la instalación marcó más de uno, gana el que está primero en su catálogo visible.
        return filas
            .Where(criterio)
            .OrderBy(x => x.Orden)
            .ThenBy(x => x.Id)
            .FirstOrDefault()?.Id;
    }

    /// <summary>El tipo <b>ordinario</b> de retiro: sin el «Gasto» encima, que lleva su propio tipo.</summary>
    public static int? Retiro(SqlConnection cnn, SqlTransaction trx = null)
        => Buscar(cnn, trx, f => f.EsRetiro && !f.EsGasto);

    /// <summary>
    /// Incremento excludes rows also marked as cobranza, which have their own lookup.
    /// </summary>
    public static int? Incremento(SqlConnection cnn, SqlTransaction trx = null)
        => Buscar(cnn, trx, f => f.EsIncremento && !f.EsCobranza);

    public static int? Devolucion(SqlConnection cnn, SqlTransaction trx = null)
        => Buscar(cnn, trx, f => f.EsDevolucion);

    public static int? Gasto(SqlConnection cnn, SqlTransaction trx = null)
        => Buscar(cnn, trx, f => f.EsGasto);

    public static int? Cobranza(SqlConnection cnn, SqlTransaction trx = null)
        => Buscar(cnn, trx, f => f.EsCobranza);

    public static int? PagoVenta(SqlConnection cnn, SqlTransaction trx = null)
        => Buscar(cnn, trx, f => f.EsPagoVenta);

    public static int? Cambio(SqlConnection cnn, SqlTransaction trx = null)
        => Buscar(cnn, trx, f => f.EsCambio);

    /// <summary>El tipo marcado como fondo inicial de la caja.</summary>
    public static int? FondoInicial(SqlConnection cnn, SqlTransaction trx = null)
        => Buscar(cnn, trx, f => f.EsFondoInicial);

    /// <summary>
    /// El tipo de un movimiento: sello de cobranza → cobranza (o incremento); gasto → gasto (o retiro);
    /// y si no, según el nombre: devolución, incremento o retiro. Null si no corresponde a ninguno.
    ///
    /// <para>El sello de cobranza gana sobre el «gasto».</para>
    /// </summary>
    public static int? Resolver(SqlConnection cnn, SqlTransaction trx, string tipoMovimiento,
        string origenDocumento, bool esGasto = false)
    {
        var nombre = (tipoMovimiento ?? string.Empty).Trim();

        // The cobranza seal is checked before esGasto, so a sealed movement marked as gasto still
        // resolves to cobranza, or incremento when no cobranza type exists.
        if (CobranzaCaja.EsSelloDeCobranza(origenDocumento))
            return Cobranza(cnn, trx) ?? Incremento(cnn, trx);

        if (esGasto)
            return Gasto(cnn, trx) ?? Retiro(cnn, trx);

        // Name matching ignores case and surrounding spaces; any other name yields null.
        if (nombre.Equals("Devuelto", StringComparison.OrdinalIgnoreCase))
            return Devolucion(cnn, trx);

        if (nombre.Equals("Incremento", StringComparison.OrdinalIgnoreCase))
            return Incremento(cnn, trx);

        if (nombre.Equals("Retiro", StringComparison.OrdinalIgnoreCase))
            return Retiro(cnn, trx);

        return null;
    }
}
