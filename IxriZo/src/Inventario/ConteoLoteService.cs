using IxriZo.Configuracion;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;
using IxriZo.Trazabilidad;
using Microsoft.Data.SqlClient;

namespace IxriZo.Inventario
{
    /// <summary>Una línea de conteo por lote: la referencia al lote + lo contado.</summary>
    public sealed class LoteConteoLinea
    {
        /// <summary>
        /// Zero means the line refers to no lot row. GuardarLineasEnTrx stores it as NULL IdLote,
        /// ObtenerLineasCapturadas reads NULL back as 0, and AplicarAjustesEnTrx never posts an
        /// outflow for it.
        /// </summary>
        public int       IdLote          { get; set; }   // 0 = ninguno (excedente / sin lote)
        public string    NumeroLote      { get; set; } = "";
        public DateTime? Caducidad       { get; set; }
        /// <summary>
        /// This is frozen when the count is saved. CalcularAjustes rereads the live balance from
        /// Lotes and passes both values, so this one is never applied directly as the adjustment.
        /// </summary>
        public decimal   ExistenciaSistema { get; set; } // saldo del lote al momento del conteo
        /// <summary>
        /// Null is distinct from zero. Whether an uncounted lot drops to zero is decided by the
        /// ceroNoCapturado flag passed to CalcularAjustes, not by this value.
        /// </summary>
        public decimal?  Contado         { get; set; }   // null = sin contar
    }

    /// <summary>
    /// Lógica PURA de conteo por lote (sin UI):
    ///  · obtener los lotes vigentes de un artículo en un almacén,
    ///  · capturar/guardar el detalle por lote,
    ///  · aplicar los ajustes por lote contra la existencia REAL al cerrar.
    ///
    /// REGLA clave: al cerrar, NUNCA se aplica la cantidad CONGELADA del lote.
    /// Cada ajuste usa el saldo vigente (Lotes.CantidadActual) y la diferencia
    /// se aplica vía <see cref="TrazabilidadService"/> (entrada/salida por lote).
    /// </summary>
    public static class ConteoLoteService
    {
        /// <summary>Lotes vigentes (CantidadActual > 0) de un artículo en un almacén.</summary>
        public static List<LoteConteoLinea> ObtenerLotesParaConteo(int idArticulo, string almacenNombre)
        {
            // Any failure is logged at debug level and rethrown, so a database error is never
            // mistaken for "no active lots" by callers such as TieneLotes.
            var lista = new List<LoteConteoLinea>();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("ObtenerLotesParaConteo", "C:\\ixrizo-inst\\IxriZo\\Inventario\\ConteoLoteService.cs");
                // The warehouse is compared by name, ignoring case and surrounding spaces, so "
                // bodega " matches "BODEGA". A NULL Estado counts as active. Lots with expiry
                // dates come first, oldest expiry first, then lots with no expiry, with IdLote as
                // the final tie-break.
                using var cmd = new SqlCommand(@"
                    SELECT IdLote, NumeroLote, FechaCaducidad, CantidadActual
                    FROM   dbo.Lotes
                    WHERE  IdArticulo = @Art
                      AND  UPPER(LTRIM(RTRIM(Almacen))) = UPPER(LTRIM(RTRIM(@Alm)))
                      AND  ISNULL(Estado,'ACTIVO') = 'ACTIVO'
                      AND  CantidadActual > 0
                    ORDER BY CASE WHEN FechaCaducidad IS NULL THEN 1 ELSE 0 END, FechaCaducidad, IdLote", cnn);
                cmd.Parameters.AddWithValue("@Art", idArticulo);
                // A null warehouse name is sent as an empty string rather than NULL, so the
                // comparison matches only lots whose Almacen trims to empty.
                cmd.Parameters.AddWithValue("@Alm", almacenNombre ?? "");
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    lista.Add(new LoteConteoLinea
                    {
                        IdLote            = rd.GetInt32(0),
                        NumeroLote        = rd["NumeroLote"]?.ToString() ?? "",
                        Caducidad         = rd["FechaCaducidad"] != DBNull.Value ? Convert.ToDateTime(rd["FechaCaducidad"]) : (DateTime?)null,
                        ExistenciaSistema = Convert.ToDecimal(rd["CantidadActual"]),
                        Contado           = null,
                    });
                }
            }
            catch (Exception ex) { AppLogger.Debug($"[ConteoLoteService] ObtenerLotesParaConteo: {ex.Message}"); throw; }
            return lista;
        }

        /// <summary>¿El artículo en este almacén maneja lotes?</summary>
        public static bool TieneLotes(int idArticulo, string almacenNombre)
            => ObtenerLotesParaConteo(idArticulo, almacenNombre).Count > 0;

        /// <summary>
        /// Calcula los ajustes por lote para un artículo CONSIDERANDO su existencia
        /// ACTUAL (no la congelada). El saldo vigente puede haber cambiado desde que
        /// se guardó el detalle (otra venta, traspaso, fabricación…), por eso se relee.
        /// </summary>
        public static (IReadOnlyList<LoteAjuste> ajustes, decimal deltaArticulo) CalcularAjustes(
            int idArticulo, string almacenNombre, IEnumerable<LoteConteoLinea> lineas, bool conciliar,
            // Solo en el modo "Conciliar al físico" un lote sin captura baja a CERO.
            bool ceroNoCapturado = false)
        {
            // Se leen los saldos ACTUALES de los lotes; el reparto lo hace
            // ConteoLoteDistribucion.
            var entradas = new List<LoteConteoInput>();
            // This uses a separate connection outside any transaction. Balances read here can
            // still change before AplicarAjustesEnTrx posts them within the caller's transaction.
            using (var cnnL = SqlConnectionFactory.OpenNew("CalcularAjustes", "C:\\ixrizo-inst\\IxriZo\\Inventario\\ConteoLoteService.cs"))
            {
                foreach (var l in lineas)
                {
                    // A line with no lot row has a current balance of 0. For example, counting 5
                    // on an excess line gives a current balance of 0 and a counted value of 5.
                    var actual = l.IdLote > 0 ? LeerSaldoLote(cnnL, null, l.IdLote) : 0m;
                    entradas.Add(new LoteConteoInput(l.IdLote, l.NumeroLote, l.ExistenciaSistema, actual, l.Contado));
                }
            }

            // The split into inflows and outflows per lot is calculated entirely by
            // ConteoLoteDistribucion from the frozen balance, the current balance and the count.
            var orden = ConteoLoteDistribucion.Calcular(entradas, conciliar, ceroNoCapturado);

            return (orden, ConteoLoteDistribucion.DeltaArticulo(orden));
        }

        /// <summary>
        /// Aplica los ajustes por lote DENTRO de una transacción ya abierta.
        /// Entradas y salidas se registran vía <see cref="TrazabilidadService"/>
        /// con la MISMA conexión y transacción (para que el commit/rollback sea
        /// atómico con el conteo).
        /// </summary>
        public static void AplicarAjustesEnTrx(
            SqlConnection cnn, SqlTransaction tx,
            int idArticulo, string almacenNombre,
            IReadOnlyList<LoteAjuste> ajustes, IEnumerable<LoteConteoLinea> lineas,
            int? idConteo, string usuario)
        {
            // With a null or empty list nothing is posted and the caller's transaction is left
            // untouched.
            if (ajustes == null || ajustes.Count == 0) return;
            var tr = new TrazabilidadService();
            foreach (var a in ajustes)
            {
                // Inflows use lot number, expiry and warehouse rather than IdLote, so they can
                // also cover lines with IdLote 0.
                if (a.EsEntrada)
                {
                    // Caducidad tomada de la línea
                    var linea = BuscarLinea(lineas, a.IdLote, a.NumeroLote);
                    // Every posting uses the caller's connection and transaction. If the caller
                    // rolls back, these lot movements are undone together with the count.
                    tr.RegistrarEntradaLote(cnn, tx, new EntradaLoteDto
                    {
                        IdArticulo     = idArticulo,
                        NumeroLote     = a.NumeroLote,
                        FechaEntrada   = HorarioSistema.Ahora().Date,
                        FechaCaducidad = linea?.Caducidad,
                        Cantidad       = a.Magnitud,
                        Almacen        = almacenNombre,
                        TipoDocumento  = "CONTEO",
                        IdDocumento    = idConteo,
                        Usuario        = usuario,
                        Observaciones  = "Ajuste por conteo físico (lote)",
                    });
                }
                else if (a.EsSalida && a.IdLote > 0)
                {
                    tr.RegistrarSalidaLote(cnn, tx, new SalidaLoteDto
                    {
                        IdLote        = a.IdLote,
                        Cantidad      = a.Magnitud,
                        TipoDocumento = "CONTEO",
                        IdDocumento   = idConteo,
                        Usuario       = usuario,
                        Observaciones = "Ajuste por conteo físico (lote)",
                    });
                }
            }
        }

        /// <summary>
        /// Líneas de detalle capturadas por lote (NumeroLote != NULL) de un artículo
        /// en un conteo. Se usa para RESTAURAR el detalle por lote
        /// sin volver a armar desde la existencia actual.
        /// </summary>
        public static List<LoteConteoLinea> ObtenerLineasCapturadas(int idConteo, int idArticulo)
        {
            // Errors are logged and rethrown, so a caller never confuses them with a count that
            // has no lines captured per lot.
            var lista = new List<LoteConteoLinea>();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("ObtenerLineasCapturadas", "C:\\ixrizo-inst\\IxriZo\\Inventario\\ConteoLoteService.cs");
                // Only lot lines are returned, meaning those with NumeroLote not NULL. The
                // consolidated NULL line for the item is left out.
                using var cmd = new SqlCommand(@"
                    SELECT ISNULL(IdLote,0) AS IdLote, NumeroLote, Caducidad, ExistenciaSistema, CantidadContada
                    FROM   dbo.ConteoInventarioDetalle
                    WHERE  IdConteo = @c AND IdArticulo = @a AND NumeroLote IS NOT NULL", cnn);
                cmd.Parameters.AddWithValue("@c", idConteo);
                cmd.Parameters.AddWithValue("@a", idArticulo);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    lista.Add(new LoteConteoLinea
                    {
                        IdLote            = Convert.ToInt32(rd["IdLote"]),
                        NumeroLote        = rd["NumeroLote"]?.ToString() ?? "",
                        Caducidad         = rd["Caducidad"] != DBNull.Value ? Convert.ToDateTime(rd["Caducidad"]) : (DateTime?)null,
                        ExistenciaSistema = rd["ExistenciaSistema"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["ExistenciaSistema"]),
                        Contado           = rd["CantidadContada"] != DBNull.Value ? Convert.ToDecimal(rd["CantidadContada"]) : (decimal?)null,
                    });
                }
            }
            catch (Exception ex) { AppLogger.Debug($"[ConteoLoteService] ObtenerLineasCapturadas: {ex.Message}"); throw; }
            return lista;
        }

        /// <summary>Guarda el detalle por lote en SU PROPIA conexión y transacción. Devuelve la suma contada.</summary>
        public static decimal? GuardarLineas(int idConteo, int idArticulo, IReadOnlyList<LoteConteoLinea> lineas)
        {
            // The transaction is owned here: it is committed on success, and on any exception it
            // is rolled back and the exception is rethrown to the caller.
            using var cnn = SqlConnectionFactory.OpenNew("GuardarLineas", "C:\\ixrizo-inst\\IxriZo\\Inventario\\ConteoLoteService.cs");
            using var tx = cnn.BeginTransaction();
            try
            {
                var suma = GuardarLineasEnTrx(cnn, tx, idConteo, idArticulo, lineas);
                tx.Commit();
                return suma;
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>
        /// Guarda el detalle por lote DENTRO de una transacción que ya abrió la llamadora.
        /// </summary>
        public static decimal? GuardarLineasEnTrx(SqlConnection cnn, SqlTransaction tx, int idConteo, int idArticulo, IReadOnlyList<LoteConteoLinea> lineas)
        {
            // Regrabado completo (idempotente).
            using (var del = new SqlCommand("DELETE FROM dbo.ConteoInventarioDetalle WHERE IdConteo=@c AND IdArticulo=@a AND NumeroLote IS NOT NULL", cnn, tx))
            { del.Parameters.AddWithValue("@c", idConteo); del.Parameters.AddWithValue("@a", idArticulo); del.ExecuteNonQuery(); }

            // Clave/Nombre del artículo (se reusan en cada línea por lote)
            string clave = "", nombre = "";
            // Clave and Nombre are copied from any existing line of the item, normally the
            // consolidated one. The lot lines were already deleted above, so only lines without a
            // lot remain. If no such line exists, both are saved as empty strings.
            using (var q = new SqlCommand("SELECT TOP 1 Clave, Nombre FROM dbo.ConteoInventarioDetalle WHERE IdConteo=@c AND IdArticulo=@a", cnn, tx))
            { q.Parameters.AddWithValue("@c", idConteo); q.Parameters.AddWithValue("@a", idArticulo);
              using var rd = q.ExecuteReader(); if (rd.Read()) { clave = rd["Clave"]?.ToString() ?? ""; nombre = rd["Nombre"]?.ToString() ?? ""; } }

            // alguno records whether at least one lot was counted, so a total of 0 from real zero
            // counts can be told apart from nothing counted.
            decimal suma = 0; bool alguno = false;
            // A null list deletes all lot lines and leaves the consolidated count NULL.
            foreach (var l in lineas ?? Array.Empty<LoteConteoLinea>())
            {
                var num = (l.NumeroLote ?? "").Trim();
                // Lines with a blank lot number are dropped, so NumeroLote IS NOT NULL reliably
                // marks a lot line when it is read back. Their counts are not added to the total
                // either.
                if (num.Length == 0) continue;
                // The total includes only lines that were counted. For example, counts of 3, null
                // and 2 give 5, and the null lot is saved as uncounted.
                if (l.Contado.HasValue) { suma += l.Contado.Value; alguno = true; }

                using var ins = new SqlCommand(@"
                    INSERT INTO dbo.ConteoInventarioDetalle
                        (IdConteo, IdArticulo, Clave, Nombre, ExistenciaSistema, CantidadContada, IdLote, NumeroLote, Caducidad)
                    VALUES
                        (@c, @a, @clave, @nombre, @sis, @cont, @idlote, @num, @cad)", cnn, tx);
                ins.Parameters.AddWithValue("@c", idConteo);
                ins.Parameters.AddWithValue("@a", idArticulo);
                ins.Parameters.AddWithValue("@clave", clave);
                ins.Parameters.AddWithValue("@nombre", nombre);
                ins.Parameters.AddWithValue("@sis", l.ExistenciaSistema);
                ins.Parameters.AddWithValue("@cont", (object?)l.Contado ?? DBNull.Value);
                // A non-positive IdLote is stored as NULL so that the excess line is not linked to
                // any lot row.
                ins.Parameters.AddWithValue("@idlote", l.IdLote > 0 ? l.IdLote : DBNull.Value);
                ins.Parameters.AddWithValue("@num",    num);
                ins.Parameters.AddWithValue("@cad",    l.Caducidad.HasValue ? l.Caducidad.Value : DBNull.Value);
                ins.ExecuteNonQuery();
            }

            // Línea consolidada (NumeroLote IS NULL): CantidadContada = suma de lotes, o NULL si no se contó ninguno.
            if (alguno)
                using (var upd = new SqlCommand("UPDATE dbo.ConteoInventarioDetalle SET CantidadContada=@s WHERE IdConteo=@c AND IdArticulo=@a AND NumeroLote IS NULL", cnn, tx))
                { upd.Parameters.AddWithValue("@s", suma); upd.Parameters.AddWithValue("@c", idConteo); upd.Parameters.AddWithValue("@a", idArticulo); upd.ExecuteNonQuery(); }
            else
                using (var upd = new SqlCommand("UPDATE dbo.ConteoInventarioDetalle SET CantidadContada=@s WHERE IdConteo=@c AND IdArticulo=@a AND NumeroLote IS NULL", cnn, tx))
                { upd.Parameters.AddWithValue("@s", DBNull.Value); upd.Parameters.AddWithValue("@c", idConteo); upd.Parameters.AddWithValue("@a", idArticulo); upd.ExecuteNonQuery(); }

            // The return value matches what was written to the consolidated line: the total if at
            // least one lot was counted, otherwise null.
            return alguno ? suma : null;
        }

        // ──────────────────────────────────────────────────────────────
        private static LoteConteoLinea? BuscarLinea(IEnumerable<LoteConteoLinea> lineas, int idLote, string numeroLote)
        {
            foreach (var l in lineas)
            {
                // A real IdLote is matched by id only. Lines with no lot are matched by lot
                // number, trimmed and ignoring case, and the first match wins.
                if (idLote > 0 && l.IdLote == idLote) return l;
                if (idLote <= 0 && string.Equals(l.NumeroLote?.Trim(), numeroLote?.Trim(), StringComparison.OrdinalIgnoreCase)) return l;
            }
            return null;
        }

        private static decimal LeerSaldoLote(SqlConnection cnn, SqlTransaction? tx, int idLote)
        {
            using var cmd = new SqlCommand("SELECT ISNULL(CantidadActual,0) FROM dbo.Lotes WHERE IdLote = @id", cnn, tx);
            cmd.Parameters.AddWithValue("@id", idLote);
            var o = cmd.ExecuteScalar();
            // A missing lot or a NULL balance is read as 0, so a lot deleted in the meantime is
            // treated as empty.
            return o == null || o == DBNull.Value ? 0m : Convert.ToDecimal(o);
        }
    }
}
