/*
 * Keeps accounting categories for stores in dbo.CategoriaTienda, each category's role-to-account
 * map in dbo.CategoriaTiendaCuenta, and each store's assignment in the column
 * dbo.Tiendas.IdCategoriaTienda. Readers first check that those tables or that column exist and
 * return empty, false or 0 when they do not, so a database without the module still works. Public
 * methods open their own connection. The internal overloads take a caller's connection and
 * transaction so lookups can run inside a larger write. Deleting a category removes its account
 * map and the category row in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Contabilidad;

/// <summary>
/// Categorías contables de tiendas: el catálogo + su mapa rol → cuenta.
/// </summary>
public sealed class CategoriaTienda
{
    /// <summary>
    /// Zero or less marks a category not yet saved; Guardar inserts it and returns the new id.
    /// </summary>
    public int Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public int Orden { get; set; }
    /// <summary>
    /// Listar hides inactive categories unless asked to include them.
    /// </summary>
    public bool Activo { get; set; } = true;
}

public static class CategoriaTiendaRepo
{
    /// <summary>
    /// Opens its own connection for callers outside any transaction.
    /// </summary>
    public static bool Disponible()
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        return Disponible(cnn, null);
    }

    internal static bool Disponible(SqlConnection cnn, SqlTransaction? trx)
    {
        // Both tables are required; if either is missing, the whole module counts as absent.
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID('dbo.CategoriaTienda','U') IS NULL " +
            "OR OBJECT_ID('dbo.CategoriaTiendaCuenta','U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    public static List<CategoriaTienda> Listar(bool incluirInactivas = false)
    {
        var lista = new List<CategoriaTienda>();
        using var cnn = SqlConnectionFactory.OpenNew();
        if (!Disponible(cnn, null)) return lista;

        // NULL Orden sorts as 0 and NULL Activo counts as active. The active-only filter is
        // appended only when inactive rows are not requested.
        var sql = "SELECT IdCategoriaTienda, Nombre, ISNULL(Descripcion,'') AS Descripcion, " +
                  "ISNULL(Orden,0) AS Orden, ISNULL(Activo,1) AS Activo FROM dbo.CategoriaTienda " +
                  (incluirInactivas ? "" : "WHERE ISNULL(Activo,1) = 1 ") +
                  "ORDER BY ISNULL(Orden,0), Nombre";
        // Sixty-second timeout for the read.
        using var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 60 };
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            lista.Add(new CategoriaTienda
            {
                Id          = Convert.ToInt32(rd["IdCategoriaTienda"]),
                Nombre      = rd["Nombre"]?.ToString() ?? string.Empty,
                Descripcion = rd["Descripcion"]?.ToString() ?? string.Empty,
                Orden       = Convert.ToInt32(rd["Orden"]),
                Activo      = Convert.ToBoolean(rd["Activo"]),
            });
        return lista;
    }

    public static int Guardar(CategoriaTienda c)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        // A positive id updates in place and returns that same id even if no row matched.
        if (c.Id > 0)
        {
            using var cmd = new SqlCommand(
                "UPDATE dbo.CategoriaTienda SET Nombre=@n, Descripcion=@d, Orden=@o, Activo=@a WHERE IdCategoriaTienda=@id", cnn);
            Parametros(cmd, c);
            cmd.Parameters.AddWithValue("@id", c.Id);
            cmd.ExecuteNonQuery();
            return c.Id;
        }
        // SCOPE_IDENTITY in the same batch returns the identity created by this insert.
        using var ins = new SqlCommand(
            "INSERT INTO dbo.CategoriaTienda (Nombre, Descripcion, Orden, Activo) " +
            "VALUES (@n, @d, @o, @a); SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn);
        Parametros(ins, c);
        return Convert.ToInt32(ins.ExecuteScalar() ?? 0);
    }

    private static void Parametros(SqlCommand cmd, CategoriaTienda c)
    {
        // A null name is sent as an empty string, while a null description becomes SQL NULL.
        cmd.Parameters.AddWithValue("@n", c.Nombre ?? string.Empty);
        cmd.Parameters.AddWithValue("@d", (object?)c.Descripcion ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@o", c.Orden);
        cmd.Parameters.AddWithValue("@a", c.Activo);
    }

    /// <summary>
    /// ¿Alguna tienda usa la categoría?
    /// </summary>
    public static bool EstaEnUso(int idCategoria)
    {
        // Non-positive ids never belong to a saved category.
        if (idCategoria <= 0) return false;
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            // Without the column no store can reference a category, so it is reported unused.
            if (!ColumnaTiendas(cnn, "IdCategoriaTienda")) return false;

            using var cmd = new SqlCommand(
                "SELECT COUNT(*) FROM dbo.Tiendas WHERE IdCategoriaTienda = @id", cnn);
            cmd.Parameters.AddWithValue("@id", idCategoria);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
        }
        catch (Exception ex)
        {
            // Mejor pedir confirmación de más que borrar en silencio.
            AppLogger.Debug($"[CategoriaTiendaRepo.EstaEnUso] {ex.Message}");
            return true;
        }
    }

    public static void Borrar(int idCategoria)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        try
        {
            // The account map rows are deleted before the category row. Both deletes share one
            // transaction, so a failure keeps both.
            using (var d = new SqlCommand(
                "DELETE FROM dbo.CategoriaTiendaCuenta WHERE IdCategoriaTienda=@id", cnn, trx))
            { d.Parameters.AddWithValue("@id", idCategoria); d.ExecuteNonQuery(); }
            using (var d = new SqlCommand(
                "DELETE FROM dbo.CategoriaTienda WHERE IdCategoriaTienda=@id", cnn, trx))
            { d.Parameters.AddWithValue("@id", idCategoria); d.ExecuteNonQuery(); }
            trx.Commit();
        }
        catch { trx.Rollback(); throw; }
    }

    // ── Cuentas por rol ──────────────────────────────────────────────────────
    public static List<CuentaDeCategoria> Cuentas(int idCategoria)
    {
        var lista = new List<CuentaDeCategoria>();
        // Non-positive ids return an empty list without opening a connection.
        if (idCategoria <= 0) return lista;
        using var cnn = SqlConnectionFactory.OpenNew();
        lista.AddRange(Cuentas(cnn, null, idCategoria));
        return lista;
    }

    internal static List<CuentaDeCategoria> Cuentas(SqlConnection cnn, SqlTransaction? trx, int idCategoria)
    {
        var lista = new List<CuentaDeCategoria>();
        if (idCategoria <= 0 || !Disponible(cnn, trx)) return lista;
        using var cmd = new SqlCommand(
            "SELECT Rol, Codigo FROM dbo.CategoriaTiendaCuenta WHERE IdCategoriaTienda=@id ORDER BY IdCategoriaTiendaCuenta", cnn, trx);
        cmd.CommandTimeout = 60;
        cmd.Parameters.AddWithValue("@id", idCategoria);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            lista.Add(new CuentaDeCategoria(rd["Rol"]?.ToString() ?? string.Empty,
                                            rd["Codigo"]?.ToString() ?? string.Empty));
        return lista;
    }

    public static void GuardarCuenta(int idCategoria, string rol, string codigo)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        // Upsert keyed on category plus role, so saving a role twice replaces its code instead of
        // adding a row.
        using var cmd = new SqlCommand(
            @"IF EXISTS (SELECT 1 FROM dbo.CategoriaTiendaCuenta WHERE IdCategoriaTienda=@id AND Rol=@r)
                      UPDATE dbo.CategoriaTiendaCuenta SET Codigo=@c WHERE IdCategoriaTienda=@id AND Rol=@r;
                  ELSE
                      INSERT INTO dbo.CategoriaTiendaCuenta (IdCategoriaTienda, Rol, Codigo)
                      VALUES (@id, @r, @c);", cnn);
        cmd.Parameters.AddWithValue("@id", idCategoria);
        // Role and code are trimmed, so " IVA " and "IVA" address the same row.
        cmd.Parameters.AddWithValue("@r", (rol ?? string.Empty).Trim());
        cmd.Parameters.AddWithValue("@c", (codigo ?? string.Empty).Trim());
        cmd.ExecuteNonQuery();
    }

    public static void BorrarCuenta(int idCategoria, string rol)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(
            "DELETE FROM dbo.CategoriaTiendaCuenta WHERE IdCategoriaTienda=@id AND Rol=@r", cnn);
        cmd.Parameters.AddWithValue("@id", idCategoria);
        // Trimmed the same way as in GuardarCuenta so deletes find rows saved there.
        cmd.Parameters.AddWithValue("@r", (rol ?? string.Empty).Trim());
        cmd.ExecuteNonQuery();
    }

    // ── Asignación tienda → categoría ────────────────────────────────────────

    /// <summary>
    /// Categoría de una tienda; 0 cuando no trae.
    /// </summary>
    public static int CategoriaDeTienda(int idTienda)
        => CategoriaDeTienda(null, null, idTienda);

    /// <param name="cnnDada">Si viene (con su trx), lee dentro de SU
    /// conexión en lugar de abrir una nueva.</param>
    internal static int CategoriaDeTienda(SqlConnection? cnnDada, SqlTransaction? trx, int idTienda)
    {
        // Non-positive store ids mean no category, without touching the database.
        if (idTienda <= 0) return 0;
        SqlConnection? propia = null;
        try
        {
            // A connection is opened only when none is given. propia remembers it so finally
            // disposes only that one and leaves the caller's open.
            var cnn = cnnDada ?? (propia = SqlConnectionFactory.OpenNew());
            // trx is passed because a command on a connection with an open transaction must join
            // it.
            if (!ColumnaTiendas(cnn, "IdCategoriaTienda", trx)) return 0;   // degrada a 0
            using var cmd = new SqlCommand(
                "SELECT ISNULL(IdCategoriaTienda, 0) FROM dbo.Tiendas WHERE IdTienda=@id", cnn, trx);
            cmd.Parameters.AddWithValue("@id", idTienda);
            // A store without a category reads 0 through ISNULL, and a missing store gives null,
            // which also becomes 0.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"[CategoriaTiendaRepo.CategoriaDeTienda] {ex.Message}");
            // Unlike EstaEnUso, a read error here is rethrown with context, since without the
            // category the posting accounts are unknown.
            throw new InvalidOperationException(
                $"No se pudo leer la categoría contable de la tienda {idTienda}, así que no se sabe con qué cuentas " +
                $"se asienta: {ex.Message}", ex);
        }
        finally { propia?.Dispose(); }
    }

    public static void AsignarCategoria(int idTienda, int idCategoria)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        // Without the column the assignment is skipped without error.
        if (!ColumnaTiendas(cnn, "IdCategoriaTienda")) return;   // ≡ módulo no instalado
        using var cmd = new SqlCommand(
            "UPDATE dbo.Tiendas SET IdCategoriaTienda = @cat WHERE IdTienda = @id", cnn);
        // A category id of zero or less clears the assignment to NULL.
        cmd.Parameters.AddWithValue("@cat", idCategoria > 0 ? (object)idCategoria : DBNull.Value);
        cmd.Parameters.AddWithValue("@id", idTienda);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Tiendas activas con su categoría, para la pantalla.</summary>
    public static DataTable Tiendas()
    {
        var tabla = new DataTable();
        using var cnn = SqlConnectionFactory.OpenNew();
        // When the column is missing, a constant 0 and a typed NULL name keep the same result
        // columns for the screen.
        var colCat = ColumnaTiendas(cnn, "IdCategoriaTienda") ? "ISNULL(t.IdCategoriaTienda,0)" : "0";
        // TOP 1 guarantees a single scalar for the subquery; stores without a category get a NULL
        // name.
        var catNombre = Disponible(cnn, null) && ColumnaTiendas(cnn, "IdCategoriaTienda")
            ? "(SELECT TOP 1 c.Nombre FROM dbo.CategoriaTienda c WHERE c.IdCategoriaTienda = t.IdCategoriaTienda)"
            : "CAST(NULL AS NVARCHAR(80))";
        using var da = new SqlDataAdapter(
            $"SELECT t.IdTienda, ISNULL(t.Clave,'') AS Clave, t.Nombre, {colCat} AS IdCategoriaTienda, {catNombre} AS Categoria " +
            "FROM dbo.Tiendas t WHERE ISNULL(t.Activo,1)=1 ORDER BY t.Nombre", cnn);
        da.Fill(tabla);
        return tabla;
    }

    private static bool ColumnaTiendas(SqlConnection cnn, string columna, SqlTransaction? trx = null)
    {
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH('dbo.Tiendas', @c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
        cmd.Parameters.AddWithValue("@c", columna);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }
}
