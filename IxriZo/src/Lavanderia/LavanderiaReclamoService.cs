using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Lavanderia;
using IxriZo.Franquicias;
using IxriZo.Gastos;
using IxriZo.Helpers;

namespace IxriZo.Lavanderia
{
    /// <summary>
    /// Reclamos de Lavandería.
    /// <para>
    /// Indemnizar <b>genera un gasto real</b> por el monto: sale de caja y resta en la
    /// utilidad del mes como cualquier otro egreso.
    /// </para>
    /// </summary>
    public static class LavanderiaReclamoService
    {
        /// <summary>Origen con que el gasto de una indemnización queda marcado (no dispersar el literal).</summary>
        public const string OrigenReclamo = "LavReclamo";

        /// <summary>Categoría de gasto que recibe el egreso cuando se indemniza.</summary>
        public const string CategoriaIndemnizacion = "Reclamos e indemnizaciones";

        /// <summary>Clave de sistema de esa categoría.</summary>
        public const string ClaveIndemnizacion = "LAV_INDEMNIZACION";

        /// <summary>¿Está instalada la tabla de reclamos? Permite que el flujo avise en vez de romperse.</summary>
        public static bool Disponible()
        {
            try
            {
                // Any failure, including a connection error, reads as "not installed", so callers
                // cannot tell a missing table from an unreachable server.
                using (var cnn = SqlConnectionFactory.OpenNew("Disponible", CodePaths.SourceFilePath()))
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(N'dbo.LavReclamos', N'U') IS NULL THEN 0 ELSE 1 END", cnn))
                    return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Los defectos que se le anotaron a las prendas de una orden. <para>
        /// Columnas: <c>IdOrdenDefecto, IdOrden, IdTipoPrenda, IdDefecto, Prenda, Defecto, Nota</c>.
        /// <c>Prenda</c> sale del tipo de prenda del servicio (0 = aplica a toda la orden). Vacío si falla.</para>
        /// </summary>
        public static DataTable ObtenerDefectosDeOrden(int idOrden)
        {
            return Consultar(@"
SELECT od.IdOrdenDefecto, od.IdOrden, od.IdTipoPrenda, od.IdDefecto,
       ISNULL(tp.Nombre, N'')  AS Prenda,
       ISNULL(d.Nombre,  N'')  AS Defecto,
       ISNULL(od.Nota,   N'')  AS Nota
  FROM dbo.LavOrdenDefectos od
  LEFT JOIN dbo.LavTiposPrenda tp ON tp.IdTipoPrenda = od.IdTipoPrenda
  LEFT JOIN dbo.LavDefectos    d  ON d.IdDefecto     = od.IdDefecto
 WHERE od.IdOrden = @id AND ISNULL(od.Activo, 1) = 1
 ORDER BY od.IdOrdenDefecto",
                ("@id", (object)idOrden));
        }

        /// <summary>
        /// Guarda los defectos del dictamen de una orden. <para>
        /// <b>Borra y recaptura</b> (en transacción): así el operador puede corregir de más a cero sin dejar
        /// defectos fantasma. Una fila sin defecto se ignora.</para>
        /// </summary>
        public static bool GuardarDefectosDeOrden(int idOrden,
            IReadOnlyList<(int IdTipoPrenda, int IdDefecto, string Nota)> defectos)
        {
            if (idOrden <= 0) return false;
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("GuardarDefectosDeOrden", CodePaths.SourceFilePath()))
                using (var trx = cnn.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // The rows are soft-deleted, not removed, so earlier captures stay in the
                        // table; only rows with Activo = 1 are read back, which is why an empty
                        // list leaves the order with no defects.
                        using (var bor = new SqlCommand(
                            "UPDATE dbo.LavOrdenDefectos SET Activo = 0 WHERE IdOrden = @id", cnn, trx))
                        {
                            bor.Parameters.AddWithValue("@id", idOrden);
                            bor.ExecuteNonQuery();
                        }

                        foreach (var (prenda, defecto, nota) in defectos)
                        {
                            // A row with no defect id is skipped, so a garment listed without a
                            // defect leaves no trace; a prenda of 0 or less is stored as NULL and
                            // means the defect applies to the whole order.
                            if (defecto <= 0) continue;     // no hay defecto que guardar
                            using (var ins = new SqlCommand(@"
INSERT INTO dbo.LavOrdenDefectos (IdOrden, IdTipoPrenda, IdDefecto, Nota, Activo)
VALUES (@ord, @pre, @def, @not, 1)", cnn, trx))
                            {
                                ins.Parameters.AddWithValue("@ord", idOrden);
                                ins.Parameters.AddWithValue("@pre", prenda > 0 ? (object)prenda : DBNull.Value);
                                ins.Parameters.AddWithValue("@def", defecto);
                                ins.Parameters.AddWithValue("@not", string.IsNullOrWhiteSpace(nota) ? (object)DBNull.Value : Recortar(nota, 200));
                                ins.ExecuteNonQuery();
                            }
                        }

                        // Deactivating the old rows and inserting the new ones commit together;
                        // any failure rolls back and the previous set stays active.
                        trx.Commit();
                        return true;
                    }
                    catch { try { trx.Rollback(); } catch { } throw; }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[LavReclamoService] GuardarDefectos: " + ex.Message);
                return false;
            }
        }

        /// <summary>Los tipos de reclamo del catálogo. Vacío si falla o falta la tabla.</summary>
        public static DataTable ObtenerTiposReclamo(bool soloActivos = true)
        {
            return Consultar(@"
SELECT IdTipoReclamo, Nombre, RequiereAutorizacion, Orden, Activo
  FROM dbo.LavTiposReclamo
 " + (soloActivos ? "WHERE ISNULL(Activo, 1) = 1" : "") + @"
 ORDER BY Orden, Nombre");
        }

        /// <summary>
        /// Lista los reclamos con la orden de la que vienen. <paramref name="idOrden"/> 0 = todos.
        /// <para>
        /// Columnas: <c>IdReclamo, Folio, IdOrden, FolioOrden, NombreCliente, TelefonoCliente,
        /// Fecha, TipoReclamo, TipoExigeAutorizacion, Descripcion, ValorReclamado, Resolucion,
        /// MontoAutorizado, FechaResolucion, NotaResolucion, IdGasto, IdMovimientoCaja, Levanto,
        /// Resolvio, Autorizo, Activo, MotivoCancelacion, TotalOrden, Anticipo, IdVenta, SaldoOrden</c>.
        /// </para>
        /// </summary>
        public static DataTable ObtenerReclamos(int idOrden, bool soloPendientes, out bool fallo,
                                                  DateTime? desde = null, DateTime? hasta = null)
        {
            fallo = false;
            var tabla = new DataTable();
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("ObtenerReclamos", CodePaths.SourceFilePath()))
                {
                    // The store filter comes from the franchise guard as literal SQL text and is
                    // appended as is, so every listing stays limited to the stores that clause
                    // allows.
                    var dentroDe = FranquiciaReportGuard.ClausulaTiendaIn("r.IdTienda");
                    using (var da = new SqlDataAdapter($@"
SELECT r.IdReclamo, r.Folio, r.IdOrden, o.Folio AS FolioOrden,
       o.NombreCliente, ISNULL(o.TelefonoCliente, N'') AS TelefonoCliente,
       r.Fecha, ISNULL(t.Nombre, N'') AS TipoReclamo,
       ISNULL(t.RequiereAutorizacion, 0) AS TipoExigeAutorizacion,
       r.Descripcion, r.ValorReclamado,
       r.Resolucion, r.MontoAutorizado, r.FechaResolucion,
       ISNULL(r.NotaResolucion, N'') AS NotaResolucion,
       r.IdGasto, r.IdMovimientoCaja,
       ISNULL(ul.Nombre, N'') AS Levanto,
       ISNULL(ur.Nombre, N'') AS Resolvio,
       ISNULL(ua.Nombre, N'') AS Autorizo,
       r.Activo, ISNULL(r.MotivoCancelacion, N'') AS MotivoCancelacion,
       o.Total AS TotalOrden, o.Anticipo, o.IdVenta,
       CASE WHEN o.IdVenta IS NULL THEN o.Total - o.Anticipo ELSE 0 END AS SaldoOrden
  FROM dbo.LavReclamos r
  INNER JOIN dbo.LavOrdenes o ON o.IdOrden = r.IdOrden
  LEFT JOIN dbo.LavTiposReclamo t ON t.IdTipoReclamo = r.IdTipoReclamo
  LEFT JOIN dbo.Usuarios ul ON ul.IdUsuario = r.IdUsuarioLevanta
  LEFT JOIN dbo.Usuarios ur ON ur.IdUsuario = r.IdUsuarioResuelve
  LEFT JOIN dbo.Usuarios ua ON ua.IdUsuario = r.IdUsuarioAutoriza
 WHERE 1 = 1
   {(idOrden > 0 ? "AND r.IdOrden = @ord" : "")}
   {(soloPendientes ? "AND r.Resolucion = 0 AND ISNULL(r.Activo, 1) = 1" : "")}
   {(desde.HasValue && hasta.HasValue ? "AND r.Fecha >= @desde AND r.Fecha < @hasta" : "")}
   {dentroDe}
 ORDER BY r.Fecha DESC, r.IdReclamo DESC", cnn))
                    {
                        if (idOrden > 0) da.SelectCommand.Parameters.AddWithValue("@ord", idOrden);
                        // The range applies only when both ends are given; one end alone means no
                        // date filter at all.
                        if (desde.HasValue && hasta.HasValue)
                        {
                            da.SelectCommand.Parameters.Add("@desde", SqlDbType.DateTime).Value = desde.Value.Date;
                            // The upper bound is the day after hasta at midnight, exclusive, so
                            // the whole last day is included: desde 1st and hasta 3rd covers the
                            // 1st at 00:00 up to, but not including, the 4th at 00:00.
                            da.SelectCommand.Parameters.Add("@hasta", SqlDbType.DateTime).Value = hasta.Value.Date.AddDays(1);
                        }
                        da.Fill(tabla);
                    }
                }
            }
            catch (Exception ex)
            {
                // The caller gets an empty table in both cases; fallo is what tells "no
                // complaints" apart from "the query failed".
                fallo = true;
                AppLogger.Debug("[LavReclamoService] ObtenerReclamos: " + ex.Message);
            }
            return tabla;
        }

        /// <summary>
        /// Levanta un reclamo contra una orden. <para>
        /// <b>Levantar no culpa a nadie y no cobra nada</b>: solo deja registrado qué quiere el cliente.
        /// A cuánto se reembolsa se decide en la resolución.</para>
        /// </summary>
        public static int Levantar(int idOrden, int idTipoReclamo, string descripcion, decimal valorReclamado,
                                     int idTienda, int idCaja, int idUsuario, out string motivo)
        {
            motivo = string.Empty;
            if (idOrden <= 0) { motivo = "Elija la orden del cliente."; return 0; }
            if (string.IsNullOrWhiteSpace(descripcion))
            {
                motivo = "Escriba QUÉ está reclamando el cliente. Un reclamo sin descripción no se puede " +
                         "atender después ni explicar a quien lo autorice.";
                return 0;
            }

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("Levantar", CodePaths.SourceFilePath()))
                using (var trx = cnn.BeginTransaction(IsolationLevel.ReadCommitted))
                using (var cmd = new SqlCommand($@"
INSERT INTO dbo.LavReclamos
    (Folio, IdOrden, IdTipoReclamo, Fecha, Descripcion, ValorReclamado,
     Resolucion, IdUsuarioLevanta, IdTienda, IdCaja, Activo)
OUTPUT INSERTED.IdReclamo
VALUES (N'', @ord, @tip, {HorarioSistema.SqlAhora()}, @des, @val,
        0, @usu, @tie, @caj, 1)", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@ord", idOrden);
                    cmd.Parameters.AddWithValue("@tip", idTipoReclamo > 0 ? (object)idTipoReclamo : DBNull.Value);
                    cmd.Parameters.AddWithValue("@des", Recortar(descripcion, 500));
                    // A negative or zero claimed value is stored as 0; the claim only records what
                    // the customer asks, it moves no money.
                    cmd.Parameters.AddWithValue("@val", valorReclamado > 0 ? valorReclamado : 0m);
                    cmd.Parameters.AddWithValue("@usu", idUsuario > 0 ? (object)idUsuario : DBNull.Value);
                    cmd.Parameters.AddWithValue("@tie", idTienda > 0 ? (object)idTienda : DBNull.Value);
                    cmd.Parameters.AddWithValue("@caj", idCaja > 0 ? (object)idCaja : DBNull.Value);

                    var idReclamo = Convert.ToInt32(cmd.ExecuteScalar());

                    // El folio se arma con el Identity ya obtenido.
                    using (var fol = new SqlCommand(
                        "UPDATE dbo.LavReclamos SET Folio = @fol WHERE IdReclamo = @id", cnn, trx))
                    {
                        // The folio is "REC-" plus the Identity, e.g. IdReclamo 57 gives "REC-57";
                        // the expense concept and reference reuse the same text.
                        fol.Parameters.AddWithValue("@fol", "REC-" + idReclamo.ToString());
                        fol.Parameters.AddWithValue("@id", idReclamo);
                        fol.ExecuteNonQuery();
                    }

                    InsertarHistorialEnTrx(cnn, trx, idOrden, idUsuario,
                        "Reclamo REC-" + idReclamo + ": " + Recortar(descripcion, 120));

                    trx.Commit();
                    return idReclamo;
                }
            }
            catch (Exception ex)
            {
                var codigo = Diagnostico.ErroresUi.Registrar("LavanderiaReclamoService.Levantar", ex, $"IdOrden={idOrden}");
                motivo = "No se pudo levantar el reclamo; no quedó nada registrado (folio " + codigo +
                         "). Revise la conexión y vuelva a intentarlo.";
                return 0;
            }
        }

        /// <summary>Lo que la decisión necesita saber de la orden. <c>YaResuelto</c> si ya no es pendiente.</summary>
        public static ReclamoLavanderiaPlan.ContextoReclamo ContextoDe(int idReclamo, bool hayCajaAbierta)
        {
            // This query throws instead of returning empty, so a connection failure reaches the
            // caller rather than looking like a missing complaint.
            var t = ConsultarOLanzar(@"
SELECT o.Total, o.Anticipo, o.IdVenta, r.Resolucion,
       CASE WHEN o.IdVenta IS NULL THEN o.Total - o.Anticipo ELSE 0 END AS Saldo,
       CASE WHEN EXISTS (SELECT 1 FROM dbo.CategoriasGastos
                          WHERE ClaveSistema = @clave AND ISNULL(Activo, 1) = 1)
            THEN 1 ELSE 0 END AS HayCategoria
  FROM dbo.LavReclamos r
  INNER JOIN dbo.LavOrdenes o ON o.IdOrden = r.IdOrden
 WHERE r.IdReclamo = @id",
                ("@id", (object)idReclamo), ("@clave", (object)ClaveIndemnizacion));

            // A complaint that does not exist is reported as already resolved, so the plan refuses
            // to act on it.
            if (t.Rows.Count == 0)
                return new ReclamoLavanderiaPlan.ContextoReclamo { YaResuelto = true };

            var r = t.Rows[0];
            return new ReclamoLavanderiaPlan.ContextoReclamo
            {
                TotalOrden        = Dec(r["Total"]),
                SaldoPendiente    = Dec(r["Saldo"]),
                YaCobrada         = r["IdVenta"] != DBNull.Value,
                YaResuelto        = Ent(r["Resolucion"]) != 0,
                HayCategoriaGasto = Ent(r["HayCategoria"]) == 1,
                HayCajaAbierta    = hayCajaAbierta,
            };
        }

        /// <summary>
        /// Aplica la resolución de un reclamo: genera el gasto, baja el saldo y deja el reclamo
        /// cerrado, todo en una transacción. Es el único camino que toca dinero.
        /// </summary>
        public static bool Resolver(int idReclamo, ReclamoLavanderiaPlan.PlanReclamo plan, string nota,
                                      int? idFormaPago, int idTienda, int idCaja, int idUsuario,
                                      int? idUsuarioAutoriza, out string motivo)
        {
            motivo = string.Empty;
            // The plan is decided beforehand; an unpermitted plan returns its own reason without
            // touching the database.
            if (!plan.Permitida) { motivo = plan.Motivo; return false; }

            try
            {
                var idCategoria = 0;
                if (plan.SacaDinero)
                {
                    // The category is checked before the transaction opens so a missing category
                    // fails early, before any lock is taken or money leaves.
                    idCategoria = IdCategoriaIndemnizacion();
                    if (idCategoria <= 0)
                    {
                        motivo = "Falta la categoría de gasto de las indemnizaciones (de fábrica " +
                                 "«" + CategoriaIndemnizacion + "»), o está desactivada. Sin ella el dinero saldría " +
                                 "del cajón sin concepto y no restaría de la utilidad del mes. Actívela en " +
                                 "Catálogos → Categorías de gastos; si se borró, «Verificar/Reparar tablas» " +
                                 "la vuelve a crear.";
                        return false;
                    }
                }

                using (var cnn = SqlConnectionFactory.OpenNew("Resolver", CodePaths.SourceFilePath()))
                using (SqlConnectionFactory.RestablecerAislamientoAlSalir(cnn))
                using (var trx = cnn.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        // Releer la fila con bloqueo: dos capturas no pueden resolverlo dos veces.
                        int idOrden;
                        using (var bloq = new SqlCommand(
                            "SELECT IdOrden FROM dbo.LavReclamos WITH (UPDLOCK, HOLDLOCK) " +
                            "WHERE IdReclamo = @id AND Resolucion = 0 AND ISNULL(Activo,1) = 1", cnn, trx))
                        {
                            bloq.Parameters.AddWithValue("@id", idReclamo);
                            var obj = bloq.ExecuteScalar();
                            // Rollback comes before return so the lock is released and nothing
                            // partial is kept.
                            if (obj == null) { trx.Rollback(); motivo = "Este reclamo ya se resolvió. Para cambiar la decisión hay que cancelarlo y levantar uno nuevo."; return false; }
                            idOrden = Convert.ToInt32(obj);
                        }

                        int? idGasto = null;
                        int? idMovimiento = null;

                        // The expense is written inside the same transaction; if any later step
                        // fails, the expense and its cash movement roll back too.
                        if (plan.SacaDinero)
                        {
                            GastoResultado gasto;
                            try
                            {
                                gasto = GastosService.RegistrarEnTx(cnn, trx,
                                    CapturaIndemnizacion(idReclamo, plan.Monto, idFormaPago, idCategoria));
                            }
                            catch (InvalidOperationException ex)
                            {
                                // Rewrapping as InvalidOperationException sends it to the handler
                                // below, which shows the message to the user instead of a generic
                                // connection error.
                                throw new InvalidOperationException(
                                    "No se pudo registrar el gasto de la indemnización: " + ex.Message, ex);
                            }
                            idGasto = gasto.IdGasto;
                            idMovimiento = gasto.IdMovimientoCaja;
                        }

                        using (var cmd = new SqlCommand($@"
UPDATE dbo.LavReclamos
   SET Resolucion = @res, MontoAutorizado = @mon,
       FechaResolucion = {HorarioSistema.SqlAhora()},
       NotaResolucion = @not, IdUsuarioResuelve = @usu,
       IdUsuarioAutoriza = @aut, IdGasto = @gas, IdMovimientoCaja = @mov
 WHERE IdReclamo = @id AND Resolucion = 0", cnn, trx))
                        {
                            cmd.Parameters.AddWithValue("@res", (int)plan.Resolucion);
                            cmd.Parameters.AddWithValue("@mon", plan.Monto);
                            cmd.Parameters.AddWithValue("@not", string.IsNullOrWhiteSpace(nota) ? (object)DBNull.Value : Recortar(nota, 500));
                            cmd.Parameters.AddWithValue("@usu", idUsuario > 0 ? (object)idUsuario : DBNull.Value);
                            cmd.Parameters.AddWithValue("@aut", idUsuarioAutoriza.HasValue ? (object)idUsuarioAutoriza.Value : DBNull.Value);
                            cmd.Parameters.AddWithValue("@gas", idGasto.HasValue ? (object)idGasto.Value : DBNull.Value);
                            cmd.Parameters.AddWithValue("@mov", idMovimiento.HasValue ? (object)idMovimiento.Value : DBNull.Value);
                            cmd.Parameters.AddWithValue("@id", idReclamo);
                            // The Resolucion = 0 guard repeats the locked check; zero affected
                            // rows means the complaint is no longer pending and everything is
                            // rolled back, including the expense.
                            if (cmd.ExecuteNonQuery() == 0)
                            { trx.Rollback(); motivo = "Este reclamo ya se resolvió. Para cambiar la decisión hay que cancelarlo y levantar uno nuevo."; return false; }
                        }

                        // Bajar el saldo de la orden no cuesta nada y deja el cierre honesto:
                        // si la tienda entrega la prenda con una disculpa, la deuda del cliente baja acorde.
                        // Solo se hace si la orden no está cobrada ya (no tocar el total de una venta cerrada).
                        if (plan.BajaElSaldo && plan.Monto > 0)
                        {
                            // Total is clamped at 0 while Descuento grows by the full amount, e.g.
                            // Total 80 and Monto 100 give Total 0 and Descuento +100. If the order
                            // already has a sale, no row is updated and the balance stays as it
                            // was, without error.
                            using (var cmd = new SqlCommand(@"
UPDATE dbo.LavOrdenes
   SET Descuento = ISNULL(Descuento, 0) + @mon,
       Total     = CASE WHEN Total - @mon < 0 THEN 0 ELSE Total - @mon END
 WHERE IdOrden = @ord AND IdVenta IS NULL", cnn, trx))
                            {
                                cmd.Parameters.AddWithValue("@mon", plan.Monto);
                                cmd.Parameters.AddWithValue("@ord", idOrden);
                                cmd.ExecuteNonQuery();
                            }
                        }

                        InsertarHistorialEnTrx(cnn, trx, idOrden, idUsuario,
                            "Reclamo: " + ReclamoLavanderiaPlan.Nombre(plan.Resolucion) +
                            (plan.Monto > 0 ? $" por {plan.Monto:C2}" : ""));

                        trx.Commit();
                        return true;
                    }
                    catch { try { trx.Rollback(); } catch { } throw; }
                }
            }
            catch (InvalidOperationException ex)
            {
                // These messages are meant for the user, so they go to motivo as they are; any
                // other exception gets a diagnostic folio instead.
                AppLogger.Warn("[LavReclamoService] Resolver: " + ex.Message);
                motivo = ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                var codigo = Diagnostico.ErroresUi.Registrar("LavanderiaReclamoService.Resolver", ex, $"IdReclamo={idReclamo}");
                motivo = "No se pudo resolver el reclamo; no salió dinero ni se cambió nada (folio " + codigo +
                         "). Revise la conexión y vuelva a intentarlo.";
                return false;
            }
        }

        /// <summary>Id de la categoría de gasto de las indemnizaciones, o 0 si no está (o está desactivada).</summary>
        private static int IdCategoriaIndemnizacion()
        {
            var t = ConsultarOLanzar(
                "SELECT IdCategoriaGasto FROM dbo.CategoriasGastos WHERE ClaveSistema = @clave AND ISNULL(Activo,1) = 1",
                ("@clave", (object)ClaveIndemnizacion));
            return t.Rows.Count > 0 ? Ent(t.Rows[0]["IdCategoriaGasto"]) : 0;
        }

        /// <summary>Arma la captura del gasto de una indemnización, con toda su trazabilidad de lavandería.</summary>
        private static GastoCaptura CapturaIndemnizacion(int idReclamo, decimal monto, int? idFormaPago, int idCategoria)
        {
            return new GastoCaptura
            {
                IdCategoriaGasto = idCategoria,
                Concepto         = "Indemnización por reclamo REC-" + idReclamo,
                Referencia       = "REC-" + idReclamo,
                Total            = monto,
                Iva              = 0m,
                IdFormaPago      = idFormaPago,
                Pago             = Core.Gastos.FormaPagoGasto.Efectivo,
                Deducible        = false,
            };
        }

        /// <summary>
        /// Cancela un reclamo pendiente. Como nada se había aplicado todavía, no hay nada que revertir.
        /// Un reclamo ya resuelto SÍ hay que revertirlo por su cuenta (anular el gasto): se rechaza aquí.
        /// </summary>
        public static bool Cancelar(int idReclamo, string motivoCancelacion, int idUsuario, out string motivo)
        {
            motivo = string.Empty;
            if (string.IsNullOrWhiteSpace(motivoCancelacion))
            { motivo = "Escriba por qué se cancela el reclamo."; return false; }

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("Cancelar", CodePaths.SourceFilePath()))
                using (var trx = cnn.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    // El UPDATE solo toca el reclamo si sigue activo y pendiente;
                    // si ya fue cancelado o resuelto, no devuelve fila.
                    int? idOrden;
                    // OUTPUT returns IdOrden only when a row matched, so a single round trip both
                    // cancels the complaint and provides the order for the history line.
                    using (var cmd = new SqlCommand($@"
UPDATE dbo.LavReclamos
   SET Activo = 0,
       FechaCancelacion = {HorarioSistema.SqlAhora()},
       MotivoCancelacion = @mot
OUTPUT INSERTED.IdOrden
 WHERE IdReclamo = @id AND ISNULL(Activo, 1) = 1 AND Resolucion = 0", cnn, trx))
                    {
                        cmd.Parameters.AddWithValue("@mot", Recortar(motivoCancelacion, 200));
                        cmd.Parameters.AddWithValue("@id", idReclamo);
                        var obj = cmd.ExecuteScalar();
                        idOrden = (obj != null && obj != DBNull.Value) ? Convert.ToInt32(obj) : (int?)null;
                    }

                    if (!idOrden.HasValue)
                    { trx.Rollback(); motivo = "Ese reclamo ya estaba cancelado o ya se resolvió."; return false; }

                    InsertarHistorialEnTrx(cnn, trx, idOrden.Value, idUsuario,
                        "Reclamo REC-" + idReclamo + " cancelado: " + Recortar(motivoCancelacion, 140));

                    trx.Commit();
                    return true;
                }
            }
            catch (Exception ex)
            {
                var codigo = Diagnostico.ErroresUi.Registrar("LavanderiaReclamoService.Cancelar", ex, $"IdReclamo={idReclamo}");
                motivo = "No se pudo cancelar el reclamo; no se cambió nada (folio " + codigo +
                         "). Revise la conexión y vuelva a intentarlo.";
                return false;
            }
        }

        /// <summary>Historial en la misma cnn/trx. Lanza si el INSERT no afectó filas: en transacción el renglón debe acompañar la operación o nada.</summary>
        private static void InsertarHistorialEnTrx(SqlConnection cnn, SqlTransaction trx, int idOrden, int idUsuario, string nota)
        {
            // The history row copies the order's current IdEstatus; if the order does not exist
            // nothing is inserted, the method throws and the surrounding transaction rolls back.
            using (var cmd = new SqlCommand(@"
INSERT INTO dbo.LavOrdenHistorial (IdOrden, IdEstatus, IdUsuario, Nota)
SELECT @ord, IdEstatus, @usu, @not FROM dbo.LavOrdenes WHERE IdOrden = @ord", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@ord", idOrden);
                cmd.Parameters.AddWithValue("@usu", idUsuario > 0 ? (object)idUsuario : DBNull.Value);
                cmd.Parameters.AddWithValue("@not", Recortar(nota, 200));
                if (cmd.ExecuteNonQuery() == 0)
                    throw new InvalidOperationException($"La orden {idOrden} no existe: el renglón del historial no se pudo escribir.");
            }
        }

        // ════════════════════ Datos ════════════════════

        private static DataTable Consultar(string sql, params (string, object)[] pars)
        {
            var tabla = new DataTable();
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("Consultar", CodePaths.SourceFilePath()))
                using (var da = new SqlDataAdapter(sql, cnn))
                {
                    // Parameter types are inferred from the boxed values, so each value must
                    // already have the type the column expects.
                    foreach (var (nombre, val) in pars) da.SelectCommand.Parameters.AddWithValue(nombre, val);
                    da.Fill(tabla);
                }
            }
            catch (Exception ex) { AppLogger.Debug("[LavReclamoService] consulta: " + ex.Message); }
            return tabla;
        }

        /// <summary>Como <see cref="Consultar"/>, pero no se traga la falla: el flujo de resolver no puede actuar sobre datos que no llegaron.</summary>
        private static DataTable ConsultarOLanzar(string sql, params (string, object)[] pars)
        {
            var tabla = new DataTable();
            using (var cnn = SqlConnectionFactory.OpenNew("ConsultarOLanzar", CodePaths.SourceFilePath()))
            using (var da = new SqlDataAdapter(sql, cnn))
            {
                foreach (var (nombre, val) in pars) da.SelectCommand.Parameters.AddWithValue(nombre, val);
                da.Fill(tabla);
                return tabla;
            }
        }

        // ════════════════════ Utilidades ════════════════════

        /// <summary>Recorta el texto a <paramref name="max"/> caracteres y quita espacios.</summary>
        private static string Recortar(string s, int max)
        {
            if (s == null) s = string.Empty;
            s = s.Trim();
            // Trimming happens before cutting, so max counts characters without leading or
            // trailing spaces; null becomes an empty string, never null.
            return s.Length > max ? s.Substring(0, max) : s;
        }

        /// <summary>
        /// NULL or DBNull read as 0, so a missing value looks the same as a real zero.
        /// </summary>
        private static int Ent(object o) => o != null && o != DBNull.Value ? Convert.ToInt32(o) : 0;

        private static decimal Dec(object o) => o != null && o != DBNull.Value ? Convert.ToDecimal(o) : 0m;

    }
}
