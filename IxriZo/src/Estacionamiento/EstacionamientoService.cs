/*
 * Records, lists and charges parking tickets stored in SQL Server, and turns each paid ticket into
 * an ordinary sale. When a ticket is opened, the current rate is read from the rate tables and a
 * JSON copy of it is stored on the ticket row. From then on the ticket is priced only from that
 * copy, which is rebuilt when the row is read back. Closing a ticket runs in one transaction: it
 * locks the row, reads the clock, computes the charge, writes the sale header, the detail lines
 * and the payment, and stamps the ticket. A static flag caches the result of the schema check for
 * every instance. Each public method opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Datos;
using IxriZo.Core.Estacionamiento;
using IxriZo.Helpers;

namespace IxriZo.Estacionamiento
{
    /// <summary>
    /// Acceso a datos del cobro de boletos de estacionamiento.
    /// Todo el anclaje de fechas y la tarifa única salen de aquí, y
    /// todo se calcula con la hora del servidor.
    /// </summary>
    public sealed class EstacionamientoService
    {
        public const string CFG_ACTIVO = "MODULO_ESTACIONAMIENTO";

        /// <summary>
        /// Shared by all instances because it is static. It stays null until the probe gets a
        /// definite yes or no, so a probe that got no answer is tried again on the next call.
        /// </summary>
        private static bool? _esquemaListo;

        /// <summary>
        /// Column order here must match the ordinals in Leer (TarifaJson is 13, IdVenta is 14).
        /// CerrarBoleto also finds and rewrites this exact FROM line, so its spacing must not
        /// change.
        /// </summary>
        private const string SelectBoleto = @"
SELECT b.IdBoleto, b.Folio, b.Placas, b.SinPlaca, b.Modelo, b.Color, b.Observaciones,
       b.ValoresDeclarados, b.ImporteValores, b.FechaEntrada, b.FechaSalida,
       b.IdTarifa, b.NombreTarifa, b.TarifaJson, b.IdVenta
FROM   dbo.EstBoletos b";

        /// <summary>
        /// Every caller wraps the connection in using, so no connection is kept between calls.
        /// </summary>
        private static SqlConnection Abrir() => SqlConnectionFactory.OpenNew();

        // ---------------------------------------------------------------- sonda
        /// <summary>
        /// Revisa, una sola vez, que la base traiga el esquema de
        /// Estacionamiento; <see cref="SondaEsquema"/> maneja las causas que
        /// no significan "falta la migración".
        /// </summary>
        internal static ResultadoSonda SondearEsquema()
        {
            // A cached answer skips the database round trip entirely. Only the two outcomes Si and
            // No can be replayed from the cache.
            if (_esquemaListo.HasValue)
                return _esquemaListo.Value ? ResultadoSonda.Si : ResultadoSonda.No;

            // The query returns 1 only when both dbo.EstBoletos and dbo.EstTarifas exist as user
            // tables. If either one is missing it returns 0.
            var resultado = SondaEsquema.Preguntar(
                nameof(EstacionamientoService),
                "SELECT CASE WHEN OBJECT_ID(N'dbo.EstBoletos', N'U') IS NULL"
                + "          OR OBJECT_ID(N'dbo.EstTarifas', N'U') IS NULL THEN 0 ELSE 1 END",
                Abrir);

            // SinRespuesta is not cached, so a failed connection at startup does not freeze the
            // module as unavailable for the rest of the process.
            if (resultado.Estado != EstadoEsquema.SinRespuesta)
                _esquemaListo = resultado.Disponible;
            return resultado;
        }

        /// <summary>
        /// ¿Ya corrió la migración 60_Estacionamiento.sql? Mientras no, el
        /// módulo completo queda congelado: sin boletos ni tarifas no hay nada
        /// que cobrar y guardar datos basura no serviría. Sonda cacheada.
        /// </summary>
        public static bool EsquemaDisponible()
        {
            // Any state other than Disponible, including SinRespuesta, counts as unavailable here.
            return SondearEsquema().Disponible;
        }

        // ------------------------------------------------------------- tiempo
        /// <summary>Hora oficial del servidor: SYSDATETIME() de SQL Server.</summary>
        public DateTime AhoraServidor()
        {
            // Any exception from opening the connection or running the query falls back to
            // HorarioSistema.Ahora(), so the method always returns a value and never throws.
            try
            {
                // The SELECT text is built from the fragment HorarioSistema.SqlAhora() returns, so
                // the value comes from the database rather than from this machine.
                using (var cnn = Abrir())
                using (var cmd = new SqlCommand($"SELECT {HorarioSistema.SqlAhora()}", cnn))
                    return Convert.ToDateTime(cmd.ExecuteScalar());
            }
            catch
            {
                // Sin red hacia la base este reloj tampoco podría cobrar nada.
                return HorarioSistema.Ahora();
            }
        }

        // ------------------------------------------------------------- tarifa
        /// <summary>
        /// Lee la tarifa vigente. Una tarifa por tienda (o global, IdTienda
        /// NULL); si hay varias dentro de vigencia gana la más específica y
        /// luego la de ID mayor. Devuelve null si no hay tarifa capturada.
        /// </summary>
        public TarifaVigente ObtenerTarifaVigente(int idTienda)
        {
            // Public overload with no transaction. CerrarBoleto does not call this; it reads the
            // rate from the ticket's snapshot instead.
            using (var cnn = Abrir())
                return ObtenerTarifaVigente(cnn, null, idTienda);
        }

        /// <summary>Mismo criterio de vigencia, reutilizable dentro de transacción.</summary>
        private TarifaVigente ObtenerTarifaVigente(SqlConnection cnn, SqlTransaction tx, int idTienda)
        {
            // Sorting rules: a rate for this store beats a global one, whatever their dates. Among
            // rates of the same scope, the latest VigenteDesde wins, and a NULL date sorts as
            // 1900-01-01, so any dated rate beats an undated one. Ties go to the highest IdTarifa.
            // Inactive rates and rates outside their date window are filtered out first.
            const string sqlCab = @"
SELECT TOP 1 IdTarifa, Nombre, ToleranciaSalidaMinutos, MinutosMinimo, ToleranciaMinutos,
             MinutosMaximo, TopeDiario, ModoRedondeo, ImporteBoletoExtraviado,
             ModoBoletoExtraviado, IdArticuloServicio
FROM   dbo.EstTarifas
WHERE  ISNULL(Activo,1) = 1
   AND (IdTienda IS NULL OR IdTienda = @t)
   AND (VigenteDesde IS NULL OR VigenteDesde <= @ahora)
   AND (VigenteHasta IS NULL OR VigenteHasta >= @ahora)
ORDER BY CASE WHEN IdTienda = @t THEN 0 ELSE 1 END, ISNULL(VigenteDesde,'1900-01-01') DESC, IdTarifa DESC";

            // The header values are copied into locals so the reader can be closed before the
            // second command runs on the same connection.
            int idTarifa; string nombre; int tolSalida, min, tol, max, modo, modoExt;
            decimal tope, importeExt; int? idServicio;

            using (var cmd = new SqlCommand(sqlCab, cnn, tx))
            {
                cmd.Parameters.AddWithValue("@t", idTienda);
                // The validity window is checked against HorarioSistema.Ahora(), sent as a
                // DateTime parameter, not against the SQL clock fragment used by the inserts.
                cmd.Parameters.Add("@ahora", SqlDbType.DateTime).Value = HorarioSistema.Ahora();
                using (var dr = cmd.ExecuteReader())
                {
                    // No matching row means there is no rate; the caller gets null and the tramos
                    // query is skipped.
                    if (!dr.Read()) return null;
                    idTarifa   = dr.GetInt32(0);
                    nombre     = dr.IsDBNull(1) ? "" : dr.GetString(1);
                    tolSalida  = dr.GetInt32(2);
                    min        = dr.GetInt32(3);
                    tol        = dr.GetInt32(4);
                    max        = dr.GetInt32(5);
                    tope       = dr.GetDecimal(6);
                    // Read through GetValue and Convert.ToInt32, so the enum columns are accepted
                    // whatever integer type the driver boxes them as.
                    modo       = Convert.ToInt32(dr.GetValue(7));
                    importeExt = dr.GetDecimal(8);
                    modoExt    = Convert.ToInt32(dr.GetValue(9));
                    // A NULL service article is kept as null. CerrarBoleto later refuses to charge
                    // time when this is missing.
                    idServicio = dr.IsDBNull(10) ? (int?)null : dr.GetInt32(10);
                }
            }

            // Tramos come back ordered by starting minute and then by Orden, and are passed in
            // that order to TarifaEstacionamiento.
            const string sqlTramos = @"
SELECT DesdeMinuto, MinutosFraccion, ImporteFraccion
FROM   dbo.EstTarifaTramos WHERE IdTarifa = @id ORDER BY DesdeMinuto, Orden";
            // A rate with no tramo rows still yields a TarifaVigente with an empty list. Whether
            // that can charge is left to EstacionamientoTarifaCalculo.ValidarTarifa.
            var tramos = new List<TramoTarifa>();
            using (var cmd = new SqlCommand(sqlTramos, cnn, tx))
            {
                cmd.Parameters.AddWithValue("@id", idTarifa);
                using (var dr = cmd.ExecuteReader())
                    while (dr.Read())
                        tramos.Add(new TramoTarifa(dr.GetInt32(0), dr.GetInt32(1), dr.GetDecimal(2)));
            }

            // Combines the header and tramos into one object. Its Tarifa is what SerializarTarifa
            // later freezes onto the ticket.
            return new TarifaVigente
            {
                IdTarifa           = idTarifa,
                Nombre             = nombre,
                Tarifa             = new TarifaEstacionamiento(tramos, min, tol, max,
                                          (ModoRedondeo)modo, tope, importeExt,
                                          (ModoBoletoExtraviado)modoExt, tolSalida),
                IdArticuloServicio = idServicio,
            };
        }

        // -------------------------------------------------------------- boleto
        /// <summary>
        /// Crea el boleto al registrar la entrada: placa opcional, datos del
        /// vehículo, valores declarados y — primordial — un SNAPSHOT de la
        /// tarifa vigente, para que cambiarla después no altere boletos que
        /// ya están en el estacionamiento.
        /// </summary>
        public Boleto AbrirBoleto(string placas, bool sinPlaca, string modelo, string color,
                                  string observaciones, string valoresDeclarados, decimal importeValores,
                                  int idTienda, int idCaja, int idUsuario)
        {
            // Normalizing first means that input like "--" or spaces becomes empty and is caught
            // by the next check as a missing plate.
            placas = NormalizarPlaca(placas);

            // Without a plate, the caller must set sinPlaca explicitly. With sinPlaca true an
            // empty plate is stored and the duplicate check below is skipped.
            if (!sinPlaca && placas.Length == 0)
                throw new InvalidOperationException(
                    "Capture la placa del vehículo. El reglamento la exige impresa en el " +
                    "boleto; si el vehículo no tiene placa, use la opción «Sin placa».");

            using (var cnn = Abrir())
            {
                // The rate is read on the plain connection, before any transaction exists, so no
                // lock is held while it is validated.
                var tarifa = ObtenerTarifaVigente(cnn, null, idTienda);
                if (tarifa == null)
                    throw new InvalidOperationException(
                        "No hay tarifa vigente capturada.\n\n" +
                        "Capture la tarifa autorizada en Estacionamiento → Tarifas " +
                        "antes de abrir el primer boleto: sin ella el boleto no se " +
                        "podría cobrar a la salida.");
                // ValidarTarifa returns an empty string when the rate is usable; any text it
                // returns is the reason shown to the user.
                var problemaTarifa = EstacionamientoTarifaCalculo.ValidarTarifa(tarifa.Tarifa);
                if (problemaTarifa.Length > 0)
                    throw new InvalidOperationException(
                        "La tarifa vigente no puede cobrar: " + problemaTarifa);

                // Aviso de placa repetida: si ya hay un boleto abierto con esas
                // placas no se abre uno nuevo — quedarían dos cobros para un
                // mismo vehículo.
                if (!sinPlaca)
                {
                    // Only open, active tickets count as duplicates, and the match is on the
                    // already normalized plate. This query runs before the transaction begins.
                    using (var cmd = new SqlCommand(
                        "SELECT TOP 1 Folio FROM dbo.EstBoletos " +
                        "WHERE Placas = @p AND FechaSalida IS NULL AND ISNULL(Activo,1) = 1", cnn))
                    {
                        cmd.Parameters.AddWithValue("@p", placas);
                        var ya = cmd.ExecuteScalar();
                        // ExecuteScalar gives null when no row matches and DBNull when the Folio
                        // column is NULL; either case means there is no open duplicate.
                        if (ya != null && ya != DBNull.Value)
                            throw new InvalidOperationException(
                                $"La placa {placas} ya tiene un boleto ABIERTO ({ya}).\n\n" +
                                "Regístrele la salida antes de volver a darle entrada.");
                    }
                }

                // The transaction covers only the folio and the insert, so a failed insert does
                // not keep a consumed folio. Disposing the transaction without a commit rolls it
                // back.
                using (var tx = cnn.BeginTransaction())
                {
                    // Serie 'B' reservada por el plan.
                    var folio = new Servicios.FolioService().GenerarFolioEnTx(cnn, tx, "B", idCaja);

                    const string sql = @"
INSERT INTO dbo.EstBoletos
    (Folio, IdTienda, IdCaja, Placas, SinPlaca, Modelo, Color, Observaciones,
     ValoresDeclarados, ImporteValores, FechaEntrada,
     IdTarifa, NombreTarifa, TarifaJson, IdUsuarioEntrada, Activo)
VALUES
    (@folio, @tienda, @caja, @placas, @sinPlaca, @modelo, @color, @obs,
     @valores, @impValores, ";
                    // FechaEntrada is written from the database clock fragment. The trailing
                    // SELECT reads the new id and that stored time back in the same batch.
                    var sqlInsert = sql + HorarioSistema.SqlAhora() + @",
     @idTarifa, @nomTarifa, @json, @usuario, 1);
SELECT CAST(SCOPE_IDENTITY() AS INT), FechaEntrada FROM dbo.EstBoletos WHERE IdBoleto = SCOPE_IDENTITY();";

                    using (var cmd = new SqlCommand(sqlInsert, cnn, tx))
                    {
                        cmd.Parameters.AddWithValue("@folio",    folio);
                        cmd.Parameters.AddWithValue("@tienda",   idTienda);
                        cmd.Parameters.AddWithValue("@caja",     idCaja);
                        cmd.Parameters.AddWithValue("@placas",   placas);
                        cmd.Parameters.AddWithValue("@sinPlaca", sinPlaca);
                        // Recortar turns blank text into null, which is stored as DBNull.
                        // Non-blank text is trimmed and cut to the column width, e.g. 60
                        // characters for modelo.
                        cmd.Parameters.AddWithValue("@modelo",   (object)Recortar(modelo, 60) ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@color",    (object)Recortar(color, 30) ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@obs",      (object)Recortar(observaciones, 300) ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@valores",  (object)Recortar(valoresDeclarados, 300) ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@impValores", importeValores);
                        cmd.Parameters.AddWithValue("@idTarifa", tarifa.IdTarifa);
                        cmd.Parameters.AddWithValue("@nomTarifa", tarifa.Nombre);
                        // The full rate and its service article are frozen as JSON here. Later
                        // edits to EstTarifas never reach this ticket.
                        cmd.Parameters.AddWithValue("@json",     SerializarTarifa(tarifa));
                        cmd.Parameters.AddWithValue("@usuario",  idUsuario);

                        int id; DateTime fechaEntrada;
                        using (var dr = cmd.ExecuteReader())
                        {
                            dr.Read();
                            id = dr.GetInt32(0);
                            // The entry time comes from the row itself, so the returned ticket and
                            // the database agree to the value.
                            fechaEntrada = dr.GetDateTime(1);
                        }
                        // The commit happens only after the reader has been disposed and both
                        // values were read.
                        tx.Commit();

                        // The returned ticket carries the caller's untrimmed strings (null becomes
                        // ""), not the trimmed values written to the row. Its Tarifa is the live
                        // object, not one rebuilt from JSON.
                        return new Boleto
                        {
                            IdBoleto = id, Folio = folio, Placas = placas, SinPlaca = sinPlaca,
                            Modelo = modelo ?? "", Color = color ?? "", Observaciones = observaciones ?? "",
                            ValoresDeclarados = valoresDeclarados ?? "", ImporteValores = importeValores,
                            FechaEntrada = fechaEntrada, IdTarifa = tarifa.IdTarifa, NombreTarifa = tarifa.Nombre,
                            Tarifa = tarifa.Tarifa, IdArticuloServicio = tarifa.IdArticuloServicio,
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Boletos abiertos que concuerdan con el texto: primero por folio
        /// exacto y, si no hay, por placa (normalizada, sin guiones ni
        /// espacios). Sin texto devuelve una lista vacía.
        /// </summary>
        public List<Boleto> BuscarAbiertos(string texto)
        {
            // Null or whitespace-only input returns an empty list without opening a connection.
            var t = (texto ?? "").Trim();
            var lista = new List<Boleto>();
            if (t.Length == 0) return lista;

            using (var cnn = Abrir())
            {
                // Exact folio match, limited to tickets that are still open and active.
                const string sql = @"
SELECT b.IdBoleto, b.Folio, b.Placas, b.SinPlaca, b.Modelo, b.Color, b.Observaciones,
       b.ValoresDeclarados, b.ImporteValores, b.FechaEntrada, b.FechaSalida,
       b.IdTarifa, b.NombreTarifa, b.TarifaJson, b.IdVenta
FROM   dbo.EstBoletos b WHERE b.Folio = @t AND b.FechaSalida IS NULL AND ISNULL(b.Activo,1)=1";
                using (var cmd = new SqlCommand(sql, cnn))
                {
                    cmd.Parameters.AddWithValue("@t", t);
                    using (var dr = cmd.ExecuteReader())
                        while (dr.Read()) lista.Add(Leer(dr));
                }
                // Any folio hit ends the search; the plate search runs only when no folio matched.
                if (lista.Count > 0) return lista;

                // The search text is normalized like stored plates, so "abc-123" looks for
                // "ABC123".
                var placas = NormalizarPlaca(t);
                const string sqlP = @"
SELECT b.IdBoleto, b.Folio, b.Placas, b.SinPlaca, b.Modelo, b.Color, b.Observaciones,
       b.ValoresDeclarados, b.ImporteValores, b.FechaEntrada, b.FechaSalida,
       b.IdTarifa, b.NombreTarifa, b.TarifaJson, b.IdVenta
FROM   dbo.EstBoletos b WHERE b.FechaSalida IS NULL AND ISNULL(b.Activo,1)=1 AND b.Placas LIKE @p "
 + " ORDER BY CASE WHEN b.Placas = @exacta THEN 0 ELSE 1 END, b.FechaEntrada DESC";
                // Matches are ranked with exact plate equality first, then the most recent entry
                // first.
                using (var cmd = new SqlCommand(sqlP, cnn))
                {
                    cmd.Parameters.AddWithValue("@p", TextoBusqueda.ParametroLikeContiene(placas));
                    cmd.Parameters.AddWithValue("@exacta", placas);
                    using (var dr = cmd.ExecuteReader())
                        while (dr.Read()) lista.Add(Leer(dr));
                }
                return lista;
            }
        }

        /// <summary>Boletos abiertos de la tienda, el más reciente primero.</summary>
        public List<Boleto> ListarAbiertos(int idTienda)
        {
            // Tickets with a NULL IdTienda are listed for every store, along with this store's own
            // tickets.
            const string sql = @"
SELECT b.IdBoleto, b.Folio, b.Placas, b.SinPlaca, b.Modelo, b.Color, b.Observaciones,
       b.ValoresDeclarados, b.ImporteValores, b.FechaEntrada, b.FechaSalida,
       b.IdTarifa, b.NombreTarifa, b.TarifaJson, b.IdVenta
FROM   dbo.EstBoletos b WHERE b.FechaSalida IS NULL AND ISNULL(b.Activo,1)=1 AND (b.IdTienda = @t OR b.IdTienda IS NULL) ORDER BY b.FechaEntrada DESC";
            using (var cnn = Abrir())
            using (var cmd = new SqlCommand(sql, cnn))
            {
                cmd.Parameters.AddWithValue("@t", idTienda);
                var lista = new List<Boleto>();
                using (var dr = cmd.ExecuteReader())
                    while (dr.Read()) lista.Add(Leer(dr));
                return lista;
            }
        }

        /// <summary>
        /// Maps one row in SelectBoleto column order into a Boleto. FechaEntrada and IdBoleto are
        /// read without a NULL check. Every other column falls back to "", 0, false or null.
        /// </summary>
        private static Boleto Leer(SqlDataReader dr)
        {
            var b = new Boleto
            {
                IdBoleto          = dr.GetInt32(0),
                Folio             = dr.IsDBNull(1) ? "" : dr.GetString(1),
                Placas            = dr.IsDBNull(2) ? "" : dr.GetString(2),
                SinPlaca          = !dr.IsDBNull(3) && dr.GetBoolean(3),
                Modelo            = dr.IsDBNull(4) ? "" : dr.GetString(4),
                Color             = dr.IsDBNull(5) ? "" : dr.GetString(5),
                Observaciones     = dr.IsDBNull(6) ? "" : dr.GetString(6),
                ValoresDeclarados = dr.IsDBNull(7) ? "" : dr.GetString(7),
                ImporteValores    = dr.IsDBNull(8) ? 0m : dr.GetDecimal(8),
                FechaEntrada      = dr.GetDateTime(9),
                FechaSalida       = dr.IsDBNull(10) ? (DateTime?)null : dr.GetDateTime(10),
                IdTarifa          = dr.IsDBNull(11) ? (int?)null : dr.GetInt32(11),
                NombreTarifa      = dr.IsDBNull(12) ? "" : dr.GetString(12),
                IdVenta           = dr.IsDBNull(14) ? (int?)null : dr.GetInt32(14),
            };
            // The ticket's rate and service article come only from its JSON snapshot. A missing or
            // unreadable snapshot yields an all-zero rate and a null article.
            var snap = DeserializarTarifa(dr.IsDBNull(13) ? null : dr.GetString(13));
            b.Tarifa             = snap.Tarifa;
            b.IdArticuloServicio = snap.IdArticuloServicio;
            return b;
        }

        // ----------------------------------------------------------- conceptos
        public List<ConceptoBoleto> ListarConceptos(int idBoleto)
        {
            // Only active concept lines are returned, in line order. Ties on Linea are broken by
            // IdConcepto.
            const string sql = @"
SELECT IdConcepto, IdArticulo, Descripcion, Cantidad, PrecioUnitario
FROM   dbo.EstBoletoConceptos
WHERE  IdBoleto = @id AND ISNULL(Activo,1) = 1 ORDER BY Linea, IdConcepto";
            using (var cnn = Abrir())
            using (var cmd = new SqlCommand(sql, cnn))
            {
                cmd.Parameters.AddWithValue("@id", idBoleto);
                var lista = new List<ConceptoBoleto>();
                using (var dr = cmd.ExecuteReader())
                    while (dr.Read())
                        lista.Add(new ConceptoBoleto
                        {
                            IdConcepto = dr.GetInt32(0), IdArticulo = dr.GetInt32(1),
                            Descripcion = dr.IsDBNull(2) ? "" : dr.GetString(2),
                            Cantidad = dr.GetDecimal(3), PrecioUnitario = dr.GetDecimal(4),
                        });
                return lista;
            }
        }

        public void AgregarConcepto(int idBoleto, int idArticulo, string descripcion, decimal cantidad, decimal precioUnitario)
        {
            const string sql = @"
INSERT INTO dbo.EstBoletoConceptos (IdBoleto, Linea, IdArticulo, Descripcion, Cantidad, PrecioUnitario, Activo)
VALUES (@b, ISNULL((SELECT MAX(Linea) FROM dbo.EstBoletoConceptos WHERE IdBoleto=@b),0)+1,
        @a, @d, @c, @p, 1)";
            using (var cnn = Abrir())
            using (var cmd = new SqlCommand(sql, cnn))
            {
                cmd.Parameters.AddWithValue("@b", idBoleto);
                cmd.Parameters.AddWithValue("@a", idArticulo);
                // A blank description is stored as "" rather than NULL, and anything longer is cut
                // to 200 characters.
                cmd.Parameters.AddWithValue("@d", Recortar(descripcion, 200) ?? "");
                cmd.Parameters.AddWithValue("@c", cantidad);
                cmd.Parameters.AddWithValue("@p", precioUnitario);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A soft delete: the row stays, but both concept readers skip it because they filter on
        /// Activo.
        /// </summary>
        public void QuitarConcepto(int idConcepto)
        {
            using (var cnn = Abrir())
            using (var cmd = new SqlCommand("UPDATE dbo.EstBoletoConceptos SET Activo = 0 WHERE IdConcepto = @id", cnn))
            {
                cmd.Parameters.AddWithValue("@id", idConcepto);
                cmd.ExecuteNonQuery();
            }
        }

        // --------------------------------------------------------------- cobro
        /// <summary>
        /// Vista previa del cobro: calcula el tiempo contra la hora indicada
        /// SIN tocar el boleto.
        /// </summary>
        public CobroEstacionamiento CalcularCobro(Boleto boleto, DateTime salida, bool boletoExtraviado = false)
        {
            // A read-only preview priced from the ticket's snapshot rate. The salida passed in is
            // used as is; nothing is read from the database.
            return EstacionamientoTarifaCalculo.Calcular(boleto.FechaEntrada, salida, boleto.Tarifa, boletoExtraviado);
        }

        /// <summary>
        /// Cierra el boleto cobrando: lee el reloj del SERVIDOR DENTRO de la
        /// transacción (anclaje actualizado y único, sin carrera con otra
        /// caja), recalcula, y genera una venta normal — folio de
        /// FolioService.GenerarFolio, renglones en DetalleVentas y pago —
        /// bajo el flujo común de cajas.
        /// </summary>
        public int CerrarBoleto(int idBoleto, int idFormaPago, int idTienda, int idCaja,
                                int idUsuario, out decimal importeCobrado,
                                bool boletoExtraviado = false, int? idCartaResponsiva = null)
        {
            // The out value is set before anything else, so it is defined even on early exits.
            importeCobrado = 0m;

            // ReadCommitted is enough here, because the explicit UPDLOCK and HOLDLOCK hints below
            // give the row lock.
            using (var cnn = Abrir())
            using (var tx = cnn.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    // 1) Boleto abierto, confirmado LIBRE y BLOQUEADO para el
                    //    cobro. Si ya tiene IdVenta fue cobrado en otra caja:
                    //    generar una SEGUNDA venta cobraría dos veces lo
                    //    mismo. Abortamos SIN venta. UPDLOCK+HOLDLOCK cierra
                    //    la carrera con la OTRA caja: si ambas leyeran el
                    //    boleto a la vez con lecturas simples, las dos
                    //    pasarían esta verificación. El bloqueo dura hasta
                    //    el Commit.
                    Boleto boleto;
                    // The Replace only works while its search text matches SelectBoleto character
                    // for character, three spaces included. If it fails to match, the query runs
                    // without the lock hints.
                    using (var cmd = new SqlCommand(
                        SelectBoleto.Replace("FROM   dbo.EstBoletos b", "FROM dbo.EstBoletos b WITH (UPDLOCK, HOLDLOCK)")
                        + " WHERE b.IdBoleto = @id", cnn, tx))
                    {
                        cmd.Parameters.AddWithValue("@id", idBoleto);
                        using (var dr = cmd.ExecuteReader())
                        {
                            if (!dr.Read())
                                throw new InvalidOperationException("Boleto no encontrado.");
                            boleto = Leer(dr);
                        }
                    }
                    // A ticket that already has a sale is rejected before any sale row is written.
                    if (boleto.IdVenta.HasValue)
                        throw new InvalidOperationException(
                            $"Este boleto YA fue cobrado en otra caja (venta #{boleto.IdVenta.Value}). " +
                            "No se generó una segunda venta.");

                    // 2) Reloj del servidor y cobro, todo dentro de la transacción.
                    var salida = LeerAhora(cnn, tx);
                    // The charge comes from the locked ticket's snapshot, using the clock value
                    // read inside this transaction.
                    var cobro  = CalcularCobro(boleto, salida, boletoExtraviado);
                    // A result with no charge and no reason (for example, inside the tolerance)
                    // does not stop the close. Concept lines alone can still form the sale, and if
                    // there are none the check below rejects it.
                    if (!cobro.HayCobro && cobro.MotivoSinCobro.Length > 0)
                        throw new InvalidOperationException(cobro.MotivoSinCobro);

                    var conceptos = LeerConceptos(cnn, tx, idBoleto);
                    var renglones = new List<(int Art, string Des, decimal Cant, decimal Vu, decimal Imp)>();

                    foreach (var r in cobro.Renglones)
                    {
                        // The service article is required only when there is at least one time
                        // line. A ticket with only concepts can be closed without one.
                        if (boleto.IdArticuloServicio == null ||
                            boleto.IdArticuloServicio <= 0)
                        {
                            throw new InvalidOperationException(
                                "La tarifa no tiene artículo de servicio asignado.\n\n" +
                                "Asígnele uno en Estacionamiento → Tarifas: el cobro se asienta como un " +
                                "renglón de venta normal, y sin artículo no puede facturarse ni salir en los " +
                                "reportes por producto.");
                        }

                        // Time lines are added first, so they get the lowest Linea numbers in
                        // DetalleVentas.
                        renglones.Add((boleto.IdArticuloServicio.Value, r.Concepto, r.Cantidad,
                                       r.ValorUnitario, r.Importe));
                    }

                    // Each concept is charged at its own article and its computed Importe.
                    foreach (var c in conceptos)
                        renglones.Add((c.IdArticulo, c.Descripcion, c.Cantidad, c.PrecioUnitario, c.Importe));

                    if (renglones.Count == 0)
                        throw new InvalidOperationException("No hay nada que cobrar en este boleto (ni tiempo ni conceptos).");

                    decimal total = 0m;
                    foreach (var r in renglones) total += r.Imp;
                    // The total is rounded once, after summing, to two decimals with halves going
                    // up in size: 12.345 becomes 12.35. Subtotal and Total both receive this
                    // value, and IVA is fixed at 0.
                    total = Math.Round(total, 2, MidpointRounding.AwayFromZero);
                    importeCobrado = total;

                    // 3) Folio de venta: serie 'T' reservada para estacionamiento.
                    var folio = new Servicios.FolioService().GenerarFolio("T", idCaja, idTienda);

                    // 4) Encabezado de venta, cliente 1 (Mostrador).
                    bool trajoCaja;
                    // The insert adapts to the schema: IdCaja is included only when dbo.Ventas has
                    // that column.
                    using (var cmdCol = new SqlCommand(
                        "SELECT CASE WHEN COL_LENGTH('dbo.Ventas','IdCaja') IS NULL THEN 0 ELSE 1 END",
                        cnn, tx))
                        trajoCaja = Convert.ToInt32(cmdCol.ExecuteScalar() ?? 0) == 1;

                    var colCaja = trajoCaja ? ", IdCaja" : "";
                    var valCaja = trajoCaja ? ", @IdCaja" : "";

                    // The turn fragment supplies an optional extra column, its parameter name and
                    // the opening id bound below.
                    var turnoVenta = Cajas.CajaService.FragmentoTurnoVenta(cnn, tx, idTienda, idCaja);

                    // The placeholders are filled in order: {0} the caja column, {1} the turn
                    // column, {2} the caja value, {3} the turn parameter. Columns and values must
                    // keep this pairing. Fecha and Hora are both cast from the same SQL clock
                    // fragment. The client is fixed to 1.
                    var sqlVenta = @"
INSERT INTO dbo.Ventas
    (Folio, Fecha, Hora, IdTienda, IdCliente, IdFormaPago, IdUsuario,
     Subtotal, Descuento, IVA, Total, SaldoPendiente, Cancelada{0}{1})
VALUES
    (@Folio, CAST(" + HorarioSistema.SqlAhora() + @" AS DATE), CAST(" + HorarioSistema.SqlAhora() + @" AS TIME),
     @IdTienda, 1, @IdFormaPago, @IdUsuario, @Subtotal, 0, 0, @Total, 0, 0{2}{3});
SELECT CAST(SCOPE_IDENTITY() AS INT);";

                    int idVenta;
                    using (var cmd = new SqlCommand(string.Format(sqlVenta, colCaja, turnoVenta.colSql, valCaja, turnoVenta.colParam), cnn, tx))
                    {
                        if (turnoVenta.aperturaId.HasValue)
                            cmd.Parameters.AddWithValue(turnoVenta.parametroNombre, turnoVenta.aperturaId.Value);
                        cmd.Parameters.AddWithValue("@Folio",       folio);
                        cmd.Parameters.AddWithValue("@IdTienda",    idTienda);
                        cmd.Parameters.AddWithValue("@IdFormaPago", idFormaPago);
                        cmd.Parameters.AddWithValue("@IdUsuario",   idUsuario);
                        cmd.Parameters.AddWithValue("@Subtotal",    total);
                        cmd.Parameters.AddWithValue("@Total",       total);
                        // An idCaja of zero or less is stored as NULL.
                        if (trajoCaja) cmd.Parameters.AddWithValue("@IdCaja", idCaja > 0 ? (object)idCaja : DBNull.Value);
                        idVenta = Convert.ToInt32(cmd.ExecuteScalar());
                    }

                    bool trajoTasaDet;
                    using (var cmdDet = new SqlCommand(
                        "SELECT CASE WHEN COL_LENGTH('dbo.DetalleVentas','TasaIvaLinea') IS NULL THEN 0 ELSE 1 END",
                        cnn, tx))
                        trajoTasaDet = Convert.ToInt32(cmdDet.ExecuteScalar() ?? 0) == 1;

                    // When DetalleVentas has TasaIvaLinea, each line is written with a rate of 0,
                    // in line with the zero IVA in the header.
                    var colTasa = trajoTasaDet ? ", TasaIvaLinea" : "";
                    var valTasa = trajoTasaDet ? ", @tasaEst" : "";

                    // Lines are numbered from 1 in the order of the renglones list.
                    int linea = 1;
                    foreach (var r in renglones)
                    {
                        const string sqlDet = @"
INSERT INTO dbo.DetalleVentas
    (IdVenta, Linea, IdArticulo, Cantidad, PrecioUnitario, Descuento, Subtotal, IVA, Total{0})
VALUES (@v, @l, @a, @c, @p, 0, @imp, 0, @imp{1})";
                        // The @imp parameter fills both Subtotal and Total, and line discount and
                        // IVA are 0.
                        using (var cmd = new SqlCommand(string.Format(sqlDet, colTasa, valTasa), cnn, tx))
                        {
                            if (colTasa.Length > 0)
                                cmd.Parameters.AddWithValue("@tasaEst", 0m);
                            cmd.Parameters.AddWithValue("@v",   idVenta);
                            cmd.Parameters.AddWithValue("@l",   linea++);
                            cmd.Parameters.AddWithValue("@a",   r.Art);
                            cmd.Parameters.AddWithValue("@c",   r.Cant);
                            cmd.Parameters.AddWithValue("@p",   r.Vu);
                            cmd.Parameters.AddWithValue("@imp", r.Imp);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // Pago al corriente, espejo de VentaService (flujo por caja).
                    EscribirPago(cnn, tx, idVenta, idFormaPago, total, idUsuario, idCaja);

                    // 5) Cerrar el boleto. El filtro IdVenta IS NULL es la
                    //    grapa del candado: si otra transacción escribió ese
                    //    campo entre la lectura y este UPDATE, UPDATE afecta 0
                    //    filas, abortamos y la venta se descarta.
                    var sqlCierra = @"
UPDATE dbo.EstBoletos
SET    FechaSalida = " + HorarioSistema.SqlAhora() + @",
       MinutosTranscurridos = @minT, MinutosCobrados = @minC, ImporteTiempo = @imp,
       BoletoExtraviado = @ext, IdCartaResponsiva = @carta,
       IdVenta = @venta, IdUsuarioSalida = @usuario
WHERE  IdBoleto = @id AND IdVenta IS NULL";
                    // FechaSalida is evaluated again by this UPDATE, so it can differ slightly
                    // from the salida used to count minutes.
                    using (var cmd = new SqlCommand(sqlCierra, cnn, tx))
                    {
                        cmd.Parameters.AddWithValue("@minT",    cobro.MinutosTranscurridos);
                        cmd.Parameters.AddWithValue("@minC",    cobro.MinutosCobrados);
                        cmd.Parameters.AddWithValue("@imp",     cobro.Importe);
                        cmd.Parameters.AddWithValue("@ext",     boletoExtraviado);
                        cmd.Parameters.AddWithValue("@carta",   (object)idCartaResponsiva ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@venta",   idVenta);
                        cmd.Parameters.AddWithValue("@usuario", idUsuario);
                        cmd.Parameters.AddWithValue("@id",      idBoleto);
                        // 0 filas = el boleto cambió entre la lectura y este
                        // update: prohibido dejar una venta huérfana.
                        if (cmd.ExecuteNonQuery() == 0)
                            throw new InvalidOperationException(
                                "El boleto se cobró en otra caja mientras se procesaba. " +
                                "No se generó una segunda venta.");
                    }

                    // Everything written so far — the sale, the lines, the payment and the ticket
                    // update — becomes visible together here.
                    tx.Commit();
                    return idVenta;
                }
                catch
                {
                    // A failing Rollback is swallowed so that the bare throw rethrows the original
                    // exception with its stack trace.
                    try { tx.Rollback(); } catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// Same query as ListarConceptos, but run on the caller's connection and transaction.
        /// CerrarBoleto therefore sees the concepts under its own transaction.
        /// </summary>
        private static List<ConceptoBoleto> LeerConceptos(SqlConnection cnn, SqlTransaction tx, int idBoleto)
        {
            const string sql = @"
SELECT IdConcepto, IdArticulo, Descripcion, Cantidad, PrecioUnitario
FROM   dbo.EstBoletoConceptos
WHERE  IdBoleto = @id AND ISNULL(Activo,1) = 1 ORDER BY Linea, IdConcepto";
            using (var cmd = new SqlCommand(sql, cnn, tx))
            {
                cmd.Parameters.AddWithValue("@id", idBoleto);
                var lista = new List<ConceptoBoleto>();
                using (var dr = cmd.ExecuteReader())
                    while (dr.Read())
                        lista.Add(new ConceptoBoleto
                        {
                            IdConcepto = dr.GetInt32(0), IdArticulo = dr.GetInt32(1),
                            Descripcion = dr.IsDBNull(2) ? "" : dr.GetString(2),
                            Cantidad = dr.GetDecimal(3), PrecioUnitario = dr.GetDecimal(4),
                        });
                return lista;
            }
        }

        /// <summary>
        /// Pago al corriente: con el esquema por caja en base se
        /// expresa igual que VentaService; si no, queda el INSERT mínimo de
        /// siempre para no romper el cobro.
        /// </summary>
        private static void EscribirPago(SqlConnection cnn, SqlTransaction tx, int idVenta,
                                         int idFormaPago, decimal monto, int idUsuario, int idCaja)
        {
            // The first attempt uses the per-caja shape, with currency MXN, the reference
            // 'Estacionamiento', the user and the caja. Its turn lookup uses Program.IdTienda, not
            // the store passed to CerrarBoleto.
            try
            {
                var turnoPago = Cajas.CajaService.FragmentoTurnoPago(
                    cnn, tx, Program.IdTienda, idCaja > 0 ? (int?)idCaja : null);
                using (var c = new SqlCommand(
                    $"INSERT INTO dbo.Pagos (IdVenta, IdFormaPago, IdUsuario, Monto, Moneda, Referencia, Tipo, Fecha, IdCaja{turnoPago.colSql}) " +
                    "VALUES (@v, @fp, @u, @m, 'MXN', 'Estacionamiento', 'Pago', "
                    + HorarioSistema.SqlAhora() + $", @caja{turnoPago.colParam})", cnn, tx))
                {
                    if (turnoPago.aperturaId.HasValue)
                        c.Parameters.AddWithValue(turnoPago.parametroNombre, turnoPago.aperturaId.Value);
                    c.Parameters.AddWithValue("@v", idVenta);
                    c.Parameters.AddWithValue("@fp", idFormaPago);
                    c.Parameters.AddWithValue("@u", idUsuario);
                    c.Parameters.AddWithValue("@m", monto);
                    c.Parameters.AddWithValue("@caja", idCaja > 0 ? (object)idCaja : DBNull.Value);
                    c.ExecuteNonQuery();
                }
            }
            catch
            {
                // Any exception in the first attempt, including the turn lookup, falls back to
                // this minimal row keyed on the Importe column. Both inserts run in the caller's
                // transaction.
                using (var c = new SqlCommand(
                    "INSERT INTO dbo.Pagos (IdVenta, IdFormaPago, Importe, Tipo, Fecha) " +
                    "VALUES (@v, @fp, @i, 'Pago', " + HorarioSistema.SqlAhora() + ")", cnn, tx))
                {
                    c.Parameters.AddWithValue("@v", idVenta);
                    c.Parameters.AddWithValue("@fp", idFormaPago);
                    c.Parameters.AddWithValue("@i", monto);
                    c.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Reads the clock on the transaction's connection. Unlike AhoraServidor, it has no
        /// fallback: a failure here aborts the close.
        /// </summary>
        private static DateTime LeerAhora(SqlConnection cnn, SqlTransaction tx)
        {
            using (var cmd = new SqlCommand("SELECT " + HorarioSistema.SqlAhora(), cnn, tx))
                return Convert.ToDateTime(cmd.ExecuteScalar());
        }

        // ----------------------------------------------- cartas responsivas
        /// <summary>
        /// Guarda la carta responsiva firmada por el cliente (cuando el
        /// vehículo sale sin boleto): quién reclama, identificación, si se
        /// cotejó la tarjeta de circulación, el importe y el texto impreso.
        /// Devuelve el IdCarta.
        /// </summary>
        public int GuardarCartaResponsiva(int idBoleto, string nombreReclama, string tipoId,
                                          string numeroId, bool cotejoTarjeta, string textoImpreso,
                                          decimal importeCobrado, int idUsuario,
                                          byte[] fotoId = null, byte[] fotoTarjeta = null)
        {
            // The insert does not touch the ticket. The returned id is the value CerrarBoleto can
            // store in IdCartaResponsiva.
            using (var cnn = Abrir())
            {
                var sql = @"
INSERT INTO dbo.EstCartasResponsivas
    (Folio, IdBoleto, Fecha, NombreReclama, TipoIdentificacion, NumeroIdentificacion,
     CotejoTarjetaCirculacion, FotoIdentificacion, FotoTarjeta, TextoImpreso,
     ImporteCobrado, IdUsuario, Activo)
VALUES (@folio, @b, " + HorarioSistema.SqlAhora() + @", @nom, @tipo, @num, @cotejo, @f1, @f2, @txt, @imp, @u, 1);
SELECT CAST(SCOPE_IDENTITY() AS INT);";
                using (var cmd = new SqlCommand(sql, cnn))
                {
                    // The folio is computed from the ticket id, so several letters for the same
                    // ticket share one folio.
                    cmd.Parameters.AddWithValue("@folio", FolioCarta(idBoleto));
                    cmd.Parameters.AddWithValue("@b", idBoleto);
                    cmd.Parameters.AddWithValue("@nom", Recortar(nombreReclama, 150) ?? "");
                    // Blank type and number are stored as NULL. The name is stored as "" and
                    // capped at 150 characters, and the printed text is kept untrimmed.
                    cmd.Parameters.AddWithValue("@tipo", (object)Recortar(tipoId, 40) ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@num", (object)Recortar(numeroId, 60) ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@cotejo", cotejoTarjeta);
                    cmd.Parameters.AddWithValue("@txt", (object)textoImpreso ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@imp", importeCobrado);
                    cmd.Parameters.AddWithValue("@u", idUsuario);
                    // Imágenes opcionales.
                    cmd.Parameters.Add("@f1", SqlDbType.VarBinary, -1).Value = (object)fotoId ?? DBNull.Value;
                    cmd.Parameters.Add("@f2", SqlDbType.VarBinary, -1).Value = (object)fotoTarjeta ?? DBNull.Value;
                    // The SCOPE_IDENTITY from the same batch is returned as the new IdCarta.
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>Folio real de la carta de un boleto: "CR-" + IdBoleto (el de la tabla solo existe tras guardarla).</summary>
        public static string FolioCarta(int idBoleto)
            => "CR-" + idBoleto.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Folio (guardado) y texto impreso de la carta de un boleto; null si no hay. Lo usa Reimprimir.</summary>
        public (string Folio, string TextoImpreso)? LeerCartaResponsiva(int idBoleto)
        {
            // When several active letters exist, the one with the highest IdCarta is returned. A
            // NULL TextoImpreso comes back as an empty string.
            using (var cnn = Abrir())
            using (var cmd = new SqlCommand(
                "SELECT TOP (1) Folio, ISNULL(TextoImpreso, N'') " +
                "FROM dbo.EstCartasResponsivas " +
                "WHERE IdBoleto = @b AND ISNULL(Activo, 1) = 1 " +
                "ORDER BY IdCarta DESC;", cnn))
            {
                cmd.Parameters.AddWithValue("@b", idBoleto);
                using (var dr = cmd.ExecuteReader())
                {
                    if (!dr.Read()) return null;
                    // A NULL stored folio falls back to the computed one, so callers always get a
                    // non-null folio.
                    var folio = dr.IsDBNull(0) ? FolioCarta(idBoleto) : dr.GetString(0);
                    return (folio, dr.GetString(1));
                }
            }
        }

        // ---------------------------------------------------------------- util

        /// <summary>
        /// Normaliza una placa: solo letras y números, en mayúsculas,
        /// a lo más 20 caracteres.
        /// </summary>
        public static string NormalizarPlaca(string placa)
        {
            // Null, empty or whitespace gives "", which AbrirBoleto treats as having no plate.
            if (string.IsNullOrWhiteSpace(placa)) return "";
            var sb = new System.Text.StringBuilder(placa.Length);
            // Everything other than letters and digits is removed after upper-casing: " abc-12 3 "
            // becomes "ABC123". char.IsLetterOrDigit also keeps letters outside ASCII, such as Ñ.
            foreach (var ch in placa.Trim().ToUpperInvariant())
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            var r = sb.ToString();
            // The 20-character cap is applied after filtering, so separators do not use up the
            // length.
            return r.Length > 20 ? r.Substring(0, 20) : r;
        }

        private static string Recortar(string s, int max)
        {
            // Returns null for blank input, so callers can map it to DBNull or "". Otherwise it
            // trims, then cuts to max: a 65-character value with max 60 keeps its first 60.
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            return s.Length > max ? s.Substring(0, max) : s;
        }

        /// <summary>
        /// The shape of the JSON snapshot. Property names are the stored keys, so renaming one
        /// stops existing tickets from reading that value back.
        /// </summary>
        private sealed class TarifaDto
        {
            public int Minimo { get; set; }
            public int Tolerancia { get; set; }
            public int Maximo { get; set; }
            /// <summary>
            /// These defaults apply when a stored snapshot lacks the property: Exacto rounding, and
            /// TarifaFija for lost tickets.
            /// </summary>
            public int Modo { get; set; } = (int)ModoRedondeo.Exacto;
            public decimal TopeDiario { get; set; }
            public decimal Extraviado { get; set; }
            public int ModoExtraviado { get; set; } = (int)ModoBoletoExtraviado.TarifaFija;
            public int ToleranciaSalida { get; set; }
            public int? IdArticuloServicio { get; set; }
            public List<TramoDto> Tramos { get; set; } = new List<TramoDto>();
        }

        private sealed class TramoDto
        {
            public int Desde { get; set; }
            public int Fraccion { get; set; }
            public decimal Importe { get; set; }
        }

        /// <summary>
        /// Copies every rate setting, the service article and each tramo in list order into the
        /// DTO, then serializes it with default System.Text.Json options.
        /// </summary>
        private static string SerializarTarifa(TarifaVigente t)
        {
            var dto = new TarifaDto
            {
                Minimo = t.Tarifa.MinutosMinimo, Tolerancia = t.Tarifa.ToleranciaMinutos,
                Maximo = t.Tarifa.MinutosMaximo, Modo = (int)t.Tarifa.Modo,
                TopeDiario = t.Tarifa.TopeDiario, Extraviado = t.Tarifa.ImporteBoletoExtraviado,
                ModoExtraviado = (int)t.Tarifa.ModoExtraviado,
                ToleranciaSalida = t.Tarifa.ToleranciaSalidaMinutos,
                IdArticuloServicio = t.IdArticuloServicio,
            };
            foreach (var tr in t.Tarifa.Tramos)
                dto.Tramos.Add(new TramoDto { Desde = tr.DesdeMinuto, Fraccion = tr.MinutosFraccion, Importe = tr.ImporteFraccion });
            return System.Text.Json.JsonSerializer.Serialize(dto);
        }

        /// <summary>
        /// Empty input, a JSON null and unparseable text all produce the same all-zero rate with no
        /// tramos and a null service article. CerrarBoleto rejects that article whenever the
        /// calculation yields time lines.
        /// </summary>
        private static (TarifaEstacionamiento Tarifa, int? IdArticuloServicio) DeserializarTarifa(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return (new TarifaEstacionamiento(Array.Empty<TramoTarifa>(), 0, 0, 0, ModoRedondeo.Exacto, 0m, 0m, ModoBoletoExtraviado.TarifaFija, 0), null);
            try
            {
                var dto = System.Text.Json.JsonSerializer.Deserialize<TarifaDto>(json);
                if (dto == null)
                    return (new TarifaEstacionamiento(Array.Empty<TramoTarifa>(), 0, 0, 0, ModoRedondeo.Exacto, 0m, 0m, ModoBoletoExtraviado.TarifaFija, 0), null);
                var tramos = new List<TramoTarifa>();
                foreach (var t in dto.Tramos)
                    tramos.Add(new TramoTarifa(t.Desde, t.Fraccion, t.Importe));
                // The integer modes are cast back to their enums without range checks.
                return (new TarifaEstacionamiento(tramos, dto.Minimo, dto.Tolerancia, dto.Maximo,
                            (ModoRedondeo)dto.Modo, dto.TopeDiario, dto.Extraviado,
                            (ModoBoletoExtraviado)dto.ModoExtraviado, dto.ToleranciaSalida),
                        dto.IdArticuloServicio);
            }
            catch (Exception ex)
            {
                // Snapshot ilegible: se deja rastro y el boleto queda con una
                // tarifa vacía.
                AppLogger.Debug($"[EstacionamientoService] snapshot ilegible: {ex.Message}");
                // The error is only logged, so reading lists of tickets keeps working even when
                // one snapshot is damaged.
                return (new TarifaEstacionamiento(Array.Empty<TramoTarifa>(), 0, 0, 0, ModoRedondeo.Exacto, 0m, 0m, ModoBoletoExtraviado.TarifaFija, 0), null);
            }
        }
    }
}
