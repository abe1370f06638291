global using System;
global using System.Collections.Generic;
global using System.Data;
global using System.Drawing;
global using System.Linq;
global using System.Threading.Tasks;
global using System.Windows.Forms;
global using DevExpress.XtraEditors;
global using DevExpress.XtraGrid.Columns;
global using DevExpress.XtraGrid.Views.Grid;
global using Microsoft.Data.SqlClient;
using System.Text;
using System.Globalization;
using IxriZo.Configuracion;
using DevExpress.XtraReports.UI;

namespace IxriZo.Restaurante
{

// ============================================================
// ComandaService
// ============================================================
public sealed partial class ComandaService
{
    public void ReabrirComanda(int idComanda, int idUsuario, int? idAutoriza)
    {
        using var cnn = Abrir();
        using var tx  = cnn.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
        try
        {
            // The row is read under UPDLOCK/HOLDLOCK so that no other session can change its
            // status or attach a sale between these checks and the UPDATE below; the lock is held
            // until Commit or Rollback.
            int st; int? idMesa, idVenta; string folio;
            using (var c = new SqlCommand(@"
                    SELECT Status, IdMesa, IdVenta, ISNULL(Folio,'') FROM dbo.MaestroComandas WITH (UPDLOCK, HOLDLOCK)
                    WHERE IdComanda = @c", cnn, tx))
            {
                c.Parameters.AddWithValue("@c", idComanda);
                using var rd = c.ExecuteReader();
                if (!rd.Read()) throw new InvalidOperationException("No se encontró la cuenta.");
                st    = Convert.ToInt32(rd.GetValue(0));
                idMesa   = rd.IsDBNull(1) ? null : rd.GetInt32(1);
                idVenta  = rd.IsDBNull(2) ? (int?)null : rd.GetInt32(2);
                folio = rd.IsDBNull(3) ? "" : rd.GetString(3);
            }
            // Cobrada ⇒ impedir (un cobro se cancela, no se "reabre").
            if (idVenta.HasValue && idVenta.Value > 0)
                throw new InvalidOperationException($"La cuenta {folio} ya está COBRADA (venta #{idVenta}). Una cuenta cobrada no se " +
                    "reabre: si el cobro fue un error, cancele la venta — eso revierte dinero e inventario juntos.");
            // The order of checks matters: a paid tab is rejected first (even if its status is 5),
            // then a cancelled one (6); only 4 and 5 count as closed, and any other status is
            // taken as already open.
            if (st == 6) throw new InvalidOperationException(
                "Esa cuenta está CANCELADA. Una cancelación no se deshace: capture una cuenta nueva.");
            if (st != 5 && st != 4) throw new InvalidOperationException("Esa cuenta ya está abierta.");
            if (idMesa.HasValue && idMesa.Value > 0)
            {
                int mesa = idMesa.Value;
                // Unidas no se reparten entre cuentas: si el grupo ya tiene otra
                // cuenta abierta, reabrir "en su mesa" las duplicaría.
                int? grupoCta = ObtenerIdGrupoMesa(mesa, cnn, tx);
                // With a table group, the search covers every table in the group, so an open tab
                // on any joined table blocks the reopen, not just one on the tab's own table.
                string donde = grupoCta.HasValue
                    ? @"(mc2.IdMesa = @m OR mc2.IdMesa IN (
                               SELECT mg.IdMesa FROM dbo.Mesas mg WHERE mg.IdGrupoMesa = @g))"
                    : "mc2.IdMesa = @m";
                // UPDLOCK/HOLDLOCK also locks the range searched, so two reopens on the same table
                // or group cannot both find it free and both commit.
                using (var chk = new SqlCommand(@"
                        SELECT TOP 1 ISNULL(mc2.Folio,'') FROM dbo.MaestroComandas mc2 WITH (UPDLOCK, HOLDLOCK)
                        WHERE " + donde + @" AND mc2.IdComanda <> @c AND mc2.Status NOT IN (5,6)", cnn, tx))
                {
                    chk.Parameters.AddWithValue("@m", mesa);
                    chk.Parameters.AddWithValue("@c", idComanda);
                    if (grupoCta.HasValue) chk.Parameters.AddWithValue("@g", grupoCta.Value);
                    // ExecuteScalar returns null when no row matches; Folio is wrapped in ISNULL,
                    // so a matching row always yields a string, possibly empty, and still counts
                    // as occupied.
                    string? ocupada = chk.ExecuteScalar() as string;
                    if (ocupada != null)
                        throw new InvalidOperationException("La mesa (o su grupo de mesas unidas) ya tiene otra cuenta abierta (" + ocupada + "). Ciérrela o muévala antes de reabrir esta.");
                }
                // A grouped table marks the whole group occupied; a single table is set to status
                // 2 directly. Tabs with no table (takeaway, delivery) skip this block.
                if (grupoCta.HasValue)
                    MarcarMesasGrupoOcupadas(grupoCta.Value, cnn, tx);
                else
                    using (var m = new SqlCommand("UPDATE dbo.Mesas SET Status = 2 WHERE IdMesa = @m", cnn, tx))
                    { m.Parameters.AddWithValue("@m", mesa); m.ExecuteNonQuery(); }
            }
            // LEFT(..., 500) keeps the notes within 500 characters; each reopen appends " |
            // REABIERTA" again, so after many reopens the oldest text stays and the newest marks
            // are cut off.
            using (var u = new SqlCommand(@"
                    UPDATE dbo.MaestroComandas
                       SET Status = 1, FechaCierre = NULL,
                           Observaciones = LEFT(ISNULL(Observaciones,'') + ' | REABIERTA', 500)
                     WHERE IdComanda = @c", cnn, tx))
            { u.Parameters.AddWithValue("@c", idComanda); u.ExecuteNonQuery(); }
            // The audit entry goes into the same transaction, so the log and the status change are
            // committed or rolled back together.
            RegistrarAccionComanda(cnn, tx, "Reabierta", idComanda, 0, 0, "", 0m, 0m,
                "Cuenta reabierta para continuar (cerrada sin cobrar)", idUsuario, idAutoriza);
            tx.Commit();
        }
        catch { try { tx.Rollback(); } catch { } throw; }
    }

    /// <summary>
    /// Cuentas recientes cerradas SIN cobrar (Status=5): las que aparecen como
    /// "Cerrada sin cobrar" en la hoja de corte. Se muestran para poder
    /// reabrirlas con <see cref="ReabrirComanda"/>. Acotadas a las últimas 36 h.
    /// </summary>
    public System.Data.DataTable ObtenerCuentasReabribles()
    {
        var dt = new System.Data.DataTable();
        using var cnn = Abrir();
        // The store filter is added only when the column exists, so databases without IdTienda
        // list tabs from every store.
        bool filtraTienda = ColumnaExiste(cnn, null, "MaestroComandas", "IdTienda");
        string wTienda = filtraTienda ? " AND mc.IdTienda = @tienda" : "";
        // The 36-hour window is measured from the database clock expression, not the client's.
        // Tabs with a sale are excluded even if their status is 5.
        using var da = new SqlDataAdapter($@"
                SELECT mc.IdComanda, ISNULL(mc.Folio,'') AS Folio,
                       ISNULL(m.Numero, CASE ISNULL(mc.TipoServicio,1) WHEN 3 THEN 'DOMICILIO'
                                             WHEN 4 THEN 'PLATAFORMA' WHEN 2 THEN 'LLEVAR' ELSE '—' END) AS Mesa,
                       ISNULL(ms.Nombre,'') AS Mesero,
                       'Cerrada sin cobrar' AS Estado,
                       mc.FechaApertura, mc.FechaCierre, ISNULL(mc.Total,0) AS Total
                FROM   dbo.MaestroComandas mc
                LEFT   JOIN dbo.Mesas m   ON m.IdMesa = mc.IdMesa
                LEFT   JOIN dbo.Meseros ms ON ms.IdMesero = mc.IdMesero
                WHERE  mc.IdVenta IS NULL
                  AND  mc.Status = 5
                  AND  mc.FechaApertura >= DATEADD(HOUR, -36, {Configuracion.HorarioSistema.SqlAhora()}){wTienda}
                ORDER  BY mc.FechaApertura DESC", cnn);
        if (filtraTienda) da.SelectCommand.Parameters.AddWithValue("@tienda", Program.IdTienda);
        da.Fill(dt);
        return dt;
    }

    /// <summary>JOIN a ListasPrecios que solo deja pasar listas activas (cuando la base tiene la columna Activo).</summary>
    private static string JoinListaActiva(SqlConnection cnn, SqlTransaction? tx,
                                          string alias, string columnaLista)
    {
        // BD sin columna Activo (instalaciones viejas): JOIN simple, sin
        // filtrar por estado de la lista.
        if (!ColumnaExiste(cnn, tx, "ListasPrecios", "Activo"))
            return $"JOIN dbo.ListasPrecios {alias} ON {alias}.IdListaPrecio = {columnaLista}";
        // ISNULL(Activo, 1) treats a NULL Activo as active; only an explicit 0 filters the list
        // out.
        return $"JOIN dbo.ListasPrecios {alias} ON {alias}.IdListaPrecio = {columnaLista} AND ISNULL({alias}.Activo, 1) = 1";
    }

    /// <summary>Columna T-SQL 0/1 "la lista del alias está activa". Null-safe: también vale con LEFT JOIN (lista clavada pero borrada o inactiva ⇒ 0).</summary>
    private static string ExpresionListaActiva(SqlConnection cnn, SqlTransaction? tx, string alias)
    {
        if (!ColumnaExiste(cnn, tx, "ListasPrecios", "Activo"))
            return $"CAST(CASE WHEN {alias}.IdListaPrecio IS NOT NULL THEN 1 ELSE 0 END AS BIT)";
        // With a LEFT JOIN, a missing list gives a NULL IdListaPrecio and so 0, whether the list
        // was deleted or never existed.
        return $"CAST(CASE WHEN {alias}.IdListaPrecio IS NOT NULL AND ISNULL({alias}.Activo, 1) = 1 THEN 1 ELSE 0 END AS BIT)";
    }

    /// <summary>
    /// Orden NULL is sorted as int.MaxValue, so unnumbered platforms come after every numbered one.
    /// Nombre and then IdPlataforma break ties, which keeps the order stable for equal names.
    /// </summary>
    internal static string OrdenPlataformas(bool conOrden, string alias)
        => conOrden
            // NULL al final: las plataformas nuevas (sin Orden) quedan
            // abajo, por nombre; arriba, la numeración que definió el dueño.
            ? $"ISNULL({alias}.Orden, {int.MaxValue}), {alias}.Nombre, {alias}.IdPlataforma"
            : $"{alias}.Nombre, {alias}.IdPlataforma";

    private static bool TablaExisteTx(SqlConnection cnn, SqlTransaction? tx, string tabla)
    {
        // OBJECT_ID with type N'U' finds user tables only; a view with the same name counts as
        // missing.
        using var c = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn, tx);
        c.Parameters.Add("@t", System.Data.SqlDbType.NVarChar, 256).Value = $"dbo.{tabla}";
        // The schema prefix dbo is always added here, so callers pass the bare table name.
        return Convert.ToInt32(c.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture) == 1;
    }

    // ----------------------------------------------------------
    // Lista de precios POR CANAL, separada de la del plato.
    // Cada canal lee la lista del plato mientras no tenga la suya.
    //   - Plataforma (Rappi, DiDi…): su columna en PlataformasDelivery → Deliverect.
    //   - Para llevar / domicilio  : la tabla ListasPrecioServicio.
    // ----------------------------------------------------------
    /// <summary>Copia al crear la cuenta la lista POR CANAL (para llevar / domicilio). Las plataformas se resuelven aparte, en Deliverect.</summary>
    internal static void CopiarListaDelServicioEnTx(SqlConnection cnn, SqlTransaction? tx, int idComanda, int tipoServicio)
    {
        // Only takeaway and delivery copy a list; any other channel returns without touching the
        // tab.
        if (tipoServicio != IxriZo.Core.Restaurante.CanalesPedido.TipoParaLlevar
            && tipoServicio != IxriZo.Core.Restaurante.CanalesPedido.TipoDomicilio) return;
        // Each missing column or table ends the copy quietly, so older databases still create
        // tabs, priced from the default list.
        if (!ColumnaExiste(cnn, tx, "MaestroComandas", "IdListaPrecio")) return;
        if (!TablaExisteTx(cnn, tx, "ListasPrecioServicio")) return;

        // Una lista inactiva no se copia: la cuenta queda en la lista
        // predeterminada.
        using var c = new SqlCommand($@"
UPDATE mc SET mc.IdListaPrecio = s.IdListaPrecio
FROM dbo.MaestroComandas mc
JOIN dbo.ListasPrecioServicio s ON s.TipoServicio = @t
{JoinListaActiva(cnn, tx, "lp", "s.IdListaPrecio")}
WHERE mc.IdComanda = @c;", cnn, tx);
        // When the channel has no row, or its list is inactive or deleted, the JOIN matches
        // nothing and the tab keeps whatever IdListaPrecio it already had.
        c.Parameters.Add("@t", System.Data.SqlDbType.Int).Value = tipoServicio;
        c.Parameters.Add("@c", System.Data.SqlDbType.Int).Value = idComanda;
        c.ExecuteNonQuery();
    }

    /// <summary>Todo el mapeo canal → lista de una sola consulta. Cada canal se entrega aparte.</summary>
    public Dictionary<int, ListaCanal> ListasDeServicio()
    {
        // Los dos canales siempre están en el mapa: uno sin fila en
        // ListasPrecioServicio queda sin lista.
        var mapa = new Dictionary<int, ListaCanal>
        {
            [IxriZo.Core.Restaurante.CanalesPedido.TipoParaLlevar] = new ListaCanal(null, null, true),
            [IxriZo.Core.Restaurante.CanalesPedido.TipoDomicilio]  = new ListaCanal(null, null, true)
        };
        using var cnn = Abrir();
        // Without the table, both channels come back as "no list" and active, the same as channels
        // with no configured row.
        if (!TablaExisteTx(cnn, null, "ListasPrecioServicio")) return mapa;

        // LEFT JOIN: que el nombre o Activo no se puedan resolver (lista borrada,
        // fila inconsistente) NO debe tirar el canal al catálogo de golpe.
        using var cmd = new SqlCommand($@"
SELECT s.TipoServicio, s.IdListaPrecio, lp.Nombre, {ExpresionListaActiva(cnn, null, "lp")}
FROM dbo.ListasPrecioServicio s
LEFT JOIN dbo.ListasPrecios lp ON lp.IdListaPrecio = s.IdListaPrecio
WHERE s.TipoServicio IN (2, 3);", cnn);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            int tipo = Convert.ToInt32(rd.GetValue(0), CultureInfo.InvariantCulture);
            // A row with a NULL list leaves the default entry in place instead of storing a null
            // id.
            if (rd.IsDBNull(1)) continue;          // sin lista ⇒ catálogo: no hay nada que clavar
            // When the name is NULL, the list is taken as missing: the id is kept but reported
            // inactive, so a caller can show a pinned list that no longer resolves.
            bool hayLista = !rd.IsDBNull(2);
            mapa[tipo] = new ListaCanal(
                Convert.ToInt32(rd.GetValue(1), CultureInfo.InvariantCulture),
                hayLista ? rd.GetValue(2)?.ToString() : null,
                hayLista && Convert.ToBoolean(rd.GetValue(3), CultureInfo.InvariantCulture));
        }
        return mapa;
    }

    /// <summary>
    /// Plataformas configuradas: nombre + lista que aplican por orden + comisión + estado.
    /// Incluye la descripción de la lista para mostrarla en el catálogo.
    /// </summary>
    public DataTable ObtenerPlataformasConLista(bool soloActivas)
    {
        var t = new DataTable();
        using var cnn = Abrir();
        // An empty DataTable with no columns comes back here; callers that read columns by name
        // must handle that.
        if (!TablaExisteTx(cnn, null, "PlataformasDelivery")) return t;     // script no aplicado
        bool conOrden = ColumnaExiste(cnn, null, "PlataformasDelivery", "Orden");
        using var da = new SqlDataAdapter($@"
SELECT p.IdPlataforma, p.Nombre, p.IdListaPrecio, lp.Nombre AS Lista,
       {ExpresionListaActiva(cnn, null, "lp")} AS ListaActiva,
       p.ComisionPct, p.Activo, {(conOrden ? "p.Orden" : "CAST(NULL AS INT)")} AS Orden
FROM dbo.PlataformasDelivery p
LEFT JOIN dbo.ListasPrecios lp ON lp.IdListaPrecio = p.IdListaPrecio"
            + (soloActivas ? " WHERE ISNULL(p.Activo, 1) = 1" : "")
            + " ORDER BY " + OrdenPlataformas(conOrden, "p"), cnn);
        da.Fill(t);
        return t;
    }

    /// <summary>
    /// Fija la lista de precios de un canal SIN plataforma (solo para llevar o a
    /// domicilio). Devuelve false si la lista no cambió.
    /// </summary>
    public bool GuardarListaServicio(int tipoServicio, int? idListaPrecio, int? idAutoriza)
    {
        if (tipoServicio != IxriZo.Core.Restaurante.CanalesPedido.TipoParaLlevar
            && tipoServicio != IxriZo.Core.Restaurante.CanalesPedido.TipoDomicilio)
            throw new ArgumentOutOfRangeException(nameof(tipoServicio), "Solo para llevar (2) y domicilio (3) tienen lista de servicio.");

        // Zero or negative ids are stored as NULL, meaning "no list", so 0 and null compare equal
        // in the no-change check below.
        if (idListaPrecio is not > 0) idListaPrecio = null;
        using var cnn = Abrir();
        using var tx = cnn.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
        try
        {
            if (!TablaExisteTx(cnn, tx, "ListasPrecioServicio"))
                throw new InvalidOperationException("Esta base todavía no tiene las listas de para llevar y domicilio: falta aplicar la actualización de IxriZo (Administración → Verificar/Reparar tablas). No se guardó nada.");

            // UPDLOCK: dos capturas a la vez no se pisan al leer la lista
            // anterior y escribir la nueva.
            int? antes; bool existia;
            // HOLDLOCK also covers the case where no row exists yet, so two first-time saves
            // cannot both INSERT a row for the same channel.
            using (var cur = new SqlCommand("SELECT IdListaPrecio FROM dbo.ListasPrecioServicio WITH (UPDLOCK, HOLDLOCK) WHERE TipoServicio = @t", cnn, tx))
            {
                cur.Parameters.Add("@t", System.Data.SqlDbType.Int).Value = tipoServicio;
                using var rd = cur.ExecuteReader();
                existia = rd.Read();
                antes = existia && !rd.IsDBNull(0) ? Convert.ToInt32(rd.GetValue(0), CultureInfo.InvariantCulture) : null;
            }
            // The commit releases the locks; no row is written and nothing is logged.
            if (antes == idListaPrecio) { tx.Commit(); return false; }   // sin cambio ⇒ no se estorba ni se audita

            // existia is true even when the row holds a NULL list, so that case is an UPDATE and a
            // primary-key duplicate is avoided.
            using (var cmd = new SqlCommand(existia
                ? "UPDATE dbo.ListasPrecioServicio SET IdListaPrecio = @l WHERE TipoServicio = @t"
                : "INSERT INTO dbo.ListasPrecioServicio (TipoServicio, IdListaPrecio) VALUES (@t, @l)", cnn, tx))
            {
                cmd.Parameters.Add("@l", System.Data.SqlDbType.Int).Value = idListaPrecio ?? (object)DBNull.Value;
                cmd.Parameters.Add("@t", System.Data.SqlDbType.Int).Value = tipoServicio;
                cmd.ExecuteNonQuery();
            }
            EscribirBitacoraCanalEnTx(cnn, tx, tipoServicio, null,
                IxriZo.Core.Restaurante.CanalesPedido.Servicio(tipoServicio), antes, idListaPrecio, idAutoriza);
            tx.Commit();
            return true;
        }
        catch { try { tx.Rollback(); } catch { } throw; }
    }

    /// <summary>Crea o actualiza una plataforma y devuelve su id.</summary>
    public int GuardarPlataforma(int idPlataforma, string nombre,
                                 int? idListaPrecio, decimal comisionPct, bool activo, int? idAutoriza = null,
                                 int? orden = null)
    {
        // Same normalisation as for channels: a non-positive id means no list.
        if (idListaPrecio is not > 0) idListaPrecio = null;
        nombre = (nombre ?? string.Empty).Trim();
        using var cnn = Abrir();
        using var tx = cnn.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
        try
        {
            // Lista ANTERIOR ⇒ se puede registrar lo que cambió.
            // UPDLOCK: editar y borrar no se cruzan — esto corre entre la
            // confirmación y el cambio, y antes podía escribir sobre una fila
            // que otro ya se había llevado (0 filas, sin avisar: el dueño
            // creía guardado algo que no estaba).
            int? antes = null;
            // A new platform (id ≤ 0) has no previous list, so antes stays null and giving it a
            // list at creation is logged as a change.
            if (idPlataforma > 0)
                using (var cur = new SqlCommand("SELECT IdListaPrecio FROM dbo.PlataformasDelivery WITH (UPDLOCK, HOLDLOCK) WHERE IdPlataforma = @id", cnn, tx))
                {
                    cur.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idPlataforma;
                    using var rd = cur.ExecuteReader();
                    if (!rd.Read()) throw new InvalidOperationException("La plataforma ya no existe: alguien la borró mientras se editaba. No se guardó nada.");
                    antes = rd.IsDBNull(0) ? null : Convert.ToInt32(rd.GetValue(0), CultureInfo.InvariantCulture);
                }

            // Base sin la columna Orden ⇒ se guarda sin orden.
            bool conOrden = ColumnaExiste(cnn, tx, "PlataformasDelivery", "Orden");
            // An explicit orden is used as given; an edit with orden null leaves the stored Orden
            // untouched. For example, with a current maximum of 30, a new platform gets 40; in an
            // empty table it gets 10.
            if (conOrden && idPlataforma <= 0 && orden == null)
            {
                // Nueva y SIN número ⇒ al final, de 10 en 10.
                using var mx = new SqlCommand("SELECT ISNULL(MAX(Orden), 0) + 10 FROM dbo.PlataformasDelivery WITH (UPDLOCK, HOLDLOCK)", cnn, tx);
                orden = Convert.ToInt32(mx.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
            string setOrden = conOrden && orden != null ? ", Orden=@o" : string.Empty;
            string colOrden = conOrden && orden != null ? ", Orden" : string.Empty;
            string valOrden = conOrden && orden != null ? ",@o" : string.Empty;
            using var cmd = new SqlCommand(idPlataforma > 0
                ? $"UPDATE dbo.PlataformasDelivery SET Nombre=@n, IdListaPrecio=@l, ComisionPct=@co, Activo=@a{setOrden} WHERE IdPlataforma=@id; SELECT @id;"
                : $"INSERT INTO dbo.PlataformasDelivery (Nombre, IdListaPrecio, ComisionPct, Activo{colOrden}) VALUES (@n,@l,@co,@a{valOrden}); SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, tx);
            // @o is added only when the SQL text refers to it; @id is always added, and the INSERT
            // just ignores it.
            if (setOrden.Length > 0) cmd.Parameters.Add("@o", System.Data.SqlDbType.Int).Value = orden!.Value;
            cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idPlataforma;
            // The name is trimmed and cut to 80 characters to match the parameter size; the log
            // receives the trimmed name before the cut.
            cmd.Parameters.Add("@n", System.Data.SqlDbType.NVarChar, 80).Value = nombre.Length > 80 ? nombre[..80] : nombre;
            cmd.Parameters.Add("@l", System.Data.SqlDbType.Int).Value = idListaPrecio ?? (object)DBNull.Value;
            // Decimal(9,4) holds up to 99999.9999; a commission with more than four decimals is
            // rounded by the provider when sent.
            cmd.Parameters.Add("@co", System.Data.SqlDbType.Decimal).Precision = 9;
            cmd.Parameters["@co"].Scale = 4;
            cmd.Parameters["@co"].Value = comisionPct;
            cmd.Parameters.Add("@a", System.Data.SqlDbType.Bit).Value = activo;
            // UPDATE returns the same @id and INSERT returns the new identity, so both branches
            // give back the platform's id.
            idPlataforma = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            // Solo si CAMBIÓ (alta = null con lista ⇒ queda; reeditar sin tocar ⇒ nada)
            if (antes != idListaPrecio)
                EscribirBitacoraCanalEnTx(cnn, tx, IxriZo.Core.Restaurante.CanalesPedido.TipoPlataforma, idPlataforma, nombre, antes, idListaPrecio, idAutoriza);
            tx.Commit();
            return idPlataforma;
        }
        catch { try { tx.Rollback(); } catch { } throw; }
    }

    /// <summary>
    /// Códigos de canal de Deliverect asignados a esta plataforma.
    /// </summary>
    public List<int> CanalesDeliverectDe(int idPlataforma)
    {
        var lista = new List<int>();
        // Ids of zero or less, or a database without the table, give an empty list instead of an
        // error.
        if (idPlataforma <= 0) return lista;
        using var cnn = Abrir();
        if (!TablaExisteTx(cnn, null, "PlataformaCanales")) return lista;
        using var cmd = new SqlCommand("SELECT Canal FROM dbo.PlataformaCanales WHERE IdPlataforma = @p ORDER BY Canal", cnn);
        cmd.Parameters.Add("@p", System.Data.SqlDbType.Int).Value = idPlataforma;
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) lista.Add(Convert.ToInt32(rd.GetValue(0), CultureInfo.InvariantCulture));
        return lista;
    }

    /// <summary>Revisa dónde se usa la plataforma antes de borrarla.</summary>
    public IxriZo.Core.Catalogos.BorradoCatalogoPlan.Resultado VerificarBorradoPlataforma(int idPlataforma, string nombre)
        => IxriZo.Edicion.CatalogoUsoService.Verificar(
            IxriZo.Edicion.CatalogoEsquema.Leer("PlataformasDelivery"),
            idPlataforma, nombre,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            IxriZo.Core.Restaurante.CanalesPedido.PrefijosUsoPlataforma,
            new HashSet<string>(IxriZo.Core.Restaurante.CanalesPedido.ColumnasQueNoSonUso, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The delete runs outside a transaction and without a prior check; integrity is left to the
    /// foreign keys.
    /// </summary>
    public void EliminarPlataforma(int idPlataforma)
    {
        using var cnn = Abrir();
        using var cmd = new SqlCommand("DELETE FROM dbo.PlataformasDelivery WHERE IdPlataforma = @p", cnn);
        cmd.Parameters.Add("@p", System.Data.SqlDbType.Int).Value = idPlataforma;
        try
        {
            cmd.ExecuteNonQuery();
        }
        catch (SqlException ex) when (ex.Number == 547)   // FK: alguien la referencia
        {
            throw new InvalidOperationException("No se eliminó: la plataforma se acaba de usar (una comanda, una orden o un canal de Deliverect la tiene). Se puede desactivar.", ex);
        }
    }

    /// <summary>
    /// A missing id affects zero rows and raises no error.
    /// </summary>
    public void DesactivarPlataforma(int idPlataforma)
    {
        using var cnn = Abrir();
        using var cmd = new SqlCommand("UPDATE dbo.PlataformasDelivery SET Activo = 0 WHERE IdPlataforma = @p", cnn);
        cmd.Parameters.Add("@p", System.Data.SqlDbType.Int).Value = idPlataforma;
        cmd.ExecuteNonQuery();
    }

}
}
