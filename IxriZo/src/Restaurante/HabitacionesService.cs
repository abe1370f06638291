/*
 * Manages hotel rooms and guest stays in SQL Server: the room catalog, the list of free rooms,
 * creating, editing and activating rooms, and opening, looking up and closing stays. Each method
 * opens its own connection through Abrir, except ResolverParaCargo, which reuses the connection of
 * a transaction it is given. When dbo.Habitaciones has an IdTienda column, room reads keep rooms
 * of Program.IdTienda plus those with NULL store, and new rooms are stamped with that store. A
 * stay's Status moves from 'Abierta' to 'Cerrada', and AbrirEstancia allows at most one open stay
 * per room. Balances come from the client's current balance in MovimientosClientesService.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;

namespace IxriZo.Restaurante;

public static class HabitacionesService
{
    /// <summary>
    /// Returns a connection that is already open; each caller owns it and disposes it with using.
    /// </summary>
    private static SqlConnection Abrir()
    {
        // The connection string is read on every call, so a change of the active string applies
        // from the next call on.
        SqlConnection conn = new(IxriZo.Sincronizacion.ConexionRouter.CadenaActiva());
        conn.Open();
        return conn;
    }

    /// <summary>Nombre de un cliente por Id; vacío si no existe.</summary>
    public static string ObtenerNombreCliente(int idCliente)
    {
        using SqlConnection conn = Abrir();
        using SqlCommand cmd = new("SELECT Nombre FROM dbo.Clientes WHERE IdCliente = @id", conn);
        cmd.Parameters.AddWithValue("@id", idCliente);
        // No matching row gives null and a NULL name gives DBNull; both end up as "".
        return cmd.ExecuteScalar()?.ToString() ?? "";
    }

    /// <summary>
    /// Restricción de sucursal usando las columnas EXISTENTES (base compartida):
    /// ve las Habitaciones de su tienda y las generales (NULL). Tolerante.
    /// Retorna el fragmento SQL; el parámetro @tienda lo agrega quien llama.
    /// </summary>
    private static string FiltroTienda(SqlConnection cnn, string alias)
    {
        // Without the column the fragment is empty and uses no @tienda, so callers repeat
        // ColExiste to decide whether to add that parameter.
        if (!ColExiste(cnn, "Habitaciones", "IdTienda")) return "";
        // For alias "h" this yields " AND (h.IdTienda = @tienda OR h.IdTienda IS NULL)"; the alias
        // is pasted into the SQL text, so only fixed aliases may be passed.
        return $" AND ({alias}.IdTienda = @tienda OR {alias}.IdTienda IS NULL)";
    }

    private static bool ColExiste(SqlConnection cnn, string tabla, string col)
    {
        using SqlCommand c = new("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
        // COL_LENGTH gets "dbo.Habitaciones" and returns NULL when the table or the column is
        // missing, which maps to false.
        c.Parameters.AddWithValue("@t", "dbo." + tabla);
        c.Parameters.AddWithValue("@c", col);
        return Convert.ToInt32(c.ExecuteScalar()) == 1;
    }

    /// <summary>
    /// Lists active and inactive rooms; WHERE 1=1 lets the store fragment begin with AND, and a
    /// NULL Descripcion becomes ''.
    /// </summary>
    public static DataTable ObtenerCatalogo()
    {
        DataTable dt = new();
        using SqlConnection conn = Abrir();
        using SqlCommand cmd = new("SELECT IdHabitacion, Numero, ISNULL(Descripcion,'') AS Descripcion, Activo FROM dbo.Habitaciones WHERE 1=1"
            + FiltroTienda(conn, "Habitaciones") + " ORDER BY Numero", conn);
        // This second check must match the one in FiltroTienda so @tienda is added exactly when
        // the SQL refers to it.
        if (ColExiste(conn, "Habitaciones", "IdTienda"))
            cmd.Parameters.AddWithValue("@tienda", Program.IdTienda);
        new SqlDataAdapter(cmd).Fill(dt);
        return dt;
    }

    /// <summary>Habitaciones activas sin estancia abierta y de su tienda/generales, para abrir una.</summary>
    public static DataTable ObtenerLibres()
    {
        // A room is free when it is active and has no stay with Status 'Abierta'; closed stays
        // never block it.
        DataTable dt = new();
        using SqlConnection conn = Abrir();
        using SqlCommand cmd = new(@"
SELECT h.IdHabitacion, h.Numero
FROM   dbo.Habitaciones h
WHERE  h.Activo = 1" + FiltroTienda(conn, "h") + @"
  AND  NOT EXISTS (SELECT 1 FROM dbo.EstanciasHabitacion e WHERE e.IdHabitacion = h.IdHabitacion AND e.Status = 'Abierta')
ORDER  BY h.Numero", conn);
        if (ColExiste(conn, "Habitaciones", "IdTienda"))
            cmd.Parameters.AddWithValue("@tienda", Program.IdTienda);
        new SqlDataAdapter(cmd).Fill(dt);
        return dt;
    }

    /// <summary>Crea (idHabitacion nulo) o edita (con id) una habitación.</summary>
    public static void GuardarHabitacion(int? idHabitacion, string numero, string descripcion)
    {
        // Null becomes empty and is rejected; the trimmed number is what gets saved and shown in
        // the duplicate message.
        numero = (numero ?? "").Trim();
        if (numero.Length == 0)
            throw new ArgumentException("El número de habitación no puede estar vacío.", nameof(numero));
        using SqlConnection conn = Abrir();
        try
        {
            // Editing changes only Numero and Descripcion; IdTienda and Activo stay as they were,
            // and an unknown id updates no row without error.
            if (idHabitacion.HasValue)
            {
                using SqlCommand u = new("UPDATE dbo.Habitaciones SET Numero=@n, Descripcion=@d WHERE IdHabitacion=@id", conn);
                u.Parameters.AddWithValue("@n", numero);
                // A blank or whitespace description is stored as NULL.
                u.Parameters.AddWithValue("@d", string.IsNullOrWhiteSpace(descripcion) ? (object)DBNull.Value : descripcion);
                u.Parameters.AddWithValue("@id", idHabitacion.Value);
                u.ExecuteNonQuery();
            }
            else
            {
                // La habitación pertenece a la tienda del equipo (si la columna existe; tolerante).
                bool conTienda = ColExiste(conn, "Habitaciones", "IdTienda");
                // The column and value pieces are added together so both lists stay aligned, e.g.
                // "(Numero, Descripcion, Activo, IdTienda) VALUES (@n, @d, 1, @t)".
                string colT = conTienda ? ", IdTienda" : "";
                string valT = conTienda ? ", @t" : "";
                using SqlCommand i = new($"INSERT INTO dbo.Habitaciones (Numero, Descripcion, Activo{colT}) VALUES (@n, @d, 1{valT})", conn);
                i.Parameters.AddWithValue("@n", numero);
                i.Parameters.AddWithValue("@d", string.IsNullOrWhiteSpace(descripcion) ? (object)DBNull.Value : descripcion);
                if (conTienda) i.Parameters.AddWithValue("@t", Program.IdTienda);
                i.ExecuteNonQuery();
            }
        }
        catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
        {
            // Errors 2601 and 2627 are SQL Server duplicate-key violations on a unique index or
            // constraint; any other SQL error passes through unchanged.
            throw new InvalidOperationException("Ya existe la habitación '" + numero + "'.");
        }
    }

    /// <summary>
    /// Inactive rooms drop out of ObtenerLibres but remain in the catalog; open stays of the room
    /// are not checked.
    /// </summary>
    public static void ActivarHabitacion(int idHabitacion, bool activo)
    {
        using SqlConnection conn = Abrir();
        using SqlCommand cmd = new("UPDATE dbo.Habitaciones SET Activo=@a WHERE IdHabitacion=@id", conn);
        cmd.Parameters.AddWithValue("@a", activo);
        cmd.Parameters.AddWithValue("@id", idHabitacion);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Estancias abiertas con su saldo para estado de cuenta.</summary>
    public static List<EstanciaAbierta> ObtenerEstanciasAbiertas()
    {
        List<EstanciaAbierta> lista = new();
        using SqlConnection conn = Abrir();
        using SqlCommand cmd = new(@"
SELECT e.IdEstancia, e.IdHabitacion, h.Numero, e.IdCliente, e.NombreHuesped, e.FechaEntrada
FROM   dbo.EstanciasHabitacion e
INNER JOIN dbo.Habitaciones h ON h.IdHabitacion = e.IdHabitacion
WHERE  e.Status = 'Abierta'" + FiltroTienda(conn, "h") + @"
ORDER  BY h.Numero", conn);
        if (ColExiste(conn, "Habitaciones", "IdTienda"))
            cmd.Parameters.AddWithValue("@tienda", Program.IdTienda);
        using var rd = cmd.ExecuteReader();
        // Rows are collected first, then one balance lookup runs per row; a client holding two
        // open stays is looked up twice and both show the same balance.
        var filas = new List<(int IdEstancia, int IdHab, string Num, int IdCl, string Nom, DateTime F)>();
        while (rd.Read())
            filas.Add((Convert.ToInt32(rd["IdEstancia"]), Convert.ToInt32(rd["IdHabitacion"]),
                rd["Numero"]?.ToString() ?? "", Convert.ToInt32(rd["IdCliente"]),
                rd["NombreHuesped"]?.ToString() ?? "", Convert.ToDateTime(rd["FechaEntrada"])));
        foreach (var f in filas)
        {
            // This is the client's whole current balance, not an amount tied to this stay.
            decimal saldo = IxriZo.Clientes.MovimientosClientesService.ObtenerSaldoActual(f.IdCl);
            lista.Add(new EstanciaAbierta(f.IdEstancia, f.IdHab, f.Num, f.IdCl, f.Nom, f.F, saldo));
        }
        return lista;
    }

    /// <summary>Abre una estancia. Lanza si ya hay una abierta para esa habitación.</summary>
    public static int AbrirEstancia(int idHabitacion, int idCliente, string? nombreHuesped, DateTime? fechaSalidaEstimada, int idUsuario)
    {
        using SqlConnection conn = Abrir();
        using SqlTransaction trx = conn.BeginTransaction();
        try
        {
            // UPDLOCK with HOLDLOCK keeps a range lock on the room's open stays until commit, so a
            // concurrent call for the same room waits here and then counts the newly inserted row.
            using (SqlCommand chk = new("SELECT COUNT(*) FROM dbo.EstanciasHabitacion WITH (UPDLOCK, HOLDLOCK) WHERE IdHabitacion=@h AND Status='Abierta'", conn, trx))
            {
                chk.Parameters.AddWithValue("@h", idHabitacion);
                // Throwing here lands in the catch below, which rolls back and rethrows.
                if (Convert.ToInt32(chk.ExecuteScalar()) > 0)
                    throw new InvalidOperationException("Esta habitación ya tiene una estancia abierta.");
            }

            int idEstancia;
            // OUTPUT INSERTED.IdEstancia returns the generated id as the scalar result.
            using (SqlCommand ins = new(@"
INSERT INTO dbo.EstanciasHabitacion (IdHabitacion, IdCliente, NombreHuesped, FechaSalidaEstimada, IdUsuario)
OUTPUT INSERTED.IdEstancia
VALUES (@h, @c, @n, @fse, @u)", conn, trx))
            {
                ins.Parameters.AddWithValue("@h", idHabitacion);
                ins.Parameters.AddWithValue("@c", idCliente);
                // A null guest name or estimated departure is stored as NULL.
                ins.Parameters.AddWithValue("@n", (object?)nombreHuesped ?? DBNull.Value);
                ins.Parameters.AddWithValue("@fse", (object?)fechaSalidaEstimada ?? DBNull.Value);
                ins.Parameters.AddWithValue("@u", idUsuario);
                idEstancia = Convert.ToInt32(ins.ExecuteScalar());
            }
            // Committing releases the lock taken by the check.
            trx.Commit();
            return idEstancia;
        }
        catch { trx.Rollback(); throw; }
    }

    /// <summary>Función de cuenta para el cargo: estancia abierta → (IdCliente titular, "Hab 101").</summary>
    public static (int IdCliente, string Habitacion)? ResolverParaCargo(int idEstancia, SqlTransaction? trx)
    {
        // With a transaction its connection is used and left open for the caller; otherwise a new
        // one is opened and disposed in finally.
        SqlConnection cnn = trx?.Connection ?? Abrir();
        try
        {
            using SqlCommand cmd = new(@"
SELECT e.IdCliente, h.Numero
FROM   dbo.EstanciasHabitacion e
INNER JOIN dbo.Habitaciones h ON h.IdHabitacion = e.IdHabitacion
WHERE  e.IdEstancia = @id AND e.Status = 'Abierta'", cnn, trx);
            cmd.Parameters.AddWithValue("@id", idEstancia);
            using var rd = cmd.ExecuteReader();
            // Null when the stay does not exist or is no longer open, so a closed stay cannot be
            // resolved for a charge.
            if (!rd.Read()) return null;
            // Returns Numero as stored in the table.
            return (Convert.ToInt32(rd["IdCliente"]), rd["Numero"]?.ToString() ?? "");
        }
        finally { if (trx is null) cnn.Dispose(); }
    }

    /// <summary>Detalle de una estancia abierta (titular + saldo) para el modal de cierre.</summary>
    public static (int IdCliente, string Huesped, string Habitacion, decimal Saldo)? ObtenerEstancia(int idEstancia)
    {
        using SqlConnection conn = Abrir();
        using SqlCommand cmd = new(@"
SELECT e.IdCliente, e.NombreHuesped, h.Numero
FROM   dbo.EstanciasHabitacion e
INNER JOIN dbo.Habitaciones h ON h.IdHabitacion = e.IdHabitacion
WHERE  e.IdEstancia = @id AND e.Status = 'Abierta'", conn);
        cmd.Parameters.AddWithValue("@id", idEstancia);
        using var rd = cmd.ExecuteReader();
        if (!rd.Read()) return null;
        int idCliente = Convert.ToInt32(rd["IdCliente"]);
        string huesped = rd["NombreHuesped"]?.ToString() ?? "";
        string numero = rd["Numero"]?.ToString() ?? "";
        // The reader is closed before the balance lookup.
        rd.Close();
        decimal saldo = IxriZo.Clientes.MovimientosClientesService.ObtenerSaldoActual(idCliente);
        return (idCliente, huesped, numero, saldo);
    }

    /// <summary>
    /// Closing does not look at the client's balance.
    /// </summary>
    public static void CerrarEstancia(int idEstancia)
    {
        using SqlConnection conn = Abrir();
        using SqlCommand cmd = new(@"UPDATE dbo.EstanciasHabitacion SET Status='Cerrada', FechaSalida=" + IxriZo.Configuracion.HorarioSistema.SqlAhora() + " WHERE IdEstancia=@id AND Status='Abierta'", conn);
        cmd.Parameters.AddWithValue("@id", idEstancia);
        // The Status='Abierta' condition lets a stay close only once; zero affected rows means it
        // is missing or already closed. FechaSalida comes from the SQL text returned by SqlAhora.
        if (cmd.ExecuteNonQuery() == 0)
            throw new InvalidOperationException("La estancia ya estaba cerrada o no existe.");
    }
}
