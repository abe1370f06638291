using System;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    public sealed partial class ComandaService
    {
        private static IxriZo.Servicios.FolioService Folios()
            => new IxriZo.Servicios.FolioService();

        // ════════════════════════════════════════════════════════════
        //  MESAS
        // ════════════════════════════════════════════════════════════
        // Conexión NUEVA por cada llamada (nunca reutilizada entre threads).

        /// <summary>
        /// Mesas activas del tienda indicada.
        /// Sin reservaciones configuradas → subquery devuelve 0.
        /// </summary>
        public DataTable ObtenerMesas(int idTienda)
        {
            // ComandaTiempos aún no está en esta instalación: resolver la comanda
            // viva con un OUTER APPLY sobre MaestroComandas y no con esa tabla.
            using var cnn0 = Abrir();
            // Each optional column is checked against the live schema, so one query text works on
            // databases with and without the newer columns.
            var filtroTiendaMesa = MesasTiendaService.FiltroTienda(cnn0, null, "m");
            var colZona = MesasTiendaService.ColumnasDisponibles(cnn0, null) ? ", m.IdZona" : ", CAST(NULL AS INT) AS IdZona";
            // Reservations in status 1 or 2 for today's date, by the system clock, are counted per
            // table.
            var colResv = TablaExisteSimple(cnn0, "Reservaciones")
                ? ", (SELECT COUNT(*) FROM dbo.Reservaciones r\r\n                       WHERE r.IdMesa = m.IdMesa\r\n                         AND r.Status IN (1,2)\r\n                         AND CAST(r.FechaHora AS DATE) = CAST("
                  + IxriZo.Configuracion.HorarioSistema.SqlAhora() + " AS DATE)) AS ReservasHoy"
                : ", 0 AS ReservasHoy";
            var grupoCol = ColumnaMesaExiste(cnn0, "IdGrupoMesa")
                ? ", m.IdGrupoMesa" : ", CAST(NULL AS INT) AS IdGrupoMesa";
            // Posición y forma de la mesa en el plano. Si la columna todavía
            // no existe se sirven valores neutros — el mapa se dibuja, sin más.
            var posCols = ColumnaMesaExiste(cnn0, "PosX")
                ? ", ISNULL(m.PosX,0) AS PosX, ISNULL(m.PosY,0) AS PosY, ISNULL(m.Ancho,130) AS Ancho, ISNULL(m.Alto,110) AS Alto, ISNULL(m.Forma,1) AS Forma"
                : ", CAST(0 AS INT) AS PosX, CAST(0 AS INT) AS PosY, CAST(130 AS INT) AS Ancho, CAST(110 AS INT) AS Alto, CAST(1 AS INT) AS Forma";

            // OUTER APPLY keeps free tables in the result with null comanda columns. If more than
            // one open comanda points to a table, the newest IdComanda is shown.
            var sql = $@"
                SELECT m.IdMesa, m.Numero, m.Zona, m.Capacidad, m.Status,
                       c.Folio AS ComandaActual, c.IdComanda,
                       c.FechaApertura, ISNULL(c.Total, 0) AS ImporteCuenta,
                       DATEDIFF(SECOND, c.FechaApertura, {IxriZo.Configuracion.HorarioSistema.SqlAhora()}) AS SegundosAbierta,
                       c.IdMesero,
                       (SELECT TOP 1 RTRIM(mm.Nombre) FROM dbo.Meseros mm WHERE mm.IdMesero = c.IdMesero) AS NombreMesero
                       {colResv}
                       {posCols}
                       {grupoCol}
                       {colZona}
                FROM   dbo.Mesas m
                OUTER APPLY (
                    SELECT TOP 1 x.Folio, x.IdComanda, x.FechaApertura, x.Total, x.IdMesero
                    FROM   dbo.MaestroComandas x
                    WHERE  x.IdMesa = m.IdMesa
                      AND  x.Status NOT IN (5, 6)   -- no Cerrada ni Cancelada
                    ORDER BY x.IdComanda DESC) c
                WHERE  m.Activa = 1{filtroTiendaMesa}
                ORDER BY m.Zona, m.Numero";

            using var cmd   = new SqlCommand(sql, cnn0);
            // The store parameter is only added when the filter text asked for it; an empty filter
            // lists the active tables of every store.
            if (filtroTiendaMesa.Length > 0)
                cmd.Parameters.AddWithValue("@idTiendaMesas", idTienda);
            var dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        // ════════════════════════════════════════════════════════════
        //  EXISTENCIA DE TABLAS Y COLUMNAS DE MESA
        // ════════════════════════════════════════════════════════════

        private static bool TablaExisteSimple(SqlConnection cnn, string nombre)
        {
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@o", "dbo." + nombre);
                // Any failure, including a missing permission, counts as "table does not exist".
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
            catch { return false; }
        }

        private static bool ColumnaMesaExiste(SqlConnection cnn, string col)
        {
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.Mesas',@c) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@c", col);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// Comanda viva (no cobrada, no cancelada) de una mesa.
        /// Fuente: MaestroComandas.IdMesa — la vinculación nace en el
        /// insert de la comanda y CambiarMesa la mueve, así que respeta
        /// la cuenta preparada y, a diferencia de ComandaActual (que vive
        /// en Mesas), no necesita que se sincronice. 0 si está libre.
        /// </summary>
        public int ObtenerComandaVivaDeMesa(int idMesa)
        {
            // A comanda without a table, such as a sale to a customer, uses id 0 or less and never
            // matches.
            if (idMesa <= 0) return 0; // cobro a cliente: no hay mesa
            try
            {
                using var cnn = Abrir();
                using var cmd = new SqlCommand(@"
                    SELECT TOP 1 IdComanda FROM dbo.MaestroComandas
                    WHERE IdMesa = @m AND Status NOT IN (5,6)
                    ORDER BY IdComanda DESC", cnn);
                cmd.Parameters.AddWithValue("@m", idMesa);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
            catch (System.Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[ComandaService] comanda viva de mesa: " + ex.Message);
                return 0;
            }
        }

        public void ActualizarStatusMesa(
            int idMesa,
            Models.StatusMesa status,
            SqlTransaction? tx = null)
        {
            // Inside a transaction the caller's connection is used and stays open; without one, a
            // connection is opened here and closed in finally.
            SqlConnection cnn = tx?.Connection ?? Abrir();
            try
            {
                using var cmd = new SqlCommand(
                    "UPDATE dbo.Mesas SET Status = @Status WHERE IdMesa = @IdMesa",
                    cnn, tx);
                cmd.Parameters.AddWithValue("@Status",  (int)status);
                cmd.Parameters.AddWithValue("@IdMesa",  idMesa);
                cmd.ExecuteNonQuery();
            }
            finally
            {
                if (tx == null) cnn.Dispose();
            }
        }

        // ════════════════════════════════════════════════════════════
        //  MESERO RESPONSABLE DE LA CUENTA
        // ════════════════════════════════════════════════════════════

        /// <summary>Cambia el mesero responsable y deja constancia del
        /// cambio en las acciones de la comanda.</summary>
        public void CambiarMesero(int idComanda, int idMesero,
            int? idUsuario = null, int? idAutoriza = null)
        {
            using var cnn = Abrir();
            using var tx  = cnn.BeginTransaction();
            int? anterior = null;
            string nombreAnterior = "", nombreNuevo = "";
            using (var leer = new SqlCommand(@"
                SELECT m.IdMesero,
                       (SELECT TOP 1 RTRIM(x.Nombre) FROM dbo.Meseros x WHERE x.IdMesero = m.IdMesero),
                       (SELECT TOP 1 RTRIM(y.Nombre) FROM dbo.Meseros y WHERE y.IdMesero = @nuevo)
                FROM   dbo.MaestroComandas m WHERE m.IdComanda = @id AND m.Status NOT IN (5,6)", cnn, tx))
            {
                leer.Parameters.AddWithValue("@id", idComanda);
                leer.Parameters.AddWithValue("@nuevo", idMesero);
                using var r = leer.ExecuteReader();
                // A missing, closed or cancelled comanda throws before anything is written.
                if (!r.Read()) throw new System.InvalidOperationException("La cuenta ya no está abierta.");
                anterior = r.IsDBNull(0) ? null : System.Convert.ToInt32(r.GetValue(0));
                nombreAnterior = r.IsDBNull(1) ? "" : System.Convert.ToString(r.GetValue(1)) ?? "";
                nombreNuevo = r.IsDBNull(2) ? "" : System.Convert.ToString(r.GetValue(2)) ?? "";
            }
            // Choosing the current waiter again writes nothing and leaves no log entry.
            if (anterior == idMesero) { tx.Rollback(); return; }
            // The log entry and the update share one transaction, so a waiter change is never
            // saved without its record, and the reverse.
            RegistrarAccionComanda(cnn, tx, "CambiarMesero", idComanda,
                0, 0, "", 0m, 0m,
                "Cuenta pasada de " + (nombreAnterior.Length > 0 ? nombreAnterior : "#" + anterior) +
                        " a " + (nombreNuevo.Length > 0 ? nombreNuevo : "#" + idMesero),
                idUsuario, idAutoriza);
            using (var cmd = new SqlCommand(
                "UPDATE dbo.MaestroComandas SET IdMesero = @m WHERE IdComanda = @id AND Status NOT IN (5,6)", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@m", idMesero);
                cmd.Parameters.AddWithValue("@id", idComanda);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        // ════════════════════════════════════════════════════════════
        //  COMENSALES
        // ════════════════════════════════════════════════════════════

        /// <summary>
        /// Actualiza el número de comensales y de inmediato recalcula
        /// el total de la cuenta: cuando el local cobra cubierto por
        /// comensal, el cover es un artículo de la comanda y su
        /// cantidad sigue al comensalómetro. Guardar el número sin
        /// ajustar la cuenta dejaba un total viejo que solo se corregía
        /// al recibir el siguiente pedido.
        /// </summary>
        public void ActualizarComensales(int idComanda, int numPersonas, decimal tasaIva = 0m)
        {
            // Counts below 1 are stored as 1.
            int n = System.Math.Max(1, numPersonas);
            using (var cnn = Abrir())
            using (var cmd = new SqlCommand(
                "UPDATE dbo.MaestroComandas SET NumPersonas = @n WHERE IdComanda = @id AND Status NOT IN (5,6)", cnn))
            {
                cmd.Parameters.AddWithValue("@n",  n);
                cmd.Parameters.AddWithValue("@id", idComanda);
                // The count update and the cover adjustment use separate connections with no
                // shared transaction.
                if (cmd.ExecuteNonQuery() == 0) return; // la comanda ya no está abierta
            }

            // Cover afectable de la lista: 0 => no se afecta.
            try
            {
                // A cover article code of 0 or less means the price list does not charge cover per
                // diner.
                int codigoCover = ArticuloCover();
                if (codigoCover <= 0) return;

                int idDet;
                using (var cnn = Abrir())
                using (var cmd = new SqlCommand(@"
                    SELECT TOP 1 IdDetalleComanda FROM dbo.DetalleComandas
                    WHERE IdComanda = @c AND IdArticulo = @a AND Status <> 5
                    ORDER BY IdDetalleComanda", cnn))
                {
                    cmd.Parameters.AddWithValue("@c", idComanda);
                    cmd.Parameters.AddWithValue("@a", codigoCover);
                    // Only the oldest live cover line follows the diner count; if there is no
                    // cover line, none is added.
                    idDet = System.Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
                if (idDet > 0) ActualizarCantidadLinea(idDet, n, tasaIva);
            }
            catch (System.Exception ex)
            {
                // Errors in the cover adjustment are only logged; the new diner count stays saved.
                IxriZo.Helpers.AppLogger.Warn("[ComandaService] ajuste de cover: " + ex.Message);
            }
        }

        // ════════════════════════════════════════════════════════════
        //  CAMBIAR MESA  (con transacción real)
        // ════════════════════════════════════════════════════════════

        /// <summary>
        /// Mueve la comanda de una mesa a otra dentro de una transacción.
        ///
        /// ERROR ORIGINAL: se hacían 3 llamadas independientes SIN transacción:
        ///   1. UPDATE MaestroComandas SET IdMesa = @nueva  (en la comanda)
        ///   2. UPDATE Mesas SET Status = 1         (mesa vieja)
        ///   3. UPDATE Mesas SET Status = 2         (mesa nueva)
        /// Si el paso 3 fallaba, la nueva mesa quedaba libre (Status = 1)
        /// pero la comanda apuntaba a ella → datos inconsistentes en BD.
        /// El operador veía mesa libre con una cuenta activa.
        ///
        /// CORRECCIÓN: las 3 operaciones en una sola transacción.
        /// Si algo falla, el ROLLBACK deja todo en el estado original.
        /// </summary>
        public void CambiarMesa(int idComanda, int idMesaActual, int idMesaNueva)
        {
            // A missing destination, or the same table as the source, makes the call do nothing.
            if (idMesaNueva <= 0 || idMesaNueva == idMesaActual) return;

            using var cnn = Abrir();
            using var tx  = cnn.BeginTransaction();
            try
            {
                // Verificar que la mesa destino esté disponible
                using var chk = new SqlCommand(
                    "SELECT Status FROM dbo.Mesas WITH (UPDLOCK, HOLDLOCK) WHERE IdMesa = @id",
                    cnn, tx);
                chk.Parameters.AddWithValue("@id", idMesaNueva);
                // UPDLOCK with HOLDLOCK keeps the destination row locked until commit, so two
                // moves to the same free table cannot both pass this check. A missing table reads
                // as status 0.
                var st = Convert.ToInt32(chk.ExecuteScalar() ?? 0);
                if (st == (int)Restaurante.Models.StatusMesa.Ocupada
                    || st == (int)Restaurante.Models.StatusMesa.Cuenta)
                    throw new InvalidOperationException("La mesa destino ya está ocupada.");

                // Validar que entre a la configuración de plano de la cuenta.
                var idTienda = MesasTiendaService.TiendaDeComanda(cnn, tx, idComanda);
                // Tables are only checked against the store's floor plan when the comanda has a
                // store.
                if (idTienda != null)
                    MesasTiendaService.ValidarMesaParaCuenta(cnn, tx, idMesaNueva, idTienda.Value);

                // 1. Mover la comanda a la nueva mesa
                using (var cmd1 = new SqlCommand(
                    "UPDATE dbo.MaestroComandas SET IdMesa = @nueva WHERE IdComanda = @id AND Status NOT IN (5,6) AND ISNULL(IdMesa, 0) = @actual", cnn, tx))
                {
                    cmd1.Parameters.AddWithValue("@nueva", idMesaNueva);
                    cmd1.Parameters.AddWithValue("@id",    idComanda);
                    cmd1.Parameters.AddWithValue("@actual", idMesaActual);
                    if (cmd1.ExecuteNonQuery() == 0)
                        throw new InvalidOperationException("La cuenta ya no está abierta o ya cambió de mesa.");
                }

                // 1b. El tiempo de preparación (si existe) sigue a la comanda.
                // Sin esto, el cocinero de la mesa destino no vería el tiempo
                // y el de la mesa origen se quedaría colgado.
                using (var cmd1b = new SqlCommand(@"
                    IF OBJECT_ID(N'dbo.ComandaTiempos', N'U') IS NOT NULL
                    UPDATE dbo.ComandaTiempos SET IdMesa = @nueva
                     WHERE IdComanda = @id AND FechaFin IS NULL AND Activo = 1;", cnn, tx))
                {
                    cmd1b.Parameters.AddWithValue("@nueva", idMesaNueva);
                    cmd1b.Parameters.AddWithValue("@id",    idComanda);
                    cmd1b.ExecuteNonQuery();
                }

                // 2. Liberar la mesa vieja
                ActualizarStatusMesa(idMesaActual, Restaurante.Models.StatusMesa.Libre, tx);

                // 3. Ocupar la mesa nueva
                ActualizarStatusMesa(idMesaNueva, Restaurante.Models.StatusMesa.Ocupada, tx);

                tx.Commit();
            }
            catch
            {
                // Any failure, including a failed check, undoes every step, so the comanda, both
                // tables and the prep time stay as they were.
                tx.Rollback();
                throw;
            }
        }

        // ════════════════════════════════════════════════════════════
        //  MESEROS ACTIVOS
        // ════════════════════════════════════════════════════════════

        public DataTable ObtenerMeserosActivos()
        {
            using var cnn = Abrir();
            using var cmd = new SqlCommand(
                "SELECT IdMesero, RTRIM(Nombre + ' ' + ISNULL(Apellidos,'')) AS Nombre FROM dbo.Meseros "
                + "WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cnn);

            var dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        /// <summary>
        /// Mesas disponibles de la tienda indicada (Status Libre).
        /// </summary>
        public DataTable ObtenerMesasLibres(int idTienda)
        {
            using var cnn0 = Abrir();
            // Here the filter is built with the alias "Mesas", the plain table name used in this
            // query.
            var filtroTiendaMesa = MesasTiendaService.FiltroTienda(cnn0, null, "Mesas");
            var sql = "SELECT IdMesa, Numero FROM dbo.Mesas "
                    + "WHERE Activa = 1 AND Status = 1" + filtroTiendaMesa + " ORDER BY Numero";
            using var cmd = new SqlCommand(sql, cnn0);
            if (filtroTiendaMesa.Length > 0)
                cmd.Parameters.AddWithValue("@idTiendaMesas", idTienda);
            var dt  = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        // CERRAR COMANDA → ver ComandaService.Cobro.cs  ▼▼
    }
}
