using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Diagnostico;
using FPF = IxriZo.Cajas.FormasPagoFlags;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Servicio para manejar la lógica de cajas: registro de movimientos de caja y cálculo
    /// de saldos esperados por caja y por forma de pago.
    /// </summary>
    public static partial class CajaService
    {
        /// <summary>
        /// <para>Inserta una fila en <c>movimientos_caja</c> desde una conexión/transacción que
        /// ya están abiertas, y devuelve el <c>Id</c> asignado y el folio por forma de pago.</para>
        ///
        /// <para>El método no abre la conexión, no abre la transacción y <b>no hace
        /// <c>Commit</c></b>: la transacción se comparte con la que invocó el método, que
        /// confirma o revierte ella.</para>
        ///
        /// <para>Las columnas opcionales (<c>id_forma_pago</c>, <c>folio_forma</c>, <c>id_caja</c>,
        /// <c>id_tienda</c>, documento de origen, marcas de cobranza/anticipo/monedero y repartidor)
        /// se detectan leyendo el esquema y solo se escriben si existen. El movimiento se copia
        /// además en <c>Pagos</c> y, si existe, en la tabla histórica <c>MovimientosCaja</c>.</para>
        /// </summary>
        internal static (int Id, int? FolioForma) InsertarMovimientoCajaEnTrx(
            SqlConnection cnn, SqlTransaction trx,
            string tipoMovimiento, decimal monto, string motivo,
            int tienda, int? caja, int? aperturaId, int idUsuario, DateTime fechaMovimiento,
            int? idFormaPago,
            int? idDocumento = null, string? origenDocumento = null,
            int? idRepartidor = null)
        {
            // This helper either returns whether CorteCaja.IdCaja exists or throws. It never
            // returns false because of a failed query, so a read error cannot be taken as "no
            // column".
            bool CorteCajaTieneIdCajaOFalla()
            {
                // Si no se puede comprobar la tabla de cortes, el movimiento se rechaza: aceptarlo
                // dejaría pasar un movimiento sin caja que ningún corte cuenta.
                try
                {
                    const string sql = "SELECT CASE WHEN COL_LENGTH(N'dbo.CorteCaja', N'IdCaja') IS NULL THEN 0 ELSE 1 END";
                    using var chk = new SqlCommand(sql, cnn, trx);
                    return Convert.ToInt32(chk.ExecuteScalar()) == 1;
                }
                catch (Exception ex)
                {
                    throw new MovimientoCajaRechazadoException(
                        $"No se registró el movimiento de caja ({tipoMovimiento} por {monto:C2}): no trae la caja que lo recibe y no fue " +
                        $"posible comprobar la forma de la tabla de cortes ({ex.Message}). Intente de nuevo.", ex);
                }
            }

            // The box check only runs when the box is missing. Because of the short-circuit, the
            // schema query never runs for a movement that has a box. When CorteCaja has no IdCaja
            // column, a movement without a box is let through, because cuts there are not counted
            // per box.
            if ((!caja.HasValue || caja.Value <= 0) && CorteCajaTieneIdCajaOFalla())
            {
                throw new MovimientoCajaRechazadoException(
                    $"No se registró el movimiento de caja ({tipoMovimiento} por {monto:C2}): no trae la caja que lo recibe. " +
                    $"Sin caja ningún corte lo cuenta. Verifique la caja de esta computadora en " +
                    $"Configuración → Generales → Caja de esta computadora e intente de nuevo.");
            }

            // The opening is required even if the box passed. Without it the folio sequence and
            // every per-shift balance would have no shift to attach the movement to.
            if (!aperturaId.HasValue || aperturaId.Value <= 0)
            {
                throw new MovimientoCajaRechazadoException(
                    $"No se registró el movimiento de caja ({tipoMovimiento} por {monto:C2}): la caja {(caja.HasValue && caja.Value > 0 ? caja.Value.ToString(CultureInfo.InvariantCulture) + " " : "")}" +
                    $"no tiene un turno abierto. Habilite la caja e intente de nuevo.");
            }

            // Columnas y tablas opcionales: el INSERT solo usa las que existen.
            var esquema = SondasEnTrx(cnn, trx,
                out var esquemaError,
                ("movimientos_caja", "id_forma_pago"), ("movimientos_caja", "folio_forma"),
                ("movimientos_caja", "id_caja"), ("movimientos_caja", "id_tienda"),
                ("movimientos_caja", "id_documento"), ("movimientos_caja", "origen_documento"),
                ("movimientos_caja", "es_cobranza"), ("movimientos_caja","es_anticipo"),("movimientos_caja","es_monedero"), 
                ("movimientos_caja", "id_repartidor"),
                ("MovimientosCaja", null), ("MovimientosCaja", "IdFormaPago"))
                ?? throw new MovimientoCajaRechazadoException(
                    $"No se registró el movimiento de caja ({tipoMovimiento} por {monto:C2}): no se pudo comprobar el esquema de la caja " +
                    $"({MinusculaInicial(ErroresUi.MotivoLegible(esquemaError)).TrimEnd('.')}). Intente de nuevo.", esquemaError);

            bool Col(string tabla, string columna) => esquema.Contains(tabla + "." + columna);
            // Tab finds the entry for tables probed with a null column, such as
            // ("MovimientosCaja", null).
            bool Tab(string tabla) => esquema.Contains(tabla);

            const string COLUMNA_FORMA_PAGO = "id_forma_pago";

            bool tieneColForma = Col("movimientos_caja",COLUMNA_FORMA_PAGO);

            // This only applies when movimientos_caja has id_forma_pago. On an older schema the
            // method is not checked and is never written to this table.
            if (tieneColForma && (!idFormaPago.HasValue || idFormaPago.Value <= 0))
            {
                // Un movimiento sin forma de pago solo se acepta cuando el catálogo de formas de pago
                // está vacío o no se pudo leer; si hay catálogo, el llamante tiene que nombrar la forma.
                int formasCatalogadas = 0;
                // A failed count is treated as an empty catalog. The movement is then recorded
                // without a method and a warning is logged instead of being rejected. Any
                // exception here is swallowed.
                try
                {
                    const string sqlFormas = "SELECT COUNT(1) FROM dbo.FormasPago";
                    using var cmdFormas = new SqlCommand(sqlFormas, cnn, trx);
                    formasCatalogadas = Convert.ToInt32(cmdFormas.ExecuteScalar() ?? 0);
                }
                catch { formasCatalogadas = 0; }
                if (formasCatalogadas > 0)
                {
                    throw new ArgumentException(
                        $"El movimiento de caja ({tipoMovimiento} por {monto:C2}) no trae forma de pago. " +
                        $"Todo movimiento tiene que decir de qué cuenta entra o sale el dinero: sin ella el corte no puede atribuirlo y el descuadre aparece después en el arqueo.",
                        nameof(idFormaPago));
                }
                AppLogger.Warn(
                    $"[CajaService] movimiento de caja sin forma de pago ({tipoMovimiento} {monto:C2}, " +
                    $"motivo '{motivo}'): el catálogo de formas de pago está vacío o no se pudo leer. " +
                    $"Se asienta igual para no dejar la caja sin operar, pero saldrá como SIN FORMA en el corte.");
            }

            bool tieneColFolioForma = Col("movimientos_caja","folio_forma");
            bool tieneColCaja = Col("movimientos_caja", "id_caja");
            bool tieneColTienda = Col("movimientos_caja", "id_tienda");
            var tieneTablaHistorica = Tab("MovimientosCaja");
            var tieneColFormaPagoHistorico = tieneTablaHistorica && Col("MovimientosCaja","IdFormaPago");
            // The document and its origin are written only as a pair, and only when a document id
            // was given. If either column is missing, neither is written.
            bool tieneColDocumento = idDocumento.HasValue && Col("movimientos_caja", "id_documento") && Col("movimientos_caja", "origen_documento");
            bool tieneColCobranza = Col("movimientos_caja", "es_cobranza");
            bool tieneColAnticipo = Col("movimientos_caja","es_anticipo");
            bool esCobranzaVal = IxriZo.Core.Cajas.CobranzaCaja.EsSelloDeCobranza(origenDocumento);
            bool esAnticipoVal = IxriZo.Core.Cajas.AnticipoCaja.EsAnticipo(null,origenDocumento);
            bool tieneColMonedero= Col("movimientos_caja", "es_monedero");
            bool esRecargaVal = IxriZo.Core.Cajas.MonederoCaja.EsRecarga(null,origenDocumento);
            // Zero or a negative delivery person id is treated as "none", so the column is left to
            // its default.
            bool tieneColRepartidor = idRepartidor.HasValue && idRepartidor.Value > 0 && Col("movimientos_caja", "id_repartidor");

            // Folio consecutivo por apertura y forma de pago; el candado evita que dos
            // movimientos concurrentes tomen el mismo número.
            int? folioForma = null;
            if (tieneColFolioForma)
            {
                // UPDLOCK with HOLDLOCK keeps the range locked until the caller's transaction
                // ends, so a second insert for the same opening and payment method waits here and
                // then reads the new maximum. Removing either hint lets two movements get the same
                // folio. ISNULL(..., -1) makes NULL openings or NULL methods share one sequence
                // instead of never matching. Example: folios 1, 2 and 3 exist for opening 10 with
                // method 4, so the next one is 4; a first movement gets ISNULL(NULL, 0) + 1 = 1.
                const string sqlMax = @"
                    SELECT ISNULL(MAX(folio_forma), 0) + 1
                    FROM movimientos_caja WITH (UPDLOCK, HOLDLOCK)
                    WHERE ISNULL(apertura_id, -1)   = ISNULL(@AperturaId, -1)
                      AND ISNULL(id_forma_pago, -1) = ISNULL(@IdFP, -1)";
                using var cmdMax = new SqlCommand(sqlMax, cnn, trx);
                cmdMax.Parameters.AddWithValue("@AperturaId", aperturaId.HasValue ? (object)aperturaId.Value : DBNull.Value);
                cmdMax.Parameters.AddWithValue("@IdFP", idFormaPago.HasValue ? (object)idFormaPago.Value : DBNull.Value);
                folioForma = Convert.ToInt32(cmdMax.ExecuteScalar());
            }

            string campoFormaPago = tieneColForma ? ", id_forma_pago" : "";
            string valorFormaPago = tieneColForma ? ", @IdFP" : "";
            string campoFolioForma = tieneColFolioForma ? ", folio_forma" : "";
            string valorFolioForma = tieneColFolioForma ? ", @FolioForma" : "";
            string campoCaja = tieneColCaja ? ", id_caja" : "";
            string valorCaja = tieneColCaja ? ", @IdCajaMov" : "";
            string campoTienda = tieneColTienda ? ", id_tienda" : "";
            string valorTienda = tieneColTienda ? ", @IdTiendaMov" : "";
            string campoDocumento = tieneColDocumento ? ", id_documento, origen_documento" : "";
            string valorDocumento = tieneColDocumento ? ", @IdDocumento, @OrigenDocumento" : "";
            string campoCobranza = tieneColCobranza? ", es_cobranza":"";
            string valorCobranza = tieneColCobranza? ", @EsCobranza":"";
            string campoAnticipo  = tieneColAnticipo? ", es_anticipo":"";
            string valorAnticipo = tieneColAnticipo? ", @EsAnticipo" :"";
            string campoMonedero = tieneColMonedero? ", es_monedero":"";
            string valorMonedero = tieneColMonedero? ", @EsMonedero":"";
            string campoRepartidor = tieneColRepartidor ? ", id_repartidor" : "";
            string valorRepartidor = tieneColRepartidor ? ", @IdRepartidor" : "";
            int movimientoId;
            string sql = $@"
                INSERT INTO movimientos_caja (apertura_id, tipo_movimiento, monto, motivo, usuario_id, fecha{campoFormaPago}{campoFolioForma}{campoCaja}{campoTienda}{campoDocumento}{campoCobranza}{campoAnticipo}{campoMonedero}{campoRepartidor})
                VALUES (@AperturaId, @TipoMovimiento, @Monto, @Motivo, @UsuarioId, @FechaMovimiento{valorFormaPago}{valorFolioForma}{valorCaja}{valorTienda}{valorDocumento}{valorCobranza}{valorAnticipo}{valorMonedero}{valorRepartidor});
                SELECT SCOPE_IDENTITY();";

            using var cmd = new SqlCommand(sql, cnn, trx);
            cmd.Parameters.AddWithValue("@AperturaId", aperturaId.HasValue ? (object)aperturaId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@TipoMovimiento", tipoMovimiento);
            cmd.Parameters.AddWithValue("@Monto", monto);
            cmd.Parameters.AddWithValue("@Motivo", motivo);
            cmd.Parameters.AddWithValue("@UsuarioId", idUsuario);
            cmd.Parameters.AddWithValue("@FechaMovimiento", fechaMovimiento);
            if (tieneColForma)
            {
                cmd.Parameters.AddWithValue("@IdFP",
                    idFormaPago.HasValue ? (object)idFormaPago.Value : DBNull.Value);
            }
            if (tieneColFolioForma)
            {
                // folioForma always has a value here, because it was computed under the same
                // tieneColFolioForma condition.
                cmd.Parameters.AddWithValue("@FolioForma", folioForma!.Value);
            }
            if (tieneColCaja)
            {
                // A box id of zero or less is stored as NULL, the same rule used for the
                // historical copy.
                cmd.Parameters.AddWithValue("@IdCajaMov", caja.HasValue && caja.Value > 0 ? (object)caja.Value : DBNull.Value);
            }
            if (tieneColTienda)
            {
                cmd.Parameters.AddWithValue("@IdTiendaMov", tienda);
            }
            if (tieneColDocumento)
            {
                cmd.Parameters.AddWithValue("@IdDocumento", idDocumento!.Value);
                cmd.Parameters.AddWithValue(
                    "@OrigenDocumento",
                    string.IsNullOrWhiteSpace(origenDocumento) ? DBNull.Value : origenDocumento.Trim());
            }
            if (tieneColCobranza)
            {
                cmd.Parameters.AddWithValue("@EsCobranza", esCobranzaVal);
            }
            if (tieneColAnticipo)
            {
                cmd.Parameters.AddWithValue("@EsAnticipo", esAnticipoVal);
            }
            if (tieneColMonedero)
            {
                cmd.Parameters.AddWithValue("@EsMonedero", esRecargaVal);
            }
            if (tieneColRepartidor)
            {
                cmd.Parameters.AddWithValue("@IdRepartidor", idRepartidor!.Value);
            }
            // SCOPE_IDENTITY returns the identity from this INSERT only, not one generated by a
            // trigger on the table.
            movimientoId = Convert.ToInt32(cmd.ExecuteScalar());

            // Copia del movimiento en Pagos, ligada a la fila recién insertada.
            EspejarEnPagos(cnn, trx, tipoMovimiento, monto, motivo, idFormaPago,
                idUsuario, fechaMovimiento, aperturaId, caja, tienda, idDocumento, origenDocumento,
                idMovimientoCaja: movimientoId);

            // Copia en la tabla histórica, solo si existe.
            if (tieneTablaHistorica)
            {
                // The historical copy is written only if the table exists, and it includes the
                // method only if that column exists. A failure here is not caught, so it rolls
                // back the whole movement together with the caller's transaction.
                using (var sqlUpdate = new SqlCommand(tieneColFormaPagoHistorico ?
                    @"INSERT INTO MovimientosCaja (IdTienda, IdCaja, Tipo, Monto, Concepto, Fecha, IdUsuario, IdFormaPago)
                        VALUES (@IdTienda, @IdCaja, @Tipo, @Monto, @Concepto, @FechaMovimiento, @IdUsuario, @IdFP)" :
                    @"INSERT INTO MovimientosCaja (IdTienda, IdCaja, Tipo, Monto, Concepto, Fecha, IdUsuario)
                        VALUES (@IdTienda, @IdCaja, @Tipo, @Monto, @Concepto, @FechaMovimiento, @IdUsuario)" , cnn, trx))
                {
                    sqlUpdate.Parameters.AddWithValue("@IdTienda", tienda);
                    sqlUpdate.Parameters.AddWithValue("@IdCaja", caja.HasValue && caja.Value > 0 ? (object)caja.Value : DBNull.Value);
                    sqlUpdate.Parameters.AddWithValue("@Tipo", tipoMovimiento);
                    sqlUpdate.Parameters.AddWithValue("@Monto", monto);
                    sqlUpdate.Parameters.AddWithValue("@Concepto", motivo);
                    sqlUpdate.Parameters.AddWithValue("@FechaMovimiento", fechaMovimiento);
                    sqlUpdate.Parameters.AddWithValue("@IdUsuario", idUsuario);          
                    if (tieneColFormaPagoHistorico) sqlUpdate.Parameters.AddWithValue("@IdFP",
                        idFormaPago.HasValue ? (object)idFormaPago.Value : DBNull.Value);
                    sqlUpdate.ExecuteNonQuery();
                }
            }
            return (movimientoId, folioForma);
        }

        /// <summary>
        /// Espeja un movimiento de caja en <c>Pagos</c>, la tabla de pagos de la que leen
        /// <c>Cobros</c> y <c>Ventas</c>. Cuando la columna existe, la fila guarda el
        /// <paramref name="idMovimientoCaja"/> con el que quedó unida.
        ///
        /// <para>Es <b>best-effort</b>: si el esquema de <c>Pagos</c> no lo permite o el INSERT
        /// falla, se registra en el log y no se propaga, para no romper el flujo de
        /// retiros/depósitos.</para>
        ///
        /// <para><paramref name="idTipoForzado"/>: tipo de movimiento ya calculado por el
        /// llamante; si viene, el espejo usa ese tipo y no lo vuelve a resolver.</para>
        /// </summary>
        private static void EspejarEnPagos(SqlConnection cnn, SqlTransaction trx,
            string tipoMovimiento, decimal monto, string motivo, int? idFormaPago,
            int idUsuario, DateTime fechaMovimiento, int? aperturaId,
            int? caja, int tienda, int? idDocumento, string? origenDocumento,
            int idMovimientoCaja = 0,
            int? idTipoForzado = null)
        {
            // Every failure inside this try is logged and swallowed, including type resolution and
            // the INSERT. Pagos can therefore lack a copy of a movement that did commit in
            // movimientos_caja.
            try
            {
                var esquemaPagos = SondasEnTrx(cnn, trx,
                    out var esquemaPagosError,
                    new[] { "IdTipoMovimiento", "AperturaId", "Monto", "EsCobranza",
                            "Motivo", "IdTienda", "IdCaja", "DocumentoOrigenId", "TipoDocumentoOrigen",
                            "IdMovimientoCaja" }.Select(c => ("Pagos", c)).ToArray());
                bool ColPagos(string columna) => esquemaPagos.Contains("Pagos." + columna);
                // SondasEnTrx returns null when it cannot read the schema. ColPagos is only called
                // after this check, so it never sees a null set.
                if (esquemaPagos is null)
                {
                    AppLogger.Warn(
                        $"[CajaService.EspejarEnPagos] {tipoMovimiento} de ${monto:N2}: no se espeja en Pagos, no se pudo comprobar " +
                        $"su esquema ({esquemaPagosError?.Message}).");
                    return;
                }
                // Without IdTipoMovimiento or AperturaId the mirror is skipped without logging.
                // The movement in movimientos_caja stays recorded either way.
                if (!ColPagos("IdTipoMovimiento") || !ColPagos("AperturaId")) return;

                // Pagos.IdFormaPago es NOT NULL y no hay fallback: un pago sin forma
                // simplemente no se puede espejar, y es un SKIP esperado.
                if (!idFormaPago.HasValue)
                {
                    AppLogger.Debug(
                        $"[CajaService.EspejarEnPagos] {tipoMovimiento} de ${monto:N2} sin forma de pago: " +
                        "no se espeja (Pagos.IdFormaPago es NOT NULL).");
                    return;
                }

                // El movimiento no pertenece a ninguna venta: sin un Pagos.IdVenta que admita NULL
                // no se puede espejar.
                bool idVentaAdmiteNulo;
                // The mirror row always writes NULL into IdVenta. If the column is missing, the
                // scalar is null and this counts as "does not admit NULL", so the mirror is
                // skipped.
                using (var cmdNulo = new SqlCommand(@"
SELECT CAST(CASE WHEN c.is_nullable = 1 THEN 1 ELSE 0 END AS INT)
FROM sys.columns c
WHERE c.object_id = OBJECT_ID(N'dbo.Pagos') AND c.name = N'IdVenta'", cnn, trx))
                {
                    object? nulo = cmdNulo.ExecuteScalar();
                    idVentaAdmiteNulo = nulo != null && nulo != DBNull.Value && Convert.ToInt32(nulo) == 1;
                }
                if (!idVentaAdmiteNulo) return;

                bool hasEsCobranza  = ColPagos("EsCobranza");
                bool hasMotivo      = ColPagos("Motivo");
                bool hasIdTienda    = ColPagos("IdTienda");
                bool hasIdCaja      = ColPagos("IdCaja");
                bool hasDocOrigen   = ColPagos("DocumentoOrigenId") && ColPagos("TipoDocumentoOrigen");
                bool hasIdMovCaja   = idMovimientoCaja > 0 && ColPagos("IdMovimientoCaja");

                // A type passed in by the caller wins over resolution, so the mirror and the
                // caller's record share the same type. If resolution gives nothing, NULL is
                // stored.
                int? idTipoMovimiento =
                    idTipoForzado
                    ?? TiposMovimientoCajaRepo.Resolver(cnn, trx, tipoMovimiento, origenDocumento);

                // El espejo se marca con la misma regla que el movimiento de caja.
                bool esCobranza = IxriZo.Core.Cajas.CobranzaCaja.EsSelloDeCobranza(origenDocumento);

                // Older schemas name the amount column Importe. The parameter keeps the name
                // @Monto in both cases.
                string montoStr = ColPagos("Monto") ? "Monto" : "Importe";

                // `Referencia`/`Tipo` llevan el texto del motivo y del tipo, recortados a lo que
                // admite la columna.
                using var cmdExplicito = new SqlCommand($@"
INSERT INTO dbo.Pagos (IdVenta, IdFormaPago, IdUsuario, [{montoStr}], Moneda, Referencia, Tipo,
                       Fecha, IdTipoMovimiento, AperturaId{
                       (hasEsCobranza ? ", EsCobranza" : "")}{(hasMotivo ? ", Motivo" : "")}{
                       (hasIdTienda ? ", IdTienda" : "")}{(hasIdCaja ? ", IdCaja" : "")}{(hasIdMovCaja ? ", IdMovimientoCaja" : "")}{
                       (hasDocOrigen ? ", DocumentoOrigenId, TipoDocumentoOrigen" : "")})
VALUES (NULL, @IdFormaPago, @IdUsuario, @Monto, N'MXN', @Referencia, @Tipo,
        @Fecha, @IdTipoMovimiento, @AperturaId{
        (hasEsCobranza ? ", @EsCobranza" : "")}{(hasMotivo ? ", @Motivo" : "")}{
        (hasIdTienda ? ", @IdTienda" : "")}{(hasIdCaja ? ", @IdCaja" : "")}{(hasIdMovCaja ? ", @IdMovimientoCaja" : "")}{
        (hasDocOrigen ? ", @DocOrigenId, @DocOrigenTipo" : "")});", cnn, trx);
                cmdExplicito.Parameters.AddWithValue("@IdFormaPago", idFormaPago.Value);
                cmdExplicito.Parameters.AddWithValue("@IdUsuario", idUsuario);
                cmdExplicito.Parameters.AddWithValue("@Monto", monto);
                cmdExplicito.Parameters.AddWithValue("@Referencia",
                    Recortar(motivo, 100));
                cmdExplicito.Parameters.AddWithValue("@Tipo",
                    Recortar(tipoMovimiento, 20));
                cmdExplicito.Parameters.AddWithValue("@Fecha", fechaMovimiento);
                cmdExplicito.Parameters.AddWithValue("@IdTipoMovimiento",
                    idTipoMovimiento.HasValue ? (object)idTipoMovimiento.Value : DBNull.Value);
                cmdExplicito.Parameters.AddWithValue("@AperturaId",
                    aperturaId.HasValue ? (object)aperturaId.Value : DBNull.Value);
                if (hasEsCobranza)
                    cmdExplicito.Parameters.AddWithValue("@EsCobranza", esCobranza);
                if (hasMotivo)
                    cmdExplicito.Parameters.AddWithValue(
                        "@Motivo", Recortar(motivo, 500));
                if (hasIdTienda)
                    cmdExplicito.Parameters.AddWithValue("@IdTienda", tienda);
                if (hasIdCaja)
                    cmdExplicito.Parameters.AddWithValue(
                        "@IdCaja", caja.HasValue ? (object)caja.Value : DBNull.Value);
                if (hasIdMovCaja)
                    cmdExplicito.Parameters.AddWithValue("@IdMovimientoCaja", idMovimientoCaja);
                if (hasDocOrigen)
                {
                    cmdExplicito.Parameters.AddWithValue(
                        "@DocOrigenId",
                        idDocumento.HasValue ? (object)idDocumento.Value : DBNull.Value);
                    cmdExplicito.Parameters.AddWithValue(
                        "@DocOrigenTipo",
                        string.IsNullOrWhiteSpace(origenDocumento)
                            ? DBNull.Value : origenDocumento.Trim());
                }
                cmdExplicito.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Best-effort. No propaga para no romper el flujo del retiro/deposito.
                AppLogger.Warn(
                    $"[CajaService.EspejarEnPagos] no se pudo espejar {tipoMovimiento} de ${monto:N2}: {ex.Message}");
            }
        }

        /// <summary>Saldo esperado en efectivo de la caja: fondo inicial + ventas de contado en
        /// efectivo + incrementos - retiros, contado desde la apertura del turno abierto.</summary>
        public static SaldoCaja ObtenerSaldoEsperado(int? idTienda = null, int? idCaja = null)
        {
            var tienda = idTienda ?? TiendaActual;
            var caja = idCaja ?? CajaActual;

            using var cnn = SqlConnectionFactory.OpenNew();

            // El corte arranca en la APERTURA del turno abierto. Sin turno abierto no hay
            // desde dónde medir y no se filtra por fecha.
            DateTime? inicioOperacion = ObtenerFechaHoraInicioOperacion(tienda, caja);
            bool tieneHoraVentas = ColumnaExiste("Ventas", "Hora");
            bool tieneFechaPagos = ColumnaExiste("Pagos", "Fecha");
            bool tieneHoraCompras = ColumnaExiste("Compras", "Hora");

            var saldo = new SaldoCaja();

            // El fondo inicial de la caja, solo si hay fondo registrado.
            var fondo = ObtenerFondoInicialConForma(tienda, caja);
            saldo.FondoInicial = fondo.EsEfectivo ? fondo.Monto : 0m;

            // ─ 1) Ventas a contado en efectivo ─
            // La caja se filtra en p.IdCaja (donde se cobró), no en la venta; las cobranzas
            // se excluyen cuando la columna existe.
            bool tienePagoIdCaja = ColumnaExiste("Pagos", "IdCaja");
            // The box filter applies only when Pagos.IdCaja exists and a box is known. Otherwise
            // sales from the whole store are added up.
            string filtroCajaPago = (tienePagoIdCaja && caja.HasValue) ? " AND p.IdCaja = @IdCaja" : "";
            string filtroCobranza = ColumnaExiste("Pagos", "EsCobranza") ? " AND ISNULL(p.EsCobranza, 0) = 0" : "";
            string sqlVentasEfectivo = $@"
                SELECT ISNULL(SUM(p.Monto), 0)
                FROM Pagos p
                INNER JOIN Ventas v ON p.IdVenta = v.IdVenta
                INNER JOIN FormasPago fp ON p.IdFormaPago = fp.IdFormaPago
                WHERE ISNULL(v.Cancelada, 0) = 0
                  AND v.IdTienda = @IdTienda
                  AND ISNULL(p.Tipo, 'Pago') = 'Pago'
                  AND {FormasPagoFlags.ExprEsEfectivo("fp")}
                  {filtroCajaPago}{filtroCobranza}";

            string filtroFecha = "";
            // With no open shift no date filter is added, so the sum covers all of the store's
            // cash sales.
            if (inicioOperacion.HasValue)
            {
                // When Ventas.Hora exists, a sale on the opening date counts only from the opening
                // hour; a missing hour is read as midnight. Without that column, every sale from
                // the opening day counts.
                string condTicket = tieneHoraVentas
                    ? "(v.Fecha > @FechaInicioOperacion OR (v.Fecha = @FechaInicioOperacion AND ISNULL(v.Hora, CAST('00:00:00' AS TIME)) >= @HoraInicioOperacion))"
                    : "v.Fecha >= @FechaInicioOperacion";
                // A payment with its own Fecha is compared against the full opening date and time.
                // Only payments without Fecha fall back to the sale's date and Hora. Example:
                // opening at 2 pm, sale at 1 pm, payment at 3 pm; the payment counts.
                filtroFecha = tieneFechaPagos
                    ? $" AND (p.Fecha >= @FechaHoraInicioOperacion OR (p.Fecha IS NULL AND {condTicket}))"
                    : $" AND {condTicket}";
            }

            using (var cmd = new SqlCommand(sqlVentasEfectivo + filtroFecha, cnn))
            {
                cmd.Parameters.AddWithValue("@IdTienda", tienda);
                if (tienePagoIdCaja && caja.HasValue) cmd.Parameters.AddWithValue("@IdCaja", caja.Value);
                if (inicioOperacion.HasValue)
                {
                    if (tieneFechaPagos)
                        cmd.Parameters.AddWithValue("@FechaHoraInicioOperacion", inicioOperacion.Value);
                    cmd.Parameters.AddWithValue("@FechaInicioOperacion", inicioOperacion.Value.Date);
                    if (tieneHoraVentas) cmd.Parameters.AddWithValue("@HoraInicioOperacion", inicioOperacion.Value.TimeOfDay);
                }
                object res = cmd.ExecuteScalar();
                saldo.VentasEfectivo = (res != null ? Convert.ToDecimal(res) : 0m);
            }

            // ─ 2) Compras a contado ─ (egresos por compra de contado en efectivo)
            saldo.EgresosComprasEfectivo = ObtenerEgresosCompras(tienda, inicioOperacion, tieneHoraCompras).Item1;

            // ─ 3) Retiros, incrementos y saldo final ─
            (decimal retiros, decimal incrementos) nuevosRC = ObtenerTotalesMovimientosDia(tienda, caja);
            saldo.TotalRetiros = nuevosRC.retiros;
            saldo.TotalIncrementos = nuevosRC.incrementos;

            // Cash purchases are computed and stored but do not enter SaldoEsperado. Example: fund
            // 500 + sales 1200 + increments 100 - withdrawals 300 = 1500.
            saldo.SaldoEsperado = saldo.FondoInicial + saldo.VentasEfectivo + saldo.TotalIncrementos - saldo.TotalRetiros;

            return saldo;
        }

        /// <summary>Saldo libre de UNA forma de pago: el saldo bruto de la forma menos lo apartado
        /// en el turno.</summary>
        public static SaldoCajaForma ObtenerSaldoPorForma(int idFormaPago,
            int? idTienda = null, int? idCaja = null)
        {
            int tienda = idTienda ?? TiendaActual;
            int? caja = idCaja ?? CajaActual;
            decimal apartado;
            // The amount set aside is read on its own connection with no transaction, before the
            // gross balance is computed.
            using (var cnn = SqlConnectionFactory.OpenNew())
                apartado = ApartadoDelTurno(cnn, null, tienda, caja, idFormaPago);
            // Se le quita el apartado: la ventana del efectivo y el límite del retiro parten del
            // dinero LIBRE, y un recuadro que no lo hiciera induciría a retirar dinero apartado.
            return DescontarApartado(ObtenerSaldoBrutoPorForma(idFormaPago, tienda, caja), apartado);
        }

        /// <summary>Saldo BRUTO de UNA forma: el fondo de esa forma + sus ventas netas + cobranzas,
        /// anticipos, monedero e incrementos - retiros y devoluciones.</summary>
        public static SaldoCajaForma ObtenerSaldoBrutoPorForma(int idFormaPago,
            int? idTienda = null, int? idCaja = null)
            => ObtenerSaldosBrutosPorForma(idTienda, idCaja, new[] { idFormaPago })[idFormaPago];

        /// <summary>Saldo BRUTO de MUCHAS formas en una sola pasada: los totales de la caja se leen
        /// una vez y de ahí sale el saldo de cada forma. Sin <paramref name="formas"/> se toman
        /// todas las del catálogo.</summary>
        public static IReadOnlyDictionary<int, SaldoCajaForma> ObtenerSaldosBrutosPorForma(
            int? idTienda = null, int? idCaja = null, IEnumerable<int>? formas = null)
        {
            int tienda = idTienda ?? TiendaActual;
            int? caja = idCaja ?? CajaActual;
            // Duplicate ids are removed so each method is computed once. An empty list returns an
            // empty dictionary without reading anything per method.
            var ids = (formas ?? FPF.Catalogo().Select(f => f.Id)).Distinct().ToList();
            // The box totals are read once for all methods. This is why asking for many methods
            // costs the same as asking for one.
            var totales = ObtenerTotalesCaja(tienda, caja);
            var saldos = new Dictionary<int, SaldoCajaForma>(ids.Count);
            foreach (int id in ids) saldos[id] = SaldoBrutoDelDesglose(id, totales);
            return saldos;
        }

        /// <summary>El saldo BRUTO de una forma con los totales YA leídos (<c>ObtenerTotalesCaja</c>):
        /// la fila del desglose de esa forma (ventas netas de crédito, cobranzas y los movimientos
        /// del turno) + su fondo.</summary>
        private static SaldoCajaForma SaldoBrutoDelDesglose(int idFormaPago, TotalesCaja totales)
        {
            var fp = FPF.De(idFormaPago);
            string nombreForma = fp?.Nombre ?? "";
            bool esEfectivo = fp?.EsEfectivo ?? false;

            // La fila del desglose del corte que corresponde a la forma, buscada por nombre.
            DataRow? filaForma = null;
            foreach (DataRow r in totales.DesglosePorFormaPago.Rows)
            {
                // The row is matched by method name, ignoring case. An unknown id gives an empty
                // name; if no row matches, every amount is 0 and only the fund can add to the
                // balance.
                if (string.Equals(r["FormaPago"]?.ToString(), nombreForma,
                        StringComparison.OrdinalIgnoreCase))
                {
                    filaForma = r;
                    break;
                }
            }

            var fondo = totales.FondoConForma;
            // A fund with no recorded method is assigned to the preferred cash method, so it is
            // counted exactly once.
            bool esFormaDelFondo = fondo.FormaId == idFormaPago ||
                                   (fondo.FormaId == null &&
                                    FPF.IdEfectivoPreferido() == idFormaPago);
            // Las ventas de la forma se toman en NETO de su propio crédito.
            decimal ventasDeForma = filaForma != null && filaForma.Table.Columns.Contains("Credito")
                && filaForma["Credito"] != DBNull.Value ? Convert.ToDecimal(filaForma["Credito"]) : 0m;
            var saldoForma = new SaldoCajaForma
            {
                Nombre = nombreForma,
                EsEfectivo = esEfectivo,
                FondoInicial = esFormaDelFondo ? fondo.Fondo : 0m,
                Ventas = filaForma != null ? DecSeguro(filaForma, "Total") - ventasDeForma : 0m,
                Retiros = DecSeguro(filaForma, "Retiros") + DecSeguro(filaForma, "TraspasosEnviados"),
                Incrementos = DecSeguro(filaForma, "Incrementos") + DecSeguro(filaForma, "TraspasosRecibidos"),
                Cobranza = DecSeguro(filaForma, "Cobranza"),
                Anticipos = DecSeguro(filaForma, "Anticipos"),
                Monedero = DecSeguro(filaForma, "Monedero"),
                Devuelto = DecSeguro(filaForma, "Devuelto"),
            };
            // Example: fund 500 + sales 800 + collections 100 + advance payments 50 + wallet 0 +
            // increments 20 - withdrawals 300 - returns 70 = 1100.
            saldoForma.Esperado = saldoForma.FondoInicial + saldoForma.Ventas + saldoForma.Cobranza
                             + saldoForma.Anticipos + saldoForma.Monedero + saldoForma.Incrementos
                             - saldoForma.Retiros - saldoForma.Devuelto;
            return saldoForma;
        }
        internal static SaldoCajaForma ObtenerSaldoBrutoPorForma(
            SqlConnection cnn,
            SqlTransaction trx,
            int idFormaPago,
            int idTienda,
            int idCaja)
        {
            ArgumentNullException.ThrowIfNull(cnn);
            ArgumentNullException.ThrowIfNull(trx);
            // The transaction must belong to this same connection. A command that mixes them is
            // rejected by SqlClient at execution time, so the check fails earlier with a clearer
            // message.
            if (!ReferenceEquals(trx.Connection, cnn))
                throw new ArgumentException("La transacción no es de esa conexión.", nameof(trx));

            // If there is no open shift there is no resource to check, and the balance is read
            // without verifying the lock.
            var apertura = ObtenerAperturaEnTrx(cnn, trx, idTienda, idCaja);
            if (apertura.HasValue)
            {
                // APPLOCK_MODE only reports which lock this session already holds on the shift
                // resource; it takes no lock. Anything other than Exclusive means the caller did
                // not take the shift lock in this transaction, so the read is refused.
                using var cmdLock = new SqlCommand(
                    "SELECT APPLOCK_MODE(N'public', @Recurso, N'Transaction')", cnn, trx);
                cmdLock.Parameters.Add("@Recurso", System.Data.SqlDbType.NVarChar, 255)
                    .Value = TraspasoCajaSql.RecursoTurno(apertura.Value);
                var modo = Convert.ToString(cmdLock.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "";
                if (!string.Equals(modo, "Exclusive", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        $"El saldo del turno {apertura.Value} se pidió dentro de una transacción que no tiene su candado " +
                        "(TraspasoCajaSql.CandadoTurno): sin él, otro movimiento del mismo turno podría colarse entre la " +
                        "lectura y la escritura.");
            }

            return ObtenerSaldoBrutoPorForma(idFormaPago, idTienda, idCaja);
        }
    }
}
