using System.Data;
using System.Globalization;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Core.Articulos;
using IxriZo.Core.Franquicias;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Servicios;
using Microsoft.Data.SqlClient;
using Fiscal = IxriZo.Core.Articulos.ListaPreciosCosto.Fiscal;

namespace IxriZo.Precios;

/// <summary>Lee y guarda los «Paquetes» (Modo 'K' en dbo.Combos).</summary>
public static class PaqueteService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ---------------------------------------------------------------------- listado

    /// <summary>Nombre + IdCombo de todos los paquetes, para llenar el LookUp.</summary>
    public static DataTable ListarPaquetes()
    {
        ComboSchemaHelper.AsegurarTablas();
        var dt = new DataTable();
        using var cnn = SqlConnectionFactory.OpenNew("ListarPaquetes");
        new SqlDataAdapter("SELECT IdCombo, Nombre FROM dbo.Combos WHERE Modo = 'K' ORDER BY Nombre", cnn).Fill(dt);
        return dt;
    }

    // ---------------------------------------------------------------------- catálogo

    /// <summary>Carga el encabezado, los miembros, las tiendas y los niveles de precio de un paquete; <c>null</c> si no existe.</summary>
    public static PaqueteInfo? CargarPaquete(int idPaquete)
    {
        // Ids ≤ 0 are treated as "does not exist" without opening a connection.
        if (idPaquete <= 0) return null;
        ComboSchemaHelper.AsegurarTablas();

        using var cnn = SqlConnectionFactory.OpenNew("CargarPaquete");
        PaqueteInfo? paq = null;
        using (var cmd = new SqlCommand(
            "SELECT Nombre, PaqueteActivo, TieneVigencia, FechaInicio, FechaFin, LimiteArticulos, CantidadLimite, VecesUsada "
            + "FROM dbo.Combos WHERE IdCombo = @id AND Modo = 'K'", cnn))
        {
            cmd.Parameters.AddWithValue("@id", idPaquete);
            using var dr = cmd.ExecuteReader();
            if (dr.Read())
                paq = new PaqueteInfo
                {
                    IdPaquete = idPaquete,
                    Nombre = Convert.ToString(dr["Nombre"]) ?? string.Empty,
                    Activo = dr["PaqueteActivo"] != DBNull.Value && Convert.ToBoolean(dr["PaqueteActivo"]),
                    TieneVigencia = dr["TieneVigencia"] != DBNull.Value && Convert.ToBoolean(dr["TieneVigencia"]),
                    FechaInicio = dr["FechaInicio"] != DBNull.Value ? Convert.ToDateTime(dr["FechaInicio"]) : null,
                    FechaFin = dr["FechaFin"] != DBNull.Value ? Convert.ToDateTime(dr["FechaFin"]) : null,
                    LimitePorTicket = dr["LimiteArticulos"] != DBNull.Value ? Convert.ToInt32(dr["LimiteArticulos"]) : null,
                    CantidadLimite = dr["CantidadLimite"] != DBNull.Value ? Convert.ToInt32(dr["CantidadLimite"]) : null,
                    VecesUsada = dr["VecesUsada"] == DBNull.Value ? 0 : Convert.ToInt32(dr["VecesUsada"]),
                };
        }
        if (paq == null) return null;

        using (var cmd = new SqlCommand(
            "SELECT IdArticulo, ISNULL(Cantidad, 0), ISNULL(PrecioConImpuestos, 0) "
            + "FROM dbo.CombosDetalle WHERE IdCombo = @id ORDER BY IdComboDetalle", cnn))
        {
            cmd.Parameters.AddWithValue("@id", idPaquete);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                paq.Miembros.Add(new MiembroPaquete(Convert.ToInt32(dr.GetValue(0)), Convert.ToDecimal(dr.GetValue(1)),
                                                    Convert.ToDecimal(dr.GetValue(2))));
        }

        // Dónde aplica el paquete: sus renglones en CombosTienda.
        paq.Tiendas = AlcancePromocionesRepo.Leer(cnn, null, TablaAlcance.Combos, idPaquete).Item1;

        // A qué niveles de precio aplica.
        if (AlcancePromocionesRepo.TablaExiste(cnn, null, "CombosNivel"))
            using (var cmd = new SqlCommand("SELECT NivelPrecio FROM dbo.CombosNivel WHERE IdCombo = @id ORDER BY NivelPrecio", cnn))
            {
                cmd.Parameters.AddWithValue("@id", idPaquete);
                using var dr = cmd.ExecuteReader();
                while (dr.Read()) paq.Niveles.Add(Convert.ToInt32(dr.GetValue(0)));
            }
        return paq;
    }

    // ---------------------------------------------------------------------- guardar / borrar

    /// <summary>Crea o actualiza el paquete (Modo = 'K').</summary>
    /// <param name="usuario">El que guarda; se valida que pueda cambiar el paquete.</param>
    /// <returns>El IdCombo del paquete.</returns>
    public static int GuardarPaquete(PaqueteInfo p, UsuarioPromociones usuario)
    {
        ArgumentNullException.ThrowIfNull(p);
        ComboSchemaHelper.AsegurarTablas();

        using var cnn = SqlConnectionFactory.OpenNew("GuardarPaquete");

        // Nombres y artículos sin descuento de las líneas, para validar antes de escribir.
        var nombres = NombresArticulos(cnn, null, p.Miembros.Select(m => m.IdArticulo));
        var sinDescuento = ArticulosSinDescuento(cnn, p.Miembros.Select(m => m.IdArticulo));
        // All checks run before the transaction opens, so an invalid bundle never takes locks or
        // writes anything. Missing names fall back to "artículo {id}" in the message.
        string? motivo = PaqueteJuego.MotivoParaGuardar(p.Nombre, p.Miembros, p.TieneVigencia, p.FechaInicio, p.FechaFin,
            id => nombres.TryGetValue(id, out var n) ? n : $"artículo {id}", sinDescuento.Contains);
        if (motivo != null) throw new InvalidOperationException(motivo);

        using var trx = cnn.BeginTransaction();
        try
        {
            // The permission check runs inside the transaction and looks at the stores being
            // saved, so it sees the same state that is then written.
            AlcancePromocionesRepo.ExigirPuedeGuardar(cnn, trx, TablaAlcance.Combos, p.IdPaquete, usuario, TextoPromocion.Paquete, p.Tiendas);
            // IdPaquete ≤ 0 means a new bundle; any positive id is updated in place, but only
            // after it is confirmed to be Modo 'K'.
            var nuevo = p.IdPaquete <= 0;
            var idPaquete = p.IdPaquete;

            if (nuevo)
            {
                using var cmd = new SqlCommand(@"
INSERT INTO dbo.Combos (Nombre, IdArticuloDisparador, CantidadDisparador, TipoBeneficio, ValorBeneficio, TieneVigencia,
                        FechaInicio, FechaFin, LimiteArticulos, Activo, FechaCreacion, Modo, CantidadLimite, PaqueteActivo)
VALUES (@n, @principal, 1, 'D', 0, @tv, @fi, @ff, @lim, 0, " + HorarioSistema.SqlAhora() + ", 'K', @tope, @act);\nSELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, trx);
                Encabezado(cmd, p);
                idPaquete = Convert.ToInt32(cmd.ExecuteScalar());
            }
            else
            {
                // Stops this screen from overwriting a trigger combo that shares the Combos table.
                ExigirEsPaquete(cnn, trx, idPaquete);
                // TipoBeneficio 'D' y Activo 0: el paquete no dispara como combo; su estado va en «PaqueteActivo».
                using var cmd = new SqlCommand(@"
UPDATE dbo.Combos SET Nombre = @n, IdArticuloDisparador = @principal, CantidadDisparador = 1, TipoBeneficio = 'D',
       ValorBeneficio = 0, TieneVigencia = @tv, FechaInicio = @fi, FechaFin = @ff, LimiteArticulos = @lim, Activo = 0,
       CantidadLimite = @tope, PaqueteActivo = @act
WHERE IdCombo = @id AND Modo = 'K';", cnn, trx);
                Encabezado(cmd, p);
                cmd.Parameters.AddWithValue("@id", idPaquete);
                cmd.ExecuteNonQuery();
            }

            // Los renglones se rehacen: se borran y se vuelven a insertar.
            using (var cmd = new SqlCommand("DELETE FROM dbo.CombosDetalle WHERE IdCombo = @id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idPaquete);
                cmd.ExecuteNonQuery();
            }
            foreach (var m in p.Miembros)
                using (var cmd = new SqlCommand("INSERT INTO dbo.CombosDetalle (IdCombo, IdArticulo, Cantidad, PrecioConImpuestos) VALUES (@id, @a, @q, @p)", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@id", idPaquete);
                    cmd.Parameters.AddWithValue("@a", m.IdArticulo);
                    cmd.Parameters.Add("@q", SqlDbType.Decimal).Value = m.Cantidad;
                    // Precision 18 and scale 4 are set explicitly, so quantities and prices are
                    // not rounded to a size guessed from the value.
                    cmd.Parameters["@q"].Precision = 18; cmd.Parameters["@q"].Scale = 4;
                    cmd.Parameters.Add("@p", SqlDbType.Decimal).Value = m.PrecioConImpuestos;
                    cmd.Parameters["@p"].Precision = 18; cmd.Parameters["@p"].Scale = 4;
                    cmd.ExecuteNonQuery();
                }

            // Tiendas y niveles de precio: se borran y se reescriben.
            AlcancePromocionesRepo.Escribir(cnn, trx, TablaAlcance.Combos, idPaquete, p.Tiendas);
            AlcancePromocionesRepo.EscribirNiveles(cnn, trx, "CombosNivel", "IdCombo", idPaquete, p.Niveles);

            // The audit entry is written in the same transaction, so it is kept or dropped
            // together with the change.
            AuditLogService.LogEnTrx(cnn, trx, "Precios",
                nuevo ? "Alta de paquete" : "Cambio de paquete",
                Describir(p, nombres), "Combos", idPaquete.ToString(Inv), "Info", "FrmPaquetes");
            trx.Commit();
            return idPaquete;
        }
        catch
        {
            // If the rollback fails, that error is discarded so the first exception is the one
            // rethrown.
            try { trx.Rollback(); } catch { /* la excepcion original manda */ }
            throw;
        }
    }

    /// <summary>Baja física: detalle, tiendas, niveles y cabecera. Un paquete que ya se vendió no se borra.</summary>
    /// <param name="usuario">El que borra; se valida que pueda cambiar el paquete.</param>
    public static void EliminarPaquete(int idPaquete, UsuarioPromociones usuario)
    {
        using var cnn = SqlConnectionFactory.OpenNew("EliminarPaquete");
        using var trx = cnn.BeginTransaction();
        try
        {
            // Permission is checked first, then the mode: a user without rights is refused before
            // anything about the row is read.
            AlcancePromocionesRepo.ExigirPuedeCambiar(cnn, trx, TablaAlcance.Combos, idPaquete, usuario, TextoPromocion.Paquete);
            ExigirEsPaquete(cnn, trx, idPaquete);

            string nombre;
            int usada;
            using (var cmd = new SqlCommand("SELECT Nombre, ISNULL(VecesUsada, 0) FROM dbo.Combos WHERE IdCombo = @id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idPaquete);
                // ExigirEsPaquete has already confirmed the row exists, so reading the first row
                // is expected to succeed.
                using var dr = cmd.ExecuteReader(); dr.Read();
                nombre = Convert.ToString(dr.GetValue(0)) ?? string.Empty;
                usada = Convert.ToInt32(dr.GetValue(1));
            }
            if (AlcancePromocionesRepo.TablaExiste(cnn, trx, "PromocionesConsumo"))
                using (var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.PromocionesConsumo WHERE Tipo = 'K' AND IdPromocion = @id", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@id", idPaquete);
                    // The larger of the stored counter and the consumption rows is used, so a
                    // bundle that either one shows as sold cannot be deleted.
                    usada = Math.Max(usada, Convert.ToInt32(cmd.ExecuteScalar() ?? 0));
                }
            if (usada > 0)
                throw new InvalidOperationException(
                    $"El paquete «{nombre}» ya se vendió, así que no se elimina: sus ventas lo nombran. Si ya no debe aplicar, desactive el paquete (quite «Activo» y guarde).");

            // Stores are read before the deletes, because afterwards they would no longer be
            // available for the audit text.
            var donde = AlcancePromocionesRepo.Leer(cnn, trx, TablaAlcance.Combos, idPaquete).Item1;
            AuditLogService.LogEnTrx(cnn, trx, "Precios", "Baja de paquete",
                $"«{nombre}»; {AlcancePromocionesRepo.Describir(donde)}.",
                "Combos", idPaquete.ToString(Inv), "Info", "FrmPaquetes");
            // Child tables are deleted first and the header last. A missing table is skipped,
            // which allows for databases that lack the optional tables.
            foreach (var hoja in new[] { "CombosDetalle", "CombosTienda", "CombosNivel", "Combos" })
                if (AlcancePromocionesRepo.TablaExiste(cnn, trx, hoja))
                    using (var cmd = new SqlCommand($"DELETE FROM dbo.{hoja} WHERE IdCombo = @id", cnn, trx))
                    {
                        cmd.Parameters.AddWithValue("@id", idPaquete);
                        cmd.ExecuteNonQuery();
                    }
            trx.Commit();
        }
        catch
        {
            try { trx.Rollback(); } catch { /* lo que manda es la causa */ }
            throw;
        }
    }

    // ---------------------------------------------------------------------- ticket → consumos

    /// <summary>Los paquetes <b>armados</b> que pasaron por este ticket: un consumo por paquete con el número de juegos completos,
    /// leído en la misma transacción que el detalle.</summary>
    public static List<PromocionesConsumoService.Consumo> ConsumosDeTicket(SqlTransaction? trx, DataTable? detalle)
    {
        var consumos = new List<PromocionesConsumoService.Consumo>();
        if (trx == null || detalle == null || !detalle.Columns.Contains("PaqueteId") || !detalle.Columns.Contains("ArticuloId")) return consumos;

        // Cantidad por paquete y artículo.
        var distribucion = new Dictionary<int, Dictionary<int, decimal>>();
        foreach (DataRow r in detalle.Rows)
        {
            // Deleted or detached rows cannot be read by column, and they are no longer part of
            // the ticket.
            if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached) continue;
            if (r["PaqueteId"] == DBNull.Value || r["ArticuloId"] == DBNull.Value) continue;
            var idPaquete = Convert.ToInt32(r["PaqueteId"]);
            if (idPaquete <= 0) continue;
            // Un regalo no arma paquete.
            if (detalle.Columns.Contains("EsRegalo") && r["EsRegalo"] != DBNull.Value && Convert.ToBoolean(r["EsRegalo"])) continue;
            int idArt = Convert.ToInt32(r["ArticuloId"]);
            decimal cant = r["Cantidad"] == DBNull.Value ? 0 : Convert.ToDecimal(r["Cantidad"]);
            if (!distribucion.TryGetValue(idPaquete, out var d)) distribucion[idPaquete] = d = new Dictionary<int, decimal>();
            // Repeated lines of the same item in the same bundle add up. For example, 1 + 2 units
            // of item 7 become 3, so one split line still counts toward a set.
            d[idArt] = (d.TryGetValue(idArt, out var prev) ? prev : 0) + cant;
        }

        foreach (var (idPaquete, d) in distribucion)
        {
            // Members are read through the sale's own transaction and connection, so the count
            // matches the detail being saved; trx.Connection is assumed open here.
            var miembros = PromocionesConsumoService.MiembrosPaquete(trx.Connection!, trx, idPaquete);
            // Only whole sets count: the number of sets comes from the members and the summed
            // quantities, and a bundle with zero sets adds no consumption.
            int juegos = PaqueteJuego.JuegosArmados(miembros, d);
            if (juegos > 0)
                consumos.Add(new PromocionesConsumoService.Consumo('K', idPaquete, miembros[0].IdArticulo, juegos));
        }
        return consumos;
    }

    // ---------------------------------------------------------------------- artículos

    /// <summary>Consulta de IdArticulo, Clave, Nombre y, si se piden, Costo de los artículos en <c>@Ids</c>.</summary>
    internal static string SqlArticulos(SqlConnection cnn, bool verCostos)
    {
        string colCosto = verCostos ? ",\n       " + CostoActualSql.Expresion(cnn, "a") + " AS Costo" : string.Empty;
        return $@"
SELECT a.IdArticulo, {ExprClave(cnn)} AS Clave, {ExprNombre(cnn)} AS Nombre{colCosto}
FROM dbo.Articulos a
WHERE a.IdArticulo IN (SELECT Id FROM @Ids)";
    }

    /// <returns>IdArticulo / Clave / Nombre, precio, desglose fiscal y costo de cada renglón del paquete.</returns>
    /// <param name="ids"><b>IdArticulo</b> + cantidad del renglón.</param>
    /// <param name="nivel">El nivel de precio; ≤ 1 es el de venta.</param>
    public static List<ArticuloParaPaquete> LeerArticulos(IReadOnlyCollection<(int Id, decimal Cantidad)> ids, int nivel, bool verCostos)
    {
        var resultado = new List<ArticuloParaPaquete>();
        // A null collection or ids ≤ 0 give an empty result and open no connection.
        var filas = (ids ?? Array.Empty<(int, decimal)>()).Where(x => x.Id > 0).ToList();
        if (filas.Count == 0) return resultado;
        // Each id is read once from the database, but there is still one result entry per input
        // line, because the price depends on that line's quantity.
        var idsDistintos = filas.Select(x => x.Id).Distinct().ToList();

        var datos = new Dictionary<int, (string Cla, string Nom, decimal? Cos)>();
        Dictionary<int, (decimal Base, decimal Venta, decimal Iva, bool Incl)> fiscal;
        using (var cnn = SqlConnectionFactory.OpenNew("LeerArticulos"))
        {
            using (var cmd = new SqlCommand(DeclararIds(idsDistintos) + SqlArticulos(cnn, verCostos), cnn))
            using (var dr = cmd.ExecuteReader())
                while (dr.Read())
                {
                    // Sin costo positivo queda null.
                    decimal? cos = null;
                    if (verCostos && dr["Costo"] != DBNull.Value && Convert.ToDecimal(dr["Costo"]) > 0)
                        cos = Convert.ToDecimal(dr["Costo"]);
                    datos[Convert.ToInt32(dr["IdArticulo"])] = (
                        Convert.ToString(dr["Clave"]) ?? string.Empty,
                        Convert.ToString(dr["Nombre"]) ?? string.Empty,
                        cos);
                }
            fiscal = PrecioNetoSqlHelper.ObtenerFiscalArticulosDetalle(cnn, idsDistintos, true);
        }
        var ps = new PrecioService();
        // ≤ 1 es el nivel de venta.
        int? nv = nivel > 1 ? nivel : null;
        foreach (var (idArt, cant) in filas)
            if (datos.TryGetValue(idArt, out var d))
            {
                // El precio que resuelve la tabla para este nivel y la cantidad del renglón.
                var v = ps.ObtenerPrecioDetallado(idArt, null, null, null, cant > 0 ? cant : 1m, nv);
                var f = fiscal.TryGetValue(idArt, out var fisc)
                    ? new ListaPreciosCosto.Fiscal(fisc.Base, fisc.Venta, fisc.Iva, v.PrecioIncluyeImpuesto ?? fisc.Incl)
                    : new ListaPreciosCosto.Fiscal();
                // Items the query did not return are skipped. A price that is not found is stored
                // as null rather than 0.
                resultado.Add(new ArticuloParaPaquete(idArt, d.Cla, d.Nom, v.Encontrado ? v.Precio : null, f, d.Cos));
            }
        return resultado;
    }

    /// <returns>IdArticulo / Clave / Nombre de los artículos activos, con «TextoBuscable» armado por
    ///   <see cref="DesplegableColumnasBusqueda.TextoBuscable"/>.</returns>
    public static DataTable CatalogoArticulos()
    {
        var dt = new DataTable();
        using (var cnn = SqlConnectionFactory.OpenNew("CatalogoArticulos"))
        {
            // The active filter is added only when the column exists; a null Activo counts as
            // active.
            string whereActivo = Columna(cnn, "Articulos", "Activo") ? "WHERE ISNULL(a.Activo, 1) = 1" : string.Empty;
            new SqlDataAdapter($"SELECT a.IdArticulo, {ExprClave(cnn)} AS Clave, {ExprNombre(cnn)} AS Nombre " +
                               $"FROM dbo.Articulos a {whereActivo} ORDER BY 3", cnn).Fill(dt);
        }
        dt.Columns.Add("TextoBuscable", typeof(string));
        foreach (DataRow r in dt.Rows)
            r["TextoBuscable"] = DesplegableColumnasBusqueda.TextoBuscable(Convert.ToString(r["Clave"]), Convert.ToString(r["Nombre"]));
        return dt;
    }

    // ---------------------------------------------------------------------- apoyo

    /// <summary>La clave del artículo: la primera columna que exista entre <c>Clave</c>, <c>Codigo</c> y <c>SKU</c>; si no hay ninguna, el IdArticulo.</summary>
    private static string ExprClave(SqlConnection cnn)
    {
        foreach (var col in new[] { "Clave", "Codigo", "SKU" })
            if (Columna(cnn, "Articulos", col))
                return "ISNULL(CONVERT(NVARCHAR(100), a.[" + col + "]), N'')";
        return "CONVERT(NVARCHAR(100), a.IdArticulo)";
    }

    /// <summary>El nombre del artículo; cae a la <c>Descripcion</c> cuando <c>Nombre</c> va vacío y esa columna existe.</summary>
    private static string ExprNombre(SqlConnection cnn)
    {
        if (!Columna(cnn, "Articulos", "Descripcion")) return "ISNULL(a.Nombre, N'')";
        // Nombre is trimmed and an empty or blank value is treated as missing. For example, "  "
        // falls back to Descripcion.
        return "ISNULL(NULLIF(LTRIM(RTRIM(a.Nombre)), N''), ISNULL(CONVERT(NVARCHAR(300), a.Descripcion), N''))";
    }

    /// <summary>
    /// The ids are inlined as invariant-culture integers into a table variable. The PRIMARY KEY
    /// rejects duplicates, so callers must pass distinct ids, as LeerArticulos does. The list must
    /// not be empty.
    /// </summary>
    private static string DeclararIds(IEnumerable<int> ids) =>
        "DECLARE @Ids TABLE (Id INT PRIMARY KEY);\nINSERT INTO @Ids (Id) VALUES "
        + string.Join(",", ids.Select(i => "(" + i.ToString(Inv) + ")")) + ";\n";

    private static bool Columna(SqlConnection cnn, string tabla, string columna)
    {
        // COL_LENGTH returns NULL when either the table or the column is missing, so both cases
        // read as "no column".
        using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@c", columna);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>Solo paquetes: en 'Combos', Modo 'K' es paquete y cualquier otro modo es un combo de disparador.</summary>
    private static void ExigirEsPaquete(SqlConnection cnn, SqlTransaction tx, int id)
    {
        // A null Modo counts as 'D', and a missing row also ends up as "D" through the ??
        // fallback, so both are refused.
        using var cmd = new SqlCommand("SELECT ISNULL(Modo, 'D') FROM dbo.Combos WHERE IdCombo = @id", cnn, tx);
        cmd.Parameters.AddWithValue("@id", id);
        var modo = Convert.ToString(cmd.ExecuteScalar()) ?? "D";
        if (!modo.StartsWith("K", StringComparison.Ordinal))
            throw new InvalidOperationException("Ese renglón es un combo de disparador: se edita en «Combos», no en «Paquetes».");
    }

    /// <summary>Parámetros del encabezado de un paquete. <c>Combos.IdArticuloDisparador</c> se llena con el primer miembro.</summary>
    private static void Encabezado(SqlCommand cmd, PaqueteInfo p)
    {
        cmd.Parameters.AddWithValue("@n", (p.Nombre ?? string.Empty).Trim());
        // Requires at least one member; Miembros[0] fails on an empty list.
        cmd.Parameters.AddWithValue("@principal", p.Miembros[0].IdArticulo);
        cmd.Parameters.AddWithValue("@tv", p.TieneVigencia);
        // Dates are stored only when validity is on, and without the time part; otherwise they are
        // NULL.
        cmd.Parameters.AddWithValue("@fi", p.TieneVigencia && p.FechaInicio is System.DateTime a ? a.Date : DBNull.Value);
        cmd.Parameters.AddWithValue("@ff", p.TieneVigencia && p.FechaFin is System.DateTime b ? b.Date : DBNull.Value);
        // A limit ≤ 0 or null is stored as NULL, meaning no limit.
        cmd.Parameters.AddWithValue("@lim", p.LimitePorTicket is > 0 and var l ? l : DBNull.Value);
        cmd.Parameters.AddWithValue("@tope", p.CantidadLimite is > 0 and var t ? t : DBNull.Value);
        cmd.Parameters.AddWithValue("@act", p.Activo);
    }

    /// <summary>Los artículos que no permiten descuento.</summary>
    /// <remarks>Si la columna <c>NoPermiteDescuento</c> no existe, no hay nada que exigir.</remarks>
    private static HashSet<int> ArticulosSinDescuento(SqlConnection cnn, IEnumerable<int> ids)
    {
        var sinDescuento = new HashSet<int>();
        var lista = ids.Where(i => i > 0).Distinct().ToList();
        // With no ids, or without the column, the set comes back empty and no item is blocked.
        if (lista.Count == 0 || !Columna(cnn, "Articulos", "NoPermiteDescuento")) return sinDescuento;
        using var cmd = new SqlCommand("SELECT IdArticulo FROM dbo.Articulos WHERE ISNULL(NoPermiteDescuento, 0) = 1 AND IdArticulo IN ("
                                       + string.Join(",", lista) + ")", cnn);
        using var dr = cmd.ExecuteReader();
        while (dr.Read()) sinDescuento.Add(Convert.ToInt32(dr.GetValue(0)));
        return sinDescuento;
    }

    private static Dictionary<int, string> NombresArticulos(SqlConnection cnn, SqlTransaction? tx, IEnumerable<int> ids)
    {
        var nombres = new Dictionary<int, string>();
        var lista = ids.Where(i => i > 0).Distinct().ToList();
        if (lista.Count == 0) return nombres;
        // A null name becomes an empty string, and Describir then shows "artículo {id}" for it.
        using var cmd = new SqlCommand("SELECT IdArticulo, ISNULL(Nombre, '') FROM dbo.Articulos WHERE IdArticulo IN ("
                                       + string.Join(",", lista) + ")", cnn, tx);
        using var dr = cmd.ExecuteReader();
        while (dr.Read()) nombres[Convert.ToInt32(dr.GetValue(0))] = Convert.ToString(dr.GetValue(1)) ?? string.Empty;
        return nombres;
    }

    /// <summary>Texto de auditoría del alta o cambio: el nombre, las líneas, los límites, las tiendas, los niveles, la
    /// vigencia y el estado.</summary>
    private static string Describir(PaqueteInfo p, IReadOnlyDictionary<int, string> nombres)
    {
        string lineas = string.Join("; ", p.Miembros.Select(m =>
            $"{(nombres.TryGetValue(m.IdArticulo, out var n) && n.Length > 0 ? n : "artículo " + m.IdArticulo)} " +
            $"×{m.Cantidad.ToString("0.###", Inv)} a ${m.PrecioConImpuestos.ToString("0.00", Inv)}"));
        // Dates are shown only when validity is on and both dates are present; otherwise the text
        // says "sin vigencia".
        string vigencia = p.TieneVigencia && p.FechaInicio != null && p.FechaFin != null
            ? $"vigente del {((DateTime)p.FechaInicio).ToString("dd/MM/yyyy", Inv)} al {((DateTime)p.FechaFin).ToString("dd/MM/yyyy", Inv)}"
            : "sin vigencia";
        string niveles = p.Niveles.Count == 0 ? "todos"
            : string.Join(", ", p.Niveles.OrderBy(x => x));
        return $"«{p.Nombre?.Trim()}»: {p.Miembros.Count} artículo(s) — {lineas}; por ticket: "
               + $"{(p.LimitePorTicket is > 0 and var l ? l.ToString(Inv) : "sin límite")}; campaña: "
               + $"{(p.CantidadLimite is > 0 and var t ? t.ToString(Inv) : "sin tope")}; "
               + $"{AlcancePromocionesRepo.Describir(p.Tiendas)}; "
               + $"niveles: {niveles}; {vigencia}; {(p.Activo ? "activo" : "inactivo")}.";
    }
}

// Segunda copia de ArticuloParaPaquete: la que se compila está en ArticuloParaPaquete.cs (con los nombres que leen sus llamantes).
#if COPIA_REPETIDA
/// <summary>Artículo de un renglón del paquete.</summary>
/// <param name="Costo">El costo del artículo; <c>null</c> cuando no se piden costos o no hay un costo positivo.</param>
public sealed record ArticuloParaPaquete(int IdArticulo, string Clave, string Nombre, decimal? PrecioVenta, Fiscal Fiscal, decimal? Costo);
#endif
