using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Compras.CfdiXml;
using IxriZo.Configuracion;
using IxriZo.Core.Compras;
using IxriZo.Core.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Core.Gastos;
using IxriZo.CuentasPorPagar;
using IxriZo.Proveedores;

namespace IxriZo.Gastos
{
    /// <summary>
    /// Captura de gastos operativos: renta, luz, sueldos, etc.
    ///
    /// <c>Gastos</c> guarda el costo, y el efectivo se sigue reflejando en <c>MovimientosCaja</c>
    /// por el método oficial <c>CajaService.InsertarMovimientoCajaEnTrx</c>, sin escribir la tabla a mano.
    ///
    /// Si el gasto abre CxP crea <c>MovimientosProveedores</c> DELIBERADAMENTE sin
    /// Remision/Compra/Devolucion: es una deuda, no un documento de inventario.
    ///
    /// «Verificar/Reparar tablas» aplica la migración antes de usar este servicio.
    ///
    /// El concepto y la categoría viven desnormalizados en cada fila: un gasto viejo no debe
    /// cambiar de texto porque alguien renombró la categoría el día de hoy.
    /// </summary>
    internal static class GastosService
    {
        /// <summary>
        /// ¿Existe la infraestructura de gastos? Una base a la que todavía no se le aplicó la
        /// migración no rompe el arranque: el menú se oculta y listo.
        /// No cachea el resultado: la migración puede aplicarse en caliente y el usuario no
        /// debería tener que reiniciar para verla aparecer.
        /// </summary>
        public static bool Disponible()
        {
            try
            {
                using SqlConnection cnn = Helpers.SqlConnectionFactory.OpenNew(nameof(Disponible));
                using SqlCommand cmd = new(
                    "SELECT CASE WHEN OBJECT_ID(N'dbo.Gastos','U') IS NOT NULL " +
                    "         AND OBJECT_ID(N'dbo.CategoriasGastos','U') IS NOT NULL THEN 1 ELSE 0 END", cnn);
                // The query always returns one row with 1 or 0, and 1 means both tables exist.
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug($"[{nameof(GastosService)}] {nameof(Disponible)}: {ex.Message}");
                // Any error, including a failed connection, counts as "not available", so the menu
                // stays hidden rather than breaking startup.
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Catálogos
        // ------------------------------------------------------------------

        public static DataTable ObtenerCategorias(bool soloActivas = true)
        {
            DataTable t = new();
            try
            {
                using SqlConnection cnn = Helpers.SqlConnectionFactory.OpenNew(nameof(ObtenerCategorias));
                // Las columnas de soporte fiscal llegan con una migración posterior: una base a la que
                // todavía no se le corrió no debe tumbar la pantalla de gastos.
                bool conDiot, conNaturaleza;
                using (var detectar = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.CategoriasGastos', 'TipoOperacionDiot') IS NULL THEN 0 ELSE 1 END," +
                    "       CASE WHEN COL_LENGTH('dbo.CategoriasGastos', 'NaturalezaIvaDiot') IS NULL THEN 0 ELSE 1 END", cnn))
                using (var leida = detectar.ExecuteReader())
                {
                    // The CASE query always returns exactly one row, so Read needs no check.
                    leida.Read();
                    conDiot = leida.GetInt32(0) == 1;
                    conNaturaleza = leida.GetInt32(1) == 1;
                }
                using SqlDataAdapter da = new(($@"
SELECT IdCategoriaGasto, Nombre, EsFijo, AfectaUtilidad, Orden, Activo{(conDiot ? ", TipoOperacionDiot" : "")}{(conNaturaleza ? ", NaturalezaIvaDiot" : "")}
FROM dbo.CategoriasGastos
{(soloActivas ? "WHERE ISNULL(Activo,1) = 1" : "")}
ORDER BY Orden, Nombre"), cnn);
                // On any error the caller gets the empty table, with no columns, instead of an
                // exception.
                da.Fill(t);
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug($"[{nameof(GastosService)}] categorías: {ex.Message}");
            }
            // The table may lack the DIOT columns on an unmigrated database, so callers must check
            // for a column before reading it.
            return t;
        }

        /// <summary>
        /// Una categoría por id — para capturar un gasto NUEVO.
        /// </summary>
        public static CategoriaGasto? ObtenerCategoria(int idCategoria)
        {
            if (idCategoria <= 0) return null; // IDENTITY arranca en 1 — jamás hay 0 ni negativo
            try
            {
                using SqlConnection cnn = Helpers.SqlConnectionFactory.OpenNew(nameof(ObtenerCategoria));
                bool conDiot, conNaturaleza;
                using (var detectar = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.CategoriasGastos', 'TipoOperacionDiot') IS NULL THEN 0 ELSE 1 END," +
                    "       CASE WHEN COL_LENGTH('dbo.CategoriasGastos', 'NaturalezaIvaDiot') IS NULL THEN 0 ELSE 1 END", cnn))
                using (var leida = detectar.ExecuteReader())
                {
                    leida.Read();
                    conDiot = leida.GetInt32(0) == 1;
                    conNaturaleza = leida.GetInt32(1) == 1;
                }
                using SqlCommand cmd = new(
                    $"SELECT Nombre, EsFijo, AfectaUtilidad, {(conDiot ? "TipoOperacionDiot" : "CAST(NULL AS NVARCHAR(2))")} AS TipoOperacionDiot, {(conNaturaleza ? "NaturalezaIvaDiot" : "CAST(NULL AS NVARCHAR(2))")} AS NaturalezaIvaDiot " +
                    "FROM dbo.CategoriasGastos WHERE IdCategoriaGasto = @id", cnn);
                // The absent DIOT columns are selected as NULL, so the reader below reads the same
                // column names in both schemas.
                cmd.Parameters.AddWithValue("@id", idCategoria);
                using SqlDataReader r = cmd.ExecuteReader();
                if (!r.Read()) return null;
                return new CategoriaGasto
                {
                    Id = idCategoria,
                    Nombre = r["Nombre"]?.ToString() ?? string.Empty,
                    EsFijo = r["EsFijo"] != DBNull.Value && Convert.ToBoolean(r["EsFijo"]),
                    AfectaUtilidad = r["AfectaUtilidad"] == DBNull.Value || Convert.ToBoolean(r["AfectaUtilidad"]),
                    TipoOperacionDiot = r["TipoOperacionDiot"] == DBNull.Value ? null : r["TipoOperacionDiot"]?.ToString(),
                    NaturalezaIvaDiot = r["NaturalezaIvaDiot"] == DBNull.Value ? null : r["NaturalezaIvaDiot"]?.ToString(),
                };
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug($"[{nameof(GastosService)}] categoría {idCategoria}: {ex.Message}");
                // Any read error is reported like an unknown id, which callers turn into "select
                // the category".
                return null;
            }
        }

        // ------------------------------------------------------------------
        // Altas
        // ------------------------------------------------------------------

        /// <summary>
        /// Registra un gasto y, si corresponde, su movimiento de caja y su CxP.
        ///
        /// Todo va en una misma transacción, y el efectivo pasa por la caja de verdad: un
        /// gasto pagado en efectivo que no mueve los billetes descuadra el cierre de turno de
        /// la persona que cobra, que es justo quien no tiene cómo enterarse. Un gasto que abre
        /// CxP deja la deuda en el libro del proveedor.
        /// </summary>
        public static GastoResultado Registrar(GastoCaptura g)
        {
            if (g == null) throw new ArgumentNullException(nameof(g));

            using SqlConnection cnn = Helpers.SqlConnectionFactory.OpenNew(nameof(Registrar));
            // Serializable stays on a pooled connection after it is returned. This restores the
            // isolation level when the connection is disposed, so the next user of the pooled
            // connection does not inherit it.
            using var aislamiento = Helpers.SqlConnectionFactory.RestablecerAislamientoAlSalir(cnn);
            using SqlTransaction trx = cnn.BeginTransaction(IsolationLevel.Serializable);

            try
            {
                GastoResultado resultado = RegistrarEnTx(cnn, trx, g);
                trx.Commit();
                return resultado;
            }
            catch
            {
                // If rollback fails because the connection is already gone, the original exception
                // is still the one rethrown.
                try { trx.Rollback(); } catch { /* conexión ya caída */ }
                throw;
            }
        }

        /// <summary>
        /// El alta, DENTRO de la transacción del que llama — para componerla con otra cosa.
        /// </summary>
        /// <remarks>
        /// NO abre ni cierra la transacción. Quien la llame ya tiene una y responde del
        /// commit y del rollback.
        /// </remarks>
        /// <exception cref="InvalidOperationException">El gasto no se puede registrar; el mensaje dice por qué.</exception>
        internal static GastoResultado RegistrarEnTx(SqlConnection cnn, SqlTransaction trx, GastoCaptura g)
        {
            if (g == null) throw new ArgumentNullException(nameof(g));

            // ObtenerCategoria opens its own connection outside this transaction, so it reads
            // committed category data only. A missing or inactive id yields the "select category"
            // message.
            CategoriaGasto cat = ObtenerCategoria(g.IdCategoriaGasto)
                ?? throw new InvalidOperationException("Seleccione la categoría del gasto.");

            ResultadoContextoCaja contexto = ContextoCaja.EfectivoRequerido();
            int tienda = contexto.IdTienda!.Value;
            int? caja = contexto.IdCaja!.Value;
            // When there is no current user the gasto is recorded under user id 1.
            int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
            // Server time, not the workstation clock. The same instant is used for the row, the
            // cash movement and the póliza date.
            DateTime ahora = HorarioSistema.AhoraServidor(cnn, trx);
            // null means the caja has no open shift. GastoPlan decides whether that is acceptable
            // for the chosen payment form.
            int? apertura = CajaService.ObtenerAperturaEnTrx(cnn, trx, tienda, caja);

            // Un gasto pagado en efectivo debe afectar a una caja abierta para no descuadrar el
            // corte. Esa regla y las de los importes viven en GastoPlan.
            GastoAsientos plan = GastoPlan.Planear(new GastoEntrada
            {
                Total = g.Total,
                Iva = g.Iva,
                Pago = g.Pago,
                CategoriaAfectaUtilidad = cat.AfectaUtilidad,
                HayCajaAbierta = apertura.HasValue,
                IdProveedor = g.IdProveedor,
                IvaRetenido = g.IvaRetenido,
                IsrRetenido = g.IsrRetenido,
                LocalRetenido = g.LocalRetenido,
                TipoOperacionDiot = cat.TipoOperacionDiot, // la DIOT de la categoría decide si el gasto puede llevar IVA retenido
            });
            // Every amount and payment rule is checked before anything is written, so a rejection
            // leaves no partial rows.
            if (!plan.EsValido) throw new InvalidOperationException(plan.Rechazo);

            // Una base sin la migración de retenciones debe rechazar la retención en vez de
            // guardar el gasto sin ella.
            bool colRetencion = ColumnaRetencion(cnn, trx);
            // These column checks also run before any INSERT. A retention that the database cannot
            // store is rejected instead of silently dropped.
            if (g.IvaRetenido > 0m && !colRetencion)
                throw new InvalidOperationException(
                    "Esta base todavía no puede guardar la retención de IVA del gasto (falta la migración V675). " +
                    "Use «Verificar/Reparar tablas» o registre el gasto sin retención.");
            bool colIsr = ColumnaIsrRetenido(cnn, trx);
            if (g.IsrRetenido > 0m && !colIsr)
                throw new InvalidOperationException(
                    "Esta base todavía no puede guardar la retención de ISR del gasto (falta la migración V690). " +
                    "Use «Verificar/Reparar tablas» o registre el gasto sin retención de ISR.");
            bool colLocal = ColumnaLocalRetenido(cnn, trx);
            if (g.LocalRetenido > 0m && !colLocal)
                throw new InvalidOperationException(
                    "Esta base todavía no puede guardar la retención de impuestos locales del gasto (falta la migración V691). " +
                    "Use «Verificar/Reparar tablas» o registre el gasto sin esa retención.");

            // An empty or blank concept falls back to the category name, trimmed text otherwise.
            string concepto = string.IsNullOrWhiteSpace(g.Concepto) ? cat.Nombre : g.Concepto.Trim();
            // Subtotal is Total minus IVA, floored at zero. For example, 116 − 16 = 100, and 100 −
            // 120 gives 0, not −20.
            decimal subtotal = Math.Max(0m, g.Total - g.Iva);

            // El folio fiscal se valida antes de cualquier INSERT: un mismo CFDI no puede cargarse dos veces.
            string? uuid = FolioFiscal(cnn, trx, g, plan, idUsuario);

            // The id is needed for the readable folio, so the row is inserted first and the folio
            // is filled in right after.
            int idGasto = InsertarGasto(cnn, trx, g, cat, tienda, caja, idUsuario, ahora, concepto, subtotal, plan, colRetencion, uuid, colIsr, colLocal);

            // El folio legible que ve el usuario incrusta el id recién insertado.
            string folio = $"G-{idGasto}";
            // The readable folio is "G-" plus the new identity, for example id 42 gives "G-42".
            using (SqlCommand cmd = new("UPDATE dbo.Gastos SET Folio = @f WHERE IdGasto = @id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@f", folio);
                cmd.Parameters.AddWithValue("@id", idGasto);
                cmd.ExecuteNonQuery();
            }

            int? idMovCaja = null, folioMov = null;
            if (plan.AsientaCaja)
            {
                // InsertarMovimientoCajaEnTrx es el ÚNICO método que escribe MovimientosCaja con saldo correcto.
                string referencia = $"GASTO {folio} — {cat.Nombre}: {concepto}";
                // The reference is cut to 300 characters, and the movement is linked back to the
                // gasto through idGasto and the "Gasto" origin.
                var (mov, folioMovimiento) = CajaService.InsertarMovimientoCajaEnTrx(
                    cnn, trx, plan.TipoMovimientoCaja, plan.MontoCaja, Recortar(referencia, 300),
                    tienda, caja, apertura, idUsuario, ahora,
                    g.IdFormaPago, idGasto, "Gasto");

                idMovCaja = mov;
                folioMov = folioMovimiento;

                using SqlCommand cmd = new("UPDATE dbo.Gastos SET IdMovimientoCaja = @m WHERE IdGasto = @id", cnn, trx);
                cmd.Parameters.AddWithValue("@m", mov);
                cmd.Parameters.AddWithValue("@id", idGasto);
                cmd.ExecuteNonQuery();
            }

            if (plan.AsientaCxp)
            {
                // MovimientosProveedores es el ÚNICO lugar válido para saldo de proveedor.
                //
                // SIN Remision/Compra/Devolucion a propósito: un gasto no mueve inventario.
                MovimientosProveedoresService.RegistrarMovimiento(
                    g.IdProveedor!.Value, plan.ConceptoCxp, plan.MontoCxp, null, g.IdFormaPago, folio,
                    Recortar("Gasto a crédito — " + cat.Nombre + ": " + concepto, 200),
                    idUsuario, null, trx);
            }

            // Y la PÓLIZA. Un gasto sin póliza es un gasto que NO está en la contabilidad.
            // La fecha es la del gasto, no la de hoy.
            ContabilizarGasto(cnn, trx, idGasto, folio, concepto, g, cat.Nombre, fecha: ahora, cat.TipoOperacionDiot, cat.IvaNoAcreditablePorUso);

            return new GastoResultado
            {
                IdGasto = idGasto,
                Folio = folio,
                Categoria = cat.Nombre,
                Total = g.Total,
                Pagado = plan.MontoPagado,
                IvaRetenido = plan.IvaRetenido,
                IsrRetenido = plan.IsrRetenido,
                LocalRetenido = plan.LocalRetenido,
                AsentoCaja = plan.AsientaCaja,
                IdMovimientoCaja = idMovCaja,
                FolioMovimiento = folioMov,
                AsentoCxp = plan.AsientaCxp,
                Uuid = uuid,
            };
        }

        // ------------------------------------------------------------------
        // Gasto con XML: folio fiscal al registrar
        // ------------------------------------------------------------------

        /// <summary>
        /// Inserta la fila del gasto. Las columnas de retención y el folio fiscal entran solo si
        /// la base ya las tiene (y, el folio, si hay).
        /// </summary>
        private static int InsertarGasto(SqlConnection cnn, SqlTransaction trx, GastoCaptura g,
            CategoriaGasto cat, int tienda, int? caja, int idUsuario, DateTime fecha,
            string concepto, decimal subtotal, GastoAsientos plan, bool colRetencion, string? uuid, bool colIsr,
            bool colLocal)
        {
            using SqlCommand cmd = new((
                @"
INSERT INTO dbo.Gastos
    (Fecha, IdTienda, IdCaja, IdUsuario, IdCategoriaGasto, IdProveedor, IdArticulo,
     Concepto, Referencia, Subtotal, Iva, Total, IdFormaPago, EsCredito, Deducible, Activo" +
                (colRetencion ? ", IvaRetenido" : "") +
                (colIsr ? ", IsrRetenido" : "") +
                (colLocal ? ", LocalRetenido" : "") +
                (uuid != null ? ", Uuid" : "") + @")
VALUES
    (@Fecha, @IdTienda, @IdCaja, @IdUsuario, @IdCategoria, @IdProveedor, @IdArticulo,
     @Concepto, @Referencia, @Subtotal, @Iva, @Total, @IdFormaPago, @EsCredito, @Deducible, 1" +
                (colRetencion ? ", @IvaRetenido" : "") +
                (colIsr ? ", @IsrRetenido" : "") +
                (colLocal ? ", @LocalRetenido" : "") +
                (uuid != null ? ", @Uuid" : "") + @");
SELECT SCOPE_IDENTITY();"), cnn, trx);

            cmd.Parameters.AddWithValue("@Fecha", fecha);
            cmd.Parameters.AddWithValue("@IdTienda", tienda);
            cmd.Parameters.AddWithValue("@IdCaja", caja.HasValue ? caja.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@IdUsuario", idUsuario);
            cmd.Parameters.AddWithValue("@IdCategoria", cat.Id);
            // A zero or negative provider or article id is stored as NULL, not as a broken
            // reference.
            cmd.Parameters.AddWithValue("@IdProveedor", g.IdProveedor.HasValue && g.IdProveedor > 0 ? (object)g.IdProveedor.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@IdArticulo", g.IdArticulo.HasValue && g.IdArticulo > 0 ? (object)g.IdArticulo.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@Concepto", Recortar(concepto, 300));
            // A blank reference is stored as NULL; otherwise it is trimmed and cut to 60
            // characters.
            cmd.Parameters.AddWithValue("@Referencia", string.IsNullOrWhiteSpace(g.Referencia) ? DBNull.Value : (object)Recortar(g.Referencia.Trim(), 60));
            cmd.Parameters.AddWithValue("@Subtotal", subtotal);
            cmd.Parameters.AddWithValue("@Iva", g.Iva);
            cmd.Parameters.AddWithValue("@Total", g.Total);
            cmd.Parameters.AddWithValue("@IdFormaPago", g.IdFormaPago.HasValue ? g.IdFormaPago.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@EsCredito", plan.AsientaCxp);
            cmd.Parameters.AddWithValue("@Deducible", g.Deducible);
            // A retention of zero is stored as NULL. Readers use ISNULL(…, 0), so both forms read
            // back as zero.
            if (colRetencion)
                cmd.Parameters.Add("@IvaRetenido", SqlDbType.Decimal).Value =
                    plan.IvaRetenido > 0m ? (object)plan.IvaRetenido : DBNull.Value;
            if (colIsr)
                cmd.Parameters.Add("@IsrRetenido", SqlDbType.Decimal).Value =
                    plan.IsrRetenido > 0m ? (object)plan.IsrRetenido : DBNull.Value;
            if (colLocal)
                cmd.Parameters.Add("@LocalRetenido", SqlDbType.Decimal).Value =
                    plan.LocalRetenido > 0m ? (object)plan.LocalRetenido : DBNull.Value;
            if (uuid != null)
                cmd.Parameters.Add("@Uuid", SqlDbType.NVarChar, 50).Value = uuid;

            // SCOPE_IDENTITY returns the id of this INSERT in this scope as a decimal, hence the
            // conversion.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Valida el folio fiscal y los importes del XML cargado contra el gasto, lo registra dentro de
        /// la transacción y devuelve el folio NORMALIZADO —<c>null</c> sin folio—.
        /// </summary>
        private static string? FolioFiscal(SqlConnection cnn, SqlTransaction trx, GastoCaptura g, GastoAsientos plan, int idUsuario)
        {
            // An explicitly captured folio takes precedence over the one in the loaded XML.
            string capturado = g.Uuid ?? g.Factura?.Uuid;

            UuidCfdi.Revision revision = UuidCfdi.RevisarCapturado(capturado);
            if (!revision.Procede) throw new InvalidOperationException(revision.Motivo!);
            // A null folio means the gasto has no comprobante, and the rest of the fiscal checks
            // are skipped.
            string? uuid = revision.Uuid;   // null = sin comprobante
            if (uuid == null)
                return null;

            if (!CfdiRecibidosService.ColumnaUuidGasto(cnn, trx))
                throw new InvalidOperationException(
                    "Esta base todavía no guarda el folio fiscal del gasto: corra «Verificar/Reparar tablas» o registre el gasto sin él.");

            CfdiRecibido? factura = g.Factura;
            if (factura != null)
            {
                // Both sides are normalized, so an ordinal comparison is enough. The typed folio
                // must be exactly the XML's.
                if (!string.Equals(UuidCfdi.Normalizar(factura.Uuid), uuid, StringComparison.Ordinal))
                    throw new InvalidOperationException("El folio fiscal capturado no es el del XML cargado: vuelva a cargar el XML.");

                // A gasto backed by an XML must name its provider, because the provider's RFC is
                // compared with the issuer's.
                if (!g.IdProveedor.HasValue || g.IdProveedor <= 0)
                    throw new InvalidOperationException(
                        $"La factura es del RFC {factura.RfcEmisor} ({factura.NombreEmisor}): elija su proveedor —la DIOT declara el gasto por él— " +
                        "o dé de alta al proveedor.");

                string? rfcProv;
                using (SqlCommand cmdRfc = new("SELECT RFC FROM dbo.Proveedores WHERE IdProveedor = @p", cnn, trx))
                {
                    cmdRfc.Parameters.AddWithValue("@p", g.IdProveedor.Value);
                    // Both a missing provider row and a NULL RFC end up as null here.
                    // MotivoRfcDistinto decides what that means.
                    rfcProv = cmdRfc.ExecuteScalar() as string;
                }
                string? rfcDistinto = UuidCfdi.MotivoRfcDistinto(UuidCfdi.DocumentoUuid.Gasto, factura.RfcEmisor, rfcProv);
                if (rfcDistinto != null) throw new InvalidOperationException(rfcDistinto);

                // Los importes del XML ya normalizados si se calcularon; si no, los de la factura cargada.
                ImportesGasto? importes = g.ImportesXml;
                // The retentions passed are the ones the plan accepted, summed. Already-normalized
                // XML amounts are used when present; otherwise the raw invoice figures are used.
                if (importes != null
                    ? !GastoCfdi.ImportesCoinciden(g.Total, plan.IvaRetenido + plan.IsrRetenido + plan.LocalRetenido, g.Pago == FormaPagoGasto.Credito, importes, out string? difImportes)
                    : !GastoCfdi.ImportesCoinciden(g.Total, plan.IvaRetenido + plan.IsrRetenido + plan.LocalRetenido, g.Pago == FormaPagoGasto.Credito,
                          factura.SubTotal, factura.Descuento, factura.TotalTrasladados, factura.Total, out difImportes))
                    throw new InvalidOperationException(difImportes);
            }

            // El folio exacto BLOQUEA: un CFDI ya registrado no puede amparar un segundo gasto.
            var ocupacion = CfdiRecibidosService.RegistrarEnTx(trx, uuid, g.Factura, idUsuario, null);
            if (ocupacion is { } ocupado)
                throw new InvalidOperationException(ocupado.Motivo(revision.Uuid));
            // The normalized folio, not the captured text, is what gets stored.
            return revision.Uuid;
        }

        /// <summary>
        /// Maps the parsed comprobante field by field onto the core type that GastoCfdi works with.
        /// </summary>
        internal static IxriZo.Core.Gastos.ComprobanteGasto ComprobanteDelGasto(
            IxriZo.Compras.CfdiXml.CfdiComprobante c) =>
            new(
                c.TipoComprobante,
                c.Moneda, c.SubTotal, c.DescuentoComprobante, c.Total, c.IvaTrasladadoComprobante,
                c.IepsTrasladadoComprobante, c.IvaRetenidoComprobante, c.IsrRetenidoComprobante,
                c.IepsRetenidoComprobante, c.ImpuestosLocales, c.MetodoPago, c.TipoCambioXml,
                c.LocalesTrasladados, c.LocalesRetenidos);

        /// <summary>El comprobante del gasto, normalizado a pesos al TC del XML o al del catálogo.</summary>
        internal static ImportesGasto? ImportesDelXml(IxriZo.Compras.CfdiXml.CfdiComprobante c)
        {
            decimal? tipoCambiofinal = null;
            string moneda = MonedaProveedor.Normalizar(c.Moneda);
            // The catalog rate is looked up only for a foreign currency whose XML has no positive
            // exchange rate. MXN and XXX never need one.
            if (moneda != "MXN" && moneda != "XXX" && !(c.TipoCambioXml.GetValueOrDefault() > 0m))
            {
                using SqlConnection cnn = Helpers.SqlConnectionFactory.OpenNew(nameof(ImportesDelXml));
                // The rate is taken as of the invoice's issue date, or today when the received
                // data has none.
                DateTime fechaTc = c.Recibido?.FechaEmision ?? HorarioSistema.Ahora();

                Cobranza.TipoCambioCatalogo.Vigente? vigente = Cobranza.TipoCambioCatalogo.A(cnn, null, moneda, fechaTc);
                // With no rate in force the value stays null, and GastoCfdi.Calcular decides how
                // to handle that.
                tipoCambiofinal = vigente?.Valor;
            }

            return GastoCfdi.Calcular(ComprobanteDelGasto(c), tipoCambiofinal);
        }

        /// <summary>¿La base ya puede guardar la retención de impuestos locales del gasto?</summary>
        private static bool ColumnaLocalRetenido(SqlConnection cnn, SqlTransaction trx)
        {
            using SqlCommand cmd = new(
                "SELECT CASE WHEN COL_LENGTH('dbo.Gastos', 'LocalRetenido') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            // COL_LENGTH is NULL when the column is missing, so the CASE gives 0 and the method
            // returns false.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        private static bool ColumnaIsrRetenido(SqlConnection cnn, SqlTransaction trx)
        {
            using SqlCommand cmd = new(
                "SELECT CASE WHEN COL_LENGTH('dbo.Gastos', 'IsrRetenido') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        private static bool ColumnaRetencion(SqlConnection cnn, SqlTransaction trx)
        {
            using SqlCommand cmd = new(
                "SELECT CASE WHEN COL_LENGTH('dbo.Gastos', 'IvaRetenido') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        // ------------------------------------------------------------------
        // Cancelación
        // ------------------------------------------------------------------

        /// <summary>
        /// Cancela un gasto y revierte su efecto: mueve la caja DE VUELTA si el gasto salió
        /// en efectivo, y ajusta la CxP del proveedor si abrió crédito.
        ///
        /// Es <c>Activo = 0</c>, como todo documento del sistema: no hay borrado físico de
        /// historia financiera.
        /// </summary>
        public static void Cancelar(int idGasto, string? motivo)
        {
            // Identity ids start at 1, so zero or negative is rejected before a connection is
            // opened.
            if (idGasto <= 0) throw new ArgumentException("Gasto inválido.", nameof(idGasto));

            using SqlConnection cnn = Helpers.SqlConnectionFactory.OpenNew(nameof(Cancelar));
            using var aislamiento = Helpers.SqlConnectionFactory.RestablecerAislamientoAlSalir(cnn);
            using SqlTransaction trx = cnn.BeginTransaction(IsolationLevel.Serializable);

            try
            {
                // A retention column the database does not yet have reads back as 0.00, so the
                // cancellation plan treats it as "no retention".
                string selCols = (ColumnaRetencion(cnn, trx) ? "ISNULL(g.IvaRetenido, 0)" : "CAST(0 AS DECIMAL(18,2))") + " AS IvaRetenido"
                              + (ColumnaIsrRetenido(cnn, trx) ? ", ISNULL(g.IsrRetenido, 0)" : ", CAST(0 AS DECIMAL(18,2))") + " AS IsrRetenido"
                              + (ColumnaLocalRetenido(cnn, trx) ? ", ISNULL(g.LocalRetenido, 0)" : ", CAST(0 AS DECIMAL(18,2))") + " AS LocalRetenido";
                decimal total, ivaRet, isrRet, localRet;
                bool tuvoCaja, esCredito, seguia;
                int? idProveedor, idFormaPago;
                string folio, categoria;
                using (SqlCommand cmd = new(
                    $"SELECT g.Total, g.IdMovimientoCaja, g.EsCredito, g.Activo, g.IdProveedor, g.IdFormaPago, " +
                    $"       ISNULL(g.Folio,'') AS Folio, ISNULL(c.Nombre,'') AS Categoria, {selCols} " +
                    "FROM dbo.Gastos g " +
                    "LEFT JOIN dbo.CategoriasGastos c ON c.IdCategoriaGasto = g.IdCategoriaGasto " +
                    "WHERE g.IdGasto = @id", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@id", idGasto);
                    using SqlDataReader r = cmd.ExecuteReader();
                    // A deleted row is reported instead of being treated as already cancelled.
                    if (!r.Read()) throw new InvalidOperationException("El gasto ya no existe.");

                    total = Convert.ToDecimal(r["Total"]);
                    ivaRet = Convert.ToDecimal(r["IvaRetenido"]);
                    isrRet = Convert.ToDecimal(r["IsrRetenido"]);
                    localRet = Convert.ToDecimal(r["LocalRetenido"]);
                    tuvoCaja = r["IdMovimientoCaja"] != DBNull.Value;
                    esCredito = r["EsCredito"] != DBNull.Value && Convert.ToBoolean(r["EsCredito"]);
                    // A NULL Activo counts as active, the same as the ISNULL(Activo,1) filters
                    // elsewhere.
                    seguia = r["Activo"] == DBNull.Value || Convert.ToBoolean(r["Activo"]);
                    idProveedor = r["IdProveedor"] == DBNull.Value ? null : Convert.ToInt32(r["IdProveedor"]);
                    idFormaPago = r["IdFormaPago"] == DBNull.Value ? null : Convert.ToInt32(r["IdFormaPago"]);
                    folio = r["Folio"].ToString() ?? string.Empty;
                    categoria = r["Categoria"].ToString() ?? string.Empty;
                }

                // A row already inactive is refused before any caja or CxP movement.
                if (!seguia)
                    throw new InvalidOperationException("Ese gasto ya estaba cancelado.");

                // Las notas de crédito vivas se cancelan primero.
                int notasVivas = NotaGastoService.NotasVivas(cnn, trx, idGasto);
                if (notasVivas > 0)
                    throw new InvalidOperationException(
                        $"El gasto {folio} tiene {notasVivas} nota(s) de crédito vigente(s): cancélelas antes desde «Nota de crédito…».");

                // NO SE PUEDE CANCELAR UN GASTO A CRÉDITO QUE YA TIENE PAGOS.
                if (esCredito && idProveedor.GetValueOrDefault() > 0)
                {
                    // The provider is locked before its payments are read, so a payment cannot
                    // slip in between the check and the reversal.
                    MovimientosProveedoresService.BloquearProveedor(idProveedor.Value, trx);
                    string mot = IxriZo.Core.Compras.GastoPorPagar.MotivoNoSeCancela(
                        CuentasPorPagarService.PagadoDelGasto(cnn, trx, idGasto), folio);
                    // An empty motivo means the gasto can be cancelled.
                    if (mot.Length > 0) throw new InvalidOperationException(mot);
                }

                // The reversal plan is derived from what was stored: the total, whether a cash
                // movement exists, credit, and the retentions.
                GastoAsientos contrapartida = GastoPlan.PlanearCancelacion(total, tuvoCaja, esCredito,
                    ivaRet, isrRet, localRet);
                if (!contrapartida.EsValido) throw new InvalidOperationException(contrapartida.Rechazo);

                // The cash is returned to the terminal's currently open caja, which may not be the
                // one the gasto came out of.
                int tienda = Program.IdTienda, usuario = Program.UsuarioActual?.IdUsuario ?? 1;
                int? caja = Program.IdCaja;
                DateTime ahora = HorarioSistema.AhoraServidor(cnn, trx);

                // DESHAZ lo que el alta hizo, del lado que le toca.
                if (contrapartida.AsientaCaja)
                {
                    // efectivo de vuelta, en la caja que esté abierta AHORA
                    int? cajaCancela = CajaService.ObtenerAperturaEnTrx(cnn, trx, tienda, caja);
                    // Without an open shift the money would have no drawer to go back to, so the
                    // cancellation stops before any write.
                    if (cajaCancela == null)
                        throw new InvalidOperationException(
                            "No hay una caja abierta a la que devolver el efectivo del gasto. " +
                            "Habilite la caja antes de cancelarlo.");

                    CajaService.InsertarMovimientoCajaEnTrx(
                        cnn, trx, contrapartida.TipoMovimientoCaja, contrapartida.MontoCaja,
                        Recortar("CANCELACIÓN GASTO " + folio + " — " + categoria, 300),
                        tienda, caja, cajaCancela, usuario, ahora,
                        idFormaPago, idGasto, "CancelacionGasto");
                }

                // The CxP is reversed only when there is a provider. Credit without a provider has
                // no balance to reduce.
                if (contrapartida.AsientaCxp && idProveedor.GetValueOrDefault() > 0)
                {
                    // Descarga el saldo con el método oficial: un INSERT manual se habría desfasado del
                    // saldo del proveedor.
                    MovimientosProveedoresService.RegistrarMovimiento(
                        idProveedor.Value, contrapartida.ConceptoCxp, contrapartida.MontoCxp,
                        null, idFormaPago, folio,
                        Recortar("Cancelación de gasto — " + categoria, 200),
                        usuario, null, trx);
                }

                // Activo = 1 in the WHERE makes the update idempotent. If a concurrent
                // cancellation won, zero rows change and this one fails.
                using (SqlCommand cmd = new(
                    @"
UPDATE dbo.Gastos
   SET Activo = 0, FechaCancelacion = @f, UsuarioCancela = @u, MotivoCancelacion = @m
 WHERE IdGasto = @id AND Activo = 1", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@f", ahora);
                    cmd.Parameters.AddWithValue("@u", usuario);
                    // A blank motive is stored as NULL; otherwise it is trimmed and cut to 200
                    // characters.
                    cmd.Parameters.AddWithValue("@m", string.IsNullOrWhiteSpace(motivo) ? DBNull.Value : (object)Recortar(motivo.Trim(), 200));
                    cmd.Parameters.AddWithValue("@id", idGasto);
                    if (cmd.ExecuteNonQuery() == 0)
                        throw new InvalidOperationException("Ese gasto ya estaba cancelado.");
                }

                // La reversión se construye de las partidas vivas que el asiento original dejó en
                // PolizaPartidas: el reverso cierra por construcción.
                ReversarPolizaGasto(cnn, trx, idGasto, folio, motivo);

                trx.Commit();
            }
            catch
            {
                try { trx.Rollback(); } catch { /* conexión ya caída */ }
                throw;
            }
        }

        /// <summary>
        /// Null or empty gives "", and longer text is cut, for example ("abcdef", 3) gives "abc".
        /// </summary>
        private static string Recortar(string s, int max) => string.IsNullOrEmpty(s) ? string.Empty : s.Length <= max ? s : s[..max];

        /// <summary>
        /// Reversa, en partida doble pura, la póliza que el alta le asentó al gasto.
        ///
        /// Las partidas del reverso se CONSTRUYEN de las vivas, invirtiendo cargo y
        /// abono, con la MISMA cuenta y el MISMO monto que tiene el ASIENTO ORIGINAL — no se recalculan con
        /// los catálogos de hoy, así que el reverso es simétrico por construcción.
        /// </summary>
        internal static void ReversarPolizaGasto(SqlConnection cnn, SqlTransaction trx, int idGasto,
                                                         string folio, string? motivoCancelacion)
        {
            // The same check-for-tables approach as the rest of the service: a database without
            // accounting tables returns without writing anything.
            try
            {
                using (SqlCommand existe = new(
                    "SELECT CASE WHEN OBJECT_ID('dbo.Polizas','U') IS NOT NULL\r\n" +
                    "                                   AND OBJECT_ID('dbo.PolizaPartidas','U') IS NOT NULL\r\n" +
                    "                              THEN 1 ELSE 0 END", cnn, trx))
                    if (Convert.ToInt32(existe.ExecuteScalar() ?? 0) != 1) return; // sin contabilidad, nada que revertir

                var partidas = new List<IxriZo.Contabilidad.PolizaLibro.Partida>();

                int idPolizaOriginal = 0;
                using (SqlCommand qpart = new(
                    "SELECT d.Cuenta, d.Concepto, d.Cargo, d.Abono, p.Fecha, p.IdPoliza\r\n" +
                    "  FROM dbo.PolizaPartidas d\r\n" +
                    " INNER JOIN dbo.Polizas p ON p.IdPoliza = d.IdPoliza\r\n" +
                    " WHERE p.Modulo = N'Gastos' AND p.Origen = N'Gasto' AND p.IdDocumento = @g\r\n" +
                    "   AND " + IxriZo.Core.Contabilidad.PolizaLibroSql.SinContraAsiento("p") + "\r\n" +
                    " ORDER BY d.IdPartida", cnn, trx))
                {
                    qpart.Parameters.AddWithValue("@g", idGasto);
                    using var vistas = qpart.ExecuteReader();
                    while (vistas.Read())
                    {
                        // Cargo y abono se INVIERTEN: el reverso neta el saldo exacto de la cuenta.
                        partidas.Add(new(vistas.GetString(0), vistas.GetString(1), vistas.GetDecimal(3), vistas.GetDecimal(2), null));
                        vistas.GetDateTime(4);
                        // The last row read decides which póliza supplies the store and the razón
                        // social of the reverse. All rows match the same gasto and exclude pólizas
                        // that already have a contra-asiento.
                        idPolizaOriginal = vistas.GetInt32(5);
                    }
                }
                // With no live partidas there is nothing to reverse. This covers a gasto that
                // never got a póliza and one whose póliza was already reversed.
                if (partidas.Count == 0) return; // el gasto no tiene póliza viva: no hay nada que neutralizar

                int? rev = IxriZo.Contabilidad.PolizaLibro.RegistrarEnTrx(cnn, trx,
                    "Gastos", "CancelacionGasto", idGasto, folio,
                    "Cancelación del gasto " + folio + (string.IsNullOrWhiteSpace(motivoCancelacion) ? "" : " — " + motivoCancelacion),
                    partidas, out string err, IxriZo.Contabilidad.PolizaLibro.TiendaDe(cnn, trx, idPolizaOriginal),
                    null, null, false, false,
                    IxriZo.Contabilidad.PolizaLibro.RazonSocialDe(cnn, trx, idPolizaOriginal));
                // A reverse that cannot be registered does not stop the cancellation. The gasto is
                // still marked inactive and the transaction commits, and the reason is left in the
                // log.
                if (rev == null)
                {
                    // La cancelación sigue adelante; el reverso que no se pudo hacer queda en el log.
                    Helpers.AppLogger.Warn($"[GastosService] La póliza del gasto {folio} NO se reversó: {err}");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed here as well, so a failed reversal never blocks
                // Cancelar; only the log records it.
                Helpers.AppLogger.Error($"[GastosService] No se pudo reversar la póliza del gasto {folio}: {ex.Message}", ex);
            }
        }

        /// <summary>Un gasto sin su póliza.</summary>
        internal sealed record GastoSinPoliza(int IdGasto, string Folio, DateTime Fecha, decimal Total);

        /// <summary>
        /// Los gastos activos del periodo que no quedaron con su póliza.
        ///
        /// La llave es <c>Polizas(Modulo='Gastos', Origen='Gasto', IdDocumento)</c>.
        ///
        /// Y la forma importa: NO es un NOT IN — si una fila de Polizas trae nulo el documento
        /// (base mal restaurada, script a medias), el NOT IN deja de devolver filas y
        /// confundiría un error de datos con tener todo al día.
        /// </summary>
        internal static List<GastoSinPoliza> SinPoliza(SqlConnection cnn, DateTime desde, DateTime hasta)
        {
            var gastos = new List<GastoSinPoliza>();
            // sp_executesql: la consulta solo se compila si las tablas existen. El literal va
            // entrecomillado a mano, así que los apóstrofos se duplican.
            using SqlCommand cmd = new(
                "IF OBJECT_ID(N'dbo.Gastos','U') IS NOT NULL AND OBJECT_ID(N'dbo.Polizas','U') IS NOT NULL\r\n" +
                "    EXEC sp_executesql N'\r\n" +
                "SELECT g.IdGasto, ISNULL(g.Folio, N''G-'' + CAST(g.IdGasto AS NVARCHAR(20))) AS Folio, g.Fecha, ISNULL(g.Total, 0) AS Total\r\n" +
                "  FROM dbo.Gastos g\r\n" +
                " WHERE ISNULL(g.Activo, 1) = 1\r\n" +
                "   AND CAST(g.Fecha AS DATE) BETWEEN @desde AND @hasta\r\n" +
                "   AND NOT EXISTS (SELECT 1 FROM dbo.Polizas p\r\n" +
                "                    WHERE p.Modulo = N''Gastos'' AND p.Origen = N''Gasto'' AND p.IdDocumento = g.IdGasto\r\n" +
                "                      AND " + IxriZo.Core.Contabilidad.PolizaLibroSql.SinContraAsiento("p").Replace("'", "''") + ")\r\n" +
                " ORDER BY g.Fecha, g.IdGasto;', N'@desde DATE, @hasta DATE', @desde = @desde, @hasta = @hasta;", cnn);
            // The time of day is dropped from both bounds to match the DATE parameters.
            cmd.Parameters.Add("@desde", System.Data.SqlDbType.Date).Value = desde.Date;
            cmd.Parameters.Add("@hasta", System.Data.SqlDbType.Date).Value = hasta.Date;
            using var r = cmd.ExecuteReader();
            while (r.Read())
                gastos.Add(new GastoSinPoliza(Convert.ToInt32(r["IdGasto"]), r["Folio"]?.ToString() ?? "",
                    Convert.ToDateTime(r["Fecha"]), Convert.ToDecimal(r["Total"])));
            return gastos;
        }

        /// <summary>
        /// Asienta la póliza de un gasto que nació sin ella.
        ///
        /// La forma de pago NO se vuelve a preguntar: se lee del propio gasto (IdMovimientoCaja
        /// y EsCredito), que es la única que el sistema registró y por tanto la única contra
        /// la que se puede asentar sin inventar.
        /// </summary>
        internal static int? ContabilizarPendiente(int idGasto, out string motivo, bool soloProbar = false)
        {
            int? idPoliza;
            motivo = "";
            string folio, concepto, categoria;
            DateTime fecha;
            decimal total, iva, ivaRet, isrRet, localRet;
            string? tipoOperacionDiot, naturalezaIvaDiot; bool deducible;
            FormaPagoGasto pago;
            using SqlConnection cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(nameof(ContabilizarPendiente));
                // The column probes run with a null transaction because no transaction is open on
                // this connection yet.
                string selCols = (
                        ColumnaRetencion(cnn, null) ? "ISNULL(g.IvaRetenido, 0)" : "CAST(0 AS DECIMAL(18,2))") + " AS IvaRetenido"
                            + (ColumnaIsrRetenido(cnn, null) ? ", ISNULL(g.IsrRetenido, 0)" : ", CAST(0 AS DECIMAL(18,2))") + " AS IsrRetenido"
                            + (ColumnaLocalRetenido(cnn, null) ? ", ISNULL(g.LocalRetenido, 0)" : ", CAST(0 AS DECIMAL(18,2))") + " AS LocalRetenido";
                bool conDiot, conNaturaleza;
                using (SqlCommand detectarDiot = new("SELECT CASE WHEN COL_LENGTH('dbo.CategoriasGastos', 'TipoOperacionDiot') IS NULL THEN 0 ELSE 1 END", cnn))
                    conDiot = Convert.ToInt32(detectarDiot.ExecuteScalar() ?? 0) == 1;
                using (SqlCommand detectarNaturaleza = new("SELECT CASE WHEN COL_LENGTH('dbo.CategoriasGastos', 'NaturalezaIvaDiot') IS NULL THEN 0 ELSE 1 END", cnn))
                    conNaturaleza = Convert.ToInt32(detectarNaturaleza.ExecuteScalar() ?? 0) == 1;
                using SqlCommand cmd = new(
                    $@"
SELECT ISNULL(g.Folio, N'G-' + CAST(g.IdGasto AS NVARCHAR(20))) AS Folio, g.Fecha,
       ISNULL(g.Total, 0) AS Total, ISNULL(g.Iva, 0) AS Iva, CAST(ISNULL(g.Deducible, 0) AS BIT) AS Deducible,
       {selCols}, {(conDiot ? "c.TipoOperacionDiot" : "CAST(NULL AS NVARCHAR(2))")} AS TipoOperacionDiot, {(conNaturaleza ? "c.NaturalezaIvaDiot" : "CAST(NULL AS NVARCHAR(2))")} AS NaturalezaIvaDiot,
       CAST(ISNULL(g.EsCredito, 0) AS BIT) AS EsCredito,
       CAST(CASE WHEN g.IdMovimientoCaja IS NULL THEN 0 ELSE 1 END AS BIT) AS DeCaja,
       ISNULL(g.Concepto, N'') AS Concepto, ISNULL(c.Nombre, N'') AS Categoria
  FROM dbo.Gastos g
  LEFT JOIN dbo.CategoriasGastos c ON c.IdCategoriaGasto = g.IdCategoriaGasto
 WHERE g.IdGasto = @id AND ISNULL(g.Activo, 1) = 1;", cnn);
                cmd.Parameters.AddWithValue("@id", idGasto);
                using (var r = cmd.ExecuteReader())
                {
                    // default for int? is null, the same "no póliza" result that motivo explains.
                    if (!r.Read()) { motivo = "El gasto ya no existe o se canceló."; return default; }
                    folio = r["Folio"]?.ToString() ?? "";
                    fecha = Convert.ToDateTime(r["Fecha"]);
                    total = Convert.ToDecimal(r["Total"]);
                    iva = Convert.ToDecimal(r["Iva"]);
                    ivaRet = Convert.ToDecimal(r["IvaRetenido"]);
                    isrRet = Convert.ToDecimal(r["IsrRetenido"]);
                    localRet = Convert.ToDecimal(r["LocalRetenido"]);
                    tipoOperacionDiot = r["TipoOperacionDiot"] == DBNull.Value ? null : r["TipoOperacionDiot"]?.ToString();
                    naturalezaIvaDiot = r["NaturalezaIvaDiot"] == DBNull.Value ? null : r["NaturalezaIvaDiot"]?.ToString();
                    deducible = Convert.ToBoolean(r["Deducible"]);
                    // Credit takes precedence over cash. When there is no credit and no cash
                    // movement, the gasto is treated as Transferencia, which maps to the bank
                    // counterpart in RegistrarPolizaGasto.
                    pago = Convert.ToBoolean(r["EsCredito"]) ? FormaPagoGasto.Credito : Convert.ToBoolean(r["DeCaja"]) ? FormaPagoGasto.Efectivo : FormaPagoGasto.Transferencia;
                    categoria = r["Categoria"]?.ToString() ?? "";
                    concepto = r["Concepto"]?.ToString() ?? "";
                    concepto = string.IsNullOrWhiteSpace(concepto) ? categoria : concepto.Trim();
                }
                // The gasto data is read before this transaction opens. The transaction covers
                // only the póliza write.
                using var tx = cnn.BeginTransaction();
                try
                {
                    idPoliza = RegistrarPolizaGasto(cnn, tx, idGasto, folio, concepto, total, iva, deducible, pago, categoria, fecha,
                        out motivo, ivaRet, isrRet, tipoOperacionDiot, DiotCalculo.UsoExclusivoDe(naturalezaIvaDiot) != null, localRet);
                    // With soloProbar the póliza is built and then rolled back, so the caller gets
                    // the verdict (id or motivo) and nothing persists. Without it, only a
                    // successful póliza is committed.
                    if (idPoliza.HasValue && !soloProbar) tx.Commit(); else tx.Rollback(); // SOLO PROBAR: el veredicto sin persistir
                }
                catch { try { tx.Rollback(); } catch { } throw; }
            return idPoliza;
        }

        /// <summary>
        /// Pasa el gasto al libro mayor: asienta la FORMA real de pago —el gasto
        /// y la contrapartida que a cada forma le toca, proveedores, caja o bancos.
        /// Un fallo no corta el alta: queda en el log con su motivo.
        /// </summary>
                private static void ContabilizarGasto(SqlConnection cnn, SqlTransaction trx, int idGasto, string folio,
                                      string concepto, GastoCaptura g, string categoria, DateTime fecha,
                                      string? tipoOperacionDiot, bool ivaNoAcreditablePorUso)
        {
            try
            {
                int? idPoliza = RegistrarPolizaGasto(cnn, trx, idGasto, folio, concepto, g.Total, g.Iva, g.Deducible,
                    g.Pago, categoria, fecha, out string motivo, g.IvaRetenido, g.IsrRetenido, tipoOperacionDiot, ivaNoAcreditablePorUso, g.LocalRetenido);
                if (!idPoliza.HasValue)
                    // motivo CONCRETO, no genérico: sin el motivo no hay nada que afinar.
                    Helpers.AppLogger.Warn($"[GastosService] El gasto {folio} NO se contabilizó: {motivo}");
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Error($"[GastosService] No se pudo contabilizar el gasto {folio}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Planea y asienta la póliza de un gasto. ÚNICO criterio de lo que un gasto acredita o traslada:
        /// pasan por aquí el alta (ContabilizarGasto) y la póliza pendiente (ContabilizarPendiente).
        /// </summary>
        /// <returns>El id de la póliza o null con el motivo.</returns>
        internal static int? RegistrarPolizaGasto(SqlConnection cnn, SqlTransaction trx, int idGasto, string folio,
                                  string concepto, decimal total, decimal iva, bool deducible,
                                  FormaPagoGasto pago, string categoria, DateTime fecha, out string motivo,
                                  decimal ivaRetenido = 0m, decimal isrRetenido = 0m,
                                  string? tipoOperacionDiot = null, bool ivaNoAcreditablePorUso = false, decimal localRetenido = 0m)
        {
            motivo = "";

            // CUENTAS POR ROL — una sola lectura por póliza.
            Dictionary<string, string> roles = IxriZo.Contabilidad.PolizaPeriodoService.LeerCuentasPorRol(cnn, trx);

            // A role missing from the catalog maps to an empty account. PolizaGastoPlan decides
            // whether the póliza can still be emitted.
            string Cta(string rol) => roles.TryGetValue(rol, out string? c) ? c : "";

            // An empty role catalog is reported with its own motivo instead of a generic plan
            // rejection.
            if (roles.Count == 0)
            {
                motivo = "El catálogo de cuentas no tiene ninguna cuenta con rol: no hay contra qué asentar el gasto.";
                return null;
            }

            CuentasGasto cuentas = new(Cta("GASTOS"), Cta("CAJA"), Cta("BANCOS"), Cta("PROVEEDORES"),
                                       Cta("IVA_ACREDITABLE"), Cta("IVA_PENDIENTE_ACREDITAR"), Cta("IVA_RETENIDO"),
                                       Cta("ISR_RETENIDO_HONORARIOS"), Cta("ISR_RETENIDO_ARRENDAMIENTO"),
                                       Cta("IVA_NO_ACREDITABLE"), Cta("ISR_RETENIDO_OTROS"),
                                       Cta("IMPUESTOS_LOCALES_RETENIDOS"), Cta("RETENCIONES_POR_EFECTUAR"));
            // Any form other than cash or credit, including transfer, goes against banks or funds
            // to be deposited.
            ContrapartidaGasto contra = pago switch
            {
                FormaPagoGasto.Efectivo      => ContrapartidaGasto.Caja,
                FormaPagoGasto.Credito       => ContrapartidaGasto.Proveedores,
                _                            => ContrapartidaGasto.Bancos
            };
            // El plan decide las partidas: la póliza nace completa o no nace, nunca medio asentada.
            PlanPolizaGasto plan = PolizaGastoPlan.Construir(new GastoContable(idGasto, folio, categoria + ": " + concepto,
                total, iva, deducible, contra, null,
                ivaRetenido, isrRetenido,
                tipoOperacionDiot, ivaNoAcreditablePorUso,
                localRetenido), cuentas);

            // Si el plan no emite, no se inventa una póliza.
            if (!plan.Emite) { motivo = plan.Motivo; return null; }
            // Un plan que emite también puede traer motivo: se deja en el log en vez de descartarlo en silencio.
            if (!string.IsNullOrWhiteSpace(plan.Motivo))
                Helpers.AppLogger.Warn($"[GastosService] Gasto {folio}: {plan.Motivo}");

            // La caja y la sucursal del gasto.
            int? idCaja = null, idTienda = null;
            using (SqlCommand q = new("SELECT IdCaja, IdTienda FROM dbo.Gastos WHERE IdGasto = @g", cnn, trx))
            {
                q.Parameters.AddWithValue("@g", idGasto);
                using var r = q.ExecuteReader();
                // If the gasto row is not visible, caja and tienda stay null and the razón social
                // is resolved from the date alone.
                if (r.Read())
                {
                    idCaja = r.IsDBNull(0) ? null : r.GetInt32(0);
                    idTienda = r.IsDBNull(1) ? null : r.GetInt32(1);
                }
            }

            IxriZo.Core.Contabilidad.ResolutorRazonSocial resolutor =
                IxriZo.Contabilidad.RazonesSocialesService.Resolutor(cnn, trx, false);

            // El gasto pasa por la razón social de su caja o su tienda.
            IxriZo.Core.Contabilidad.ResolucionRazonSocial rs = resolutor.DeDocumento(idCaja, null, idTienda, fecha);
            // Without a resolved razón social the póliza is not registered; the resolver's error
            // becomes the motivo.
            if (!rs.Resuelta) { motivo = rs.Error!; return null; }

            return IxriZo.Contabilidad.PolizaLibro.RegistrarEnTrx(cnn, trx,
                "Gastos", "Gasto", idGasto, folio,
                "Gasto " + folio + " — " + categoria,
                plan.Partidas.Select(p => new IxriZo.Contabilidad.PolizaLibro.Partida(
                    p.Cuenta, p.Concepto, p.Cargo, p.Abono, null)).ToList(),
                out motivo,
                idTienda,
                // La fecha DEL GASTO, no la de captura.
                fecha,
                null, false, false,
                rs.IdRazonSocial);
        }
    }
}
