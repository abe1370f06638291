/*
 * Posts accounting entries (pólizas) for documents left without one: cancelled collections have
 * their orphaned póliza voided, and pending expenses and treasury documents are posted. Each
 * document adds one RenglonLote to a shared Resultado. With escribir false, every step only
 * reports what it would do, and those rows are marked Omitido. RegistrarDocumento writes a póliza,
 * its link to the document, an optional callback's work and an optional money-book póliza in one
 * transaction, so a failure leaves none of them behind. A run is guarded by a session-owned
 * application lock, which must be released on the same open connection that took it. The run is
 * recorded by CrearLote as an EnCurso row, and CerrarLote later stores its failures and counts;
 * Lotes and Errores read those tables back for display.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using IxriZo;
using IxriZo.Bancos;
using IxriZo.Cajas;
using IxriZo.Core.Bancos;
using IxriZo.Core.Contabilidad;
using IxriZo.Gastos;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Contabiliza los documentos que se quedaron sin póliza (cobros cancelados, gastos y documentos de tesorería)
    /// y lleva el control de cada corrida en su lote, con sus errores.
    /// </summary>
    public static partial class ContabilizacionAutomaticaService
    {
        /// <summary>
        /// La parte de IVA cobrado que le toca a cada tasa del asiento. Solo cuenta donde hubo cargo y donde el
        /// concepto tiene tasa.
        /// </summary>
        private static IEnumerable<(decimal Tasa, decimal Importe)> IvaCobradoEn(IReadOnlyList<PartidaIngreso> asiento)
            => asiento
                .Select(p => (p, tasa: PolizaIngresosPlan.TasaDeConceptoNoCobrado(p.Concepto)))
                .Where(x => x.tasa.HasValue && x.p.Cargo > 0)
                .GroupBy(x => x.tasa!.Value)
                .Select(g => (g.Key, g.Sum(x => x.p.Cargo)));

        /// <summary>Motivo de que el canje no se haya partido, o null cuando no hay nada que avisar.</summary>
        internal static string? MotivoCanjeParcial(DestinoCobro? destino, decimal factor)
            => destino == DestinoCobro.PuntosDescuento && factor < 1m
                ? "Se pagó con puntos y el porcentaje de canje esperado del ejercicio es " +
                  (factor * 100m).ToString("0.##", CultureInfo.InvariantCulture) + " %: esta póliza no sabe partir el " +
                  "canje entre el pasivo y el descuento por canje. Captúrela a mano."
                : null;

        /// <summary>
        /// Clasifica lo que entró por una forma de pago. Sin forma de pago no hay destino; una forma que no está en
        /// el catálogo cae en Otro. La tarjeta con cuenta bancaria conocida lleva la cuenta y la referencia del
        /// banco; si no tiene cuenta se deja sin aterrizar.
        /// </summary>
        internal static (DestinoCobro? Destino, bool Puntos, string Nombre, string? CtaLib, string? Ref) DestinoDe(
            int? idForma, Dictionary<int, FormasPagoFlags.Flags> flags, Dictionary<int, (string, string)> bancos,
            MetodoPuntos metodoPuntos)
        {
            // A missing or non-positive id yields a null destination, which differs from
            // SinNaturaleza, the value returned for an id that is not in the catalog.
            if (!idForma.HasValue || idForma.Value <= 0)
                return (null, false, "sin forma de pago", null, null);
            if (!flags.TryGetValue(idForma.Value, out var f))
                return (DestinoCobro.SinNaturaleza, false, $"forma {idForma.Value} (no está en el catálogo)", null, null);
            // The destination comes from the method's flag boxes and the points method. The Puntos
            // element is false on every return path of this method.
            var destino = NaturalezaFormaPago.Destino(FormasPagoFlags.Casillas(f), metodoPuntos);
            // Only a card whose bank account id is found in bancos carries Item1 and Item2 as
            // ledger account and reference. A card with no account, or with an unknown one, falls
            // through to the return with nulls.
            if (destino == DestinoCobro.Tarjeta && f.IdCuentaBancaria is int cb && bancos.TryGetValue(cb, out var b))
                return (destino, false, f.Nombre, b.Item1, b.Item2);
            return (destino, false, f.Nombre, null, null);
        }

        /// <summary>
        /// Los cobros que se anularon y todavía tienen su póliza: aquí se anula la póliza que se quedó sola. Sin
        /// escribir solo se informa lo que se anularía.
        /// </summary>
        private static void CobrosCancelados(bool escribir, Resultado r)
        {
            using var cnn = SqlConnectionFactory.OpenNew("CobrosCancelados", "C:\\ixrizo-inst\\IxriZo\\Contabilidad\\ContabilizacionAutomaticaService.cs");
            // Both the probe and the generated SQL are required. If the data is not available or
            // the query text is empty, the method returns without adding any row.
            var opc = SondearCobros(cnn);
            var sql = ContabilizacionAutomaticaSql.CobrosCanceladosConPoliza(opc);
            if (!opc.Disponible || sql.Length == 0) return;

            // All rows are read into memory first, so the reader is closed before any póliza is
            // voided.
            var canceladas = new List<(int IdPoliza, long IdMov, string Folio, DateTime Fecha, decimal Monto)>();
            using (var da = new SqlCommand(sql, cnn))
            using (var rd = da.ExecuteReader())
                while (rd.Read())
                    canceladas.Add((Convert.ToInt32(rd["IdPoliza"]), Convert.ToInt64(rd["IdMov"]),
                        rd["Folio"]?.ToString() ?? "", Convert.ToDateTime(rd["Fecha"]), Convert.ToDecimal(rd["Monto"])));

            // One row is added per cancelled collection. For example, an IdMov of 3,000,000,000
            // exceeds int.MaxValue (2,147,483,647), so its row carries no document id.
            foreach (var c in canceladas)
            {
                // El renglón del lote lleva un id INT: un IdMov que no quepa se queda sin id.
                int? idRenglon = c.IdMov <= int.MaxValue ? (int)c.IdMov : null;
                // In a dry run the row is recorded as Omitido with the póliza that would be
                // voided, and nothing is touched.
                if (!escribir)
                {
                    r.Renglones.Add(new RenglonLote("CancelacionCobro", idRenglon, c.Folio, c.Fecha, c.Monto, ResultadoRenglon.Omitido,
                        $"Se anula la póliza #{c.IdPoliza}. El cobro se canceló: su renglón del libro de clientes se desactivó."));
                    continue;
                }
                // Anular returns the póliza id on success or null on failure. Null gives Fallido
                // with the returned reason; otherwise the row is Contabilizado and carries the id.
                var ok = PolizaLibro.Anular(c.IdPoliza,
                    "El cobro se canceló: su renglón del libro de clientes se desactivó.", out string razon);
                r.Renglones.Add(new RenglonLote("CancelacionCobro", idRenglon, c.Folio, c.Fecha, c.Monto,
                    ok == null ? ResultadoRenglon.Fallido : ResultadoRenglon.Contabilizado,
                    ok == null ? razon : $"Se anuló la póliza #{c.IdPoliza}. El cobro se canceló: su renglón del libro de clientes se desactivó.",
                    IdPoliza: ok));
            }
        }

        // --- Registro y ligas ----------------------------------------------------------------------

        /// <summary>
        /// Escribe la póliza de un documento en su transacción y la liga al documento en la misma transacción, de
        /// modo que no queda la póliza sin su liga ni la liga sin su póliza. Si el documento ya tenía su póliza no
        /// se vuelve a ligar.
        /// </summary>
        /// <param name="libroDinero">
        /// Opcional: escribe también la póliza del libro de dinero en la misma transacción; si no se registra, se
        /// deshace todo.
        /// </param>
        private static int? RegistrarDocumento(string modulo, string origen, int idDoc, string folio, string concepto,
            IReadOnlyList<PartidaIngreso> partidas, DateTime fecha, int? tienda, TipoPoliza tipo, string tipoLiga,
            int? idLote, out string motivo, int? idRazonSocial = null,
            (IReadOnlyList<PartidaIngreso> Partidas, int CtaLib, string Concepto)? libroDinero = null,
            Action<SqlConnection, SqlTransaction, int>? alEscribir = null)
        {
            // The out parameter is set before the try because every exit path must assign it; each
            // catch replaces it with its own message.
            motivo = "";
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("RegistrarDocumento", "C:\\ixrizo-inst\\IxriZo\\Contabilidad\\ContabilizacionAutomaticaService.cs");
                using var trx = cnn.BeginTransaction();
                try
                {
                    // Partidas are copied into PolizaLibro.Partida records. The returned motivo
                    // also signals, through YaEstaba, that the document already had its póliza.
                    var id = PolizaLibro.RegistrarEnTrx(cnn, trx, modulo, origen, idDoc, folio, concepto,
                        partidas.Select(p => new PolizaLibro.Partida(p.Cuenta, p.Concepto, p.Cargo, p.Abono)).ToList(),
                        out motivo, idTienda: tienda, fecha: fecha, tipo: tipo, idRazonSocial: idRazonSocial);
                    // When no póliza is written, the transaction is undone and motivo keeps the
                    // reason given by RegistrarEnTrx.
                    if (id == null)
                    {
                        trx.Rollback();
                        return null;
                    }
                    // When the póliza already existed, neither the link nor the callback runs
                    // again, but the existing id is still committed and returned. The link stores
                    // the póliza id, link type, document, folio, total from Importe, the
                    // serialized partidas and the lot.
                    if (!PolizaLibro.YaEstaba(motivo))
                    {
                        InsertarLiga(cnn, trx, id.Value, tipoLiga, idDoc, folio, ContabilizacionAutomatica.Importe(partidas),
                            ContabilizacionAutomatica.Serializar(partidas), idLote);
                        // Lo propio de cada origen se hace en la misma transacción.
                        alEscribir?.Invoke(cnn, trx, id.Value);
                    }

                    // La póliza de dinero se ata a la misma transacción. Si falla, se deshace también la contable y
                    // el documento vuelve a quedar sin póliza.
                    if (libroDinero != null)
                    {
                        // The money-book póliza reuses the module, origin, document, folio, date
                        // and type. It passes CtaLib in the idRazonSocial slot.
                        var m = PolizaLibro.RegistrarEnTrx(cnn, trx, modulo, origen, idDoc, folio, libroDinero.Value.Concepto,
                            libroDinero.Value.Partidas.Select(p => new PolizaLibro.Partida(p.Cuenta, p.Concepto, p.Cargo, p.Abono)).ToList(),
                            out string mDin, idTienda: tienda, fecha: fecha, tipo: tipo, idRazonSocial: libroDinero.Value.CtaLib);
                        if (m == null)
                        {
                            // The money-book reason replaces motivo, so the caller sees why the
                            // whole document stayed without a póliza.
                            motivo = mDin;
                            trx.Rollback();
                            return null;
                        }
                    }

                    // The commit happens only after the póliza, link, callback and optional
                    // money-book póliza have all succeeded.
                    trx.Commit();
                    return id;
                }
                catch
                {
                    // A failing rollback is swallowed so that the original exception is the one
                    // rethrown to the outer handlers.
                    try { trx.Rollback(); } catch { }
                    throw;
                }
            }
            catch (SqlException sx) when (sx.Number == 2601 || sx.Number == 2627)
            {
                // SQL Server errors 2601 and 2627 are unique-key violations. Here they mean
                // another run inserted the same póliza or link first, so null is returned with an
                // explanatory message.
                motivo = "Otra corrida lo contabilizó al mismo tiempo: no se duplicó. Vuelva a consultar.";
                return null;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and reported through motivo with a null result; no
                // exception leaves this method.
                motivo = "No se pudo registrar la póliza: " + ex.Message;
                AppLogger.Error("[ContabilizacionAutomatica] " + folio + ": " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// The pending list is loaded on a short-lived connection that is closed before any expense
        /// is processed.
        /// </summary>
        private static void Gastos(DateTime desde, DateTime hasta, bool escribir, Resultado r)
        {
            List<GastosService.GastoSinPoliza> lista;
            using (var cnn = SqlConnectionFactory.OpenNew("Gastos", "C:\\ixrizo-inst\\IxriZo\\Contabilidad\\ContabilizacionAutomaticaService.cs"))
                lista = GastosService.SinPoliza(cnn, desde, hasta);

            foreach (var g in lista)
            {
                int? id = null;
                string motivo;
                try
                {
                    // soloProbar is set from !escribir, so a dry run asks GastosService to test
                    // the posting without saving it.
                    id = GastosService.ContabilizarPendiente(g.IdGasto, out motivo, soloProbar: !escribir);
                }
                catch (Exception ex)
                {
                    // An exception leaves id null, so the row below becomes Fallido with this
                    // message.
                    motivo = "No se pudo registrar la póliza: " + ex.Message;
                    AppLogger.Error("[ContabilizacionAutomatica] gasto " + g.Folio + ": " + ex.Message, ex);
                }
                // The status is chosen in order: null id gives Fallido, a dry run gives Omitido, a
                // YaEstaba motivo gives YaEstaba, and anything else gives Contabilizado. The
                // póliza id is kept only when writing.
                r.Renglones.Add(new RenglonLote("Gasto", g.IdGasto, g.Folio, g.Fecha, g.Total,
                    id == null ? ResultadoRenglon.Fallido
                        : !escribir ? ResultadoRenglon.Omitido
                        : PolizaLibro.YaEstaba(motivo) ? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado,
                    id == null ? motivo : "Se asienta el gasto que se quedó sin póliza al capturarlo.",
                    IdPoliza: escribir ? id : null));
            }
        }

        private static void Tesoreria(DateTime desde, DateTime hasta, bool escribir, Resultado r)
        {
            List<TesoreriaService.SinPolizaTesoreria> lista;
            // The list is read on its own connection and released before each document is posted
            // separately.
            using (var cnn = SqlConnectionFactory.OpenNew("Tesoreria", "C:\\ixrizo-inst\\IxriZo\\Contabilidad\\ContabilizacionAutomaticaService.cs"))
                lista = TesoreriaService.SinPoliza(cnn, desde, hasta);

            foreach (var t in lista)
            {
                // Any document other than a deposit is labelled as a purchase of recharge balance.
                bool esDeposito = t.Documento == DocumentoTesoreria.Deposito;
                string tipo = esDeposito ? "DepositoBanco" : "CompraSaldoRecargas";
                int? id = null;
                string motivo;
                try
                {
                    // The document kind and id are passed through unchanged; soloProbar makes a
                    // dry run test the posting without saving it.
                    id = TesoreriaService.ContabilizarPendiente(t.Documento, t.Id, out motivo, soloProbar: !escribir);
                }
                catch (Exception ex)
                {
                    motivo = "No se pudo registrar la póliza: " + ex.Message;
                    AppLogger.Error("[ContabilizacionAutomatica] " + t.Folio + ": " + ex.Message, ex);
                }
                // The status follows the same order as for expenses, and the success message
                // depends on whether the document is a deposit.
                r.Renglones.Add(new RenglonLote(tipo, t.Id, t.Folio, t.Fecha, t.Importe,
                    id == null ? ResultadoRenglon.Fallido
                        : !escribir ? ResultadoRenglon.Omitido
                        : PolizaLibro.YaEstaba(motivo) ? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado,
                    id == null ? motivo
                        : esDeposito ? "Se asienta el depósito que se quedó sin póliza al guardarlo."
                        : "Se asienta la compra de saldo que se quedó sin póliza al guardarla.",
                    IdPoliza: escribir ? id : null));
            }
        }

        // --- Candado, lote y errores ---------------------------------------------------------------

        /// <summary>
        /// Candado de una sola corrida por base de datos (sp_getapplock de aplicación, propiedad de la sesión, sin
        /// esperar).
        /// </summary>
        private static bool TomarCandado(SqlConnection cnn)
        {
            // With LockTimeout 0 the call returns at once instead of waiting. sp_getapplock
            // returns 0 or 1 when granted and a negative code otherwise. Because the lock is owned
            // by the session, it lasts until released or until this connection closes.
            using var cmd = new SqlCommand(@"
DECLARE @r INT;
EXEC @r = sp_getapplock @Resource = @res, @LockMode = N'Exclusive', @LockOwner = N'Session', @LockTimeout = 0;
SELECT @r;", cnn);
            cmd.Parameters.AddWithValue("@res", RecursoCandado);
            // A null scalar is treated as -1, which counts as not acquired.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? -1) >= 0;
        }

        private static void SoltarCandado(SqlConnection cnn)
        {
            try
            {
                // The release must run on the session that holds the lock.
                using var cmd = new SqlCommand("EXEC sp_releaseapplock @Resource = @res, @LockOwner = N'Session';", cnn);
                cmd.Parameters.AddWithValue("@res", RecursoCandado);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { AppLogger.Warn("[ContabilizacionAutomatica] no se soltó el candado: " + ex.Message); }
        }

        private static int CrearLote(DateTime desde, DateTime hasta)
        {
            using var cnn = SqlConnectionFactory.OpenNew("CrearLote", "C:\\ixrizo-inst\\IxriZo\\Contabilidad\\ContabilizacionAutomaticaService.cs");
            // Inserts the lot as EnCurso with the server time from SqlAhora, then returns its new
            // IdLote through SCOPE_IDENTITY.
            using var cmd = new SqlCommand(@"
INSERT INTO dbo.ContabilizacionLotes (Desde, Hasta, Inicio, IdUsuario, Usuario, IdCaja, Equipo, Estado)
VALUES (@d, @h, " + Configuracion.HorarioSistema.SqlAhora() + @", @u, @n, @c, @e, N'EnCurso');
SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn);
            // The date parameters drop the time of day, keeping only the range bounds.
            cmd.Parameters.Add("@d", SqlDbType.Date).Value = desde.Date;
            cmd.Parameters.Add("@h", SqlDbType.Date).Value = hasta.Date;
            // With no current user, the user id is stored as NULL and the name as an empty string.
            cmd.Parameters.AddWithValue("@u", (object)Program.UsuarioActual?.IdUsuario ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@n", Recortar(Program.UsuarioActual?.Usuario ?? "", 100));
            cmd.Parameters.AddWithValue("@c", (object)Program.IdCaja ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@e", Recortar(Environment.MachineName, 100));
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        private static void CerrarLote(int idLote, Resultado r, string estado)
        {
            try
            {
                // The summary counts are taken from the Resultado before anything is written.
                var res = r.Resumen;
                using var cnn = SqlConnectionFactory.OpenNew("CerrarLote", "C:\\ixrizo-inst\\IxriZo\\Contabilidad\\ContabilizacionAutomaticaService.cs");
                using var trx = cnn.BeginTransaction();
                // Only Fallido rows are stored, one insert each, in the same transaction as the
                // lot update. Either the errors and the closing counts are saved together, or
                // neither is.
                foreach (var e in r.Renglones.Where(x => x.Resultado == ResultadoRenglon.Fallido))
                {
                    using var c = new SqlCommand(@"
INSERT INTO dbo.ContabilizacionErrores (IdLote, Fecha, TipoDocumento, IdDocumento, Folio, FechaDocumento, Importe, Motivo)
VALUES (@l, " + Configuracion.HorarioSistema.SqlAhora() + @", @t, @d, @f, @fd, @i, @m);", cnn, trx);
                    c.Parameters.AddWithValue("@l", idLote);
                    c.Parameters.AddWithValue("@t", Recortar(e.TipoDocumento, 30));
                    c.Parameters.AddWithValue("@d", (object)e.IdDocumento ?? DBNull.Value);
                    c.Parameters.AddWithValue("@f", Recortar(e.Folio, 60));
                    // A missing document date is stored as NULL; otherwise only the date part is
                    // kept.
                    c.Parameters.Add("@fd", SqlDbType.Date).Value = (object?)e.Fecha?.Date ?? DBNull.Value;
                    c.Parameters.AddWithValue("@i", e.Importe);
                    // A blank reason is stored as "(sin motivo)" so the error list never shows an
                    // empty cell.
                    c.Parameters.AddWithValue("@m", Recortar(string.IsNullOrWhiteSpace(e.Motivo) ? "(sin motivo)" : e.Motivo, 1000));
                    c.ExecuteNonQuery();
                }
                // Sets the end time, the four counts and the given estado on the lot row.
                string cerrar = @"
UPDATE dbo.ContabilizacionLotes
   SET Fin = " + Configuracion.HorarioSistema.SqlAhora() + @", Contabilizados = @c, YaEstaban = @y,
       Fallidos = @f, Omitidos = @o, Estado = @e
 WHERE IdLote = @l;";
                using (var c = new SqlCommand(cerrar, cnn, trx))
                {
                    c.Parameters.AddWithValue("@c", res.Contabilizados);
                    c.Parameters.AddWithValue("@y", res.YaEstaban);
                    c.Parameters.AddWithValue("@f", res.Fallidos);
                    c.Parameters.AddWithValue("@o", res.Omitidos);
                    c.Parameters.AddWithValue("@e", estado);
                    c.Parameters.AddWithValue("@l", idLote);
                    c.ExecuteNonQuery();
                }
                trx.Commit();
            }
            catch (Exception ex)
            {
                // The failure is logged and added as a warning to the result instead of thrown.
                // Pólizas committed earlier in their own transactions remain in place.
                AppLogger.Error($"[ContabilizacionAutomatica] no se pudo cerrar el lote {idLote}: {ex.Message}", ex);
                r.Avisos.Add($"El lote #{idLote} no se pudo cerrar en la base ({ex.Message}); lo contabilizado sí quedó.");
            }
        }

        // --- Pantalla de pendientes, lotes y errores -----------------------------------------------

        /// <summary>Lotes recientes, para la pestaña de la corrida y la de errores.</summary>
        public static DataTable Lotes(int cuantos = 50)
        {
            var dt = new DataTable();
            using var cnn = SqlConnectionFactory.OpenNew("Lotes", "C:\\ixrizo-inst\\IxriZo\\Contabilidad\\ContabilizacionAutomaticaService.cs");
            // Returns the newest lots first, up to cuantos rows. The column aliases become the
            // headers the grid shows.
            using var cmd = new SqlCommand(@"
SELECT TOP (@n) IdLote AS Lote, Inicio, Fin, Desde, Hasta, Usuario, IdCaja AS Caja, Equipo,
   Contabilizados, YaEstaban AS [Ya estaban], Fallidos AS [Con error], Omitidos, Estado
  FROM dbo.ContabilizacionLotes
 ORDER BY IdLote DESC", cnn);
            cmd.Parameters.AddWithValue("@n", cuantos);
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        /// <summary>Errores de un lote (o de todos), los que hay que corregir antes de volver a correr.</summary>
        public static DataTable Errores(int? idLote = null, int cuantos = 2000)
        {
            var dt = new DataTable();
            using var cnn = SqlConnectionFactory.OpenNew("Errores", "C:\\ixrizo-inst\\IxriZo\\Contabilidad\\ContabilizacionAutomaticaService.cs");
            using var cmd = new SqlCommand(@"
SELECT TOP (@n) e.IdLote AS Lote, e.Fecha, e.TipoDocumento AS Documento, e.Folio, e.FechaDocumento AS [Fecha del documento],
   e.Importe, e.Motivo
  FROM dbo.ContabilizacionErrores e
 WHERE (@l IS NULL OR e.IdLote = @l)
 ORDER BY e.IdError DESC", cnn);
            cmd.Parameters.AddWithValue("@n", cuantos);
            // A null lot id is sent as NULL, and the WHERE clause then matches errors from every
            // lot.
            cmd.Parameters.AddWithValue("@l", (object?)idLote ?? DBNull.Value);
            new SqlDataAdapter(cmd).Fill(dt);
            // The stored document type code is replaced in place by its display name from
            // NombreTipo; a null cell is passed as an empty string.
            foreach (DataRow row in dt.Rows)
                row["Documento"] = ContabilizacionAutomatica.NombreTipo(row["Documento"]?.ToString() ?? "");
            return dt;
        }
    }
}
