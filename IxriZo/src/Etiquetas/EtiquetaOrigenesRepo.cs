using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Etiquetas;
using IxriZo.Helpers;

namespace IxriZo.Etiquetas
{
    /// <summary>
    /// Consultas de Empleados y Usuarios para el marco de identificaciones.
    ///
    /// TODAS las consultas son por SqlCommand explícito sobre la transacción o la
    /// conexión. La detección de columnas a través de ExecuteQuery (wrapper sobre Dapper)
    /// se colgaba; el SqlCommand directo responde de inmediato.
    /// </summary>
    internal static class EtiquetaOrigenesRepo
    {
        /// <summary>¿Existe la tabla (y, si se da, la columna)? Consulta directa, sobre transacción.</summary>
        private static bool Existe(SqlConnection cnn, SqlTransaction tx, string tabla, string col = null)
        {
            // OBJECT_ID with N'U' only matches user tables; COL_LENGTH returns NULL for a missing
            // table or column, so both forms give 0 or 1.
            using (var c = new SqlCommand(
                col == null
                    ? "SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END"
                    : "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, tx))
            {
                // The name is always prefixed with the dbo schema, so tables in other schemas are
                // never seen.
                c.Parameters.AddWithValue("@t", "dbo." + tabla);
                if (col != null) c.Parameters.AddWithValue("@c", col);
                return Convert.ToInt32(c.ExecuteScalar()) == 1;
            }
        }

        /// <summary>Llena un DataTable desde un SQL, siempre sobre el cnn/tx de la base.</summary>
        private static DataTable Llenar(SqlConnection cnn, SqlTransaction tx, string sql, bool soloActivos)
        {
            // The same connection and transaction are passed through so reads happen inside the
            // form's open transaction.
            using (var c = new SqlCommand(sql, cnn, tx) { CommandTimeout = 60 })
            {
                // Every query passed here must declare or use @SoloActivos; a false value returns
                // inactive rows as well.
                c.Parameters.AddWithValue("@SoloActivos", soloActivos);
                var dt = new DataTable();
                using (var da = new SqlDataAdapter(c)) da.Fill(dt);
                return dt;
            }
        }

        /// <summary>
        /// Columnas comunes de Empleados + nombre de la tienda del usuario al que está ligado.
        /// La foto entra como bandera (no como bytes): el SELECT principal no debe cargar
        /// fotos que no se necesitan todavía.
        ///
        /// V611: la foto vive en <c>dbo.Empleados.Foto</c> y <c>dbo.Usuarios.Foto</c>. Se detecta
        /// la columna por si el servidor todavía no ha corrido el script.
        /// </summary>
        public static DataTable Empleados(SqlConnection cnn, SqlTransaction tx, bool soloActivos)
        {
            // A database without the table gets an empty table with the same columns, so grids and
            // DatosPersona still bind.
            if (!Existe(cnn, tx, "Empleados"))
                return Vacia();

            // Without the Foto column TieneFoto is a constant false bit rather than a reference to
            // a missing column.
            bool conFoto = Existe(cnn, tx, "Empleados", "Foto");

            // La tienda del Empleado va por su Usuario (Usuarios.IdTienda). No todas las
            // bases tienen Usuarios/Tiendas: se resuelve al vuelo para no romper sobre una base vieja.
            bool conUsuarios = Existe(cnn, tx, "Usuarios");
            string tienda = Existe(cnn, tx, "Usuarios", "IdTienda") && Existe(cnn, tx, "Tiendas")
                ? "ISNULL((SELECT t.Nombre FROM dbo.Tiendas t WHERE t.IdTienda = u.IdTienda), N'')"
                : "N''";

            // Activo NULL counts as active; the name is trimmed so a missing first or last name
            // leaves no stray space.
            string sql = $@"
SELECT e.IdEmpleado AS Id,
       CAST(e.IdEmpleado AS NVARCHAR(20))                                    AS Clave,
       LTRIM(RTRIM(ISNULL(e.Nombre, N'') + N' ' + ISNULL(e.Apellidos, N''))) AS Nombre,
       ISNULL(e.Puesto, N'') AS Puesto, ISNULL(e.RFC, N'') AS RFC,
       ISNULL(e.CURP, N'')   AS CURP,   ISNULL(e.NSS, N'') AS NSS,
       e.FechaIngreso        AS FechaIngreso,
       {(conUsuarios ? "ISNULL(u.Usuario, N'')" : "N''")} AS Usuario,
       {tienda}               AS Tienda,
       {(conFoto ? "CAST(CASE WHEN e.Foto IS NULL THEN 0 ELSE 1 END AS BIT)" : "CAST(0 AS BIT)")} AS TieneFoto
  FROM dbo.Empleados e
  {(conUsuarios ? "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = e.IdUsuario" : "")}
 WHERE (@SoloActivos = 0 OR ISNULL(e.Activo, 1) = 1)
 ORDER BY e.Nombre, e.Apellidos, e.IdEmpleado;";
            return Llenar(cnn, tx, sql, soloActivos);
        }

        /// <summary>
        /// Usuarios como persona. Un Usuario no tiene expediente, así que Puesto, RFC,
        /// CURP, NSS y fecha de ingreso se toman del Empleado ligado, si lo hay.
        /// </summary>
        public static DataTable Usuarios(SqlConnection cnn, SqlTransaction tx, bool soloActivos)
        {
            if (!Existe(cnn, tx, "Usuarios"))
                return Vacia();

            bool conEmpleado = Existe(cnn, tx, "Empleados");
            bool conFotoU = Existe(cnn, tx, "Usuarios", "Foto");
            bool conFotoE = conEmpleado && Existe(cnn, tx, "Empleados", "Foto");
            string tienda = Existe(cnn, tx, "Usuarios", "IdTienda") && Existe(cnn, tx, "Tiendas")
                ? "ISNULL((SELECT t.Nombre FROM dbo.Tiendas t WHERE t.IdTienda = u.IdTienda), N'')"
                : "N''";

            // El expediente se toma de cualquier Empleado ligado, aunque esté dado de baja.
            string tieneFoto = conFotoU && conFotoE
                ? "CAST(CASE WHEN u.Foto IS NOT NULL OR e.Foto IS NOT NULL THEN 1 ELSE 0 END AS BIT)"
                : conFotoU ? "CAST(CASE WHEN u.Foto IS NOT NULL THEN 1 ELSE 0 END AS BIT)"
                : conFotoE ? "CAST(CASE WHEN e.Foto IS NOT NULL THEN 1 ELSE 0 END AS BIT)"
                : "CAST(0 AS BIT)";

            // OUTER APPLY keeps users with no linked employee; active employees come first, then
            // the newest id.
            string expediente = conEmpleado
                ? "OUTER APPLY (SELECT TOP 1 x.Puesto, x.RFC, x.CURP, x.NSS, x.FechaIngreso" + (conFotoE ? ", x.Foto" : "") + @"
                                    FROM dbo.Empleados x WHERE x.IdUsuario = u.IdUsuario
                                   ORDER BY ISNULL(x.Activo, 1) DESC, x.IdEmpleado DESC) e"
                : "OUTER APPLY (SELECT CAST(NULL AS NVARCHAR(100)) AS Puesto, CAST(NULL AS NVARCHAR(13)) AS RFC, CAST(NULL AS NVARCHAR(18)) AS CURP, CAST(NULL AS NVARCHAR(11)) AS NSS, CAST(NULL AS DATE) AS FechaIngreso) e";

            // Column names and order match Vacia and Empleados, so both sources feed the same grid
            // and DatosPersona.
            string sql = $@"
SELECT u.IdUsuario AS Id,
       CAST(u.IdUsuario AS NVARCHAR(20)) AS Clave,
       ISNULL(u.Nombre, N'')  AS Nombre,
       ISNULL(e.Puesto, N'') AS Puesto, ISNULL(e.RFC, N'') AS RFC,
       ISNULL(e.CURP, N'')   AS CURP,   ISNULL(e.NSS, N'') AS NSS,
       e.FechaIngreso        AS FechaIngreso,
       ISNULL(u.Usuario, N'') AS Usuario,
       {tienda}               AS Tienda,
       {tieneFoto}                 AS TieneFoto
  FROM dbo.Usuarios u
  {expediente}
 WHERE (@SoloActivos = 0 OR ISNULL(u.Activo, 1) = 1)
 ORDER BY u.Nombre, u.IdUsuario;";
            return Llenar(cnn, tx, sql, soloActivos);
        }

        /// <summary>
        /// La foto guardada de un empleado (V611), o null si no tiene (no se inventa nada).
        /// La consulta es por la clave real de la fila.
        /// </summary>
        public static byte[] FotoEmpleado(SqlConnection cnn, SqlTransaction tx, int idEmpleado)
        {
            if (!Existe(cnn, tx, "Empleados") || !Existe(cnn, tx, "Empleados", "Foto"))
                return null;
            using (var c = new SqlCommand("SELECT Foto FROM dbo.Empleados WHERE IdEmpleado = @Id", cnn, tx))
            {
                c.Parameters.AddWithValue("@Id", idEmpleado);
                // A NULL photo or a missing row both come back as null.
                return c.ExecuteScalar() as byte[];
            }
        }

        /// <summary>
        /// La de un usuario: la suya si la tiene y, si no, la de algún Empleado ligado. Misma
        /// regla que la tabla, para que la previa se vea con la foto que la rejilla muestra.
        /// </summary>
        public static byte[] FotoUsuario(SqlConnection cnn, SqlTransaction tx, int idUsuario)
        {
            byte[] propia = null, delEmpleado = null;
            if (Existe(cnn, tx, "Usuarios", "Foto"))
                using (var c = new SqlCommand("SELECT Foto FROM dbo.Usuarios WHERE IdUsuario = @Id", cnn, tx))
                {
                    c.Parameters.AddWithValue("@Id", idUsuario);
                    propia = c.ExecuteScalar() as byte[];
                }
            // An empty array counts as no photo, so the linked employee's picture is looked up; it
            // prefers active then newest, like the grid query.
            if ((propia == null || propia.Length <= 0) && Existe(cnn, tx, "Empleados")
                && Existe(cnn, tx, "Empleados", "Foto"))
                using (var c = new SqlCommand(@"SELECT TOP 1 Foto FROM dbo.Empleados WHERE IdUsuario = @Id AND Foto IS NOT NULL
                       ORDER BY ISNULL(Activo, 1) DESC, IdEmpleado DESC", cnn, tx))
                {
                    c.Parameters.AddWithValue("@Id", idUsuario);
                    delEmpleado = c.ExecuteScalar() as byte[];
                }
            return EtiquetaFolio.FotoDeUsuario(propia, delEmpleado);
        }

        /// <summary>
        /// Guarda (o quita, con null / arreglo vacío) la foto de un empleado o un usuario. Todo
        /// va por la <see cref="SqlTransaction"/> que abrió el form y el cambio queda en la bitácora.
        /// </summary>
        public static void GuardarFoto(SqlConnection cnn, SqlTransaction tx, bool usuario, int id, byte[] foto)
        {
            string tabla = usuario ? "Usuarios" : "Empleados", clave = usuario ? "IdUsuario" : "IdEmpleado";
            // Fails before writing so the caller can tell the user to update the schema.
            if (!Existe(cnn, tx, tabla, "Foto"))
                throw new InvalidOperationException(
                    "La base todavía no tiene dónde guardar la foto (" + tabla + ".Foto, V611). "
                    + "Corra Administración → Verificar/Reparar tablas y vuelva a intentar.");

            // Null and zero-length arrays are both stored as SQL NULL, meaning the photo is
            // removed.
            byte[] datos = foto != null && foto.Length > 0 ? foto : null;
            using (var c = new SqlCommand($"UPDATE dbo.{tabla} SET Foto = @f WHERE {clave} = @id", cnn, tx))
            {
                // Size -1 declares VARBINARY(MAX), so large images are not cut to a default
                // parameter length.
                c.Parameters.Add("@f", SqlDbType.VarBinary, -1).Value = (object)datos ?? DBNull.Value;
                c.Parameters.AddWithValue("@id", id);
                // Zero affected rows means the id does not exist; throwing here stops the audit
                // entry from being written.
                if (c.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException($"No se encontró el registro {id} en {tabla}.");
            }
            // The audit entry goes through the same transaction, so it is committed or rolled back
            // together with the photo change.
            AuditLogService.LogEnTrx(cnn, tx, "Etiquetas", "Foto de credencial",
                datos == null ? "Se quitó la foto." : $"Se guardó una foto de {datos.Length:N0} bytes.",
                usuario ? "Usuario" : "Empleado", id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "Info", "FrmImpresionEtiquetas");
        }

        /// <summary>Convierte una fila en los datos de una etiqueta.</summary>
        public static EtiquetaDatos DatosPersona(DataRow r)
        {
            // Missing columns and DBNull both become empty strings, so rows from either source or
            // from Vacia convert without errors.
            string S(string c) { return r.Table.Columns.Contains(c) && r[c] != DBNull.Value ? Convert.ToString(r[c]) ?? "" : ""; }
            DateTime? F(string c) { return r.Table.Columns.Contains(c) && r[c] != DBNull.Value ? (DateTime?)Convert.ToDateTime(r[c]) : null; }

            return new EtiquetaDatos
            {
                Clave = S("Clave"),
                Nombre = S("Nombre"),
                Puesto = S("Puesto"),
                Rfc = S("RFC"),
                Curp = S("CURP"),
                Nss = S("NSS"),
                Usuario = S("Usuario"),
                Tienda = S("Tienda"),
                FechaIngreso = F("FechaIngreso")
            };
        }

        private static DataTable Vacia()
        {
            var dt = new DataTable();
            dt.Columns.Add("Id", typeof(int));
            foreach (string c in new[] { "Clave", "Nombre", "Puesto", "RFC", "CURP", "NSS" })
                dt.Columns.Add(c, typeof(string));
            dt.Columns.Add("FechaIngreso", typeof(DateTime));
            dt.Columns.Add("Usuario", typeof(string));
            dt.Columns.Add("Tienda", typeof(string));
            dt.Columns.Add("TieneFoto", typeof(bool));
            return dt;
        }
    }
}
