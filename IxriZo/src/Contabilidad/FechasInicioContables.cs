using Microsoft.Data.SqlClient;
using System.Data;
using System.Globalization;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

/// <summary>
/// Lee y guarda las fechas desde las que cada contabilidad automática toma el movimiento en pólizas.
/// Hay una fecha por cada tipo de <see cref="InicioContabilizacion"/> y se guardan en la
/// configuración global. La fecha de «Traspasos entre cajas» no se deja cambiar si el cambio
/// afecta cortes que ya están contabilizados.
/// </summary>
public static class FechasInicioContables
{
    /// La fecha de inicio del «TipoContabilizable» con esa clave. Da `null` si todavía no se ha
    /// capturado o si no se pudo leer; en ese último caso deja un aviso en la bitácora.
    public static DateTime? Leer(string tipo)
    {
        TipoContabilizable t = InicioContabilizacion.De(tipo);
        try
        {
            return InicioContabilizacion.Interpretar(new ConfigService().GetGlobal(t.ClaveConfig));
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed, so the caller cannot tell an unreadable value
            // from a date never captured.
            AppLogger.Warn($"[FechasInicioContables] no se pudo leer la fecha de «{t.Nombre}»: {ex.Message}");
            return null;
        }
    }

    /// Las fechas de inicio de todos los tipos, en el orden de /InicioContabilizacion.Tipos/.
    public static List<(TipoContabilizable tipo, DateTime? inicio)> LeerTodas()
    {
        var resultado = new List<(TipoContabilizable, DateTime?)>();
        // Reading each type by its key keeps the result in the order of
        // InicioContabilizacion.Tipos, even when some dates are null.
        foreach (TipoContabilizable t in InicioContabilizacion.Tipos)
            resultado.Add((t, Leer(t.Clave)));
        return resultado;
    }

    /// Guarda la fecha de inicio del tipo en la configuración global y deja el cambio en /AuditLog/,
    /// en la categoría «Contabilidad». Con «Traspasos entre cajas», si
    /// <see cref="MotivoFechaTraspasos"/> da un motivo, no guarda nada: deja un aviso en la bitácora
    /// y lanza <see cref="InvalidOperationException"/> con ese motivo.
    public static void Guardar(string tipo, DateTime? fecha)
    {
        TipoContabilizable t = InicioContabilizacion.De(tipo);
        // Leer returns null on a read failure, so the previous date then counts as "not captured"
        // both in the check and in the audit text.
        DateTime? anterior = Leer(tipo);
        if (string.Equals(t.Clave, "TRASPASOS_CAJA", StringComparison.Ordinal))
        {
            // Only the dates are compared, so a change in time of day alone is never refused.
            string? motivo = MotivoFechaTraspasos(fecha?.Date, anterior?.Date);
            if (motivo != null)
            {
                AppLogger.Warn(
                    $"[FechasInicioContables] se negó la fecha de «{t.Nombre}» " +
                    $"{(fecha?.ToString("dd/MM/yyyy") ?? "sin capturar")}: {motivo}");
                // The exception is thrown before SetGlobal, so a refused date leaves the stored
                // value and the audit log unchanged.
                throw new InvalidOperationException(motivo);
            }
        }
        new ConfigService().SetGlobal(t.ClaveConfig, InicioContabilizacion.Escribir(fecha));
        AuditLogService.Log(
            "Contabilidad",
            "FechaInicioContable",
            $"Fecha de inicio de «{t.Nombre}»: {anterior?.ToString("dd/MM/yyyy") ?? "sin capturar"} → " +
            $"{fecha?.ToString("dd/MM/yyyy") ?? "sin capturar"}",
            "Configuracion",
            t.ClaveConfig,
            "Info");
    }

    /// El motivo para no cambiar la fecha de «Traspasos entre cajas» de «<c>vigente</c>» a
    /// «<c>nueva</c>», o <c>null</c> si el cambio procede. Lo decide
    /// <see cref="PolizaCorteCajaPlan.MotivoCambioFechaTraspasos"/> con los traspasos de efectivo
    /// aceptados entre tiendas que caen en el tramo entre las dos fechas, que no tienen póliza propia
    /// pero cuyo corte de caja ya está contabilizado, y que no van de una caja contable a la misma.
    /// Si en la base no existen las tablas de traspasos o de documentos de póliza, no hay motivo.
    /// Si no se pudo consultar, lanza <see cref="InvalidOperationException"/>.
    private static string? MotivoFechaTraspasos(DateTime? nueva, DateTime? vigente)
    {
        if (nueva == vigente)
            return null;
        bool nuevaPrimero = nueva.HasValue && (!vigente.HasValue || nueva.Value < vigente.Value);
        // desde is the earlier date and hasta the later one, where a missing date counts as an
        // open end. For example, vigente 01/03 and nueva 15/01 give desde 15/01 and hasta 01/03.
        // With nueva null and vigente 01/03, they give desde 01/03 and hasta null. One date always
        // has a value here, because equal values returned above.
        DateTime desde = nuevaPrimero ? nueva!.Value : vigente!.Value;
        DateTime? hasta = nuevaPrimero ? vigente : nueva;
        try
        {
            using SqlConnection cnn = SqlConnectionFactory.OpenNew("MotivoFechaTraspasos");
            using (var tablas = new SqlCommand(
                @"SELECT CASE WHEN OBJECT_ID('dbo.TraspasosCaja','U') IS NULL OR OBJECT_ID('dbo.PolizaDocumentos','U') IS NULL THEN 0 ELSE 1 END", cnn))
            {
                // If either table is missing, nothing can have been posted, so the change is
                // allowed.
                if (Convert.ToInt32(tablas.ExecuteScalar() ?? 0) != 1)
                    return null;
            }
            var traspasos = new List<(PolizaCorteCajaPlan.TraspasoConCorteContabilizado tc, int idFormaPago, int tOrigen, int tDestino)>();
            using (var q = new SqlCommand(@"
SELECT t.IdTraspasoCaja AS Id, t.Folio AS Folio, t.FechaResolucion AS Fecha, t.IdFormaPago AS IdFormaPago,
       t.IdTiendaOrigen AS IdTiendaOrigen, t.IdTiendaDestino AS IdTiendaDestino,
       c.IdCorteCaja AS IdCorte, ISNULL(c.Folio, N'') AS FolioCorte, pd.IdPoliza AS IdPoliza
  FROM dbo.TraspasosCaja t
  JOIN dbo.CorteCaja c ON c.IdCorteCaja IN (t.IdTurnoOrigen, t.IdTurnoDestino)
  JOIN dbo.PolizaDocumentos pd ON pd.TipoDocumento = @tc AND pd.IdDocumento = c.IdCorteCaja AND pd.Vigente = 1
 WHERE t.Estatus = @e AND t.FechaResolucion IS NOT NULL
   AND CAST(t.FechaResolucion AS DATE) >= @desde
   AND (@hasta IS NULL OR CAST(t.FechaResolucion AS DATE) < @hasta)
   AND t.IdTiendaOrigen <> t.IdTiendaDestino
   AND NOT EXISTS (SELECT 1 FROM dbo.PolizaDocumentos px
                    WHERE px.TipoDocumento = @tt AND px.IdDocumento = t.IdTraspasoCaja AND px.Vigente = 1)
 ORDER BY t.FechaResolucion, t.IdTraspasoCaja, c.IdCorteCaja", cnn))
            {
                q.Parameters.Add("@desde", SqlDbType.Date).Value = desde;
                q.Parameters.Add("@hasta", SqlDbType.Date).Value = (object?)hasta ?? DBNull.Value;
                q.Parameters.Add("@e", SqlDbType.NVarChar, 12).Value = "Aceptado";
                q.Parameters.Add("@tc", SqlDbType.NVarChar, 30).Value = "CorteCaja";
                q.Parameters.Add("@tt", SqlDbType.NVarChar, 30).Value = "TraspasoCaja";
                using var rd = q.ExecuteReader();
                var cultura = CultureInfo.InvariantCulture;
                while (rd.Read())
                {
                    traspasos.Add((
                        new PolizaCorteCajaPlan.TraspasoConCorteContabilizado(
                            Convert.ToString(rd["Folio"], cultura) ?? "",
                            Convert.ToDateTime(rd["Fecha"], cultura),
                            Convert.ToString(rd["FolioCorte"], cultura) ?? "",
                            Convert.ToInt32(rd["IdPoliza"], cultura)),
                        Convert.ToInt32(rd["IdFormaPago"], cultura),
                        Convert.ToInt32(rd["IdTiendaOrigen"], cultura),
                        Convert.ToInt32(rd["IdTiendaDestino"], cultura)));
                }
            }
            // Each store's cash account is looked up once and reused across all of its transfers
            // on the same connection.
            var caja = new Dictionary<int, string>();
            string cajaDe(int tienda) =>
                caja.TryGetValue(tienda, out string? c)
                    ? c
                    : caja[tienda] = ContabilizacionAutomaticaService.CuentaCajaDeTienda(cnn, tienda);
            // The cash check and the same-cash-account check run in code, after the reader's block
            // has closed. This leaves the connection free for the account lookups.
            var despues = traspasos
                .Where(x => FormasPagoFlags.EsEfectivo(x.idFormaPago) &&
                            !PolizaTraspasoCajaPlan.MismaCajaContable(x.tOrigen, x.tDestino, cajaDe(x.tOrigen), cajaDe(x.tDestino)))
                .Select(x => x.tc)
                .ToList();
            return PolizaCorteCajaPlan.MotivoCambioFechaTraspasos(nueva, vigente, despues);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "No se guardó la fecha de inicio de «Traspasos entre cajas»: no se pudo comprobar si " +
                $"algún corte ya contabilizado trató un traspaso de esas fechas " +
                $"({Diagnostico.ErroresUi.MotivoLegible(ex).TrimEnd('.')}). Intente de nuevo.",
                ex);
        }
    }
}
