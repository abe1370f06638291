/*
 * Reads and writes the CRM tables for prospects, opportunities, stage history, interactions and
 * follow-ups, and links opportunities to quotes, while the decisions come from the rule classes it
 * calls (EtapaCrm, SeguimientoCrm, TableroCrm, EmbudoCrm, ReporteEmbudoCrm). Most reads go through
 * Tabla or Escalar, which open a new connection for each call. Multi-step writes share one
 * connection and transaction through the *EnTx helpers, so a quote save can create and advance its
 * opportunity in the caller's transaction. Queries that depend on who is asking append the
 * fragment from CrmContexto.Visibilidad on a vendor column, so rows outside the context's view are
 * left out. Each row-changing action also moves the prospect's FechaUltimaActividad forward, which
 * feeds the days-without-activity alert.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Crm;
using IxriZo.Helpers;

namespace IxriZo.Crm;

/// <summary>
/// Acceso a las tablas crm_* del módulo de prospectos: catálogos, prospectos, oportunidades,
/// bitácora de interacciones y el enganche con las cotizaciones. Las reglas viven en
/// IxriZo.Core.Crm; aquí sólo se lee y se graba.
/// </summary>
internal static class CrmService
{
    /// <summary>Los catálogos que llenan los combos.</summary>
    public enum Catalogo { Giros, Origenes, MotivosPerdida, TipoInteraccion, CanalInteraccion }

    /// <summary>
    /// Configuration key read by DiasAlerta; the raw text goes to SeguimientoCrm.LeerDiasAlerta,
    /// which turns it into the threshold.
    /// </summary>
    private const string ClaveDiasAlerta = "CRM_DIAS_SIN_ACTIVIDAD";

    // ───────── utilerías ─────────

    private static DataTable Tabla(string sql, params (string Nombre, object? Valor)[] ps)
    {
        // Each call opens and disposes its own connection, so reads through Tabla never join a
        // caller's transaction.
        using var cnn = SqlConnectionFactory.OpenNew();
        // No transaction is passed, so the command runs on its own against the new connection.
        using var cmd = Comando(cnn, null, sql, ps);
        var dt = new DataTable();
        // The adapter runs the command and loads every returned row into the table; only the
        // adapter is disposed here, and the connection is closed when the method ends.
        using (var da = new SqlDataAdapter(cmd)) da.Fill(dt);
        // Callers read columns either by position or by the aliases in their SELECT, so the column
        // order of each query matters.
        return dt;
    }

    /// <summary>
    /// Builds a command on the given connection and, when tx is not null, enlists it in that
    /// transaction, so all statements of one operation commit or roll back together.
    /// </summary>
    private static SqlCommand Comando(SqlConnection cnn, SqlTransaction? tx, string sql,
        params (string Nombre, object? Valor)[] ps)
    {
        // The transaction has to be set on the command itself; SqlClient rejects a command run on
        // a connection that has a pending transaction the command does not carry.
        var cmd = new SqlCommand(sql, cnn, tx);
        // A C# null becomes DBNull.Value, because a parameter whose Value is null is treated as
        // not supplied and the statement fails. AddWithValue infers the SQL type from the CLR
        // value.
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        // The caller owns the returned command and disposes it.
        return cmd;
    }

    /// <summary>
    /// Runs a statement on a fresh connection and returns the first column of the first row. It is
    /// also used for UPDATE batches whose result is ignored.
    /// </summary>
    private static object? Escalar(string sql, params (string, object?)[] ps)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        using var cmd = Comando(cnn, null, sql, ps);
        // ExecuteScalar gives null when no row comes back and DBNull when the value is NULL.
        var o = cmd.ExecuteScalar();
        // Both cases end as null, so callers can test with patterns such as "is int" or "as
        // string".
        return o == DBNull.Value ? null : o;
    }

    /// <summary>
    /// Expects the id in column 0 and the display text in column 1. A NULL text becomes an empty
    /// string, so every option has a text.
    /// </summary>
    private static List<CrmOpcion> Lista(DataTable dt)
        => dt.AsEnumerable().Select(r => new CrmOpcion(Convert.ToInt32(r[0]), Convert.ToString(r[1]) ?? "")).ToList();

    /// <summary>
    /// Maps a database NULL to null and any other value to an int; used for nullable foreign keys.
    /// </summary>
    private static int? IntN(object o) => o == DBNull.Value ? null : Convert.ToInt32(o);
    /// <summary>
    /// Same as IntN but for text columns.
    /// </summary>
    private static string? StrN(object o) => o == DBNull.Value ? null : Convert.ToString(o);

    // ───────── esquema, contexto y textos ─────────

    /// <summary>¿Está el esquema del CRM (v613)?</summary>
    internal static ResultadoSonda SondearEsquema()
        => SondaEsquema.Preguntar("CrmService",
            "SELECT CASE WHEN OBJECT_ID(N'dbo.crm_Prospectos', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.crm_Interacciones', N'U') IS NOT NULL THEN 1 ELSE 0 END");

    /// <summary>Contexto del propio sistema: ve todo y no tiene vendedor.</summary>
    public static CrmContexto Sistema()
        => new(Program.UsuarioActual?.IdUsuario ?? 0, null, true, Program.IdTienda);

    /// <summary>Umbral de días sin actividad (configuración CRM_DIAS_SIN_ACTIVIDAD).</summary>
    public static int DiasAlerta() => SeguimientoCrm.LeerDiasAlerta(new ConfigService().Get(ClaveDiasAlerta));

    /// <summary>
    /// Money formatting is delegated to PresentacionCrm so the screens and the rules share one
    /// format.
    /// </summary>
    public static string Pesos(decimal monto) => PresentacionCrm.Pesos(monto);

    /// <summary>El texto de cada agrupación del reporte.</summary>
    public static string Titulo(AgrupacionCrm a) => a switch
    {
        AgrupacionCrm.Etapa => "Etapa",
        AgrupacionCrm.Vendedor => "Vendedor",
        AgrupacionCrm.Giro => "Giro",
        AgrupacionCrm.Origen => "Origen",
        _ => "Motivo de pérdida",
    };

    // ───────── catálogos ─────────

    /// <summary>Las etapas del embudo (activas e inactivas), por id.</summary>
    public static Dictionary<int, EtapaDef> Etapas()
        => Tabla("SELECT IdEtapa, Nombre, Orden, ProbabilidadDefault, EsGanada, EsPerdida, AvanzaAlCotizar, Activo FROM dbo.crm_Etapas")
            .AsEnumerable().Select(r => new EtapaDef(r.Field<int>(0), r.Field<string>(1), r.Field<int>(2), r.Field<decimal>(3),
                r.Field<bool>(4), r.Field<bool>(5), r.Field<bool>(6), r.Field<bool>(7)))
            .ToDictionary(e => e.Id);

    /// <summary>La primera etapa activa y abierta por orden: donde nace una oportunidad.</summary>
    public static EtapaDef? PrimeraAbierta(Dictionary<int, EtapaDef> etapas)
        => etapas.Values.Where(e => e.Activo && !EtapaCrm.EsCerrada(e)).OrderBy(e => e.Orden).ThenBy(e => e.Id).FirstOrDefault();

    /// <summary>
    /// Maps each combo catalog to its table and id column. The default branch covers
    /// CanalInteraccion. These names are interpolated into SQL in Opciones, so they come only from
    /// this fixed switch.
    /// </summary>
    private static (string Tabla, string Id) TablaDe(Catalogo c) => c switch
    {
        Catalogo.Giros => ("crm_Giros", "IdGiro"),
        Catalogo.Origenes => ("crm_Origenes", "IdOrigen"),
        Catalogo.MotivosPerdida => ("crm_MotivosPerdida", "IdMotivoPerdida"),
        Catalogo.TipoInteraccion => ("crm_TiposInteraccion", "IdTipoInteraccion"),
        _ => ("crm_CanalesInteraccion", "IdCanal"),
    };

    /// <summary>Las filas activas del catálogo, más la inactiva que el registro ya tiene.</summary>
    public static List<CrmOpcion> Opciones(Catalogo c, int? incluir = null)
    {
        // Table and column names are taken from TablaDe; only the value to include travels as a
        // parameter.
        var (t, id) = TablaDe(c);
        // With incluir null the test "{id} = NULL" is never true, so only active rows come back.
        // With incluir 7 the inactive row 7 is added, so an edit form can still show the value a
        // record already has.
        return Lista(Tabla($"SELECT {id}, Nombre FROM dbo.{t} WHERE Activo = 1 OR {id} = @inc ORDER BY Orden, Nombre",
            ("@inc", incluir)));
    }

    /// <summary>Los vendedores activos, más el que el registro ya tiene.</summary>
    public static List<CrmOpcion> Vendedores(int? incluir = null)
        => Lista(Tabla("SELECT IdVendedor, Nombre FROM dbo.Vendedores WHERE ISNULL(Activo,1) = 1 OR IdVendedor = @inc ORDER BY Nombre",
            ("@inc", incluir)));

    /// <summary>Tabla, columna id y título de cada catálogo editable.</summary>
    public static (string Tabla, string Id, string Titulo) DatosCatalogo(CatalogoCrm c) => c switch
    {
        CatalogoCrm.Etapas => ("crm_Etapas", "IdEtapa", "Etapas del embudo"),
        CatalogoCrm.Origenes => ("crm_Origenes", "IdOrigen", "Orígenes del prospecto"),
        CatalogoCrm.Giros => ("crm_Giros", "IdGiro", "Giros"),
        CatalogoCrm.MotivosPerdida => ("crm_MotivosPerdida", "IdMotivoPerdida", "Motivos de pérdida"),
        CatalogoCrm.TiposInteraccion => ("crm_TiposInteraccion", "IdTipoInteraccion", "Tipos de interacción"),
        _ => ("crm_CanalesInteraccion", "IdCanal", "Canales de contacto"),
    };

    /// <summary>Todas las filas del catálogo, con el id en la primera columna.</summary>
    public static DataTable ListarCatalogo(CatalogoCrm c)
    {
        // The title in the tuple is not needed for listing.
        var (t, id, _) = DatosCatalogo(c);
        // Stages get their extra columns with display aliases; the other catalogs return id, name,
        // order and active. The id is always the first column.
        return c == CatalogoCrm.Etapas
            ? Tabla("SELECT IdEtapa, Nombre, Orden, ProbabilidadDefault AS [Probabilidad %], EsGanada AS Ganada, EsPerdida AS Perdida, " +
                    "AvanzaAlCotizar AS [Avanza al cotizar], Activo FROM dbo.crm_Etapas ORDER BY Orden, Nombre")
            : Tabla($"SELECT {id}, Nombre, Orden, Activo FROM dbo.{t} ORDER BY Orden, Nombre");
    }

    // ───────── prospectos ─────────

    private const string SqlEtapaVisible =
        "(SELECT TOP 1 o.IdEtapa FROM dbo.crm_Oportunidades o JOIN dbo.crm_Etapas e ON e.IdEtapa = o.IdEtapa " +
        "WHERE o.IdProspecto = p.IdProspecto ORDER BY CASE WHEN e.EsGanada = 0 AND e.EsPerdida = 0 THEN 0 WHEN e.EsGanada = 1 THEN 1 ELSE 2 END, " +
        "CASE WHEN e.EsGanada = 0 AND e.EsPerdida = 0 THEN -e.Orden ELSE 0 END, o.IdOportunidad)";

    /// <summary>El SELECT de la lista de prospectos que el contexto ve; lleva @inact, @q y @like.</summary>
    internal static string SqlProspectos(CrmContexto ctx) =>
            "SELECT p.IdProspecto, p.IdEtapa, ISNULL(" + SqlEtapaVisible + ", p.IdEtapa) AS IdEtapaVisible, " +
            "p.NombreComercial AS Prospecto, p.ContactoPrincipal AS Contacto, p.Telefono AS Teléfono, p.Correo, " +
            "g.Nombre AS Giro, v.Nombre AS Vendedor, p.FechaAlta AS Alta, p.FechaUltimaActividad, p.Activo " +
            "FROM dbo.crm_Prospectos p LEFT JOIN dbo.crm_Giros g ON g.IdGiro = p.IdGiro " +
            "LEFT JOIN dbo.Vendedores v ON v.IdVendedor = p.IdVendedor " +
            "WHERE 1=1" + ctx.Visibilidad("p.IdVendedor") + " AND (@inact = 1 OR p.Activo = 1) " +
            "AND (@q = N'' OR p.NombreComercial LIKE @like OR p.RazonSocial LIKE @like OR p.ContactoPrincipal LIKE @like " +
            "OR p.Telefono LIKE @like OR p.Correo LIKE @like OR p.RFC LIKE @like) ORDER BY p.NombreComercial";

    /// <summary>La lista de prospectos visibles, con la etapa en la que aparecen.</summary>
    public static DataTable ListarProspectos(CrmContexto ctx, string? buscar, bool inactivos)
    {
        // The search text is trimmed once for both parameters. An empty @q turns the text filter
        // off; " ana " gives @q "ana" and @like "%ana%". The visible stage in the SELECT comes
        // from the prospect's opportunities: open stages first (highest Orden first), then won,
        // then lost, ties by opportunity id. With open opportunities at Orden 2 and 4 plus a won
        // one, the stage at Orden 4 is shown. With no opportunities, ISNULL falls back to the
        // prospect's own IdEtapa.
        var dt = Tabla(SqlProspectos(ctx),
            ("@inact", inactivos), ("@q", (buscar ?? "").Trim()), ("@like", "%" + (buscar ?? "").Trim() + "%"));
        // One stage dictionary is loaded and reused for every row, instead of one lookup per
        // prospect.
        var etapas = Etapas();
        // A single "now" for all rows keeps the day counts consistent within one list.
        var ahora = HorarioSistema.Ahora();
        // The name column is placed at ordinal 3, right after IdProspecto, IdEtapa and
        // IdEtapaVisible.
        dt.Columns.Add("Etapa", typeof(string)).SetOrdinal(3);
        dt.Columns.Add("Días sin actividad", typeof(int));
        foreach (DataRow r in dt.Rows)
        {
            // A visible stage id missing from the dictionary gives an empty name instead of an
            // error.
            r["Etapa"] = etapas.TryGetValue(r.Field<int>("IdEtapaVisible"), out var e) ? e.Nombre : "";
            // The day count uses the last activity when it exists, with the creation date also
            // passed, as SeguimientoCrm.DiasSinActividad decides.
            r["Días sin actividad"] = SeguimientoCrm.DiasSinActividad(r.Field<DateTime?>("FechaUltimaActividad"), r.Field<DateTime>("Alta"), ahora);
        }
        return dt;
    }

    /// <summary>El prospecto, o null si no existe o el contexto no lo puede ver.</summary>
    public static ProspectoRegistro? LeerProspecto(int id, CrmContexto ctx)
    {
        // The visibility fragment follows the id condition, so a prospect outside the context's
        // view yields no row, just like one that does not exist.
        var dt = Tabla("SELECT * FROM dbo.crm_Prospectos p WHERE p.IdProspecto = @id" + ctx.Visibilidad("p.IdVendedor"), ("@id", id));
        if (dt.Rows.Count == 0) return null;
        var r = dt.Rows[0];
        // Business and legal names default to empty strings; the other optional columns stay null
        // through StrN and IntN.
        return new ProspectoRegistro
        {
            IdProspecto = id,
            NombreComercial = r["NombreComercial"] as string ?? "",
            RazonSocial = r["RazonSocial"] as string ?? "",
            Rfc = StrN(r["RFC"]),
            ContactoPrincipal = StrN(r["ContactoPrincipal"]),
            Telefono = StrN(r["Telefono"]),
            Correo = StrN(r["Correo"]),
            IdGiro = IntN(r["IdGiro"]),
            CodigoPostal = StrN(r["CodigoPostal"]),
            Colonia = StrN(r["Colonia"]),
            Municipio = StrN(r["Municipio"]),
            Estado = StrN(r["Estado"]),
            IdOrigen = IntN(r["IdOrigen"]),
            NumSucursales = IntN(r["NumSucursales"]),
            NumCajas = IntN(r["NumCajas"]),
            IdVendedor = IntN(r["IdVendedor"]),
            IdEtapa = Convert.ToInt32(r["IdEtapa"]),
            IdCliente = IntN(r["IdCliente"]),
            IdTienda = IntN(r["IdTienda"]),
            Notas = StrN(r["Notas"]),
            Activo = Convert.ToBoolean(r["Activo"]),
            FechaAlta = Convert.ToDateTime(r["FechaAlta"]),
            FechaUltimaActividad = r["FechaUltimaActividad"] as DateTime?,
        };
    }

    /// <summary>Da de alta o actualiza el prospecto; devuelve su id.</summary>
    public static int GuardarProspecto(ProspectoRegistro p, CrmContexto ctx)
    {
        // A positive IdEtapa is kept. Otherwise the first active open stage is used, and 0 when
        // the funnel has none.
        var etapa = p.IdEtapa > 0 ? p.IdEtapa : PrimeraAbierta(Etapas())?.Id ?? 0;
        (string, object?)[] ps =
        [
            ("@id", p.IdProspecto), ("@nom", p.NombreComercial), ("@rs", p.RazonSocial), ("@rfc", p.Rfc),
            ("@con", p.ContactoPrincipal ?? ""), ("@tel", p.Telefono), ("@cor", p.Correo), ("@giro", p.IdGiro),
            ("@cp", p.CodigoPostal), ("@col", p.Colonia), ("@mun", p.Municipio), ("@edo", p.Estado),
            ("@ori", p.IdOrigen), ("@suc", p.NumSucursales), ("@caj", p.NumCajas),
            ("@ven", p.IdVendedor ?? ctx.IdVendedor), ("@eta", etapa), ("@tie", p.IdTienda ?? ctx.IdTienda),
            ("@notas", p.Notas), ("@act", p.Activo), ("@usr", ctx.IdUsuario),
        ];
        // A positive id means an existing row. The UPDATE below writes neither IdEtapa nor
        // IdUsuarioAlta, so in this class a prospect's stage changes only through
        // MoverProspectoSinOportunidad after creation.
        if (p.IdProspecto > 0)
        {
            // The same parameter array serves both statements; parameters a statement does not
            // reference are simply not used.
            Escalar("UPDATE dbo.crm_Prospectos SET NombreComercial=@nom, RazonSocial=@rs, RFC=@rfc, ContactoPrincipal=@con, Telefono=@tel, " +
                    "Correo=@cor, IdGiro=@giro, CodigoPostal=@cp, Colonia=@col, Municipio=@mun, Estado=@edo, IdOrigen=@ori, " +
                    "NumSucursales=@suc, NumCajas=@caj, IdVendedor=@ven, IdTienda=@tie, Notas=@notas, Activo=@act WHERE IdProspecto=@id", ps);
            // An update keeps the caller's id; the batch result is ignored.
            return p.IdProspecto;
        }
        // INSERT and SCOPE_IDENTITY run in one batch on one connection, so the identity read is
        // the row just inserted.
        return Convert.ToInt32(Escalar(
            "INSERT INTO dbo.crm_Prospectos (NombreComercial, RazonSocial, RFC, ContactoPrincipal, Telefono, Correo, IdGiro, CodigoPostal, " +
            "Colonia, Municipio, Estado, IdOrigen, NumSucursales, NumCajas, IdVendedor, IdEtapa, IdTienda, Notas, Activo, IdUsuarioAlta) " +
            "VALUES (@nom, @rs, @rfc, @con, @tel, @cor, @giro, @cp, @col, @mun, @edo, @ori, @suc, @caj, @ven, @eta, @tie, @notas, @act, @usr); " +
            "SELECT CAST(SCOPE_IDENTITY() AS INT);", ps));
    }

    /// <summary>Prospectos y clientes que repiten RFC, teléfono o correo.</summary>
    public static IReadOnlyList<ProspectoCrm.Coincidencia> Duplicados(string? rfc, string? telefono, string? correo, int? excluir)
    {
        // Loads every active prospect and every client, with no filter on clients. Matching runs
        // in memory in ProspectoCrm.Buscar instead of in SQL.
        var dt = Tabla(
            "SELECT 0 AS Cli, IdProspecto AS Id, NombreComercial AS Nombre, RFC, Telefono, Correo FROM dbo.crm_Prospectos WHERE Activo = 1 " +
            "UNION ALL SELECT 1, IdCliente, Nombre, RFC, Telefono, Correo FROM dbo.Clientes");
        // Cli is 1 for rows from Clientes and 0 for prospects. Ids from the two tables can repeat,
        // so the origin is part of each candidate.
        var candidatos = dt.AsEnumerable().Select(r => new ProspectoCrm.Candidato(
            Convert.ToInt32(r["Cli"]) == 1 ? ProspectoCrm.Origen.Cliente : ProspectoCrm.Origen.Prospecto,
            Convert.ToInt32(r["Id"]), StrN(r["Nombre"]), StrN(r["RFC"]), StrN(r["Telefono"]), StrN(r["Correo"])));
        // The excluir id is handed to Buscar as is.
        return ProspectoCrm.Buscar(rfc, telefono, correo, candidatos, excluir);
    }

    /// <summary>La etapa en la que aparece el prospecto: la de sus oportunidades, o la puesta a mano.</summary>
    public static EtapaDef? EtapaVisible(int idProspecto, int etapaManual, out bool tieneOportunidades)
    {
        // Loads the stage dictionary so the rule can see the flags and order of every stage.
        var etapas = Etapas();
        // All of the prospect's opportunities are read with no visibility filter, so the result
        // does not depend on who asks.
        var ops = Tabla("SELECT IdOportunidad, IdEtapa FROM dbo.crm_Oportunidades WHERE IdProspecto = @id", ("@id", idProspecto))
            .AsEnumerable().Select(r => new EtapaCrm.OportunidadEtapa(r.Field<int>(0), r.Field<int>(1))).ToList();
        // Set before the rule runs so the caller can tell a manual stage from one derived from
        // opportunities.
        tieneOportunidades = ops.Count > 0;
        // EtapaCrm.EtapaDelProspecto picks between the opportunities' stages and the manual one.
        var id = EtapaCrm.EtapaDelProspecto(ops, etapaManual, etapas);
        // A null id, or one missing from the dictionary, gives null instead of an exception.
        return id is { } i && etapas.TryGetValue(i, out var e) ? e : null;
    }

    /// <summary>Pone a mano la etapa de un prospecto sin oportunidades; devuelve el motivo si no procede.</summary>
    public static string? MoverProspectoSinOportunidad(int idProspecto, int idEtapa, CrmContexto ctx)
    {
        // The checks run in order: having opportunities, then a missing or inactive stage, then a
        // closed stage. Each failure returns its message without writing.
        if (Convert.ToInt32(Escalar("SELECT COUNT(*) FROM dbo.crm_Oportunidades WHERE IdProspecto = @id", ("@id", idProspecto))) > 0)
            return "Este prospecto tiene oportunidades: su etapa es la de ellas. Mueva la oportunidad.";
        // An id that is not in the table is handled the same way as a deactivated stage.
        if (!Etapas().TryGetValue(idEtapa, out var e) || !e.Activo)
            return "La etapa elegida ya no existe o está desactivada.";
        // A won or lost stage can only be reached through an opportunity, so it is refused here by
        // name.
        if (EtapaCrm.EsCerrada(e))
            return "Un prospecto sin oportunidades no se gana ni se pierde: registre la oportunidad y muévala a «" + e.Nombre + "».";
        // @@ROWCOUNT runs in the same batch as the UPDATE, so it counts the rows just changed; a
        // row filtered out by visibility counts as zero.
        var n = Convert.ToInt32(Escalar(
            "UPDATE p SET IdEtapa = @eta, FechaUltimaActividad = " + HorarioSistema.SqlAhora() + " FROM dbo.crm_Prospectos p " +
            "WHERE p.IdProspecto = @id" + ctx.Visibilidad("p.IdVendedor") + "; SELECT @@ROWCOUNT;", ("@eta", idEtapa), ("@id", idProspecto)));
        // Null means success; any other value is a message for the user.
        return n == 0 ? "Ese prospecto ya no existe o no lo puede ver." : null;
    }

    /// <summary>Liga el prospecto a un cliente; sus cotizaciones no vendidas pasan a ese cliente. Devuelve cuántas.</summary>
    public static int LigarCliente(int idProspecto, int idCliente, CrmContexto ctx)
    {
        // Both updates share one connection and transaction, so the prospect link and the quote
        // changes are kept or discarded together.
        using var cnn = SqlConnectionFactory.OpenNew();
        using var tx = cnn.BeginTransaction();
        // The prospect is updated first under the visibility filter, which also refreshes its last
        // activity.
        using (var cmd = Comando(cnn, tx, "UPDATE p SET IdCliente = @cli, FechaUltimaActividad = " + HorarioSistema.SqlAhora() +
                   " FROM dbo.crm_Prospectos p WHERE p.IdProspecto = @id" + ctx.Visibilidad("p.IdVendedor"),
                   ("@cli", idCliente), ("@id", idProspecto)))
            if (cmd.ExecuteNonQuery() == 0)
                throw new InvalidOperationException("Ese prospecto ya no existe o no lo puede ver.");
        int n;
        // Only quotes linked to the prospect's opportunities move. A NULL state counts as '' and
        // moves. With three quotes in the states Pendiente, Vendida and NULL, two change client
        // and the method returns 2.
        using (var cmd = Comando(cnn, tx,
                   "UPDATE c SET IdCliente = @cli FROM dbo.Cotizaciones c JOIN dbo.crm_Oportunidades o ON o.IdOportunidad = c.IdOportunidad " +
                   "WHERE o.IdProspecto = @id AND ISNULL(c.Estado, '') NOT IN ('Cancelada', 'Vendida')",
                   ("@cli", idCliente), ("@id", idProspecto)))
            n = cmd.ExecuteNonQuery();
        // Commit only after both statements, so a failure in the second undoes the first.
        tx.Commit();
        return n;
    }

    /// <summary>Nombre del cliente, o null si no se encuentra.</summary>
    public static string? NombreCliente(int idCliente)
        => Escalar("SELECT Nombre FROM dbo.Clientes WHERE IdCliente = @id", ("@id", idCliente)) as string;

    // ───────── oportunidades ─────────

    private const string SqlTotalCotizacion =
        "(SELECT TOP 1 c.Total FROM dbo.Cotizaciones c WHERE c.IdOportunidad = o.IdOportunidad ORDER BY c.IdCotizacion DESC)";

    /// <summary>Las oportunidades del prospecto para la ficha.</summary>
    public static DataTable OportunidadesDe(int idProspecto, CrmContexto ctx)
    {
        // The amount is the total of the quote with the highest IdCotizacion, or MontoEstimado
        // when there is no quote. Visibility is checked on each opportunity's own vendor, and the
        // newest opportunities come first.
        var dt = Tabla(
            "SELECT o.IdOportunidad, o.IdEtapa, o.Descripcion AS Descripción, e.Nombre AS Etapa, " +
            "ISNULL(" + SqlTotalCotizacion + ", o.MontoEstimado) AS Monto, o.Probabilidad AS [Probabilidad %], " +
            "o.FechaCierreEsperada AS [Cierre esperado], o.FechaCierreReal AS [Cierre real], m.Nombre AS [Motivo de pérdida], v.Nombre AS Vendedor " +
            "FROM dbo.crm_Oportunidades o JOIN dbo.crm_Etapas e ON e.IdEtapa = o.IdEtapa " +
            "LEFT JOIN dbo.crm_MotivosPerdida m ON m.IdMotivoPerdida = o.IdMotivoPerdida LEFT JOIN dbo.Vendedores v ON v.IdVendedor = o.IdVendedor " +
            "WHERE o.IdProspecto = @id" + ctx.Visibilidad("o.IdVendedor") + " ORDER BY o.FechaAlta DESC", ("@id", idProspecto));
        return dt;
    }

    /// <summary>La oportunidad con su cotización ligada, o null si no existe o no se ve.</summary>
    public static OportunidadRegistro? LeerOportunidad(int id, CrmContexto ctx)
    {
        // Total and folio both come from the quote with the highest IdCotizacion. Both are null
        // when no quote is linked, and visibility uses the opportunity's vendor.
        var dt = Tabla("SELECT o.*, " + SqlTotalCotizacion + " AS TotalCotizacion, " +
                       "(SELECT TOP 1 c.Folio FROM dbo.Cotizaciones c WHERE c.IdOportunidad = o.IdOportunidad ORDER BY c.IdCotizacion DESC) AS FolioCotizacion " +
                       "FROM dbo.crm_Oportunidades o WHERE o.IdOportunidad = @id" + ctx.Visibilidad("o.IdVendedor"), ("@id", id));
        // No row means either that the opportunity does not exist or that the context cannot see
        // it.
        if (dt.Rows.Count == 0) return null;
        var r = dt.Rows[0];
        return new OportunidadRegistro
        {
            IdOportunidad = id,
            IdProspecto = Convert.ToInt32(r["IdProspecto"]),
            Descripcion = r["Descripcion"] as string ?? "",
            MontoEstimado = Convert.ToDecimal(r["MontoEstimado"]),
            IdEtapa = Convert.ToInt32(r["IdEtapa"]),
            Probabilidad = Convert.ToDecimal(r["Probabilidad"]),
            FechaCierreEsperada = r["FechaCierreEsperada"] as DateTime?,
            FechaCierreReal = r["FechaCierreReal"] as DateTime?,
            IdMotivoPerdida = IntN(r["IdMotivoPerdida"]),
            IdVendedor = IntN(r["IdVendedor"]),
            TotalCotizacion = r["TotalCotizacion"] as decimal?,
            FolioCotizacion = StrN(r["FolioCotizacion"]),
        };
    }

    /// <summary>Da de alta (en la primera etapa abierta) o corrige la oportunidad; devuelve su id.</summary>
    public static int GuardarOportunidad(OportunidadRegistro o, CrmContexto ctx)
    {
        // Public entry point with its own transaction. LigarCotizacionEnTx calls the same core
        // inside the quote save's transaction instead.
        using var cnn = SqlConnectionFactory.OpenNew();
        using var tx = cnn.BeginTransaction();
        var id = GuardarOportunidadEnTx(cnn, tx, o, ctx);
        // Commit only after the insert's whole batch, so its history row and activity update stay
        // together.
        tx.Commit();
        return id;
    }

    /// <summary>
    /// Does the work on the caller's connection and transaction and does not commit.
    /// </summary>
    private static int GuardarOportunidadEnTx(SqlConnection cnn, SqlTransaction tx, OportunidadRegistro o, CrmContexto ctx)
    {
        // A positive id is an edit. The UPDATE leaves IdEtapa alone and adds no history row, so
        // stage changes go through MoverOportunidad.
        if (o.IdOportunidad > 0)
        {
            using var up = Comando(cnn, tx,
                "UPDATE dbo.crm_Oportunidades SET Descripcion=@d, MontoEstimado=@m, Probabilidad=@p, FechaCierreEsperada=@f, " +
                "IdVendedor=@v, FechaModificacion=" + HorarioSistema.SqlAhora() + " WHERE IdOportunidad=@id",
                ("@d", o.Descripcion), ("@m", o.MontoEstimado), ("@p", o.Probabilidad), ("@f", o.FechaCierreEsperada),
                ("@v", o.IdVendedor ?? ctx.IdVendedor), ("@id", o.IdOportunidad));
            // The affected row count is not checked, so an id with no row changes nothing and
            // still returns that id.
            up.ExecuteNonQuery();
            return o.IdOportunidad;
        }
        // A new opportunity takes the given stage, or the first active open one. With none, it
        // throws before any write.
        var etapa = o.IdEtapa > 0 ? o.IdEtapa : PrimeraAbierta(Etapas())?.Id
            ?? throw new InvalidOperationException("El embudo no tiene ninguna etapa abierta activa.");
        // One batch inserts the opportunity and keeps its identity in @id. It then writes the
        // first history row, which has no previous stage or probability, and moves the prospect's
        // last activity. The vendor falls back from the record to the context, and then through
        // ISNULL to the prospect's vendor.
        using var ins = Comando(cnn, tx,
            "INSERT INTO dbo.crm_Oportunidades (IdProspecto, Descripcion, MontoEstimado, IdEtapa, Probabilidad, FechaCierreEsperada, IdVendedor, IdUsuarioAlta) " +
            "VALUES (@pr, @d, @m, @e, @p, @f, ISNULL(@v, (SELECT IdVendedor FROM dbo.crm_Prospectos WHERE IdProspecto = @pr)), @u); " +
            "DECLARE @id INT = CAST(SCOPE_IDENTITY() AS INT); " +
            "INSERT INTO dbo.crm_OportunidadEtapas (IdOportunidad, IdEtapaNueva, ProbabilidadNueva, IdUsuario) VALUES (@id, @e, @p, @u); " +
            "UPDATE dbo.crm_Prospectos SET FechaUltimaActividad = " + HorarioSistema.SqlAhora() + " WHERE IdProspecto = @pr; SELECT @id;",
            ("@pr", o.IdProspecto), ("@d", o.Descripcion), ("@m", o.MontoEstimado), ("@e", etapa), ("@p", o.Probabilidad),
            ("@f", o.FechaCierreEsperada), ("@v", o.IdVendedor ?? ctx.IdVendedor), ("@u", ctx.IdUsuario));
        // The trailing SELECT @id makes the new id the scalar result.
        return Convert.ToInt32(ins.ExecuteScalar());
    }

    /// <summary>Mueve la oportunidad de etapa con las reglas de EtapaCrm.Mover; si procede, lo graba con su historial.</summary>
    public static EtapaCrm.Movimiento MoverOportunidad(int id, int destino, int? idMotivo, string? nota, CrmContexto ctx)
    {
        // Going through LeerOportunidad applies the visibility filter, so an unseen opportunity
        // throws here as if it did not exist.
        var o = LeerOportunidad(id, ctx) ?? throw new InvalidOperationException("Esa oportunidad ya no existe o no la puede ver.");
        var etapas = Etapas();
        // The prospect counts as converted only when IdCliente is an int above 0; NULL comes back
        // as null from Escalar and fails the pattern.
        bool convertido = Escalar("SELECT IdCliente FROM dbo.crm_Prospectos WHERE IdProspecto = @id", ("@id", o.IdProspecto)) is int c && c > 0;
        // An id missing from the dictionary leaves actual or nueva null, and EtapaCrm.Mover
        // receives them that way.
        etapas.TryGetValue(o.IdEtapa, out var actual);
        etapas.TryGetValue(destino, out var nueva);
        // The rule decides whether the move is allowed and returns the new probability, close date
        // and loss reason to store.
        var mov = EtapaCrm.Mover(actual, nueva, o.Probabilidad, idMotivo, convertido, HorarioSistema.Ahora());
        // A refused move returns the rule's answer without any database write.
        if (!mov.Procede) return mov;
        // One batch updates the opportunity with the rule's values, writes the history row with
        // the previous and new stage and probability, and refreshes the prospect's last activity.
        Escalar("UPDATE dbo.crm_Oportunidades SET IdEtapa=@e, Probabilidad=@p, FechaCierreReal=@f, IdMotivoPerdida=@m, " +
                "FechaModificacion=" + HorarioSistema.SqlAhora() + " WHERE IdOportunidad=@id; " +
                "INSERT INTO dbo.crm_OportunidadEtapas (IdOportunidad, IdEtapaAnterior, IdEtapaNueva, ProbabilidadAnterior, ProbabilidadNueva, IdMotivoPerdida, Nota, IdUsuario) " +
                "VALUES (@id, @ea, @e, @pa, @p, @m, @nota, @u); " +
                "UPDATE dbo.crm_Prospectos SET FechaUltimaActividad = " + HorarioSistema.SqlAhora() + " WHERE IdProspecto = @pr;",
            ("@e", destino), ("@p", mov.Probabilidad), ("@f", mov.FechaCierreReal), ("@m", mov.IdMotivoPerdida), ("@id", id),
            ("@ea", o.IdEtapa), ("@pa", o.Probabilidad), ("@nota", string.IsNullOrWhiteSpace(nota) ? null : nota), ("@u", ctx.IdUsuario),
            ("@pr", o.IdProspecto));
        // The caller receives the same movement it can check for Procede.
        return mov;
    }

    /// <summary>El historial de etapas de una oportunidad.</summary>
    public static DataTable HistorialDe(int idOportunidad)
        => Tabla("SELECT h.Fecha, ea.Nombre AS [De], en.Nombre AS [A], h.ProbabilidadNueva AS [Probabilidad %], m.Nombre AS [Motivo de pérdida], " +
                 "h.Nota, u.Nombre AS Usuario FROM dbo.crm_OportunidadEtapas h LEFT JOIN dbo.crm_Etapas ea ON ea.IdEtapa = h.IdEtapaAnterior " +
                 "JOIN dbo.crm_Etapas en ON en.IdEtapa = h.IdEtapaNueva LEFT JOIN dbo.crm_MotivosPerdida m ON m.IdMotivoPerdida = h.IdMotivoPerdida " +
                 "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = h.IdUsuario WHERE h.IdOportunidad = @id ORDER BY h.Fecha, h.IdOportunidadEtapa",
            ("@id", idOportunidad));

    /// <summary>
    /// The option text is "Descripcion (stage name)". With soloAbiertas, stages marked won or lost
    /// are left out, and visibility uses the opportunity's vendor.
    /// </summary>
    private static List<CrmOpcion> OportunidadesOpciones(int idProspecto, CrmContexto ctx, bool soloAbiertas)
        => Lista(Tabla("SELECT o.IdOportunidad, o.Descripcion + N' (' + e.Nombre + N')' FROM dbo.crm_Oportunidades o " +
                       "JOIN dbo.crm_Etapas e ON e.IdEtapa = o.IdEtapa WHERE o.IdProspecto = @id" + ctx.Visibilidad("o.IdVendedor") +
                       (soloAbiertas ? " AND e.EsGanada = 0 AND e.EsPerdida = 0" : "") + " ORDER BY o.FechaAlta DESC", ("@id", idProspecto)));

    /// <summary>Las oportunidades abiertas del prospecto, para cotizarle contra una.</summary>
    public static List<CrmOpcion> OportunidadesAbiertasDe(int idProspecto, CrmContexto ctx) => OportunidadesOpciones(idProspecto, ctx, true);

    /// <summary>Todas las oportunidades del prospecto, para ligar una interacción.</summary>
    public static List<CrmOpcion> OportunidadesParaElegir(int idProspecto, CrmContexto ctx) => OportunidadesOpciones(idProspecto, ctx, false);

    // ───────── interacciones y seguimientos ─────────

    private const string SqlEstadoSeguimiento =
        "CASE WHEN i.SeguimientoCompletado = 1 THEN N'Hecho' WHEN i.FechaProximoSeguimiento IS NULL THEN N'' ELSE N'Pendiente' END";

    /// <summary>La bitácora del prospecto.</summary>
    public static DataTable InteraccionesDe(int idProspecto, CrmContexto ctx)
        => Tabla("SELECT i.IdInteraccion, i.Fecha, t.Nombre AS Tipo, c.Nombre AS Canal, o.Descripcion AS Oportunidad, i.Notas, i.Resultado, " +
                 "i.FechaProximoSeguimiento AS [Próximo seguimiento], " + SqlEstadoSeguimiento + " AS Seguimiento, u.Nombre AS Usuario " +
                 "FROM dbo.crm_Interacciones i JOIN dbo.crm_Prospectos p ON p.IdProspecto = i.IdProspecto " +
                 "JOIN dbo.crm_TiposInteraccion t ON t.IdTipoInteraccion = i.IdTipoInteraccion JOIN dbo.crm_CanalesInteraccion c ON c.IdCanal = i.IdCanal " +
                 "LEFT JOIN dbo.crm_Oportunidades o ON o.IdOportunidad = i.IdOportunidad LEFT JOIN dbo.Usuarios u ON u.IdUsuario = i.IdUsuario " +
                 "WHERE i.IdProspecto = @id" + ctx.Visibilidad("p.IdVendedor") + " ORDER BY i.Fecha DESC", ("@id", idProspecto));

    /// <summary>Los seguimientos pendientes del prospecto, para decir cuál atiende la interacción.</summary>
    public static List<CrmOpcion> SeguimientosPendientesDe(int idProspecto, CrmContexto ctx)
        => Lista(Tabla("SELECT i.IdInteraccion, CONVERT(NVARCHAR(16), i.FechaProximoSeguimiento, 120) + N' · ' + ISNULL(i.Resultado, t.Nombre) " +
                       "FROM dbo.crm_Interacciones i JOIN dbo.crm_Prospectos p ON p.IdProspecto = i.IdProspecto " +
                       "JOIN dbo.crm_TiposInteraccion t ON t.IdTipoInteraccion = i.IdTipoInteraccion " +
                       "WHERE i.IdProspecto = @id AND i.SeguimientoCompletado = 0 AND i.FechaProximoSeguimiento IS NOT NULL" +
                       ctx.Visibilidad("p.IdVendedor") + " ORDER BY i.FechaProximoSeguimiento", ("@id", idProspecto)));

    /// <summary>Graba la interacción; si atiende un seguimiento pendiente, lo da por hecho.</summary>
    public static void RegistrarInteraccion(InteraccionRegistro r, int? idSeguimientoAtendido, CrmContexto ctx)
    {
        // The interaction and the completion of the follow-up it answers share one transaction, so
        // both are kept or neither is.
        using var cnn = SqlConnectionFactory.OpenNew();
        using var tx = cnn.BeginTransaction();
        // The UPDATE moves the prospect's last activity only forward. An interaction dated before
        // the stored last activity leaves it unchanged, and a NULL last activity always takes the
        // interaction's date.
        using (var cmd = Comando(cnn, tx,
                   "INSERT INTO dbo.crm_Interacciones (IdProspecto, IdOportunidad, IdTipoInteraccion, IdCanal, Fecha, IdUsuario, Notas, Resultado, FechaProximoSeguimiento) " +
                   "VALUES (@pr, @op, @t, @c, @f, @u, @n, @r, @fs); " +
                   "UPDATE dbo.crm_Prospectos SET FechaUltimaActividad = @f WHERE IdProspecto = @pr AND (FechaUltimaActividad IS NULL OR FechaUltimaActividad < @f);",
                   ("@pr", r.IdProspecto), ("@op", r.IdOportunidad), ("@t", r.IdTipoInteraccion), ("@c", r.IdCanal), ("@f", r.Fecha),
                   ("@u", ctx.IdUsuario), ("@n", r.Notas), ("@r", r.Resultado), ("@fs", r.FechaProximoSeguimiento)))
            cmd.ExecuteNonQuery();
        // Completion runs only when the caller names the pending follow-up that this interaction
        // attends.
        if (idSeguimientoAtendido is { } s) CompletarEnTx(cnn, tx, s, ctx);
        // Nothing is kept until this commit.
        tx.Commit();
    }

    /// <summary>Da por hecho un seguimiento pendiente.</summary>
    public static void CompletarSeguimiento(int idInteraccion, CrmContexto ctx)
    {
        // Standalone completion, wrapped in its own transaction around the shared core.
        using var cnn = SqlConnectionFactory.OpenNew();
        using var tx = cnn.BeginTransaction();
        CompletarEnTx(cnn, tx, idInteraccion, ctx);
        tx.Commit();
    }

    /// <summary>
    /// Shared by CompletarSeguimiento and RegistrarInteraccion, on the caller's connection and
    /// transaction.
    /// </summary>
    private static void CompletarEnTx(SqlConnection cnn, SqlTransaction tx, int idInteraccion, CrmContexto ctx)
    {
        // The SeguimientoCompletado = 0 condition makes repeated calls do nothing, so the first
        // completion time and user are kept.
        using var cmd = Comando(cnn, tx,
            "UPDATE dbo.crm_Interacciones SET SeguimientoCompletado = 1, FechaCompletado = " + HorarioSistema.SqlAhora() + ", IdUsuarioCompleto = @u " +
            "WHERE IdInteraccion = @id AND SeguimientoCompletado = 0", ("@u", ctx.IdUsuario), ("@id", idInteraccion));
        cmd.ExecuteNonQuery();
    }

    /// <summary>Los seguimientos pendientes que ya tocan (hoy o vencidos) de los prospectos visibles.</summary>
    public static DataTable Seguimientos(CrmContexto ctx, DateTime ahora)
    {
        // @manana is midnight at the start of the day after ahora, and the query keeps follow-ups
        // strictly before it, which means those due today and those overdue. With ahora at 15:00,
        // a follow-up at 22:00 the same day is included. Only active, visible prospects count.
        var dt = Tabla("SELECT i.IdInteraccion, p.IdProspecto, i.FechaProximoSeguimiento AS Cuándo, p.NombreComercial AS Prospecto, " +
                       "p.ContactoPrincipal AS Contacto, p.Telefono AS Teléfono, t.Nombre AS Tipo, i.Resultado, i.Notas " +
                       "FROM dbo.crm_Interacciones i JOIN dbo.crm_Prospectos p ON p.IdProspecto = i.IdProspecto " +
                       "JOIN dbo.crm_TiposInteraccion t ON t.IdTipoInteraccion = i.IdTipoInteraccion " +
                       "WHERE i.SeguimientoCompletado = 0 AND i.FechaProximoSeguimiento < @manana AND p.Activo = 1" +
                       ctx.Visibilidad("p.IdVendedor") + " ORDER BY i.FechaProximoSeguimiento", ("@manana", ahora.Date.AddDays(1)));
        // The label column is placed at ordinal 2, after the interaction and prospect ids.
        dt.Columns.Add("Estado", typeof(string)).SetOrdinal(2);
        foreach (DataRow r in dt.Rows)
            r["Estado"] = SeguimientoCrm.Clasificar(r.Field<DateTime?>("Cuándo"), false, ahora) == SeguimientoCrm.Estado.Vencido ? "Vencido" : "Hoy";
        return dt;
    }

    /// <summary>Los números del tablero: de la lista de seguimientos ya leída y del embudo abierto visible.</summary>
    public static IndicadoresCrm Indicadores(CrmContexto ctx, DataTable seguimientos)
    {
        // Needs the table built by Seguimientos, because the count reads its "Estado" labels.
        int vencidos = seguimientos.AsEnumerable().Count(r => r["Estado"] as string == "Vencido");
        // Every row that is not overdue is due today, so today's count is the rest of the rows.
        int hoy = seguimientos.Rows.Count - vencidos;
        int umbral = DiasAlerta();
        var etapas = Etapas();
        var ahora = HorarioSistema.Ahora();
        // No filters and diasCerradas 0, so every active visible prospect comes in, along with its
        // closed opportunities from any date; the detail is discarded.
        var (prospectos, oportunidades, _) = DatosTablero(ctx, null, null, null, 0);
        // The cards built from the same data decide which prospects raise the inactivity alert
        // under the configured threshold.
        var tarjetas = TableroCrm.Armar(prospectos, oportunidades, etapas, umbral, ahora);
        // The open amount, weighted amount and open count come from EmbudoCrm.Calcular over the
        // same opportunities.
        var resumen = EmbudoCrm.Calcular(oportunidades.Select(o =>
            new EmbudoCrm.Oportunidad(o.IdOportunidad, o.IdEtapa, o.MontoEstimado, o.TotalCotizacion, o.Probabilidad)), etapas);
        return new IndicadoresCrm(hoy, vencidos, tarjetas.Count(t => t.Alerta), umbral,
            resumen.MontoAbierto, resumen.Ponderado, resumen.Abiertas);
    }

    // ───────── embudo y reporte ─────────

    /// <summary>
    /// Prospectos activos visibles y sus oportunidades para el tablero; las cerradas sólo si cerraron en los
    /// últimos <paramref name="diasCerradas"/> días (0: todas). El detalle es el giro y contacto de cada tarjeta.
    /// </summary>
    public static (IReadOnlyList<TableroCrm.Prospecto> Prospectos, IReadOnlyList<TableroCrm.Oportunidad> Oportunidades, Dictionary<int, string> Detalle)
        DatosTablero(CrmContexto ctx, int? idVendedor, int? idGiro, string? buscar, int diasCerradas)
    {
        // One trimmed text feeds both the empty check and the LIKE pattern, as in
        // ListarProspectos.
        var q = (buscar ?? "").Trim();
        (string, object?)[] ps = [("@ven", idVendedor), ("@giro", idGiro), ("@q", q), ("@like", "%" + q + "%")];
        // One filter is shared by both queries, so opportunities are read only for the same
        // active, visible and filtered prospects. A null vendor or giro turns that condition off.
        var filtro = "p.Activo = 1" + ctx.Visibilidad("p.IdVendedor") + " AND (@ven IS NULL OR p.IdVendedor = @ven) " +
                     "AND (@giro IS NULL OR p.IdGiro = @giro) AND (@q = N'' OR p.NombreComercial LIKE @like OR p.ContactoPrincipal LIKE @like)";
        // Detalle reads "giro · contact". When the giro is NULL, the concatenation with it is NULL
        // and ISNULL drops it, leaving only the contact.
        var dp = Tabla("SELECT p.IdProspecto, p.NombreComercial, p.IdEtapa, p.FechaAlta, p.FechaUltimaActividad, " +
                       "ISNULL(g.Nombre + N' · ', N'') + ISNULL(p.ContactoPrincipal, N'') AS Detalle " +
                       "FROM dbo.crm_Prospectos p LEFT JOIN dbo.crm_Giros g ON g.IdGiro = p.IdGiro WHERE " + filtro, ps);
        // The window starts at midnight N days back; diasCerradas 30 keeps closed opportunities
        // with FechaCierreReal on or after the midnight 30 days ago. 0 gives null, which keeps
        // every closed opportunity.
        var desde = diasCerradas > 0 ? HorarioSistema.Ahora().Date.AddDays(-diasCerradas) : (DateTime?)null;
        // AND binds tighter than OR, so a row passes when its stage is open, or no window is set,
        // or it closed inside the window. A closed opportunity with a NULL FechaCierreReal fails
        // the last test.
        var dop = Tabla("SELECT o.IdOportunidad, o.IdProspecto, o.IdEtapa, o.MontoEstimado, " + SqlTotalCotizacion + " AS TotalCotizacion, o.Probabilidad " +
                        "FROM dbo.crm_Oportunidades o JOIN dbo.crm_Prospectos p ON p.IdProspecto = o.IdProspecto " +
                        "JOIN dbo.crm_Etapas e ON e.IdEtapa = o.IdEtapa WHERE " + filtro +
                        " AND (e.EsGanada = 0 AND e.EsPerdida = 0 OR @desde IS NULL OR o.FechaCierreReal >= @desde)",
            [.. ps, ("@desde", desde)]);
        var prospectos = dp.AsEnumerable().Select(r => new TableroCrm.Prospecto(r.Field<int>("IdProspecto"), r.Field<string>("NombreComercial"),
            r.Field<int>("IdEtapa"), r.Field<DateTime>("FechaAlta"), r.Field<DateTime?>("FechaUltimaActividad"))).ToList();
        var oportunidades = dop.AsEnumerable().Select(r => new TableroCrm.Oportunidad(r.Field<int>("IdOportunidad"), r.Field<int>("IdProspecto"),
            r.Field<int>("IdEtapa"), r.Field<decimal>("MontoEstimado"), r.Field<decimal?>("TotalCotizacion"), r.Field<decimal>("Probabilidad"))).ToList();
        // Keyed by prospect id; each prospect appears once because the giro join matches on its
        // key.
        var detalle = dp.AsEnumerable().ToDictionary(r => r.Field<int>("IdProspecto"), r => r.Field<string>("Detalle") ?? "");
        return (prospectos, oportunidades, detalle);
    }

    /// <summary>El reporte del embudo agrupado; <paramref name="filtro"/> añade al comando el WHERE de la barra.</summary>
    public static IReadOnlyList<ReporteEmbudoCrm.Renglon> ReporteEmbudo(CrmContexto ctx, AgrupacionCrm por, Func<SqlCommand, string> filtro)
    {
        // For each grouping: the key column, the display name, the sort column and the join that
        // provides them. Vendors have no order column, so NULL is used.
        var (clave, nombre, orden, join) = por switch
        {
            AgrupacionCrm.Etapa => ("o.IdEtapa", "x.Nombre", "x.Orden", "LEFT JOIN dbo.crm_Etapas x ON x.IdEtapa = o.IdEtapa"),
            AgrupacionCrm.Vendedor => ("o.IdVendedor", "x.Nombre", "NULL", "LEFT JOIN dbo.Vendedores x ON x.IdVendedor = o.IdVendedor"),
            AgrupacionCrm.Giro => ("p.IdGiro", "x.Nombre", "x.Orden", "LEFT JOIN dbo.crm_Giros x ON x.IdGiro = p.IdGiro"),
            AgrupacionCrm.Origen => ("p.IdOrigen", "x.Nombre", "x.Orden", "LEFT JOIN dbo.crm_Origenes x ON x.IdOrigen = p.IdOrigen"),
            _ => ("o.IdMotivoPerdida", "x.Nombre", "x.Orden", "LEFT JOIN dbo.crm_MotivosPerdida x ON x.IdMotivoPerdida = o.IdMotivoPerdida"),
        };
        // The command is built by hand because the filter callback has to add its parameters to
        // it.
        using var cnn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand { Connection = cnn };
        // The callback runs before the text is set. It may add parameters to cmd, and the fragment
        // it returns is appended as is after the visibility condition.
        var where = filtro(cmd);
        // The key and name come from the LEFT JOIN, so opportunities with no match in the grouping
        // table still appear, with a NULL key and name.
        cmd.CommandText = $"SELECT {clave} AS Clave, {nombre} AS Nombre, {orden} AS Orden, o.IdOportunidad, o.IdEtapa, o.MontoEstimado, " +
                          SqlTotalCotizacion + " AS TotalCotizacion, o.Probabilidad FROM dbo.crm_Oportunidades o " +
                          "JOIN dbo.crm_Prospectos p ON p.IdProspecto = o.IdProspecto " + join + " WHERE 1=1" + ctx.Visibilidad("o.IdVendedor") + where;
        var dt = new DataTable();
        using (var da = new SqlDataAdapter(cmd)) da.Fill(dt);
        // Key, name and order may be NULL, and IntN and StrN turn them into null for the grouping
        // rule.
        var entradas = dt.AsEnumerable().Select(r => new ReporteEmbudoCrm.Entrada(IntN(r["Clave"]), StrN(r["Nombre"]), IntN(r["Orden"]),
            new EmbudoCrm.Oportunidad(r.Field<int>("IdOportunidad"), r.Field<int>("IdEtapa"), r.Field<decimal>("MontoEstimado"),
                r.Field<decimal?>("TotalCotizacion"), r.Field<decimal>("Probabilidad"))));
        // ReporteEmbudoCrm.Agrupar builds one line per group and receives the stage dictionary for
        // the stage flags.
        return ReporteEmbudoCrm.Agrupar(entradas, Etapas());
    }

    // ───────── cotizaciones ─────────

    /// <summary>Los prospectos activos visibles que todavía no son clientes, para cotizarles.</summary>
    public static List<CrmOpcion> ProspectosParaCotizar(CrmContexto ctx)
        => Lista(Tabla("SELECT p.IdProspecto, p.NombreComercial FROM dbo.crm_Prospectos p WHERE p.Activo = 1 AND p.IdCliente IS NULL" +
                       ctx.Visibilidad("p.IdVendedor") + " ORDER BY p.NombreComercial"));

    /// <summary>El destino CRM de una cotización ya ligada a una oportunidad, o null.</summary>
    public static DestinoCotizacionCrm? DestinoDeCotizacion(int idCotizacion)
    {
        // Inner joins mean a quote with no opportunity, or an unknown quote id, gives no row.
        var dt = Tabla("SELECT p.IdProspecto, o.IdOportunidad, p.NombreComercial, o.Descripcion FROM dbo.Cotizaciones c " +
                       "JOIN dbo.crm_Oportunidades o ON o.IdOportunidad = c.IdOportunidad JOIN dbo.crm_Prospectos p ON p.IdProspecto = o.IdProspecto " +
                       "WHERE c.IdCotizacion = @id", ("@id", idCotizacion));
        if (dt.Rows.Count == 0) return null;
        var r = dt.Rows[0];
        // Positional read: prospect id, opportunity id, business name, opportunity description.
        return new DestinoCotizacionCrm(r.Field<int>(0), r.Field<int>(1), r.Field<string>(2), r.Field<string>(3));
    }

    /// <summary>
    /// Liga la cotización recién grabada a su oportunidad (la crea si el destino no trae una), dentro de la
    /// transacción del guardado; la oportunidad avanza a la etapa «avanza al cotizar» si le toca.
    /// </summary>
    public static void LigarCotizacionEnTx(SqlConnection cnn, SqlTransaction tx, int idCotizacion, string folio, decimal total,
        DestinoCotizacionCrm destino, CrmContexto ctx)
    {
        // When the destination carries no opportunity, one is created in the same transaction.
        // IdEtapa stays 0, so GuardarOportunidadEnTx puts it in the first open stage, and the
        // probability is that stage's default, or 0 when there is none.
        int idOp = destino.IdOportunidad ?? GuardarOportunidadEnTx(cnn, tx, new OportunidadRegistro
        {
            IdProspecto = destino.IdProspecto,
            Descripcion = CotizacionCrm.DescripcionPorOmision(destino.QueSeCotiza, folio),
            MontoEstimado = CotizacionCrm.MontoEstimadoInicial(total),
            Probabilidad = PrimeraAbierta(Etapas())?.ProbabilidadDefault ?? 0m,
        }, ctx);
        // Link the quote to the opportunity before checking whether the stage should advance.
        using (var cmd = Comando(cnn, tx, "UPDATE dbo.Cotizaciones SET IdOportunidad = @op WHERE IdCotizacion = @id",
                   ("@op", idOp), ("@id", idCotizacion)))
            cmd.ExecuteNonQuery();

        // Loads the stage flags that DestinoAlCotizar needs to pick the target.
        var etapas = Etapas();
        int idEtapa;
        decimal prob;
        // The read uses the same transaction, so it sees an opportunity created just above.
        using (var cmd = Comando(cnn, tx, "SELECT IdEtapa, Probabilidad FROM dbo.crm_Oportunidades WHERE IdOportunidad = @op", ("@op", idOp)))
        using (var rd = cmd.ExecuteReader())
        {
            // Read has to find a row here; the opportunity id comes either from the destination or
            // from the insert just made.
            rd.Read();
            idEtapa = rd.GetInt32(0);
            prob = rd.GetDecimal(1);
        }
        etapas.TryGetValue(idEtapa, out var actual);
        // A null target means the current stage does not advance on quoting, and the quote stays
        // linked with no stage change.
        if (EtapaCrm.DestinoAlCotizar(actual, etapas.Values) is not { } avanza) return;
        // The probability resets to the new stage's default, and the history row records the folio
        // as its note. This path does not touch the prospect's last activity.
        using var up = Comando(cnn, tx,
            "UPDATE dbo.crm_Oportunidades SET IdEtapa = @e, Probabilidad = @p, FechaModificacion = " + HorarioSistema.SqlAhora() + " WHERE IdOportunidad = @op; " +
            "INSERT INTO dbo.crm_OportunidadEtapas (IdOportunidad, IdEtapaAnterior, IdEtapaNueva, ProbabilidadAnterior, ProbabilidadNueva, Nota, IdUsuario) " +
            "VALUES (@op, @ea, @e, @pa, @p, @nota, @u);",
            ("@e", avanza.Id), ("@p", avanza.ProbabilidadDefault), ("@op", idOp), ("@ea", idEtapa), ("@pa", prob),
            ("@nota", "Cotización " + folio), ("@u", ctx.IdUsuario));
        up.ExecuteNonQuery();
    }

    /// <summary>Los datos del prospecto (aún sin cliente) de la cotización, o null si no es de un prospecto.</summary>
    public static ProspectoDeCotizacion? ProspectoParaImprimir(int idCotizacion)
    {
        // Returns a row only when the quote has an opportunity and its prospect has no client yet,
        // which is when the printout needs the prospect's details.
        var dt = Tabla("SELECT p.IdProspecto, p.NombreComercial, p.RazonSocial, p.ContactoPrincipal, p.Telefono, p.Correo, p.RFC, " +
                       "p.CodigoPostal, p.Colonia, p.Municipio, p.Estado FROM dbo.Cotizaciones c " +
                       "JOIN dbo.crm_Oportunidades o ON o.IdOportunidad = c.IdOportunidad JOIN dbo.crm_Prospectos p ON p.IdProspecto = o.IdProspecto " +
                       "WHERE c.IdCotizacion = @id AND p.IdCliente IS NULL", ("@id", idCotizacion));
        if (dt.Rows.Count == 0) return null;
        var r = dt.Rows[0];
        // Fields are read by position in the SELECT order, each one nullable through StrN.
        return new ProspectoDeCotizacion(r.Field<int>(0), StrN(r[1]), StrN(r[2]), StrN(r[3]), StrN(r[4]), StrN(r[5]), StrN(r[6]),
            StrN(r[7]), StrN(r[8]), StrN(r[9]), StrN(r[10]));
    }

    /// <summary>
    /// Tras vender una cotización: queda marcada vendida y su oportunidad pasa a la etapa ganada cuando el
    /// prospecto ya es cliente. La venta ya está hecha, así que un fallo sólo se registra.
    /// </summary>
    public static void TrasVenderCotizacion(int idCotizacion, int idVenta)
    {
        // Every step is wrapped so nothing reaches the caller; a failure at any point leaves the
        // earlier steps as they were.
        try
        {
            // COL_LENGTH is NULL when the column does not exist, so the flag is set only on
            // databases that have it.
            Escalar("IF COL_LENGTH('dbo.Cotizaciones','Vendida') IS NOT NULL UPDATE dbo.Cotizaciones SET Vendida = 1 WHERE IdCotizacion = @id",
                ("@id", idCotizacion));
            // Null when the quote has no opportunity, which stops the method below.
            var idOp = Escalar("SELECT IdOportunidad FROM dbo.Cotizaciones WHERE IdCotizacion = @id", ("@id", idCotizacion));
            // The first active won stage in the dictionary's order is used.
            var ganada = Etapas().Values.FirstOrDefault(e => e.EsGanada && e.Activo);
            // The method ends quietly when there is no opportunity or no active won stage.
            if (idOp is not int op || ganada is null) return;
            // Runs with the system context, which sees every record. The note carries the sale id
            // formatted with the invariant culture.
            var mov = MoverOportunidad(op, ganada.Id, null, "Venta " + idVenta.ToString(CultureInfo.InvariantCulture), Sistema());
            // A refused move is normal here, such as when the rules block the win, so it is logged
            // at info level with the rule's reason.
            if (!mov.Procede) AppLogger.Info($"[CRM] cotización {idCotizacion} vendida: la oportunidad {op} no se movió ({mov.Motivo})");
        }
        catch (Exception ex)
        {
            // Only the message is logged, as a warning; the sale itself is not affected.
            AppLogger.Warn($"[CRM] tras vender la cotización {idCotizacion}: {ex.Message}");
        }
    }
}
