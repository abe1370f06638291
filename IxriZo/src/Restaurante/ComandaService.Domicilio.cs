/*
 * Handles restaurant orders that have no table (takeaway, home delivery and delivery-platform
 * orders), along with their delivery data, the driver and zone catalogs, and a per-article IEPS
 * cache. Each public opener creates its own connection and ReadCommitted transaction, calls the
 * matching *EnTx method, and commits or rolls back. The *EnTx methods never commit, so a caller
 * can chain them in one transaction. AbrirComandaPlataformaEnTx builds on AbrirComandaSinMesaEnTx,
 * which inserts the header, assigns folios and may add a shipping detail line. Optional columns
 * are checked with ColumnaExiste before SQL touches them, so older schemas keep working.
 * ResolverIepsComanda and PrecargarIeps share _cacheIepsComanda.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Restaurante;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace IxriZo.Restaurante
{
    public sealed partial class ComandaService
    {
        /// <summary>
        /// Guarda (o limpia) el desglose de la lista de precios de una línea de
        /// comanda.
        /// </summary>
        internal static void GuardarListaPartidaEnTx(SqlConnection cnn, SqlTransaction tx,
            int idDetalle, int? idListaPrecio, int? nivelPrecio)
        {
            // Returns without doing anything for a non-positive detail id, or when either column
            // is absent. The UPDATE sets both columns, so both must exist.
            if (idDetalle <= 0 ||
               !ColumnaExiste(cnn, tx, "DetalleComandas", "IdListaPrecio") ||
               !ColumnaExiste(cnn, tx, "DetalleComandas", "NivelPrecio")) return;

            // Going through sp_executesql means the UPDATE text is compiled only when it executes,
            // so the outer batch does not name the optional columns itself.
            const string sql =
                "EXEC sp_executesql N'UPDATE dbo.DetalleComandas SET IdListaPrecio = @l, NivelPrecio = @n " +
                "WHERE IdDetalleComanda = @d', N'@l INT, @n INT, @d INT', @l=@l, @n=@n, @d=@d";
            using var cmd = new SqlCommand(sql, cnn, tx);
            // A null, zero or negative value is stored as NULL, so the same call can clear the
            // breakdown. For example, idListaPrecio = 0 with nivelPrecio = 2 writes NULL and 2.
            cmd.Parameters.Add("@l", SqlDbType.Int).Value =
                idListaPrecio.HasValue && idListaPrecio.Value > 0 ? idListaPrecio.Value : (object)DBNull.Value;
            cmd.Parameters.Add("@n", SqlDbType.Int).Value =
                nivelPrecio.HasValue && nivelPrecio.Value > 0 ? nivelPrecio.Value : (object)DBNull.Value;
            cmd.Parameters.Add("@d", SqlDbType.Int).Value = idDetalle;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns null for a non-positive id, a missing column, a missing row, a NULL value, or
        /// any exception. Callers cannot tell these cases apart.
        /// </summary>
        public int? ObtenerTipoServicioComanda(int idComanda)
        {
            if (idComanda <= 0) return null;
            try
            {
                using var cnn = Abrir();
                // COL_LENGTH evita referenciar la columna si aún no existe (base sin migrar).
                using var cmd = new SqlCommand(
                    "IF COL_LENGTH('dbo.MaestroComandas','TipoServicio') IS NOT NULL " +
                    "EXEC sp_executesql N'SELECT TipoServicio FROM dbo.MaestroComandas WHERE IdComanda=@c', " +
                    "N'@c INT', @c=@c", cnn);
                cmd.Parameters.AddWithValue("@c", idComanda);
                // When the column is absent the IF runs nothing and ExecuteScalar yields null,
                // which lands in the null return below.
                var v = cmd.ExecuteScalar();
                return v == null || v == DBNull.Value ? null : Convert.ToInt32(v);
            }
            catch { return null; }
        }

        //  PLATAFORMAS DE ENTREGA

        public DataTable ObtenerPlataformas(bool soloActivos = true)
        {
            // If the table is missing, the returned DataTable is empty and has no columns, so
            // callers must not assume columns exist.
            var dt = new DataTable();
            using var cnn = Abrir();
            using (var chkT = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID('dbo.PlataformasDelivery','U') IS NULL THEN 0 ELSE 1 END", cnn))
                if (Convert.ToInt32(chkT.ExecuteScalar() ?? 0) == 0) return dt;

            // With soloActivos, a NULL Activo counts as active. The ORDER BY text comes from
            // OrdenPlataformas, which is told whether the Orden column exists and is given the
            // alias "p".
            using var da = new SqlDataAdapter(
                "SELECT p.IdPlataforma, p.Nombre, p.IdListaPrecio, p.ComisionPct, p.Activo FROM dbo.PlataformasDelivery p" +
                (soloActivos ? " WHERE ISNULL(p.Activo,1)=1" : "") +
                " ORDER BY " + OrdenPlataformas(ColumnaExiste(cnn, null, "PlataformasDelivery", "Orden"), "p"), cnn);
            da.Fill(dt);
            return dt;
        }

        /// <summary>
        /// Abre una comanda de plataforma de entrega, guardando IdPlataformaDelivery
        /// y la referencia de la plataforma cuando esas columnas existen.
        /// </summary>
        public int AbrirComandaPlataforma(int idPlataforma, int idMesero, int idTienda, int idCaja,
                                          string observaciones = "", string nombreCliente = "",
                                          string? referencia = null)
        {
            // Opens the order with an empty telephone and no platform-order link. Any failure
            // rolls back the whole transaction and is rethrown.
            using var cnn = Abrir();
            using var tran = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                var id = AbrirComandaPlataformaEnTx(cnn, tran, idPlataforma, idMesero, idTienda, idCaja, nombreCliente, "", observaciones, referencia: referencia);
                tran.Commit();
                return id;
            }
            catch { tran.Rollback(); throw; }
        }

        /// <summary>
        /// Igual que <see cref="AbrirComandaPlataforma"/> pero dentro de una
        /// transacción abierta por quien lo llame.
        /// <paramref name="idOrdenPlataforma"/> enlaza la comanda con la orden de
        /// la bandeja de plataforma.
        /// </summary>
        internal static int AbrirComandaPlataformaEnTx(SqlConnection cnn, SqlTransaction tx,
            int idPlataforma, int idMesero, int idTienda, int idCaja,
            string nombreCliente = "", string telefono = "", string observaciones = "",
            int? idOrdenPlataforma = null, string? referencia = null)
        {
            // The price-list column is only written when the platform column also exists.
            bool tienePlataforma = ColumnaExiste(cnn, tx, "MaestroComandas", "IdPlataformaDelivery");
            bool tieneLista = tienePlataforma && ColumnaExiste(cnn, tx, "MaestroComandas", "IdListaPrecio");

            // This runs before any insert, so the throw leaves nothing written. It only fires when
            // the caller asked to link an order to the platform tray.
            if (idOrdenPlataforma.HasValue && !ColumnaExiste(cnn, tx, "MaestroComandas", "IdOrdenPlataforma"))
                throw new InvalidOperationException(
                    "Esta base todavía no tiene la bandeja de órdenes de plataforma: falta aplicar la actualización de IxriZo " +
                    "(Administración → Verificar/Reparar tablas).");

            // Service type 4 passes through the minimum-of-2 rule unchanged. Because it is not 3,
            // StatusEntrega starts at 0 and, with no cargo passed, no shipping line is added.
            int id = AbrirComandaSinMesaEnTx(cnn, tx, tipoServicio: 4, idMesero, idTienda, idCaja,
                                             nombreCliente, telefono, observaciones: observaciones);

            // La lista de precios de la plataforma se ancla en el encabezado.
            var sets = new List<string>();
            if (tienePlataforma) sets.Add("IdPlataformaDelivery = @p");
            // The subquery copies the platform's IdListaPrecio into the header, using the join
            // fragment JoinListaActiva builds for alias lp. If no platform row matches @p, the
            // subquery yields NULL.
            if (tieneLista)
                sets.Add("IdListaPrecio = " +
                         "(SELECT p.IdListaPrecio FROM dbo.PlataformasDelivery p " +
                         JoinListaActiva(cnn, tx, "lp", "p.IdListaPrecio") +
                         " WHERE p.IdPlataforma = @p)");
            if (idOrdenPlataforma.HasValue)
                sets.Add("IdOrdenPlataforma = @o");
            // The reference is written only when it is non-blank and the column exists. It is
            // trimmed and sent as an NVarChar parameter of size 40.
            bool tieneRef = !string.IsNullOrWhiteSpace(referencia) &&
                ColumnaExiste(cnn, tx, "MaestroComandas", "ReferenciaPlataforma");
            if (tieneRef) sets.Add("ReferenciaPlataforma = @r");

            // With no optional columns and no link or reference, no UPDATE runs. @p and @c are
            // always added even when the SET list does not use @p, which SQL Server accepts.
            if (sets.Count > 0)
            {
                using var cmd = new SqlCommand(
                    "UPDATE dbo.MaestroComandas SET " + string.Join(", ", sets) + " WHERE IdComanda = @c;",
                    cnn, tx);
                cmd.Parameters.AddWithValue("@p", idPlataforma);
                cmd.Parameters.AddWithValue("@c", id);
                if (idOrdenPlataforma.HasValue) cmd.Parameters.AddWithValue("@o", idOrdenPlataforma.Value);
                if (tieneRef) cmd.Parameters.Add("@r", SqlDbType.NVarChar, 40).Value = referencia!.Trim();
                cmd.ExecuteNonQuery();
            }
            return id;
        }

        //  COMANDAS SIN MESA (DOMICILIO / PARA LLEVAR)

        /// <summary>
        /// Abre una comanda sin mesa (domicilio o para llevar). tipoServicio: 2 = Para llevar, 3 = Domicilio.
        /// Devuelve el IdComanda generado.
        /// </summary>
        public int AbrirComandaSinMesa(int tipoServicio, int idMesero, int idTienda, int idCaja,
            string nombreCliente = "", string telefono = "", string direccion = "",
            int? idRepartidor = null, int? idZonaReparto = null, decimal cargoEntrega = 0,
            string observaciones = "", bool conListaDelServicio = false)
        {
            // The optional service price-list copy runs in the same transaction as the insert, so
            // if it fails the new order is rolled back too.
            using var cnn  = Abrir();
            using var tran = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                int id = AbrirComandaSinMesaEnTx(cnn, tran, tipoServicio, idMesero, idTienda, idCaja,
                    nombreCliente, telefono, direccion, idRepartidor, idZonaReparto, cargoEntrega, observaciones);
                if (conListaDelServicio) CopiarListaDelServicioEnTx(cnn, tran, id, tipoServicio);
                tran.Commit();
                return id;
            }
            catch { tran.Rollback(); throw; }
        }

        /// <summary>
        /// No confirma: la transacción la confirma quien la abrió.
        /// </summary>
        internal static int AbrirComandaSinMesaEnTx(SqlConnection cnn, SqlTransaction tx,
            int tipoServicio, int idMesero, int idTienda, int idCaja,
            string nombreCliente = "", string telefono = "", string direccion = "",
            int? idRepartidor = null, int? idZonaReparto = null, decimal cargoEntrega = 0,
            string observaciones = "")
        {
            // Sin mesa, el tipo mínimo es Para llevar (2).
            if (tipoServicio < 2) tipoServicio = 2;

            // Folio con prefijo K para las comandas sin mesa
            string folio = Folios().GenerarFolioEnTx(cnn, tx, "K", idCaja);

            // La columna IdCaja puede no existir en bases sin migrar.
            bool tieneCaja = ColumnaExiste(cnn, tx, "MaestroComandas", "IdCaja");

            // The insert sets IdMesa to NULL, NumPersonas to 1 and Status to 1. The opening time
            // is HorarioSistema.SqlAhora() inlined as SQL text, not a parameter. SCOPE_IDENTITY
            // returns the id from this insert only.
            string sql = $@"
                INSERT INTO dbo.MaestroComandas
                    (Folio, IdMesa, IdMesero, IdTienda, NumPersonas, Status, FechaApertura, Observaciones,
                     TipoServicio, NombreCliente, TelefonoCliente, DireccionEntrega, IdRepartidor,
                     IdZonaReparto, CargoEntrega, StatusEntrega{(tieneCaja ? ", IdCaja" : "")})
                VALUES
                    (@Folio, NULL, @IdMesero, @IdTienda, 1, 1,
                     {HorarioSistema.SqlAhora()}, @Obs,
                     @Tipo, @Nom, @Tel, @Dir, @Rep, @Zona, @Cargo, @StatusEnt{(tieneCaja ? ", @IdCaja" : "")});
                SELECT CAST(SCOPE_IDENTITY() AS INT);";

            using var cmd = new SqlCommand(sql, cnn, tx);
            // The folio was generated before the insert, inside the same transaction, so if the
            // insert fails the folio generation rolls back with it.
            cmd.Parameters.AddWithValue("@Folio",     folio);
            cmd.Parameters.AddWithValue("@IdMesero",  idMesero);
            cmd.Parameters.AddWithValue("@IdTienda",  idTienda);
            cmd.Parameters.AddWithValue("@Obs",       observaciones ?? "");
            // After the earlier clamp the type is at least 2. Values above 255 would wrap in the
            // byte cast under C#'s default unchecked arithmetic.
            cmd.Parameters.AddWithValue("@Tipo",      (byte)tipoServicio);
            cmd.Parameters.AddWithValue("@Nom",       Vacio(nombreCliente));
            cmd.Parameters.AddWithValue("@Tel",       Vacio(telefono));
            cmd.Parameters.AddWithValue("@Dir",       Vacio(direccion));
            cmd.Parameters.AddWithValue("@Rep",       (object?)idRepartidor  ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Zona",      (object?)idZonaReparto ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Cargo",     cargoEntrega);
            // Only Domicilio (3) starts with delivery status 1. Types 2 and 4 start at 0.
            cmd.Parameters.AddWithValue("@StatusEnt", (byte)(tipoServicio == 3 ? 1 : 0));
            if (tieneCaja) cmd.Parameters.AddWithValue("@IdCaja", idCaja);

            int idComanda = Convert.ToInt32(cmd.ExecuteScalar());
            // The waiter folio step gets the REST_FOLIO_MESERO option flag and runs inside the
            // caller's transaction.
            AsignarFolioMeseroEnTx(cnn, tx, idComanda, idMesero, OpcionesRestauranteConfig.Casilla("REST_FOLIO_MESERO"));
            // A shipping line is added only for a positive charge. A zero charge leaves only the
            // header's CargoEntrega at 0.
            if (cargoEntrega > 0) AgregarLineaEnvio(idComanda, cargoEntrega, cnn, tx);
            return idComanda;
        }

        /// <summary>
        /// Appends the delivery charge as a detail line and then recalculates the order totals.
        /// </summary>
        private static void AgregarLineaEnvio(int idComanda, decimal cargo, SqlConnection cnn, SqlTransaction tx)
        {
            // Guards against direct calls with a non-positive charge, repeating the check the
            // caller already makes.
            if (cargo <= 0) return;
            int idEnv;
            using (var ca = new SqlCommand("SELECT TOP 1 IdArticulo FROM dbo.Articulos WHERE Clave = N'ENV'", cnn, tx))
            {
                var v = ca.ExecuteScalar();
                // With no article whose Clave is ENV, no line is added, yet the header keeps its
                // CargoEntrega.
                if (v == null || v == DBNull.Value) return;
                idEnv = Convert.ToInt32(v);
            }
            int linea;
            // UPDLOCK+HOLDLOCK serializan el cálculo de línea: sin ellos, envíos
            // simultáneos en la misma comanda leerían el mismo MAX(Linea).
            using (var cl = new SqlCommand("SELECT ISNULL(MAX(Linea),0)+1 FROM dbo.DetalleComandas WITH (UPDLOCK, HOLDLOCK) WHERE IdComanda = @id", cnn, tx))
            {
                cl.Parameters.AddWithValue("@id", idComanda);
                linea = Convert.ToInt32(cl.ExecuteScalar());
            }
            // precio = cargo, con IVA en 0.
            using var cmd = new SqlCommand(
                "INSERT INTO dbo.DetalleComandas (IdComanda, IdArticulo, Linea, Cantidad, PrecioUnitario, Descuento, Subtotal, IVA, Total, Status, Notas) " +
                "VALUES (@c, @a, @l, 1, @p, 0, @p, 0, @p, 1, N'Envío a domicilio');", cnn, tx);
            // One unit at the charge price: Subtotal and Total both equal the charge, while
            // Descuento and IVA are 0. For example, a charge of 35 gives 35 / 0 / 35.
            cmd.Parameters.AddWithValue("@c", idComanda);
            cmd.Parameters.AddWithValue("@a", idEnv);
            cmd.Parameters.AddWithValue("@l", linea);
            cmd.Parameters.AddWithValue("@p", cargo);
            cmd.ExecuteNonQuery();
            // Totals are recalculated in the same transaction, so the header includes the new line
            // before commit.
            RecalcularTotalesComanda(idComanda, cnn, tx);
        }

        /// <summary>Lista comandas sin mesa abiertas de una tienda (para el panel de domicilio/para llevar).</summary>
        public DataTable ObtenerComandasSinMesaAbiertas(int idTiendaCaja)
        {
            // Lists only orders with no table and Status outside 5 and 6. The store filter comes
            // from TiendaRestaurante.PredicadoComandaSql for alias mc and parameter @idTiendaCaja.
            using var cnn = Abrir();
            // Zone and driver are left joins, so an order without them still appears with empty
            // names. Rows are sorted oldest first.
            using var cmd = new SqlCommand(@"
                SELECT mc.IdComanda, mc.Folio, mc.TipoServicio,
                       ISNULL(mc.NombreCliente,'') AS NombreCliente,
                       ISNULL(mc.Total,0) AS Total, mc.FechaApertura, mc.StatusEntrega,
                       ISNULL(z.Nombre,'') AS Zona, ISNULL(r.Nombre,'') AS Repartidor
                FROM   dbo.MaestroComandas mc
                LEFT  JOIN dbo.ZonasReparto   z ON z.IdZonaReparto = mc.IdZonaReparto
                LEFT  JOIN dbo.RepartidoresRest r ON r.IdRepartidor = mc.IdRepartidor
                WHERE  mc.IdMesa IS NULL AND mc.Status NOT IN (5,6)
                  AND  " + TiendaRestaurante.PredicadoComandaSql("mc", "@idTiendaCaja") + @"
                ORDER  BY mc.FechaApertura", cnn);
            cmd.Parameters.AddWithValue("@idTiendaCaja", idTiendaCaja);
            var dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        //  COMANDAS PENDIENTES DE PAGO

        /// <summary>
        /// Comandas pendientes de cobro de una tienda: las no cerradas ni
        /// canceladas y, si existe la columna IdVenta, las cerradas sin venta.
        /// Primero las de Status 4, luego por fecha de apertura.
        /// </summary>
        public DataTable ObtenerComandasPendientesPago(int idTienda)
        {
            // This filters by IdTienda directly, unlike the no-table panel query above, which uses
            // the store predicate.
            using var cnn = Abrir();
            // Con IdVenta, una comanda cerrada sin venta sigue pendiente.
            string filtroEstado = ColumnaExiste(cnn, null, "MaestroComandas", "IdVenta")
                ? "(mc.Status NOT IN (5,6) OR (mc.Status = 5 AND mc.IdVenta IS NULL))"
                : "mc.Status NOT IN (5,6)";
            // For orders without a table, Lugar comes from TipoServicio: 3 gives Domicilio, 2
            // gives Para llevar, and anything else, including 4 and NULL (read as 1), gives
            // Mostrador. RTRIM removes the trailing space when the waiter has no surname.
            using var cmd = new SqlCommand(@"
                SELECT mc.IdComanda, mc.Folio, mc.IdMesa, ISNULL(mc.TipoServicio,1) AS TipoServicio,
                       CASE WHEN mc.IdMesa IS NULL
                            THEN CASE ISNULL(mc.TipoServicio,1)
                                     WHEN 3 THEN N'Domicilio' WHEN 2 THEN N'Para llevar' ELSE N'Mostrador' END
                            ELSE N'Mesa ' + ISNULL(m.Numero,'') END AS Lugar,
                       RTRIM(ISNULL(me.Nombre,'') + ' ' + ISNULL(me.Apellidos,'')) AS Mesero,
                       ISNULL(mc.Total,0) AS Total, mc.FechaApertura, mc.Status
                FROM   dbo.MaestroComandas mc
                LEFT  JOIN dbo.Mesas   m  ON m.IdMesa   = mc.IdMesa
                LEFT  JOIN dbo.Meseros me ON me.IdMesero = mc.IdMesero
                WHERE  " + filtroEstado + @" AND mc.IdTienda = @t
                ORDER  BY CASE WHEN mc.Status = 4 THEN 0 ELSE 1 END, mc.FechaApertura", cnn);
            cmd.Parameters.AddWithValue("@t", idTienda);
            var dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        /// <summary>Lee los campos de servicio de una comanda.</summary>
        public (int tipoServicio, string nombreCliente, string direccion, decimal cargo, int statusEntrega) ObtenerInfoServicio(int idComanda)
        {
            // A missing order returns (1, "", "", 0, 0), the same values that ISNULL supplies for
            // NULL columns, so a missing row looks like an empty dine-in order.
            using var cnn = Abrir();
            using var cmd = new SqlCommand(
                "SELECT ISNULL(TipoServicio,1) AS TipoServicio, ISNULL(NombreCliente,'') AS NombreCliente,\r\n" +
                "       ISNULL(DireccionEntrega,'') AS DireccionEntrega, ISNULL(CargoEntrega,0) AS CargoEntrega,\r\n" +
                "       ISNULL(StatusEntrega,0) AS StatusEntrega\r\n" +
                "FROM dbo.MaestroComandas WHERE IdComanda = @id", cnn);
            cmd.Parameters.AddWithValue("@id", idComanda);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return (1, "", "", 0, 0);
            return (Convert.ToInt32(r["TipoServicio"]), r["NombreCliente"].ToString() ?? "",
                    r["DireccionEntrega"].ToString() ?? "", Convert.ToDecimal(r["CargoEntrega"]),
                    Convert.ToInt32(r["StatusEntrega"]));
        }

        /// <summary>Actualiza el status de entrega de una comanda.</summary>
        public void ActualizarStatusEntrega(int idComanda, int statusEntrega)
        {
            using var cnn = Abrir();
            // No range check is made; the status is sent as a byte, so callers pass values from 0
            // to 255.
            using var cmd = new SqlCommand("UPDATE dbo.MaestroComandas SET StatusEntrega = @s WHERE IdComanda = @id", cnn);
            cmd.Parameters.AddWithValue("@s", (byte)statusEntrega);
            cmd.Parameters.AddWithValue("@id", idComanda);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Actualiza datos de entrega en una comanda existente.</summary>
        public void ActualizarDomicilio(int idComanda, string nombre, string telefono, string direccion,
            int? idRepartidor, int? idZonaReparto, decimal cargoEntrega)
        {
            // Only the header columns change. No shipping detail line is added or altered here,
            // even when cargoEntrega changes.
            using var cnn = Abrir();
            using var cmd = new SqlCommand(@"
                UPDATE dbo.MaestroComandas
                   SET NombreCliente=@n, TelefonoCliente=@t, DireccionEntrega=@d,
                       IdRepartidor=@r, IdZonaReparto=@z, CargoEntrega=@c
                 WHERE IdComanda=@id", cnn);
            // Blank text is stored as NULL and other text is trimmed, through Vacio.
            cmd.Parameters.AddWithValue("@n",  Vacio(nombre));
            cmd.Parameters.AddWithValue("@t",  Vacio(telefono));
            cmd.Parameters.AddWithValue("@d",  Vacio(direccion));
            cmd.Parameters.AddWithValue("@r",  (object?)idRepartidor  ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@z",  (object?)idZonaReparto ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@c",  cargoEntrega);
            cmd.Parameters.AddWithValue("@id", idComanda);
            cmd.ExecuteNonQuery();
        }

        //  REPARTIDORES / ZONAS (CRUD)

        public DataTable ObtenerRepartidores(bool soloActivos = true)
        {
            // With soloActivos, only rows with Activo = 1 are returned, so a NULL Activo is
            // excluded here, unlike the platform query.
            using var cnn = Abrir();
            using var cmd = new SqlCommand(
                "SELECT IdRepartidor, Nombre, ISNULL(Telefono,'') AS Telefono, Activo FROM dbo.RepartidoresRest" +
                (soloActivos ? " WHERE Activo = 1" : "") + " ORDER BY Nombre", cnn);
            var dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        /// <summary>
        /// A positive id updates that row and returns the same id, even if no row matched.
        /// Otherwise a new row is inserted and its identity is returned.
        /// </summary>
        public int GuardarRepartidor(int id, string nombre, string telefono, bool activo)
        {
            using var cnn = Abrir();
            if (id > 0)
            {
                using var u = new SqlCommand("UPDATE dbo.RepartidoresRest SET Nombre=@n, Telefono=@t, Activo=@a WHERE IdRepartidor=@id", cnn);
                // A null name becomes an empty string, not NULL, while a blank telephone becomes
                // NULL.
                u.Parameters.AddWithValue("@n", nombre?.Trim() ?? "");
                u.Parameters.AddWithValue("@t", Vacio(telefono));
                u.Parameters.AddWithValue("@a", activo);
                u.Parameters.AddWithValue("@id", id);
                u.ExecuteNonQuery();
                return id;
            }
            using var i = new SqlCommand(
                "INSERT INTO dbo.RepartidoresRest (Nombre, Telefono, Activo) VALUES (@n,@t,@a); SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn);
            i.Parameters.AddWithValue("@n", nombre?.Trim() ?? "");
            i.Parameters.AddWithValue("@t", Vacio(telefono));
            i.Parameters.AddWithValue("@a", activo);
            return Convert.ToInt32(i.ExecuteScalar());
        }

        /// <summary>
        /// Each zone carries its own Cargo. This query returns it but does not apply it to any
        /// order.
        /// </summary>
        public DataTable ObtenerZonasReparto(bool soloActivos = true)
        {
            using var cnn = Abrir();
            using var cmd = new SqlCommand(
                "SELECT IdZonaReparto, Nombre, Cargo, Activo FROM dbo.ZonasReparto" +
                (soloActivos ? " WHERE Activo = 1" : "") + " ORDER BY Nombre", cnn);
            var dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        /// <summary>
        /// Follows the same upsert rule as GuardarRepartidor: a positive id updates and is returned
        /// as given, otherwise an insert returns the new identity.
        /// </summary>
        public int GuardarZonaReparto(int id, string nombre, decimal cargo, bool activo)
        {
            using var cnn = Abrir();
            if (id > 0)
            {
                using var u = new SqlCommand("UPDATE dbo.ZonasReparto SET Nombre=@n, Cargo=@c, Activo=@a WHERE IdZonaReparto=@id", cnn);
                u.Parameters.AddWithValue("@n", nombre?.Trim() ?? "");
                u.Parameters.AddWithValue("@c", cargo);
                u.Parameters.AddWithValue("@a", activo);
                u.Parameters.AddWithValue("@id", id);
                u.ExecuteNonQuery();
                return id;
            }
            using var i = new SqlCommand(
                "INSERT INTO dbo.ZonasReparto (Nombre, Cargo, Activo) VALUES (@n,@c,@a); SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn);
            i.Parameters.AddWithValue("@n", nombre?.Trim() ?? "");
            i.Parameters.AddWithValue("@c", cargo);
            i.Parameters.AddWithValue("@a", activo);
            return Convert.ToInt32(i.ExecuteScalar());
        }

        /// <summary>
        /// Maps null, empty or whitespace text to DBNull and trims everything else. For example, "
        /// Av. 5 " becomes "Av. 5".
        /// </summary>
        private static object Vacio(string s) => string.IsNullOrWhiteSpace(s) ? DBNull.Value : s.Trim();

        //  IMPUESTOS ESPECIALES (IEPS)

        /// <summary>
        /// Tipo y tasa (o cuota) de IEPS del artículo, cacheados por artículo para
        /// no volver a consultar el perfil fiscal.
        /// </summary>
        private (string tipo, decimal tasa) ResolverIepsComanda(int idArticulo)
        {
            // Non-positive ids skip both the cache and the fiscal lookup.
            if (idArticulo <= 0) return ("", 0m);
            // The cache also keeps the empty result for articles without IEPS; a failed lookup
            // is not cached, so a later call retries it.
            if (_cacheIepsComanda.TryGetValue(idArticulo, out var c)) return c;

            // Default result meaning no IEPS. It is returned uncached when the lookup throws.
            var r = ("", 0m);
            // A fiscal-profile error is logged at debug level and the article is reported as
            // having no IEPS for this call only.
            try { r = IepsDePerfil(new IxriZo.Fiscal.PerfilFiscalService().Resolver(idArticulo)); }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ComandaService] IEPS: " + ex.Message); return r; }
            // A successful lookup, including one that finds no IEPS, is cached for the life of
            // this service instance.
            _cacheIepsComanda[idArticulo] = r;
            return r;
        }

        /// <summary>
        /// Precarga en una sola consulta el IEPS de varios artículos. Los que ya
        /// están en caché no se vuelven a pedir.
        /// </summary>
        internal void PrecargarIeps(IEnumerable<int> idsArticulo)
        {
            // Keeps only positive ids that are not yet cached, then removes duplicates. An input
            // of 5, 5, 0, 7 with 7 already cached leaves just 5.
            var pendientes = new List<int>();
            foreach (int id in idsArticulo)
                if (id > 0 && !_cacheIepsComanda.ContainsKey(id)) pendientes.Add(id);
            pendientes = pendientes.Distinct().ToList();
            if (pendientes.Count == 0) return;

            try
            {
                // One batch fiscal lookup covers every pending id. Ids missing from the returned
                // dictionary are cached as no IEPS, so ResolverIepsComanda will not query them
                // again.
                var porId = new IxriZo.Fiscal.PerfilFiscalService().Resolver(pendientes);
                foreach (int id in pendientes)
                    _cacheIepsComanda[id] = porId.TryGetValue(id, out var p) ? IepsDePerfil(p) : ("", 0m);
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ComandaService] IEPS por lote: " + ex.Message); }
        }

        /// <summary>
        /// IEPS applies only when ObjetoImp equals "02" (case-insensitive), TieneIeps is true, the
        /// factor is not Exento and the rate or fee is above 0. A Cuota factor is labeled "Cuota"
        /// and any other factor "Tasa". For example, "02" with Tasa 0.08 gives ("Tasa", 0.08), and
        /// "01" gives ("", 0).
        /// </summary>
        private static (string tipo, decimal tasa) IepsDePerfil(IxriZo.Fiscal.PerfilFiscalArticulo perfil) =>
            string.Equals(perfil.ObjetoImp, "02", StringComparison.OrdinalIgnoreCase) && perfil.TieneIeps
                && perfil.IepsTipoFactor != IxriZo.Fiscal.Motor.TipoFactor.Exento && perfil.IepsTasaOCuota > 0
                ? perfil.IepsTipoFactor == IxriZo.Fiscal.Motor.TipoFactor.Cuota ? ("Cuota", perfil.IepsTasaOCuota)
                : ("Tasa", perfil.IepsTasaOCuota)
                : ("", 0m);
    }
}
