/*
 * Reads and writes employee records and lists the payroll catalogs that fill their coded fields.
 * Listar builds its SELECT around ColumnasPtu, which asks the database whether the two
 * profit-sharing (PTU) columns exist and otherwise substitutes constant false values. Guardar
 * validates the employee, inserts or updates the main columns through the shared
 * AgregarParametros, and then hands the two PTU flags to GuardarCasillasPtu. That method writes
 * the flags and an audit entry only when they change. DarDeBaja marks an employee inactive instead
 * of deleting the row, and the catalog methods all go through ListarCatalogo. Each public method
 * opens its own connection.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Nomina;

public static class EmpleadosService
{
    /// <summary>
    /// Employee record used for both reading and saving. A new instance defaults to an active hire
    /// whose FechaIngreso is today's date from the system clock helper.
    /// </summary>
    public sealed class Empleado
    {
        public int IdEmpleado { get; set; }
        public string Nombre { get; set; } = "";
        public string Apellidos { get; set; } = "";
        public string? RFC { get; set; }
        public string? CURP { get; set; }
        public string? NSS { get; set; }
        public DateTime FechaIngreso { get; set; } = IxriZo.Configuracion.HorarioSistema.Ahora().Date;
        public DateTime? FechaBaja { get; set; }
        public string? Puesto { get; set; }
        public decimal SalarioBaseCotiz { get; set; }
        public decimal SalarioDiarioIntegrado { get; set; }
        public string? IdTipoContrato { get; set; }
        public string? IdTipoJornada { get; set; }
        public string? IdTipoRegimen { get; set; }
        public string? IdPeriodicidadPago { get; set; }
        public string? IdRiesgoPuesto { get; set; }
        public int? IdUsuario { get; set; }
        public int? IdRegistroPatronal { get; set; }
        public string? CLABE { get; set; }
        public bool Activo { get; set; } = true;
        public bool NoParticipaPtu { get; set; }
        public bool TrabajadorConfianza { get; set; }
    }

    /// <summary>
    /// With soloActivos true the filter is ISNULL(Activo,1)=1, so a NULL Activo counts as active;
    /// the same ISNULL turns it into true when read. ColumnasPtu runs its own scalar query on this
    /// connection while the SQL text is being built, before the reader opens.
    /// </summary>
    public static List<Empleado> Listar(bool soloActivos = true)
    {
        var lista = new List<Empleado>();
        using var cnn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand($@"
                SELECT IdEmpleado, Nombre, ISNULL(Apellidos,'') AS Apellidos, RFC, CURP, NSS,
                       FechaIngreso, FechaBaja, Puesto, SalarioBaseCotiz, SalarioDiarioIntegrado,
                       IdTipoContrato, IdTipoJornada, IdTipoRegimen, IdPeriodicidadPago, IdRiesgoPuesto,
                       IdUsuario, IdRegistroPatronal, CLABE, ISNULL(Activo,1) AS Activo, {ColumnasPtu(cnn)}
                FROM dbo.Empleados{(soloActivos ? " WHERE ISNULL(Activo,1)=1" : "")}
                ORDER BY Nombre, Apellidos", cnn);

        using var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            // Nullable columns map DBNull to null. Columns read with Convert (IdEmpleado,
            // FechaIngreso, both salaries) throw InvalidCastException if the database returns NULL
            // for them.
            lista.Add(new Empleado
            {
                IdEmpleado = Convert.ToInt32(dr["IdEmpleado"]),
                Nombre = dr["Nombre"]?.ToString() ?? "",
                Apellidos = dr["Apellidos"]?.ToString() ?? "",
                RFC = dr["RFC"] == DBNull.Value ? null : dr["RFC"].ToString(),
                CURP = dr["CURP"] == DBNull.Value ? null : dr["CURP"].ToString(),
                NSS = dr["NSS"] == DBNull.Value ? null : dr["NSS"].ToString(),
                FechaIngreso = Convert.ToDateTime(dr["FechaIngreso"]),
                FechaBaja = dr["FechaBaja"] == DBNull.Value ? null : Convert.ToDateTime(dr["FechaBaja"]),
                Puesto = dr["Puesto"] == DBNull.Value ? null : dr["Puesto"].ToString(),
                SalarioBaseCotiz = Convert.ToDecimal(dr["SalarioBaseCotiz"]),
                SalarioDiarioIntegrado = Convert.ToDecimal(dr["SalarioDiarioIntegrado"]),
                IdTipoContrato = dr["IdTipoContrato"] == DBNull.Value ? null : dr["IdTipoContrato"].ToString(),
                IdTipoJornada = dr["IdTipoJornada"] == DBNull.Value ? null : dr["IdTipoJornada"].ToString(),
                IdTipoRegimen = dr["IdTipoRegimen"] == DBNull.Value ? null : dr["IdTipoRegimen"].ToString(),
                IdPeriodicidadPago = dr["IdPeriodicidadPago"] == DBNull.Value ? null : dr["IdPeriodicidadPago"].ToString(),
                IdRiesgoPuesto = dr["IdRiesgoPuesto"] == DBNull.Value ? null : dr["IdRiesgoPuesto"].ToString(),
                IdUsuario = dr["IdUsuario"] == DBNull.Value ? null : Convert.ToInt32(dr["IdUsuario"]),
                IdRegistroPatronal = dr["IdRegistroPatronal"] == DBNull.Value ? null : Convert.ToInt32(dr["IdRegistroPatronal"]),
                CLABE = dr["CLABE"] == DBNull.Value ? null : dr["CLABE"].ToString(),
                Activo = Convert.ToBoolean(dr["Activo"]),
                NoParticipaPtu = Convert.ToBoolean(dr["NoParticipaPtu"]),
                TrabajadorConfianza = Convert.ToBoolean(dr["TrabajadorConfianza"])
            });
        }
        return lista;
    }

    // Si la base ya tiene las columnas de la PTU las selecciona; si no, rellena
    // con falsos en vez de tronar (el parche V698 las crea al abrir el sistema).
    private static string ColumnasPtu(SqlConnection cnn)
    {
        // When either column is missing, both are replaced by CAST(0 AS BIT), so every employee
        // reads as participating and not of confidence. The reader still finds both column names
        // either way.
        if (!ConColumnasPtu(cnn))
            return "CAST(0 AS BIT) AS NoParticipaPtu, CAST(0 AS BIT) AS TrabajadorConfianza";
        return "ISNULL(NoParticipaPtu, 0) AS NoParticipaPtu, ISNULL(TrabajadorConfianza, 0) AS TrabajadorConfianza";
    }

    /// <summary>
    /// COL_LENGTH returns NULL for a column that does not exist, so the result is 1 only when both
    /// PTU columns exist. Nothing is cached, so every Listar and every GuardarCasillasPtu asks
    /// again.
    /// </summary>
    private static bool ConColumnasPtu(SqlConnection cnn)
    {
        using var cmd = new SqlCommand(
            @"SELECT CASE WHEN COL_LENGTH('dbo.Empleados','NoParticipaPtu') IS NOT NULL
                                                   AND COL_LENGTH('dbo.Empleados','TrabajadorConfianza') IS NOT NULL THEN 1 ELSE 0 END", cnn);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    // Las casillas de la PTU se guardan aparte, solo cuando las base ya las trae.
    // El historial registra antes/después con el nombre del trabajador: es la
    // ÚNICA evidencia de quién quedó fuera del reparto de utilidades.
    private static void GuardarCasillasPtu(SqlConnection cnn, int idEmpleado, Empleado e)
    {
        // Text for one flag state, with NoParticipaPtu taking precedence: (true, true) reads as
        // "no participa en la PTU", (false, true) as the confidence wording, and (false, false) as
        // "participa".
        string A(bool no, bool conf) => no ? "no participa en la PTU" : conf ? "participa como trabajador de confianza" : "participa";

        // Without the columns, an employee with both flags false returns quietly, because that
        // matches what Listar reports for such a database. Only an attempt to set a flag fails.
        if (!ConColumnasPtu(cnn))
        {
            if (e.NoParticipaPtu || e.TrabajadorConfianza)
                throw new InvalidOperationException("Esta base todavía no tiene las casillas de la PTU (falta la migración V698). Corra Verificar/Reparar tablas.");
            return;
        }

        // If no row matches the id, dr.Read is false and the previous state stays at false/false.
        bool antesNo = false, antesConf = false;
        using (var sel = new SqlCommand(
            "SELECT ISNULL(NoParticipaPtu,0), ISNULL(TrabajadorConfianza,0) FROM dbo.Empleados WHERE IdEmpleado=@id", cnn))
        {
            sel.Parameters.AddWithValue("@id", idEmpleado);
            using var dr = sel.ExecuteReader();
            // The reader is disposed when this block ends, before the UPDATE below runs on the
            // same connection, because a connection cannot execute another command while a reader
            // is still open on it.
            if (dr.Read()) { antesNo = dr.GetBoolean(0); antesConf = dr.GetBoolean(1); }
        }

        // When nothing changed, there is neither an UPDATE nor an audit entry. The INSERT in
        // Guardar omits these columns and the read wraps them in ISNULL(...,0), so a new hire with
        // both flags false writes nothing here.
        if (antesNo == e.NoParticipaPtu && antesConf == e.TrabajadorConfianza) return;

        using (var cmd = new SqlCommand(
            "UPDATE dbo.Empleados SET NoParticipaPtu=@n, TrabajadorConfianza=@c WHERE IdEmpleado=@id", cnn))
        {
            cmd.Parameters.AddWithValue("@n", e.NoParticipaPtu);
            cmd.Parameters.AddWithValue("@c", e.TrabajadorConfianza);
            cmd.Parameters.AddWithValue("@id", idEmpleado);
            cmd.ExecuteNonQuery();
        }

        // The entry records the name and both states. For example, employee 7 moving from both
        // false to NoParticipaPtu true logs "participa → no participa en la PTU".
        IxriZo.Helpers.AuditLogService.Log("Nomina", "Casillas de PTU del empleado",
            $"Empleado {idEmpleado} ({e.Nombre.Trim()} {e.Apellidos?.Trim()}): {A(antesNo, antesConf)} → {A(e.NoParticipaPtu, e.TrabajadorConfianza)}.",
            "Empleado", idEmpleado.ToString(), "Info");
    }

    /// <summary>
    /// Validates before opening a connection: the name is required, neither salary may be negative,
    /// and CLABE is checked only when it is not blank. IdEmpleado of zero or less inserts a new
    /// row; any other value updates that row. Both paths return the employee's id.
    /// </summary>
    public static int Guardar(Empleado e)
    {
        if (e == null) throw new ArgumentNullException(nameof(e));
        if (string.IsNullOrWhiteSpace(e.Nombre)) throw new InvalidOperationException("El nombre del empleado es obligatorio.");
        if (e.SalarioBaseCotiz < 0 || e.SalarioDiarioIntegrado < 0) throw new InvalidOperationException("El salario no puede ser negativo.");
        if (!string.IsNullOrWhiteSpace(e.CLABE) && !IxriZo.Core.Bancario.ClabeValidador.EsValida(e.CLABE))
            throw new InvalidOperationException("La CLABE capturada no es válida (debe tener 18 dígitos y su dígito verificador correcto).");

        using var cnn = SqlConnectionFactory.OpenNew();
        // OUTPUT INSERTED.IdEmpleado makes ExecuteScalar return the generated id, which the PTU
        // step needs as its key. Neither the INSERT nor the UPDATE touches FechaBaja; only
        // DarDeBaja writes it.
        if (e.IdEmpleado <= 0)
        {
            using var cmd = new SqlCommand(@"
                    INSERT INTO dbo.Empleados
                        (Nombre, Apellidos, RFC, CURP, NSS, FechaIngreso, Puesto,
                         SalarioBaseCotiz, SalarioDiarioIntegrado,
                         IdTipoContrato, IdTipoJornada, IdTipoRegimen, IdPeriodicidadPago, IdRiesgoPuesto,
                         IdUsuario, IdRegistroPatronal, CLABE, Activo)
                    OUTPUT INSERTED.IdEmpleado
                    VALUES
                        (@nom, @ape, @rfc, @curp, @nss, @fing, @puesto,
                         @sbc, @sdi,
                         @tc, @tj, @tr, @pp, @rp,
                         @usr, @regpat, @clabe, @act)", cnn);
            AgregarParametros(cmd, e);
            var idNuevo = Convert.ToInt32(cmd.ExecuteScalar());
            GuardarCasillasPtu(cnn, idNuevo, e);
            return idNuevo;
        }

        // The UPDATE reuses the same parameter set as the INSERT plus @id. An id with no matching
        // row affects zero rows without raising an error.
        using (var cmd = new SqlCommand(@"
                UPDATE dbo.Empleados SET
                    Nombre=@nom, Apellidos=@ape, RFC=@rfc, CURP=@curp, NSS=@nss,
                    FechaIngreso=@fing, Puesto=@puesto,
                    SalarioBaseCotiz=@sbc, SalarioDiarioIntegrado=@sdi,
                    IdTipoContrato=@tc, IdTipoJornada=@tj, IdTipoRegimen=@tr,
                    IdPeriodicidadPago=@pp, IdRiesgoPuesto=@rp,
                    IdUsuario=@usr, IdRegistroPatronal=@regpat, CLABE=@clabe, Activo=@act
                WHERE IdEmpleado=@id", cnn))
        {
            AgregarParametros(cmd, e);
            cmd.Parameters.AddWithValue("@id", e.IdEmpleado);
            cmd.ExecuteNonQuery();
        }
        GuardarCasillasPtu(cnn, e.IdEmpleado, e);
        return e.IdEmpleado;
    }

    // No borra: da de baja (Activo=0) conservando el histórico de nómina.
    public static void DarDeBaja(int idEmpleado, DateTime fechaBaja)
    {
        // The row stays and only Activo and FechaBaja change; an unknown id updates nothing. A
        // later Guardar with Activo true sets the employee active again but leaves FechaBaja as it
        // was.
        using var cnn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(
            "UPDATE dbo.Empleados SET Activo=0, FechaBaja=@fb WHERE IdEmpleado=@id", cnn);
        cmd.Parameters.AddWithValue("@fb", fechaBaja);
        cmd.Parameters.AddWithValue("@id", idEmpleado);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Normalizes values before they are stored. Text is trimmed, RFC and CURP are upper-cased ("
    /// abc1 " becomes "ABC1"), and blank optional text becomes NULL, while a null Apellidos is
    /// stored as "". Catalog keys go through untouched, so an empty string stays an empty string
    /// rather than NULL.
    /// </summary>
    private static void AgregarParametros(SqlCommand cmd, Empleado e)
    {
        cmd.Parameters.AddWithValue("@nom", e.Nombre.Trim());
        cmd.Parameters.AddWithValue("@ape", e.Apellidos?.Trim() ?? "");
        cmd.Parameters.AddWithValue("@rfc", string.IsNullOrWhiteSpace(e.RFC) ? DBNull.Value : e.RFC.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("@curp", string.IsNullOrWhiteSpace(e.CURP) ? DBNull.Value : e.CURP.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("@nss", string.IsNullOrWhiteSpace(e.NSS) ? DBNull.Value : e.NSS.Trim());
        cmd.Parameters.AddWithValue("@fing", e.FechaIngreso);
        cmd.Parameters.AddWithValue("@puesto", string.IsNullOrWhiteSpace(e.Puesto) ? DBNull.Value : e.Puesto.Trim());
        cmd.Parameters.AddWithValue("@sbc", e.SalarioBaseCotiz);
        cmd.Parameters.AddWithValue("@sdi", e.SalarioDiarioIntegrado);
        cmd.Parameters.AddWithValue("@tc", (object?)e.IdTipoContrato ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tj", (object?)e.IdTipoJornada ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tr", (object?)e.IdTipoRegimen ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@pp", (object?)e.IdPeriodicidadPago ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@rp", (object?)e.IdRiesgoPuesto ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@usr", e.IdUsuario.HasValue ? e.IdUsuario.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@regpat", e.IdRegistroPatronal.HasValue ? e.IdRegistroPatronal.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@clabe", string.IsNullOrWhiteSpace(e.CLABE) ? DBNull.Value : e.CLABE.Trim());
        cmd.Parameters.AddWithValue("@act", e.Activo);
    }

    public sealed class ClaveDescripcion
    {
        public string Clave { get; set; } = "";
        public string Descripcion { get; set; } = "";
    }

    /// <summary>
    /// Each catalog maps to a fixed table name here, and these are the only callers of
    /// ListarCatalogo.
    /// </summary>
    public static List<ClaveDescripcion> ListarTipoContrato() => ListarCatalogo("sat_nom_tipo_contrato");
    public static List<ClaveDescripcion> ListarTipoJornada()   => ListarCatalogo("sat_nom_tipo_jornada");
    public static List<ClaveDescripcion> ListarTipoRegimen()   => ListarCatalogo("sat_nom_tipo_regimen");
    public static List<ClaveDescripcion> ListarPeriodicidadPago() => ListarCatalogo("sat_nom_periodicidad_pago");
    public static List<ClaveDescripcion> ListarRiesgoPuesto()  => ListarCatalogo("sat_nom_riesgo_puesto");

    /// <summary>
    /// The table name is interpolated into the SQL text rather than passed as a parameter, because
    /// SQL parameters cannot name tables. Rows are sorted by clave as the database orders that
    /// column, and a NULL clave or descripcion comes back as "".
    /// </summary>
    private static List<ClaveDescripcion> ListarCatalogo(string tabla)
    {
        var lista = new List<ClaveDescripcion>();
        using var cnn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand($"SELECT clave, descripcion FROM dbo.{tabla} ORDER BY clave", cnn);
        using var dr = cmd.ExecuteReader();
        while (dr.Read())
            lista.Add(new ClaveDescripcion
            {
                Clave = dr["clave"].ToString() ?? "",
                Descripcion = dr["descripcion"].ToString() ?? ""
            });
        return lista;
    }
}
