using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Pagares;
using IxriZo.Helpers;
using IxriZo.Servicios;

namespace IxriZo.Pagares
{
    /// <summary>
    /// Emisión y consulta de pagarés.
    ///
    /// Usa su PROPIO folio con prefijo "G" (tabla Folios — la que proporciona FolioService).
    /// NO comparte la secuencia de la venta ("V") ni la del documento ("Z"): un
    /// pagaré tiene sus propias obligaciones fiscales y su propio control de huecos.
    ///
    /// EMISIÓN ATÓMICA DE LA SERIE
    /// ───────────────────────────
    /// Un documento a crédito puede generar varios pagarés (uno por parcialidad). O se
    /// emiten TODOS o NO SE EMITE NINGUNO: si falla uno, se hace rollback del conjunto.
    /// Si la venta se abre en su propia transacción, esta emisión se suma a ella para
    /// que un fallo en el pagaré también aborte la venta.
    /// </summary>
    public static class PagareService
    {
        /// <summary>Prefijo de la serie de folios de pagarés en la tabla Folios.</summary>
        public const string TIPO_FOLIO = "G";

        /// <summary>
        /// Lista de columnas con que se leen los pagarés.
        /// </summary>
        private const string COLUMNAS =
            "\r\n    IdPagare, Folio, IdVenta, IdCliente, IdTienda, IdCaja, IdUsuario,"
          + "\r\n    Parcialidad, TotalParcialidades,"
          + "\r\n    FechaSuscripcion, LugarSuscripcion, FechaVencimiento, LugarPago,"
          + "\r\n    Importe, ImporteLetra, Moneda,"
          + "\r\n    BeneficiarioNombre, BeneficiarioRFC, BeneficiarioDomicilio,"
          + "\r\n    SuscriptorNombre, SuscriptorRFC, SuscriptorDomicilio, SuscriptorTelefono,"
          + "\r\n    InteresMoratorioPct, NoNegociable,"
          + "\r\n    Cancelado, FechaCancelado, IdUsuarioCancela, MotivoCancelacion,"
          + "\r\n    Reimpresiones, FechaAlta";

        // ─────────────────────────── EMISIÓN ───────────────────────────

        /// <summary>
        /// Registra la serie completa de un documento a crédito y devuelve los pagarés ya
        /// con su folio asignado.
        ///
        /// ATÓMICO: valida todo ANTES de asignar folios o escribir, y todo pasa por la
        /// misma transacción. Si una parcialidad no cumple un requisito de ley, o falla
        /// un INSERT, no se registra NINGUNA (no puede quedar la mitad de la serie
        /// emitida). Es el mismo criterio que la factura: un comprobante incompleto no va.
        /// </summary>
        public static IReadOnlyList<PagareRegistro> Emitir(
            IReadOnlyList<PagareDocumento> documentos,
            int idCliente,
            int? idVenta = null,
            int? idTienda = null,
            int? idCaja = null,
            int? idUsuario = null,
            SqlTransaction trx = null)
        {
            var registrados = new List<PagareRegistro>();
            // Null or empty input returns an empty list without touching folios or the database.
            if (documentos == null || documentos.Count == 0) return registrados;

            if (idCliente <= 0)
                throw new ArgumentException(
                    "No se puede emitir un pagaré sin cliente.", nameof(idCliente));

            // 1) Validar la serie COMPLETA antes de tocar un solo folio o un INSERT.
            var problemas = ValidarSerie(documentos);
            // Every problem in the series is reported together, and nothing has been written yet,
            // so throwing here leaves no partial state.
            if (problemas.Count > 0)
                throw new InvalidOperationException(
                    "No se puede emitir el pagaré porque le faltan requisitos de ley "
                  + "(art. 170 LGTOC):\r\n  • " + string.Join("\r\n  • ", problemas));

            // 2) Asignar folios (tabla Folios, prefijo "G").
            AsignarFolios(documentos, idCaja ?? 0, idTienda ?? 0);

            // 3) Insertar — todo en UNA transacción: la propia o la del llamador.
            bool propiaTx = (trx == null);

            // ↳ Si se nos pasó una transacción hay que confiar en ella: se usa su
            //   conexión y se le van agregando los INSERT. Si ya se cerró (commit o
            //   rollback previos) no hay a dónde escribir sin abrir OTRA conexión y
            //   romper la atomicidad con la venta — por eso es un error explícito y no
            //   un acceso silencioso a una conexión muerta.
            if (!propiaTx)
                if (trx.Connection == null)
                    throw new InvalidOperationException(
                        "La transacción recibida ya no tiene conexión abierta.");

            // Either the caller's transaction and its connection are reused, or a new connection
            // and transaction are opened here; in the second case this method owns both and must
            // commit or roll back and dispose them.
            var cnn = trx?.Connection ?? SqlConnectionFactory.OpenNew();
            var tx  = trx ?? cnn.BeginTransaction();
            try
            {
                foreach (var doc in documentos)
                {
                    int idPag = InsertarUno(cnn, tx, doc, idCliente, idVenta,
                                            idTienda, idCaja, idUsuario);
                    registrados.Add(new PagareRegistro
                    {
                        IdPagare   = idPag,
                        IdVenta    = idVenta,
                        IdCliente  = idCliente,
                        IdTienda   = idTienda,
                        IdCaja     = idCaja,
                        IdUsuario  = idUsuario,
                        FechaAlta  = HorarioSistema.Ahora(),
                        Documento  = doc
                    });
                }

                // With a caller's transaction nothing is committed here: the series is only
                // durable when the caller commits, so a later failure in the sale still undoes
                // every note.
                if (propiaTx) tx.Commit();
                return registrados;
            }
            catch
            {
                // A failing rollback is swallowed so the original exception reaches the caller;
                // with a caller's transaction the rollback is left to the caller, who still holds
                // a transaction that may be doomed.
                if (propiaTx) { try { tx.Rollback(); } catch { /* no enmascarar */ } }
                throw;
            }
            finally
            {
                // Only what this method opened is disposed; disposing a caller's transaction or
                // connection would break the caller's later commit.
                if (propiaTx) { tx.Dispose(); cnn.Dispose(); }
            }
        }

        /// <summary>
        /// Valida la serie completa y devuelve TODOS los problemas.
        /// Nunca un solo "no va": el cajero ve qué le falta para corregir de una vez.
        /// </summary>
        private static IReadOnlyList<string> ValidarSerie(IReadOnlyList<PagareDocumento> documentos)
        {
            var problemas = new List<string>();
            foreach (var doc in documentos)
            {
                // A null entry is reported as a problem rather than skipped, so a series with
                // holes never gets past validation.
                if (doc == null)
                {
                    problemas.Add("Documento vacío en la serie.");
                    continue;
                }
                foreach (var p in PagareCalculo.Validar(doc))
                    problemas.Add($"Parcialidad {doc.Parcialidad}/{doc.TotalParcialidades}: {p}");
            }
            return problemas;
        }

        /// <summary>
        /// Asigna folio a cada documento que no lo traiga: consecutivo de la serie "G"
        /// (FolioService, tabla Folios).
        ///
        /// Solo asigna cuando NO hay folio cargado — si ya trae, se respeta (reimpresión
        /// o migración).
        /// </summary>
        private static void AsignarFolios(
            IReadOnlyList<PagareDocumento> documentos, int idCaja, int idTienda)
        {
            var folios = new FolioService();
            foreach (var doc in documentos)
            {
                // A null document would already have failed validation; the check only keeps this
                // loop from throwing if called on its own.
                if (doc == null) continue;
                // Only blank folios get a new number, so a caller-supplied folio is kept and may
                // collide with the unique index on insert.
                if (string.IsNullOrWhiteSpace(doc.Folio))
                    doc.Folio = folios.GenerarFolio(TIPO_FOLIO, idCaja, idTienda);
            }
        }

        private static int InsertarUno(
            SqlConnection cnn, SqlTransaction tx, PagareDocumento d,
            int idCliente, int? idVenta, int? idTienda, int? idCaja, int? idUsuario)
        {
            // FechaAlta comes from the SQL expression built by HorarioSistema, while Cancelado and
            // Reimpresiones always start at zero for a new note.
            string sql = @"
INSERT INTO dbo.Pagares
    (Folio, IdVenta, IdCliente, IdTienda, IdCaja, IdUsuario,
     Parcialidad, TotalParcialidades,
     FechaSuscripcion, LugarSuscripcion, FechaVencimiento, LugarPago,
     Importe, ImporteLetra, Moneda,
     BeneficiarioNombre, BeneficiarioRFC, BeneficiarioDomicilio,
     SuscriptorNombre, SuscriptorRFC, SuscriptorDomicilio, SuscriptorTelefono,
     InteresMoratorioPct, NoNegociable, Cancelado, Reimpresiones, FechaAlta)
OUTPUT INSERTED.IdPagare
VALUES
    (@Folio, @IdVenta, @IdCliente, @IdTienda, @IdCaja, @IdUsuario,
     @Parcialidad, @TotalParc,
     @FSuscripcion, @LSuscripcion, @FVencimiento, @LPago,
     @Importe, @ImporteLetra, @Moneda,
     @BenNombre, @BenRFC, @BenDom,
     @SusNombre, @SusRFC, @SusDom, @SusTel,
     @Interes, @NoNegociable, 0, 0, " + HorarioSistema.SqlAhora() + ")";

            using var cmd = new SqlCommand(sql, cnn);
            cmd.Transaction = tx;

            // Cada texto se recorta a la longitud de su columna. Si no cupiera, SQL
            // abortaría TODA la serie por UNA cadena larga — y en un negocio el nombre
            // del cliente o el domicilio pueden pasarse de sus columnas.
            cmd.Parameters.AddWithValue("@Folio",        Cortar(d.Folio, 30, "Folio"));
            cmd.Parameters.AddWithValue("@IdVenta",      (object)idVenta  ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IdCliente",    idCliente);
            cmd.Parameters.AddWithValue("@IdTienda",     (object)idTienda ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IdCaja",       (object)idCaja   ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IdUsuario",    (object)idUsuario ?? DBNull.Value);

            cmd.Parameters.AddWithValue("@Parcialidad",  d.Parcialidad);
            cmd.Parameters.AddWithValue("@TotalParc",    d.TotalParcialidades);

            cmd.Parameters.Add("@FSuscripcion", SqlDbType.DateTime).Value     = d.FechaSuscripcion;
            cmd.Parameters.AddWithValue("@LSuscripcion", Cortar(d.LugarSuscripcion, 200, "LugarSuscripcion"));
            // Only the date part of the due date is stored; the issue date keeps its time as
            // DateTime.
            cmd.Parameters.Add("@FVencimiento", SqlDbType.Date).Value         = d.FechaVencimiento.Date;
            cmd.Parameters.AddWithValue("@LPago",        Cortar(d.LugarPago, 200, "LugarPago"));

            var pImporte = cmd.Parameters.Add("@Importe", SqlDbType.Decimal);
            // Precision 18, scale 2 fixes the amount to cents, so 1234.567 would be sent rounded
            // to two decimals.
            pImporte.Precision = 18; pImporte.Scale = 2; pImporte.Value = d.Importe;

            cmd.Parameters.AddWithValue("@ImporteLetra", Cortar(d.ImporteLetra, 400, "ImporteLetra"));
            // A blank currency defaults to "MXN"; anything longer than 3 characters is cut, so
            // "MXN " is trimmed first to stay intact.
            cmd.Parameters.AddWithValue("@Moneda",
                Cortar(string.IsNullOrWhiteSpace(d.Moneda) ? "MXN" : d.Moneda.Trim(), 3, "Moneda"));

            cmd.Parameters.AddWithValue("@BenNombre",    Cortar(d.BeneficiarioNombre, 250, "BeneficiarioNombre"));
            // Optional texts go in as NULL when blank instead of an empty string, unlike the
            // required ones passed through Cortar.
            cmd.Parameters.AddWithValue("@BenRFC",       NuloSiVacio(d.BeneficiarioRFC, 20));
            cmd.Parameters.AddWithValue("@BenDom",       NuloSiVacio(d.BeneficiarioDomicilio, 400));

            cmd.Parameters.AddWithValue("@SusNombre",    Cortar(d.SuscriptorNombre, 250, "SuscriptorNombre"));
            cmd.Parameters.AddWithValue("@SusRFC",       NuloSiVacio(d.SuscriptorRFC, 20));
            cmd.Parameters.AddWithValue("@SusDom",       NuloSiVacio(d.SuscriptorDomicilio, 400));
            cmd.Parameters.AddWithValue("@SusTel",       NuloSiVacio(d.SuscriptorTelefono, 50));

            var pin = cmd.Parameters.Add("@Interes", SqlDbType.Decimal);
            pin.Precision = 9; pin.Scale = 4;
            // Scale 4 allows a rate such as 3.5000; a null rate is stored as NULL rather than
            // zero.
            pin.Value = d.InteresMoratorioPct.HasValue ? (object)d.InteresMoratorioPct.Value : DBNull.Value;
            cmd.Parameters.AddWithValue("@NoNegociable", d.NoNegociable);

            // Folio repetido (índice único): se avisa claro en vez de mostrar el error
            // crudo de SQL — significa que dos cajas se quedaron con el mismo consecutivo.
            try
            {
                // The OUTPUT clause returns the new IdPagare as the single scalar of the insert.
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
            {
                // 2601 and 2627 are the SQL Server duplicate-key errors; the exception propagates
                // and rolls back the whole series in Emitir.
                throw new InvalidOperationException(
                    $"Ya existe un pagaré con el folio '{d.Folio}'. "
                  + $"Se abortó la emisión de la serie.", ex);
            }
        }

        // ─────────────────────────── CONSULTA ───────────────────────────

        /// <summary>Todos los pagarés de un documento, en orden de parcialidad.</summary>
        public static IReadOnlyList<PagareRegistro> ObtenerPorVenta(
            int idVenta, SqlTransaction trx = null)
        {
            var lista = new List<PagareRegistro>();
            if (idVenta <= 0) return lista;

            EjecutarLectura(trx, (cnn, tx) =>
            {
                using var cmd = new SqlCommand(
                    "SELECT " + COLUMNAS + " FROM dbo.Pagares WHERE IdVenta = @v "
                  + "ORDER BY Parcialidad, IdPagare", cnn, tx);
                cmd.Parameters.AddWithValue("@v", idVenta);
                using var dr = cmd.ExecuteReader();
                while (dr.Read()) lista.Add(Mapear(dr));
                return 0;
            });
            return lista;
        }

        /// <summary>Un pagaré por folio (reimpresión / consulta). null si no existe.</summary>
        public static PagareRegistro ObtenerPorFolio(string folio, SqlTransaction trx = null)
        {
            // A null or blank folio returns null without a query; surrounding spaces are trimmed
            // before matching.
            var f = (folio ?? "").Trim();
            if (f.Length == 0) return null;

            return EjecutarLectura(trx, (cnn, tx) =>
            {
                using var cmd = new SqlCommand(
                    "SELECT TOP 1 " + COLUMNAS + " FROM dbo.Pagares WHERE Folio = @f",
                    cnn, tx);
                cmd.Parameters.AddWithValue("@f", f);
                using var dr = cmd.ExecuteReader();
                return dr.Read() ? Mapear(dr) : null;
            });
        }

        /// <summary>Un pagaré por su id. null si no existe.</summary>
        public static PagareRegistro ObtenerPorId(int idPagare, SqlTransaction trx = null)
        {
            if (idPagare <= 0) return null;

            return EjecutarLectura(trx, (cnn, tx) =>
            {
                using var cmd = new SqlCommand(
                    "SELECT TOP 1 " + COLUMNAS + " FROM dbo.Pagares WHERE IdPagare = @id",
                    cnn, tx);
                cmd.Parameters.AddWithValue("@id", idPagare);
                using var dr = cmd.ExecuteReader();
                return dr.Read() ? Mapear(dr) : null;
            });
        }

        /// <summary>
        /// Incrementa el contador de reimpresiones y devuelve su nuevo valor, para
        /// que la copia lleve su propio consecutivo y se distinga del original.
        /// </summary>
        public static int RegistrarReimpresion(int idPagare, SqlTransaction trx = null)
        {
            if (idPagare <= 0) return 0;

            return EjecutarEscritura(trx, (cnn, tx) =>
            {
                using var cmd = new SqlCommand(@"
UPDATE dbo.Pagares
SET Reimpresiones = ISNULL(Reimpresiones, 0) + 1
OUTPUT INSERTED.Reimpresiones
WHERE IdPagare = @id", cnn, tx);
                cmd.Parameters.AddWithValue("@id", idPagare);
                var r = cmd.ExecuteScalar();
                // No row matched means OUTPUT returned nothing, so a missing id yields 0 instead
                // of an exception.
                return r == null || r == DBNull.Value ? 0 : Convert.ToInt32(r);
            });
        }

        /// <summary>
        /// Marca un pagaré como cancelado (nunca se borra).
        ///
        /// Idempotente: sólo cancela si aún no está cancelado (devuelve false si ya lo
        /// estaba).
        ///
        /// Returns: true si cambió el estado.
        /// </summary>
        public static bool Cancelar(int idPagare, int idUsuario, string motivo,
                                    SqlTransaction trx = null)
        {
            if (idPagare <= 0) return false;
            // The reason is required and trimmed; a blank one throws before any write, whereas a
            // non-positive id just returns false.
            var m = (motivo ?? "").Trim();
            if (m.Length == 0)
                throw new ArgumentException("Se requiere el motivo de cancelación del pagaré.",
                                            nameof(motivo));

            return EjecutarEscritura(trx, (cnn, tx) =>
            {
                using var cmd = new SqlCommand(@"
UPDATE dbo.Pagares
SET Cancelado = 1,
    FechaCancelado = " + HorarioSistema.SqlAhora() + @",
    IdUsuarioCancela = @u,
    MotivoCancelacion = @m
WHERE IdPagare = @id AND ISNULL(Cancelado, 0) = 0", cnn, tx);
                // A non-positive user id is stored as NULL rather than as an invalid reference.
                cmd.Parameters.AddWithValue("@u", idUsuario > 0 ? (object)idUsuario : DBNull.Value);
                cmd.Parameters.AddWithValue("@m", Cortar(m, 300, "MotivoCancelacion"));
                cmd.Parameters.AddWithValue("@id", idPagare);
                // True only when a row changed: false covers both an unknown id and a note already
                // cancelled.
                return cmd.ExecuteNonQuery() > 0;
            });
        }

        /// <summary>
        /// ¿Esta forma de pago debe imprimir pagaré?
        ///
        /// Es la FORMA DE PAGO la que califica (bandera ImprimePagare de FormasPago).
        ///
        /// CONTRATO DE FALLO:
        ///   • IdFormaPago &lt;= 0 (venta sin forma de pago asignada) ⇒ false.
        ///   • Si la columna ImprimePagare no existe ⇒ false.
        ///   • Si la consulta FALLA ⇒ se loguea y se devuelve false. Consecuencia
        ///     ACEPTADA: si la lectura falla en una venta a crédito, esa venta quedaría
        ///     SIN pagaré — el título es obligatorio por ley (art. 170 LGTOC), así que
        ///     el cliente queda sin respaldo del adeudo hasta corregirlo a mano. Se
        ///     prefirió esto a bloquear la venta por un error de lectura, que paralizaría
        ///     el cobro completo. El log nombra la forma de pago afectada para poder
        ///     regularizar.
        /// </summary>
        public static bool FormaPagoImprimePagare(int idFormaPago, SqlTransaction trx = null)
        {
            if (idFormaPago <= 0) return false;
            try
            {
                // Any failure, including a closed caller transaction, ends in the catch below and
                // becomes false, per the contract above.
                return EjecutarLectura(trx, (cnn, tx) =>
                {
                    // La columna puede no existir en instalaciones sin el ALTER que la
                    // agrega: se comprueba antes de leerla y, si falta, se da por
                    // "no imprime" sin provocar "Invalid column name".
                    using var cmd = new SqlCommand(@"
DECLARE @r BIT = 0;
IF COL_LENGTH('dbo.FormasPago', 'ImprimePagare') IS NOT NULL
BEGIN
    DECLARE @q NVARCHAR(300) =
        N'SELECT TOP 1 @o = ISNULL(ImprimePagare, 0) FROM dbo.FormasPago WHERE IdFormaPago = @i';
    EXEC sp_executesql @q, N'@i INT, @o BIT OUTPUT', @i = @id, @o = @r OUTPUT;
END
SELECT ISNULL(@r, 0);", cnn, tx);
                    cmd.Parameters.AddWithValue("@id", idFormaPago);
                    var v = cmd.ExecuteScalar();
                    // A null or DBNull scalar counts as "does not print", matching the ISNULL
                    // defaults in the query.
                    return v != null && v != DBNull.Value && Convert.ToBoolean(v);
                });
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    $"[PagareService] no se pudo leer FormasPago.ImprimePagare de la forma {idFormaPago}; "
                  + "se asume que NO imprime pagaré (una venta a crédito puede quedar sin título).", ex);
                return false;
            }
        }

        // ─────────────────────────── UTILERÍA ───────────────────────────

        private static T EjecutarLectura<T>(SqlTransaction trx,
            Func<SqlConnection, SqlTransaction, T> cuerpo)
        {
            if (trx != null)
            {
                // A caller's transaction with no connection is rejected rather than silently
                // replaced by a new connection.
                if (trx.Connection == null)
                    throw new InvalidOperationException(
                        "La transacción recibida ya no tiene conexión abierta.");
                return cuerpo(trx.Connection, trx);
            }
            // Without a transaction reads run on a fresh connection with no transaction, so they
            // may not see uncommitted writes of another open transaction.
            using var cnn = SqlConnectionFactory.OpenNew();
            return cuerpo(cnn, null);
        }

        private static T EjecutarEscritura<T>(SqlTransaction trx,
            Func<SqlConnection, SqlTransaction, T> cuerpo)
        {
            bool propia = (trx == null);

            // ↳ Igual que en Emitir: una transacción cerrada no se ignora abriendo otra
            //   conexión (eso rompería la atomicidad con la operación de la que viene).
            if (!propia && trx.Connection == null)
                throw new InvalidOperationException(
                    "La transacción recibida ya no tiene conexión abierta.");

            var cnn = trx?.Connection ?? SqlConnectionFactory.OpenNew();
            var tx  = trx ?? cnn.BeginTransaction();
            try
            {
                var r = cuerpo(cnn, tx);
                // As in Emitir, a caller's transaction is never committed here; the write only
                // lasts if the caller commits.
                if (propia) tx.Commit();
                return r;
            }
            catch
            {
                if (propia) { try { tx.Rollback(); } catch { } }
                throw;
            }
            finally
            {
                if (propia) { tx.Dispose(); cnn.Dispose(); }
            }
        }

        private static PagareRegistro Mapear(SqlDataReader dr)
        {
            // Nullable columns map to null, "", 0, false or DateTime.MinValue; required ones such
            // as IdPagare, Importe or the dates throw if they come back NULL.
            var r = new PagareRegistro
            {
                IdPagare  = Convert.ToInt32(dr["IdPagare"]),
                IdVenta   = dr["IdVenta"]   == DBNull.Value ? (int?)null : Convert.ToInt32(dr["IdVenta"]),
                IdCliente = Convert.ToInt32(dr["IdCliente"]),
                IdTienda  = dr["IdTienda"]  == DBNull.Value ? (int?)null : Convert.ToInt32(dr["IdTienda"]),
                IdCaja    = dr["IdCaja"]    == DBNull.Value ? (int?)null : Convert.ToInt32(dr["IdCaja"]),
                IdUsuario = dr["IdUsuario"] == DBNull.Value ? (int?)null : Convert.ToInt32(dr["IdUsuario"]),
                Cancelado = dr["Cancelado"] != DBNull.Value && Convert.ToBoolean(dr["Cancelado"]),
                FechaCancelado = dr["FechaCancelado"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(dr["FechaCancelado"]),
                MotivoCancelacion = dr["MotivoCancelacion"] == DBNull.Value ? "" : (Convert.ToString(dr["MotivoCancelacion"]) ?? ""),
                Reimpresiones = dr["Reimpresiones"] == DBNull.Value ? 0 : Convert.ToInt32(dr["Reimpresiones"]),
                FechaAlta = dr["FechaAlta"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dr["FechaAlta"]),
                Documento = new PagareDocumento
                {
                    Folio = Texto(dr["Folio"]),
                    Parcialidad = Convert.ToInt32(dr["Parcialidad"]),
                    TotalParcialidades = Convert.ToInt32(dr["TotalParcialidades"]),
                    FechaSuscripcion = Convert.ToDateTime(dr["FechaSuscripcion"]),
                    LugarSuscripcion = Texto(dr["LugarSuscripcion"]),
                    FechaVencimiento = Convert.ToDateTime(dr["FechaVencimiento"]),
                    LugarPago = Texto(dr["LugarPago"]),
                    Importe = Convert.ToDecimal(dr["Importe"]),
                    ImporteLetra = Texto(dr["ImporteLetra"]),
                    Moneda = Texto(dr["Moneda"]),
                    BeneficiarioNombre = Texto(dr["BeneficiarioNombre"]),
                    BeneficiarioRFC = Texto(dr["BeneficiarioRFC"]),
                    BeneficiarioDomicilio = Texto(dr["BeneficiarioDomicilio"]),
                    SuscriptorNombre = Texto(dr["SuscriptorNombre"]),
                    SuscriptorRFC = Texto(dr["SuscriptorRFC"]),
                    SuscriptorDomicilio = Texto(dr["SuscriptorDomicilio"]),
                    SuscriptorTelefono = Texto(dr["SuscriptorTelefono"]),
                    InteresMoratorioPct = dr["InteresMoratorioPct"] == DBNull.Value
                                              ? (decimal?)null
                                              : Convert.ToDecimal(dr["InteresMoratorioPct"]),
                    NoNegociable = dr["NoNegociable"] != DBNull.Value && Convert.ToBoolean(dr["NoNegociable"])
                }
            };
            return r;
        }

        /// <summary>String de una columna SQL que puede venir NULL.</summary>
        private static string Texto(object v) => v == null || v == DBNull.Value ? "" : (Convert.ToString(v) ?? "");

        /// <summary>
        /// Recorta un texto a la longitud de su columna en SQL. Si se pasa, el
        /// INSERT aborta y se pierde TODA la serie por una sola cadena larga.
        /// Se loguea en debug cuando recorta, para que se vea en el log quién viene
        /// largo y ampliar su columna.
        /// </summary>
        private static string Cortar(string s, int max, string campo)
        {
            string t = (s ?? "").Trim();
            // Texts within the limit are returned trimmed; a null becomes "", so required columns
            // never receive NULL.
            if (t.Length <= max) return t;

            AppLogger.Debug(
                $"[PagareService] '{campo}' recortado de {t.Length} a {max} caracteres.");
            // Cutting keeps the first max characters, so a 260-character name is stored as its
            // first 250.
            return t.Substring(0, max);
        }

        /// <summary>
        /// Recorta (por seguridad) y aplica DBNull si el texto quedo vacio.
        /// </summary>
        private static object NuloSiVacio(string s, int max)
        {
            string t = (s ?? "").Trim();
            if (t.Length == 0) return DBNull.Value;
            // Unlike Cortar, this cut is not logged.
            return t.Length > max ? t.Substring(0, max) : t;
        }
    }
}
