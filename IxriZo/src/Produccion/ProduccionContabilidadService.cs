using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Contabilidad;
using IxriZo.Core.Contabilidad;
using IxriZo.Core.Produccion;
using IxriZo.Helpers;

namespace IxriZo.Produccion;

/// <summary>
/// Puente entre la producción y el libro de pólizas. Registra la póliza de costeo de una orden, la regenera
/// cuando hace falta y registra la reversa de la póliza de una orden cancelada.
///
///   • La póliza pertenece a la tienda y a la razón social de la orden.
///   • Dentro de una transacción, el registro toma primero un candado por orden, de modo que dos cajas no
///     registren la misma póliza a la vez.
/// </summary>
public static class ProduccionContabilidadService
{
    // ---------------------------------------------------------------- configuración (ConfiguracionGlobal)

    /// <summary>Interruptor global: cualquier valor distinto de "FALSE" o "0" la deja habilitada.</summary>
    public const string CfgHabilitado = "CONT_PRODUCCION_HABILITADO";

    public const string CfgCuentaPT  = "CONT_CUENTA_PT";
    public const string CfgCuentaMP  = "CONT_CUENTA_MP";
    public const string CfgCuentaMO  = "CONT_CUENTA_MO";
    public const string CfgCuentaGIF = "CONT_CUENTA_GIF";
    public const string CfgCuentaSub = "CONT_CUENTA_SUBPROD";

    internal const string CaminoListaDeOrdenes = "Se regulariza con «Regenerar póliza» sobre esta orden en la lista de órdenes.";
    internal const string TextoPolizaCancelacionRegistrada = "Se registró la póliza de cancelación ";

    private const string Modulo = "Produccion";
    private const string Origen = "OrdenProduccion";
    private const string OrigenCancelacion = "CancelacionOrdenProduccion";
    private const string Cancelada = "Cancelada";

    public static bool Habilitada()
    {
        var v = new Configuracion.ConfigService().GetGlobal(CfgHabilitado);
        // A missing or empty value does not match "FALSE" or "0", so the feature stays enabled.
        return !string.Equals(v.Trim(), "FALSE", StringComparison.OrdinalIgnoreCase)
               && v.Trim() != "0";
    }

    public static CuentasProduccion LeerCuentas()
    {
        var cfg = new Configuracion.ConfigService();
        return new CuentasProduccion(
            cfg.GetGlobal(CfgCuentaPT).Trim(),
            cfg.GetGlobal(CfgCuentaMP).Trim(),
            cfg.GetGlobal(CfgCuentaMO).Trim(),
            cfg.GetGlobal(CfgCuentaGIF).Trim(),
            cfg.GetGlobal(CfgCuentaSub).Trim());
    }

    public static void GuardarConfiguracion(bool habilitada, CuentasProduccion cuentas)
    {
        var cfg = new Configuracion.ConfigService();
        // The switch is always written as TRUE or FALSE, which Habilitada reads back.
        cfg.SetGlobal(CfgHabilitado, habilitada ? "TRUE" : "FALSE");
        cfg.SetGlobal(CfgCuentaPT,  cuentas.ProductoTerminado ?? "");
        cfg.SetGlobal(CfgCuentaMP,  cuentas.MateriaPrima ?? "");
        cfg.SetGlobal(CfgCuentaMO,  cuentas.ManoObra ?? "");
        cfg.SetGlobal(CfgCuentaGIF, cuentas.Indirectos ?? "");
        cfg.SetGlobal(CfgCuentaSub, cuentas.Subproductos ?? "");
    }

    public static bool CuentasMinimasOk(CuentasProduccion c)
        => !string.IsNullOrWhiteSpace(c.ProductoTerminado)
           && !string.IsNullOrWhiteSpace(c.MateriaPrima);

    /// <summary>
    /// Registra la póliza de costeo de la orden suministrada. Devuelve null (sin error) si está deshabilitada,
    /// las cuentas mínimas no están configuradas o la póliza no tiene partidas. El motivo del rechazo, si lo hubo,
    /// va en `motivo`.
    /// </summary>
    public static int? RegistrarPoliza(int idOrden, string folio, CostoProduccion costo, decimal valorSubproductos,
                                       out string? motivo)
    {
        motivo = "";
        // Being disabled, missing accounts and an empty entry all return null with an empty
        // reason, so the caller does not report them as problems.
        if (!Habilitada()) return null;

        var c = LeerCuentas();
        if (!CuentasMinimasOk(c)) return null;

        var poliza = ProduccionPoliza.Construir(costo, valorSubproductos, c);
        if (poliza.Partidas.Count == 0) return null;

        // La póliza pertenece a la razón social Y a la tienda de la orden. Aquí se resuelve con conexión propia
        // porque el registro corre fuera de la transacción de cierre.
        ResolucionRazonSocial rs;
        // This uses a separate connection with no transaction, so the entity is resolved outside
        // any transaction the caller may hold, as of the current system time.
        using (var scn = SqlConnectionFactory.OpenNew())
            rs = RazonDeOrden(scn, null, idOrden, Configuracion.HorarioSistema.Ahora());

        if (!rs.Resuelta)
        {
            motivo = rs.Error;
            AppLogger.Warn($"[ProduccionContabilidad] Orden {folio}: {rs.Error}");
            return null;
        }

        var idPoliza = PolizaLibro.Registrar(
            Modulo, Origen, idOrden, folio ?? "", $"Producción orden {folio}",
            poliza.Partidas.Select(p => new PolizaLibro.Partida(p.Cuenta ?? "", p.Concepto ?? "",
                                                                p.Cargo, p.Abono)).ToList(),
            out motivo, idTienda: TiendaDeOrden(idOrden), idRazonSocial: rs.IdRazonSocial);
        // A null Id with an empty reason is returned without a log line.
        if (idPoliza is null && !string.IsNullOrWhiteSpace(motivo))
            AppLogger.Warn($"[ProduccionContabilidad] Orden {folio}: {motivo}");
        // Registrar can return a reason even when it posts; a posted entry clears it so the caller
        // does not show it as a problem.
        if (idPoliza is not null) motivo = "";   // si se registró, ya no es una incidencia
        return idPoliza;
    }

    /// <summary>
    /// Todo lo que necesita el veredicto de la póliza de UNA orden: el estado de la orden (qué se consumió y se
    /// produjo, a qué costo) y si la póliza ya se registró.
    /// </summary>
    public sealed record OrdenContable(int IdOrden, string Folio, string Estado, DateTime? FechaFin,
                                       CostoProduccion Costo, decimal ValorSubproductos, bool YaContabilizada);

    /// <summary>
    /// Lee el estado de la orden para resolver su póliza: la cabecera con los costos reales, los resultados que no
    /// son producto terminado valuados a su `CostoUnitario`, y si ya hay una póliza vigente en el libro. Todo dentro
    /// de la misma transacción, para que el diagnóstico vea EXACTAMENTE el dato del que se calcula el asiento.
    /// </summary>
    public static OrdenContable LeerOrden(SqlConnection cnn, SqlTransaction trx, int idOrden)
    {
        string folio, estado;
        DateTime? fechaFin;
        decimal prod, mat, mo, ind;

        using (var cmd = new SqlCommand(@"
                SELECT o.Folio, o.Estado, o.FechaFin, ISNULL(o.CantidadProducida,0) AS Prod,
                       ISNULL(o.CostoMaterialReal,0) AS Mat, ISNULL(o.CostoMOReal,0) AS MO, ISNULL(o.CostoIndirectoReal,0) AS Ind
                FROM dbo.OrdenesProduccion o
                WHERE o.IdOrden = @id", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@id", idOrden);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) throw new InvalidOperationException("La orden de producción no existe.");
            folio    = r["Folio"]?.ToString() ?? "";
            estado   = r["Estado"]?.ToString() ?? "";
            fechaFin = r["FechaFin"] == DBNull.Value ? null : Convert.ToDateTime(r["FechaFin"]);
            prod = Convert.ToDecimal(r["Prod"]);
            mat  = Convert.ToDecimal(r["Mat"]);
            mo   = Convert.ToDecimal(r["MO"]);
            ind  = Convert.ToDecimal(r["Ind"]);
        }

        var consumos = new List<ConsumoInsumo>();
        using (var cmd = new SqlCommand(@"
                SELECT IdArticulo, ISNULL(Cantidad,0) AS Cantidad, ISNULL(CostoUnitario,0) AS Cu
                FROM dbo.OrdenProduccionResultados
                WHERE IdOrden = @id AND ISNULL(Tipo, N'PT') <> N'PT'", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@id", idOrden);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var cant = Convert.ToDecimal(r["Cantidad"]);
                // Only rows with a positive quantity are valued; zero or negative rows add nothing
                // to the by-product value.
                if (cant > 0m)
                    consumos.Add(new ConsumoInsumo(Convert.ToInt32(r["IdArticulo"]), cant, Convert.ToDecimal(r["Cu"])));
            }
        }
        // Non-finished results are valued as quantity times their stored CostoUnitario, and that
        // total is taken off the lot cost before the unit cost is worked out.
        decimal valorSubs = ProduccionCalculo.CostoMaterial(consumos);

        // El libro puede no estar desplegado aún en esta base.
        bool hayLibro;
        using (var cmd = new SqlCommand(
            @"SELECT CASE WHEN OBJECT_ID(N'dbo.Polizas','U') IS NULL OR OBJECT_ID(N'dbo.PolizaPartidas','U') IS NULL THEN 0 ELSE 1 END", cnn, trx))
            hayLibro = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;

        // A missing ledger is an error here, so the verdict is never made as if the order had
        // never been posted.
        if (!hayLibro)
            throw new InvalidOperationException(
                "Esta base todavía no tiene el libro de pólizas (dbo.Polizas). Corra Administración → Verificar y reparar tablas.");

        bool ya;
        // Only entries with no counter-entry count as already posted, so an order whose costing
        // entry was reversed is not seen as posted.
        using (var cmd = new SqlCommand($@"
                SELECT COUNT(*) FROM dbo.Polizas p
                WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento = @id
                  AND {PolizaLibroSql.SinContraAsiento("p")}", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@m", Modulo);
            cmd.Parameters.AddWithValue("@o", Origen);
            cmd.Parameters.AddWithValue("@id", idOrden);
            ya = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
        }

        // Unit cost example: material 800, labour 150, overhead 50 and by-products worth 100 with
        // 90 units produced give (1000 - 100) / 90 = 10. With zero produced the unit cost is 0,
        // not a division by zero.
        decimal totalLote = mat + mo + ind;
        var costo = new CostoProduccion(mat, mo, ind, totalLote,
                                        prod > 0m ? (totalLote - valorSubs) / prod : 0m);
        return new OrdenContable(idOrden, folio, estado, fechaFin, costo, valorSubs, ya);
    }

    /// <summary>
    /// Decide qué hay que registrar en el libro sin registrar nada. La misma decisión
    /// (`PolizaProduccionRegeneracion`) la usan la regeneración y su vista previa, de modo que lo que se enseña
    /// antes de registrar es lo que queda en el libro después. Una orden cancelada se decide como reversa.
    /// <paramref name="habilitada"/>, las cuentas y el reloj entran como valores para que la misma decisión se use
    /// dentro de una transacción sin segunda conexión.
    /// </summary>
    public static VeredictoRegeneracionPoliza PlanearRegeneracion(
        SqlConnection cnn, SqlTransaction? trx, int idOrden,
        bool habilitada, CuentasProduccion cuentas, IEnumerable<PeriodoContable> periodos, DateTime ahora)
    {
        // Only the header is read first: LeerOrden throws when the ledger tables are missing, and
        // a cancelled order does not need the costs.
        var cab = LeerCabecera(cnn, trx, idOrden);
        if (EsCancelada(cab.Estado))   // orden cancelada → reversa, no póliza de costeo
        {
            var r = LeerPolizasDeLaOrden(cnn, trx, idOrden);
            return PolizaProduccionRegeneracion.DecidirReversa(cab.Folio, cab.Estado, r.Original,
                r.OriginalesVivas, r.YaReversada, cab.FechaFin, periodos, ahora);
        }

        var orden = LeerOrden(cnn, trx, idOrden);
        return PolizaProduccionRegeneracion.Decidir(
            orden.Folio, orden.Estado, orden.YaContabilizada,
            habilitada, cuentas, orden.Costo, orden.ValorSubproductos, orden.FechaFin, periodos, ahora);
    }

    /// <summary>
    /// Regenera la póliza de una orden dentro de la transacción dada: candado, lectura, veredicto y registro van
    /// en este orden fijo, de modo que nada cambia entre la lectura y el asiento. Sin el candado, dos cajas que
    /// cierran la misma orden a la vez registrarían la póliza dos veces. Una orden cancelada va a su reversa.
    /// Devuelve el veredicto, el Id creado (null si no hubo nada que registrar), el motivo y el folio.
    /// </summary>
    public static (VeredictoRegeneracionPoliza Veredicto, int? IdCreado, string? Motivo, string Folio)
        RegenerarEnTx(SqlConnection cnn, SqlTransaction trx, int idOrden,
                      bool habilitada, CuentasProduccion cuentas, IEnumerable<PeriodoContable> periodos, DateTime ahora)
    {
        // The lock has to come before any read: if it were taken after LeerOrden, two sessions
        // could both see "not yet posted" and both post.
        TomarCandado(cnn, trx, idOrden);

        var cab = LeerCabecera(cnn, trx, idOrden);
        // A cancelled order never gets a new costing entry here; it only goes to its reversal,
        // which runs under the lock already taken.
        if (EsCancelada(cab.Estado))
            return RegistrarReversa(cnn, trx, idOrden, cab, periodos, ahora);

        var orden = LeerOrden(cnn, trx, idOrden);
        var d = PolizaProduccionRegeneracion.Decidir(
            orden.Folio, orden.Estado, orden.YaContabilizada,
            habilitada, cuentas, orden.Costo, orden.ValorSubproductos, orden.FechaFin, periodos, ahora);
        // A verdict that does not proceed returns its own message as the reason and never touches
        // the ledger.
        if (!d.Procede || d.Poliza is null) return (d, null, d.Mensaje, orden.Folio);

        // La regeneración es un asiento NUEVO y deriva de la tienda Y de la razón social de la orden.
        var rs = RazonDeOrden(cnn, trx, idOrden, d.FechaAsiento);
        if (!rs.Resuelta) return (d, null, rs.Error, orden.Folio);

        var idCreado = PolizaLibro.RegistrarEnTrx(cnn, trx, Modulo, Origen, idOrden, orden.Folio,
            d.Concepto, d.Poliza.Partidas.Select(p => new PolizaLibro.Partida(
                p.Cuenta ?? "", p.Concepto ?? "", p.Cargo, p.Abono)).ToList(), out var motivo,
            idTienda: TiendaDeOrden(cnn, trx, idOrden), fecha: d.FechaAsiento, idRazonSocial: rs.IdRazonSocial);

        return (d, idCreado, motivo, orden.Folio);
    }

    /// <summary>
    /// Periodos contables contra los que se valida la póliza de la orden. El periodo pertenece a una razón social,
    /// así que se piden los de la razón social de la orden: la de su póliza original si la orden está cancelada, o
    /// la que resulta de su fecha de fin (o de ahora) en otro caso.
    /// </summary>
    internal static List<PeriodoContable> PeriodosDeLaOrden(SqlConnection cnn, SqlTransaction? trx, int idOrden)
    {
        int? razon = null;
        var cab = LeerCabecera(cnn, trx, idOrden);
        if (EsCancelada(cab.Estado))
        {
            var o = LeerPolizasDeLaOrden(cnn, trx, idOrden).Original;
            // For a cancelled order the periods are those of the original entry's legal entity,
            // the same one RegistrarReversa posts to; with no original, razon stays null.
            if (o is not null) razon = PolizaLibro.RazonSocialDe(cnn, trx, o.IdPoliza);
        }
        else
        {
            // An order with no end date is resolved as of now; if it cannot be resolved, razon
            // stays null.
            var res = RazonDeOrden(cnn, trx, idOrden, cab.FechaFin ?? Configuracion.HorarioSistema.Ahora());
            if (res.Resuelta) razon = res.IdRazonSocial;
        }
        return ContabilidadService.LeerPeriodos(cnn, trx, idRazonSocial: razon);
    }

    /// <summary>
    /// La tienda de la orden: su `IdTienda`; si no la trae, la tienda de su almacén de producto terminado
    /// (`IdAlmacenPT`) o la de su caja (`IdCaja`). Si nada la da, queda en blanco. Cada expresión se omite si su
    /// columna aún no existe.
    /// </summary>
    internal static int? TiendaDeOrden(int idOrden)
    {
        using var cn = SqlConnectionFactory.OpenNew();
        return TiendaDeOrden(cn, null, idOrden);
    }

    internal static int? TiendaDeOrden(SqlConnection cnn, SqlTransaction? trx, int idOrden)
    {
        string Col(string tabla, string c)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
            cmd.Parameters.AddWithValue("@t", tabla); cmd.Parameters.AddWithValue("@c", c);
            // A column that does not exist yet turns into a typed NULL, so the COALESCE below
            // still compiles on older schemas.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1 ? $"o.{c}" : "CAST(NULL AS INT)";
        }

        // Lo más directo primero: la tienda de la orden. Después la del almacén o la de la caja.
        var colT  = Col("dbo.OrdenesProduccion", "IdTienda");
        var colPT = Col("dbo.OrdenesProduccion", "IdAlmacenPT");
        var colC  = Col("dbo.OrdenesProduccion", "IdCaja");

        bool tiendaEnAlmacenes = false, tiendaEnCajas = false;
        using (var scmd = new SqlCommand(
            @"SELECT CASE WHEN COL_LENGTH('dbo.Almacenes','IdTienda') IS NULL THEN 0 ELSE 1 END,
                     CASE WHEN COL_LENGTH('dbo.Cajas','IdTienda') IS NULL THEN 0 ELSE 1 END", cnn, trx))
        using (var sr = scmd.ExecuteReader())
        { sr.Read(); tiendaEnAlmacenes = sr.GetInt32(0) == 1; tiendaEnCajas = sr.GetInt32(1) == 1; }

        // The warehouse lookup is used only when both Almacenes.IdTienda and the order's
        // IdAlmacenPT column exist; otherwise it is a NULL.
        var exprDePT = tiendaEnAlmacenes && colPT.StartsWith("o.")
            ? $"(SELECT al.IdTienda FROM dbo.Almacenes al WHERE al.IdAlmacen = {colPT})"
            : "CAST(NULL AS INT)";
        var exprDeCaja = tiendaEnCajas && colC.StartsWith("o.")
            ? $"(SELECT cj.IdTienda FROM dbo.Cajas cj WHERE cj.IdCaja = {colC})"
            : "CAST(NULL AS INT)";

        using var cmd = new SqlCommand(
            $"SELECT COALESCE({colT}, {exprDePT}, {exprDeCaja}) FROM dbo.OrdenesProduccion o WHERE o.IdOrden = @id",
            cnn, trx);
        cmd.Parameters.AddWithValue("@id", idOrden);
        object? v = cmd.ExecuteScalar();
        // A missing order and an order with no store both give null.
        return v == null || v == DBNull.Value ? (int?)null : Convert.ToInt32(v);
    }

    /// <summary>
    /// La razón social de la orden: se resuelve a partir de su caja, su almacén y su tienda. Cada columna va
    /// omitida si no existe, igual que en `TiendaDeOrden`. Si en esa fecha la operación aún no se separa por
    /// razón social, pertenece a la principal.
    /// </summary>
    internal static ResolucionRazonSocial RazonDeOrden(SqlConnection cnn, SqlTransaction? trx, int idOrden,
                                                       DateTime fecha)
    {
        string Col(string c)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.OrdenesProduccion', @c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
            cmd.Parameters.AddWithValue("@c", c);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1 ? c : "CAST(NULL AS INT)";
        }

        var docs = RazonSocialDeDocumentos.Leer(cnn, trx);
        // Before the entity split applies on that date everything belongs to the main entity, and
        // the order row is not read at all.
        if (!docs.Rs.Separa(fecha))
            return new ResolucionRazonSocial(docs.Rs.Principal);

        using var cmd2 = new SqlCommand(
            $"SELECT {Col("IdCaja")} AS IdCaja, {Col("IdAlmacenPT")} AS IdAlmacen, {Col("IdTienda")} AS IdTienda " +
            "FROM dbo.OrdenesProduccion WHERE IdOrden = @id", cnn, trx);
        cmd2.Parameters.AddWithValue("@id", idOrden);
        int? caja = null, alm = null, tienda = null;
        using var r = cmd2.ExecuteReader();
        // If the order is not found, all three values stay null and the entity is resolved from
        // nulls.
        if (r.Read())
        {
            if (!r.IsDBNull(0)) caja   = Convert.ToInt32(r.GetValue(0));
            if (!r.IsDBNull(1)) alm    = Convert.ToInt32(r.GetValue(1));
            if (!r.IsDBNull(2)) tienda = Convert.ToInt32(r.GetValue(2));
        }
        return docs.Rs.DeDocumento(caja, alm, tienda, fecha);
    }

    private static bool EsCancelada(string? estado)
        => string.Equals((estado ?? "").Trim(), Cancelada,
                         StringComparison.OrdinalIgnoreCase);

    /// <summary>La cabecera de la orden: folio, estado y fecha de fin.</summary>
    public sealed record Cabecera(string Folio, string Estado, DateTime? FechaFin);

    /// <summary>La cabecera que siempre se necesita (folio y estado), en transacción o no.</summary>
    public static Cabecera LeerCabecera(SqlConnection cnn, SqlTransaction? trx, int idOrden)
    {
        using var cmd = new SqlCommand("SELECT Folio, Estado, FechaFin FROM dbo.OrdenesProduccion WHERE IdOrden = @id", cnn, trx);
        cmd.Parameters.AddWithValue("@id", idOrden);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new InvalidOperationException("La orden de producción no existe.");
        return new Cabecera(r["Folio"]?.ToString() ?? "", r["Estado"]?.ToString() ?? "",
                            r["FechaFin"] == DBNull.Value ? null : Convert.ToDateTime(r["FechaFin"]));
    }

    /// <summary>Las pólizas de la orden en el libro: la original, cuántas siguen vigentes, si ya se reversó y
    /// la tienda de la original.</summary>
    public sealed record PolizasDeLaOrden(PolizaRegistrada? Original, int OriginalesVivas, bool YaReversada, int? IdTienda);

    public static PolizasDeLaOrden LeerPolizasDeLaOrden(SqlConnection cnn, SqlTransaction? trx, int idOrden)
    {
        using (var c = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(N'dbo.Polizas','U') IS NULL OR OBJECT_ID(N'dbo.PolizaPartidas','U') IS NULL THEN 0 ELSE 1 END",
            cnn, trx))
            if (Convert.ToInt32(c.ExecuteScalar() ?? 0) != 1)
                return new PolizasDeLaOrden(null, 0, false, null);   // sin libro: no hay póliza que regenerar
        PolizaRegistrada? original = null; int? idTienda = null;
        DateTime fecha = default; string? estatus = null;
        int vivas = 0;

        // Las vigentes van primero y, entre ellas, la de menor IdPoliza: esa es la "original". Solo si no hay
        // ninguna vigente, "original" es la primera de las demás.
        using (var cmd = new SqlCommand($@"
                SELECT p.IdPoliza, p.Fecha, p.Estatus, p.IdTienda,
                       CASE WHEN ISNULL(p.Estatus, N'Registrada') = N'Cancelada' OR NOT ({PolizaLibroSql.SinContraAsiento("p")})
                            THEN 0 ELSE 1 END AS Vigente
                  FROM dbo.Polizas p
                 WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento = @id
              ORDER BY CASE WHEN ISNULL(p.Estatus, N'Registrada') = N'Cancelada' OR NOT ({PolizaLibroSql.SinContraAsiento("p")})
                            THEN 1 ELSE 0 END, p.IdPoliza", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@m", Modulo); cmd.Parameters.AddWithValue("@o", Origen); cmd.Parameters.AddWithValue("@id", idOrden);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Every live entry is counted, not only the first, so the verdict can see when an
                // order has more than one live costing entry.
                if (Convert.ToInt32(r["Vigente"]) == 1) vivas++;
                // Because of the ORDER BY, the first row is the live entry with the lowest
                // IdPoliza; only when no entry is live is it the first of the others.
                if (original is null)
                {
                    original = new PolizaRegistrada(Convert.ToInt32(r["IdPoliza"]), Convert.ToDateTime(r["Fecha"]),
                        r["Estatus"] == DBNull.Value ? null : r["Estatus"].ToString(),
                        new List<PartidaPoliza>());   // las partidas se leen abajo
                    fecha = Convert.ToDateTime(r["Fecha"]);
                    estatus = r["Estatus"] == DBNull.Value ? null : r["Estatus"].ToString();
                    idTienda = r["IdTienda"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["IdTienda"]);
                }
            }
        }
        // Las partidas de la póliza original, en su orden de captura.
        if (original is not null)
        {
            var partidas = new List<PartidaPoliza>();
            using (var cmd = new SqlCommand(
                "SELECT Cuenta, Concepto, Cargo, Abono FROM dbo.PolizaPartidas WHERE IdPoliza = @p ORDER BY IdPartida", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@p", original.IdPoliza);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    partidas.Add(new PartidaPoliza(r["Cuenta"]?.ToString() ?? "", r["Concepto"]?.ToString() ?? "",
                        Convert.ToDecimal(r["Cargo"]), Convert.ToDecimal(r["Abono"])));
            }
            // The record is built again with the lines that were just read, since the first one
            // was created with an empty list.
            original = new PolizaRegistrada(original.IdPoliza, fecha, estatus, partidas);
        }

        // Una reversa ya hecha basta: no se reversa dos veces.
        bool yaRev;
        // Any entry with the cancellation origin counts as a reversal already made, whatever its
        // status.
        using (var cmd = new SqlCommand(
            "SELECT COUNT(*) FROM dbo.Polizas WHERE Modulo = @m AND Origen = @o AND IdDocumento = @id", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@m", Modulo); cmd.Parameters.AddWithValue("@o", OrigenCancelacion);
            cmd.Parameters.AddWithValue("@id", idOrden);
            yaRev = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
        }
        return new PolizasDeLaOrden(original, vivas, yaRev, idTienda);
    }

    /// <summary>
    /// La reversa de la póliza de una orden que se CANCELÓ, dentro de la transacción dada y con el candado por
    /// orden. Un veredicto que no procede no registra nada y se devuelve con su mensaje.
    /// </summary>
    public static (VeredictoRegeneracionPoliza Veredicto, int? IdCreado, string? Motivo, string Folio)
        ReversarEnTx(SqlConnection cnn, SqlTransaction trx, int idOrden,
                     IEnumerable<PeriodoContable> periodos, DateTime ahora)
    {
        TomarCandado(cnn, trx, idOrden);
        return RegistrarReversa(cnn, trx, idOrden, LeerCabecera(cnn, trx, idOrden), periodos, ahora);
    }

    private static (VeredictoRegeneracionPoliza, int?, string?, string) RegistrarReversa(
        SqlConnection cnn, SqlTransaction trx, int idOrden, Cabecera cab,
        IEnumerable<PeriodoContable> periodos, DateTime ahora)
    {
        var r = LeerPolizasDeLaOrden(cnn, trx, idOrden);
        var d = PolizaProduccionRegeneracion.DecidirReversa(
            cab.Folio, cab.Estado, r.Original, r.OriginalesVivas, r.YaReversada, cab.FechaFin, periodos, ahora);
        if (!d.Procede || d.Poliza is null) return (d, null, d.Mensaje, cab.Folio);

        var idCreado = PolizaLibro.RegistrarEnTrx(cnn, trx, Modulo, OrigenCancelacion,
            idOrden, cab.Folio, d.Concepto, d.Poliza.Partidas.Select(p => new PolizaLibro.Partida(
                p.Cuenta ?? "", p.Concepto ?? "", p.Cargo, p.Abono)).ToList(), out var motivo,
            idTienda: r.IdTienda, fecha: d.FechaAsiento,
            // Se asienta en la razón social de la póliza de costeo que se ANULA.
            idRazonSocial: r.Original is null ? null : PolizaLibro.RazonSocialDe(cnn, trx, r.Original.IdPoliza));
        return (d, idCreado, motivo, cab.Folio);
    }

    /// <summary>
    /// Registra la reversa de la póliza de una orden recién cancelada, en su propia transacción. Devuelve null si
    /// no había nada que reversar, el aviso de registro si se registró, o el motivo por el que no se registró junto
    /// con el camino para regularizarla.
    /// </summary>
    public static string? ReversarTrasCancelar(int idOrden, string? camino = null)
    {
        var pie = string.IsNullOrWhiteSpace(camino) ? CaminoListaDeOrdenes : camino.Trim();
        try
        {
            var ahora = Configuracion.HorarioSistema.Ahora();
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                var periodos = PeriodosDeLaOrden(cnn, trx, idOrden);
                var (d, idCreado, motivo, folio) = ReversarEnTx(cnn, trx, idOrden, periodos, ahora);
                // These three reasons mean there is nothing to reverse (no original, already
                // reversed, or the original is no longer in force), so the method returns null and
                // the caller does not treat it as a pending cancellation entry.
                if (d.Motivo is MotivoRegeneracionPoliza.SinPolizaQueReversar)
                {
                    trx.Rollback();
                    return null;
                }
                // Every other failure rolls back and returns a text that does not start with
                // TextoPolizaCancelacionRegistrada, so PolizaDeCancelacionPendiente reports it as
                // pending.
                if (!d.Procede || idCreado is null)
                {
                    trx.Rollback();
                    var causa = !d.Procede ? d.Mensaje
                              : string.IsNullOrWhiteSpace(motivo) ? "el libro no la registró." : motivo;
                    AppLogger.Warn($"[ProduccionContabilidad] Reversa de la orden {folio}: {causa}");
                    return $"No se registró la póliza de cancelación: {causa}\n{pie}";
                }
                trx.Commit();
                // This text must begin with TextoPolizaCancelacionRegistrada:
                // PolizaDeCancelacionPendiente tells success apart from a pending entry only by
                // that prefix.
                return $"{TextoPolizaCancelacionRegistrada}{idCreado} con fecha "
                     + $"{d.FechaAsiento.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}: «{d.Concepto}».";
            }
            catch { try { trx.Rollback(); } catch { /* ya revertida */ } throw; }
        }
        catch (Exception ex)
        {
            // Any exception, including a lock timeout, is logged and turned into a text with an
            // incident number, so the cancellation that came before this call is not undone by a
            // failed reversal.
            var incidente = Diagnostico.ErroresUi.Registrar("ProduccionContabilidadService.ReversarTrasCancelar", ex,
                                                            $"IdOrden={idOrden}");
            return $"No se pudo registrar la póliza de cancelación (folio de incidente {incidente}). "
                 + $"{Diagnostico.ErroresUi.MotivoLegible(ex)}\n{pie}";
        }
    }

    /// <summary>El texto que devolvió `ReversarTrasCancelar` señala una póliza de cancelación pendiente si no está
    /// vacío y no es el aviso de que se registró.</summary>
    internal static bool PolizaDeCancelacionPendiente(string? texto)
        => !string.IsNullOrWhiteSpace(texto) && !texto.StartsWith(TextoPolizaCancelacionRegistrada,
                                                                  StringComparison.Ordinal);

    /// <summary>Candado exclusivo por orden, ligado a la transacción: espera hasta 5 segundos al de otro proceso
    /// y, si no lo obtiene, aborta con un aviso.</summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Security", "CA2100:Revisar las consultas de SQL en busca de vulnerabilidades de seguridad", Justification = "parámetros fijos, sin input de usuario")]
    private static void TomarCandado(SqlConnection cnn, SqlTransaction trx, int idOrden)
    {
        using var cmd = new SqlCommand("sp_getapplock", cnn, trx) { CommandType = System.Data.CommandType.StoredProcedure };
        // The resource name carries the order Id, so only operations on the same order wait on
        // each other; different orders never block one another.
        cmd.Parameters.AddWithValue("@Resource", $"IxriZo.PolizaProduccion.{idOrden}");
        cmd.Parameters.AddWithValue("@LockMode", "Exclusive");
        // The lock is owned by the transaction, so it is released only on commit or rollback,
        // which keeps it covering the read, the verdict and the insert that follow.
        cmd.Parameters.AddWithValue("@LockOwner", "Transaction");
        cmd.Parameters.AddWithValue("@LockTimeout", 5000);
        var ret = cmd.Parameters.Add("@ret", System.Data.SqlDbType.Int);
        ret.Direction = System.Data.ParameterDirection.ReturnValue;
        cmd.ExecuteNonQuery();
        // sp_getapplock returns a negative value on timeout, deadlock or error and zero or more
        // when the lock is granted, so any negative result means another transaction still holds
        // this order's lock after the 5000 ms wait.
        if (Convert.ToInt32(ret.Value) < 0)
            throw new InvalidOperationException("Otra caja está registrando la póliza de esta orden en este momento. Intente de nuevo en unos segundos.");
    }

    /// <summary>
    /// La misma decisión con conexión propia, con la configuración, los periodos de la orden y la hora actuales.
    /// Es la que usa la pantalla para enseñar la póliza antes de confirmarla.
    /// </summary>
    public static VeredictoRegeneracionPoliza PlanearRegeneracion(int idOrden)
    {
        var habilitada = Habilitada();
        var cuentas    = LeerCuentas();
        var ahora      = Configuracion.HorarioSistema.Ahora();
        using var cnn = SqlConnectionFactory.OpenNew();
        var periodos = PeriodosDeLaOrden(cnn, null, idOrden);
        return PlanearRegeneracion(cnn, null, idOrden, habilitada, cuentas, periodos, ahora);
    }

    /// <summary>
    /// Confirma la regeneración DESPUÉS de que la pantalla enseñó la póliza: el candado, el veredicto y el
    /// registro van en una sola transacción (`RegenerarEnTx`). Si el veredicto ya no es el mismo que se enseñó
    /// (cuentas, concepto, fecha o partidas), no se registra nada y se avisa para que se vuelva a revisar.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Eliminar los objetos antes de perder el ámbito", Justification = "La transacción y la conexión se confirman o se cierran junto a la excepción")]
    public static (bool Ok, string Texto) Regenerar(int idOrden, VeredictoRegeneracionPoliza previsto)
    {
        // La decisión y el registro van en la misma conexión y transacción.
        var habilitada = Habilitada();
        var cuentas    = LeerCuentas();
        var ahora      = Configuracion.HorarioSistema.Ahora();

        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        try
        {
            var periodos = PeriodosDeLaOrden(cnn, trx, idOrden);
            var (d, idCreado, motivo, folio) =
                RegenerarEnTx(cnn, trx, idOrden, habilitada, cuentas, periodos, ahora);
            // A verdict that does not proceed is reported before the comparison with the preview,
            // so its own message reaches the user rather than the generic "it changed" text.
            if (!d.Procede)
            {
                trx.Rollback();
                return (false, d.Mensaje);
            }
            // The comparison comes after the verdict is recomputed under the lock, so an account,
            // period or date that changed after the preview stops the posting instead of recording
            // something the user never saw.
            if (!MismaPoliza(d, previsto))
            {
                trx.Rollback();
                return (false,
                    "Lo que se iba a registrar cambió desde que se enseñó (una cuenta, el periodo o la fecha). " +
                    "No se registró nada: presione «Regenerar póliza» otra vez para ver la póliza de ahora.");
            }
            // A verdict that proceeds and matches the preview can still get no Id when the ledger
            // refuses the entry; the transaction is rolled back and the ledger's reason is shown,
            // with a fixed text when it gave none.
            if (idCreado is null)
            {
                trx.Rollback();
                return (false, string.IsNullOrWhiteSpace(motivo) ? "El libro no registró la póliza." : motivo);
            }
            trx.Commit();
            return (true, $"Se registró la póliza {(d.EsReversa ? "de cancelación " : "")}de la orden {folio} "
                        + $"con fecha {d.FechaAsiento.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}. "
                        + "Se consulta en Producción → Contabilidad (cuentas / pólizas).");
        }
        catch { try { trx.Rollback(); } catch { /* ya revertida */ } throw; }
    }

    /// <summary>
    /// Dos veredictos dicen la MISMA póliza: misma naturaleza, mismo concepto, misma fecha de asiento y mismas
    /// partidas exactas — cuentas, conceptos y montos. No se registra lo que no se vio.
    /// </summary>
    public static bool MismaPoliza(VeredictoRegeneracionPoliza a, VeredictoRegeneracionPoliza b)
        => a.Poliza is not null && b.Poliza is not null
           && a.EsReversa == b.EsReversa
           && a.Poliza.Partidas.SequenceEqual(b.Poliza.Partidas)
           && a.Concepto == b.Concepto && a.FechaAsiento.Date == b.FechaAsiento.Date;

    /// <summary>Pólizas de producción de la base: el libro de este módulo, filtrado por rango de fechas.</summary>
    public static System.Data.DataTable ObtenerPolizas(DateTime desde, DateTime hasta)
        => PolizaLibro.ObtenerPolizas(desde, hasta, Modulo);

    /// <summary>Las partidas de una póliza.</summary>
    public static System.Data.DataTable ObtenerPartidas(int idPoliza) => PolizaLibro.ObtenerPartidas(idPoliza);
}
