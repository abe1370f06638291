using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using IxriZo.Configuracion;
using IxriZo.Core.Cajas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;
using Microsoft.Data.SqlClient;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Política para los traspasos de caja pendientes al cerrar un turno.
    /// <para>
    /// <b>Un traspaso pendiente es dinero en tránsito entre cajas.</b> Según la configuración
    /// (<c>TRASPASO_CAJA_PENDIENTES_AL_CERRAR</c>), al cerrar el turno:
    /// </para>
    /// <list type="bullet">
    ///   <item>los traspasos que salen de este turno se cancelan;</item>
    ///   <item>los que esperan llegar a esta caja se rechazan;</item>
    ///   <item>o el cierre se bloquea hasta que se resuelvan.</item>
    /// </list>
    /// <para>
    /// Sin conexión y sin la tabla de traspasos en la copia local, el corte se hace pero deja
    /// constancia en la auditoría y en <c>Observaciones</c> de que no se pudieron comprobar.
    /// </para>
    /// </summary>
    internal static class TraspasoCajaCierre
    {
        public const string ClaveAccion = "TRASPASO_CAJA_PENDIENTES_AL_CERRAR";
        public const string ClaveSaldoCero = "TRASPASO_CAJA_CIERRE_EXIGE_SALDO_CERO";
        public const string NoSePudoComprobar = "No se pudo comprobar los traspasos pendientes";

        /// <summary>
        /// Constancia en <c>CorteCaja.Observaciones</c> cuando al cerrar, sin conexión, no hubo
        /// forma de comprobar los traspasos pendientes.
        /// </summary>
        public const string SinTablaSinConexion =
            "Corte Z sin conexión: no se pudieron comprobar los traspasos pendientes " +
            "(la copia local no tiene la tabla de traspasos).";

        /// <summary>Acción que queda en la auditoría junto con esa constancia.</summary>
        public const string AccionAuditoriaSinTabla = "CorteZSinComprobarTraspasos";

        /// <summary>
        /// Tiempo máximo, en segundos, de cada lectura.
        /// </summary>
        private const int EsperaLecturaSeg = 15;

        /// <summary>
        /// Primera revisión, <b>antes</b> del corte, en una conexión propia que no participa en la
        /// transacción del corte. Devuelve el motivo que impide cerrar, o <c>null</c>. La decisión
        /// de verdad la toma <see cref="AplicarAlCerrar"/> dentro de la transacción.
        /// </summary>
        public static string? MotivoAntesDelCorte(int idTienda, int? idCaja, Func<decimal> efectivoEsperado)
        {
            return Revisar(idTienda, idCaja, efectivoEsperado).Bloqueo;
        }

        /// <summary>
        /// La misma lectura y la misma decisión que <see cref="AplicarAlCerrar"/>, pero <b>sin</b>
        /// resolver nada: devuelve el bloqueo, si lo hay, y el aviso de lo que el cierre va a hacer.
        /// </summary>
        public static Revision Revisar(int idTienda, int? idCaja, Func<decimal> efectivoEsperado)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("Revisar");
                // Sin turno abierto no hay nada que revisar.
                if (CajaService.ObtenerAperturaEnTrx(cnn, null, idTienda, idCaja) is not int idTurno)
                    return new Revision(Bloqueo: null, Aviso: null);

                var juicio = Juzgar(cnn, null, idTienda, idCaja, idTurno, efectivoEsperado);
                if (juicio.Decision.Bloquea)
                    return new Revision(juicio.Decision.Motivo, juicio.Aviso);

                // Lo que el cierre va a hacer con cada uno: cancelar el suyo, rechazar el ajeno, o
                // dejarlos estar.
                string? resolucion = TraspasoCajaReglas.AvisoResolucionAlCerrar(
                    juicio.Pendientes.Select(p => p.Turno).ToList(),
                    juicio.Decision, yaResueltos: false);

                // The "no table, offline" notice takes priority over the resolution notice; both
                // are never shown together.
                return new Revision(Bloqueo: null,
                    Aviso: juicio.Aviso ?? (resolucion is null ? null : ConPunto(resolucion)));
            }
            catch (Exception ex)
            {
                // Every failure, whether connection, timeout or data, is treated as "could not
                // check" and blocks the close. The folio links the cashier's message to the logged
                // error.
                string folio = ErroresUi.Registrar("TraspasoCajaCierre.MotivoAntesDelCorte",
                    ex, $"tienda={idTienda} caja={idCaja}");
                // Si no se pudo comprobar, el cierre se bloquea y se pide intentar de nuevo.
                return new Revision(
                    $"{NoSePudoComprobar} (folio {folio}): " +
                    $"{Minuscula(ErroresUi.MotivoLegible(ex)).TrimEnd('.')}. " +
                    $"Sin esa comprobación la caja no se cierra; intente de nuevo en unos segundos",
                    null);
            }
        }

        /// <summary>
        /// Resultado de la revisión previa al corte: el motivo que bloquea el cierre y el aviso
        /// para el cajero.
        /// </summary>
        public sealed record Revision(string? Bloqueo, string? Aviso);

        /// <summary>
        /// Lo que el cierre del turno hizo con los traspasos: el aviso para el cajero y la
        /// constancia para <c>Observaciones</c>, que se une con <see cref="ConConstancia"/>.
        /// </summary>
        public sealed record AlCerrar(string? Aviso, string? Observacion)
        {
            public static readonly AlCerrar Nada = new(null, null);
        }

        // ---------------------------------------------------------------------
        // Dentro de la transacción del corte
        // ---------------------------------------------------------------------

        /// <summary>
        /// Aplica la política dentro de la transacción del corte. Devuelve el aviso del corte y una
        /// constancia para <c>Observaciones</c> (que el llamador la una con
        /// <see cref="ConConstancia"/>, que respeta el ancho de la columna).
        /// <para>
        /// <b>Los candados, en dos pasadas.</b> Primero se toman los candados de los turnos de
        /// origen de todos los pendientes, en orden por id, y se vuelve a leer todo bajo ellos: la
        /// segunda lectura es la que decide. Si al resolver un traspaso ya estaba Cancelado o
        /// Rechazado no se cuenta; si cambió de otro modo o ya no existe, el corte no sigue.
        /// </para>
        /// </summary>
        public static AlCerrar AplicarAlCerrar(SqlConnection cnn, SqlTransaction trx,
            int idTienda, int? idCaja, int idTurno, decimal efectivoEsperado, int idUsuario,
            DateTime ahora, string? folioTurno = null)
        {
            // First read inside the transaction. Any read failure becomes an
            // InvalidOperationException that explains the check could not be done, so the caller
            // rolls back the whole close.
            var juicio = Comprobando(() => Juzgar(cnn, trx, idTienda, idCaja, idTurno, () => efectivoEsperado));
            if (juicio.Decision.Bloquea)
                throw new InvalidOperationException(TextoDelZ(juicio.Decision.Motivo));

            // A notice exists only in the "no table, offline" case. Then there are no pending
            // transfers to lock or resolve, and the audit record must be written before returning.
            // If that write throws, the close is blocked.
            if (juicio.Aviso is not null)
            {
                // Sin conexión y sin la tabla: el corte se hace, pero deja constancia en la
                // auditoría y en Observaciones; si no se puede escribir, el cierre no se hace.
                string constancia = DejarConstanciaSinTabla(cnn, trx, idCaja, idTurno, folioTurno);
                return new AlCerrar(juicio.Aviso, constancia);
            }

            if (juicio.Pendientes.Count == 0)
                return AlCerrar.Nada;

            // Dos pasadas de candados y decisiones (ver el encabezado). La primera toma la tanda
            // entera en orden de id; la segunda vuelve a leerlo todo bajo los candados y es la
            // que decide.
            var tomados = new HashSet<int>();
            TomarCandados(cnn, trx, juicio.Pendientes.Select(p => p.IdTurnoOrigen), tomados);
            // This second read is the one that decides: under the locks a pending transfer may
            // already have been resolved by another operation, and a new one may have appeared, so
            // the first list is only used to choose which locks to take.
            juicio = Comprobando(() => Juzgar(cnn, trx, idTienda, idCaja, idTurno, () => efectivoEsperado));
            if (juicio.Decision.Bloquea)
                throw new InvalidOperationException(TextoDelZ(juicio.Decision.Motivo));
            // Los que aparecieron en la segunda lectura también se toman antes de resolver.
            TomarCandados(cnn, trx, juicio.Pendientes.Select(p => p.IdTurnoOrigen), tomados);
            // Every id in Cancelar and Rechazar comes from this same second read, so the
            // dictionary lookups below are expected to find it; a duplicate IdTraspasoCaja would
            // make ToDictionary throw, and the query returns one row per id.
            var PorId = juicio.Pendientes.ToDictionary(p => p.Turno.IdTraspasoCaja);

            var canceladosOrigen = new List<int>();
            var rechazadosDestino = new List<int>();
            foreach (int id in juicio.Decision.Cancelar)
                if (Resolver(cnn, trx, PorId[id], "Cancelado", "Cancelado al cerrar el turno de origen", idUsuario, ahora))
                    canceladosOrigen.Add(id);
            foreach (int id in juicio.Decision.Rechazar)
                if (Resolver(cnn, trx, PorId[id], "Rechazado", "Rechazado al cerrar el turno de destino", idUsuario, ahora))
                    rechazadosDestino.Add(id);

            // Logs only when something was actually resolved; transfers skipped because they were
            // already final do not count.
            if (canceladosOrigen.Count + rechazadosDestino.Count > 0)
                AppLogger.Info($"[TraspasoCajaCierre] turno {idTurno}: al cerrar se cancelaron {canceladosOrigen.Count} y se rechazaron {rechazadosDestino.Count} traspasos pendientes (CancelarAutomatico).");

            // El aviso vuelve a armarse con los que de verdad se resolvieron.
            string? avisoCorte = TraspasoCajaReglas.AvisoResolucionAlCerrar(
                juicio.Pendientes.Select(p => p.Turno).ToList(),
                juicio.Decision with { Cancelar = canceladosOrigen, Rechazar = rechazadosDestino },
                yaResueltos: true);
            return new AlCerrar(avisoCorte is null ? null : ConPunto(avisoCorte), null);
        }

        /// <summary>
        /// Une la constancia al texto libre del turno (<c>Observaciones</c>) respetando el largo
        /// de la columna.
        /// </summary>
        internal static string ConConstancia(SqlConnection cnn, SqlTransaction trx, string? observaciones, string? constancia)
        {
            // With no record to add, the notes are returned unchanged, with null turned into "",
            // and the column length is not read.
            if (string.IsNullOrWhiteSpace(constancia)) return observaciones ?? "";
            int max = CajaService.LargoObservacionesCorte(cnn, trx, EsperaLecturaSeg);
            // The length comes from the column itself, so the appended record is fitted to
            // whatever size the table really has.
            return ObservacionCorte.Anexar(observaciones, constancia, SinTablaSinConexion, max);
        }

        /// <summary>
        /// El motivo de bloqueo con la cabecera común del Corte Z y punto final.
        /// </summary>
        internal static string TextoDelZ(string? motivo)
        {
            // A blank reason falls back to the generic "could not check" text, so the message
            // never ends with just a colon.
            string texto = string.IsNullOrWhiteSpace(motivo) ? NoSePudoComprobar : motivo!;
            return "No se puede cerrar la caja: " + Minuscula(ConPunto(texto));
        }

        /// <summary>
        /// El texto sin espacios al final y terminado en punto.
        /// </summary>
        internal static string ConPunto(string motivo)
        {
            // Trailing spaces are trimmed first, so "abc. " counts as already ending in a period
            // and becomes "abc.".
            if (!motivo.TrimEnd().EndsWith('.'))
                return motivo.TrimEnd() + ".";
            return motivo.TrimEnd();
        }

        // ---------------------------------------------------------------------
        // Detalles
        // ---------------------------------------------------------------------

        /// <summary>
        /// Lectura y decisión, compartidas por <see cref="Revisar"/> (en su propia conexión) y
        /// <see cref="AplicarAlCerrar"/> (dentro de la transacción). Una sola, porque la revisión
        /// y el corte no pueden discrepar.
        /// </summary>
        private static Juicio Juzgar(SqlConnection cnn, SqlTransaction? trx, int idTienda, int? idCaja,
            int idTurno, Func<decimal> efectivoEsperado)
        {
            (bool Leida, IReadOnlyList<Pendiente> Pendientes) = LeerPendientes(cnn, trx, idTurno, idCaja);
            TraspasoCajaReglas.AccionAlCerrar accion = TraspasoCajaReglas
                .LeerAccionAlCerrar(LeerGlobal(cnn, trx, ClaveAccion));
            bool exigeSaldoCero = TraspasoCajaReglas
                .LeerBool(ConfigService.ResolverEnBase(cnn, trx, ClaveSaldoCero, idTienda, idCaja), false);

            // Offline is only checked when it can change the outcome: when there are pending
            // transfers, or when the table could not be read. With an empty, readable table the
            // decision does not depend on the connection.
            bool sinConexion = (Pendientes.Count > 0 || !Leida) && SinConexion(cnn);
            var decision = TraspasoCajaReglas.DecidirCierre(
                Pendientes.Select(p => p.Turno).ToList(),
                accion, enColaSinSincronizar: 0,
                exigeSaldoCero, exigeSaldoCero ? efectivoEsperado() : 0m,
                sinConexion: sinConexion && Pendientes.Count > 0);

            // El aviso solo sale cuando la copia local no tiene la tabla y no hay conexión: la
            // lectura no se pudo hacer.
            string? aviso = !Leida && sinConexion ? SinTablaSinConexion : null;

            return new Juicio(decision, Pendientes, aviso);
        }

        /// <summary>
        /// Los traspasos pendientes que salen de este turno o llegan a esta caja.
        /// <c>Leida = false</c> cuando la base no tiene la tabla de traspasos.
        /// </summary>
        private static (bool Leida, IReadOnlyList<Pendiente> Pendientes) LeerPendientes(SqlConnection cnn,
            SqlTransaction? trx, int idTurno, int? idCaja)
        {
            // La copia local puede no tener la tabla de traspasos.
            using var cat = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.TraspasosCaja', N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx)
            { CommandTimeout = EsperaLecturaSeg };
            // OBJECT_ID with type 'U' returns NULL when there is no user table by that name, so
            // the result is 0 in that case and the read is reported as not done rather than
            // failing on a missing table.
            if (Convert.ToInt32(cat.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) != 1)
                return (false, Array.Empty<Pendiente>());

            using var LeerPendientes = new SqlCommand(@"
SELECT t.IdTraspasoCaja, t.Folio,
       CAST(CASE WHEN t.IdTurnoOrigen = @IdTurno THEN 1 ELSE 0 END AS BIT) AS EsSaliente,
       t.Monto, t.IdFormaPago, ISNULL(f.Nombre, N'') AS FormaPago,
       CASE WHEN t.IdTurnoOrigen = @IdTurno THEN t.IdCajaDestino ELSE t.IdCajaOrigen END AS IdOtraCaja,
       t.IdTurnoOrigen
  FROM dbo.TraspasosCaja t
  LEFT JOIN dbo.FormasPago f ON f.IdFormaPago = t.IdFormaPago
 WHERE t.Estatus = N'Pendiente' AND (t.IdTurnoOrigen = @IdTurno OR t.IdCajaDestino = @IdCaja)
 ORDER BY t.IdTraspasoCaja", cnn, trx)
            { CommandTimeout = EsperaLecturaSeg };
            LeerPendientes.Parameters.Add("@IdTurno", System.Data.SqlDbType.Int).Value = idTurno;
            // When the register is null, @IdCaja is NULL and "IdCajaDestino = NULL" never matches,
            // so only transfers leaving this shift are returned.
            LeerPendientes.Parameters.Add("@IdCaja", System.Data.SqlDbType.Int).Value = (object?)idCaja ?? DBNull.Value;
            var crudos = new List<(int Id, string Folio, bool EsSaliente, decimal Monto, string FormaPago, int IdOtraCaja, int IdTurnoOrigen)>();
            using (var r = LeerPendientes.ExecuteReader())
                while (r.Read())
                    crudos.Add((
                        Convert.ToInt32(r["IdTraspasoCaja"], System.Globalization.CultureInfo.InvariantCulture),
                        Convert.ToString(r["Folio"], System.Globalization.CultureInfo.InvariantCulture) ?? "",
                        Convert.ToBoolean(r["EsSaliente"], System.Globalization.CultureInfo.InvariantCulture),
                        Convert.ToDecimal(r["Monto"], System.Globalization.CultureInfo.InvariantCulture),
                        Convert.ToString(r["FormaPago"], System.Globalization.CultureInfo.InvariantCulture) ?? "",
                        Convert.ToInt32(r["IdOtraCaja"], System.Globalization.CultureInfo.InvariantCulture),
                        Convert.ToInt32(r["IdTurnoOrigen"], System.Globalization.CultureInfo.InvariantCulture)));
            if (crudos.Count == 0)
                return (true, Array.Empty<Pendiente>());

            // El nombre de la otra caja se toma del catálogo, fuera de la consulta de pendientes.
            var cajas = CatalogoCajas.Listar(cnn, trx, soloActivas: false, out _);
            // A register missing from the catalog, inactive ones included, is shown as "Caja {id}"
            // instead of failing.
            string Nombre(int id) => cajas.FirstOrDefault(c => c.IdCaja == id)?.Nombre ?? $"Caja {id}";

            var pendientes = crudos
                .Select(f => new Pendiente(new TraspasoCajaReglas.PendienteTurno(
                        f.Id, f.Folio, f.EsSaliente, f.Monto, f.FormaPago, Nombre(f.IdOtraCaja)),
                    f.IdTurnoOrigen))
                .ToList();
            return (true, pendientes);
        }

        /// <summary>
        /// Deja en la auditoría, dentro de la transacción, la constancia de que el corte se hizo
        /// sin poder comprobar los traspasos pendientes, y la devuelve para <c>Observaciones</c>.
        /// Si no se puede escribir, el cierre no se hace.
        /// </summary>
        private static string DejarConstanciaSinTabla(SqlConnection cnn, SqlTransaction trx,
            int? idCaja, int idTurno, string? folioTurno)
        {
            try
            {
                // An id not found in the catalog is written as "Caja {id}"; a close with no
                // register still leaves a readable line in the audit.
                string caja = idCaja is int id
                    ? $"{CatalogoCajas.Buscar(cnn, trx, id, out _)?.Nombre ?? $"Caja {id}"} (IdCaja {id})"
                    : "sin caja (IdCaja —)";
                string turno = string.IsNullOrWhiteSpace(folioTurno)
                    ? $"(IdCorteCaja {idTurno})"
                    : $"{folioTurno.Trim()} (IdCorteCaja {idTurno})";
                // For example: "…tabla de traspasos). Caja: Caja 3 (IdCaja 3); turno: (IdCorteCaja
                // 120)." when there is no shift folio.
                string constancia = $"{SinTablaSinConexion} Caja: {caja}; turno: {turno}.";
                AuditLogService.LogEnTrx(cnn, trx, "Caja", AccionAuditoriaSinTabla, constancia, "CorteCaja",
                    idTurno.ToString(System.Globalization.CultureInfo.InvariantCulture), "Warning",
                    "TraspasoCajaCierre.AplicarAlCerrar");
                return constancia;
            }
            catch (Exception ex)
            {
                // Without this record the close would leave no sign that the transfers were never
                // checked, so a failed write blocks the close.
                throw new InvalidOperationException(
                    "No se puede cerrar la caja: sin conexión, el corte deja constancia de que no se " +
                    "pudieron comprobar los traspasos pendientes, y la constancia no se pudo escribir (" +
                    Minuscula(ErroresUi.MotivoLegible(ex)).TrimEnd('.') + "). Intente de nuevo en unos segundos.", ex);
            }
        }

        /// <summary>
        /// Valor global de <c>ConfiguracionSistema</c>, o cadena vacía si no está.
        /// </summary>
        private static string LeerGlobal(SqlConnection cnn, SqlTransaction? trx, string clave)
        {
            using var cmd = new SqlCommand(
                "SELECT Valor FROM dbo.ConfiguracionSistema WHERE Clave = @Clave", cnn, trx)
            { CommandTimeout = EsperaLecturaSeg };
            cmd.Parameters.Add("@Clave", System.Data.SqlDbType.NVarChar, 200).Value = clave;
            // A missing key gives null from ExecuteScalar, which becomes "". How "" is read is
            // left to LeerAccionAlCerrar.
            return Convert.ToString(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Si el punto de venta trabaja en modo local o la conexión es a la base local.
        /// </summary>
        private static bool SinConexion(SqlConnection cnn)
        {
            return ConexionRouter.EnModoLocal || TraspasoCajaService.EsBaseLocal(cnn);
        }

        /// <summary>
        /// Toma los candados de los turnos de origen de los traspasos, en orden por id para que dos
        /// cierres que toman candados cruzados no se queden esperándose.
        /// </summary>
        private static void TomarCandados(SqlConnection cnn, SqlTransaction trx,
            IEnumerable<int> turnos, HashSet<int> tomados)
        {
            // Ids that are zero or negative are skipped, and repeated ids are reduced to one.
            // Sorting ascending means two closes that share shifts ask for them in the same order,
            // so neither holds one lock while waiting for the other.
            foreach (int t in turnos.Where(t => t > 0 && !tomados.Contains(t)).Distinct().OrderBy(t => t).ToList())
            {
                // Un candado que no se obtuvo a tiempo quiere decir que otra operación de traspaso
                // está en curso: el corte no sigue.
                if (!Comprobando(() => TraspasoCajaService.TomarCandadoTurno(cnn, trx, t)))
                    throw new InvalidOperationException(
                        "No se puede cerrar la caja en este momento: otra operación de traspaso " +
                        "entre cajas está en curso. Espere unos segundos y vuelva a intentar el corte.");
                // A shift is marked as taken only after its lock succeeds; if one fails, the
                // exception stops the close and the transaction releases the locks already held.
                tomados.Add(t);
            }
        }

        /// <summary>
        /// Resuelve un traspaso y dice si fue este cierre el que lo movió. Si ya estaba Cancelado
        /// o Rechazado, no cuenta ni se toca; si quedó en otro estatus o ya no existe, se para el
        /// cierre.
        /// </summary>
        private static bool Resolver(SqlConnection cnn, SqlTransaction trx, Pendiente p,
            string nuevo, string motivo, int idUsuario, DateTime ahora)
        {
            int resuelto = Comprobando(() => TraspasoCajaService.ResolverEnTx(cnn, trx, p.Turno.IdTraspasoCaja,
                nuevo, idUsuario, motivo, null, ahora));
            // 1 means this close moved the transfer. Any other count means something else got
            // there first, and the current status decides what happens next.
            if (resuelto == 1) return true;

            // Lo que hay de verdad en la tabla.
            string actual = Comprobando(() =>
            {
                using var ch = new SqlCommand(
                    "SELECT Estatus FROM dbo.TraspasosCaja WHERE IdTraspasoCaja = @Id", cnn, trx);
                ch.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = p.Turno.IdTraspasoCaja;
                return Convert.ToString(ch.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) ?? "";
            });
            // Another operation already left it in the same kind of final state this close was
            // aiming for, so it is not counted and the close continues. Any other status, or an
            // empty string for a missing row, stops the close.
            if (actual is "Rechazado" or "Cancelado")
            {
                AppLogger.Info($"[TraspasoCajaCierre] el traspaso {p.Turno.Folio} ya estaba {actual} al cerrar el turno: no se tocó.");
                return false;
            }
            throw new InvalidOperationException(
                $"No se puede cerrar la caja: el traspaso {p.Turno.Folio} cambió mientras se cerraba el turno " +
                (actual.Length == 0 ? "(ya no existe)" : $"(quedó {actual})") + ". Vuelva a intentar el corte.");
        }

        /// <summary>
        /// Una lectura que falla por la conexión o la base no es «no se puede cerrar»: no se pudo
        /// mirar, y el cajero debe saberlo.
        /// </summary>
        private static T Comprobando<T>(Func<T> lectura)
        {
            // Any exception is wrapped, including ones thrown on purpose inside the read; the
            // original is kept as InnerException.
            try { return lectura(); }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"No se puede cerrar la caja: {Minuscula(NoSePudoComprobar)} " +
                    $"({Minuscula(ErroresUi.MotivoLegible(ex)).TrimEnd('.')}). " +
                    $"Intente de nuevo en unos segundos.", ex);
            }
        }

        /// <summary>
        /// El texto con la primera letra en minúscula.
        /// </summary>
        private static string Minuscula(string s)
        {
            // The empty string is returned as is, which avoids indexing s[0].
            if (s.Length == 0) return s;
            return char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        private sealed record Pendiente(TraspasoCajaReglas.PendienteTurno Turno, int IdTurnoOrigen);

        private sealed record Juicio(TraspasoCajaReglas.DecisionCierre Decision,
            IReadOnlyList<Pendiente> Pendientes, string? Aviso);
    }
}
