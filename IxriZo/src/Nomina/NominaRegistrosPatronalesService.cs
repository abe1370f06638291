/*
 * Reads and writes payroll employer-registration rows, and shapes each SQL statement to match the
 * optional columns the database actually has. Listar and Guardar each open their own connection
 * and use COL_LENGTH to check for the risk-premium and payroll-tax columns and for the company
 * link column. They then build matching SELECT, INSERT or UPDATE text. Guardar validates the
 * object, writes the main columns, then passes the same connection to GuardarRazon, which writes
 * the company link separately and only when it changed. Every save writes an audit entry, and a
 * changed company link writes a second one.
 */
using System.Data;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Nomina;

/// <summary>
/// Alta y edición de los registros patronales de nómina (<c>dbo.NominaRegistrosPatronales</c>):
/// clave del registro, descripción, prima de riesgo de trabajo, tasa del impuesto sobre nóminas
/// y razón social a la que pertenece. Cada cambio queda en la bitácora.
/// </summary>
public static class NominaRegistrosPatronalesService
{
    /// <summary>
    /// Listar fills this carrier and Guardar consumes it. An IdRegistroPatronal of zero or less
    /// tells Guardar to insert a new row instead of updating.
    /// </summary>
    public sealed class RegistroPatronal
    {
        public int IdRegistroPatronal { get; set; }
        public string Registro { get; set; } = "";
        public string? Descripcion { get; set; }
        public bool Activo { get; set; } = true;
        /// <summary>null = la prima de la empresa. Porcentaje 0-100.</summary>
        public decimal? PrimaRiesgoTrabajo { get; set; }
        /// <summary>null = la tasa de la empresa. Porcentaje 0-100.</summary>
        public decimal? TasaIsn { get; set; }
        /// <summary>V698: razón social a la que pertenece el registro patronal. null = la principal.</summary>
        public int? IdRazonSocial { get; set; }
    }

    // ------------------------------------------------------------ DETECCIÓN --

    private static bool ConRazon(SqlConnection cnn)
    {
        // COL_LENGTH returns NULL for a missing column, so the CASE yields 1 only when
        // IdRazonSocial exists. Callers use this to decide whether that column is read or written
        // at all.
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH('dbo.NominaRegistrosPatronales', 'IdRazonSocial') IS NOT NULL THEN 1 ELSE 0 END", cnn);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>V690: ¿existen las columnas PrimaRiesgoTrabajo / TasaIsn?</summary>
    private static bool ConColumnasPatronales(SqlConnection cnn)
    {
        // Both columns must exist to get 1. If only one exists, the result is 0, and reads and
        // writes then treat both as absent.
        using var cmd = new SqlCommand(
            @"SELECT CASE WHEN COL_LENGTH('dbo.NominaRegistrosPatronales', 'PrimaRiesgoTrabajo') IS NOT NULL
                                                    AND COL_LENGTH('dbo.NominaRegistrosPatronales', 'TasaIsn') IS NOT NULL THEN 1 ELSE 0 END", cnn);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    // ------------------------------------------------------------ CONSULTA --

    public static List<RegistroPatronal> Listar(bool soloActivos = true)
    {
        var lista = new List<RegistroPatronal>();
        using var cnn = SqlConnectionFactory.OpenNew();
        bool conCols = ConColumnasPatronales(cnn);
        bool conRazon = ConRazon(cnn);
        // For each column the probe finds missing, a typed NULL is selected under the same alias.
        // That way the reader below can always index PrimaRiesgoTrabajo, TasaIsn and IdRazonSocial
        // by name and simply get DBNull. With soloActivos, a NULL Activo counts as active,
        // consistent with ISNULL(Activo,1) in the select list.
        using var cmd = new SqlCommand(@"
                SELECT IdRegistroPatronal, RegistroPatronal, Descripcion, ISNULL(Activo,1) AS Activo, "
            + (conCols ? "PrimaRiesgoTrabajo, TasaIsn" : "CAST(NULL AS DECIMAL(9,5)) AS PrimaRiesgoTrabajo, CAST(NULL AS DECIMAL(9,4)) AS TasaIsn")
            + (conRazon ? ", IdRazonSocial" : ", CAST(NULL AS INT) AS IdRazonSocial") + @"
                FROM dbo.NominaRegistrosPatronales" + (soloActivos ? " WHERE ISNULL(Activo,1)=1" : "") + " ORDER BY RegistroPatronal", cnn);
        using var r = cmd.ExecuteReader();
        // Each row becomes one object. DBNull in the nullable columns becomes null, which for the
        // rates means the company's value and for IdRazonSocial means the main company.
        while (r.Read())
            lista.Add(new RegistroPatronal
            {
                IdRegistroPatronal = Convert.ToInt32(r["IdRegistroPatronal"]),
                Registro = r["RegistroPatronal"]?.ToString() ?? "",
                Descripcion = r["Descripcion"] == DBNull.Value ? null : r["Descripcion"].ToString(),
                Activo = Convert.ToBoolean(r["Activo"]),
                PrimaRiesgoTrabajo = r["PrimaRiesgoTrabajo"] == DBNull.Value ? null : Convert.ToDecimal(r["PrimaRiesgoTrabajo"]),
                TasaIsn = r["TasaIsn"] == DBNull.Value ? null : Convert.ToDecimal(r["TasaIsn"]),
                IdRazonSocial = r["IdRazonSocial"] == DBNull.Value ? null : Convert.ToInt32(r["IdRazonSocial"])
            });
        return lista;
    }

    // ------------------------------------------------------------ GUARDAR --

    public static int Guardar(RegistroPatronal r)
    {
        // Validation runs before any connection opens, so a rejected object never reaches the
        // table. The 20-character limit applies to the trimmed text, and the trimmed text is what
        // gets stored: "  A1  " is saved as "A1".
        if (r is null) throw new ArgumentNullException(nameof(r));
        if (string.IsNullOrWhiteSpace(r.Registro))
            throw new InvalidOperationException("El registro patronal es obligatorio.");
        if (r.Registro.Trim().Length > 20)
            throw new InvalidOperationException("El registro patronal admite máximo 20 caracteres (límite del CFDI, nodo nomina12:Emisor).");
        // A null rate skips the range check. A present value must lie in 0..100 inclusive, so 0
        // and 100 pass and 100.5 throws.
        if (r.PrimaRiesgoTrabajo is decimal pr && (pr < 0m || pr > 100m))
            throw new InvalidOperationException("La prima de riesgo de trabajo es un porcentaje entre 0 y 100 (la mínima del IMSS es 0.5).");
        if (r.TasaIsn is decimal is0 && (is0 < 0m || is0 > 100m))
            throw new InvalidOperationException("La tasa del impuesto sobre nóminas es un porcentaje entre 0 y 100.");

        // Formats a rate for audit text with invariant separators and at most five decimals, so
        // 1.50000 prints as "1.5". A null prints the phrase meaning the company's rate.
        string P(decimal? v) => v?.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture) ?? "la de la empresa";
        // The insert and the update share this helper, so both bind the same trimmed key,
        // description and active flag. @pr and @ti are added only when conCols is true, matching
        // the only SQL variants that reference them.
        void Params(SqlCommand cmd, bool conCols)
        {
            cmd.Parameters.AddWithValue("@r", r.Registro.Trim());
            cmd.Parameters.AddWithValue("@d", (object?)r.Descripcion ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@a", r.Activo);
            if (conCols)
            {
                // V697: nulleable — null = la de la empresa
                cmd.Parameters.Add("@pr", System.Data.SqlDbType.Decimal).Value = (object?)r.PrimaRiesgoTrabajo ?? DBNull.Value;
                // The explicit precision and scale match the DECIMAL(9,5) and DECIMAL(9,4) casts
                // in Listar. A null rate is sent as DBNull, so the column stores NULL.
                cmd.Parameters["@pr"].Precision = 9; cmd.Parameters["@pr"].Scale = 5;
                cmd.Parameters.Add("@ti", System.Data.SqlDbType.Decimal).Value = (object?)r.TasaIsn ?? DBNull.Value;
                cmd.Parameters["@ti"].Precision = 9; cmd.Parameters["@ti"].Scale = 4;
            }
        }
        // The message describes the object's values after saving. The entity key is the id once it
        // is positive; after an insert that is the new identity, because idNuevo is assigned to r
        // before this is called. The antes prefix is "alta con " for inserts, the previous-values
        // sentence for updates, or empty.
        void Bitacora(string antes)
            => AuditLogService.Log("Nomina", "RegistroPatronal",
                $"Registro patronal «{r.Registro.Trim()}»: {antes}prima de riesgo {P(r.PrimaRiesgoTrabajo)} %, " +
                $"impuesto sobre nóminas {P(r.TasaIsn)} %, {(r.Activo ? "activo" : "inactivo")}.",
                "NominaRegistrosPatronales", r.IdRegistroPatronal > 0 ? r.IdRegistroPatronal.ToString() : null);

        using var cnn = SqlConnectionFactory.OpenNew();
        bool conCols = ConColumnasPatronales(cnn);
        // On the insert path, OUTPUT INSERTED returns the generated identity. It is stored on r
        // before GuardarRazon runs, so that method can address the new row by id.
        if (r.IdRegistroPatronal <= 0)
        {
            using var cmd = new SqlCommand(conCols
                ? @"INSERT INTO dbo.NominaRegistrosPatronales (RegistroPatronal, Descripcion, Activo, PrimaRiesgoTrabajo, TasaIsn)
                        OUTPUT INSERTED.IdRegistroPatronal VALUES (@r, @d, @a, @pr, @ti)"
                : @"INSERT INTO dbo.NominaRegistrosPatronales (RegistroPatronal, Descripcion, Activo)
                        OUTPUT INSERTED.IdRegistroPatronal VALUES (@r, @d, @a)", cnn);
            Params(cmd, conCols);
            int idNuevo = Convert.ToInt32(cmd.ExecuteScalar());
            r.IdRegistroPatronal = idNuevo;
            GuardarRazon(cnn, r);
            Bitacora("alta con ");
            return idNuevo;
        }
        // The previous rates are read before the UPDATE overwrites them. If the columns are
        // missing or no row matches the id, anterior stays empty and the audit line shows only the
        // new values.
        string anterior = "";
        if (conCols)
            using (var qry = new SqlCommand("SELECT PrimaRiesgoTrabajo, TasaIsn FROM dbo.NominaRegistrosPatronales WHERE IdRegistroPatronal=@id", cnn))
            {
                qry.Parameters.AddWithValue("@id", r.IdRegistroPatronal);
                using var rd = qry.ExecuteReader();
                // bitácora con los valores previos (null = la de la empresa)
                if (rd.Read()) anterior = $"antes prima {P(rd.IsDBNull(0) ? null : rd.GetDecimal(0))} % e impuesto {P(rd.IsDBNull(1) ? null : rd.GetDecimal(1))} %; ahora ";
            }
        using (var cmd = new SqlCommand(conCols
            ? @"UPDATE dbo.NominaRegistrosPatronales SET RegistroPatronal=@r, Descripcion=@d, Activo=@a,
                           PrimaRiesgoTrabajo=@pr, TasaIsn=@ti WHERE IdRegistroPatronal=@id"
            : @"UPDATE dbo.NominaRegistrosPatronales SET RegistroPatronal=@r, Descripcion=@d, Activo=@a
                    WHERE IdRegistroPatronal=@id", cnn))
        {
            Params(cmd, conCols);
            // @id is added here rather than inside Params because the insert statements take no
            // @id.
            cmd.Parameters.AddWithValue("@id", r.IdRegistroPatronal);
            cmd.ExecuteNonQuery();
        }
        // The company link is written after the main row, on the same connection, so the row
        // already holds its final key and data when GuardarRazon reads it.
        GuardarRazon(cnn, r);
        Bitacora(anterior);
        return r.IdRegistroPatronal;
    }

    /// <summary>V698: razón social del registro patronal. Solo toca la columna si el valor CAMBIÓ
    /// y deja bitácora aparte.</summary>
    private static void GuardarRazon(SqlConnection cnn, RegistroPatronal r)
    {
        string T(int? x) => x is null ? "la principal" : "razón social " + x;
        // Without the column, a null link is accepted and skipped. Any non-null link throws,
        // because it has nowhere to be stored.
        if (!ConRazon(cnn))
        {
            if (r.IdRazonSocial is not null)
                throw new InvalidOperationException("Esta base todavía no tiene la razón social del registro patronal (falta la migración V698). Corra Verificar/Reparar tablas.");
            return;
        }
        int? antId = null;
        using (var sel = new SqlCommand("SELECT IdRazonSocial FROM dbo.NominaRegistrosPatronales WHERE IdRegistroPatronal=@id", cnn))
        {
            sel.Parameters.AddWithValue("@id", r.IdRegistroPatronal);
            // ExecuteScalar gives DBNull for a NULL column and null when no row matches. Neither
            // is an int, so antId stays null in both cases.
            if (sel.ExecuteScalar() is int i) antId = i;
        }
        // Lifted int? comparison treats null as equal to null. Stored 3 with requested 3 returns
        // here without an audit entry; stored 3 with requested null goes on to clear the column.
        if (antId == r.IdRazonSocial) return; // sin cambio: no se toca
        using (var upd = new SqlCommand("UPDATE dbo.NominaRegistrosPatronales SET IdRazonSocial=@rz WHERE IdRegistroPatronal=@id", cnn))
        {
            upd.Parameters.AddWithValue("@rz", (object?)r.IdRazonSocial ?? DBNull.Value);
            upd.Parameters.AddWithValue("@id", r.IdRegistroPatronal);
            upd.ExecuteNonQuery();
        }
        // A separate entry records the change, for example "razón social 3 → la principal".
        AuditLogService.Log("Nomina", "Razón social del registro patronal",
            $"Registro patronal «{r.Registro.Trim()}»: {T(antId)} → {T(r.IdRazonSocial)}.",
            "NominaRegistrosPatronales", r.IdRegistroPatronal.ToString());
    }
}
