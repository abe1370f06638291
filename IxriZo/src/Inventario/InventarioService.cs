/*
 * Provides SQL Server inventory queries and records stock movements. Warehouse listing probes
 * which Almacenes columns exist through ColExiste and builds its query around them. The read
 * methods hide failures as empty results or zero, except LeerExistencia inside a transaction,
 * which lets them propagate. RegistrarMovimiento checks the movement type and pre-checks stock
 * before opening any transaction. It then writes Existencias, the kardex and MovimientosAlmacen
 * for each line in one transaction, sending size lines and exploding compounds down their own
 * paths. It commits and disposes only a transaction it opened itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Inventario;
using System.Linq;
using System.Data.Common;
using IxriZo.Helpers;
using IxriZo.Precios;

namespace IxriZo.Inventario
{
    public static partial class InventarioService
    {
        public const string ClaveConfigRecetaMultinivel = "INV_RECETA_MULTINIVEL";

        /// <summary>
        /// These fields are static, so any value stored in them is shared by every caller for the
        /// life of the process. Null means no answer has been recorded yet.
        /// </summary>
        private static bool? _detTransfTieneTalla;     // ¿DetalleTransferencias tiene IdArticuloTalla?
        private static bool? _movTieneAux;             // ¿MovimientosInventario tiene CantidadAuxiliar?
        private static bool? _movTieneFolio;           // ¿MovimientosInventario tiene Folio?
        private static bool? _existTieneAux;           // ¿Existencias tiene CantidadAuxiliar?
        private static bool? _existTieneTalla;         // ¿Existencias tiene IdArticuloTalla?
        private static bool? _artTieneManejaTallas;    // ¿Articulos tiene ManejaTalla/TallaDefault?
        private static bool? _existTieneCostos;        // ¿Existencias tiene CostoUnitario/monto/fecha?
        private static bool? _hayArticulosConTallas;   // ¿hay artículos con ManejaTalla=1?

        public static List<AlmacenInfo> ObtenerAlmacenes(bool soloTiendaActual = false)
        {
            // Any exception is swallowed, so the caller gets whatever rows were read before the
            // failure, possibly none, and cannot tell that from a real empty result.
            var lista = new List<AlmacenInfo>();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("ObtenerAlmacenes");

                // Verificar si IdAlmacen existe, si no usar id
                bool tieneIdAlmacen = ColExiste("Almacenes", "IdAlmacen", cnn);
                // Every probe reuses the open connection cnn, so the four checks and the query
                // share one connection.
                bool tieneNombre = ColExiste("Almacenes", "Nombre", cnn);
                bool tieneActivo = ColExiste("Almacenes", "Activo", cnn);
                bool tieneEsCentral = ColExiste("Almacenes", "EsCentral", cnn);

                // The missing columns are aliased to the same result names (IdAlmacen,
                // Descripcion, EsCentral), so the reader loop below does not depend on which
                // schema variant is present. For example, without IdAlmacen the query selects a.id
                // AS IdAlmacen.
                string colId = tieneIdAlmacen ? "a.IdAlmacen" : "a.id";
                string colNombre = tieneNombre ? "a.Nombre" : "a.DESCRIPCION";
                // Without an EsCentral column, a constant false is selected, so Convert.ToBoolean
                // still receives a bit value.
                string colCentral = tieneEsCentral ? "ISNULL(a.EsCentral,0)" : "CAST(0 AS BIT)";
                // Without an Activo column, every warehouse is listed. With it, a NULL Activo
                // counts as active.
                string whereActivo = tieneActivo ? "AND ISNULL(a.Activo,1) = 1" : "";
                string orderBy = tieneNombre ? "a.Nombre" : "a.DESCRIPCION";

                // Only the fixed column fragments chosen above are interpolated into the SQL; the
                // store id goes in as a parameter.
                string sql = $@"
                    SELECT {colId} AS IdAlmacen,
                           ISNULL(a.Clave,'')        AS Clave,
                           {colNombre}                  AS Descripcion,
                           a.IdTienda,
                           ISNULL(t.Nombre,'')        AS NombreTienda,
                           {colCentral}                    AS EsCentral
                    FROM Almacenes a
                    LEFT JOIN Tiendas t ON a.IdTienda = t.IdTienda
                    WHERE 1=1 {whereActivo}";

                // Administrators and managers see all stores even when soloTiendaActual is true.
                if (soloTiendaActual && !IxriZo.Cajas.CajaService.EsAdminOGerente)
                    sql += " AND a.IdTienda = @IdTienda";

                sql += $" ORDER BY {orderBy}";

                using var cmd = new SqlCommand(sql, cnn);
                // The parameter is added whenever soloTiendaActual is true. For an admin or
                // manager the SQL never references it, so it has no effect.
                if (soloTiendaActual)
                    cmd.Parameters.AddWithValue("@IdTienda", IxriZo.Cajas.CajaService.TiendaActual);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // IdTienda becomes null when the warehouse has no store, or when its store
                    // value is NULL in the row.
                    lista.Add(new AlmacenInfo
                    {
                        IdAlmacen     = Convert.ToInt32(r["IdAlmacen"]),
                        Clave         = r["Clave"]?.ToString() ?? "",
                        Descripcion   = r["Descripcion"]?.ToString() ?? "",
                        IdTienda      = r["IdTienda"] != DBNull.Value
                                        ? Convert.ToInt32(r["IdTienda"]) : (int?)null,
                        NombreTienda  = r["NombreTienda"]?.ToString() ?? "",
                        EsCentral     = Convert.ToBoolean(r["EsCentral"])
                    });
                }
            }
            catch (Exception)
            {
            }
            return lista;
        }

        // ─────────────────────────────────────────────────────
        //  HELPERS DE COLUMNAS DINÁMICAS
        // ─────────────────────────────────────────────────────

        // Conexión opcional para evitar open+dispose redundante.
        private static bool ColExiste(string tabla, string columna, SqlConnection cnn = null)
        {
            // Any error, including a failed connection, yields false. Callers then fall back to
            // their alternate column as if this one were absent.
            try
            {
                // An open connection passed in is used as is and left open for the caller.
                if (cnn != null)
                {
                    using var cmdAbierta = new SqlCommand(
                        "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
                    cmdAbierta.Parameters.AddWithValue("@t", tabla);
                    cmdAbierta.Parameters.AddWithValue("@c", columna);
                    // COL_LENGTH returns NULL when either the table or the column does not exist,
                    // which maps to 0 and therefore false.
                    return Convert.ToInt32(cmdAbierta.ExecuteScalar() ?? 0) == 1;
                }

                // Without a connection argument, the method opens its own connection and disposes
                // it when it returns.
                using var propia = SqlConnectionFactory.OpenNew("ColExiste");
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", propia);
                cmd.Parameters.AddWithValue("@t", tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        // ─────────────────────────────────────────────────────
        //  CONSULTAS DE EXISTENCIAS
        // ─────────────────────────────────────────────────────

        public static decimal ObtenerExistencia(int idArticulo, int idAlmacen)
            // Lectura UI: las fallas se ocultan (devuelve cero).
            => LeerExistencia(idArticulo, idAlmacen) ?? 0m;

        // Lectura de existencia: null si la lectura falló.
        // Con trx (flujo de salida) lanza si falla; sin trx (UI) mantiene el ocultamiento.
        internal static decimal? LeerExistencia(int idArticulo, int idAlmacen, SqlTransaction trx = null)
        {
            // With a transaction, the query runs on that transaction's connection and sees its
            // uncommitted changes. Without one, a private connection is opened and disposed.
            try
            {
                using var cnnPropia = trx == null ? SqlConnectionFactory.OpenNew("LeerExistencia") : null;
                var linkedCnn = trx?.Connection ?? cnnPropia!;
                using var cmd = new SqlCommand(@"
                    SELECT ISNULL(SUM(Existencia), 0)
                    FROM Existencias
                    WHERE IdArticulo = @IdArticulo AND IdAlmacen = @IdAlmacen", linkedCnn, trx);
                cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
                cmd.Parameters.AddWithValue("@IdAlmacen",  idAlmacen);
                var res = cmd.ExecuteScalar();
                // SUM adds every matching Existencias row, and ISNULL turns "no rows" into 0. A
                // missing article therefore reads as 0, not null.
                return res != null && res != DBNull.Value ? Convert.ToDecimal(res) : 0m;
            }
            catch (Exception ex) when (trx == null)
            {
                // The filter only catches exceptions when there is no transaction. Inside a
                // transaction the exception propagates, so the caller's transaction can roll back
                // instead of acting on an unknown stock level.
                IxriZo.Helpers.AppLogger.Debug($"[InventarioService.LeerExistencia] {idArticulo}/{idAlmacen}: {ex.Message}");
                return null;
            }
        }

        public static DataTable ObtenerExistenciasArticuloPorAlmacen(int idArticulo)
        {
            var dt = new DataTable("ExistenciasArticulo");
            // A non-positive id returns an empty table with no columns and does not touch the
            // database.
            if (idArticulo <= 0) return dt;

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("ObtenerExistenciasArticuloPorAlmacen");
                // The LEFT JOIN lists every active warehouse, with 0 where the article has no
                // Existencias row.
                using var cmd = new SqlCommand(@"
                    SELECT al.Nombre AS NombreAlmacen,
                           ISNULL(e.Existencia, 0) AS Existencia
                    FROM Almacenes al
                    LEFT JOIN Existencias e ON e.IdAlmacen = al.IdAlmacen AND e.IdArticulo = @IdArticulo
                    WHERE ISNULL(al.Activo, 1) = 1
                    ORDER BY al.Nombre", cnn);
                cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);

                // Errors are swallowed, leaving dt empty or partly filled.
                new SqlDataAdapter(cmd).Fill(dt);
            }
            catch (Exception)
            {
            }

            return dt;
        }

        public static DataTable ObtenerExistenciasPorAlmacen(int idAlmacen)
        {
            var dt = new DataTable("Existencias");
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("ObtenerExistenciasPorAlmacen");

                // Every active article appears once per joined row, with 0 for stock, minimum and
                // maximum when it has no row in this warehouse.
                string sql = @"
                    SELECT a.IdArticulo, a.Clave, a.Nombre,
                           ISNULL(e.Existencia, 0) AS Existencia,
                           ISNULL(e.ExistenciaMinima, 0) AS ExistenciaMinima,
                           ISNULL(e.ExistenciaMaxima, 0) AS ExistenciaMaxima
                    FROM Articulos a
                    LEFT JOIN Existencias e ON a.IdArticulo = e.IdArticulo AND e.IdAlmacen = @IdAlmacen
                    WHERE a.Activo = 1
                    ORDER BY a.Nombre";

                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen);
                new SqlDataAdapter(cmd).Fill(dt);
            }
            catch (Exception)
            {
            }
            return dt;
        }

        public static DataTable ObtenerArticulosConExistencia(int idAlmacen)
        {
            var dt = new DataTable("Articulos");
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("ObtenerArticulosConExistencia");

                // The Precio column is an SQL expression produced by PrecioVigenteSql.DeEstaCaja
                // for table alias a. It is built on the already open connection before the command
                // is created.
                string sql = $@"
                    SELECT a.IdArticulo, a.Clave, a.Nombre,
                           ISNULL(e.Existencia, 0) AS Existencia,
                           {PrecioVigenteSql.DeEstaCaja(cnn, "a")} AS Precio, a.Costo
                    FROM Articulos a
                    LEFT JOIN Existencias e ON a.IdArticulo = e.IdArticulo AND e.IdAlmacen = @IdAlmacen
                    WHERE a.Activo = 1
                    ORDER BY a.Nombre";

                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen);

                new SqlDataAdapter(cmd).Fill(dt);
            }
            catch (Exception)
            {
            }
            return dt;
        }

        /// <summary>
        /// Valida la existencia en el almacén origen de cada línea. Devuelve la descripción de las
        /// líneas sin existencia suficiente cuya política exige existencia.
        /// </summary>
        public static List<string> ValidarStockDisponible(int idAlmacenOrigen, List<LineaTransferencia> lineas)
        {
            // The caller's lines are modified: each line gets ExistenciaOrigen set, and a failed
            // read is stored as 0.
            var insuficientes = new List<string>();
            foreach (var l in lineas)
            {
                // Lines with a size read that size's stock; the others read the article total
                // without a transaction, so read failures come back as null rather than throwing.
                decimal? existencia = l.IdArticuloTalla.HasValue
                    ? LeerExistenciaDeTalla(l.IdArticulo, idAlmacenOrigen, l.IdArticuloTalla.Value)
                    : LeerExistencia(l.IdArticulo, idAlmacenOrigen);

                l.ExistenciaOrigen = existencia ?? 0m;

                // Even when the pre-check would stop the line, the line is only reported if the
                // policy for the commitment moment requires stock. Otherwise it is skipped
                // silently.
                if (IxriZo.Core.Inventario.ExistenciaSalida.PreviaDetiene(existencia, l.Cantidad, hayRevisionConCandado: false))
                {
                    var desdePolitica = ExistenciaSalidaConfig.Decidir(l.IdArticulo,
                        MomentoSalida.Compromiso);
                    if (!desdePolitica.Exige) continue;

                    string linea = string.IsNullOrWhiteSpace(l.Talla)
                        ? $"{l.Clave} - {l.Nombre}"
                        : $"{l.Clave} - {l.Nombre} (talla {l.Talla})";
                    // Quantities are formatted with four decimals, for example Disponible=2.0000,
                    // Solicitado=5.0000. When the read failed and the line is still reported, the
                    // null existencia prints as an empty Disponible.
                    insuficientes.Add($"• {linea}: "
                        + $"Disponible={existencia:N4}, Solicitado={l.Cantidad:N4}");
                }
            }
            return insuficientes;
        }

        // ─────────────────────────────────────────────────────
        //  REGISTRAR MOVIMIENTO (genérico)
        // ─────────────────────────────────────────────────────

        /// <summary>
        /// Indica si el tipo de movimiento produce un efecto conocido en Existencias
        /// (entrada o salida). Un valor false significa que se registrará en el kardex
        /// pero NO moverá existencias (tipo no reconocido o desconocido).
        /// </summary>
        public static bool EsTipoMovimientoValido(string tipo)
            => _tipoSigno.ContainsKey(tipo);

        /// <summary>
        /// Indica si el tipo de movimiento es una salida de inventario (signo -1).
        /// </summary>
        public static bool EsMovimientoSalida(string tipo)
            => _tipoSigno.TryGetValue(tipo, out int signo) && signo < 0;

        /// <summary>
        /// Registra un movimiento de inventario (entrada o salida) para uno o más artículos.
        /// Actualiza Existencias y registra en MovimientosInventario.
        /// </summary>
        /// <param name="tipoMovimiento">Tipo registrado en el kardex.</param>
        /// <param name="idAlmacen">Almacén donde se registra el movimiento.</param>
        /// <param name="lineas">Líneas a procesar.</param>
        /// <param name="observaciones">Comentario libre.</param>
        /// <param name="idDocumento">
        /// Id del documento FUENTE (venta, compra, ajuste) del movimiento, para que el kardex se
        /// pueda cruzar después con la tabla del documento (Ventas, Compras, etc).
        /// </param>
        public static MovimientoResultado RegistrarMovimiento(
            string              tipoMovimiento,
            int                 idAlmacen,
            List<LineaMovimiento> lineas,
            string              observaciones,
            SqlTransaction      externalTrx  = null,
            int?                idDocumento  = null,
            Action<SqlConnection, SqlTransaction, string> dentroDeTransaccion = null,
            int?                idCausaMerma = null,   // Causa de merma registrada en el kardex.
            bool                permitirArticuloConTallas = false,
            string              referencia   = null,
            string              origenDocumento = null, // Origen inmediato (Ingreso/AjusteDiferencia/...).
            bool                explotarCompuestos = true) // Explotación de compuestos en UN punto.
        {
            // An unknown type is rejected before any folio, read or connection is made.
            if (!_tipoSigno.ContainsKey(tipoMovimiento))
                throw new ArgumentException($"Tipo de movimiento no reconocido: '{tipoMovimiento}'.");

            // El origen registrado en el kardex es opcional; por omisión es el tipo de movimiento.
            string origenKardex = string.IsNullOrWhiteSpace(origenDocumento) ? tipoMovimiento
                                                                              : origenDocumento.Trim();

            // This check comes after the dictionary check and compares case-insensitively, so
            // transfers are turned away here even though their type is known.
            if (tipoMovimiento.Equals("Transferencia", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Para transferencias use el método CrearTransferencia().");

            // An empty list is refused before any database work.
            if (lineas.Count == 0)
                throw new InvalidOperationException("Debe agregar al menos un artículo al movimiento.");

            int signo       = _tipoSigno[tipoMovimiento];
            // When there is no current user, movements are recorded under user id 1.
            int idUsuario   = Program.UsuarioActual?.IdUsuario ?? 1;

            // One folio covers the whole batch. It is written on every kardex row below and
            // returned in the result.
            string folioMov = GenerarFolioMovimiento(tipoMovimiento);

            // ── Pre-validación: evitar stock negativo ANTES de abrir transacción ──
            if (signo < 0)
            {
                var insuficientes = new List<string>();
                // This flag is true for every type that has a kardex letter, not only for sales.
                // It is passed to PreviaDetiene as that method's third argument.
                bool esSalidaVenta = TipoTextoAChar(tipoMovimiento) != '\0';

                foreach (var l in lineas)
                {
                    // Un compuesto que se explota al salir no valida su propia existencia:
                    // cada insumo se valida al asentar la salida.
                    if (DebeValidarExistenciaSalidaSinLock(l.IdArticulo)
                        && !(explotarCompuestos && esSalidaVenta && (l.IdArticuloTalla == null
                            ? SeExplotaAlSalir(l.IdArticulo, l.Cantidad)
                            : false)))
                    {
                        // These reads use externalTrx when one was supplied, so a read failure
                        // then throws instead of producing the "no se pudo leer" message.
                        decimal? existencia = l.IdArticuloTalla == null
                            ? LeerExistencia(l.IdArticulo, idAlmacen, externalTrx)
                            : LeerExistenciaDeTalla(l.IdArticulo, idAlmacen, l.IdArticuloTalla.Value, externalTrx);
                        if (IxriZo.Core.Inventario.ExistenciaSalida.PreviaDetiene(existencia, l.Cantidad, esSalidaVenta))
                        {
                            // When both Clave and Nombre are blank, the display name is looked up
                            // through ExistenciaSalidaService.
                            string nombre = string.IsNullOrWhiteSpace(l.Clave) && string.IsNullOrWhiteSpace(l.Nombre)
                                ? ExistenciaSalidaService.Nombre(externalTrx?.Connection, externalTrx, l.IdArticulo, l.IdArticuloTalla)
                                : $"{l.Clave} - {l.Nombre}";
                            insuficientes.Add($"• {nombre}: " + (existencia != null ? $"Disponible={existencia:N4}, Solicitado={l.Cantidad:N4}" : $"no se pudo leer la existencia, Solicitado={l.Cantidad:N4}"));
                        }
                    }
                }

                // Every shortage is gathered first and reported in a single exception. This
                // happens before this method opens any connection or transaction, so nothing has
                // been written yet.
                if (insuficientes.Count > 0)
                    throw new InvalidOperationException(
                        "No hay stock suficiente para los siguientes artículos:\n\n" +
                        string.Join("\n", insuficientes) +
                        "\n\nPara seguir: capture primero la entrada de esa mercancía, o marque " +
                        "el artículo con «Permite venta sin existencia» (ficha del artículo → Configuración), " +
                        "o encienda «Permitir inventario negativo» (Configuración → Movimientos → Inventario).");
            }

            // Ownership rule: the connection and transaction are created here only when the caller
            // supplied none. Only in that case are they committed, rolled back and disposed here.
            // A caller-supplied transaction is left for the caller to commit or roll back.
            bool nuevaTransaccion = externalTrx == null;
            var cnn = externalTrx?.Connection ?? SqlConnectionFactory.OpenNew("RegistrarMovimiento");
            var trx = externalTrx ?? cnn.BeginTransaction();

            decimal totalUnidades = 0;

            try
            {
                // Un tipo sin clase de kardex no se registra.
                char tipoCharLote = TipoTextoAChar(tipoMovimiento);
                // A type that is in the sign table but has no kardex letter fails here. This
                // happens after the pre-check, and inside the transaction, which is rolled back if
                // this method owns it.
                if (tipoCharLote == '\0') throw new InvalidOperationException("El tipo de movimiento '" + tipoMovimiento + "' no tiene renglón de kardex: no se registra.");

                foreach (var item in lineas)
                {
                    // Lines with a size go through MovimientoTallaService instead of
                    // ActualizarExistencias. Their ExistenciaNueva is computed here: for example,
                    // stock 5 with a quantity of 2 on an output gives 5 + 2 × −1 = 3.
                    if (item.IdArticuloTalla != null)
                    {
                        if (tipoCharLote == '\0')
                            throw new InvalidOperationException($"El movimiento '{tipoMovimiento}' no puede registrarse por talla " +
                                $"({item.Clave} - {item.Nombre}).");

                        // Actualizar costo si es entrada
                        if (signo > 0 && item.CostoUnitario > 0)
                        {
                            CostosService.ActualizarCostoPorCompra(
                                item.IdArticulo, idAlmacen, item.Cantidad, item.CostoUnitario, trx);
                        }
                        // Registrar movimiento con talla
                        var existAntTalla = ObtenerExistenciaDeTallaEnTrx(item.IdArticulo, idAlmacen, item.IdArticuloTalla.Value, trx);
                        MovimientoTallaService.RegistrarMovimientoTalla(
                            tipoCharLote, item.IdArticulo, idAlmacen, item.IdArticuloTalla.Value,
                            item.Cantidad, idDocumento, origenKardex, idUsuario, observaciones, trx,
                            DebeValidarExistenciaSalida(tipoCharLote, item.IdArticulo, trx),
                            item.PrecioVenta > 0m ? item.PrecioVenta : (decimal?)null,
                            folioMov, referencia);
                        // Devolución sin costo: se reingresa resolviendo el costo vigente.
                        if (tipoCharLote == 'D' && item.CostoUnitario <= 0m)
                            CostoSnapshotService.ReingresarResolviendoCosto(cnn, trx, item.IdArticulo, idAlmacen, item.Cantidad, 0m);

                        item.ExistenciaAnterior = existAntTalla;
                        item.ExistenciaNueva = existAntTalla + item.Cantidad * signo;
                        RegistrarMovimientoAlmacen(tipoMovimiento, item.IdArticulo, idAlmacen, null, item.Cantidad,
                            item.ExistenciaAnterior, item.ExistenciaNueva, idUsuario, observaciones, trx);
                        totalUnidades += item.Cantidad;
                        continue;
                    }

                    // Salida de un compuesto: se asientan sus insumos en el kardex.
                    if (signo < 0 && explotarCompuestos && tipoCharLote != '\0'
                        && AsentarSalidaCompuestoEnLineas(item, tipoCharLote, tipoMovimiento, idAlmacen,
                            idDocumento, origenKardex, idUsuario, observaciones, trx, folioMov, idCausaMerma, referencia))
                    {
                        totalUnidades += item.Cantidad;
                        continue;
                    }

                    // Obtener existencia anterior
                    decimal existAnterior = ObtenerExistenciaEnTrx(item.IdArticulo, idAlmacen, trx);
                    decimal delta         = item.Cantidad * signo;

                    // For example, existAnterior 2 with quantity 5 on an output gives 2 − 5 = −3.
                    // If the policy requires stock for this article, the whole batch is aborted.
                    if (signo < 0 && existAnterior + delta < 0 && tipoCharLote != '\0'
                        && DebeValidarExistenciaSalida(tipoCharLote, item.IdArticulo, trx))
                    {
                        // With no name on the line, DeUna builds the shortage description from the
                        // database inside the transaction.
                        if (string.IsNullOrWhiteSpace(item.Clave) && string.IsNullOrWhiteSpace(item.Nombre))
                            throw ExistenciaInsuficienteException.DeUna(trx, item.IdArticulo, null, existAnterior, item.Cantidad);
                        var insuf = new IxriZo.Core.Inventario.FaltanteExistencia(item.IdArticulo, null, $"{item.Clave} - {item.Nombre}", existAnterior, item.Cantidad);
                        throw new ExistenciaInsuficienteException(new[] { insuf },
                            Core.Inventario.ExistenciaSalida.MensajeSalida(item.IdArticulo, insuf.Descripcion, existAnterior, item.Cantidad));
                    }

                    // Actualizar costo si es entrada
                    if (signo > 0 && item.CostoUnitario > 0)
                    {
                        CostosService.ActualizarCostoPorCompra(
                            item.IdArticulo, idAlmacen, item.Cantidad, item.CostoUnitario, trx);
                    }

                    // CantidadAuxiliar: existencia auxiliar derivada; solo si el artículo la maneja
                    // y la tabla ya tiene la columna.
                    var auxArt = ResolverCantidadAuxiliar(item.IdArticulo, item.Cantidad, item.CantidadAuxiliar);
                    decimal? auxAnterior = null, auxNueva = null, auxDelta = null;
                    if (auxArt != null && ExistenciasTieneColumnaAux(trx))
                    {
                        auxAnterior = ObtenerExistenciaAuxiliarEnTrx(item.IdArticulo, idAlmacen, trx);
                        auxDelta    = auxArt.Value * signo;
                        auxNueva    = auxAnterior == null || auxDelta == null ? null : auxAnterior.Value + auxDelta.Value;
                    }

                    // The existence update runs before the kardex insert, so the kardex rows
                    // describe the state after the UPDATE.
                    ActualizarExistencias(item.IdArticulo, idAlmacen, delta, trx, auxDelta, permitirArticuloConTallas);
                    if (tipoCharLote == 'D' && item.CostoUnitario <= 0m)
                        CostoSnapshotService.ReingresarResolviendoCosto(cnn, trx, item.IdArticulo, idAlmacen, item.Cantidad, 0m);

                    // The new stock is computed from the earlier read rather than read again. For
                    // example, 10 plus a delta of −3 gives 7.
                    decimal nuevaExist = existAnterior + delta;

                    item.ExistenciaAnterior = existAnterior;
                    item.ExistenciaNueva    = nuevaExist;

                    if (tipoCharLote != '\0')
                        // Insertar en MovimientosInventario (kardex) con valores después del UPDATE
                        InsertarMovimientoInventario(tipoCharLote, item.IdArticulo, idAlmacen, item.Cantidad,
                                                     existAnterior, nuevaExist,
                                                     idDocumento, origenKardex, idUsuario,
                                                     observaciones, trx, auxArt, auxAnterior, auxNueva,
                                                     folioMov, item.PrecioVenta > 0m ? item.PrecioVenta : (decimal?)null,
                                                     idCausaMerma, referencia: referencia);

                    // Insertar en MovimientosAlmacen (log de negocio) con valores después del UPDATE
                    RegistrarMovimientoAlmacen(tipoMovimiento, item.IdArticulo, idAlmacen, null, item.Cantidad,
                                               existAnterior, nuevaExist,
                                               idUsuario, observaciones, trx);

                    totalUnidades += item.Cantidad;
                }

                // The callback runs after every line, inside the same transaction and with the
                // batch folio, and before the commit. If it throws, this method's own transaction
                // is rolled back.
                if (dentroDeTransaccion != null) dentroDeTransaccion(cnn, trx, folioMov);

                if (nuevaTransaccion) trx.Commit();
            }
            catch
            {
                // A failed rollback is only logged, and the original exception is rethrown.
                if (nuevaTransaccion) { try { trx.Rollback(); } catch (Exception ex) { AppLogger.Debug("[InventarioService] " + ex.Message); } }
                throw;
            }
            finally
            {
                if (nuevaTransaccion) { trx.Dispose(); cnn.Dispose(); }
            }

            // Detalle is the caller's own list, now holding each line's ExistenciaAnterior and
            // ExistenciaNueva.
            return new MovimientoResultado
            {
                TipoMovimiento = tipoMovimiento,
                TotalLineas    = lineas.Count,
                TotalUnidades  = totalUnidades,
                Detalle        = lineas,
                Folio          = folioMov,
            };
        }

        // ¿El artículo se explota en sus insumos al salir? Ante una falla se asume que no.
        private static bool SeExplotaAlSalir(int idArticulo, decimal cantidad)
        {
            // This runs on a separate connection with no transaction, so it does not see
            // uncommitted changes from a caller's transaction.
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("SeExplotaAlSalir");
                // A non-positive quantity is planned as 1 unit, so the answer reflects the recipe
                // rather than the amount.
                var plan = PlanearExplosionReceta(cnn, null, idArticulo, cantidad <= 0m ? 1m : cantidad);
                return plan.Exploto && plan.Consumos.Count > 0;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[InventarioService] " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Each id is planned once for a single unit on one shared connection. Unlike
        /// SeExplotaAlSalir, errors are not caught and reach the caller.
        /// </summary>
        public static HashSet<int> CompuestosQueSeExplotan(IEnumerable<int> idsArticulo)
        {
            var compuestos = new HashSet<int>();
            using var cnn = SqlConnectionFactory.OpenNew("CompuestosQueSeExplotan");
            foreach (int idArticulo in idsArticulo.Distinct())
            {
                var plan = PlanearExplosionReceta(cnn, null, idArticulo, 1m);
                if (plan.Exploto && plan.Consumos.Count > 0)
                    compuestos.Add(idArticulo);
            }
            return compuestos;
        }

        // Asienta la salida de un compuesto como salidas de sus insumos. Devuelve false si el
        // artículo no se explota (la línea se registra entonces como artículo simple).
        private static bool AsentarSalidaCompuestoEnLineas(
            LineaMovimiento item,
            char            tipoCharLote,
            string          tipoMovimiento,
            int             idAlmacen,
            int?            idDocumento,
            string          origenKardex,
            int             idUsuario,
            string          observaciones,
            SqlTransaction  trx,
            string          folioMov,
            int?            idCausaMerma,
            string          referencia)
        {
            // The plan is resolved inside the caller's transaction, unlike the pre-check's
            // SeExplotaAlSalir.
            var plan = ResolverExplosionReceta(item.IdArticulo, item.Cantidad, trx);
            if (!plan.Exploto || plan.Consumos.Count == 0)
                return false;

            // Plan warnings are only logged and do not stop the output.
            foreach (var aviso in plan.Avisos)
                AppLogger.Debug($"[RecetaExplosion] artículo {item.IdArticulo}: {aviso}");

            // Each ingredient row notes the compound's id in its observations, after any text the
            // caller supplied.
            string obs = string.IsNullOrWhiteSpace(observaciones)
                ? $"Salida por artículo compuesto {item.IdArticulo}."
                : observaciones + $" | Salida por artículo compuesto {item.IdArticulo}.";

            foreach (var consumo in plan.Consumos)
            {
                int idInsumo = consumo.IdArticulo;
                decimal cantidad = consumo.Cantidad;
                // An ingredient is skipped when it has a non-positive id, points back to the
                // compound itself, or has a non-positive quantity.
                if (idInsumo <= 0 || idInsumo == item.IdArticulo || cantidad <= 0m) continue;

                decimal existAnterior = ObtenerExistenciaEnTrx(idInsumo, idAlmacen, trx);
                // Each ingredient is read fresh, so an ingredient that appears twice sees its
                // first deduction. For example, stock 3 with a consumption of 4 gives −1, which
                // throws if stock is required. Earlier ingredients are then undone only if the
                // enclosing transaction is rolled back.
                if (existAnterior - cantidad < 0m && DebeValidarExistenciaSalida(tipoCharLote, idInsumo, trx))
                    throw ExistenciaInsuficienteException.DeUna(trx, idInsumo, null, existAnterior, cantidad);

                // In the tuple, Item4 is the auxiliary delta applied to Existencias. Item1 to
                // Item3 fill the kardex auxiliary fields in the same order as auxArt, auxAnterior
                // and auxNueva in RegistrarMovimiento.
                var aux = AuxDerivado(idInsumo, idAlmacen, cantidad, -1, trx);
                ActualizarExistencias(idInsumo, idAlmacen, -cantidad, trx, aux.Item4, false);

                // The final argument records the compound's id on each ingredient's kardex row.
                InsertarMovimientoInventario(tipoCharLote, idInsumo, idAlmacen, cantidad,
                                             existAnterior, existAnterior - cantidad,
                                             idDocumento, origenKardex, idUsuario,
                                             obs, trx, aux.Item1, aux.Item2, aux.Item3,
                                             folioMov, null, idCausaMerma, null, referencia, item.IdArticulo);

                RegistrarMovimientoAlmacen(tipoMovimiento, idInsumo, idAlmacen, null, cantidad,
                                           existAnterior, existAnterior - cantidad,
                                           idUsuario, obs, trx);
            }

            // El compuesto no mueve su propia existencia.
            decimal existPadre = ObtenerExistenciaEnTrx(item.IdArticulo, idAlmacen, trx);
            // The compound's before and after values are the same: its own stock does not change.
            item.ExistenciaAnterior = existPadre;
            item.ExistenciaNueva    = existPadre;
            return true;
        }
    }
}
