using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

// =============================================================================
// V734 — los centros de costo: la base, el mantenimiento, y POR CENTRO.
//
//   1. SondearEsquema()           el sondeo (V732): con esquema viejo se mira que
//                                 las tablas existan y se manda la base a la
//                                 migración V699 en vez de reventar.
//   2. Listar/Opciones/Guardar/Borrar   el mantenimiento: alta, edición, baja.
//   3. Resultados()               el Estado de Resultados desglosado por CENTRO: se
//                                 arma una balanza con los movimientos de cada
//                                 centro y de ella su Estado de Resultados.
//
// Los centros van por nombre, y «Sin centro (de toda la empresa)» se queda al final.
// =============================================================================
public static class CentrosCostoService
{
    internal const string SinEsquema =
        "Esta base todavía no tiene los centros de costo. Se crean con Administración → Verificar/Reparar tablas (migración V699).";

    /// <summary>La puerta única del esquema para este servicio (V732).</summary>
    internal static IxriZo.Helpers.ResultadoSonda SondearEsquema()
        => IxriZo.Helpers.SondaEsquema.Preguntar("CentrosCostoService",
            cnn => EsquemaDisponible(cnn), null);

    /// <summary>
    /// Sondeo no excluyente: que existan los CENTROS, la línea viva de las partidas y
    /// el presupuesto. Sin cualquiera de ellos el servicio queda roto a medias, así
    /// que se exige el conjunto entero.
    /// </summary>
    internal static bool EsquemaDisponible(SqlConnection cnn, SqlTransaction? trx = null)
    {
        const string q = """
SELECT CASE WHEN OBJECT_ID('dbo.CentrosCosto','U') IS NOT NULL AND COL_LENGTH('dbo.PolizaPartidas','IdCentroCosto') IS NOT NULL
             AND OBJECT_ID('dbo.Presupuestos','U') IS NOT NULL AND OBJECT_ID('dbo.PresupuestoRenglones','U') IS NOT NULL
            THEN 1 ELSE 0 END
""";
        using var cmd = new SqlCommand(q, cnn, trx);
        // A null scalar is read as 0, that is, "schema not available".
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    // -------------------------------------------------------------------------
    // MANTENIMIENTO.
    // -------------------------------------------------------------------------

    /// <summary>
    /// Todos los centros, activos y desactivados. La tienda se muestra por NOMBRE
    /// cuando la tabla de tiendas lo tiene.
    /// </summary>
    public static DataTable Listar()
    {
        using var cnn = SqlConnectionFactory.OpenNew(nameof(Listar));
        if (!EsquemaDisponible(cnn)) throw new InvalidOperationException(SinEsquema);

        // When Tiendas has no Nombre column, a typed NULL column takes its place. The DataTable
        // keeps the same shape, with a Tienda column, either way.
        var sql = Col(cnn, null, "Tiendas", "Nombre")
            ? "(SELECT TOP 1 t.Nombre FROM dbo.Tiendas t WHERE t.IdTienda = c.IdTienda)"
            : "CAST(NULL AS NVARCHAR(200))";

        var dt = new DataTable();
        using var da = new SqlDataAdapter($"""
SELECT c.IdCentroCosto, c.Clave, c.Nombre, c.IdTienda, {sql} AS Tienda, c.Orden, c.Activo
  FROM dbo.CentrosCosto c
 ORDER BY c.Orden, c.Clave
""", cnn);
        da.Fill(dt);
        return dt;
    }

    /// <summary>Los centros para los combos (Presupuestos, el formulario de la partida).</summary>
    public static List<CentroCostoOpcion> Opciones(bool soloActivos)
    {
        using var cnn = SqlConnectionFactory.OpenNew(nameof(Opciones));
        return Opciones(cnn, null, soloActivos);
    }

    internal static List<CentroCostoOpcion> Opciones(SqlConnection cnn, SqlTransaction? trx, bool soloActivos)
    {
        var destino = new List<CentroCostoOpcion>();
        // Without the schema, the combo lists get an empty list instead of an exception, so the
        // forms can still open.
        if (!EsquemaDisponible(cnn, trx)) return destino;

        var where = soloActivos ? " WHERE Activo = 1" : "";
        using var cmd = new SqlCommand(
            $"SELECT IdCentroCosto, Clave, Nombre, IdTienda, Activo FROM dbo.CentrosCosto{where} ORDER BY Orden, Clave",
            cnn, trx);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            destino.Add(new CentroCostoOpcion(
                rd.GetInt32(0), rd.GetString(1), rd.GetString(2),
                rd.IsDBNull(3) ? null : rd.GetInt32(3), rd.GetBoolean(4)));
        return destino;
    }

    /// <summary>
    /// Las tiendas, para asociar un centro. Si la tabla no tiene el nombre, el combo
    /// se queda vacío y la asociación no se ofrece.
    /// </summary>
    public static DataTable Tiendas()
    {
        using var cnn = SqlConnectionFactory.OpenNew(nameof(Tiendas));
        if (!Col(cnn, null, "Tiendas", "Nombre"))
            return new DataTable();

        var dt = new DataTable();
        using var da = new SqlDataAdapter(
            "SELECT IdTienda, Nombre FROM dbo.Tiendas ORDER BY Nombre", cnn);
        da.Fill(dt);
        return dt;
    }

    /// <summary>Alta si <paramref name="id"/> es null, edición si no. Devuelve el Id.</summary>
    public static int Guardar(int? id, string clave, string nombre, int? idTienda, int orden, bool activo)
    {
        using var cnn = SqlConnectionFactory.OpenNew(nameof(Guardar));
        // Commit happens only if GuardarEnTrx returns. An exception skips it, and disposing the
        // transaction rolls back both the write and its audit entry.
        using var trx = cnn.BeginTransaction();

        // Without a signed-in user, the insert stores NULL in IdUsuario.
        var idUsuario = Program.UsuarioActual?.IdUsuario;

        var r = GuardarEnTrx(cnn, trx, id, clave, nombre, idTienda, orden, activo, idUsuario);
        trx.Commit();
        return r;
    }

    internal static int GuardarEnTrx(SqlConnection cnn, SqlTransaction trx, int? id,
        string clave, string nombre, int? idTienda, int orden, bool activo,
        int? idUsuario)
    {
        // Every write path checks the schema first, inside the same transaction, and fails with
        // the migration message instead of an SQL error.
        if (!EsquemaDisponible(cnn, trx)) throw new InvalidOperationException(SinEsquema);

        var err = CentroCostoPartida.Validar(clave, nombre);
        // Validation runs on the raw input before trimming. Clave and nombre are trimmed only
        // after they pass.
        if (err.Length > 0) throw new InvalidOperationException(err);
        clave = clave.Trim();
        nombre = nombre.Trim();
        // A tienda id of zero or below counts as "no tienda". The uniqueness check then skips it,
        // and NULL is stored.
        idTienda = idTienda is > 0 ? idTienda : null;

        // La CLAVE y la TIENDA son únicas en el catálogo, y se revisan AQUÍ, con
        // bloqueo, antes de escribir.
        const string qDup = """
SELECT TOP 1 N'clave' FROM dbo.CentrosCosto WITH (UPDLOCK, HOLDLOCK) WHERE Clave = @c AND (@id IS NULL OR IdCentroCosto <> @id)
UNION ALL
SELECT TOP 1 N'tienda:' + Clave FROM dbo.CentrosCosto WITH (UPDLOCK, HOLDLOCK)
 WHERE @t IS NOT NULL AND IdTienda = @t AND (@id IS NULL OR IdCentroCosto <> @id)
""";
        // UPDLOCK with HOLDLOCK keeps the checked range locked until commit. Another transaction
        // cannot insert the same clave or tienda between this check and the write below.
        using (var cd = new SqlCommand(qDup, cnn, trx))
        {
            cd.Parameters.Add("@c", System.Data.SqlDbType.NVarChar, 20).Value = clave;
            cd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = (object?)id ?? DBNull.Value;
            cd.Parameters.Add("@t", System.Data.SqlDbType.Int).Value = (object?)idTienda ?? DBNull.Value;
            // The two SELECTs are joined with UNION ALL, and ExecuteScalar reads only the first
            // row, so a duplicate clave is reported before a duplicate tienda. A tienda clash
            // comes back as "tienda:" plus the other centre's clave; choque[7..] drops that
            // 7-character prefix, so "tienda:A01" becomes "A01".
            if (cd.ExecuteScalar() is string choque)
                throw new InvalidOperationException(choque == "clave"
                    ? $"Ya existe un centro de costo con la clave «{clave}»."
                    : $"Esa tienda ya es el centro por omisión del centro «{choque[7..]}». " +
                      "Una tienda tiene UN centro: quíteselo a ese primero, o deje este sin tienda.");
        }

        string despues = "";
        if (id is { } viejo)
        {
            string antes;
            // UPDLOCK holds the row so the "antes" snapshot used in the audit cannot change before
            // the UPDATE below.
            const string qA = "SELECT Clave, Nombre, IdTienda, Orden, Activo FROM dbo.CentrosCosto WITH (UPDLOCK) WHERE IdCentroCosto = @id";
            using (var ca = new SqlCommand(qA, cnn, trx))
            {
                ca.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = viejo;
                using var rd = ca.ExecuteReader();
                // The centre may have been deleted since the form loaded. The update is refused
                // instead of changing zero rows without notice.
                if (!rd.Read()) throw new InvalidOperationException("El centro de costo ya no existe.");
                antes = Describir(rd.GetString(0), rd.GetString(1), rd.IsDBNull(2) ? null : rd.GetInt32(2),
                    rd.GetInt32(3), rd.GetBoolean(4));
            }

            despues = Describir(clave, nombre, idTienda, orden, activo);
            // If nothing changed, the centre is left as is: no UPDATE and no audit entry, so the
            // bitácora records only real changes.
            if (antes == despues) return viejo;

            const string qU = """
UPDATE dbo.CentrosCosto SET Clave = @c, Nombre = @n, IdTienda = @t, Orden = @o, Activo = @a WHERE IdCentroCosto = @id
""";
            using var cu = new SqlCommand(qU, cnn, trx);
            Parametros(cu, clave, nombre, idTienda, orden, activo);
            cu.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = viejo;
            cu.ExecuteNonQuery();
            Bitacora(cnn, trx, "Centro de costo modificado", $"Centro {viejo}: {antes} → {despues}", viejo);
            return viejo;
        }

        var qI = $"""
INSERT INTO dbo.CentrosCosto (Clave, Nombre, IdTienda, Orden, Activo, IdUsuario, FechaAlta)
VALUES (@c, @n, @t, @o, @a, @u, {HorarioSistema.SqlAhora()});
SELECT CAST(SCOPE_IDENTITY() AS INT);
""";
        using var ci = new SqlCommand(qI, cnn, trx);
        Parametros(ci, clave, nombre, idTienda, orden, activo);
        ci.Parameters.Add("@u", System.Data.SqlDbType.Int).Value = (object?)idUsuario ?? DBNull.Value;
        // SCOPE_IDENTITY comes back as decimal, so it is cast to INT in SQL. It returns the id
        // generated by this INSERT only, and not one from triggers.
        var nuevo = Convert.ToInt32(ci.ExecuteScalar());
        Bitacora(cnn, trx, "Centro de costo dado de alta", $"Centro {nuevo}: {Describir(clave, nombre, idTienda, orden, activo)}", nuevo);
        return nuevo;
    }

    /// <summary>
    /// Borra un centro SIN uso: si tiene partidas, renglones de presupuesto o una
    /// tienda asociada no se borra, y la baja ofrecible es <c>Activo = 0</c>.
    /// </summary>
    public static void Borrar(int id)
    {
        using var cnn = SqlConnectionFactory.OpenNew(nameof(Borrar));
        // The usage check, DELETE and audit share one transaction, so a failed audit leaves the
        // centre in place.
        using var trx = cnn.BeginTransaction();
        BorrarEnTrx(cnn, trx, id);
        trx.Commit();
    }

    internal static void BorrarEnTrx(SqlConnection cnn, SqlTransaction trx, int id)
    {
        if (!EsquemaDisponible(cnn, trx)) throw new InvalidOperationException(SinEsquema);

        // The CASE returns only the first match, in this order: partidas in the ledger, then
        // presupuesto rows, then an associated tienda. The message shown follows that priority.
        const string qUso = """
SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaPartidas WHERE IdCentroCosto = @id) THEN 1
            WHEN EXISTS (SELECT 1 FROM dbo.PresupuestoRenglones WHERE IdCentroCosto = @id) THEN 2
            WHEN EXISTS (SELECT 1 FROM dbo.CentrosCosto WHERE IdCentroCosto = @id AND IdTienda IS NOT NULL) THEN 3 ELSE 0 END
""";
        using (var ca = new SqlCommand(qUso, cnn, trx))
        {
            ca.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
            var uso = Convert.ToInt32(ca.ExecuteScalar() ?? 0);
            if (uso == 1) throw new InvalidOperationException(
                "Ese centro ya tiene partidas en el libro, así que NO se borra —el reporte de esos meses cambiaría solo—. Desactívelo: deja de ofrecerse y lo registrado se conserva.");
            if (uso == 2) throw new InvalidOperationException(
                "Ese centro está en un presupuesto, así que NO se borra. Desactívelo: deja de ofrecerse y el presupuesto se conserva.");
            if (uso == 3) throw new InvalidOperationException(
                "Ese centro es el de una tienda: lo ya contabilizado de esa tienda se lee en él aunque no tenga partidas propias, así que NO se borra. Desactívelo, o quítele la tienda primero.");
        }

        string clave;
        const string qC = "SELECT Clave + N' — ' + Nombre FROM dbo.CentrosCosto WHERE IdCentroCosto = @id";
        using (var cc = new SqlCommand(qC, cnn, trx))
        {
            cc.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
            // A NULL result, meaning the row is gone, becomes the "ya no existe" error before any
            // DELETE runs.
            clave = cc.ExecuteScalar() as string ?? throw new InvalidOperationException("El centro de costo ya no existe.");
        }
        const string qD = "DELETE FROM dbo.CentrosCosto WHERE IdCentroCosto = @id";
        using var cd = new SqlCommand(qD, cnn, trx);
        cd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
        cd.ExecuteNonQuery();
        Bitacora(cnn, trx, "Centro de costo borrado", $"Centro {id} ({clave}) borrado: nunca se usó.", id);
    }

    private static string Describir(string clave, string nombre, int? tienda, int orden, bool activo)
        => $"«{clave} — {nombre}», tienda {(tienda is int t ? t.ToString(CultureInfo.InvariantCulture) : "ninguna")}, orden {orden}, {(activo ? "activo" : "inactivo")}";

    private static void Parametros(SqlCommand cmd, string clave, string nombre, int? idTienda, int orden, bool activo)
    {
        cmd.Parameters.Add("@c", System.Data.SqlDbType.NVarChar, 20).Value = clave;
        cmd.Parameters.Add("@n", System.Data.SqlDbType.NVarChar, 120).Value = nombre;
        cmd.Parameters.Add("@t", System.Data.SqlDbType.Int).Value = (object?)idTienda ?? DBNull.Value;
        cmd.Parameters.Add("@o", System.Data.SqlDbType.Int).Value = orden;
        cmd.Parameters.Add("@a", System.Data.SqlDbType.Bit).Value = activo;
    }

    private static void Bitacora(SqlConnection cnn, SqlTransaction trx, string accion, string detalle, int id)
    {
        // The audit detail is cut to its first 1000 characters. A long before → after description
        // can lose its end.
        AuditLogService.LogEnTrx(cnn, trx, "Contabilidad",
            accion, detalle.Length > 1000 ? detalle[..1000] : detalle,
            "CentroCosto", id.ToString(CultureInfo.InvariantCulture), "Info", nameof(CentrosCostoService));
    }

    // -------------------------------------------------------------------------
    // RESULTADOS POR CENTRO.
    // -------------------------------------------------------------------------

    /// <summary>
    /// El Estado de Resultados de cada centro, por nombre, con los movimientos SIN
    /// centro al final como «Sin centro (de toda la empresa)».
    ///
    /// El total —la suma de los que traen centro más los que no lo traen— tiene que
    /// salir IGUAL al Estado de Resultados de toda la empresa: es el cierre de la
    /// prueba para el contador, y el resultado reporta la diferencia si no cuadra en
    /// vez de maquillarla.
    /// </summary>
    public static ResultadosPorCentro Resultados(int ejercicio, DateTime desde, DateTime hasta, int? idRazonSocial)
    {
        using var cnn = SqlConnectionFactory.OpenNew(nameof(Resultados));
        return Resultados(cnn, null, ejercicio, desde, hasta, idRazonSocial);
    }

    internal static ResultadosPorCentro Resultados(SqlConnection cnn, SqlTransaction? trx,
        int ejercicio, DateTime desde, DateTime hasta, int? idRazonSocial)
    {
        // The account tree is built once. It is shared by the company-wide statement and by every
        // per-centre statement, so both group accounts the same way.
        var arbol = CuentaJerarquia.Construir(
            ContabilidadService.LeerCuentas(cnn, trx, false).Select(ContabilidadService.Catalogo));

        // The period-close entries are excluded, so the closing journal does not cancel out the
        // income statement.
        var bal = ContabilidadService.ArmarBalanza(cnn, trx, ejercicio, desde, hasta,
            CierreEnBalanza.Excluir, idRazonSocial);
        var porToda = EstadosFinancieros.Resultados(bal, arbol);
        // If the company-wide balanza does not emit, no per-centre lines are returned and the
        // difference is zero. The balanza's own reason is passed on, or a default one if it gives
        // none.
        if (!bal.Emite)
            return new ResultadosPorCentro(Array.Empty<(int?, string, EstadoResultados)>(), porToda,
                decimal.Zero, bal.Motivo.Length > 0 ? bal.Motivo : "El libro no tiene movimientos en el periodo.");

        // Every account starts at a zero balance. Each centre's balanza is then built only from
        // that centre's movements, with no opening balances mixed in.
        var cuentas = ContabilidadService.LeerCuentas(cnn, trx, false)
            .Select(c => new CuentaBalanza(c.Codigo, c.Nombre, c.Naturaleza, decimal.Zero, c.CodigoAgrupador))
            .ToList();

        var por = ContabilidadService.MovimientosPorCentro(cnn, trx, ejercicio, desde, hasta, idRazonSocial);
        var nombres = Opciones(cnn, trx, false).ToDictionary(o => o.IdCentroCosto, o => o.Etiqueta);

        var destino = new List<(int? IdCentroCosto, string Descripcion, EstadoResultados Estado)>();

        // «Sin centro» va AL FINAL; los demás, por nombre.
        var gruposVivos = por.GroupBy(m => m.IdCentroCosto)
            .OrderBy(g => g.Key is null ? 1 : 0)
            .ThenBy(g => g.Key is int cc && nombres.TryGetValue(cc, out var n) ? n : "",
                StringComparer.CurrentCulture);

        foreach (var g in gruposVivos)
        {
            // Movements are grouped by account code ignoring case, so "4100a" and "4100A" add into
            // one debe/haber pair.
            var balC = BalanzaCalculo.Construir(cuentas,
                g.GroupBy(m => m.Cuenta, StringComparer.OrdinalIgnoreCase)
                    .Select(x => new MovimientoBalanza(x.Key,
                        x.Sum(m => m.Debe), x.Sum(m => m.Haber))));
            var e = EstadosFinancieros.Resultados(balC, arbol);
            // A centre whose statement has no rows is left out of the list. The difference below
            // is computed only from the centres that were kept.
            if (e.Renglones.Count == 0) continue;

            // A centre that has movements but is not in the catalogue is still shown, labelled
            // "Centro {id}".
            var eti = g.Key is int c
                ? (nombres.TryGetValue(c, out var n) ? n : $"Centro {c}")
                : "Sin centro (de toda la empresa)";
            destino.Add((g.Key, eti, e));
        }

        // The per-centre statements are compared against the company-wide one. A non-zero result
        // is reported as is and never spread across the centres.
        var diferencia = CentroCostoPartida.DiferenciaContraTotal(destino.Select(c => c.Estado), porToda);
        return new ResultadosPorCentro(destino, porToda, diferencia, "");
    }

    private static bool Col(SqlConnection cnn, SqlTransaction? trx, string tabla, string columna)
    {
        const string q = "SELECT CASE WHEN COL_LENGTH(@tabla, @columna) IS NULL THEN 0 ELSE 1 END";
        using var cmd = new SqlCommand(q, cnn, trx);
        // COL_LENGTH needs the schema-qualified name, so "dbo." is added here and callers pass the
        // bare table name.
        cmd.Parameters.Add("@tabla", System.Data.SqlDbType.NVarChar, 300).Value = "dbo." + tabla;
        cmd.Parameters.Add("@columna", System.Data.SqlDbType.NVarChar, 128).Value = columna;
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");
}
