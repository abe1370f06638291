using System.Data;
using System.Globalization;
using IxriZo.Configuracion;
using IxriZo.Core.Clientes;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Clientes;

/// <summary>
/// Capa de DATOS de la lista de precios y el nivel de un cliente.
///
/// Hay dos lugares que guardan la lista:
///   - La FICHA (<c>dbo.Clientes.IdListaPrecio</c>/<c>NivelPrecio</c>): el
///     precio DEFAULT con el que el cliente compra.
///   - La tabla <c>dbo.AsignacionListaCliente</c>: la asignación ACTIVA de
///     lista y nivel del cliente.
///
/// Las columnas y las tablas se comprueban con COL_LENGTH / OBJECT_ID, así
/// que una base que nunca corrió la migración sigue funcionando.
/// </summary>
static class ListaPrecioClienteService
{
    /// <summary>Valor de <c>AuditLog.EntidadTipo</c> bajo el que cuelga este rastro.</summary>
    internal const string EntidadTipo = "Cliente";

    /// <summary>Valor de <c>AuditLog.Accion</c> del cambio de lista y nivel.</summary>
    internal const string Accion = "ListaPrecio";

    /// <summary>
    /// La consulta del historial, tal y como la usa <see cref="Historial"/>.
    /// Filtra por el mismo <see cref="EntidadTipo"/> y la misma
    /// <see cref="Accion"/> con los que <see cref="GuardarEnTrx"/> escribe el
    /// rastro.
    /// </summary>
    internal const string SqlHistorial = @"
SELECT Fecha, NombreUsuario, IdTienda, IdCaja, Detalle, Origen
  FROM dbo.AuditLog
 WHERE EntidadTipo = @tipo AND EntidadId = @id AND Accion = @accion
 ORDER BY Fecha DESC, Id DESC";

    /// <summary>
    /// Lee la lista actual para rellenar la ficha. NO abre transacción —
    /// es una consulta aislada con su propia conexión.
    /// Devuelve <c>false</c> si el cliente no tiene id o si falló la lectura
    /// de la bd; en ese caso <paramref name="resuelto"/> queda con el valor
    /// resuelto sin datos.
    /// </summary>
    internal static bool TryLeer(int idCliente, out ListaNivelResuelto resuelto)
    {
        // Set before any check, so every early return and every failure still leaves the caller a
        // resolved value built from all-null inputs rather than an unassigned one.
        resuelto = ListaNivelCliente.Resolver(null, null, null, null);
        if (idCliente <= 0) return false;
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            // Passing a null transaction means this read sees only committed data and holds no
            // locks beyond its own statements.
            resuelto = LeerEstado(cnn, null, idCliente).Resuelto;
            return true;
        }
        catch (Exception ex)
        {
            // Only the message is logged, at debug level; the exception goes no further, so a
            // broken connection looks like a false return to the caller.
            AppLogger.Debug($"[ListaPrecioCliente] no se pudo leer la lista del cliente {idCliente}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Lee la ficha (<c>IdListaPrecio</c>/<c>NivelPrecio</c>) y la asignación
    /// activa (<c>AsignacionListaCliente</c>), cada una con su nivel y ninguna
    /// mirando un campo que pudiera no existir.
    /// </summary>
    internal static EstadoListaCliente LeerEstado(SqlConnection cnn, SqlTransaction? trx, int idCliente)
    {
        var esquema = Esquema.Leer(cnn, trx);

        int? fichaIdLista = null;
        int? fichaNivelCrudo = null;
        // Without IdCliente there is no WHERE to filter on, and with neither list nor level column
        // there is nothing to read, so both fields stay null.
        if (esquema.ClientesIdCliente && (esquema.FichaLista || esquema.FichaNivel))
        {
            // El SELECT se arma solo con las columnas que EXISTEN: si una no
            // está, en su lugar se lee un NULL. Los campos se leen por índice.
            string sqlFicha = "SELECT TOP 1 "
                + (esquema.FichaLista ? "IdListaPrecio" : "CAST(NULL AS INT)") + ", "
                + (esquema.FichaNivel ? "NivelPrecio" : "CAST(NULL AS INT)")
                + " FROM dbo.Clientes WHERE IdCliente = @id";
            using var cmd = new SqlCommand(sqlFicha, cnn, trx);
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = idCliente;
            using var rd = cmd.ExecuteReader();
            if (rd.Read())
            {
                // Read by position: column 0 is always the list and column 1 the level, whether
                // each came from the real column or a NULL placeholder.
                fichaIdLista = rd.IsDBNull(0) ? null : Convert.ToInt32(rd.GetValue(0), CultureInfo.InvariantCulture);
                fichaNivelCrudo = rd.IsDBNull(1) ? null : Convert.ToInt32(rd.GetValue(1), CultureInfo.InvariantCulture);
            }
        }

        int? asigIdLista = null;
        int? asigNivelCrudo = null;
        int? publicoIdLista = null;
        int? publicoNivelCrudo = null;
        if (esquema.Asignacion)
        {
            // Sin JOIN a ListasPrecios: cuenta también una asignación que
            // apunta a una lista ya borrada.
            string nivel = esquema.AsignacionNivel ? "alc.NivelPrecio" : "CAST(1 AS INT)";
            // The newest active row wins: if several active rows exist for one client, only the
            // highest IdAsignacionListaCliente is read.
            var cualquiera = LeerAsignacion(cnn, trx, idCliente,
                $"SELECT TOP 1 alc.IdListaPrecio, {nivel} FROM dbo.AsignacionListaCliente alc " +
                $"WHERE alc.IdCliente = @id AND alc.Activo = 1 ORDER BY alc.IdAsignacionListaCliente DESC");
            asigIdLista = cualquiera.idLista;
            asigNivelCrudo = cualquiera.nivel;

            if (esquema.Listas)
            {
                // Second read, kept apart from the first: it ignores lists that are inactive,
                // deleted or named PUBLICO EN GENERAL after trimming and upper-casing, so the
                // state can tell a real list from the general one.
                var publico = LeerAsignacion(cnn, trx, idCliente,
                    $"SELECT TOP 1 alc.IdListaPrecio, {nivel} FROM dbo.AsignacionListaCliente alc " +
                    "INNER JOIN dbo.ListasPrecios lp ON lp.IdListaPrecio = alc.IdListaPrecio " +
                    "WHERE alc.IdCliente = @id AND alc.Activo = 1 " +
                    "  AND ISNULL(lp.Activo, 1) = 1 " +
                    "  AND LTRIM(RTRIM(UPPER(ISNULL(lp.Nombre, '')))) <> 'PUBLICO EN GENERAL' " +
                    "ORDER BY alc.IdAsignacionListaCliente DESC");
                publicoIdLista = publico.idLista;
                publicoNivelCrudo = publico.nivel;
            }
        }

        // Argument order is ficha, then filtered assignment, then any assignment;
        // EstadoListaCliente relies on this positional order.
        return new EstadoListaCliente(fichaIdLista, fichaNivelCrudo,
            publicoIdLista, publicoNivelCrudo, asigIdLista, asigNivelCrudo);
    }

    /// <summary>La primera fila que devuelve la consulta de asignación, o (null, null).</summary>
    private static (int? idLista, int? nivel) LeerAsignacion(SqlConnection cnn, SqlTransaction? trx, int idCliente, string sql)
    {
        using var cmd = new SqlCommand(sql, cnn, trx);
        cmd.Parameters.Add("@id", SqlDbType.Int).Value = idCliente;
        using var rd = cmd.ExecuteReader();
        // No active row gives (null, null); a row with a null list gives 0 and a null level gives
        // 1, so a present row is never confused with an absent one.
        if (!rd.Read()) return (null, null);
        return (
            rd.IsDBNull(0) ? 0 : Convert.ToInt32(rd.GetValue(0), CultureInfo.InvariantCulture),
            rd.IsDBNull(1) ? 1 : Convert.ToInt32(rd.GetValue(1), CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Guarda la lista y el nivel para un cliente EXISTENTE y deja el rastro
    /// dentro de UNA transacción que el llamador ya abrió y va a confirmar.
    ///
    /// Escribe la FICHA y la ASIGNACIÓN (borrando la que hay y, si hay lista,
    /// creando una nueva con el nivel). No abre transacción propia: el
    /// llamador decide si confirma o deshace.
    /// </summary>
    internal static ResultadoListaCliente GuardarEnTrx(
        SqlConnection cnn, SqlTransaction trx, int idCliente,
        int? idListaNueva, int nivelNuevo, EstadoListaCliente antes, string origen)
    {
        ArgumentNullException.ThrowIfNull(cnn);
        ArgumentNullException.ThrowIfNull(trx);
        if (idCliente <= 0)
            throw new ArgumentOutOfRangeException(nameof(idCliente),
                "El cliente no tiene id: no hay a quién guardarle la lista.");

        // The level is normalized before the change check, so an out-of-range level that
        // normalizes to the current one causes no write.
        int nivel = ListaNivelCliente.NormalizarNivel(nivelNuevo);
        if (!ListaNivelCliente.NecesitaEscribir(antes, idListaNueva, nivel))
            return ResultadoListaCliente.SinCambios;

        // The schema is read inside the caller's transaction so the checks see the same state as
        // the writes that follow.
        var esquema = Esquema.Leer(cnn, trx);

        // 1) Ficha: el DEFAULT con el que compra. Columnas por separado, cada
        //    una condicionada a que EXISTA: una base sin IdListaPrecio (pero
        //    con NivelPrecio), o al revés, sigue funcionando.
        if (esquema.ClientesIdCliente && (esquema.FichaLista || esquema.FichaNivel))
        {
            var sets = new List<string>();
            // Only existing columns go into SET; the guard above ensures the list is never empty,
            // which would make the UPDATE invalid.
            if (esquema.FichaLista) sets.Add("IdListaPrecio = @lista");
            if (esquema.FichaNivel) sets.Add("NivelPrecio = @nivel");
            using var cmd = new SqlCommand(
                $"UPDATE dbo.Clientes SET {string.Join(", ", sets)} WHERE IdCliente = @id", cnn, trx);
            // A null new list clears the column in the ficha instead of leaving the old list in
            // place.
            cmd.Parameters.Add("@lista", SqlDbType.Int).Value = (object?)idListaNueva ?? DBNull.Value;
            cmd.Parameters.Add("@nivel", SqlDbType.Int).Value = nivel;
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = idCliente;
            cmd.ExecuteNonQuery();
        }

        // 2) Asignación: se BORRAN las que había y, si la ficha tiene una
        //    lista, se crea una nueva activa con el nivel.
        if (esquema.Asignacion)
        {
            // Every assignment row of the client is deleted, active or not, so afterwards at most
            // one remains and the newest-row reads above are unambiguous.
            using (var cmd = new SqlCommand(
                "DELETE FROM dbo.AsignacionListaCliente WHERE IdCliente = @id", cnn, trx))
            {
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = idCliente;
                cmd.ExecuteNonQuery();
            }
            // With no list, the client ends with no assignment at all; the level then lives only
            // in the ficha.
            if (idListaNueva.HasValue)
            {
                string cols = esquema.AsignacionNivel ? ", NivelPrecio" : string.Empty;
                string vals = esquema.AsignacionNivel ? ", @nivel" : string.Empty;
                using var cmd = new SqlCommand(
                    $"INSERT INTO dbo.AsignacionListaCliente (IdCliente, IdListaPrecio, Activo, FechaAsignacion{cols}) " +
                    $"VALUES (@id, @lista, 1, {HorarioSistema.SqlAhora()}{vals})", cnn, trx);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = idCliente;
                cmd.Parameters.Add("@lista", SqlDbType.Int).Value = idListaNueva.Value;
                cmd.Parameters.Add("@nivel", SqlDbType.Int).Value = nivel;
                cmd.ExecuteNonQuery();
            }
        }

        // A null prior state means nothing was known before, so the audit entry is always written
        // and marked as a first assignment.
        bool conocido = antes is not null;
        var cobraAntes = (antes ?? EstadoListaCliente.Vacio).Resuelto;
        // Data can be written to bring ficha and assignment back in step without changing what is
        // charged; then no audit row is added.
        if (conocido && !ListaNivelCliente.CambiaLoQueSeCobra(cobraAntes, idListaNueva, nivel))
            return ResultadoListaCliente.Sincronizado;

        // 3) Rastro: foto de ANTES y de DESPUÉS de lo que se cobra. Sin
        //    transacción propia: entra en la del llamador y se confirma o se
        //    deshace con ella.
        var cobraDespues = ListaNivelCliente.DespuesDeGuardar(idListaNueva, nivel);
        string detalle = ListaNivelCliente.Detalle(
            NombreLista(cnn, trx, esquema, cobraAntes.IdLista), cobraAntes.Nivel,
            NombreLista(cnn, trx, esquema, cobraDespues.IdLista), cobraDespues.Nivel,
            esAlta: !conocido);

        // The entry id is the client id as invariant text, matching the @id parameter that
        // Historial searches by.
        AuditLogService.LogEnTrx(cnn, trx, "Clientes", Accion, detalle,
            EntidadTipo, idCliente.ToString(CultureInfo.InvariantCulture), "Info", origen);
        return ResultadoListaCliente.CambioConRastro;
    }

    /// <summary>
    /// Lee las filas de <c>dbo.AuditLog</c> del cliente con el
    /// <c>EntidadTipo</c> «Cliente» y la acción de cambio de lista y nivel.
    /// Si la consulta falla, devuelve la tabla vacía y marca
    /// <paramref name="falloConsulta"/>.
    /// </summary>
    internal static DataTable Historial(int idCliente, out bool falloConsulta)
    {
        var dt = new DataTable("HistorialListaCliente");
        dt.Columns.Add("Fecha", typeof(DateTime));
        dt.Columns.Add("Usuario", typeof(string));
        dt.Columns.Add("Tienda", typeof(int));
        dt.Columns.Add("Caja", typeof(int));
        dt.Columns.Add("Cambio", typeof(string));
        dt.Columns.Add("Pantalla", typeof(string));
        falloConsulta = false;
        // A missing id gives an empty table with the right columns and falloConsulta false, so the
        // panel shows no history rather than an error.
        if (idCliente <= 0) return dt;

        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(SqlHistorial, cnn);
            cmd.Parameters.Add("@tipo", SqlDbType.NVarChar, 60).Value = EntidadTipo;
            // EntidadId is compared as text, so the id must be formatted exactly as in
            // GuardarEnTrx for the rows to match.
            cmd.Parameters.Add("@id", SqlDbType.NVarChar, 60).Value = idCliente.ToString(CultureInfo.InvariantCulture);
            cmd.Parameters.Add("@accion", SqlDbType.NVarChar, 120).Value = Accion;
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                dt.Rows.Add(
                    rd.IsDBNull(0) ? DBNull.Value : rd.GetValue(0),
                    rd.IsDBNull(1) ? string.Empty : Convert.ToString(rd.GetValue(1), CultureInfo.InvariantCulture),
                    rd.IsDBNull(2) ? DBNull.Value : rd.GetValue(2),
                    rd.IsDBNull(3) ? DBNull.Value : rd.GetValue(3),
                    rd.IsDBNull(4) ? string.Empty : Convert.ToString(rd.GetValue(4), CultureInfo.InvariantCulture),
                    NombrePantalla(rd.IsDBNull(5) ? null : Convert.ToString(rd.GetValue(5), CultureInfo.InvariantCulture)));
            }
        }
        catch (Exception ex)
        {
            // No pinta error en pantalla por un historial que no carga: se
            // anota y el panel queda vacío.
            falloConsulta = true;
            AppLogger.Debug($"[ListaPrecioCliente] no se pudo leer el historial del cliente {idCliente}: {ex.Message}");
        }
        return dt;
    }

    /// <summary>Nombre «humano» de las pantallas conocidas; el resto, el código tal cual.</summary>
    internal static string NombrePantalla(string? origen) => origen switch
    {
        "FrmClientes" => "Clientes (Administración)",
        "AltaRapidaClienteFrm" => "Ficha del cliente",
        null or "" => string.Empty,
        _ => origen,
    };

    /// <summary>
    /// El nombre de la lista, para que el rastro no diga «lista 12» sin más.
    /// Reusa la conexión y la transacción del guardado. Sin id o sin la tabla
    /// de listas devuelve null; si la lista no está, se queda el número.
    /// </summary>
    private static string? NombreLista(SqlConnection cnn, SqlTransaction trx, Esquema e, int? idLista)
    {
        // No id or no list table returns null and runs no query, which keeps the audit text free
        // of invented names.
        if (!idLista.HasValue || !e.Listas) return null;
        using var cmd = new SqlCommand(
            "SELECT TOP 1 Nombre FROM dbo.ListasPrecios WHERE IdListaPrecio = @id", cnn, trx);
        cmd.Parameters.Add("@id", SqlDbType.Int).Value = idLista.Value;
        var n = cmd.ExecuteScalar();
        // A list that was deleted still shows its number, e.g. "lista 12".
        return n is null or DBNull ? $"lista {idLista.Value}" : Convert.ToString(n, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Qué columnas y tablas existen, en una sola consulta.
    /// <c>COL_LENGTH</c> sobre una columna que falta devuelve NULL, así que
    /// una base sin la migración simplemente lo detecta y sigue.
    /// </summary>
    readonly record struct Esquema(bool ClientesIdCliente, bool FichaLista, bool FichaNivel,
                                   bool Asignacion, bool AsignacionNivel, bool Listas)
    {
        internal static Esquema Leer(SqlConnection cnn, SqlTransaction? trx)
        {
            const string sql =
                "SELECT CASE WHEN COL_LENGTH('dbo.Clientes', 'IdCliente') IS NULL THEN 0 ELSE 1 END,\r\n" +
                "       CASE WHEN COL_LENGTH('dbo.Clientes', 'IdListaPrecio') IS NULL THEN 0 ELSE 1 END,\r\n" +
                "       CASE WHEN COL_LENGTH('dbo.Clientes', 'NivelPrecio') IS NULL THEN 0 ELSE 1 END,\r\n" +
                "       CASE WHEN OBJECT_ID('dbo.AsignacionListaCliente', 'U') IS NULL THEN 0 ELSE 1 END,\r\n" +
                "       CASE WHEN COL_LENGTH('dbo.AsignacionListaCliente', 'NivelPrecio') IS NULL THEN 0 ELSE 1 END,\r\n" +
                "       CASE WHEN OBJECT_ID('dbo.ListasPrecios', 'U') IS NULL THEN 0 ELSE 1 END";
            using var cmd = new SqlCommand(sql, cnn, trx);
            using var rd = cmd.ExecuteReader();
            // The reader is captured by the local function, so Bit is valid only while rd is open
            // and positioned on the row.
            bool Bit(int i) => Convert.ToInt32(rd.GetValue(i), CultureInfo.InvariantCulture) == 1;
            // The SELECT has no FROM, so it always returns exactly one row and the result of Read
            // need not be checked.
            rd.Read();
            return new Esquema(Bit(0), Bit(1), Bit(2), Bit(3), Bit(4), Bit(5));
        }
    }
}
