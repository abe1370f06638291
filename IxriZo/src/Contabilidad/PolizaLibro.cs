using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// La puerta única del libro diario: toda póliza del sistema se registra con
    /// <see cref="Registrar"/>. Aquí, y solo aquí, se valida que el asiento
    /// CUADRE, se le pone módulo y origen, y se abre su encabezado y sus
    /// partidas.
    /// </summary>
    /// <remarks>
    /// <para>
    /// La mayoría de los movimientos que se contabilizan los hace una
    /// transacción. Por eso, <b>además</b>, está <see cref="RegistrarEnTrx"/>: el mismo
    /// trabajo, pero sobre la conexión y la transacción que ya tiene quien
    /// llama, de modo que al caerse el movimiento cae su póliza con él.
    /// </para>
    /// <para>
    /// La versión sin <c>EnTrx</c> abre su propia conexión y transacción, registra
    /// y confirma, llamando a la misma <see cref="RegistrarEnTrx"/>.
    /// </para>
    /// <para>
    /// La fecha oficial del asiento la decide <c>FechaAsientoContable</c> de la Core
    /// según los periodos contables: si el periodo del movimiento está cerrado, el
    /// asiento se mueve a uno abierto y su concepto lo indica.
    /// </para>
    /// </remarks>
    public static class PolizaLibro
    {
        public const string EstatusBorrador = "Borrador";
        public const string MotivoYaContabilizado = "Ese documento ya estaba contabilizado.";

        /// <summary>
        /// ¿Existen las tablas del libro (<c>dbo.Polizas</c> y <c>dbo.PolizaPartidas</c>)?
        /// </summary>
        internal static IxriZo.Helpers.ResultadoSonda SondearEsquema()
        {
            return IxriZo.Helpers.SondaEsquema.Preguntar(
                "PolizaLibro",
                "SELECT CASE WHEN OBJECT_ID('dbo.Polizas','U') IS NOT NULL\n" +
                "                                   AND OBJECT_ID('dbo.PolizaPartidas','U') IS NOT NULL\n" +
                "                              THEN 1 ELSE 0 END");
        }

        /// <summary>¿Está completo el libro que escribe?</summary>
        public static bool EsquemaDisponible() => SondearEsquema().Disponible;

        /// <summary>¿Por qué no se pudo registrar? Vacío si se puede.</summary>
        private static string Validar(string modulo, string origen,
            IReadOnlyList<Partida> partidas, out decimal totalCargos, out decimal totalAbonos)
        {
            // The out totals are set to zero first, so every early return still leaves them
            // assigned.
            totalCargos = 0m; totalAbonos = 0m;
            if (string.IsNullOrWhiteSpace(modulo)) return "No se declaró el módulo de la póliza.";
            if (string.IsNullOrWhiteSpace(origen)) return "No se declaró el documento de origen.";
            if (partidas == null || partidas.Count == 0) return "El asiento no tiene partidas.";

            // Every line is counted before any amount is summed, so the message can give the
            // number of lines that have no account.
            int sinCuenta = partidas.Count(p => string.IsNullOrWhiteSpace(p.Cuenta));
            if (sinCuenta > 0)
                return $"El asiento tiene {sinCuenta} partida(s) sin cuenta contable. " +
                       "Capture las cuentas del catálogo antes de contabilizar.";

            // Se redondea a cada total: la suma de estos decimales puede traer
            // ruido y eso no debe bloquear un asiento correcto.
            totalCargos = Math.Round(partidas.Sum(p => p.Cargo), 4);
            totalAbonos = Math.Round(partidas.Sum(p => p.Abono), 4);
            // The two totals are rounded to four places before they are compared, and any
            // difference under one cent is accepted. For example, cargos of 100.004 against abonos
            // of 100.00 leave 0.004 and the entry is posted. Cargos of 100.01 against 100.00 leave
            // 0.01 and the entry is refused.
            decimal dif = Math.Round(totalCargos - totalAbonos, 4);
            // The comparison uses the absolute difference, so an excess on either side blocks the
            // entry in the same way.
            if (Math.Abs(dif) >= 0.01m)
                return $"El asiento NO cuadra: cargos {totalCargos:N2} contra abonos {totalAbonos:N2} " +
                       $"(diferencia {dif:N2}). No se registra.";
            // An empty string means the entry is valid. Callers test motivo.Length, so this must
            // never be null.
            return "";
        }

        /// <summary>
        /// Registra una póliza. Devuelve su <c>IdPoliza</c>, o <c>null</c> si no
        /// pudo registrarse (en <paramref name="motivo"/> queda por qué). Si el
        /// documento ya estaba registrado, devuelve el <c>IdPoliza</c> existente y en
        /// <paramref name="motivo"/> queda <see cref="MotivoYaContabilizado"/>.
        /// </summary>
        /// <param name="idTienda">De qué tienda es el movimiento.</param>
        /// <param name="fecha">
        /// La fecha REAL en que ocurrió el movimiento. Si va vacía, el asiento
        /// queda con la hora del sistema. Debe pasarse siempre que el documento
        /// fuente traiga la suya, para que la póliza caiga en el mes del movimiento
        /// que le dio origen.
        /// </param>
        public static int? Registrar(
            string modulo, string origen, int? idDocumento, string folio, string concepto,
            IReadOnlyList<Partida> partidas, out string motivo,
            int? idTienda = null, DateTime? fecha = null, TipoPoliza? tipo = null,
            bool periodoDeAjuste = false, bool variasPorDocumento = false,
            int? idRazonSocial = null)
        {
            motivo = "";
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(Registrar), "IxriZo/Contabilidad/PolizaLibro.cs");
                using var trx = cnn.BeginTransaction();
                try
                {
                    int? idPol = RegistrarEnTrx(cnn, trx, modulo, origen, idDocumento, folio,
                        concepto, partidas, out motivo, idTienda, fecha, tipo, periodoDeAjuste,
                        variasPorDocumento, idRazonSocial);
                    // A null id means validation, the period check or the duplicate rule stopped
                    // the entry. The rollback discards the transaction, and motivo keeps the
                    // reason that RegistrarEnTrx set. A duplicate does not reach this branch: it
                    // returns the existing id, and that id is committed with nothing written.
                    if (idPol is null) { try { trx.Rollback(); } catch { } return null; }
                    trx.Commit();
                    return idPol;
                }
                catch { try { trx.Rollback(); } catch { } throw; }
            }
            catch (Exception ex)
            {
                // Exceptions never leave Registrar. The caller only ever sees null plus motivo.
                motivo = "No se pudo registrar la póliza: " + ex.Message;
                AppLogger.Error($"[PolizaLibro] {modulo}/{origen} {folio}: {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>
        /// Registra una póliza sobre la conexión y la transacción de quien llama. No
        /// confirma: el llamador hace el <c>Commit</c>.
        /// <para>
        /// Si el documento ya tiene una póliza vigente (y no se pidieron varias por
        /// documento), no escribe nada: devuelve la existente con
        /// <see cref="MotivoYaContabilizado"/>.
        /// </para>
        /// </summary>
        public static int? RegistrarEnTrx(
            SqlConnection cnn, SqlTransaction trx, string modulo, string origen, int? idDocumento,
            string folio, string concepto, IReadOnlyList<Partida> partidas, out string motivo,
            int? idTienda = null, DateTime? fecha = null, TipoPoliza? tipo = null,
            bool periodoDeAjuste = false, bool variasPorDocumento = false,
            int? idRazonSocial = null)
        {
            decimal totalCargos, totalAbonos;
            motivo = Validar(modulo, origen, partidas, out totalCargos, out totalAbonos);
            if (motivo.Length > 0)
            {
                AppLogger.Warn($"[PolizaLibro] {modulo}/{origen} {folio}: {motivo}");
                return null;
            }

            // The schema is probed before the duplicate query because that query adds the razón
            // social filter only when both the column and the function exist.
            var sonda = Sondar(cnn, trx);

            // Un documento se contabiliza una sola vez: un reintento devuelve la
            // póliza que ya tiene.
            if (idDocumento.HasValue && !variasPorDocumento)
            {
                // The duplicate check ignores entries that already have a contra-asiento. A voided
                // document can therefore be posted again, while a live one returns its existing
                // IdPoliza. When @rz is NULL, the filter compares against the default razón
                // social.
                using var cmdExiste = new SqlCommand($@"SELECT TOP 1 p.IdPoliza FROM dbo.Polizas p
                       WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento = @d
                         {(sonda.Razon ? "AND p.IdRazonSocial = ISNULL(@rz, dbo.fn_RazonSocialPrincipal())" : "")}
                         AND {PolizaLibroSql.SinContraAsiento("p")}
                    ORDER BY p.IdPoliza", cnn, trx);
                cmdExiste.Parameters.AddWithValue("@m", modulo);
                cmdExiste.Parameters.AddWithValue("@o", origen);
                cmdExiste.Parameters.AddWithValue("@d", idDocumento.Value);
                if (sonda.Razon) ParametroRazon(cmdExiste, idRazonSocial);
                var existente = cmdExiste.ExecuteScalar();
                // ExecuteScalar gives null when no row matches, and DBNull when the column holds
                // NULL. Both cases count as "not posted yet".
                if (existente != null && existente != DBNull.Value)
                {
                    motivo = MotivoYaContabilizado;
                    // The motivo is set even though an id is returned. This is how YaEstaba tells
                    // a retry apart from a new entry.
                    return Convert.ToInt32(existente);
                }
            }

            var ahora = HorarioSistema.Ahora();
            // Without a date, the entry takes the system clock, so it lands in the current month
            // rather than the month of the source document.
            DateTime fechaAsiento = fecha ?? ahora;
            string conceptoAsiento = concepto ?? "";

            // Periods are read for both the movement's year and the current year, because
            // ResolverLibro may move the entry out of a closed period into today's.
            var periodos = LeerPeriodos(cnn, trx, sonda, fechaAsiento.Year, ahora.Year, idRazonSocial);
            var destino = FechaAsientoContable.ResolverLibro(fechaAsiento, periodoDeAjuste,
                periodos.Select(p => p.Periodo), ahora);

            // SinDonde means there is no open period to receive the entry. In the adjustment case,
            // moving the entry to another year is refused on purpose. In every other case, both
            // the movement's month and today's month are closed.
            if (destino.SinDonde)
            {
                motivo = destino.EnAjuste
                    ? $"El periodo de AJUSTE (mes 13) del ejercicio {fechaAsiento.Year} está CERRADO: ese " +
                      "ejercicio ya se cerró y se declaró. La póliza de cierre no se puede mover a otro año " +
                      "—dejaría a ese sin su asiento—, así que hay que reabrir el periodo de ajuste para " +
                      "volver a cerrarlo."
                    : $"El periodo contable del {fechaAsiento:dd/MM/yyyy} está CERRADO y el de hoy también, " +
                      "así que no hay dónde asentar esta póliza. Reabra un periodo o cree el del mes en curso.";
                AppLogger.Warn($"[PolizaLibro] {modulo}/{origen} {folio}: {motivo}");
                return null;
            }

            if (destino.Movida)
            {
                // The concepto is marked while fechaAsiento still holds the original date, so the
                // mark records where the entry belonged. The result is capped at 200 characters.
                conceptoAsiento = FechaAsientoContable.ConceptoConMarca(conceptoAsiento, fechaAsiento, 200);
                AppLogger.Warn($"[PolizaLibro] {modulo}/{origen} {folio}: el periodo del {fechaAsiento:dd/MM/yyyy} está " +
                               $"cerrado; el asiento se registra con fecha {destino.Fecha:dd/MM/yyyy}.");
                // The date is replaced only after marking and logging. From here on, the period
                // and consecutive number are resolved against the destination date.
                fechaAsiento = destino.Fecha;
            }

            // The adjustment flag comes from the resolved destination, not from periodoDeAjuste
            // directly. The status is fixed as "Registrada".
            var identidad = ResolverIdentidad(cnn, trx, sonda, periodos, fechaAsiento, tipo,
                destino.EnAjuste, false, "Registrada", idRazonSocial);

            int idPoliza;
            using (var cmd = new SqlCommand(identidad.Sql, cnn, trx))
            {
                cmd.Parameters.AddWithValue("@m", modulo);
                cmd.Parameters.AddWithValue("@o", origen);
                // A posting with no document id stores NULL. Such entries never match the
                // duplicate check, which runs only when an id is present.
                cmd.Parameters.AddWithValue("@d", (object?)idDocumento ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@f", folio ?? "");
                cmd.Parameters.AddWithValue("@fe", fechaAsiento);
                cmd.Parameters.AddWithValue("@c", conceptoAsiento);
                cmd.Parameters.AddWithValue("@tc", totalCargos);
                cmd.Parameters.AddWithValue("@ta", totalAbonos);
                cmd.Parameters.AddWithValue("@t", (object?)idTienda ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@u", (object?)Program.UsuarioActual?.IdUsuario ?? DBNull.Value);
                // Parameters for tipo, periodo and número are added only when ResolverIdentidad
                // filled them. The SQL it built references exactly those columns, so the two must
                // stay in step.
                if (identidad.Tipo.HasValue)
                    cmd.Parameters.AddWithValue("@tipo", (byte)identidad.Tipo.Value);
                if (identidad.Periodo.HasValue)
                    cmd.Parameters.AddWithValue("@per", identidad.Periodo.Value);
                if (identidad.Numero.HasValue)
                    cmd.Parameters.AddWithValue("@num", identidad.Numero.Value);
                if (sonda.Razon) ParametroRazon(cmd, idRazonSocial);

                // The header statement must return the new IdPoliza as a single scalar. A NULL
                // there would make Convert.ToInt32 yield 0 and the lines would be filed under 0.
                idPoliza = Convert.ToInt32(cmd.ExecuteScalar()!);
            }
            // The lines are written after the header because they need its IdPoliza. Both share
            // the transaction, so a failure in any line undoes the header as well.
            EscribirPartidas(cnn, trx, idPoliza, partidas);
            return idPoliza;
        }

        /// <summary>
        /// Registra un documento preliminar (borrador) bajo la transacción de quien llama.
        /// <para>
        /// Pasa por la misma validación que una póliza registrada, pero no busca
        /// duplicados, no mueve la fecha de periodo y no toma consecutivo: el número
        /// se le asigna al aprobarlo.
        /// </para>
        /// </summary>
        public static int? RegistrarBorradorEnTrx(
            SqlConnection cnn, SqlTransaction trx, string modulo, string origen, string folio, string concepto,
            IReadOnlyList<Partida> partidas, out string motivo,
            int? idTienda = null, DateTime? fecha = null, TipoPoliza? tipo = null,
            int? idRazonSocial = null)
        {
            decimal totalCargos, totalAbonos;
            motivo = Validar(modulo, origen, partidas, out totalCargos, out totalAbonos);
            // A draft that fails validation returns null without writing a warning to the log,
            // unlike RegistrarEnTrx.
            if (motivo.Length > 0) return null;

            var ahora = HorarioSistema.Ahora();
            // Una fecha vacía (sin día) deja el asiento con la hora del sistema.
            DateTime fechaAsiento = (fecha ?? ahora).Date == default ? ahora : fecha ?? ahora;
            string estatus = EstatusBorrador;
            // The draft skips both the duplicate check and the period move. The period list is
            // still read, so ResolverIdentidad can link the draft to the period of its own date.
            var sonda = Sondar(cnn, trx);

            var periodos = LeerPeriodos(cnn, trx, sonda, fechaAsiento.Year, ahora.Year, idRazonSocial);
            // With sinConsecutivo set, no number is drawn now. The consecutive is only taken in
            // AprobarBorradorEnTrx, so abandoned drafts leave no gaps in the numbering.
            var identidad = ResolverIdentidad(cnn, trx, sonda, periodos, fechaAsiento, tipo,
                enAjustePedido: false, sinConsecutivo: true, estatus, idRazonSocial);

            int idPoliza;
            using (var cmd = new SqlCommand(identidad.Sql, cnn, trx))
            {
                cmd.Parameters.AddWithValue("@m", modulo);
                cmd.Parameters.AddWithValue("@o", origen);
                // Drafts always carry a NULL document id, so they never count as the posted entry
                // of a document.
                cmd.Parameters.AddWithValue("@d", (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@f", folio ?? "");
                cmd.Parameters.AddWithValue("@fe", fechaAsiento);
                cmd.Parameters.AddWithValue("@c", concepto ?? "");
                cmd.Parameters.AddWithValue("@tc", totalCargos);
                cmd.Parameters.AddWithValue("@ta", totalAbonos);
                cmd.Parameters.AddWithValue("@t", (object?)idTienda ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@u", (object?)Program.UsuarioActual?.IdUsuario ?? DBNull.Value);

                if (identidad.Tipo.HasValue)
                    cmd.Parameters.AddWithValue("@tipo", (byte)identidad.Tipo.Value);
                if (identidad.Periodo.HasValue)
                    cmd.Parameters.AddWithValue("@per", identidad.Periodo.Value);
                if (identidad.Numero.HasValue)
                    cmd.Parameters.AddWithValue("@num", identidad.Numero.Value);
                if (sonda.Razon) ParametroRazon(cmd, idRazonSocial);

                idPoliza = Convert.ToInt32(cmd.ExecuteScalar()!);
            }
            EscribirPartidas(cnn, trx, idPoliza, partidas);
            return idPoliza;
        }

        /// <summary>
        /// Guarda un documento preliminar en su propia conexión y transacción, y la
        /// confirma. Hace el trabajo con <see cref="RegistrarBorradorEnTrx"/>.
        /// </summary>
        public static int? RegistrarBorrador(
            string modulo, string origen, string folio, string concepto,
            IReadOnlyList<Partida> partidas, out string motivo,
            int? idTienda = null, DateTime? fecha = null, TipoPoliza? tipo = null,
            int? idRazonSocial = null)
        {
            motivo = "";
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(RegistrarBorrador), "IxriZo/Contabilidad/PolizaLibro.Borrador.cs");
                using var trx = cnn.BeginTransaction();
                try
                {
                    int? idPol = RegistrarBorradorEnTrx(cnn, trx, modulo, origen, folio, concepto,
                        partidas, out motivo, idTienda, fecha, tipo, idRazonSocial);
                    // As in Registrar, a refused draft rolls back and keeps the validation reason
                    // in motivo.
                    if (idPol is null) { try { trx.Rollback(); } catch { } return null; }
                    trx.Commit();
                    return idPol;
                }
                catch { try { trx.Rollback(); } catch { } throw; }
            }
            catch (Exception ex)
            {
                motivo = "No se pudo guardar el documento preliminar: " + ex.Message;
                AppLogger.Error($"[PolizaLibro.Borrador] {modulo}/{origen} {folio}: {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>
        /// Lo que interesa de un preliminar (para decidir si se aprueba).
        /// </summary>
        public readonly record struct BorradorLeido(
            int IdPoliza, string Estatus, int Partidas,
            decimal TotalCargos, decimal TotalAbonos, DateTime Fecha,
            // Si el periodo del asiento está cerrado: se le da a la ventana para
            // que avise ANTES de aprobar.
            bool PeriodoCerrado,
            // El folio y el concepto dicen en los avisos QUÉ se aprobó o descartó.
            string Folio, string Concepto,
            // Son null cuando la póliza no trae el dato.
            TipoPoliza? Tipo = null, int? IdRazonSocial = null);

        /// <summary>Lee un preliminar. <c>null</c> si no existe.</summary>
        public static BorradorLeido? LeerBorrador(SqlConnection cnn, SqlTransaction? trx, int idPoliza)
        {
            var sonda = Sondar(cnn, trx);
            // The read query is shaped by which optional columns exist. A column the database
            // lacks is still expected under the same name, because the reader indexes it by name
            // below.
            string sql = PolizaLibroSql.LeerBorrador(sonda.Tipo, sonda.Razon);

            string estatus = "", folio = "", concepto = "";
            DateTime fecha; decimal cargos, abonos; int partidas;
            TipoPoliza? tipo = null;
            int? idRazon = null;
            using (var cmd = new SqlCommand(sql, cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idPoliza);
                using var dr = cmd.ExecuteReader();
                // No row means the id does not exist. Callers report this rather than treating it
                // as an exception.
                if (!dr.Read()) return null;
                estatus = dr["Estatus"]?.ToString() ?? "";
                folio = dr["Folio"]?.ToString() ?? "";
                concepto = dr["Concepto"]?.ToString() ?? "";
                fecha = Convert.ToDateTime(dr["Fecha"]);
                cargos = Convert.ToDecimal(dr["TotalCargos"]);
                abonos = Convert.ToDecimal(dr["TotalAbonos"]);
                partidas = Convert.ToInt32(dr["Partidas"]);
                // A stored type with no matching enum member is left as null instead of being cast
                // to an undefined TipoPoliza value.
                if (dr["TipoPoliza"] != DBNull.Value
                    && Enum.IsDefined(typeof(TipoPoliza), Convert.ToInt32(dr["TipoPoliza"])))
                    tipo = (TipoPoliza)Convert.ToInt32(dr["TipoPoliza"]);
                if (dr["IdRazonSocial"] != DBNull.Value) idRazon = Convert.ToInt32(dr["IdRazonSocial"]);
            }

            var ahora = HorarioSistema.Ahora();
            // El ejercicio de la FECHA DEL ASIENTO, no el de hoy: el candado que
            // avisa es el del periodo que aprobarlo tocaría.
            var periodos = LeerPeriodos(cnn, trx, sonda, fecha.Year, ahora.Year, idRazon);
            bool cerrado = false;
            // Only an exact year and month match with state Cerrado sets the flag. A month with no
            // period row counts as open.
            foreach (var p in periodos)
                if (p.Periodo.Ejercicio == fecha.Year && p.Periodo.Mes == fecha.Month
                    && p.Periodo.Estado == EstadoPeriodo.Cerrado) { cerrado = true; break; }

            return new BorradorLeido(idPoliza, estatus, partidas, cargos, abonos, fecha, cerrado,
                folio, concepto, tipo, idRazon);
        }

        /// <summary>
        /// Aprueba un preliminar en su propia conexión y transacción.
        /// </summary>
        public static bool AprobarBorrador(int idPoliza, out string motivo)
        {
            motivo = "";
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(AprobarBorrador), "IxriZo/Contabilidad/PolizaLibro.Borrador.cs");
                using var trx = cnn.BeginTransaction();
                try
                {
                    if (!AprobarBorradorEnTrx(cnn, trx, idPoliza, out motivo))
                    { try { trx.Rollback(); } catch { } return false; }
                    trx.Commit();
                    return true;
                }
                catch { try { trx.Rollback(); } catch { } throw; }
            }
            catch (Exception ex)
            {
                motivo = "No se pudo aprobar el documento preliminar: " + ex.Message;
                AppLogger.Error($"[PolizaLibro.Borrador] aprobar {idPoliza}: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Aprueba un preliminar bajo la transacción de quien llama: revisa que se
        /// pueda aprobar, le asigna su consecutivo, lo pasa a Registrada y deja
        /// rastro en la bitácora.
        /// </summary>
        internal static bool AprobarBorradorEnTrx(SqlConnection cnn, SqlTransaction trx, int idPoliza,
            out string motivo)
        {
            motivo = "";
            // The draft is re-read inside the caller's transaction, so the plan judges the current
            // status, totals and period lock.
            var preliminar = LeerBorrador(cnn, trx, idPoliza);
            if (preliminar is null) { motivo = $"No existe la póliza {idPoliza}."; return false; }

            // PolizaBorradorPlan decides from the status, line count, totals and period lock. Its
            // Motivo is copied even when approval proceeds.
            var plan = PolizaBorradorPlan.PuedeAprobarse(preliminar.Value.Estatus,
                preliminar.Value.Partidas, preliminar.Value.TotalCargos,
                preliminar.Value.TotalAbonos, preliminar.Value.PeriodoCerrado);
            motivo = plan.Motivo;
            if (!plan.Procede) return false;

            var sonda = Sondar(cnn, trx);
            // Periods are read for the draft's own year. A numbered approval therefore counts
            // within the month, or period, of the draft's date, not today's.
            var periodos = LeerPeriodos(cnn, trx, sonda, preliminar.Value.Fecha.Year,
                HorarioSistema.Ahora().Year, preliminar.Value.IdRazonSocial);
            // Passing sinConsecutivo false draws the next consecutive for the draft's type and
            // month at approval time.
            var identidad = ResolverIdentidad(cnn, trx, sonda, periodos,
                preliminar.Value.Fecha, preliminar.Value.Tipo,
                enAjustePedido: false, sinConsecutivo: false, estatus: "Registrada",
                idRazonSocial: preliminar.Value.IdRazonSocial);

            using var cmd = new SqlCommand(
                PolizaLibroSql.AprobarBorrador(sonda.Numero), cnn, trx);
            cmd.Parameters.AddWithValue("@id", idPoliza);
            cmd.Parameters.AddWithValue("@est", "Registrada");
            cmd.Parameters.AddWithValue("@bor", EstatusBorrador);
            cmd.Parameters.AddWithValue("@u", (object?)Program.UsuarioActual?.IdUsuario ?? DBNull.Value);
            // The number is only sent when the NumeroPoliza column exists. A null number becomes
            // NULL in the database.
            if (sonda.Numero) cmd.Parameters.AddWithValue("@num", (object?)identidad.Numero ?? DBNull.Value);

            // The update is expected to touch exactly one row that is still in Borrador. Zero rows
            // means another session approved or discarded it after the read. Returning false makes
            // the wrapper roll back.
            if (cmd.ExecuteNonQuery() != 1)
            {
                motivo = "El documento preliminar ya no estaba en borrador cuando se fue a " +
                         "aprobar: alguien más lo aprobó o lo descartó. Vuelva a consultar la lista.";
                return false;
            }

            // Que la aprobación de una póliza deje rastro, como todas las demás.
            IxriZo.Helpers.AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "AprobarBorrador",
                $"Se aprobó el documento preliminar {idPoliza} (folio «{preliminar.Value.Folio}», " +
                $"{preliminar.Value.Concepto}, {preliminar.Value.TotalCargos.ToString("N2", CultureInfo.InvariantCulture)}) " +
                $"con fecha {preliminar.Value.Fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}" +
                (identidad.Numero is int n ? $": entra a los libros con el número {n}." : ": entra a los libros."),
                "Polizas", idPoliza.ToString(CultureInfo.InvariantCulture), "Info",
                "FrmPolizasBorrador");

            return true;
        }

        /// <summary>Descarta un preliminar en su propia conexión y transacción.</summary>
        public static bool DescartarBorrador(int idPoliza, string motivoUsuario, out string motivo)
        {
            motivo = "";
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(DescartarBorrador), "IxriZo/Contabilidad/PolizaLibro.Borrador.cs");
                using var trx = cnn.BeginTransaction();
                try
                {
                    if (!DescartarBorradorEnTrx(cnn, trx, idPoliza, motivoUsuario, out motivo, "FrmPolizasBorrador"))
                    { try { trx.Rollback(); } catch { } return false; }
                    trx.Commit();
                    return true;
                }
                catch { try { trx.Rollback(); } catch { } throw; }
            }
            catch (Exception ex)
            {
                motivo = "No se pudo descartar el documento preliminar: " + ex.Message;
                AppLogger.Error($"[PolizaLibro.Borrador] descartar {idPoliza}: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Descarta un preliminar bajo la transacción de quien llama. Deja rastro en la
        /// bitácora a nombre de <paramref name="origenBitacora"/>.
        /// </summary>
        internal static bool DescartarBorradorEnTrx(SqlConnection cnn, SqlTransaction trx, int idPoliza,
            string motivoUsuario, out string motivo, string origenBitacora)
        {
            var preliminar = LeerBorrador(cnn, trx, idPoliza);
            if (preliminar is null) { motivo = $"No existe la póliza {idPoliza}."; return false; }
            // PuedeDescartarse checks the status and the user's reason. motivoUsuario is trimmed
            // below, so this plan must reject a null reason before then.
            var plan = PolizaBorradorPlan.PuedeDescartarse(preliminar.Value.Estatus, motivoUsuario);
            motivo = plan.Motivo;
            if (!plan.Procede) return false;

            var detalle = preliminar.Value;
            // The audit record is written before the delete. If the delete then affects no row,
            // the method returns false and the wrapper's rollback removes this record as well.
            IxriZo.Helpers.AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "DescartarBorrador",
                $"Se descartó el documento preliminar {idPoliza} (folio «{detalle.Folio}», " +
                $"{detalle.Concepto}, {detalle.TotalCargos.ToString("N2", CultureInfo.InvariantCulture)}, " +
                $"fecha {detalle.Fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}): " +
                $"{motivoUsuario.Trim()}. Nunca estuvo en los libros.",
                "Polizas", idPoliza.ToString(CultureInfo.InvariantCulture), "Info",
                origenBitacora);

            using var cmd = new SqlCommand(PolizaLibroSql.DescartarBorrador(), cnn, trx);
            cmd.Parameters.AddWithValue("@id", idPoliza);
            cmd.Parameters.AddWithValue("@bor", EstatusBorrador);
            // Exactly one row must still be in Borrador. Anything else means a concurrent approval
            // or discard.
            if (cmd.ExecuteNonQuery() != 1)
            {
                motivo = "El documento preliminar ya no estaba en borrador cuando se fue a " +
                         "descartar: alguien más lo aprobó o lo descartó.";
                return false;
            }
            return true;
        }

        /// <summary>Los preliminares en un rango de fechas.</summary>
        public static DataTable ObtenerBorradores(DateTime desde, DateTime hasta)
        {
            var tabla = new DataTable();
            using var cnn = SqlConnectionFactory.OpenNew(
                nameof(ObtenerBorradores), "IxriZo/Contabilidad/PolizaLibro.Borrador.cs");
            using var cmd = new SqlCommand(PolizaLibroSql.ListaBorradores(), cnn);
            // The parameters are typed as Date, so the time of day is dropped on both ends and the
            // whole of the last day is included.
            cmd.Parameters.Add("@desde", SqlDbType.Date).Value = desde.Date;
            cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = hasta.Date;
            cmd.Parameters.AddWithValue("@bor", EstatusBorrador);
            using var da = new SqlDataAdapter(cmd);
            da.Fill(tabla);
            return tabla;
        }

        /// <summary>
        /// ¿El resultado de <see cref="Registrar"/> fue "ya estaba registrada"?
        /// Le sirve al llamador: un reintento no es un problema ni debe
        /// reportarse como tal.
        /// </summary>
        public static bool YaEstaba(string motivo) =>
            string.Equals(motivo, MotivoYaContabilizado, StringComparison.Ordinal);

        /// <summary>
        /// Escribe las partidas —ya validadas y con sus cuentas puestas— de una póliza.
        /// Compartido por <see cref="RegistrarEnTrx"/> y por
        /// <see cref="RegistrarBorradorEnTrx"/>.
        /// </summary>
        private static void EscribirPartidas(SqlConnection cnn, SqlTransaction trx,
            int idPoliza, IReadOnlyList<Partida> partidas)
        {
            // Qué columnas existen en PolizaPartidas: una base a medio actualizar
            // puede no tenerlas todavía.
            bool colCuenta, colCentro;
            // These columns are probed on every call, so the same code runs against databases with
            // or without cost-centre and account-id columns.
            using (var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.PolizaPartidas','IdCuenta') IS NULL THEN 0 ELSE 1 END, " +
                "CASE WHEN COL_LENGTH('dbo.PolizaPartidas','IdCentroCosto') IS NULL" +
                " OR OBJECT_ID('dbo.CentrosCosto','U') IS NULL THEN 0 ELSE 1 END",
                cnn, trx))
            using (var dr = cmd.ExecuteReader())
            {
                // The query has no FROM clause and always returns exactly one row, so the result
                // of Read is not checked.
                dr.Read();
                colCuenta = dr.GetInt32(0) == 1;
                colCentro = dr.GetInt32(1) == 1;
            }
            // The insert statement is built once and reused for every line.
            string sqlPartida = PolizaLibroSql.InsertPartida(colCuenta, colCentro);

            foreach (var x in partidas)
            {
                // A new command is created per line, and lines are inserted in list order. The
                // readers order by IdPartida, which keeps that order.
                using var cmd = new SqlCommand(sqlPartida, cnn, trx);
                cmd.Parameters.AddWithValue("@p",   idPoliza);
                // Null account or concepto text is stored as an empty string. Validar has already
                // refused blank accounts, so this only covers the concepto.
                cmd.Parameters.AddWithValue("@cta", x.Cuenta ?? "");
                cmd.Parameters.AddWithValue("@con", x.Concepto ?? "");
                cmd.Parameters.AddWithValue("@car", x.Cargo);
                cmd.Parameters.AddWithValue("@ab",  x.Abono);
                if (colCentro)
                {
                    var p = cmd.Parameters.Add("@cc", SqlDbType.Int);
                    // A cost centre of zero or less is stored as NULL, the same as no cost centre.
                    p.Value = x.IdCentroCosto is > 0 ? (object)x.IdCentroCosto.Value : DBNull.Value;
                }
                cmd.ExecuteNonQuery();
            }
        }

        // ================= La razón social =================

        /// <summary>Pone el parámetro <c>@rz</c> con la razón social, o NULL si no la trae.</summary>
        internal static void ParametroRazon(SqlCommand cmd, int? idRazonSocial)
        {
            // The type is set to Int explicitly, so the parameter stays typed even when its value
            // is DBNull.
            var p = cmd.Parameters.Add("@rz", SqlDbType.Int);
            p.Value = (object?)idRazonSocial ?? DBNull.Value;
        }

        // ================= Periodo de la póliza =================

        /// La sonda: qué columnas y tablas tiene el esquema del libro. Se lee una vez
        /// y se le pregunta lo que se necesita sin volver a ir a la base.
        private readonly record struct Sonda(bool Tipo, bool Periodo, bool Numero, bool Tabla,
            bool Ajuste = false, bool Razon = false, bool PeriodoRazon = false);

        /// <summary>
        /// Sondea el esquema del libro: tipo, periodo, consecutivo, tabla de periodos,
        /// ajuste y razón social.
        /// </summary>
        /// <remarks>
        /// Las columnas y la tabla de los periodos aparecen a medias entre
        /// versiones, así que se preguntan antes de usarlas.
        /// </remarks>
        private static Sonda Sondar(SqlConnection cnn, SqlTransaction? trx)
        {
            try
            {
                // The probe runs on every call, inside the caller's transaction. Each flag is 1
                // only when the column or object exists. R and PR also require
                // fn_RazonSocialPrincipal, because the SQL that uses them calls it.
                using var cmd = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.Polizas','TipoPoliza')   IS NULL THEN 0 ELSE 1 END AS T,
       CASE WHEN COL_LENGTH('dbo.Polizas','IdPeriodo')    IS NULL THEN 0 ELSE 1 END AS P,
       CASE WHEN COL_LENGTH('dbo.Polizas','NumeroPoliza') IS NULL THEN 0 ELSE 1 END AS N,
       CASE WHEN OBJECT_ID('dbo.PeriodosContables','U')   IS NULL THEN 0 ELSE 1 END AS B,
       CASE WHEN COL_LENGTH('dbo.Polizas','EnAjuste')     IS NULL THEN 0 ELSE 1 END AS A,
       CASE WHEN COL_LENGTH('dbo.Polizas','IdRazonSocial') IS NULL
              OR OBJECT_ID('dbo.fn_RazonSocialPrincipal')    IS NULL THEN 0 ELSE 1 END AS R,
       CASE WHEN COL_LENGTH('dbo.PeriodosContables','IdRazonSocial') IS NULL
              OR OBJECT_ID('dbo.fn_RazonSocialPrincipal')    IS NULL THEN 0 ELSE 1 END AS PR", cnn, trx);
                using var dr = cmd.ExecuteReader();
                // A query with no FROM always yields one row. An empty result is treated as a
                // failure rather than as "nothing exists".
                if (!dr.Read())
                    throw new InvalidOperationException(
                        "la consulta del esquema no devolvió ningún renglón.");
                return new Sonda(dr.GetInt32(0) == 1, dr.GetInt32(1) == 1,
                    dr.GetInt32(2) == 1, dr.GetInt32(3) == 1,
                    dr.GetInt32(4) == 1, dr.GetInt32(5) == 1, dr.GetInt32(6) == 1);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[PolizaLibro] no se pudo sondear el esquema: " + ex.Message);
                // Any failure here becomes an InvalidOperationException carrying a user-facing
                // message. Registrar and the other wrappers turn it into motivo.
                throw new InvalidOperationException(
                    "No se pudo revisar cómo está formado el libro de pólizas (tipo, periodo, número " +
                    "y razón social), así que la póliza no se registró: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Los periodos de los ejercicios dados. La póliza cae en el periodo con su
        /// mismo ejercicio y su mismo mes.
        /// </summary>
        private static List<PeriodoLibro> LeerPeriodos(SqlConnection cnn, SqlTransaction? trx,
            Sonda sonda, int ejercicioA, int ejercicioB, int? idRazonSocial)
        {
            var periodos = new List<PeriodoLibro>();
            // When there is no periods table, the list is empty. Nothing then counts as closed,
            // and no IdPeriodo is assigned.
            if (!sonda.Tabla) return periodos;

            try
            {
                using var cmd2 = new SqlCommand(PolizaLibroSql.PeriodosDeLosEjercicios(sonda.PeriodoRazon), cnn, trx);
                // The two years may be equal. The query receives both as they are.
                cmd2.Parameters.AddWithValue("@a", ejercicioA);
                cmd2.Parameters.AddWithValue("@b", ejercicioB);
                if (sonda.PeriodoRazon) ParametroRazon(cmd2, idRazonSocial);
                using var dr = cmd2.ExecuteReader();
                while (dr.Read())
                    periodos.Add(new PeriodoLibro(dr.GetInt32(0),
                        new PeriodoContable(dr.GetInt32(1), dr.GetInt32(2),
                            string.Equals(dr.GetString(3), "Cerrado", StringComparison.OrdinalIgnoreCase)
                                ? EstadoPeriodo.Cerrado : EstadoPeriodo.Abierto)));
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[PolizaLibro] no se pudieron leer los periodos: " + ex.Message);
                // A failed read stops the posting instead of assuming the month is open.
                throw new InvalidOperationException(
                    "No se pudieron leer los periodos contables, así que no se sabe si el mes del " +
                    "asiento está cerrado; la póliza no se registró: " + ex.Message, ex);
            }
            return periodos;
        }

        /// <summary>
        /// Periodo, consecutivo y tipo de la póliza, cada dimensión solo si su
        /// columna existe, y el INSERT del encabezado que les corresponde.
        /// </summary>
        private static Identidad ResolverIdentidad(SqlConnection cnn, SqlTransaction trx,
            Sonda sonda, List<PeriodoLibro> periodos, DateTime fecha, TipoPoliza? tipo,
            bool enAjustePedido, bool sinConsecutivo = false, string estatus = "Registrada",
            int? idRazonSocial = null)
        {
            // Any failure in numbering is rewrapped with a message saying the entry was not
            // registered. The inner exception is kept.
            try { return ResolverIdentidadReal(cnn, trx, sonda, periodos, fecha, tipo, enAjustePedido, sinConsecutivo, estatus, idRazonSocial); }
            catch (Exception ex)
            {
                AppLogger.Warn("[PolizaLibro] no se resolvió tipo/periodo/consecutivo: " + ex.Message);
                throw new InvalidOperationException(
                    "No se pudo asignar el número de la póliza (tipo, periodo y consecutivo), así que " +
                    "no se registró: " + ex.Message, ex);
            }
        }

        private static Identidad ResolverIdentidadReal(SqlConnection cnn, SqlTransaction trx,
            Sonda sonda, List<PeriodoLibro> periodos, DateTime fecha, TipoPoliza? tipo,
            bool enAjustePedido, bool sinConsecutivo, string estatus, int? idRazonSocial)
        {
            // Una base sin las columnas de tipo, periodo ni número escribe el
            // encabezado de siempre.
            bool colTipo    = sonda.Tipo;
            bool colPeriodo = sonda.Periodo;
            bool colNumero  = sonda.Numero;

            // When none of the three columns exist, the old-style header is written with no type,
            // period or number, and the Identity fields stay null.
            if (!colTipo && !colPeriodo && !colNumero)
                return new Identidad(PolizaLibroSql.InsertEncabezado(
                    new PolizaLibroSql.ColumnasOpcionales(false, false, false, false, sonda.Razon), false,
                    HorarioSistema.SqlAhora(), estatus, false),
                    null, null, null);

            // Without an explicit type, the entry is numbered and stored as Diario.
            var tipoEf = tipo ?? TipoPoliza.Diario;
            // The month window runs from the 1st up to the 1st of the following month. A date on
            // the 15th counts among the entries from day 1 to the last day of its month.
            var inicioMes = new DateTime(fecha.Year, fecha.Month, 1);
            var finMes = inicioMes.AddMonths(1);

            int? idPeriodo = null;
            bool etiquetado = false;

            if (colPeriodo)
            {
                // El periodo de ajuste es el MES 13 y vive dentro del mismo
                // ejercicio: primero se le busca, porque la fecha de 31 de
                // diciembre cae también dentro del mes 12 y entraría ahí.
                if (enAjustePedido)
                {
                    // When no adjustment period matches, FirstOrDefault returns the default
                    // struct, whose Id is 0. That is why Id > 0 is the "found" test.
                    var ajuste = periodos.FirstOrDefault(p => p.Periodo.Ejercicio == fecha.Year && p.Periodo.Mes >= 13);
                    // A match sets etiquetado, which switches numbering and the insert from the
                    // month range to that adjustment period.
                    if (ajuste.Id > 0) { idPeriodo = ajuste.Id; etiquetado = true; }
                }

                if (idPeriodo is null)
                {
                    // Mes <= 12 keeps month 13 from being chosen as a regular month.
                    var normal = periodos.FirstOrDefault(p =>
                        p.Periodo.Ejercicio == fecha.Year && p.Periodo.Mes == fecha.Month && p.Periodo.Mes <= 12);
                    if (normal.Id > 0) idPeriodo = normal.Id;
                }
            }

            // El consecutivo se cuenta por tipo, dentro del mes del asiento o del
            // periodo de ajuste. Un borrador no toma consecutivo.
            int? numero = null;
            // For a draft, the number column is switched off. The insert then leaves NumeroPoliza
            // out, and no consecutive is drawn.
            if (colNumero && sinConsecutivo)
                colNumero = false;
            if (colNumero)
            {
                using var cmd = new SqlCommand(
                    PolizaLibroSql.SiguienteConsecutivo(colTipo, etiquetado, idPeriodo.HasValue, sonda.Razon), cnn, trx);
                // Numbering is separate for each razón social when that column exists.
                if (sonda.Razon) ParametroRazon(cmd, idRazonSocial);
                if (!etiquetado)
                {
                    // Adjustment-period numbering counts by @per alone, so the date range is only
                    // sent for regular months.
                    cmd.Parameters.AddWithValue("@ini", inicioMes);
                    cmd.Parameters.AddWithValue("@fin", finMes);
                }
                if (idPeriodo.HasValue) cmd.Parameters.AddWithValue("@per", idPeriodo.Value);
                if (colTipo) cmd.Parameters.AddWithValue("@t", (byte)tipoEf);
                // A NULL scalar becomes 1, so the first entry of a month and type is number 1.
                numero = Convert.ToInt32(cmd.ExecuteScalar() ?? 1);
            }

            // The header insert uses the same flags that decided which parameters RegistrarEnTrx
            // and RegistrarBorradorEnTrx add.
            string sqlIns = PolizaLibroSql.InsertEncabezado(
                new PolizaLibroSql.ColumnasOpcionales(colTipo, colPeriodo, colNumero, sonda.Ajuste, sonda.Razon),
                idPeriodo.HasValue, HorarioSistema.SqlAhora(), estatus, etiquetado);

            // Only the dimensions whose column exists are returned. Callers add a parameter only
            // for a non-null field.
            return new Identidad(sqlIns,
                colTipo    ? tipoEf : (TipoPoliza?)null,
                colPeriodo ? idPeriodo : null,
                colNumero  ? numero : null);
        }

        /// <summary>Un renglón de la póliza.</summary>
        public readonly record struct Partida(string Cuenta, string Concepto, decimal Cargo, decimal Abono,
            int? IdCentroCosto = null);

        /// <summary>El INSERT del encabezado con el tipo, periodo y número que se le asignaron.</summary>
        private readonly record struct Identidad(string Sql, TipoPoliza? Tipo, int? Periodo, int? Numero);

        /// <summary>
        /// Id is the key of the period row. Id 0 marks the default value that FirstOrDefault
        /// returns when nothing matches.
        /// </summary>
        private readonly record struct PeriodoLibro(int Id, PeriodoContable Periodo);

        // ================= Anular (extornar) una póliza =================

        /// <summary>
        /// Extorna una póliza: escribe su CONTRA-ASIENTO (mismas cuentas, cargos y
        /// abonos cambiados de lado) y MARCA a la original como anulada enlazándola
        /// con el contra-asiento (<c>IdPolizaAnulada</c>).
        /// <para>
        /// <c>null</c> si no pudo (en <paramref name="motivo"/> queda por qué). Jamás
        /// borra.
        /// </para>
        /// </summary>
        /// <param name="fechaDelHecho">
        /// La fecha del hecho que origina la anulación; con ella se decide en qué
        /// periodo cae el contra-asiento.
        /// </param>
        public static int? Anular(int idPoliza, string motivoUsuario, out string motivo,
            DateTime? fechaDelHecho = null)
        {
            motivo = "";
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(Anular), "IxriZo/Contabilidad/PolizaLibro.cs");
                using var trx = cnn.BeginTransaction();
                try
                {
                    int? idContra = AnularEnTrx(cnn, trx, idPoliza, motivoUsuario, out motivo, fechaDelHecho);
                    if (idContra is null) { try { trx.Rollback(); } catch { } return null; }
                    trx.Commit();
                    return idContra;
                }
                catch { try { trx.Rollback(); } catch { } throw; }
            }
            catch (Microsoft.Data.SqlClient.SqlException ex)
                when (ex.Number is 2601 or 2627)
            {
                // El índice único impide un segundo contra-asiento de la misma
                // póliza: otra caja se adelantó. Es un estado esperado de carrera,
                // no un error del código.
                motivo = $"La póliza #{idPoliza} YA tiene su contra-asiento: otra caja la anuló. " +
                         "Consulte de nuevo para verlo.";
                AppLogger.Warn($"[PolizaLibro.Anular] #{idPoliza}: {ex.Message}");
                return null;
            }
            catch (Exception ex)
            {
                motivo = "No se pudo anular la póliza: " + ex.Message;
                AppLogger.Error($"[PolizaLibro.Anular] #{idPoliza}: {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>
        /// Anula una póliza bajo la transacción de quien llama. Devuelve el <c>IdPoliza</c>
        /// del CONTRA-ASIENTO, o <c>null</c> si no pudo (en <paramref name="motivo"/> queda el
        /// motivo). No confirma: el llamador hace el <c>Commit</c>, de modo que extornar y
        /// el resto de su tarea se caen juntos.
        /// </summary>
        internal static int? AnularEnTrx(SqlConnection cnn, SqlTransaction trx, int idPoliza,
            string motivoUsuario, out string motivo, DateTime? fechaDelHecho = null)
        {
            // 1) Leer la póliza: cabecera + partidas + estatus (con UPDLOCK).
            var poliza = LeerParaAnular(cnn, trx, idPoliza);
            // The entry is read first, with UPDLOCK and HOLDLOCK. A second void of the same entry
            // waits here until the first transaction ends.
            if (poliza is null) { motivo = $"No se encontró la póliza #{idPoliza}."; return null; }

            // 2) Un corte de caja con una aclaración de sobrante vigente no se anula.
            if (string.Equals(poliza.Origen, Origenes.CorteCaja, StringComparison.OrdinalIgnoreCase))
            {
                // A cash-count entry with a live surplus clarification cannot be voided. The two
                // values returned feed the refusal message.
                var aclaracion = SobrantesCajaService.AclaracionVigenteDelCorte(cnn, trx, idPoliza);
                if (aclaracion.HasValue)
                {
                    motivo = PolizaAclaracionSobrantePlan.MotivoNoSeAnulaElCorte(poliza.Folio,
                        aclaracion.Value.Item1, aclaracion.Value.Item2);
                    return null;
                }
            }

            // 3) El plan de la anulación: si procede, con qué fecha y qué partidas.
            var razon = RazonSocialDe(cnn, trx, idPoliza);
            var periodos = ContabilidadService.LeerPeriodos(cnn, trx, null, razon);
            // The plan decides whether the void proceeds, the date of the contra-asiento and its
            // mirrored lines. An already voided entry or a contra-asiento is judged there from the
            // flags LeerParaAnular sets.
            var plan = PolizaAnulacionPlan.Calcular(poliza, periodos, motivoUsuario,
                HorarioSistema.Ahora().Date, fechaDelHecho);
            if (!plan.Emite)
            {
                motivo = plan.Motivo;
                return null;
            }

            // 4) Contra-asiento. El concepto y las partidas salen del plan.
            var partidas = new List<Partida>(plan.Partidas.Count);
            // The plan's lines are copied without cost centres, so the reversal has none.
            foreach (var x in plan.Partidas)
                partidas.Add(new Partida(x.Cuenta, x.Concepto, x.Cargo, x.Abono));
            // The contra-asiento uses origin "Anulacion", the original IdPoliza as its document,
            // and folio ANUL-{id}. The duplicate rule in RegistrarEnTrx therefore finds an
            // existing contra-asiento of this entry instead of writing a second one.
            int? idContra = RegistrarEnTrx(cnn, trx,
                modulo: poliza.Modulo,
                origen: "Anulacion",
                idDocumento: idPoliza,
                folio: $"ANUL-{idPoliza}",
                concepto: plan.Concepto,
                partidas: partidas,
                out motivo,
                idTienda: TiendaDe(cnn, trx, idPoliza),
                fecha: plan.Fecha,
                tipo: TipoPoliza.Diario,
                idRazonSocial: RazonSocialDe(cnn, trx, idPoliza));
            if (idContra is null)
            {
                // When the contra-asiento is refused, the reason from RegistrarEnTrx is kept
                // behind a prefix.
                motivo = "No se pudo escribir el contra-asiento: " + motivo;
                return null;
            }

            // YA estaba: este llamado no registró, encontró el contra-asiento de otro
            // y no marca; la marca ya la hizo quien lo escribió.
            if (YaEstaba(motivo))
            {
                motivo = $"La póliza #{idPoliza} YA tiene su contra-asiento (#{idContra}): otra caja la " +
                         "anuló. Consulte de nuevo para verlo.";
                return null;
            }

            // 5) Marcar la original y dar de baja su documento vigente.
            MarcarAnulada(cnn, trx, idPoliza, idContra.Value, motivoUsuario);
            // On success, motivo carries the plan's message, for example when the date was moved.
            motivo = plan.Motivo;
            return idContra;
        }

        /// <summary>La sucursal (tienda) de la póliza, o null.</summary>
        internal static int? TiendaDe(SqlConnection cnn, SqlTransaction trx, int idPoliza)
        {
            using var cmd = new SqlCommand(
                "SELECT IdTienda FROM dbo.Polizas WHERE IdPoliza = @id", cnn, trx);
            cmd.Parameters.AddWithValue("@id", idPoliza);
            var v = cmd.ExecuteScalar();
            // A missing row and a NULL column both give null.
            return v is null or DBNull ? null : Convert.ToInt32(v);
        }

        /// <summary>
        /// La razón social de la póliza, o null si la base no tiene la columna o la
        /// póliza no la trae.
        /// </summary>
        internal static int? RazonSocialDe(SqlConnection cnn, SqlTransaction trx, int idPoliza)
        {
            var sonda = Sondar(cnn, trx);
            // Without the column or the default function, the razón social is reported as null,
            // and callers fall back to the default razón social.
            if (!sonda.Razon) return null;
            using var cmd = new SqlCommand(
                "SELECT IdRazonSocial FROM dbo.Polizas WHERE IdPoliza = @id", cnn, trx);
            cmd.Parameters.AddWithValue("@id", idPoliza);
            var v = cmd.ExecuteScalar();
            return v is null or DBNull ? null : Convert.ToInt32(v);
        }

        /// <summary>
        /// Lee la póliza con los campos para anular, o <c>null</c> si no existe.
        /// </summary>
        private static PolizaParaAnular? LeerParaAnular(SqlConnection cnn, SqlTransaction trx, int idPoliza)
        {
            string modulo = "", origen = "", folio = "", concepto = "", estatus = "";
            DateTime fecha = default;
            bool anulada;
            var partidas = new List<PartidaIngreso>();

            // UPDLOCK + HOLDLOCK: la lectura de la póliza fuente serializa el
            // contra-asiento, para que dos cajas no la anulen a la vez.
            using (var cmd = new SqlCommand(@"
SELECT ISNULL(p.Modulo,N''), ISNULL(p.Origen,N''), ISNULL(p.Folio,N''), p.Fecha, ISNULL(p.Concepto,N''),
       ISNULL(p.Estatus,N'Registrada'),
       CASE WHEN " + PolizaLibroSql.ConContraAsiento("p") + @" THEN 1 ELSE 0 END
  FROM dbo.Polizas p WITH (UPDLOCK, HOLDLOCK) WHERE p.IdPoliza = @id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idPoliza);
                using var dr = cmd.ExecuteReader();
                if (!dr.Read()) return null;
                // The ISNULL calls in the query ensure GetString never meets a DBNull. Fecha has
                // no such guard.
                modulo = dr.GetString(0); origen = dr.GetString(1); folio = dr.GetString(2);
                fecha = dr.GetDateTime(3); concepto = dr.GetString(4); estatus = dr.GetString(5);
                anulada = dr.GetInt32(6) == 1;
            }

            // The lines are read in insertion order, so the mirrored reversal keeps the same
            // order.
            using (var cmd = new SqlCommand(@"
SELECT ISNULL(Cuenta,N''), ISNULL(Concepto,N''), ISNULL(Cargo,0), ISNULL(Abono,0)
  FROM dbo.PolizaPartidas WHERE IdPoliza = @id ORDER BY IdPartida", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idPoliza);
                using var dr = cmd.ExecuteReader();
                while (dr.Read())
                    partidas.Add(new PartidaIngreso(dr.GetString(0), dr.GetString(1),
                        dr.GetDecimal(2), dr.GetDecimal(3)));
            }

            // An entry whose origin is Anulacion is itself a contra-asiento, and the plan is told
            // so.
            bool esContraAsiento = string.Equals(origen, "Anulacion", StringComparison.OrdinalIgnoreCase);
            return new PolizaParaAnular(idPoliza, modulo, origen, folio, fecha, concepto, estatus,
                esContraAsiento, partidas, anulada);
        }

        /// <summary>
        /// Da de baja (no borra) el documento vigente de la póliza original y, si la
        /// columna <c>IdPolizaAnulada</c> existe, enlaza el contra-asiento con ella y
        /// escribe el motivo, la fecha y el usuario de la cancelación.
        /// </summary>
        private static void MarcarAnulada(SqlConnection cnn, SqlTransaction trx,
            int idPoliza, int idContraAsiento, string motivoUsuario)
        {
            // El documento anterior queda INACTIVO (Vigente=0), no borrado.
            using (var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.PolizaDocumentos','U') IS NOT NULL
    UPDATE dbo.PolizaDocumentos SET Vigente = 0 WHERE IdPoliza = @p AND Vigente = 1;", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@p", idPoliza);
                cmd.ExecuteNonQuery();
            }

            // La columna IdPolizaAnulada puede no existir aún en una base que no ha
            // migrado: se detecta y se omite sin romper la anulación.
            bool colExiste;
            using (var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Polizas','IdPolizaAnulada') IS NULL THEN 0 ELSE 1 END",
                cnn, trx))
                colExiste = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            // Without the IdPolizaAnulada column, nothing links the two entries, and cancellation
            // details are not stored.
            if (!colExiste) return;

            string motivo = (motivoUsuario ?? "").Trim();
            // The reason is trimmed and cut to 300 characters before storing. For example, a
            // 350-character reason keeps only its first 300.
            if (motivo.Length > 300) motivo = motivo.Substring(0, 300);
            // The link is stored on the contra-asiento, pointing back to the original. The reason,
            // time and user are stored on the original.
            string sql = @"
UPDATE dbo.Polizas SET IdPolizaAnulada = @orig WHERE IdPoliza = @contra;
UPDATE dbo.Polizas
   SET MotivoCancelacion = @motivo,
       FechaCancelacion = " + HorarioSistema.SqlAhora() + @",
       IdUsuarioCancela = @u
 WHERE IdPoliza = @orig;";
            using var cmd2 = new SqlCommand(sql, cnn, trx);
            cmd2.Parameters.AddWithValue("@orig", idPoliza);
            cmd2.Parameters.AddWithValue("@contra", idContraAsiento);
            cmd2.Parameters.AddWithValue("@motivo", motivo);
            cmd2.Parameters.AddWithValue("@u", (object?)Program.UsuarioActual?.IdUsuario ?? DBNull.Value);
            cmd2.ExecuteNonQuery();
        }

        // ================= Consultas =================

        /// <summary>
        /// Cabecera de las pólizas en un rango de fechas, opcionalmente filtrada por
        /// módulo. Estatus calculado: 'Anulada' si la póliza ya tiene su
        /// contra-asiento; si no, el de la columna ('Registrada' si viene NULL).
        /// </summary>
        public static DataTable ObtenerPolizas(DateTime desde, DateTime hasta, string? modulo = null)
        {
            var tabla = new DataTable();
            using var cnn = SqlConnectionFactory.OpenNew(
                nameof(ObtenerPolizas), "IxriZo/Contabilidad/PolizaLibro.cs");
            using var cmd = new SqlCommand(
                "SELECT p.IdPoliza, p.Modulo, p.Origen, p.IdDocumento, p.Folio, p.Fecha, p.Concepto" +
                ", p.TotalCargos, p.TotalAbonos" +
                ", CASE WHEN " + PolizaLibroSql.ConContraAsiento("p")
                    + " THEN N'Anulada'"
                    + " ELSE ISNULL(p.Estatus, N'Registrada') END AS Estatus" +
                ", p.IdTienda, p.IdUsuario" +
                "  FROM dbo.Polizas p\n" +
                " WHERE CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta\n" +
                "   AND (@modulo IS NULL OR p.Modulo = @modulo)\n" +
                " ORDER BY p.Fecha, p.IdPoliza", cnn);
            cmd.Parameters.AddWithValue("@desde", desde.Date);
            cmd.Parameters.AddWithValue("@hasta", hasta.Date);
            // A null module removes the filter and lists every module.
            cmd.Parameters.AddWithValue("@modulo", (object?)modulo ?? DBNull.Value);

            using var da = new SqlDataAdapter(cmd);
            da.Fill(tabla);
            return tabla;
        }

        /// <summary>
        /// Las pólizas de un documento (módulo, origen e id), con el mismo estatus
        /// calculado que <see cref="ObtenerPolizas"/>.
        /// </summary>
        public static DataTable ObtenerPorDocumento(string modulo, string origen, int idDocumento)
        {
            var tabla = new DataTable();
            using var cnn = SqlConnectionFactory.OpenNew(
                nameof(ObtenerPorDocumento), "IxriZo/Contabilidad/PolizaLibro.cs");
            using var cmd = new SqlCommand(
                "SELECT p.IdPoliza, p.Modulo, p.Origen, p.IdDocumento, p.Folio, p.Fecha, p.Concepto" +
                ", p.TotalCargos, p.TotalAbonos" +
                ", CASE WHEN " + PolizaLibroSql.ConContraAsiento("p")
                    + " THEN N'Anulada'"
                    + " ELSE ISNULL(p.Estatus, N'Registrada') END AS Estatus" +
                ", p.IdTienda, p.IdUsuario" +
                "  FROM dbo.Polizas p\n" +
                " WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento = @d\n" +
                " ORDER BY p.IdPoliza", cnn);
            cmd.Parameters.AddWithValue("@m", modulo);
            cmd.Parameters.AddWithValue("@o", origen);
            cmd.Parameters.AddWithValue("@d", idDocumento);
            using var da = new SqlDataAdapter(cmd);
            da.Fill(tabla);
            return tabla;
        }

        /// <summary>Renglones de una póliza.</summary>
        public static DataTable ObtenerPartidas(int idPoliza)
        {
            var tabla = new DataTable();
            using var cnn = SqlConnectionFactory.OpenNew(
                nameof(ObtenerPartidas), "IxriZo/Contabilidad/PolizaLibro.cs");
            using var cmd = new SqlCommand(
                "SELECT d.IdPartida, d.Cuenta, d.Concepto, d.Cargo, d.Abono\n" +
                "  FROM dbo.PolizaPartidas d\n" +
                " WHERE d.IdPoliza = @p\n" +
                " ORDER BY d.IdPartida", cnn);
            cmd.Parameters.AddWithValue("@p", idPoliza);
            using var da = new SqlDataAdapter(cmd);
            da.Fill(tabla);
            return tabla;
        }

        /// <summary>Los módulos que registran pólizas.</summary>
        public static class Modulos
        {
            /// <summary>
            /// These strings are stored in Polizas.Modulo and matched by equality in the duplicate
            /// and document queries, so changing one separates the existing entries from new ones.
            /// </summary>
            public const string Produccion = "Produccion", Nomina = "Nomina", Traspaso = "Traspaso";
            public const string Ingresos = "Ingresos", Costo = "Costo", Inventario = "Inventario", Caja = "Caja", Manual = "Manual";
            public const string Gastos = "Gastos", Cierre = "Cierre", Clientes = "Clientes";
            public const string Proveedores = "Proveedores", Compras = "Compras";
            public const string ActivosFijos = "ActivosFijos", Bancos = "Bancos";
        }

        /// <summary>Los documentos de origen de las pólizas.</summary>
        public static class Origenes
        {
            /// <summary>
            /// These strings are stored in Polizas.Origen and take part in the duplicate rule. A
            /// renamed value would let a document be posted a second time.
            /// </summary>
            public const string OrdenProduccion = "OrdenProduccion";
            public const string CancelacionOrdenProduccion = "CancelacionOrdenProduccion";
            public const string PeriodoNomina = "PeriodoNomina";
            public const string PeriodoNominaPatronal = "PeriodoNominaPatronal";
            public const string Traspaso = "Traspaso";
            public const string LiquidacionFranquicia = "LiquidacionFranquicia";
            public const string DevolucionConsignacion = "DevolucionConsignacion";
            public const string PagoProveedor = "PagoProveedor";
            public const string Compra = "Compra";
            public const string Depreciacion = "Depreciacion";
            public const string BajaActivo = "BajaActivo";
            public const string VentasDia = "VentasDia";
            public const string CostoVentasDia = "CostoVentasDia";
            // La cancelación de una venta lleva dos asientos: el de la venta y el de su costo.
            public const string CancelacionVenta = "CancelacionVenta";
            /// <summary>
            /// This is kept separate from CancelacionVenta, so each of the two cancellation entries
            /// passes the one-per-document rule on its own.
            /// </summary>
            public const string CancelacionVentaCosto = "CancelacionVentaCosto";
            public const string CobroCliente = "CobroCliente";
            public const string DevolucionVenta = "DevolucionVenta";
            public const string NotaCreditoCliente = "NotaCreditoCliente";
            public const string CancelacionNotaCreditoCliente = "CancelacionNotaCreditoCliente";
            public const string DescuentoPactado = "DescuentoPactadoCliente";
            public const string CancelacionDescuentoPactado = "CancelacionDescuentoPactado";
            public const string RebajaCliente = "RebajaCliente";
            public const string CancelacionRebajaCliente = "CancelacionRebajaCliente";
            public const string RebajaProveedor = "RebajaProveedor";
            public const string CreditoProveedorAplicado = "CreditoProveedorAplicado";
            public const string RecargasMonederoDia = "RecargasMonederoDia";
            public const string PuntosLealtadDia = "PuntosLealtadDia";
            /// <summary>
            /// The void path compares this value without regard to case, to decide whether a
            /// surplus clarification must be checked.
            /// </summary>
            public const string CorteCaja = "CorteCaja";
            public const string DevolucionSaldo = "DevolucionSaldoCliente";
            public const string CancelacionDevolucionSaldo = "CancelacionDevolucionSaldo";
            public const string AnticipoCliente = "AnticipoCliente";
            public const string DevolucionAnticipo = "DevolucionAnticipo";
            public const string InventarioDia = "InventarioDia";
            public const string DevolucionProveedor = "DevolucionProveedor";
            public const string CancelacionDevolucionProveedor = "CancelacionDevolucionProveedor";
            public const string NotaCreditoProveedor = "NotaCreditoProveedor";
            public const string RepartoPropina = "RepartoPropina";
            public const string FacturaDirecta = "FacturaDirecta";
            public const string CancelacionFacturaDirecta = "CancelacionFacturaDirecta";
            public const string TraspasoCaja = "TraspasoCaja";
            public const string TraspasoAlmacen = "TraspasoAlmacen";
            public const string TraspasoAlmacenOrigen = "TraspasoAlmacenOrigen";
            public const string PerdidaTraspaso = "PerdidaTraspaso";
            public const string AperturaInventarioDia = "AperturaInventarioDia";
            public const string CargoClienteIva = "CargoClienteIva";
            public const string CancelacionCargoClienteIva = "CancelacionCargoClienteIva";
            public const string CargoProveedorIva = "CargoProveedorIva";
            public const string CancelacionCargoProveedorIva = "CancelacionCargoProveedorIva";
        }
    }
}
