using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Restaurante;
using IxriZo.Sincronizacion;

namespace IxriZo.Restaurante;

/// <summary>
/// Acceso a datos del reparto de propinas. Todo acotado a la base del local
/// (<see cref="ConexionRouter.CadenaActiva"/>), nunca hardcodeado.
/// </summary>
public static class RepartoPropinaService
{
    private static SqlConnection Abrir()
    {
        var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
        cnn.Open();
        return cnn;
    }

    /// <summary>¿Existe la columna? Para tolerar BD no actualizadas.</summary>
    private static bool ColExiste(SqlConnection cnn, string tabla, string col)
    {
        using var cmd = new SqlCommand(
            @"SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
        // COL_LENGTH receives a schema-qualified name, so only tables under dbo are checked.
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@c", col);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>Empleados del local con su puesto (el que da la regla).</summary>
    public static List<EmpleadoPuesto> ObtenerEmpleados()
    {
        var lista = new List<EmpleadoPuesto>();
        using var cnn = Abrir();

        // BD sin migraciones: si Usuarios.IdPuestoOperativo o Usuarios.IdTienda no
        // está, filtrar por ella tiraría SqlException.
        if (!ColExiste(cnn, "Usuarios", "IdPuestoOperativo")) return lista;

        bool hayTienda = ColExiste(cnn, "Usuarios", "IdTienda");
        // Users with a NULL IdTienda appear in every store's list.
        string filtroTienda = hayTienda ? "AND (u.IdTienda = @tienda OR u.IdTienda IS NULL)" : "";
        using var cmd = new SqlCommand(
            $@"SELECT u.IdUsuario, u.Nombre, u.IdPuestoOperativo, ISNULL(po.Nombre,'') AS PuestoNombre
               FROM   dbo.Usuarios u
               LEFT JOIN dbo.PuestosOperativos po ON po.IdPuesto = u.IdPuestoOperativo
               WHERE  ISNULL(u.Activo,1) = 1 {filtroTienda}
               ORDER  BY po.Nombre, u.Nombre", cnn);
        // @tienda is only added when the filter that uses it is present.
        if (hayTienda) cmd.Parameters.AddWithValue("@tienda", Program.IdTienda);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            lista.Add(new EmpleadoPuesto(
                Convert.ToInt32(r["IdUsuario"]),
                r["Nombre"]?.ToString() ?? "",
                r["IdPuestoOperativo"] != DBNull.Value
                    ? Convert.ToInt32(r["IdPuestoOperativo"]) : (int?)null,
                r["PuestoNombre"]?.ToString() ?? ""));
        return lista;
    }

    /// <summary>Reglas guardadas como lista de filas para la vista.</summary>
    public static List<ReglaPuestoRow> ObtenerReglas()
    {
        var lista = new List<ReglaPuestoRow>();
        using var cnn = Abrir();
        // This guard checks the Usuarios column, and an empty list is returned on an older schema.
        if (!ColExiste(cnn, "Usuarios", "IdPuestoOperativo")) return lista;

        using var cmd = new SqlCommand(
            @"SELECT po.IdPuesto, po.Nombre, r.Porcentaje
              FROM   dbo.ReglasRepartoPropina r
              INNER JOIN dbo.PuestosOperativos po ON po.IdPuesto = r.IdPuesto
              ORDER  BY po.Nombre", cnn);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            lista.Add(new ReglaPuestoRow(
                Convert.ToInt32(r["IdPuesto"]),
                r["Nombre"]?.ToString() ?? "",
                Convert.ToDecimal(r["Porcentaje"])));
        return lista;
    }

    /// <summary>
    /// Guarda la regla de un puesto. Porcentaje 0 → la borra (deja de recibir
    /// porcentaje).
    /// </summary>
    public static void GuardarRegla(int idPuesto, decimal porcentaje)
    {
        using var cnn = Abrir();
        using var tx = cnn.BeginTransaction();
        try
        {
            // The rule is replaced by deleting and then inserting, so each puesto keeps at most
            // one row. A percentage of 0 or below leaves no row at all.
            using (var del = new SqlCommand(
                "DELETE FROM dbo.ReglasRepartoPropina WHERE IdPuesto = @p", cnn, tx))
            {
                del.Parameters.AddWithValue("@p", idPuesto);
                del.ExecuteNonQuery();
            }
            if (porcentaje > 0)
                using (var ins = new SqlCommand(
                    "INSERT INTO dbo.ReglasRepartoPropina (IdPuesto, Porcentaje) VALUES (@p, @pct)", cnn, tx))
                {
                    ins.Parameters.AddWithValue("@p", idPuesto);
                    ins.Parameters.AddWithValue("@pct", porcentaje);
                    ins.ExecuteNonQuery();
                }
            // The delete and the insert commit together, so a failed insert keeps the previous
            // rule.
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>True si ese corte ya tiene reparto (nunca se sobreescribe).</summary>
    public static bool ExisteRepartoParaCorte(int idCierreCaja)
    {
        using var cnn = Abrir();
        ExigirEsquemaDelCorte(cnn);
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.RepartosPropina WHERE IdCierreCaja = @c" + SoloOriginales(cnn, null) + ") THEN 1 ELSE 0 END", cnn);
        cmd.Parameters.AddWithValue("@c", idCierreCaja);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>
    /// Solo cuenta el reparto ORIGINAL del corte: los ajustes (filas con
    /// IdRepartoAjustado) quedan fuera.
    /// </summary>
    private static string SoloOriginales(SqlConnection cnn, SqlTransaction? tx)
    {
        // When IdRepartoAjustado is missing, there are no adjustments yet, so every row counts as
        // an original.
        if (!ColExisteTx(cnn, tx, "RepartosPropina", "IdRepartoAjustado")) return "";
        return " AND IdRepartoAjustado IS NULL";
    }

    /// <summary>
    /// COL_LENGTH se ejecuta dentro de la transacción cuando la hay, para no
    /// esperar detrás de los locks que ella misma sostiene.
    /// </summary>
    private static bool ColExisteTx(SqlConnection cnn, SqlTransaction? tx, string tabla, string col)
    {
        // Passing tx enlists the command in the open transaction. SqlClient requires this on a
        // connection that has one.
        using var cmd = new SqlCommand(
            @"SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn, tx);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@c", col);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>
    /// El reparto ya registrado de ese corte: el original, con lo recibido por
    /// empleado (original + ajustes) y la propina del corte.
    /// </summary>
    public static RepartoDelCorte? LeerRepartoDelCorte(int idCierreCaja)
    {
        using var cnn = Abrir();
        return LeerRepartoDelCorte(cnn, null, idCierreCaja);
    }

    internal static RepartoDelCorte? LeerRepartoDelCorte(
        SqlConnection cnn, SqlTransaction? tx, int idCierreCaja)
    {
        ExigirEsquemaDelCorte(cnn, tx);
        int idReparto; decimal propina;
        // Inside a transaction, UPDLOCK and HOLDLOCK keep the original header locked until commit,
        // so two adjustments to the same close run one after the other. Without a transaction the
        // read takes no locks. TOP 1 ORDER BY IdReparto picks the earliest original if more than
        // one exists.
        using (var cabecera = new SqlCommand(
            $@"SELECT TOP 1 IdReparto, ISNULL(TotalPropina, 0)
                 FROM dbo.RepartosPropina {(tx != null ? "WITH (UPDLOCK, HOLDLOCK)" : "")}
                WHERE IdCierreCaja = @c{SoloOriginales(cnn, tx)}
                ORDER BY IdReparto", cnn, tx))
        {
            cabecera.Parameters.AddWithValue("@c", idCierreCaja);
            using var r = cabecera.ExecuteReader();
            if (!r.Read()) return null;
            idReparto = r.GetInt32(0); propina = r.GetDecimal(1);
        }

        var recibido = new Dictionary<int, decimal>();
        var nombres = new Dictionary<int, string>();
        // This query has no SoloOriginales filter, so it sums every reparto of the close, original
        // plus all adjustments. For example, 50.00 + (-10.00) + 5.00 gives 45.00 received.
        // MAX(Nombre) only supplies a single name for each grouped IdUsuario.
        using (var det = new SqlCommand(
            @"
SELECT d.IdUsuario, SUM(ISNULL(d.Importe, 0)) AS Recibido, MAX(ISNULL(u.Nombre, N'')) AS Nombre
  FROM dbo.RepartosPropina r
  JOIN dbo.RepartosPropinaDetalle d ON d.IdReparto = r.IdReparto
  LEFT JOIN dbo.Usuarios u ON u.IdUsuario = d.IdUsuario
 WHERE r.IdCierreCaja = @c
 GROUP BY d.IdUsuario", cnn, tx))
        {
            det.Parameters.AddWithValue("@c", idCierreCaja);
            using var r = det.ExecuteReader();
            while (r.Read())
            {
                int id = r.GetInt32(0);
                recibido[id] = r.GetDecimal(1);
                nombres[id] = r.GetString(2);
            }
        }
        return new RepartoDelCorte(idReparto, propina, recibido, nombres);
    }

    /// <summary>
    /// Guarda un reparto Ajuste del corte. No toca el reparto original: el ajuste
    /// es un reparto NUEVO, registrado a nombre de quien lo autoriza, que
    /// referencia al original por <c>IdRepartoAjustado</c> y guarda su
    /// justificación en <c>Motivo</c>.
    /// </summary>
    public static int GuardarAjuste(
        int idCierreCaja, IReadOnlyList<AjusteRepartoPropina.Linea> lineas,
        string motivo, int idUsuario)
    {
        using var cnn = Abrir();
        ExigirEsquemaDelCorte(cnn);
        // Columnas que el propio INSERT escribe (IdRepartoAjustado y Motivo):
        // comprobarlas aquí convierte un SqlException crudo de una BD no
        // actualizada en un mensaje que cualquiera entiende.
        if (!ColExisteTx(cnn, null, "RepartosPropina", "IdRepartoAjustado")
            || !ColExisteTx(cnn, null, "RepartosPropina", "Motivo"))
            throw new InvalidOperationException(
                "Esta base todavía no aplicó la actualización del ajuste del reparto de " +
                "propinas (V680). Ejecute Verificar/Reparar tablas y vuelva a intentar.");
        using var tx = cnn.BeginTransaction();
        try
        {
            int id = GuardarAjusteEnTx(cnn, tx, idCierreCaja, lineas, motivo, idUsuario);
            tx.Commit();
            return id;
        }
        catch
        {
            // If the connection has already dropped, Rollback may throw as well. Swallowing that
            // lets the original exception reach the caller.
            try { tx.Rollback(); } catch { /* rollback sobre conexión ya caída */ }
            throw;
        }
    }

    /// <summary>
    /// El guardado del ajuste DENTRO de la transacción que reciba (INSERT de la
    /// cabecera y de los detalles, más su registro de auditoría).
    /// </summary>
    internal static int GuardarAjusteEnTx(
        SqlConnection cnn, SqlTransaction tx,
        int idCierreCaja, IReadOnlyList<AjusteRepartoPropina.Linea> lineas,
        string motivo, int idUsuario)
    {
        // This read runs in the caller's transaction with locks, so the validation below sees the
        // totals that the insert will build on.
        var reparto = LeerRepartoDelCorte(cnn, tx, idCierreCaja)
            ?? throw new InvalidOperationException(
                "Este corte no tiene un reparto de propinas que ajustar: primero se reparte.");

        // The names are copied into a local dictionary for the validation lambda. An id with no
        // name maps to "".
        var nombres = reparto.Nombres.ToDictionary(kv => kv.Key, kv => kv.Value);
        var veredicto = AjusteRepartoPropina.Validar(
            lineas, motivo, reparto.PropinaDelCorte, reparto.RecibidoPorEmpleado,
            id => nombres.TryGetValue(id, out var n) ? n : "");
        // InvariantCulture keeps the audit text the same on every machine. For example, 1234.5 is
        // written as "1,234.50" whatever the local culture is.
        static string ci(decimal i) => i.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        if (!veredicto.Procede)
            throw new InvalidOperationException(veredicto.Motivo);

        int idAjuste;
        using (var ins = new SqlCommand(
            @"
INSERT INTO dbo.RepartosPropina (IdCierreCaja, Fecha, TotalPropina, Modo, IdUsuario, IdRepartoAjustado, Motivo)
OUTPUT INSERTED.IdReparto
VALUES (@c, " + Configuracion.HorarioSistema.SqlAhora() + @", 0, @m, @u, @r, @mot)", cnn, tx))
        {
            ins.Parameters.AddWithValue("@c", idCierreCaja);
            ins.Parameters.AddWithValue("@m", "Ajuste");
            ins.Parameters.AddWithValue("@u", idUsuario);
            ins.Parameters.AddWithValue("@r", reparto.IdReparto);
            // The same trimmed reason goes into Motivo and into the audit entry.
            ins.Parameters.AddWithValue("@mot", motivo.Trim());
            idAjuste = Convert.ToInt32(ins.ExecuteScalar());
        }

        // The detail rows come from the validated lines in veredicto, not from the raw input
        // lines.
        foreach (var l in veredicto.Lineas)
        {
            using var det = new SqlCommand(
                "INSERT INTO dbo.RepartosPropinaDetalle (IdReparto, IdUsuario, Importe) VALUES (@r, @u, @i)", cnn, tx);
            det.Parameters.AddWithValue("@r", idAjuste);
            det.Parameters.AddWithValue("@u", l.IdUsuario);
            det.Parameters.AddWithValue("@i", l.Importe);
            det.ExecuteNonQuery();
        }

        // The audit entry is written in the same transaction, so it commits or rolls back together
        // with the adjustment.
        Helpers.AuditLogService.LogEnTrx(cnn, tx,
            "Restaurante", "AjusteRepartoPropina",
            $"Ajuste #{idAjuste} del reparto #{reparto.IdReparto} (corte {idCierreCaja}): " +
            $"a favor {ci(veredicto.AFavor)}, en contra {ci(veredicto.EnContra)}, " +
            $"neto {ci(veredicto.Neto)}. Motivo: {motivo.Trim()}",
            "RepartosPropina", idAjuste.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "Info", "FrmAjusteRepartoPropinas");

        return idAjuste;
    }

    private static void ExigirEsquemaDelCorte(SqlConnection cnn)
        => ExigirEsquemaDelCorte(cnn, null);

    private static void ExigirEsquemaDelCorte(SqlConnection cnn, SqlTransaction? tx)
    {
        // Every reparto query filters by IdCierreCaja. Failing here gives a readable message
        // instead of a SqlException.
        if (!ColExisteTx(cnn, tx, "RepartosPropina", "IdCierreCaja"))
            throw new InvalidOperationException(
                "Esta base todavía no aplicó la actualización que cuelga el reparto de " +
                "propinas del corte de caja (V505). Ejecute Verificar/Reparar tablas y vuelva a intentar.");
    }

    /// <summary>Guarda un reparto ya calculado (cabecera + detalle).</summary>
    public static int GuardarReparto(int idCierreCaja, decimal totalPropina, string modo,
                                      int idUsuario,
                                      IReadOnlyList<RepartoPropinaCalculo.ImportePorEmpleado> detalle)
    {
        using var cnn = Abrir();
        ExigirEsquemaDelCorte(cnn);
        using var tx = cnn.BeginTransaction();
        try
        {
            // Lectura bloqueante dentro de la tx: quien llega dos veces recibe el
            // mensaje de duplicado.
            if (ExisteRepartoParaCorteTx(cnn, tx, idCierreCaja))
                throw new InvalidOperationException(
                    "Este corte ya tiene un reparto de propinas registrado.");

            int idReparto;
            using (var c = new SqlCommand(
                @"
INSERT INTO dbo.RepartosPropina (IdCierreCaja, TotalPropina, Modo, IdUsuario)
OUTPUT INSERTED.IdReparto
VALUES (@c, @t, @m, @u)", cnn, tx))
            {
                c.Parameters.AddWithValue("@c", idCierreCaja);
                c.Parameters.AddWithValue("@t", totalPropina);
                c.Parameters.AddWithValue("@m", modo);
                c.Parameters.AddWithValue("@u", idUsuario);
                idReparto = Convert.ToInt32(c.ExecuteScalar());
            }
            foreach (var d in detalle)
            {
                using var c = new SqlCommand(
                    @"
INSERT INTO dbo.RepartosPropinaDetalle (IdReparto, IdUsuario, Importe)
VALUES (@r, @u, @i)", cnn, tx);
                c.Parameters.AddWithValue("@r", idReparto);
                c.Parameters.AddWithValue("@u", d.IdUsuario);
                c.Parameters.AddWithValue("@i", d.Importe);
                c.ExecuteNonQuery();
            }
            // The header and every detail row commit together. If any insert fails, nothing is
            // kept.
            tx.Commit();
            return idReparto;
        }
        catch { tx.Rollback(); throw; }
    }

    private static bool ExisteRepartoParaCorteTx(SqlConnection cnn, SqlTransaction tx, int idCierreCaja)
    {
        // Idéntico a ExisteRepartoParaCorte pero leyendo dentro de la tx con
        // UPDLOCK/HOLDLOCK.
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.RepartosPropina WITH (UPDLOCK, HOLDLOCK) " +
            "WHERE IdCierreCaja = @c" + SoloOriginales(cnn, tx) + ") THEN 1 ELSE 0 END",
            cnn, tx);
        cmd.Parameters.AddWithValue("@c", idCierreCaja);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>
    /// El reparto registrado de un corte: la propina del corte y cuánto se repartió a cada
    /// empleado — el reparto ORIGINAL más sus ajustes.
    /// </summary>
    public sealed record RepartoDelCorte(
        int IdReparto,
        decimal PropinaDelCorte,
        IReadOnlyDictionary<int, decimal> RecibidoPorEmpleado,
        IReadOnlyDictionary<int, string> Nombres);
}
