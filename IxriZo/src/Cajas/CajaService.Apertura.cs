using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Gestión del corte de caja (apertura y lectura del estado actual).
    /// Siempre lee el estado real desde la BD — nunca usa cache.
    /// </summary>
    public static partial class CajaService
    {
        // ─────────────────────────────────────────────────────────
        // CAJAS ABIERTAS EN UNA TIENDA — para el aviso "defina la caja"
        // ─────────────────────────────────────────────────────────

        /// <summary>
        /// Cortes ABIERTOS de la tienda indicada, para los avisos
        /// "defina la caja para operar".
        /// </summary>
        public static List<CajaAbiertaInfo> ObtenerCajasAbiertas(int idTienda)
        {
            // Returns an empty list, never null, when the schema has no IdCaja column or no shift
            // of the store is open.
            var lista = new List<CajaAbiertaInfo>();

            using (var chk = SqlConnectionFactory.OpenNew())
            {
                // COL_LENGTH yields NULL when the column is absent, so the query below, which
                // selects cc.IdCaja, is only built when CorteCaja carries it.
                using var cmd0 = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.CorteCaja','IdCaja') IS NULL THEN 0 ELSE 1 END", chk);
                if (Convert.ToInt32(cmd0.ExecuteScalar() ?? 0) == 0)
                    return lista; // esquema sin IdCaja: no existen cajas, no hay nada que avisar
            }

            // The Cajas column names vary between schemas; the first one found is used, and null
            // means none of the candidates exists.
            string colNum  = PrimeraColumna("Cajas", new[] { "NumeroCaja", "Numero" });
            string colDesc = PrimeraColumna("Cajas", new[] { "Descripcion", "Nombre", "NombreCaja" });
            // Cajero = nombre del usuario de CorteCaja.IdCajero.
            string colUsu  = ColumnaExiste("CorteCaja", "IdCajero")
                ? PrimeraColumna("Usuarios", new[] { "Nombre", "NombreCompleto", "Usuario" })
                : null;

            // An absent column becomes a literal NULL (or '' for the cashier), so the reader
            // always finds every alias and the loop needs no schema checks.
            string selNum  = colNum  != null ? $"c.[{colNum}]"  : "NULL";
            string selDesc = colDesc != null ? $"c.[{colDesc}]" : "NULL";
            string selUsu  = colUsu  != null ? $"ISNULL(u.[{colUsu}], '')" : "''";
            // Cajas is joined only when at least one of its columns is selected; with neither, the
            // join would add nothing.
            string joinCajas = colNum != null || colDesc != null
                ? "LEFT JOIN Cajas c ON c.IdCaja = cc.IdCaja"
                : "";
            // LEFT JOIN keeps shifts whose cashier has no matching user row; the ISNULL in selUsu
            // then gives an empty name.
            string joinUsuarios = colUsu == null
                ? ""
                : "LEFT JOIN Usuarios u ON u.IdUsuario = cc.IdCajero";
            // The opening-time expression comes from the helper, so its fallbacks depend on the
            // columns the schema has.
            string campApertura = ExprAperturaTurno("cc");
            string sql = $@"
                SELECT cc.IdCorteCaja, cc.IdCaja, cc.Folio,
                       {selNum}   AS NumeroCaja,
                       {selDesc}   AS NombreCaja,
                       {selUsu}   AS Cajero,
                       {campApertura} AS Apertura
                FROM CorteCaja cc
                {joinCajas}
                {joinUsuarios}
                WHERE cc.IdTienda = @t AND cc.Estatus = 'Abierta'
                ORDER BY cc.IdCorteCaja";

            using var conn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(sql, conn);
            // The store id goes in as a parameter; only column names checked against the schema
            // are spliced into the SQL text.
            cmd.Parameters.AddWithValue("@t", idTienda);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                int? id = r["IdCaja"] != DBNull.Value ? Convert.ToInt32(r["IdCaja"]) : null;
                string desc = r["NombreCaja"] != DBNull.Value ? r["NombreCaja"]?.ToString() ?? "" : "";
                string num  = r["NumeroCaja"] != DBNull.Value ? r["NumeroCaja"]?.ToString() ?? "" : "";
                // Display name falls back in order: description, then "Caja " plus the number,
                // then "Caja #" plus the id, else empty. Example: no description, number 3 gives
                // "Caja 3"; only IdCaja 7 gives "Caja #7".
                string nombre = !string.IsNullOrWhiteSpace(desc) ? desc.Trim()
                              : !string.IsNullOrWhiteSpace(num)  ? "Caja " + num.Trim()
                              : id.HasValue ? $"Caja #{id.Value}" : "";
                lista.Add(new CajaAbiertaInfo
                {
                    IdCorteCaja = Convert.ToInt32(r["IdCorteCaja"]),
                    IdCaja      = id,
                    Caja        = nombre,
                    Folio       = r["Folio"]?.ToString() ?? "",
                    Cajero      = r["Cajero"]?.ToString() ?? "",
                    Apertura    = r["Apertura"] != DBNull.Value ? Convert.ToDateTime(r["Apertura"]) : (DateTime?)null
                });
            }
            return lista;
        }

        // ─────────────────────────────────────────────────────────
        // OBTENER CORTE ABIERTO  (siempre desde BD — sin cache)
        // ─────────────────────────────────────────────────────────

        /// <summary>
        /// Retorna el IdCorteCaja del corte actualmente abierto.
        /// Prioridad: corte de la caja actual → cualquier corte abierto de la tienda.
        /// </summary>
        public static int? ObtenerIdCorteCajaActual(
            int? idTienda = null, int? idCaja = null)
        {
            try
            {
                // Unset arguments take the session's store and register.
                int  tienda     = idTienda ?? TiendaActual;
                int? cajaActual = idCaja   ?? CajaActual;
                // Without the IdCaja column the register filter cannot apply, so only the
                // store-wide query runs.
                if (!ColumnaExiste("CorteCaja", "IdCaja")) cajaActual = null;

                object res = null;

                using var conn = SqlConnectionFactory.OpenNew();

                // The register-specific shift is tried first; if none is found the query falls
                // back to any open shift of the store.
                if (cajaActual.HasValue)
                {
                    using var cmd = new SqlCommand(@"
                        SELECT TOP 1 IdCorteCaja
                        FROM CorteCaja
                        WHERE IdTienda = @IdTienda
                          AND IdCaja   = @IdCaja
                          AND Estatus  = 'Abierta'
                        ORDER BY IdCorteCaja DESC", conn);
                    cmd.Parameters.AddWithValue("@IdTienda", tienda);
                    cmd.Parameters.AddWithValue("@IdCaja",   cajaActual.Value);
                    res = cmd.ExecuteScalar();
                }

                // ExecuteScalar returns null when no row matches, which triggers the store-wide
                // fallback.
                if (res == null)
                {
                    using var cmd = new SqlCommand(@"
                        SELECT TOP 1 IdCorteCaja
                        FROM CorteCaja
                        WHERE IdTienda = @IdTienda
                          AND Estatus  = 'Abierta'
                        ORDER BY IdCorteCaja DESC", conn);
                    cmd.Parameters.AddWithValue("@IdTienda", tienda);
                    res = cmd.ExecuteScalar();
                }

                // Any error, including a lost connection, is reported as "no open shift" by the
                // catch below.
                return res != null ? Convert.ToInt32(res) : (int?)null;
            }
            catch { return null; }
        }

        // IdCaja del último corte Abierto (de la caja actual o, si no, de la tienda), o null si no hay.
        public static int? ResolverCajaCorteAbierto(int? idTienda = null, int? idCaja = null)
        {
            try
            {
                // Without the IdCaja column there is no register to resolve, so null is returned
                // at once.
                if (!ColumnaExiste("CorteCaja", "IdCaja")) return null;
                int  tienda     = idTienda ?? TiendaActual;
                int? cajaActual = idCaja   ?? CajaActual;

                using var conn = SqlConnectionFactory.OpenNew();

                if (cajaActual.HasValue)
                {
                    using var cmd = new SqlCommand(
                        "SELECT TOP 1 IdCaja FROM CorteCaja WHERE IdTienda=@t AND IdCaja=@c AND Estatus='Abierta' ORDER BY IdCorteCaja DESC", conn);
                    cmd.Parameters.AddWithValue("@t", tienda);
                    cmd.Parameters.AddWithValue("@c", cajaActual.Value);
                    object res = cmd.ExecuteScalar();
                    // A matching shift with a NULL IdCaja yields DBNull; the check sends that case
                    // to the store-wide query instead of returning it.
                    if (res != null && res != DBNull.Value) return Convert.ToInt32(res);
                }

                using var cmd2 = new SqlCommand(
                    "SELECT TOP 1 IdCaja FROM CorteCaja WHERE IdTienda=@t AND Estatus='Abierta' ORDER BY IdCorteCaja DESC", conn);
                cmd2.Parameters.AddWithValue("@t", tienda);
                object res2 = cmd2.ExecuteScalar();
                // Both an absent row and a NULL IdCaja give null.
                return (res2 == null || res2 == DBNull.Value) ? (int?)null : Convert.ToInt32(res2);
            }
            catch { return null; }
        }

        /// <summary>
        /// Retorna el FondoInicial del corte abierto.
        /// </summary>
        public static decimal ObtenerFondoInicial(
            int? idTienda = null, int? idCaja = null)
        {
            try
            {
                int  tienda     = idTienda ?? TiendaActual;
                int? cajaActual = idCaja   ?? CajaActual;
                // Same lookup order as ObtenerIdCorteCajaActual: register first, then the whole
                // store.
                if (!ColumnaExiste("CorteCaja", "IdCaja")) cajaActual = null;

                object res = null;

                using var conn = SqlConnectionFactory.OpenNew();

                if (cajaActual.HasValue)
                {
                    using var cmd = new SqlCommand(@"
                        SELECT TOP 1 FondoInicial
                        FROM CorteCaja
                        WHERE IdTienda = @IdTienda
                          AND IdCaja   = @IdCaja
                          AND Estatus  = 'Abierta'
                        ORDER BY IdCorteCaja DESC", conn);
                    cmd.Parameters.AddWithValue("@IdTienda", tienda);
                    cmd.Parameters.AddWithValue("@IdCaja",   cajaActual.Value);
                    res = cmd.ExecuteScalar();
                }

                // A matching row with a NULL FondoInicial returns DBNull, not null, so the
                // fallback is skipped and Convert.ToDecimal then fails inside the try.
                if (res == null)
                {
                    using var cmd = new SqlCommand(@"
                        SELECT TOP 1 FondoInicial
                        FROM CorteCaja
                        WHERE IdTienda = @IdTienda
                          AND Estatus  = 'Abierta'
                        ORDER BY IdCorteCaja DESC", conn);
                    cmd.Parameters.AddWithValue("@IdTienda", tienda);
                    res = cmd.ExecuteScalar();
                }

                // No open shift gives 0, not an error.
                return res != null ? Convert.ToDecimal(res) : 0m;
            }
            catch (Exception ex)
            {
                // Unlike the id lookups, a read failure here is logged and rethrown, so callers
                // never take a failed read for a zero float.
                Helpers.AppLogger.Error(
                    $"[CajaService] ObtenerFondoInicial(tienda={(idTienda.HasValue ? idTienda.Value.ToString() : "actual")}, " +
                    $"caja={(idCaja.HasValue ? idCaja.Value.ToString() : "actual")}) no pudo leerse", ex);
                throw;
            }
        }

        // Fondo inicial Y el tipo de movimiento de caja en qué fue (forma de pago
        // del fondo, snapshot solo si el esquema lo tiene). El nombre/si-es-efectivo
        // se resuelven solo cuando hay snapshot; sin snapshot queda por defecto el
        // tipo preferido del catálogo. Si EsEfectivo=false, llamadores que miden
        // dinero físico contarán el fondo como 0.
        private static (decimal Monto, int? IdFormaPagoFondo, string NombreFp, bool EsEfectivo)
            ObtenerFondoInicialConForma(int tienda, int? idCaja)
        {
            // The amount is read first and outside the try, so a failure reading it propagates,
            // while failures in the payment-form lookup below are only logged.
            decimal monto = ObtenerFondoInicial(tienda, idCaja);
            int? idFp = null;
            // Defaults hold when the payment-form lookup fails or finds nothing: the float counts
            // as cash.
            string nombreFp = "Efectivo";
            bool esEfectivo = true;
            try
            {
                if (ColumnaExiste("CorteCaja", "IdFormaPagoFondo"))
                {
                    bool tieneCaja = ColumnaExiste("CorteCaja", "IdCaja");
                    using var conn = SqlConnectionFactory.OpenNew();
                    using var cmd = new SqlCommand(
                        (tieneCaja && idCaja.HasValue
                            ? "SELECT TOP 1 IdFormaPagoFondo FROM CorteCaja WHERE IdTienda=@IdTienda AND IdCaja=@IdCaja AND Estatus='Abierta' ORDER BY IdCorteCaja DESC"
                            : "SELECT TOP 1 IdFormaPagoFondo FROM CorteCaja WHERE IdTienda=@IdTienda AND Estatus='Abierta' ORDER BY IdCorteCaja DESC"), conn);
                    cmd.Parameters.AddWithValue("@IdTienda", tienda);
                    if (tieneCaja && idCaja.HasValue)
                        cmd.Parameters.AddWithValue("@IdCaja", idCaja.Value);
                    object v = cmd.ExecuteScalar();
                    idFp = (v != null && v != DBNull.Value) ? Convert.ToInt32(v) : (int?)null;
                    if (idFp.HasValue)
                        using (var cmdN = new SqlCommand(
                            "SELECT Nombre, CASE WHEN " + FormasPagoFlags.ExprEsEfectivo() +
                            " THEN 1 ELSE 0 END AS EsEfectivo FROM FormasPago WHERE IdFormaPago=@Id", conn))
                        {
                            cmdN.Parameters.AddWithValue("@Id", idFp.Value);
                            using var r = cmdN.ExecuteReader();
                            if (r.Read())
                            {
                                nombreFp = r["Nombre"]?.ToString() ?? "Efectivo";
                                // A NULL flag counts as not cash.
                                esEfectivo = r["EsEfectivo"] != DBNull.Value && Convert.ToBoolean(r["EsEfectivo"]);
                            }
                        }
                }
            }
            catch (Exception ex) { AppLogger.Debug("[CajaService.ObtenerFondoInicialConForma] " + ex.Message); }
            // Also reached when the lookup above threw, since idFp is then still null.
            if (!idFp.HasValue)
            {
                // Fondo sin snapshot (columna ausente o sin dato): nombre y veredicto
                // salen del tipo de efectivo preferido del catálogo.
                int? idPreferido = FormasPagoFlags.IdEfectivoPreferido();
                if (idPreferido.HasValue)
                {
                    var fp = FormasPagoFlags.De(idPreferido.Value);
                    // If the catalog has no preferred type, or De returns null, the name stays
                    // "Efectivo" and the float still counts as cash.
                    if (fp != null) { nombreFp = fp.Nombre; esEfectivo = fp.EsEfectivo; }
                }
            }
            return (monto, idFp, nombreFp, esEfectivo);
        }

        /// <summary>Fondo inicial de la caja SOLO si se abrió en tipo de
        /// movimiento EFECTIVO; en cualquier otro tipo vale 0. Para medir dinero
        /// físico en caja.</summary>
        public static decimal ObtenerFondoInicialEfectivo(int? idTienda = null, int? idCaja = null)
        {
            int t = idTienda ?? TiendaActual;
            int? c = idCaja ?? CajaActual;
            var (monto, _, _, esEfectivo) = ObtenerFondoInicialConForma(t, c);
            // Example: a float of 500 opened in a non-cash payment form gives 0 here, while
            // ObtenerFondoInicial still gives 500.
            return esEfectivo ? monto : 0m;
        }

        /// <summary>Abre una nueva caja para esta base de datos.</summary>
        /// <param name="idTienda">Tienda de la caja.</param>
        public static string HabilitarCaja(
            int idTienda, int idCajero, decimal fondoInicial, int? idCaja = null,
            int? idFormaPagoFondo = null)
        {
            // Every step below branches on this, since older schemas have no IdCaja column in
            // CorteCaja.
            bool tieneIdCaja = ColumnaExiste("CorteCaja", "IdCaja");

            // Resolver caja: param → CajaActual → validar pertenencia a la sucursal
            if (tieneIdCaja && !idCaja.HasValue)
            {
                int? local = CajaActual;
                // The session register is used only if it belongs to this store; otherwise idCaja
                // stays null.
                if (local.HasValue && CajaPerteneceATienda(local.Value, idTienda))
                    idCaja = local.Value;
            }

            // Seed desde el INI de gestión de cajas — aplica SOLO si el INI es de
            // esta tienda y la caja le pertenece.
            if (tieneIdCaja
                && Configuracion.AppConfig.TryGetContextoCajaIni(
                       out int iniIdCaja, out int iniIdTienda,
                       out int? _, out string _)
                && iniIdCaja > 0 && iniIdTienda == idTienda
                && CajaPerteneceATienda(iniIdCaja, idTienda))
            {
                // The INI register overrides both the argument and the session register when it
                // matches this store.
                idCaja = iniIdCaja;
            }

            // Guardrail: la caja seleccionada debe pertenecer a la tienda. Si llega una
            // caja de OTRA tienda, negamos la apertura en lugar de mezclar.
            if (idCaja.HasValue && !CajaPerteneceATienda(idCaja.Value, idTienda))
                throw new InvalidOperationException(
                    "La caja seleccionada no pertenece a su tienda.\n" +
                    "Solo puede operar cajas asignadas a su tienda.");

            // Usuario-caja: un usuario con asignaciones SOLO puede abrir las cajas a las
            // que esté autorizado.
            if (idCaja.HasValue
                && DebeAplicarFiltroCajasUsuario(idCajero)
                && !UsuarioTieneAccesoCaja(idCajero, idCaja.Value))
                throw new InvalidOperationException(
                    "No tiene autorización para operar la caja seleccionada.\n" +
                    "Solicite permiso al administrador.");

            // Si la tabla tiene IdCaja, validar por tienda+caja; sino, comportamiento legacy (tienda sola).
            if (ValidarCajaAbierta(idTienda, tieneIdCaja ? idCaja : null))
                throw new InvalidOperationException(
                    "La caja ya se encuentra ABIERTA.\n" +
                    "Debe realizar el Corte Z antes de abrir una nueva caja.");

            // ── Corte preliminar del turno ANTERIOR sin arquear ──────────
            // Hay que conciliarlo (arqueo) antes de abrir la caja nueva.
            if (CajaCierreAutomaticoService.ExisteCortePendienteArqueo(
                    idTienda, idCaja, out int idCortePendiente, out string folioPendiente))
            {
                // The dialog is modal; anything but OK aborts the opening before anything is
                // written.
                using var frmArqueo = new FrmArqueoCierrePreliminar(idCortePendiente, folioPendiente);
                if (frmArqueo.ShowDialog() != DialogResult.OK)
                    throw new InvalidOperationException(
                        "Existe un corte preliminar pendiente de arqueo.\n" +
                        "Debe conciliarlo antes de abrir una nueva caja.");
            }

            bool tieneFechaReal = ColumnaExiste("CorteCaja", "FechaAperturaReal");
            string extraCol   = tieneFechaReal ? ", FechaAperturaReal" : "";
            string extraParam = tieneFechaReal ? ", @FechaHoraReal"    : "";

            // Forma concreta de pago del fondo (snapshot). Sin la columna no se toca.
            bool tieneFpFondo = ColumnaExiste("CorteCaja", "IdFormaPagoFondo");
            string extraFp = tieneFpFondo ? ", IdFormaPagoFondo" : "";
            string extraFpP = tieneFpFondo ? ", @IdFormaPagoFondo" : "";

            // Puntos de corte al ABRIR: último IdVentaAlAbrir e
            // IdFacturaAlAbrir/IdMovInvAlAbrir/IdPedidoAlAbrir/IdCotizacionAlAbrir.
            bool tieneCortesInicio = ColumnaExiste("CorteCaja", "IdVentaAlAbrir");
            string extraCorte   = tieneCortesInicio ? ", IdVentaAlAbrir" : "";
            string extraCorteP  = tieneCortesInicio ? ", @IdVentaAlAbrir" : "";
            bool tieneCortesAlm = ColumnaExiste("CorteCaja", "IdPedidoAlAbrir");
            string extraCorteA  = tieneCortesAlm
                ? ", IdFacturaAlAbrir, IdMovInvAlAbrir, IdPedidoAlAbrir, IdCotizacionAlAbrir"
                : "";
            string extraCorteAP = tieneCortesAlm
                ? ", @IdFacturaAlAbrir, @IdMovInvAlAbrir, @IdPedidoAlAbrir, @IdCotizacionAlAbrir"
                : "";

            // Both variants write HoraInicio and HoraFin with the same opening time; the statement
            // names only columns that exist.
            string sql = tieneIdCaja
                ? $@"
                INSERT INTO CorteCaja
                    (Folio, Fecha, HoraInicio, HoraFin, IdTienda, IdCaja, IdCajero, FondoInicial, Estatus{extraCol}{extraFp}{extraCorte}{extraCorteA})
                VALUES
                    (@Folio, @FechaOperacion, @HoraOperacion,
                     @HoraOperacion, @IdTienda, @IdCaja, @IdCajero, @FondoInicial, 'Abierta'{extraParam}{extraFpP}{extraCorteP}{extraCorteAP})"
                : $@"
                INSERT INTO CorteCaja
                    (Folio, Fecha, HoraInicio, HoraFin, IdTienda, IdCajero, FondoInicial, Estatus{extraCol}{extraFp}{extraCorte}{extraCorteA})
                VALUES
                    (@Folio, @FechaOperacion, @HoraOperacion,
                     @HoraOperacion, @IdTienda, @IdCajero, @FondoInicial, 'Abierta'{extraParam}{extraFpP}{extraCorteP}{extraCorteAP})";

            using var conn = SqlConnectionFactory.OpenNew();
            // Transacción Serializable: el folio se calcula bajo candado UPDLOCK/HOLDLOCK
            // y la hora de apertura se toma del servidor dentro de la transacción.
            DateTime ahora;
            string folio;
            // Disposing this restores the connection's isolation level, which Serializable would
            // otherwise leave pooled on the connection.
            using (var conexionOpts = IxriZo.Helpers.SqlConnectionFactory.RestablecerAislamientoAlSalir(conn))
            using (var trx = conn.BeginTransaction(IsolationLevel.Serializable))
            {
                // The server clock is used, not the terminal's, so date, time and folio agree
                // across terminals.
                ahora = Configuracion.HorarioSistema.AhoraServidor(conn, trx);
                try
                {
                    // UPDLOCK, HOLDLOCK keeps the range locked until commit, so two terminals
                    // cannot get the same next number. The last six characters are parsed;
                    // non-numeric ones are ignored by TRY_CONVERT. Example: max CC-2-1-000041
                    // gives 42.
                    string sqlFolio = tieneIdCaja
                        ? "SELECT ISNULL(MAX(TRY_CONVERT(int, RIGHT(Folio,6))),0) + 1 FROM CorteCaja WITH (UPDLOCK, HOLDLOCK) WHERE IdTienda = @tFolio AND ISNULL(IdCaja,0) = @cFolio AND Folio LIKE 'CC-%'"
                        : "SELECT ISNULL(MAX(TRY_CONVERT(int, RIGHT(Folio,6))),0) + 1 FROM CorteCaja WITH (UPDLOCK, HOLDLOCK) WHERE IdTienda = @tFolio AND Folio LIKE 'CC-%'";
                    // A null register counts as 0, matching ISNULL(IdCaja,0) in the folio query.
                    int cajaParaFolio = tieneIdCaja && idCaja.HasValue ? idCaja.Value : 0;
                    using var cmdF = new SqlCommand(sqlFolio, conn, trx);
                    cmdF.Parameters.AddWithValue("@tFolio", idTienda);
                    if (tieneIdCaja) cmdF.Parameters.AddWithValue("@cFolio", cajaParaFolio);
                    // Example with store 2, register 1 and next number 42: "CC-2-1-000042"; in
                    // legacy form, "CC-2-000042".
                    int siguiente = Convert.ToInt32(cmdF.ExecuteScalar() ?? 1);

                    // Folio: CC-{tienda}-{caja}-000001 si la tabla tiene IdCaja; CC-{tienda}-000001 en legacy.
                    folio = tieneIdCaja
                        ? $"CC-{idTienda}-{cajaParaFolio}-{siguiente.ToString().PadLeft(6, '0')}"
                        : $"CC-{idTienda}-{siguiente.ToString().PadLeft(6, '0')}";

                    using var cmd = new SqlCommand(sql, conn, trx);
                    cmd.Parameters.AddWithValue("@Folio",          folio);
                    cmd.Parameters.AddWithValue("@FechaOperacion", ahora.Date);
                    cmd.Parameters.AddWithValue("@HoraOperacion",  ahora.TimeOfDay);
                    if (tieneFechaReal) cmd.Parameters.AddWithValue("@FechaHoraReal", ahora);
                    cmd.Parameters.AddWithValue("@IdTienda",       idTienda);
                    if (tieneIdCaja) cmd.Parameters.AddWithValue("@IdCaja", idCaja.HasValue ? (object)idCaja.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@IdCajero",       idCajero);
                    cmd.Parameters.AddWithValue("@FondoInicial",   fondoInicial);
                    if (tieneFpFondo) cmd.Parameters.AddWithValue("@IdFormaPagoFondo", idFormaPagoFondo.HasValue ? (object)idFormaPagoFondo.Value : DBNull.Value);
                    // The current maximum ids are read inside the same transaction, marking where
                    // this shift's records begin.
                    if (tieneCortesInicio) cmd.Parameters.AddWithValue("@IdVentaAlAbrir", MaxIdVentaActual(conn, trx));
                    if (tieneCortesAlm)
                    {
                        (string Tabla, string Campo, string, string) mov = EsquemaMovimientoAlmacen(conn, trx);
                        cmd.Parameters.AddWithValue("@IdFacturaAlAbrir", MaxIdActual(conn, trx, "Facturas", "IdFactura"));
                        cmd.Parameters.AddWithValue("@IdMovInvAlAbrir",
                            mov.Tabla.Length == 0 ? 0L : MaxIdActual(conn, trx, mov.Tabla, mov.Campo));
                        cmd.Parameters.AddWithValue("@IdPedidoAlAbrir", MaxIdActual(conn, trx, "Pedidos", "IdPedido"));
                        cmd.Parameters.AddWithValue("@IdCotizacionAlAbrir", MaxIdActual(conn, trx, "Cotizaciones", "IdCotizacion"));
                    }

                    cmd.ExecuteNonQuery();
                    trx.Commit();
                }
                catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
                {
                    trx.Rollback();
                    throw new InvalidOperationException(
                        "La caja ya se encuentra ABIERTA.\n" +
                        "Otra terminal abrió esta caja al mismo tiempo.\n" +
                        "Debe realizar el Corte Z antes de abrir una nueva caja.");
                }
                catch
                {
                    trx.Rollback();
                    throw;
                }
            }

            // Actualizar IdCaja en la sesión activa tras apertura exitosa
            if (idCaja.HasValue && Program.UsuarioActual != null)
            {
                // Session state is updated only after commit, so a failed opening leaves it
                // untouched.
                Program.UsuarioActual.IdCaja = idCaja.Value;
                Program.UsuarioActual.NombreCaja = CatalogoCajas.Buscar(conn, null, idCaja.Value, out _)?.Nombre ?? string.Empty;
            }
            // Fondo inicial como movimiento en Pagos.
            EspejarFondoInicialEnPagos(idTienda, idCaja, idCajero, fondoInicial, idFormaPagoFondo, ahora);
            // Marca la caja como abierta en la sesión.
            Program.CajaAbierta = true;
            return folio;
        }

        /// <summary>
        /// Inserta el fondo inicial como movimiento de caja en Pagos (tipo con
        /// EsFondoInicial) dentro de una transacción. Una falla se registra en el
        /// log y no interrumpe la apertura.
        /// </summary>
        private static void EspejarFondoInicialEnPagos(int idTienda, int? idCaja,
            int idCajero, decimal fondoInicial, int? idFormaPagoFondo, DateTime fechaOperacion)
        {
            // Nothing is mirrored for a zero or negative float, or when no payment form was
            // chosen.
            if (fondoInicial <= 0 || !idFormaPagoFondo.HasValue) return;
            try
            {
                using var conn = SqlConnectionFactory.OpenNew();
                using var trx = conn.BeginTransaction();
                try
                {
                    // La apertura acaba de hacer commit: CorteCaja['Abierta']
                    // es el corte que recibe el fondo.
                    int? idCorteAbierto = ObtenerIdCorteCajaActualEnTrx(conn, trx, idTienda, idCaja);
                    int? idTipoFondo = TiposMovimientoCajaRepo.FondoInicial(conn, trx);
                    if (!idTipoFondo.HasValue)
                    {
                        // El catálogo no tiene tipo con EsFondoInicial: el espejo no
                        // tiene a dónde ir.
                        AppLogger.Debug("[CajaService.EspejarFondoInicial] el catálogo no tiene tipo con EsFondoInicial: no se espeja.");
                        // Nothing was written yet; the rollback just closes the transaction before
                        // returning.
                        trx.Rollback();
                        return;
                    }
                    EspejarEnPagos(conn, trx, "Incremento", fondoInicial,
                        "Fondo inicial de caja", idFormaPagoFondo,
                        idCajero, fechaOperacion, idCorteAbierto, idCaja, idTienda,
                        idCorteAbierto, "AperturaCaja", 0, idTipoFondo);
                    trx.Commit();
                }
                catch
                {
                    // A failing rollback must not hide the original error, which the outer catch
                    // logs.
                    try { trx.Rollback(); } catch { }
                    throw;
                }
            }
            catch (Exception ex)
            {
                // La caja se abrió sin su fondo en Pagos.
                AppLogger.Warn($"[CajaService.EspejarFondoInicial] no se pudo espejar el fondo de {fondoInicial:C2}: {ex.Message}");
            }
        }
    }
}
