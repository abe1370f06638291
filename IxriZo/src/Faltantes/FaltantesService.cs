/*
 * Records items a customer asked for that the store did not have, in dbo.Faltantes, with catalog
 * tables for reasons and statuses. FaltanteCaptura carries the captured data into Registrar.
 * Registrar validates it, turns missing or non-positive ids into NULL, takes the starting status
 * from EstatusInicial and returns the new identity in a FaltanteResultado. CambiarEstatus moves
 * existing rows to another status and stamps time and user when EsAtendido says that status counts
 * as attended. All four catalog reads go through Consultar, which logs errors and returns an empty
 * table instead of throwing.
 */
using System.Data;
using IxriZo.Configuracion;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Faltantes
{
    /// <summary>
    /// Qué falta en la tienda: lo que un cliente pidió y no había.
    ///
    /// Es un módulo que la tienda puede no tener encendido todavía: si las tablas no existen
    /// las consultas de catálogos responden vacías sin tirar el programa. El estatus es un
    /// catálogo (FaltantesEstatus), no un SET: el admin puede añadir estatus sin tocar código.
    /// </summary>
    public sealed class FaltanteCaptura
    {
        /// <summary>
        /// Null cuando lo que falta NO está en el catálogo (la tienda solo lo maneja con una
        /// descripción libre, y no quiere darlo de alta). La descripción libre es entonces el
        /// dato.
        /// </summary>
        public int? IdArticulo { get; init; }
        /// <summary>
        /// Registrar trims this and treats whitespace-only as empty. It stores at most 200
        /// characters.
        /// </summary>
        public string DescripcionLibre { get; init; } = string.Empty;
        /// <summary>
        /// Defaults to 1. Registrar rejects zero or negative values and rounds the rest with
        /// CantidadInventario.Redondear.
        /// </summary>
        public decimal Cantidad { get; init; } = 1m;
        /// <summary>
        /// For this and the next two ids, Registrar stores NULL for null and for any value of 0 or
        /// less.
        /// </summary>
        public int? IdCliente { get; init; }
        public int? IdProveedorSugerido { get; init; }
        public int? IdMotivoFaltante { get; init; }
        /// <summary>
        /// Blank notes become NULL. Others are trimmed and cut to 300 characters.
        /// </summary>
        public string Nota { get; init; } = string.Empty;
    }

    public sealed class FaltanteResultado
    {
        /// <summary>
        /// Comes from SCOPE_IDENTITY right after the insert.
        /// </summary>
        public int IdFaltante { get; init; }
        /// <summary>
        /// The trimmed description before the 200-character cut; empty when only a catalog article
        /// was chosen.
        /// </summary>
        public string Descripcion { get; init; } = string.Empty;
    }

    internal static class FaltantesService
    {
        /// <summary>
        /// Used by EstatusInicial when no usable status row exists or the query fails.
        /// </summary>
        public const int EstatusPendientePorOmision = 1;

        internal static ResultadoSonda SondearEsquema()
        {
            // Yields 1 only when all three tables exist, so one missing catalog table makes the
            // module count as unavailable.
            return SondaEsquema.Preguntar("FaltantesService",
                @"SELECT CASE WHEN OBJECT_ID(N'dbo.Faltantes','U') IS NOT NULL         AND OBJECT_ID(N'dbo.FaltantesMotivo','U') IS NOT NULL         AND OBJECT_ID(N'dbo.FaltantesEstatus','U') IS NOT NULL THEN 1 ELSE 0 END");
        }

        public static bool EsquemaDisponible() => SondearEsquema().Disponible;

        /// <summary>
        /// The filter counts a NULL Activo as active. The SQL is built only from fixed text, never
        /// from caller input.
        /// </summary>
        public static DataTable ObtenerMotivos(bool soloActivos = true) => Consultar(@"
SELECT IdMotivoFaltante, Nombre, Orden, Activo
FROM dbo.FaltantesMotivo
" + (soloActivos ? "WHERE ISNULL(Activo,1) = 1" : "") + @"
ORDER BY Orden, Nombre", "motivos");

        public static DataTable ObtenerEstatus(bool soloActivos = true) => Consultar(@"
SELECT IdEstatusFaltante, Nombre, Orden, EsFinal, EsAtendido, EsDescartado, Activo
FROM dbo.FaltantesEstatus
" + (soloActivos ? "WHERE ISNULL(Activo,1) = 1" : "") + @"
ORDER BY Orden, Nombre", "estatus");

        public static DataTable ObtenerProveedores() => Consultar(@"
SELECT IdProveedor, ISNULL(Nombre, N'') AS Nombre
FROM dbo.Proveedores
ORDER BY Nombre", "proveedores");

        public static DataTable ObtenerClientes() => Consultar(@"
SELECT IdCliente, ISNULL(Nombre, N'') AS Nombre
FROM dbo.Clientes
ORDER BY Nombre", "clientes");

        /// <summary>
        /// Picks the active, non-final status with the lowest Orden, with ties broken by id. NULL
        /// Activo counts as active and NULL EsFinal as not final. An empty result or any error
        /// falls back to 1.
        /// </summary>
        public static int EstatusInicial()
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("EstatusInicial");
                using var cmd = new SqlCommand(@"
SELECT TOP 1 IdEstatusFaltante
FROM dbo.FaltantesEstatus
WHERE ISNULL(Activo,1) = 1 AND ISNULL(EsFinal,0) = 0
ORDER BY Orden, IdEstatusFaltante", cn);
                object? o = cmd.ExecuteScalar();
                if (o != null && o != DBNull.Value) return Convert.ToInt32(o);
            }
            catch (Exception ex) { AppLogger.Debug("[FaltantesService] EstatusInicial: " + ex.Message); }
            return EstatusPendientePorOmision;
        }

        public static FaltanteResultado Registrar(FaltanteCaptura f)
        {
            if (f == null) throw new ArgumentNullException(nameof(f));
            string desc = (f.DescripcionLibre ?? string.Empty).Trim();
            // The pattern is false for null and for 0 or negatives, so IdArticulo = 0 behaves as
            // "no article".
            bool hayArt = f.IdArticulo is > 0;

            // Example: IdArticulo null and DescripcionLibre "   " trims to "" and throws.
            // IdArticulo 0 with "cable usb" is accepted and stores a NULL article.
            if (!hayArt && desc.Length == 0)
                throw new InvalidOperationException(
                    "Escriba qué le pidieron: elija el artículo del catálogo o teclee la descripción. " +
                    "Si la tienda no lo maneja, la descripción es justo el dato que hace falta.");
            if (f.Cantidad <= 0)
                throw new InvalidOperationException("La cantidad pedida tiene que ser mayor que cero.");

            // Store, register and user come from program-wide state at the moment of the call, not
            // from the capture.
            int idTienda = Program.IdTienda;
            int? idCaja = Program.IdCaja;
            int? idUsu = Program.UsuarioActual?.IdUsuario;
            DateTime ahora = HorarioSistema.Ahora();

            using var cn = SqlConnectionFactory.OpenNew("Registrar");
            using var cmd = new SqlCommand(@"
INSERT INTO dbo.Faltantes
    (Fecha, IdTienda, IdCaja, IdUsuario, IdArticulo, DescripcionLibre, Cantidad,
     IdCliente, IdProveedorSugerido, IdMotivoFaltante, IdEstatusFaltante, Nota, Activo)
VALUES
    (@Fecha, @IdTienda, @IdCaja, @IdUsuario, @IdArticulo, @Descripcion, @Cantidad,
     @IdCliente, @IdProveedor, @IdMotivo, @IdEstatus, @Nota, 1);
SELECT SCOPE_IDENTITY();", cn);

            cmd.Parameters.AddWithValue("@Fecha", ahora);
            cmd.Parameters.AddWithValue("@IdTienda", idTienda > 0 ? idTienda : DBNull.Value);
            cmd.Parameters.AddWithValue("@IdCaja", idCaja.HasValue && idCaja.Value > 0 ? idCaja.Value : DBNull.Value);
            // Unlike the other ids, a user id of 0 is stored as is; only a missing user becomes
            // NULL.
            cmd.Parameters.AddWithValue("@IdUsuario", idUsu.HasValue ? idUsu.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@IdArticulo", hayArt ? f.IdArticulo!.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@Descripcion", desc.Length > 0 ? Recortar(desc, 200) : DBNull.Value);
            cmd.Parameters.AddWithValue("@Cantidad", CantidadInventario.Redondear(f.Cantidad));
            cmd.Parameters.AddWithValue("@IdCliente",
                f.IdCliente.HasValue && f.IdCliente.Value > 0 ? f.IdCliente.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@IdProveedor",
                f.IdProveedorSugerido.HasValue && f.IdProveedorSugerido.Value > 0
                    ? f.IdProveedorSugerido.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@IdMotivo",
                f.IdMotivoFaltante.HasValue && f.IdMotivoFaltante.Value > 0
                    ? f.IdMotivoFaltante.Value : DBNull.Value);
            // EstatusInicial opens its own connection, so the status is read outside this insert.
            cmd.Parameters.AddWithValue("@IdEstatus", EstatusInicial());
            cmd.Parameters.AddWithValue("@Nota",
                string.IsNullOrWhiteSpace(f.Nota) ? DBNull.Value : (object)Recortar(f.Nota.Trim(), 300));

            // SCOPE_IDENTITY returns a decimal, so it is converted to int here.
            int id = Convert.ToInt32(cmd.ExecuteScalar());
            return new FaltanteResultado { IdFaltante = id, Descripcion = desc };
        }

        /// <summary>
        /// Pasa faltantes a otro estatus. El estatus es un catálogo que la tienda puede
        /// personalizar: si el elegido marca EsAtendido se anota quién y cuándo lo resolvió.
        /// </summary>
        public static int CambiarEstatus(IReadOnlyList<int> ids, int idEstatus)
        {
            // Invalid input returns 0 without opening a connection.
            if (ids == null || ids.Count == 0 || idEstatus <= 0) return 0;
            // Looked up once for the whole batch. A lookup failure gives false, so attention
            // fields stay unchanged.
            bool atendido = EsAtendido(idEstatus);
            int? idUsu = Program.UsuarioActual?.IdUsuario;
            DateTime ahora = HorarioSistema.Ahora();
            int afectados = 0;

            using var cn = SqlConnectionFactory.OpenNew("CambiarEstatus");
            foreach (int id in ids)
            {
                // Runs one UPDATE per id on the shared connection with no transaction. An
                // exception midway leaves the earlier rows already changed.
                using var cmd = new SqlCommand(@"
UPDATE dbo.Faltantes
   SET IdEstatusFaltante = @e,
       FechaAtencion     = CASE WHEN @atendido = 1 THEN @ahora ELSE FechaAtencion END,
       IdUsuarioAtiende  = CASE WHEN @atendido = 1 THEN @usr   ELSE IdUsuarioAtiende END
 WHERE IdFaltante = @id", cn);
                cmd.Parameters.AddWithValue("@e", idEstatus);
                cmd.Parameters.AddWithValue("@atendido", atendido);
                cmd.Parameters.AddWithValue("@ahora", ahora);
                cmd.Parameters.AddWithValue("@usr", idUsu == null ? (object)DBNull.Value : idUsu.Value);
                cmd.Parameters.AddWithValue("@id", id);
                // Adds the rows actually updated. An unknown id adds 0, and a repeated id is
                // counted each time.
                afectados += cmd.ExecuteNonQuery();
            }
            return afectados;
        }

        /// <summary>
        /// An unknown status returns no row, so the scalar is null and the result is false. A NULL
        /// flag also gives false.
        /// </summary>
        private static bool EsAtendido(int idEstatus)
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("EsAtendido");
                using var cmd = new SqlCommand(
                    "SELECT ISNULL(EsAtendido,0) FROM dbo.FaltantesEstatus WHERE IdEstatusFaltante = @e", cn);
                cmd.Parameters.AddWithValue("@e", idEstatus);
                object? o = cmd.ExecuteScalar();
                return o != null && o != DBNull.Value && Convert.ToBoolean(o);
            }
            catch (Exception ex) { AppLogger.Debug("[FaltantesService] EsAtendido: " + ex.Message); return false; }
        }

        /// <summary>
        /// The que argument only labels the log line. On failure the caller gets an empty
        /// DataTable, possibly with no columns at all.
        /// </summary>
        private static DataTable Consultar(string sql, string que)
        {
            var dt = new DataTable();
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("Consultar");
                using var da = new SqlDataAdapter(sql, cn);
                da.Fill(dt);
            }
            catch (Exception ex) { AppLogger.Debug("[FaltantesService] " + que + ": " + ex.Message); }
            return dt;
        }

        /// <summary>
        /// Example: a 250-character string with max 200 returns its first 200 characters. A
        /// 150-character string comes back unchanged.
        /// </summary>
        private static string Recortar(string s, int max) =>
            string.IsNullOrEmpty(s) ? string.Empty : (s.Length <= max ? s : s.Substring(0, max));
    }
}
