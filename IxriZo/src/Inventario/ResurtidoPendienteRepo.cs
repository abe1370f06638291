/*
 * Counts pending restock orders and in-transit transfers, each with the age in days of its oldest
 * record, for a notice. Each query runs only when its service reports the schema on the open
 * connection; otherwise that pair stays at zero. Any exception sets falloConsulta and returns all
 * zeros, so callers tell "nothing pending" apart from "could not read" through the flag.
 */
using System;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Notificaciones;

namespace IxriZo.Inventario;

/// <summary>Lo pendiente en Resurtido para el aviso: órdenes sin surtir y traspasos en camino,
/// con los días del más viejo de cada uno. Sin tablas = cero.</summary>
public static class ResurtidoPendienteRepo
{
    public static (int Ordenes, int DiasOrdenMasVieja, int Embarques, int DiasEmbarqueMasViejo) Leer(
        out bool falloConsulta, CandadoCampana candado)
    {
        falloConsulta = false;
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            (int n, int dias) ordenes = default, embarques = default;
            if (OrdenResurtidoService.EsquemaDisponible(cn))
                ordenes = Contar(cn, $@"SELECT COUNT(*), ISNULL(MAX(DATEDIFF(DAY, o.Fecha, {HorarioSistema.SqlAhora()})), 0)
FROM dbo.OrdenesResurtido o WHERE o.Estatus IN (@p, @pa) {candado.Clausula(null, CandadoCampana.AlmacenSurte)}",
                    "Pendiente", "Parcial");
            if (TransitoTraspasoService.EsquemaDisponible(cn))
                embarques = Contar(cn, $@"SELECT COUNT(*), ISNULL(MAX(DATEDIFF(DAY, ISNULL(t.FechaEnvio, t.Fecha), {HorarioSistema.SqlAhora()})), 0)
FROM dbo.Transferencias t WHERE t.Estatus IN (@p, @pa) {candado.Clausula(null, CandadoCampana.AlmacenDestino)}",
                    "Enviada", "Enviada");
            return (ordenes.n, ordenes.dias, embarques.n, embarques.dias);
        }
        catch (Exception ex)
        {
            falloConsulta = true;
            AppLogger.Debug("[ResurtidoPendienteRepo] " + ex.Message);
            return default;
        }
    }

    private static (int n, int dias) Contar(SqlConnection cn, string sql, string p, string pa)
    {
        using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 15 };
        cmd.Parameters.AddWithValue("@p", p);
        cmd.Parameters.AddWithValue("@pa", pa);
        using var rd = cmd.ExecuteReader();
        // An aggregate query returns a single row even when nothing matches; ISNULL then keeps the
        // days at 0, so an empty result reads as (0, 0).
        return rd.Read() ? (rd.GetInt32(0), rd.GetInt32(1)) : default;
    }
}
