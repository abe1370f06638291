using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Clientes;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Proveedores;

namespace IxriZo.Mantenimiento
{
    /// <summary>
    /// Cuenta, respalda y ejecuta el plan de depuración (reinicio o cierre por fecha).
    /// Las variantes <c>...EnTx</c> corren sobre la transacción que abre y confirma el
    /// que las llama; las públicas abren la suya.
    /// </summary>
    public sealed class DepuracionService
    {
        public const string ParamFecha = "@corte";

        /// <summary>
        /// The concept lists are shared by NetosTercero and RecalcularSaldosTercero. Both have to
        /// classify concepts identically, or the opening entry and the recalculated balance will
        /// disagree. A concept in neither list counts as 0.
        /// </summary>
        private static readonly string[] ConceptosCargo =
        {
            "SaldoInicial", "Compra",
            "OtrosCargos", "NotaDebito",
            "CancelacionPago",        // la cancelación de un pago le devuelve la deuda al cliente
            "CancelacionDevolucion",  // ídem de una devolución
            "SaldoFavorEnviado",      // saldo a favor que se SUMA a la deuda del tercero
            "CancelacionNotaCredito", // cancelar una nota de crédito le devuelve la deuda
            "Venta",  // venta a crédito vía CXC: es un cargo
        };

        /// <summary>
        /// Entries here subtract from the balance. A concept must not appear in both lists, because
        /// the first matching CASE branch wins and the charge list is checked first.
        /// </summary>
        private static readonly string[] ConceptosAbono =
        {
            "Pago",
            "ComplementoPago", "NotaCredito",
            "Bonificacion", "OtrosAbonos",
            "Descuento",
            "CancelacionCompra", // cancelar una compra le devuelve la deuda al proveedor
            "DevolucionMercancia",
            "SaldoFavorRecibido", // saldo a favor del tercero: se RESTA a la deuda
            "Devolucion",   // devolución de efectivo: sale dinero, baja la deuda
        };

        // ------------------------------------------------------------
        // Conteos (para la ventana de confirmación)
        // ------------------------------------------------------------
        public List<ConteoTabla> ContarAfectados(ModoDepuracion modo, DateTime? corte,
            IEnumerable<string> modulos)
        {
            var salida = new List<ConteoTabla>();
            using var cnn = SqlConnectionFactory.OpenNew(
                nameof(ContarAfectados), "Mantenimiento/DepuracionService.cs");

            // The existence filter uses the same open connection as the counts below.
            foreach (var paso in DepuracionCatalogo.ConstruirPlan(modo, modulos, ParamFecha,
                         t => TablaExiste(cnn, t)))
            {
                var conteo = new ConteoTabla { Tabla = paso.Tabla };
                try
                {
                    if (!TablaExiste(cnn, paso.Tabla))
                    {
                        conteo.Existe = false;
                        conteo.Filas = 0;
                        salida.Add(conteo);
                        continue;
                    }
                    conteo.Existe = true;

                    // Si la columna con que se acota no existe, el borrado de verdad la
                    // OMITE (ColumnaFaltante), así que el COUNT no diría lo que se borra.
                    // -1 = "no pude contar".
                    if (ColumnaFaltante(cnn, null, paso) != null)
                    {
                        // The DELETE skips this step, so showing a count would promise a deletion
                        // that will not happen.
                        conteo.Filas = -1;
                        salida.Add(conteo);
                        continue;
                    }

                    using var cmd = new SqlCommand(
                        $"SELECT COUNT_BIG(*) FROM dbo.[{paso.Tabla}] WHERE {paso.Where}", cnn)
                    { CommandTimeout = 120 };
                    // The date parameter is only added for a close by date. In Reiniciar mode the
                    // plan's WHERE is expected not to reference it.
                    if (modo == ModoDepuracion.CierrePorFecha && corte.HasValue)
                        cmd.Parameters.AddWithValue(ParamFecha, corte.Value.Date);

                    var r = cmd.ExecuteScalar();
                    // The count uses COUNT_BIG, so Filas is a long. 0 means nothing to delete. -1
                    // is kept separate for "could not count".
                    conteo.Filas = r == null || r == DBNull.Value ? 0 : Convert.ToInt64(r);
                }
                catch (Exception ex)
                {
                    // El conteo NO debe tumbar la vista — pero NO puede decir "0" (parece "no
                    // hay nada") cuando no pudo contar. -1 = NO SE SABE.
                    AppLogger.Debug($"[Depuracion] conteo {paso.Tabla}: {ex.Message}");
                    conteo.Filas = -1;
                }

                salida.Add(conteo);
            }
            return salida;
        }

        // ------------------------------------------------------------
        // Motor y respaldo
        // ------------------------------------------------------------

        /// <summary>El motor de <b>esta</b> base, o <see cref="MotorBaseDepuracion.NoSeSabe"/> si la pregunta misma falló.</summary>
        /// <param name="detalle">Por qué no se supo — para que la ventana pueda decirlo en vez de bloquear en silencio.</param>
        public MotorBaseDepuracion DetectarMotor(out string detalle)
        {
            detalle = null;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(DetectarMotor), "Mantenimiento/DepuracionService.cs");
                using var cmd = new SqlCommand(
                    "SELECT CAST(SERVERPROPERTY('EngineEdition') AS INT)", cnn);
                var v = cmd.ExecuteScalar();
                // A NULL or empty result becomes a null edition, which DeEdicion is expected to
                // map to NoSeSabe.
                var edicion = v == null || v == DBNull.Value ? (int?)null : Convert.ToInt32(v);
                var motor = RespaldoDepuracion.DeEdicion(edicion);
                if (motor == MotorBaseDepuracion.NoSeSabe)
                    detalle = "el servidor contestó la edición "
                              + (edicion?.ToString() ?? "vacía") + ", que este programa no reconoce";
                return motor;
            }
            catch (Exception ex)
            {
                detalle = ex.Message;
                AppLogger.Warn("[Depuracion] No se pudo preguntar el motor de la base: " + ex.Message);
                return MotorBaseDepuracion.NoSeSabe;
            }
        }

        /// <summary>
        /// Respalda ANTES de borrar. En local/RDS es <c>BACKUP DATABASE</c> a un .bak; en
        /// Azure SQL Database NO se puede hacer eso (no hay sistema de archivos), así que se
        /// hace una copia puntual de la base.
        /// </summary>
        /// <param name="motor">De <see cref="DetectarMotor"/>, que el llamador pregunta antes de pedir confirmación. Pasarlo evita contestarle dos veces.</param>
        /// <returns><c>true</c> si hay respaldo — la depuración no corre si es <c>false</c>.</returns>
        public bool Respaldar(MotorBaseDepuracion motor, out string ruta, out string mensaje)
        {
            ruta = "";
            mensaje = "";

            // Lo que no se puede saber se dice y se bloquea: sin respaldo no se borra.
            if (motor == MotorBaseDepuracion.NoSeSabe)
            {
                mensaje = RespaldoDepuracion.MensajeNoSeSabe(null);
                return false;
            }

            try
            {
                if (motor == MotorBaseDepuracion.Azure)
                    return RespaldarAzureCopia(out ruta, out mensaje);

                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(Respaldar), "Mantenimiento/DepuracionService.cs");
                var bd = cnn.Database;

                string carpeta;
                using (var cmdRuta = new SqlCommand(
                           "SELECT CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS NVARCHAR(500))", cnn))
                {
                    var rv = cmdRuta.ExecuteScalar();
                    carpeta = rv == null || rv == DBNull.Value ? "" : rv.ToString() ?? "";
                }
                // An empty default-backup path on the server falls back to a fixed folder. That
                // folder has to exist on the SQL Server machine, not on the client.
                if (string.IsNullOrWhiteSpace(carpeta))
                    carpeta = @"C:\IxriZo\Respaldos\";

                // Server-independent local time, second precision. WITH INIT overwrites a file of
                // the same name.
                var marca = HorarioSistema.Ahora().ToString("yyyyMMdd_HHmmss");
                var archivo = System.IO.Path.Combine(carpeta, $"{bd}_predepuracion_{marca}.bak");

                using (var cmdBak = new SqlCommand(
                    "BACKUP DATABASE @db TO DISK = @ruta WITH INIT, NAME = N'Pre-depuración IxriZo'", cnn)
                {
                    CommandTimeout = 0 // un respaldo grande no cabe en los 30 s por defecto
                })
                {
                    cmdBak.Parameters.AddWithValue("@db", bd);
                    cmdBak.Parameters.AddWithValue("@ruta", archivo);
                    cmdBak.ExecuteNonQuery();
                }
                ruta = archivo;
                mensaje = "Respaldo generado correctamente.";
                return true;
            }
            catch (Exception ex)
            {
                // Respaldo falla → NO borrar
                mensaje = "No se pudo generar el respaldo: " + ex.Message;
                AppLogger.Warn("[Depuracion] Respaldar: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Azure SQL Database no expone BACKUP a archivo. Crea una copia puntual de la base
        /// (<c>CREATE DATABASE ... AS COPY OF</c>) en el mismo servidor y espera a que quede
        /// ONLINE.
        /// </summary>
        /// <remarks>El login de la app debe tener rol <c>dbmanager</c> en master. Si no,
        /// el <c>CREATE DATABASE</c> falla y NO se borra nada.</remarks>
        private bool RespaldarAzureCopia(out string ruta, out string mensaje)
        {
            ruta = "";
            mensaje = "";

            string origen;
            using (var cnn = SqlConnectionFactory.OpenNew(
                       nameof(RespaldarAzureCopia), "Mantenimiento/DepuracionService.cs"))
                origen = cnn.Database;

            var marca = HorarioSistema.Ahora().ToString("yyyyMMdd_HHmmss");
            // The timestamp reaches seconds, so two copies made in the same second would collide
            // on the name. The name stays within Azure's 128-character limit for normal source
            // names.
            var copia = $"{origen}_predep_{marca}";   // corto: el límite de nombre en Azure es 128

            // CREATE DATABASE ... AS COPY OF has to be issued from master, so the catalog is
            // switched on a copy of the app's connection string.
            var csMaster = new SqlConnectionStringBuilder(AppConfig.GetConnectionString())
                { InitialCatalog = "master" }.ConnectionString;

            try
            {
                using (var cnn = new SqlConnection(csMaster))
                {
                    cnn.Open();
                    using (var cmd = new SqlCommand(
                               $"CREATE DATABASE [{copia.Replace("]", "]]")}] AS COPY OF [{origen.Replace("]", "]]")}]", cnn)
                    { CommandTimeout = 0 })
                        cmd.ExecuteNonQuery();

                    // La copia se materializa en segundo plano; 75 intentos × 4 s le dan
                    // ~5 min. Si no termina en ese lapso, el resultado se reporta como
                    // ambiguo en vez de afirmar que ya está.
                    for (var i = 0; i < 75; i++)
                    {
                        System.Threading.Thread.Sleep(4000);
                        using var cmdEstado = new SqlCommand(
                            "SELECT state_desc FROM sys.databases WHERE name = @n", cnn);
                        cmdEstado.Parameters.AddWithValue("@n", copia);
                        // While the copy is still being created the state is not ONLINE, or there
                        // is no row yet. Either way the loop keeps waiting.
                        var estado = cmdEstado.ExecuteScalar()?.ToString() ?? "";
                        if (string.Equals(estado, "ONLINE", StringComparison.OrdinalIgnoreCase))
                        {
                            // This prefix tells an Azure copy apart from a .bak path in
                            // RutaRespaldo.
                            ruta = "AzureCopy:" + copia;   // marcador; no es una ruta de archivo
                            mensaje = "Copia de base creada en Azure: " + copia;
                            return true;
                        }
                    }

                    // Returning false blocks the purge, even though the copy may finish later on
                    // the server.
                    mensaje = $"La copia '{copia}' se inició pero no confirmó ONLINE a tiempo. Verifíquela en el portal antes de reiniciar.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                mensaje = "No se pudo crear la copia de base en Azure (¿el login tiene rol dbmanager en master?): " + ex.Message;
                AppLogger.Warn("[Depuracion] copia Azure: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// La hora UTC del <b>SERVIDOR</b> (<c>SYSUTCDATETIME()</c>, ISO 8601); si no
        /// contesta, la UTC local.
        /// </summary>
        public string HoraServidorUtc()
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(HoraServidorUtc), "Mantenimiento/DepuracionService.cs");
                using var cmd = new SqlCommand("SELECT CONVERT(NVARCHAR(30), SYSUTCDATETIME(), 126)", cnn);
                // Format 126 is ISO 8601. A null scalar falls back to the client's UTC clock in
                // round-trip format.
                return cmd.ExecuteScalar()?.ToString() ?? DateTime.UtcNow.ToString("o");
            }
            catch
            {
                return DateTime.UtcNow.ToString("o");
            }
        }

        // ------------------------------------------------------------
        // Registro del cierre (CierresDepuracion)
        // ------------------------------------------------------------
        public void AsegurarTablaRegistro()
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(AsegurarTablaRegistro), "Mantenimiento/DepuracionService.cs");
            using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.CierresDepuracion', N'U') IS NULL
CREATE TABLE dbo.CierresDepuracion (
    IdCierre     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Fecha        DATETIME          NOT NULL DEFAULT GETDATE(),
    Modo         NVARCHAR(20)      NOT NULL,
    FechaCorte   DATE              NULL,
    Modulos      NVARCHAR(400)     NULL,
    RutaRespaldo NVARCHAR(500)     NULL,
    Conteos      NVARCHAR(MAX)     NULL,
    Ejecutado    BIT               NOT NULL DEFAULT 0,
    IdUsuario    INT               NULL,
    Usuario      NVARCHAR(120)     NULL
);", cnn);
            cmd.ExecuteNonQuery();
        }

        public int Registrar(ModoDepuracion modo, DateTime? corte, string modulosCsv,
            string rutaRespaldo, string conteosJson, bool ejecutado)
        {
            // The table is created on first use, on its own connection, before the insert.
            AsegurarTablaRegistro();
            using var cnn = SqlConnectionFactory.OpenNew(nameof(Registrar), "Mantenimiento/DepuracionService.cs");
            using var cmd = new SqlCommand(@"
INSERT INTO dbo.CierresDepuracion (Modo, FechaCorte, Modulos, RutaRespaldo, Conteos, Ejecutado, IdUsuario, Usuario)
OUTPUT INSERTED.IdCierre
VALUES (@modo, @corte, @mod, @ruta, @conteos, @ejec, @idu, @usr);", cnn);
            cmd.Parameters.AddWithValue("@modo", modo.ToString());
            // The parameter name must be "@corte", the same as in the VALUES list. A cut-off date
            // is only stored for a close by date, otherwise NULL.
            cmd.Parameters.AddWithValue(ParamFecha,
                modo == ModoDepuracion.CierrePorFecha && corte.HasValue ? (object)corte.Value.Date : DBNull.Value);
            cmd.Parameters.AddWithValue("@mod", (object)modulosCsv ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ruta", (object)rutaRespaldo ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@conteos", (object)conteosJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ejec", ejecutado);
            // With no logged-in user, both user columns are stored as NULL.
            cmd.Parameters.AddWithValue("@idu", Program.UsuarioActual?.IdUsuario ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@usr", Program.UsuarioActual?.NombreCompleto ?? Program.UsuarioActual?.Usuario ?? (object)DBNull.Value);
            var r = cmd.ExecuteScalar();
            // 0 means no id came back.
            return r == null || r == DBNull.Value ? 0 : Convert.ToInt32(r);
        }

        // ============================================================
        // MODO 1 — REINICIAR OPERACIÓN (borra TODO lo transaccional, sin preservar nada)
        // ============================================================
        public ResultadoEjecucion EjecutarReinicio(IEnumerable<string> modulos)
        {
            var res = new ResultadoEjecucion();
            // The plan is built without an existence filter. Missing tables are skipped later,
            // inside the transaction.
            var plan = DepuracionCatalogo.ConstruirPlan(ModoDepuracion.Reiniciar, modulos, ParamFecha);
            // An empty plan returns with Ok still false, without opening a connection.
            if (plan.Count == 0)
            {
                res.Mensaje = "No hay módulos seleccionados.";
                return res;
            }

            using var cnn = SqlConnectionFactory.OpenNew(nameof(EjecutarReinicio), "Mantenimiento/DepuracionService.cs");
            using var tx = cnn.BeginTransaction();
            try
            {
                var n = ReiniciarEnTx(cnn, tx, modulos, plan, res);
                // Commit only happens after ReiniciarEnTx fully returns. Any exception goes to the
                // rollback below.
                tx.Commit();
                res.Ok = true;
                res.Mensaje = $"Reinicio completado: {res.Borrados.Values.Sum():N0} registros borrados en {n} tablas. Catálogos intactos."
                    + (res.Desligados > 0
                        ? $" {res.Desligados:N0} registros se CONSERVARON sin su documento (asientos de cuentas por cobrar, cargos con terminal): no se borraron, solo perdieron la liga."
                        : "")
                    + (res.Omitidos.Count > 0
                        ? $" NO se vaciaron {res.Omitidos.Count:N0} tablas porque a esta base le falta la columna que dice qué conservar: {string.Join(", ", res.Omitidos)}."
                        : "");
            }
            catch (Exception ex)
            {
                // A failed rollback is only logged, so the original error message is kept.
                try { tx.Rollback(); } catch (Exception ex2) { AppLogger.Debug("[Depuracion] rollback: " + ex2.Message); }
                res.Ok = false;
                res.Mensaje = "ERROR — se hizo ROLLBACK, NO se borró nada:\n" + ex.Message;
                AppLogger.Error("[Depuracion] EjecutarReinicio", ex);
            }
            return res;
        }

        // ============================================================
        // El BORRADO REAL del reinicio, con la transacción PRESTADA — NO la
        // abre ni la cierra. Commit, Rollback y Dispose son del que la abrió.
        // ============================================================

        /// <summary>
        /// Vacía las tablas del plan de reinicio de los módulos pedidos <b>sobre la
        /// transacción que recibe</b>. Devuelve cuántas tablas se vaciaron.
        /// </summary>
        internal static int ReiniciarEnTx(SqlConnection cnn, SqlTransaction tx,
            IEnumerable<string> modulos, IReadOnlyList<PasoBorrado> plan, ResultadoEjecucion res)
        {
            var aBorrar = new List<PasoBorrado>();
            foreach (var paso in plan)
            {
                if (!TablaExisteTx(cnn, tx, paso.Tabla)) continue;
                // The column is checked inside the transaction, so it sees uncommitted schema
                // changes the caller may have made earlier.
                var faltante = ColumnaFaltante(cnn, tx, paso);
                if (faltante != null)
                {
                    // NO se asume "conservar todo": se OMITE el paso Y se avisa.
                    res.Omitidos.Add($"{paso.Tabla} (falta {faltante})");
                    continue;
                }
                aBorrar.Add(paso);
            }

            // Only tables that pass both checks count toward "vaciadas" and get their constraints
            // toggled.
            var vaciadas = aBorrar.Select(p => p.Tabla).ToList();

            // Referencia ENTRANTE de alguien que NO se vacía — la de entre vaciadas no
            // cuenta. Si no se apagan, el DELETE revienta a media transacción.
            var conservadoras = TablasQueReferencian(cnn, tx, vaciadas);
            // The tables being emptied and the tables outside the plan that point into them are
            // both switched to NOCHECK. Without the second set, a DELETE of a referenced row would
            // fail partway through the transaction.
            foreach (var nombre in vaciadas.Concat(conservadoras))
                ExecTx(cnn, tx, $"ALTER TABLE dbo.[{nombre}] NOCHECK CONSTRAINT ALL;");

            foreach (var paso in aBorrar)
            {
                // No parameters are added in this mode, so the step's WHERE must not use @corte.
                using var cmd = new SqlCommand($"DELETE FROM dbo.[{paso.Tabla}] WHERE {paso.Where}", cnn, tx) { CommandTimeout = 0 };
                // The indexer overwrites, so a table listed twice in the plan keeps only the last
                // count.
                res.Borrados[paso.Tabla] = cmd.ExecuteNonQuery();
            }

            // Y lo que esos DELETE dejaron colgado se desliga, SIN BORRARLO
            res.Desligados = DesligarHuerfanos(cnn, tx, vaciadas);

            // WITH CHECK re-validates every existing row, not only new ones. This is why orphans
            // are unlinked before this step: a dangling key left behind would make this ALTER fail
            // and roll everything back.
            foreach (var nombre in vaciadas.Concat(conservadoras))
                ExecTx(cnn, tx, $"ALTER TABLE dbo.[{nombre}] WITH CHECK CHECK CONSTRAINT ALL;");

            // This runs after the constraints are back on. It zeroes balances, stock and points
            // only for the selected modules, and only where the column exists.
            ResetEstadoDerivado(cnn, tx, modulos);
            return vaciadas.Count;
        }

        // ============================================================
        // MODO 2 — CIERRE / DEPURACIÓN POR FECHA
        // ============================================================
        public ResultadoEjecucion EjecutarCierrePorFecha(DateTime corte, IEnumerable<string> modulos)
        {
            var res = new ResultadoEjecucion();
            using var cnn = SqlConnectionFactory.OpenNew(nameof(EjecutarCierrePorFecha), "Mantenimiento/DepuracionService.cs");
            using var tx = cnn.BeginTransaction();
            try
            {
                CerrarPorFechaEnTx(cnn, tx, corte, modulos, res);
                tx.Commit();
                res.Ok = true;
                res.Mensaje = $"Cierre por fecha completado: {res.Borrados.Values.Sum():N0} registros borrados; saldos preservados y reconciliados."
                    + (res.Desligados > 0
                        ? $" {res.Desligados:N0} registros se CONSERVARON sin su documento (asientos de cuentas por cobrar, cargos con terminal): no se borraron, solo perdieron la liga."
                        : "")
                    + (res.Omitidos.Count > 0
                        ? $" NO se depuraron {res.Omitidos.Count:N0} tablas porque a esta base le falta la columna con que se acotan: {string.Join(", ", res.Omitidos)}."
                        : "");
            }
            catch (Exception ex)
            {
                try { tx.Rollback(); } catch (Exception ex2) { AppLogger.Debug("[Depuracion] rollback: " + ex2.Message); }
                res.Ok = false;
                res.Mensaje = "ERROR — ROLLBACK, no se borró nada:\n" + ex.Message;
                AppLogger.Error("[Depuracion] EjecutarCierrePorFecha", ex);
            }
            return res;
        }

        // El cierre por fecha completo, con la transacción PRESTADA —NO la abre,
        // NO la cierra.
        //
        // <paramref name="plan"/> — null lo arma el catálogo con los módulos pedidos; el
        // llamador puede pasar uno propio.
        internal static void CerrarPorFechaEnTx(SqlConnection cnn, SqlTransaction tx,
            DateTime corte, IEnumerable<string> modulos, ResultadoEjecucion res,
            IReadOnlyList<PasoBorrado> plan = null)
        {
            // A null list of modules means no module is selected. Matching is case-insensitive, so
            // "CXC" and "cxc" are treated the same.
            var mod = new HashSet<string>(modulos ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var f = corte.Date;

            // Snapshot ANTES del borrado
            var sqlExist = SqlSnapshotExistencias(cnn, tx);
            // These snapshots are taken before anything changes, and step 6 compares against them.
            // Points are only captured when the column exists. An empty dictionary later means
            // "skip the points check".
            var exist0 = Snapshot(cnn, tx, sqlExist, 1);
            var cxc0   = Snapshot(cnn, tx, "SELECT IdCliente, 0, ISNULL(SaldoActual,0) FROM dbo.Clientes", 1);
            var cxp0   = Snapshot(cnn, tx, "SELECT IdProveedor, 0, ISNULL(SaldoActual,0) FROM dbo.Proveedores", 1);
            var pts0   = ColExisteTx(cnn, tx, "Clientes", "PuntosAcumulados")
                ? Snapshot(cnn, tx, "SELECT IdCliente, 0, ISNULL(PuntosAcumulados,0) FROM dbo.Clientes", 1)
                : new Dictionary<string, decimal>();

            // The plan is built after the snapshots and inside the same transaction, so the
            // table-existence checks see the same state the DELETEs will act on.
            plan ??= DepuracionCatalogo.ConstruirPlan(ModoDepuracion.CierrePorFecha, mod, ParamFecha, t => TablaExisteTx(cnn, tx, t));

            // Se omite (y se avisa) el paso cuya tabla no trae la columna con que se acota
            var aBorrar = new List<PasoBorrado>();
            foreach (var paso in plan)
            {
                if (!TablaExisteTx(cnn, tx, paso.Tabla)) continue;
                var faltante = ColumnaFaltante(cnn, tx, paso);
                if (faltante != null)
                {
                    res.Omitidos.Add($"{paso.Tabla} (falta {faltante})");
                    continue;
                }
                aBorrar.Add(paso);
            }

            // 0) PRE-VERIFICAR LA CONSISTENCIA DEL LIBRO. Antes de borrar y de re-derivar
            //    saldos desde el estado de cuenta, recalcular desde el libro y comparar
            //    contra el maestro: un saldo guardado que ya NO coincide con su propio
            //    historial haría fallar la reconciliación del final.
            var descuadreLibro = DescuadreDelLibro(cnn, tx, mod, sqlExist, exist0, cxc0, cxp0, pts0);
            if (descuadreLibro != null)
                throw new InvalidOperationException(
                    "No se puede cerrar: un saldo guardado no es el que dice su libro ("
                    + descuadreLibro.Replace(" -> ", " en la ficha; el libro dice ")
                    + "). El cierre arrastra lo que dice el libro. Recalcule primero: "
                    + "existencias en Verificación de artículos; saldos de clientes en "
                    + "Clientes → Verificación de saldo; de proveedores, desde sus "
                    + "movimientos. Nada se borró.");

            // 1) Capturar netos ANTES de borrar (apertura)
            var asientosCxc     = mod.Contains("cxc") ? NetosTercero(cnn, tx, f, "MovimientosClientes", "IdCliente") : null;
            var asientosCxp     = mod.Contains("cxp") ? NetosTercero(cnn, tx, f, "MovimientosProveedores", "IdProveedor") : null;
            var asientosInv     = mod.Contains("inventario") ? NetosInventario(cnn, tx, f) : null;
            var asientosPuntos  = mod.Contains("lealtad") ? NetosPuntos(cnn, tx, f) : null;

            // 2) Tablas fuera del plan con referencia ENTRANTE a las que se depuran: se
            //    apagan sus restricciones junto con las del plan
            var conservadoras = TablasQueReferencian(cnn, tx, aBorrar.Select(p => p.Tabla));
            foreach (var paso in aBorrar)
                ExecTx(cnn, tx, $"ALTER TABLE dbo.[{paso.Tabla}] NOCHECK CONSTRAINT ALL;");
            foreach (var c in conservadoras)
                ExecTx(cnn, tx, $"ALTER TABLE dbo.[{c}] NOCHECK CONSTRAINT ALL;");

            // 3) Borrar según fecha
            foreach (var paso in aBorrar)
            {
                using var del = new SqlCommand($"DELETE FROM dbo.[{paso.Tabla}] WHERE {paso.Where}", cnn, tx)
                { CommandTimeout = 0 };
                // The cut-off uses the date only. With a cut-off of 15/03, rows dated 14/03 23:59
                // go, and rows dated 15/03 00:00 stay, assuming the plan's WHERE uses "< @corte".
                del.Parameters.AddWithValue(ParamFecha, f);
                res.Borrados[paso.Tabla] = del.ExecuteNonQuery();
            }

            // Y lo que esos DELETE dejaron colgado se desliga, SIN BORRARLO
            res.Desligados = DesligarHuerfanos(cnn, tx, aBorrar.Select(p => p.Tabla));

            // 4) Asientos de apertura vía servicios canónicos
            if (asientosCxc != null) AperturaTercero(cnn, tx, f, "MovimientosClientes", esCliente: true, asientosCxc, res);
            if (asientosCxp != null) AperturaTercero(cnn, tx, f, "MovimientosProveedores", esCliente: false, asientosCxp, res);
            if (asientosInv != null) AperturaInventario(cnn, tx, f, asientosInv, res);
            if (asientosPuntos != null) AperturaPuntos(cnn, tx, f, asientosPuntos, res);

            foreach (var paso in aBorrar)
                ExecTx(cnn, tx, $"ALTER TABLE dbo.[{paso.Tabla}] WITH CHECK CHECK CONSTRAINT ALL;");
            foreach (var c in conservadoras)
                ExecTx(cnn, tx, $"ALTER TABLE dbo.[{c}] WITH CHECK CHECK CONSTRAINT ALL;");

            // 5) Reconciliar saldos / existencias / puntos desde el movimiento restante
            RecalcularDerivados(cnn, tx, mod);

            // 6) Verificación: los saldos post deben ser idénticos a los pre
            var mal = Descuadre(cnn, tx, sqlExist, exist0, cxc0, cxp0, pts0);
            if (mal != null)
                throw new InvalidOperationException("Reconciliación FALLÓ (un saldo cambiaría): " + mal + ". Se aborta para no corromper la contabilidad.");
        }

        // ------------------------------------------------------------
        // Re-derivar saldos / existencias / puntos desde el movimiento
        // restante.
        // ------------------------------------------------------------
        /// <summary>
        /// Re-deriva los maestros desde el libro — la MISMA rutina del cierre, aislada
        /// para poder correrla sobre una transacción ajena.
        /// </summary>
        internal static void RecalcularDerivadosEnTx(SqlConnection cnn, SqlTransaction tx,
            IEnumerable<string> modulos)
        {
            // Null modules would throw here, unlike CerrarPorFechaEnTx.
            RecalcularDerivados(cnn, tx,
                new HashSet<string>(modulos, StringComparer.OrdinalIgnoreCase));
        }

        private static void RecalcularDerivados(SqlConnection cnn, SqlTransaction tx, HashSet<string> mod)
        {
            if (mod.Contains("cxc"))       RecalcularSaldosTercero(cnn, tx, "MovimientosClientes", "IdCliente", "Clientes", "SaldoActual");
            if (mod.Contains("cxp"))       RecalcularSaldosTercero(cnn, tx, "MovimientosProveedores", "IdProveedor", "Proveedores", "SaldoActual");
            if (mod.Contains("inventario")) RecalcularExistencias(cnn, tx);
            if (mod.Contains("lealtad") && ColExisteTx(cnn, tx, "Clientes", "PuntosAcumulados")) RecalcularPuntos(cnn, tx);
        }

        /// <summary>
        /// Primer saldo que cambió, o null si quedaron idénticos.
        /// </summary>
        private static string Descuadre(SqlConnection cnn, SqlTransaction tx, string sqlExist,
            Dictionary<string, decimal> exAntes, Dictionary<string, decimal> cxcAntes,
            Dictionary<string, decimal> cxpAntes, Dictionary<string, decimal> ptsAntes)
        {
            var mal = Diferencia(exAntes, Snapshot(cnn, tx, sqlExist, 1), 0.001m, "existencia");
            if (mal == null)
            {
                mal = Diferencia(cxcAntes, Snapshot(cnn, tx, "SELECT IdCliente, 0, ISNULL(SaldoActual,0) FROM dbo.Clientes", 1), 0.01m, "saldo cliente");
                if (mal == null)
                {
                    mal = Diferencia(cxpAntes, Snapshot(cnn, tx, "SELECT IdProveedor, 0, ISNULL(SaldoActual,0) FROM dbo.Proveedores", 1), 0.01m, "saldo proveedor");
                    // The points check only runs when the before snapshot had rows.
                    if (mal == null && ptsAntes.Count > 0)
                        mal = Diferencia(ptsAntes, Snapshot(cnn, tx, "SELECT IdCliente, 0, ISNULL(PuntosAcumulados,0) FROM dbo.Clientes", 1), 0.001m, "puntos");
                }
            }
            return mal;
        }

        /// <summary>
        /// Re-deriva los maestros desde el libro y dice cuál cambió, <b>sin dejar nada
        /// aplicado</b>: corre dentro de un savepoint que se revierte en el acto.
        /// </summary>
        internal static string DescuadreDelLibro(SqlConnection cnn, SqlTransaction tx,
            HashSet<string> mod, string sqlExist, Dictionary<string, decimal> exAntes,
            Dictionary<string, decimal> cxcAntes, Dictionary<string, decimal> cxpAntes,
            Dictionary<string, decimal> ptsAntes)
        {
            // The recalculation below really writes to the master tables. The savepoint lets it be
            // compared and then undone. The finally block rolls back even if Descuadre throws, so
            // the outer transaction is never left holding recalculated values.
            ExecTx(cnn, tx, "SAVE TRANSACTION revision_libro;");
            try
            {
                RecalcularDerivados(cnn, tx, mod);
                return Descuadre(cnn, tx, sqlExist, exAntes, cxcAntes, cxpAntes, ptsAntes);
            }
            finally
            {
                ExecTx(cnn, tx, "ROLLBACK TRANSACTION revision_libro;");
            }
        }

        /// <summary>Netos por tercero SÓLO de movimientos ANTERIORES a la fecha de corte (los que se van a borrar).</summary>
        private static List<(int Id, decimal Neto)> NetosTercero(SqlConnection cnn, SqlTransaction tx, DateTime f, string tablaMov, string idCol)
        {
            // Without the movement table, null means "no opening entry", unlike an empty list,
            // which means "nothing to carry over".
            if (!TablaExisteTx(cnn, tx, tablaMov)) return null;
            // Databases without a Concepto column use TipoMovimiento with the same values.
            var colC = ColExisteTx(cnn, tx, tablaMov, "Concepto") ? "Concepto" : "TipoMovimiento";
            var sql = $@"
SELECT {idCol}, SUM(CASE
        WHEN {colC} IN ({EnLista(ConceptosCargo)}) THEN Monto
        WHEN {colC} IN ({EnLista(ConceptosAbono)}) THEN -Monto
        ELSE 0 END) AS Neto
FROM dbo.[{tablaMov}] WHERE Fecha < @f {(ColExisteTx(cnn, tx, tablaMov, "Activo") ? "AND ISNULL(Activo,1)=1" : "")}
GROUP BY {idCol} HAVING SUM(CASE
        WHEN {colC} IN ({EnLista(ConceptosCargo)}) THEN Monto
        WHEN {colC} IN ({EnLista(ConceptosAbono)}) THEN -Monto
        ELSE 0 END) <> 0";
            var lista = new List<(int, decimal)>();
            using (var cmd = new SqlCommand(sql, cnn, tx))
            {
                cmd.Parameters.AddWithValue("@f", f);
                using var r = cmd.ExecuteReader();
                while (r.Read()) lista.Add((Convert.ToInt32(r[0]), Convert.ToDecimal(r[1])));
            }
            return lista;
        }

        private static void AperturaTercero(SqlConnection cnn, SqlTransaction tx, DateTime f, string tablaMov,
            bool esCliente, List<(int Id, decimal Neto)> netos, ResultadoEjecucion res)
        {
            var n = 0;
            foreach (var (id, neto) in netos)
            {
                // A negative net is posted as an abono with its absolute value. For example, a net
                // of -150.00 becomes OtrosAbonos 150.00, which the recalculation turns back into
                // -150.00. A net of zero never gets here, because of the HAVING clause.
                var concepto = neto >= 0 ? "SaldoInicial" : "OtrosAbonos";
                var monto = Math.Abs(neto);
                if (esCliente)
                    MovimientosClientesService.RegistrarMovimiento(id, concepto, monto, null, null, null,
                        "CierreEnFecha", "Asiento de apertura (cierre por fecha)",
                        Program.UsuarioActual?.IdUsuario, tx);
                else
                    MovimientosProveedoresService.RegistrarMovimiento(id, concepto, monto, null, null,
                        "CierreEnFecha", "Asiento de apertura (cierre por fecha)",
                        Program.UsuarioActual?.IdUsuario, null, tx);
                n++;
            }
            // The key is wrapped in parentheses so it never collides with a real table name in
            // Borrados.
            res.Borrados[$"(apertura {tablaMov})"] = n;
        }

        /// <summary>Netos por artículo/almacén/talla SÓLO de movimientos ANTERIORES a la fecha de corte.</summary>
        private static List<(int IdArticulo, int IdAlmacen, int? IdTalla, decimal Neto)> NetosInventario(SqlConnection cnn, SqlTransaction tx, DateTime f)
        {
            // The size column is optional. Without it, talla comes back as NULL and grouping is by
            // item and warehouse only.
            if (!TablaExisteTx(cnn, tx, "movimientos_inventario")) return null;
            var conTalla = ColExisteTx(cnn, tx, "movimientos_inventario", "id_articulo_talla");
            var colTalla = conTalla ? "id_articulo_talla" : "CAST(NULL AS INT)";
            var sql = $@"
SELECT id_articulo, id_almacen, {colTalla} AS talla, SUM(CASE
        WHEN tipo_movimiento IN ('C','D','P','E','I') THEN cantidad
        WHEN tipo_movimiento IN ('V','T','F','S','M','W','X') THEN -cantidad
        ELSE 0 END) AS Neto
FROM dbo.movimientos_inventario WHERE fecha < @f
GROUP BY id_articulo, id_almacen{(conTalla ? ", id_articulo_talla" : "")} HAVING SUM(CASE
        WHEN tipo_movimiento IN ('C','D','P','E','I') THEN cantidad
        WHEN tipo_movimiento IN ('V','T','F','S','M','W','X') THEN -cantidad
        ELSE 0 END) <> 0";
            var lista = new List<(int, int, int?, decimal)>();
            using (var cmd = new SqlCommand(sql, cnn, tx))
            {
                cmd.Parameters.AddWithValue("@f", f);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    lista.Add((Convert.ToInt32(r[0]), Convert.ToInt32(r[1]),
                        r[2] == DBNull.Value ? (int?)null : Convert.ToInt32(r[2]),
                        Convert.ToDecimal(r[3])));
            }
            return lista;
        }

        private static void AperturaInventario(SqlConnection cnn, SqlTransaction tx, DateTime f,
            List<(int IdArticulo, int IdAlmacen, int? IdTalla, decimal Neto)> netos, ResultadoEjecucion res)
        {
            var conTalla = ColExisteTx(cnn, tx, "movimientos_inventario", "id_articulo_talla");
            var conOrigen = ColExisteTx(cnn, tx, "movimientos_inventario", "origen_documento");
            var conObs = ColExisteTx(cnn, tx, "movimientos_inventario", "observaciones");
            var columnas = (conTalla ? ", id_articulo_talla" : "") + (conOrigen ? ", origen_documento" : "") + (conObs ? ", observaciones" : "");
            // The value list must follow the same order as the optional columns in the column
            // list. Unused parameters such as @t and @obs are still passed and are simply ignored.
            var valores = (conTalla ? ", @t" : "") + (conOrigen ? ", N'SaldoInicial'" : "") + (conObs ? ", @obs" : "");
            var obs = $"Apertura por cierre y depuración al {f:dd/MM/yyyy}";
            var n = 0;
            foreach (var (art, alm, talla, cantidad) in netos)
            {
                // 'I' is in the inbound list, so the inserted quantity is added as-is. A negative
                // net is inserted with a negative cantidad and still adds up to the same stock.
                ExecTxP(cnn, tx,
                    "INSERT INTO dbo.movimientos_inventario (fecha, tipo_movimiento, id_articulo, id_almacen, cantidad, existencia_anterior, existencia_nueva" + columnas + ") VALUES (@f, 'I', @art, @alm, @c, 0, @c" + valores + ")",
                    ("@f", f), ("@art", art), ("@alm", alm), ("@c", cantidad),
                    ("@t", (object)talla ?? DBNull.Value), ("@obs", obs));
                n++;
            }
            res.Borrados["(apertura inventario)"] = n;
        }

        private static List<(int IdCliente, decimal Puntos)> NetosPuntos(SqlConnection cnn, SqlTransaction tx, DateTime f)
        {
            if (!TablaExisteTx(cnn, tx, "PuntosClientes")) return null;
            // The same Activo rule as RecalcularPuntos, so carried-over points match the
            // recalculated total.
            var activo = ColExisteTx(cnn, tx, "PuntosClientes", "Activo") ? "AND ISNULL(Activo,1)=1" : "";
            var sql = "SELECT IdCliente, SUM(Puntos) FROM dbo.PuntosClientes WHERE Fecha < @f " + activo + " GROUP BY IdCliente HAVING SUM(Puntos) <> 0";
            var lista = new List<(int, decimal)>();
            using (var cmd = new SqlCommand(sql, cnn, tx))
            {
                cmd.Parameters.AddWithValue("@f", f);
                using var r = cmd.ExecuteReader();
                while (r.Read()) lista.Add((Convert.ToInt32(r[0]), Convert.ToDecimal(r[1])));
            }
            return lista;
        }

        private static void AperturaPuntos(SqlConnection cnn, SqlTransaction tx, DateTime f,
            List<(int IdCliente, decimal Puntos)> netos, ResultadoEjecucion res)
        {
            var n = 0;
            foreach (var (id, pts) in netos)
            {
                // 'Ajuste' points are summed directly by RecalcularPuntos. A negative net
                // therefore carries over as a negative entry.
                ExecTxP(cnn, tx,
                    "INSERT INTO dbo.PuntosClientes (IdCliente, Fecha, Concepto, Puntos, PuntosAnterior, PuntosNuevo) VALUES (@id, @f, 'Ajuste', @p, 0, @p)",
                    ("@id", id), ("@f", f), ("@p", pts));
                n++;
            }
            res.Borrados["(apertura puntos)"] = n;
        }

        // ============================================================
        // Re-derivación por estado de cuenta
        // ============================================================
        private static void RecalcularSaldosTercero(SqlConnection cnn, SqlTransaction tx, string tablaMov,
            string idCol, string tablaMaestro, string colSaldo)
        {
            if (!TablaExisteTx(cnn, tx, tablaMov) || !ColExisteTx(cnn, tx, tablaMaestro, colSaldo)) return;
            var colC = ColExisteTx(cnn, tx, tablaMov, "Concepto") ? "Concepto" : "TipoMovimiento";
            var sub = ColExisteTx(cnn, tx, tablaMov, "Activo") ? "AND ISNULL(m.Activo,1)=1" : "";
            // The join assumes the master table's key column has the same name as the movement
            // table's id column, for example IdCliente on both.
            var on = idCol; // y la columna de ese tercero en el maestro tiene el mismo nombre
            // OUTER APPLY with ISNULL sets a third party with no remaining movements to 0 instead
            // of leaving the old balance.
            ExecTx(cnn, tx, $@"
UPDATE t SET t.{colSaldo} = ISNULL(x.Neto,0)
FROM dbo.[{tablaMaestro}] t
OUTER APPLY (SELECT SUM(CASE
        WHEN m.{colC} IN ({EnLista(ConceptosCargo)}) THEN m.Monto
        WHEN m.{colC} IN ({EnLista(ConceptosAbono)}) THEN -m.Monto
        ELSE 0 END) AS Neto
    FROM dbo.[{tablaMov}] m WHERE m.{idCol} = t.{on} {sub}) x");
        }

        private static string EnLista(string[] conceptos)
            => string.Join(",", conceptos.Select(c => "N'" + c.Replace("'", "''") + "'"));

        private static void RecalcularExistencias(SqlConnection cnn, SqlTransaction tx)
        {
            if (!TablaExisteTx(cnn, tx, "Existencias") || !TablaExisteTx(cnn, tx, "movimientos_inventario")) return;
            // The size dimension only joins when both tables have it. Otherwise stock is grouped
            // by item and warehouse only.
            var tall = ConTallaEnLosDos(cnn, tx); // una BD vieja puede no traer la dimensión de talla
            // NULL and 0 are treated as the same size on both sides. Without ISNULL, rows with no
            // size would never match.
            var filtroTalla = tall ? " AND ISNULL(mi.id_articulo_talla,0) = ISNULL(e.IdArticuloTalla,0)" : "";
            ExecTx(cnn, tx, $@"
UPDATE e SET e.Existencia = ISNULL(x.Neto,0)
FROM dbo.Existencias e
OUTER APPLY (SELECT SUM(CASE
        WHEN mi.tipo_movimiento IN ('C','D','P','E','I') THEN mi.cantidad
        WHEN mi.tipo_movimiento IN ('V','T','F','S','M','W','X') THEN -mi.cantidad
        ELSE 0 END) AS Neto
    FROM dbo.movimientos_inventario mi WHERE mi.id_articulo = e.IdArticulo AND mi.id_almacen = e.IdAlmacen" + filtroTalla + ") x");
        }

        private static bool ConTallaEnLosDos(SqlConnection cnn, SqlTransaction tx)
            => ColExisteTx(cnn, tx, "movimientos_inventario", "id_articulo_talla")
            && ColExisteTx(cnn, tx, "Existencias", "IdArticuloTalla");

        /// <summary>Clave de existencia de 3 dimensiones (art, alm, talla) coherente entre snapshots.</summary>
        private static string SqlSnapshotExistencias(SqlConnection cnn, SqlTransaction tx)
        {
            // Without a size column the key still ends in "|0", so before and after snapshots use
            // the same three-part shape, such as "12|3|0".
            if (!ColExisteTx(cnn, tx, "Existencias", "IdArticuloTalla"))
                return "SELECT CONCAT(IdArticulo, '|', IdAlmacen, '|0'), 0, Existencia FROM dbo.Existencias";
            return "SELECT CONCAT(IdArticulo, '|', IdAlmacen, '|', ISNULL(IdArticuloTalla,0)), 0, Existencia FROM dbo.Existencias";
        }

        private static void RecalcularPuntos(SqlConnection cnn, SqlTransaction tx)
        {
            var sub = ColExisteTx(cnn, tx, "PuntosClientes", "Activo") ? "AND ISNULL(p.Activo,1)=1" : "";
            ExecTx(cnn, tx, $@"
UPDATE c SET c.PuntosAcumulados = ISNULL(x.Neto,0)
FROM dbo.Clientes c
OUTER APPLY (SELECT SUM(p.Puntos) AS Neto FROM dbo.PuntosClientes p WHERE p.IdCliente = c.IdCliente {sub}) x");
        }

        // ------------------------------------------------------------
        // Verificación de consistencia (diff de snapshots)
        // ------------------------------------------------------------

        /// <summary>1 clave = "id", 2 claves = "a|b".</summary>
        private static Dictionary<string, decimal> Snapshot(SqlConnection cnn, SqlTransaction tx, string sql, int nClaves)
        {
            var d = new Dictionary<string, decimal>();
            try
            {
                using var cmd = new SqlCommand(sql, cnn, tx);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // With one key column the key is the id as text, for example "57". With two it
                    // is "a|b". Column 1 is ignored when nClaves is 1.
                    string k = nClaves == 2 ? $"{r[0]}|{r[1]}" : r[0].ToString() ?? "";
                    d[k] = r[2] == DBNull.Value ? 0m : Convert.ToDecimal(r[2]);
                }
            }
            catch (Exception ex) { AppLogger.Debug("[Depuracion] snapshot: " + ex.Message); }
            return d;
        }

        /// <summary>Primera diferencia (antes vs después) o null si todo coincide.</summary>
        private static string Diferencia(Dictionary<string, decimal> antes, Dictionary<string, decimal> despues, decimal eps, string etiqueta)
        {
            foreach (var kv in antes)
            {
                // A key missing afterwards counts as 0. For example, a stock row of 5 that
                // disappears is reported as "5 -> 0". Keys that only exist afterwards are not
                // checked.
                var despVal = despues.TryGetValue(kv.Key, out var dv) ? dv : 0m;
                if (Math.Abs(kv.Value - despVal) > eps)
                    return $"{etiqueta} [{kv.Key}] {kv.Value} -> {despVal}";
            }
            return null;
        }

        // ============================================================
        // SQL helpers
        // ============================================================
        private static void ExecTxP(SqlConnection cnn, SqlTransaction tx, string sql, params (string Nombre, object Valor)[] ps)
        {
            using var cmd = new SqlCommand(sql, cnn, tx) { CommandTimeout = 0 };
            foreach (var (nombre, valor) in ps) cmd.Parameters.AddWithValue(nombre, valor);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Primera columna de <paramref name="paso"/> que esta BD no tiene, o null si
        /// todas están.
        /// </summary>
        internal static string ColumnaFaltante(SqlConnection cnn, SqlTransaction tx, PasoBorrado paso)
        {
            foreach (var (tabla, col) in paso.Columnas)
            {
                // With no transaction, the query runs without one. That is the path
                // ContarAfectados uses.
                bool existe = tx == null
                    ? ColExisteRaw(cnn, tabla, col)
                    : ColExisteTx(cnn, tx, tabla, col);
                if (!existe)
                {
                    AppLogger.Warn($"[Depuracion] se OMITE '{paso.Tabla}': la columna {tabla}.{col} no existe en esta BD.");
                    // The first missing column is returned as "Table.Column" for the warning
                    // message.
                    return $"{tabla}.{col}";
                }
            }
            return null;
        }

        private static bool ColExisteTx(SqlConnection cnn, SqlTransaction tx, string tabla, string col)
        {
            using var cmd = new SqlCommand("SELECT COL_LENGTH(@t,@c)", cnn, tx);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", col);
            var r = cmd.ExecuteScalar();
            // COL_LENGTH returns NULL when the table or the column does not exist.
            return r != null && r != DBNull.Value;
        }

        /// <summary>La misma pregunta fuera de una transacción — la usa el CONTEO.</summary>
        private static bool ColExisteRaw(SqlConnection cnn, string tabla, string col)
        {
            using var cmd = new SqlCommand("SELECT COL_LENGTH(@t,@c)", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", col);
            var r = cmd.ExecuteScalar();
            return r != null && r != DBNull.Value;
        }

        private static void ResetEstadoDerivado(SqlConnection cnn, SqlTransaction tx, IEnumerable<string> modulos)
        {
            // Estado derivado → 0
            var mod = new HashSet<string>(modulos ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (mod.Contains("inventario")) ExecSiColumna(cnn, tx, "Existencias", "Existencia", "UPDATE dbo.Existencias SET Existencia = 0");
            if (mod.Contains("cxc"))        ExecSiColumna(cnn, tx, "Clientes", "SaldoActual", "UPDATE dbo.Clientes SET SaldoActual = 0");
            if (mod.Contains("lealtad"))    ExecSiColumna(cnn, tx, "Clientes", "PuntosAcumulados", "UPDATE dbo.Clientes SET PuntosAcumulados = 0");
            if (mod.Contains("cxp"))        ExecSiColumna(cnn, tx, "Proveedores", "SaldoActual", "UPDATE dbo.Proveedores SET SaldoActual = 0");
        }

        private static void ExecTx(SqlConnection cnn, SqlTransaction tx, string sql)
        {
            using var cmd = new SqlCommand(sql, cnn, tx) { CommandTimeout = 0 };
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Las tablas FUERA de <paramref name="tablas"/> que tienen una llave foránea hacia
        /// alguna de ellas — a las que se les apagan las restricciones antes del DELETE para
        /// que no lo bloqueen. El parámetro se pasa como lista separada por | y se desdobla
        /// con STRING_SPLIT.
        /// </summary>
        private static List<string> TablasQueReferencian(SqlConnection cnn, SqlTransaction tx,
            IEnumerable<string> tablas)
        {
            var set = new HashSet<string>(tablas, StringComparer.OrdinalIgnoreCase);
            // An empty set returns immediately instead of sending an empty list to STRING_SPLIT.
            if (set.Count == 0) return new List<string>();

            const string sql = @"
SELECT DISTINCT OBJECT_NAME(fk.parent_object_id)
FROM sys.foreign_keys fk
WHERE OBJECT_NAME(fk.referenced_object_id) IN (SELECT LTRIM(RTRIM(value)) FROM STRING_SPLIT(@lista, '|'))
  AND OBJECT_NAME(fk.parent_object_id) NOT IN (SELECT LTRIM(RTRIM(value)) FROM STRING_SPLIT(@lista, '|'));";
            var salida = new List<string>();
            using (var cmd = new SqlCommand(sql, cnn, tx) { CommandTimeout = 0 })
            {
                // The set is joined with '|'. A table name containing '|' would be split apart.
                cmd.Parameters.AddWithValue("@lista", string.Join("|", set));
                using var r = cmd.ExecuteReader();
                while (r.Read()) if (!r.IsDBNull(0)) salida.Add(r.GetString(0));
            }
            return salida;
        }

        /// <summary>
        /// Suelta la liga de LO QUE QUEDA apuntando a lo que se vació: las columnas
        /// nullable con llave foránea hacia las tablas vaciadas se ponen en NULL cuando
        /// su padre ya no existe. <b>No se borran: se desligan.</b>
        /// </summary>
        /// <returns>Cuántos desligó — para que el aviso no vuelva a decir que no conservó nada.</returns>
        private static int DesligarHuerfanos(SqlConnection cnn, SqlTransaction tx,
            IEnumerable<string> vaciadas)
        {
            var set = new HashSet<string>(vaciadas, StringComparer.OrdinalIgnoreCase);
            if (set.Count == 0) return 0;

            const string sql = @"
SELECT OBJECT_NAME(fk.parent_object_id), cp.name, OBJECT_NAME(fk.referenced_object_id), cr.name
FROM sys.foreign_keys fk
JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id
JOIN sys.columns cp ON cp.object_id = fkc.parent_object_id     AND cp.column_id = fkc.parent_column_id
JOIN sys.columns cr ON cr.object_id = fkc.referenced_object_id AND cr.column_id = fkc.referenced_column_id
WHERE cp.is_nullable = 1
  AND OBJECT_NAME(fk.referenced_object_id) IN (SELECT LTRIM(RTRIM(value)) FROM STRING_SPLIT(@lista, '|'));";
            var ligas = new List<(string Viuda, string Col, string Padre, string ColPadre)>();
            using (var cmd = new SqlCommand(sql, cnn, tx) { CommandTimeout = 0 })
            {
                cmd.Parameters.AddWithValue("@lista", string.Join("|", set));
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    ligas.Add((r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3)));
            }

            int n = 0;
            foreach (var (viuda, col, padre, colPadre) in ligas)
            {
                using var cmd = new SqlCommand(
                    $@"UPDATE h SET h.[{col}] = NULL
                       FROM dbo.[{viuda}] h
                       WHERE h.[{col}] IS NOT NULL
                         AND NOT EXISTS (SELECT 1 FROM dbo.[{padre}] p WHERE p.[{colPadre}] = h.[{col}]);", cnn, tx)
                { CommandTimeout = 0 };
                // The returned total adds up every column that was unlinked, across all tables.
                n += cmd.ExecuteNonQuery();
            }
            return n;
        }

        private static void ExecSiColumna(SqlConnection cnn, SqlTransaction tx, string tabla, string col, string sql)
        {
            using var chk = new SqlCommand("SELECT COL_LENGTH(@t, @c)", cnn, tx);
            chk.Parameters.AddWithValue("@t", "dbo." + tabla);
            chk.Parameters.AddWithValue("@c", col);
            var r = chk.ExecuteScalar();
            // A missing column leaves that table untouched without raising an error.
            if (r == null || r == DBNull.Value) return; // columna ausente
            ExecTx(cnn, tx, sql);
        }

        /// <summary>Igual que <see cref="TablaExiste"/> pero sobre la MISMA conexión/tx del caller.</summary>
        private static bool TablaExisteTx(SqlConnection cnn, SqlTransaction tx, string tabla)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn, tx);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            // OBJECT_ID with N'U' only matches user tables in dbo, not views.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        private static bool TablaExiste(SqlConnection cnn, string tabla)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }
}
