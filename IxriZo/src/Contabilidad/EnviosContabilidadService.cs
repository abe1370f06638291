using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using IxriZo.Configuracion;

namespace IxriZo.Contabilidad;

/// <summary>
/// Registro de envíos de contabilidad electrónica (tabla <c>EnviosContabilidadElectronica</c>, V671).
/// Acceso a datos, sin reglas.
/// </summary>
public static class EnviosContabilidadService
{
    /// <summary>Indica si ya existe la tabla; mientras la base no se haya reconstruido, el envío sigue el camino anterior.</summary>
    public static bool Disponible(SqlConnection cnn, SqlTransaction? trx = null)
    {
        // OBJECT_ID with type 'U' matches only user tables. A missing table yields 0, so callers
        // can take the earlier path instead of failing.
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(N'dbo.EnviosContabilidadElectronica', N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>
    /// Huella del archivo tal como se generó: identifica el contenido para saber luego si el XML del
    /// disco sigue siendo el mismo que se mandó.
    /// </summary>
    public static string Huella(string xml)
    {
        // UTF8Encoding(false) emits no byte-order mark, so the hash covers only the text's bytes.
        // A null XML hashes the same as an empty string.
        byte[] huella = SHA256.HashData(new UTF8Encoding(false).GetBytes(xml ?? ""));
        // Lowercase hex of a SHA-256 is always 64 characters, which matches the Char(64) column it
        // is stored in.
        return Convert.ToHexString(huella).ToLowerInvariant();
    }

    /// <summary>
    /// Anota el envío que acaba de generarse. Se hace dentro de una transacción con cerrojo de
    /// aplicación, así dos estaciones que generen a la vez no se pisan. El envío anterior al que
    /// se amarra sale de lo ya anotado en el mes.
    /// </summary>
    public static (int Id, string Leyenda) Registrar(
        EnvioContabilidad envio, SolicitudContabilidad? solicitud, ArchivoContabilidad archivo, string? noCertificado)
    {
        if (archivo == null || !archivo.Generado)
        {
            throw new ArgumentException("No hay archivo que registrar.", nameof(archivo));
        }

        // El tipo (P/C/R/D) sale del nombre, igual que en la validación al generar: así no hay
        // forma de anotar una póliza como cancelación por un error de un campo aparte.
        string tipo = EnviosContabilidad.TipoDeArchivo(archivo.NombreArchivo);
        // An empty type means the name is not one of the recognized file kinds. Nothing is written
        // in that case.
        if (tipo is "")
        {
            throw new ArgumentException("«" + archivo.NombreArchivo + "» no es un archivo del Anexo 24.", nameof(archivo));
        }
        // El amarre a la anterior se toma del esquema mismo (el papel de la solicitud), no de los
        // combos de la ventana, que pueden pedir una cancelación sin haber elegido de cuál.
        string? anterior = solicitud is { } s ? (s.NumOrden ?? s.NumTramite)?.Trim().ToUpperInvariant() : null;

        using var cnn = SqlConnectionFactory.OpenNew("Registrar");
        // Si la base todavía no tiene la tabla no se intenta nada.
        if (!Disponible(cnn))
        {
            throw new InvalidOperationException("esta base todavía no tiene el registro de envíos (V671); corra Verificar/Reparar tablas.");
        }
        // The transaction starts only after the table check, so a base without the table never
        // opens one.
        using var trx = cnn.BeginTransaction();
        try
        {
            // El cerrojo de aplicación va en la misma transacción: lo toma el primero y se libera solo al cerrar.
            using (var lk = new SqlCommand(
                "EXEC sp_getapplock @Resource = N'IxriZo.EnviosContabilidad', @LockMode = N'Exclusive', @LockOwner = N'Transaction', @LockTimeout = 10000;",
                cnn, trx))
            {
                // With LockOwner Transaction, the lock lasts until commit or rollback and needs no
                // explicit release. A second station waits at most 10 seconds for it.
                lk.ExecuteNonQuery();
            }

            // The month is read after taking the lock and inside the same transaction. This keeps
            // the chain to the previous submission from being computed on rows another station is
            // inserting.
            var previos = LeerMes(cnn, trx, envio.Rfc, envio.Anio, envio.Mes);
            var (idAnterior, leyenda) = EnviosContabilidad.Antes(tipo, envio.Anio, envio.Mes, previos, anterior);
            const string insertar = @"
INSERT INTO dbo.EnviosContabilidadElectronica
    (IdRazonSocial, Rfc, Ejercicio, Mes, Tipo, TipoSolicitud, NumOrdenTramite, FechaModBal, NombreArchivo, Huella,
     Sellado, NoCertificado, IdEnvioAnterior, FechaGeneracion, IdUsuario, Estado)
VALUES (@rz, @rfc, @anio, @mes, @tipo, @sol, @num, @fmb, @nombre, @huella,
        @sellado, @nocert, @anterior, ";
            // The generation time comes from the SQL text of HorarioSistema.SqlAhora rather than a
            // parameter. Every new row starts in the SinAcuse state.
            using var cmd = new SqlCommand(insertar + HorarioSistema.SqlAhora() + @", @usu, N'SinAcuse');
SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, trx);
            cmd.Parameters.Add("@rz", System.Data.SqlDbType.Int).Value = (object?)envio.IdRazonSocial ?? DBNull.Value;
            cmd.Parameters.Add("@rfc", System.Data.SqlDbType.NVarChar, 13).Value = envio.Rfc.Trim().ToUpperInvariant();
            cmd.Parameters.Add("@anio", System.Data.SqlDbType.Int).Value = envio.Anio;
            cmd.Parameters.Add("@mes", System.Data.SqlDbType.Int).Value = envio.Mes;
            cmd.Parameters.Add("@tipo", System.Data.SqlDbType.NVarChar, 2).Value = tipo;
            cmd.Parameters.Add("@sol", System.Data.SqlDbType.NVarChar, 2).Value = solicitud is { } ss ? AnexoVeinticuatroXml.ClaveSolicitud(ss.Tipo) : DBNull.Value;
            cmd.Parameters.Add("@num", System.Data.SqlDbType.NVarChar, 20).Value = (object?)anterior ?? DBNull.Value;
            // Only exact yyyy-MM-dd text is accepted. Any other format, or a null value, stores
            // NULL instead of failing.
            cmd.Parameters.Add("@fmb", System.Data.SqlDbType.Date).Value =
                DateTime.TryParseExact(envio.FechaModBal ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fmb) ? fmb : DBNull.Value;
            cmd.Parameters.Add("@nombre", System.Data.SqlDbType.NVarChar, 80).Value = archivo.NombreArchivo;
            cmd.Parameters.Add("@huella", System.Data.SqlDbType.Char, 64).Value = Huella(archivo.Xml);
            // The file counts as sealed only when a non-empty certificate number was given.
            cmd.Parameters.Add("@sellado", System.Data.SqlDbType.Bit).Value = !string.IsNullOrEmpty(noCertificado);
            cmd.Parameters.Add("@nocert", System.Data.SqlDbType.NVarChar, 20).Value = (object?)noCertificado ?? DBNull.Value;
            cmd.Parameters.Add("@anterior", System.Data.SqlDbType.Int).Value = (object?)idAnterior ?? DBNull.Value;
            cmd.Parameters.Add("@usu", System.Data.SqlDbType.Int).Value = (object?)Program.UsuarioActual?.IdUsuario ?? DBNull.Value;
            // SCOPE_IDENTITY returns the identity created by this INSERT in this batch, not one
            // produced by another session.
            int id = Convert.ToInt32(cmd.ExecuteScalar());
            trx.Commit();
            return (id, leyenda);
        }
        catch
        {
            // The rollback is wrapped so a failure while rolling back does not hide the original
            // exception, which is rethrown as is.
            try { trx.Rollback(); } catch { }
            throw;
        }
    }

    private static List<EnvioRegistrado> LeerMes(SqlConnection cnn, SqlTransaction trx, string rfc, int anio, int mes)
    {
        // UPDLOCK with HOLDLOCK keeps the month's key range locked until the transaction ends.
        // Another insert for the same RFC, year and month therefore waits.
        const string sql = @"
SELECT IdEnvio, Tipo, Ejercicio, Mes, FechaGeneracion, Estado, NumeroOperacion, FechaEnvio, NumOrdenTramite
  FROM dbo.EnviosContabilidadElectronica WITH (UPDLOCK, HOLDLOCK)
 WHERE Rfc = @rfc AND Ejercicio = @anio AND Mes = @mes";
        var lista = new List<EnvioRegistrado>();
        using var cmd = new SqlCommand(sql, cnn, trx);
        // The same trim and upper-casing as the insert, so stored and searched RFCs match.
        cmd.Parameters.Add("@rfc", System.Data.SqlDbType.NVarChar, 13).Value = rfc.Trim().ToUpperInvariant();
        cmd.Parameters.Add("@anio", System.Data.SqlDbType.Int).Value = anio;
        cmd.Parameters.Add("@mes", System.Data.SqlDbType.Int).Value = mes;
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // Column order here must follow the SELECT list above. Nullable columns are read with
            // IsDBNull first.
            lista.Add(new EnvioRegistrado(
                rd.GetInt32(0), rd.GetString(1), rd.GetInt32(2), rd.GetInt32(3), rd.GetDateTime(4),
                EnviosContabilidad.Leer(rd.GetString(5)),
                rd.IsDBNull(6) ? null : rd.GetString(6),
                rd.IsDBNull(7) ? null : rd.GetDateTime(7),
                rd.IsDBNull(8) ? null : rd.GetString(8)));
        }
        return lista;
    }

    /// <summary>Envíos del ejercicio, del más reciente al más antiguo, con su acuse.</summary>
    public static List<Envio> Listar(int ejercicio)
    {
        var lista = new List<Envio>();
        using var cnn = SqlConnectionFactory.OpenNew("Listar");
        // Without the table, the list comes back empty instead of raising an error.
        if (!Disponible(cnn))
        {
            return lista;
        }
        // Newest month first. Within a month, the latest generation comes first, with the id
        // breaking ties between rows generated at the same instant.
        const string sql = @"
SELECT IdEnvio, IdRazonSocial, Rfc, Ejercicio, Mes, Tipo, TipoSolicitud, NumOrdenTramite, NombreArchivo, Huella, Sellado,
       NoCertificado, IdEnvioAnterior, FechaGeneracion, Estado, NumeroOperacion, FechaEnvio, MotivoRechazo
  FROM dbo.EnviosContabilidadElectronica
 WHERE Ejercicio = @anio
 ORDER BY Mes DESC, FechaGeneracion DESC, IdEnvio DESC";
        using var cmd = new SqlCommand(sql, cnn);
        cmd.Parameters.Add("@anio", System.Data.SqlDbType.Int).Value = ejercicio;
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // Positional reads: the indexes must stay in step with the SELECT list and with the
            // order of the Envio record's parameters.
            lista.Add(new Envio(
                rd.GetInt32(0),
                rd.IsDBNull(1) ? null : rd.GetInt32(1),
                rd.GetString(2), rd.GetInt32(3), rd.GetInt32(4), rd.GetString(5),
                rd.IsDBNull(6) ? null : rd.GetString(6),
                rd.IsDBNull(7) ? null : rd.GetString(7),
                rd.GetString(8), rd.GetString(9), rd.GetBoolean(10),
                rd.IsDBNull(11) ? null : rd.GetString(11),
                rd.IsDBNull(12) ? null : rd.GetInt32(12),
                rd.GetDateTime(13),
                EnviosContabilidad.Leer(rd.GetString(14)),
                rd.IsDBNull(15) ? null : rd.GetString(15),
                rd.IsDBNull(16) ? null : rd.GetDateTime(16),
                rd.IsDBNull(17) ? null : rd.GetString(17)));
        }
        return lista;
    }

    /// <summary>
    /// Anota lo que el SAT regresó sobre un envío. El estado solo avanza si el acuse es coherente
    /// con los datos del envío (fecha y operación); una negación exige un motivo. La comparación y
    /// el cambio van en una transacción con candado de fila, así dos personas no pisan el mismo renglón.
    /// </summary>
    public static void RegistrarAcuse(int idEnvio, string numeroOperacion, DateTime fechaEnvio,
        EstadoAcuse estado, string? motivo)
    {
        using var cnn = SqlConnectionFactory.OpenNew("RegistrarAcuse");
        using var trx = cnn.BeginTransaction();
        try
        {
            DateTime generado;
            string estadoActual, archivo;
            // UPDLOCK with ROWLOCK holds this row until commit. A second acknowledgment for the
            // same submission waits, then validates against what the first one wrote.
            using (var lee = new SqlCommand(@"
SELECT FechaGeneracion, Estado, NumeroOperacion, FechaEnvio, MotivoRechazo, NombreArchivo
  FROM dbo.EnviosContabilidadElectronica WITH (UPDLOCK, ROWLOCK) WHERE IdEnvio = @id", cnn, trx))
            {
                lee.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idEnvio;
                using var rd = lee.ExecuteReader();
                // A deleted id ends here, before any validation or update.
                if (!rd.Read())
                {
                    throw new InvalidOperationException("Ese envío ya no está en el registro.");
                }
                generado = rd.GetDateTime(0);
                // The "before" text is captured before the UPDATE, so the audit can show the old
                // state next to the new one.
                estadoActual = EnviosContabilidad.Leyenda(EnviosContabilidad.Leer(rd.GetString(1))) + (rd.IsDBNull(2) ? "" : ", operación " + rd.GetString(2))
                    + (rd.IsDBNull(3) ? "" : ", " + rd.GetDateTime(3).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture))
                    + (rd.IsDBNull(4) ? "" : ", motivo: " + rd.GetString(4));
                archivo = rd.GetString(5);
            }

            // The acknowledgment is checked against the generation date and the current system
            // time. A non-empty message aborts everything, and the whole transaction rolls back.
            string error = EnviosContabilidad.ValidarAcuse(numeroOperacion, fechaEnvio, estado, motivo, generado, HorarioSistema.Ahora());
            if (error.Length > 0)
            {
                throw new InvalidOperationException(error);
            }

            // A reason is kept only for a rejection. Any other state clears a previously stored
            // reason, because an empty value becomes NULL.
            string mot = estado == EstadoAcuse.Rechazado ? (motivo ?? "").Trim() : "";
            using (var cmd = new SqlCommand(@"
UPDATE dbo.EnviosContabilidadElectronica
   SET Estado = @estado, NumeroOperacion = @num, FechaEnvio = @fecha, MotivoRechazo = @motivo,
       FechaAcuse = " + HorarioSistema.SqlAhora() + @", IdUsuarioAcuse = @usu
 WHERE IdEnvio = @id", cnn, trx))
            {
                cmd.Parameters.Add("@estado", System.Data.SqlDbType.NVarChar, 12).Value = EnviosContabilidad.Texto(estado);
                cmd.Parameters.Add("@num", System.Data.SqlDbType.NVarChar, 50).Value = numeroOperacion.Trim();
                // Only the date part is stored, so a time typed alongside it is discarded.
                cmd.Parameters.Add("@fecha", System.Data.SqlDbType.DateTime).Value = fechaEnvio.Date;
                cmd.Parameters.Add("@motivo", System.Data.SqlDbType.NVarChar, 500).Value = mot.Length == 0 ? (object)DBNull.Value : mot;
                cmd.Parameters.Add("@usu", System.Data.SqlDbType.Int).Value = (object?)Program.UsuarioActual?.IdUsuario ?? DBNull.Value;
                cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idEnvio;
                cmd.ExecuteNonQuery();
            }

            // Built in the same format as the previous state text, so the audit entry reads as a
            // direct before-and-after comparison.
            string nuevo = EnviosContabilidad.Leyenda(estado) + ", operación " + numeroOperacion.Trim() + ", "
                + fechaEnvio.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + (mot.Length == 0 ? "" : ", motivo: " + mot);
            // El antes/después completos quedan en la bitácora.
            AuditLogService.LogEnTrx(cnn, trx,
                "Contabilidad", "AcuseContabilidadElectronica",
                $"Acuse de {archivo}: {estadoActual} → {nuevo}.",
                "EnviosContabilidadElectronica", idEnvio.ToString(CultureInfo.InvariantCulture),
                "Info", "FrmEnviosContabilidad");

            trx.Commit();
        }
        catch
        {
            try { trx.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>Un envío registrado y el acuse del SAT sobre él.</summary>
    public sealed record Envio(
        int Id, int? IdRazonSocial, string Rfc, int Ejercicio, int Mes,
        string Tipo, string? TipoSolicitud, string? NumOrdenTramite, string NombreArchivo, string Huella,
        bool Sellado, string? NoCertificado, int? IdEnvioAnterior, DateTime FechaGeneracion,
        EstadoAcuse Estado, string? NumeroOperacion, DateTime? FechaEnvio, string? MotivoRechazo);
}
