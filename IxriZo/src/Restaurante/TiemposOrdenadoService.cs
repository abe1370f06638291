/*
 * Manages the restaurant's catalogue of order courses stored in dbo.TiemposOrdenado. Reads go
 * through a two-minute in-memory cache, while listing, saving, deletion checks and deletion query
 * the database directly. Each change runs in its own transaction, locks the rows it checks with
 * UPDLOCK and HOLDLOCK, and clears the cache after commit so the next Catalogo call reloads.
 * Schema probes let older databases keep working: a missing table yields the default catalogue,
 * and missing reference columns count as having no references. Deletion is meant to follow
 * VerificarBorrado, which counts references outside any transaction; Eliminar then rechecks them
 * inside one.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Catalogos;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;

namespace IxriZo.Restaurante;

/// <summary>Acceso a <c>dbo.TiemposOrdenado</c>: el catálogo de tiempos que aparecen como boton en la comanda.</summary>
public static class TiemposOrdenadoService
{

    /// <summary>
    /// Last catalogue read from the table. It is null until the first successful read or after
    /// Invalidar, which forces the next Catalogo call to query again.
    /// </summary>
    private static IxriZo.Core.Restaurante.CatalogoTiempos? _cache = null;
    /// <summary>
    /// UTC time of the last successful read; MinValue means it has never been read.
    /// </summary>
    private static DateTime _leido = DateTime.MinValue;
    /// <summary>
    /// Guards _cache and _leido together. The database read runs outside this lock, so a slow query
    /// does not block callers that find a fresh cache.
    /// </summary>
    private static readonly object _candado = new object();
    private static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(2);

    /// <summary>Catálogo vigente, guardado en memoria durante dos minutos. Si la tabla no se puede leer, se devuelve el último catálogo leído o, si no hay, el predeterminado.</summary>
    public static IxriZo.Core.Restaurante.CatalogoTiempos Catalogo()
    {
        lock (_candado)
        {
            // A catalogue read 90 seconds ago is returned as is; at 120 seconds or more it is read
            // again.
            if (_cache is not null && DateTime.UtcNow - _leido < Vigencia) return _cache;
        }
        IxriZo.Core.Restaurante.CatalogoTiempos leido;
        // Several callers that pass the freshness check at once may each query the table, and the
        // last one to finish stores its result.
        try { leido = Leer(); }
        catch (Exception ex)
        {
            AppLogger.Warn("[TiemposOrdenado] no se pudo leer el catálogo: " + ex.Message);
            // A failed read leaves _cache and _leido untouched, so a stale catalogue keeps being
            // served and each later call retries the read.
            lock (_candado) return _cache ?? IxriZo.Core.Restaurante.CatalogoTiempos.Predeterminado;
        }
        // The timestamp is taken after the read completes, so the two minutes count from when the
        // data arrived.
        lock (_candado) { _cache = leido; _leido = DateTime.UtcNow; return leido; }
    }

    /// <summary>
    /// Clears only the catalogue and leaves _leido as is; the null check in Catalogo is what forces
    /// the reload.
    /// </summary>
    public static void Invalidar()
    {
        lock (_candado) _cache = null;
    }

    private static IxriZo.Core.Restaurante.CatalogoTiempos Leer()
    {
        using var cnn = Abrir();
        // When the table is missing on an older database, the default catalogue is returned
        // instead of an error.
        if (!ExisteTabla(cnn)) return IxriZo.Core.Restaurante.CatalogoTiempos.Predeterminado;

        var lista = new System.Collections.Generic.List<TiempoCatalogo>();
        // There is no WHERE clause, so inactive rows are loaded too, each with its Activo flag.
        using var cmd = new SqlCommand("SELECT IdTiempo, Nombre, Orden, SaleDeInmediato, Activo FROM dbo.TiemposOrdenado", cnn);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            lista.Add(new TiempoCatalogo(
                Convert.ToInt32(rd.GetValue(0)),
                Convert.ToString(rd.GetValue(1)) ?? string.Empty,
                Convert.ToInt32(rd.GetValue(2)),
                !rd.IsDBNull(3) && Convert.ToBoolean(rd.GetValue(3)),
                rd.IsDBNull(4) || Convert.ToBoolean(rd.GetValue(4))));
        return new IxriZo.Core.Restaurante.CatalogoTiempos(lista);
    }

    /// <summary>SOLO lectura: comprueba si existe la tabla del catálogo.</summary>
    internal static IxriZo.Helpers.ResultadoSonda SondearEsquema()
    {
        // Delegates to SondaEsquema with a label, the table-existence query and the connection
        // opener; only reads are issued.
        return IxriZo.Helpers.SondaEsquema.Preguntar(
            "TiemposOrdenadoService", cnn => ExisteTabla(cnn), Abrir);
    }

    /// <inheritdoc cref="SondearEsquema"/>
    public static bool EsquemaDisponible() => SondearEsquema().Disponible;

    private static bool ExisteTabla(SqlConnection cnn, SqlTransaction? tx = null)
    {
        // OBJECT_ID with type 'U' matches only user tables, so a view with the same name is not
        // counted.
        using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.TiemposOrdenado', N'U') IS NULL THEN 0 ELSE 1 END", cnn, tx);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>Todos los tiempos, no sólo los activos. La columna de los artículos puede faltar en bases viejas: entonces el conteo sale en 0.</summary>
    public static DataTable Listar()
    {
        using var cnn = Abrir();
        var dt = new DataTable();
        // Articulos.TiempoOrden may not exist, so the count subquery is spliced in only when it
        // does; otherwise a constant 0 fills the Articulos column.
        var conUso = ColumnaExiste(cnn, null, "Articulos", "TiempoOrden");
        // Rows are sorted by Orden, and IdTiempo breaks ties between equal orders.
        using var da = new SqlDataAdapter($@"
SELECT t.IdTiempo, t.Nombre, t.Orden, t.SaleDeInmediato, t.Activo,
       {(conUso ? "(SELECT COUNT(*) FROM dbo.Articulos a WHERE a.TiempoOrden = t.IdTiempo)" : "0")} AS Articulos
  FROM dbo.TiemposOrdenado t
 ORDER BY t.Orden, t.IdTiempo", cnn);
        da.Fill(dt);
        return dt;
    }

    /// <param name="idTiempo"><c>null</c> crea uno nuevo (el Id lo asigna el servidor); con valor actualiza el existente.</param>
    /// <returns>El Id con el que quedó guardado.</returns>
    public static int Guardar(int? idTiempo, string nombre, int orden, bool saleDeInmediato, bool activo)
    {
        // Null and surrounding spaces are normalised first, so "  Postre " is stored as "Postre"
        // and a blank name fails the empty check.
        nombre = (nombre ?? string.Empty).Trim();
        if (nombre.Length == 0)
            throw new InvalidOperationException("Falta el nombre del tiempo: es lo que dicen el botón, la comanda y el papel de cocina.");
        // The limit of 40 matches the NVarChar(40) parameters below, so a longer name is rejected
        // here before it reaches SQL.
        if (nombre.Length > 40)
            throw new InvalidOperationException("El nombre del tiempo admite hasta 40 caracteres.");

        using var cnn = Abrir();
        using var tx = cnn.BeginTransaction();
        try
        {
            // no puede haber dos tiempos con el mismo nombre: UPDLOCK+HOLDLOCK cierra la carrera.
            using (var chk = new SqlCommand(
                "SELECT COUNT(*) FROM dbo.TiemposOrdenado WITH (UPDLOCK, HOLDLOCK) WHERE Nombre = @n AND (@id IS NULL OR IdTiempo <> @id)", cnn, tx))
            {
                chk.Parameters.Add("@n", SqlDbType.NVarChar, 40).Value = nombre;
                // A NULL @id makes the check cover every row on insert. On update it excludes the
                // row being edited, so a course can keep its own name.
                chk.Parameters.Add("@id", SqlDbType.Int).Value = (object?)idTiempo ?? DBNull.Value;
                if (Convert.ToInt32(chk.ExecuteScalar()) > 0)
                    throw new InvalidOperationException("Ya hay un tiempo que se llama «" + nombre + "»: dos botones iguales no se distinguen en la comanda.");
            }

            // quien lo desactiva no puede ser el único activo: la comanda se quedaría sin un tiempo que ofrecer.
            if (!activo && idTiempo is int nVal)
                using (var chk = new SqlCommand(
                    "SELECT COUNT(*) FROM dbo.TiemposOrdenado WITH (UPDLOCK, HOLDLOCK) WHERE Activo = 1 AND IdTiempo <> @id", cnn, tx))
                {
                    // This check runs only when an existing row is saved with activo false;
                    // creating a course that is already inactive is not checked.
                    chk.Parameters.Add("@id", SqlDbType.Int).Value = nVal;
                    // Zero other active rows means this one is the last. For example, with course
                    // 1 active and course 2 inactive, deactivating 1 counts 0 and fails.
                    if (Convert.ToInt32(chk.ExecuteScalar()) == 0)
                        throw new InvalidOperationException("Es el único tiempo activo: la comanda se quedaría sin un tiempo que ofrecer. Active otro antes de desactivar éste.");
                }

            int id;
            if (idTiempo is int existente)
            {
                using var upd = new SqlCommand(@"
UPDATE dbo.TiemposOrdenado SET Nombre = @n, Orden = @o, SaleDeInmediato = @i, Activo = @a WHERE IdTiempo = @id", cnn, tx);
                upd.Parameters.Add("@n", SqlDbType.NVarChar, 40).Value = nombre;
                upd.Parameters.Add("@o", SqlDbType.Int).Value = orden;
                upd.Parameters.Add("@i", SqlDbType.Bit).Value = saleDeInmediato;
                upd.Parameters.Add("@a", SqlDbType.Bit).Value = activo;
                upd.Parameters.Add("@id", SqlDbType.Int).Value = existente;
                // Zero affected rows means the id disappeared between the user's edit and this
                // save; the throw rolls back the transaction.
                if (upd.ExecuteNonQuery() == 0)
                    throw new InvalidOperationException("Ese tiempo ya no existe: otra caja lo borró. Se recarga la lista.");
                id = existente;
            }
            else
            {
                // OUTPUT INSERTED.IdTiempo returns the server-generated key as the scalar result.
                using var ins = new SqlCommand(@"
INSERT INTO dbo.TiemposOrdenado (Nombre, Orden, SaleDeInmediato, Activo)
OUTPUT INSERTED.IdTiempo VALUES (@n, @o, @i, @a)", cnn, tx);
                ins.Parameters.Add("@n", SqlDbType.NVarChar, 40).Value = nombre;
                ins.Parameters.Add("@o", SqlDbType.Int).Value = orden;
                ins.Parameters.Add("@i", SqlDbType.Bit).Value = saleDeInmediato;
                ins.Parameters.Add("@a", SqlDbType.Bit).Value = activo;
                // Error 8115 is SQL Server's arithmetic overflow, reported here as the catalogue
                // having reached its limit.
                try { id = Convert.ToInt32(ins.ExecuteScalar()); }
                catch (SqlException ex) when (ex.Number == 8115)
                {
                    throw new InvalidOperationException("El catálogo de tiempos llegó a su tope de 255 altas. Reutilice un tiempo desactivado.", ex);
                }
            }
            tx.Commit();
            // The cache is cleared only after commit, so a rolled-back save leaves it intact.
            Invalidar(); // la siguiente lectura del catálogo ve el cambio al instante
            return id;
        }
        catch
        {
            // Rollback can itself throw when the server has already ended the transaction; that
            // error is swallowed so the original exception is rethrown.
            try { tx.Rollback(); } catch { /* la tx ya no está activa: la excepción importa más */ }
            throw;
        }
    }

    /// <summary>Cuenta las referencias a un tiempo para decidir si se puede borrar con seguridad.</summary>
    public static BorradoCatalogoPlan.Resultado VerificarBorrado(int idTiempo, string nombre)
    {
        // Holds one entry per reference column that exists; a table whose column is missing adds
        // nothing.
        var refs = new System.Collections.Generic.List<BorradoCatalogoPlan.Referencia>();
        // Becomes false when opening the connection or a column probe throws; refs then holds only
        // the entries collected before the failure.
        var veridico = true;
        try
        {
            using var cnn = Abrir();
            // renglones ya capturados en comandas.
            Contar(cnn, refs, "DetalleComandas", "TiempoOrden", "Platillos capturados en comandas", idTiempo);
            // artículos que tienen asignado el tiempo.
            Contar(cnn, refs, "Articulos", "TiempoOrden", "Artículos con ese tiempo asignado", idTiempo);
            // comandas que ya llamaron ese tiempo.
            Contar(cnn, refs, "MaestroComandas", "TiempoLlamado", "Comandas que ya llamaron ese tiempo", idTiempo);
        }
        catch (Exception ex) { AppLogger.Warn($"[TiemposOrdenado] verificar borrado {idTiempo}: {ex.Message}"); veridico = false; }
        // Whatever was collected, even if partial, is passed to BorradoCatalogoPlan.Decidir
        // together with veridico.
        return BorradoCatalogoPlan.Decidir(refs, veridico, true, nombre);
    }

    private static void Contar(SqlConnection cnn, System.Collections.Generic.List<BorradoCatalogoPlan.Referencia> refs, string tabla, string columna, string etiqueta, int idTiempo)
    {
        if (!ColumnaExiste(cnn, null, tabla, columna)) return; // base vieja: sin columna no hay referencia posible
        var r = new BorradoCatalogoPlan.Referencia { Tabla = tabla, Columna = columna, Etiqueta = etiqueta };
        try
        {
            using var cmd = new SqlCommand(
                $"SELECT COUNT(*) FROM (SELECT TOP ({1000}) 1 AS x FROM dbo.[{tabla}] WHERE [{columna}] = @id) q", cnn);
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = idTiempo;
            cmd.CommandTimeout = 30;
            r.Filas = Convert.ToInt64(cmd.ExecuteScalar());
            // For example, 1000 matches report Filas 1000 with Truncado true, while 999 is an
            // exact count.
            r.Truncado = r.Filas >= 1000;
        }
        catch (Exception ex) { AppLogger.Warn($"[TiemposOrdenado] contar {tabla}.{columna}: {ex.Message}"); r.Verificada = false; }
        refs.Add(r);
    }

    /// <summary>Reconfirmado dentro de la transacción: entre que el operador confirma y se borra, otra caja puede estar usando el tiempo.</summary>
    public static void Eliminar(int idTiempo)
    {
        using var cnn = Abrir();
        using var tx = cnn.BeginTransaction();
        try
        {
            // A single existing reference in any of the three columns blocks the delete; columns
            // absent on older databases are skipped, as in Contar.
            foreach (var (tabla, columna) in new[] { ("DetalleComandas", "TiempoOrden"), ("Articulos", "TiempoOrden"), ("MaestroComandas", "TiempoLlamado") })
                if (ColumnaExiste(cnn, tx, tabla, columna))
                    using (var chk = new SqlCommand($"SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.[{tabla}] WHERE [{columna}] = @id) THEN 1 ELSE 0 END", cnn, tx))
                    {
                        chk.Parameters.Add("@id", SqlDbType.Int).Value = idTiempo;
                        if (Convert.ToInt32(chk.ExecuteScalar()) == 1)
                            throw new InvalidOperationException("No se eliminó: el tiempo se acaba de usar en otra caja. Se puede desactivar.");
                    }

            // Counts the other active rows whether or not this one is active, so a delete needs at
            // least one other active course to remain.
            using (var chk = new SqlCommand(
                "SELECT COUNT(*) FROM dbo.TiemposOrdenado WITH (UPDLOCK, HOLDLOCK) WHERE Activo = 1 AND IdTiempo <> @id", cnn, tx))
            {
                chk.Parameters.Add("@id", SqlDbType.Int).Value = idTiempo;
                if (Convert.ToInt32(chk.ExecuteScalar()) == 0)
                    throw new InvalidOperationException("Es el único tiempo activo: la comanda se quedaría sin un tiempo que ofrecer.");
            }

            // el tiempo sale del catálogo: su botón ya no aparece en la comanda.
            using (var del = new SqlCommand("DELETE FROM dbo.TiemposOrdenado WHERE IdTiempo = @id", cnn, tx))
            {
                del.Parameters.Add("@id", SqlDbType.Int).Value = idTiempo;
                // The affected-row count is not checked, so deleting an id that no longer exists
                // still commits without error.
                del.ExecuteNonQuery();
            }
            tx.Commit();
            Invalidar();
        }
        catch { try { tx.Rollback(); } catch { } throw; }
    }

    public static void Desactivar(int idTiempo)
    {
        // The cache is dropped first so the lookup sees current rows rather than a catalogue up to
        // two minutes old.
        Invalidar();
        var t = Catalogo().Buscar(idTiempo);
        // An unknown id is a silent no-op.
        if (t is null) return;
        // Going through Guardar makes the name-uniqueness and last-active rules apply to
        // deactivation too; the other fields are rewritten with their catalogue values.
        Guardar(t.Id, t.Nombre, t.Orden, t.SaleDeInmediato, false);
    }

    private static bool ColumnaExiste(SqlConnection cnn, SqlTransaction? tx, string tabla, string columna)
    {
        // COL_LENGTH returns NULL when either the table or the column is missing, so one query
        // answers both.
        using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, tx);
        // Both names are sent as parameters, with the dbo schema prefixed to the table.
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@c", columna);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>
    /// Every operation opens its own connection and disposes of it through using.
    /// </summary>
    private static SqlConnection Abrir() => SqlConnectionFactory.OpenNew();
}
