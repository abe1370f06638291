/*
 * Stores and serves print templates, which are DevExpress report layouts serialized to XML and
 * kept in the plantillas_impresion table. EnsureSchemaAndSeed creates or migrates that table and
 * seeds one factory template per document type. Each factory layout comes from serializing a
 * built-in report class, and it is rewritten when its version constant rises. The report factories
 * build the built-in report and overlay the active stored layout for the document type. They
 * prefer a row of the current register (Program.IdCaja) over a global one, and they retry with
 * data-source content stripped when DevExpress rejects the XML as unsafe. GuardarPlantilla
 * respects register ownership: saving over another register's template or a global one inserts a
 * copy instead of overwriting it. The schema flag is static, so the schema and seed work runs once
 * per process for all instances.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DevExpress.XtraReports.UI;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Each instance holds only a connection string. The schema-ready flag and its lock are static
    /// and therefore shared by every instance in the process.
    /// </summary>
    public sealed class PlantillaImpresionService
    {
        /// <summary>
        /// These keys are stored in tipo_documento and compared case-insensitively through EsTipo,
        /// so "factura" and "FACTURA" select the same rows.
        /// </summary>
        public const string TipoDocumentoNotaVenta = "NOTA_VENTA";
        public const string TipoDocumentoFactura = "FACTURA";
        public const string TipoDocumentoCotizacion = "COTIZACION";
        public const string TipoDocumentoCotizacionPropuesta = "COTIZACION_PROPUESTA";
        public const string TipoDocumentoPedido = "PEDIDO";
        public const string TipoDocumentoComplementoPago = "COMPLEMENTO_PAGO";
        public const string TipoDocumentoMovimientoAlmacen = "MOVIMIENTO_ALMACEN";
        public const string TipoDocumentoPagare = "PAGARE";
        public const string TipoDocumentoMovimientoCaja = "MOVIMIENTO_CAJA";
        public const string TipoDocumentoTraspasoCaja = "TRASPASO_CAJA";
        public const string TipoDocumentoBoletoEstacionamiento = "BOLETO_ESTACIONAMIENTO";
        public const string TipoDocumentoReciboLavanderia = "RECIBO_LAVANDERIA";
        public const string TipoDocumentoReciboPago = "RECIBO_PAGO";
        public const string TipoDocumentoCheque = "CHEQUE";

        /// <summary>
        /// These are the factory layout versions compared against version_layout during seeding. A
        /// system row stored with version 13 is overwritten once VersionLayoutNotaVenta is 14. A
        /// stored version equal to or above the constant leaves the row untouched.
        /// </summary>
        private const int VersionLayoutNotaVenta = 14;
        private const int VersionLayoutFactura = 7;
        private const int VersionLayoutCotizacion = 1;
        private const int VersionLayoutCotizacionPropuesta = 4;
        private const int VersionLayoutPedido = 12;
        private const int VersionLayoutComplementoPago = 1;
        private const int VersionLayoutMovimientoAlmacen = 7;
        private const int VersionLayoutPagare = 2;
        private const int VersionLayoutMovimientoCaja = 2;
        private const int VersionLayoutTraspasoCaja = 2;
        private const int VersionLayoutReciboPago = 2;
        private const int VersionLayoutCheque = 1;
        /// <summary>
        /// Once this is set, every instance skips the schema and seed work, even one built with a
        /// different connection string. Only ReasegurarEsquemaYSemilla clears it.
        /// </summary>
        private static bool _schemaReady;
        private static readonly object _sync = new object();
        private readonly string _connectionString;

        /// <summary>
        /// The active connection string is read once, when the object is built. A later change in
        /// routing does not affect an instance that already exists.
        /// </summary>
        public PlantillaImpresionService()
            : this(IxriZo.Sincronizacion.ConexionRouter.CadenaActiva())
        {
        }

        /// <summary>
        /// This connection string backs every query here except TieneLayoutPropio, which opens its
        /// connection through SqlConnectionFactory instead.
        /// </summary>
        public PlantillaImpresionService(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Vuelve a verificar el esquema y la semilla de plantillas de sistema aunque ya
        /// se hubieran verificado en esta ejecución.
        /// </summary>
        internal void ReasegurarEsquemaYSemilla()
        {
            // The flag is cleared under the same lock that EnsureSchemaAndSeed uses, so the
            // following call cannot hit the fast path and redoes every DDL and seed comparison.
            lock (_sync) _schemaReady = false;
            EnsureSchemaAndSeed();
        }

        public void EnsureSchemaAndSeed()
        {
            // This unlocked read is the fast path for the many calls made on every report request.
            // The second check inside the lock covers a thread that waited while another one
            // finished the work.
            if (_schemaReady)
            {
                return;
            }

            lock (_sync)
            {
                if (_schemaReady)
                {
                    return;
                }

                // The DDL and seeding share one connection and no transaction. If any step throws,
                // the flag stays false and the next call starts again from the top. Every step
                // first checks for existing objects or rows, so repeating it does no harm.
                using var connection = new SqlConnection(_connectionString);
                connection.Open();

                // On a new database the table is created with id_caja already present. A NULL
                // id_caja marks a global template rather than one tied to a register.
                using (var create = new SqlCommand(@"
IF OBJECT_ID(N'[dbo].[plantillas_impresion]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[plantillas_impresion](
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [id_caja] INT NULL,
        [nombre] NVARCHAR(150) NOT NULL,
        [tipo_documento] NVARCHAR(50) NOT NULL,
        [plantilla_layout] VARBINARY(MAX) NOT NULL,
        [activo] BIT NOT NULL DEFAULT 1,
        [fecha_creacion] DATETIME NOT NULL DEFAULT GETDATE()
    );
END;", connection))
                    create.ExecuteNonQuery();

                // Tables created before register ownership existed gain a nullable id_caja. All
                // their existing rows therefore become global.
                using (var addOwner = new SqlCommand(@"
IF COL_LENGTH('dbo.plantillas_impresion', 'id_caja') IS NULL
BEGIN
    ALTER TABLE [dbo].[plantillas_impresion] ADD [id_caja] INT NULL;
END;", connection))
                    addOwner.ExecuteNonQuery();

                // Las plantillas de fábrica se distinguen de las que crea el usuario para
                // poder actualizarse cuando su layout cambia de versión sin pisar lo que el
                // cliente guardó; version_layout decide si ese layout de sistema se recrea.
                using (var addMarcaSistema = new SqlCommand(@"
IF COL_LENGTH('dbo.plantillas_impresion', 'es_sistema') IS NULL
BEGIN
    ALTER TABLE [dbo].[plantillas_impresion]
        ADD [es_sistema] BIT NOT NULL CONSTRAINT [DF_plantillas_impresion_es_sistema] DEFAULT(0);
    EXEC('UPDATE [dbo].[plantillas_impresion] SET es_sistema = 1
          WHERE id_caja IS NULL
            AND nombre IN (N''Ticket de Nota de Venta'', N''FacturaCFDI'',
                           N''Cotizacion'', N''Pedido'', N''ComplementoPagoCFDI'')');
END;
IF COL_LENGTH('dbo.plantillas_impresion', 'version_layout') IS NULL
BEGIN
    ALTER TABLE [dbo].[plantillas_impresion]
        ADD [version_layout] INT NOT NULL CONSTRAINT [DF_plantillas_impresion_version_layout] DEFAULT(0);
END;", connection))
                    addMarcaSistema.ExecuteNonQuery();

                // The index columns match the filters on tipo_documento, id_caja and activo used
                // by the lookups below.
                using (var alter = new SqlCommand(@"
IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_plantillas_impresion_tipo_caja_activo'
      AND object_id = OBJECT_ID(N'[dbo].[plantillas_impresion]'))
BEGIN
    CREATE INDEX [IX_plantillas_impresion_tipo_caja_activo]
    ON [dbo].[plantillas_impresion]([tipo_documento], [id_caja], [activo]);
END;", connection))
                    alter.ExecuteNonQuery();

                // Each call serializes a fresh layout even when the stored row is already current.
                // Every built-in report is therefore instantiated once per run of this method.
                // Pedido is seeded from TicketVenta, so its initial layout matches the sales
                // ticket.
                SeedOActualizarPlantillaSistema(connection, "Ticket de Nota de Venta", TipoDocumentoNotaVenta,
                    GenerarLayoutInicialNotaVenta(), VersionLayoutNotaVenta);
                SeedOActualizarPlantillaSistema(connection, "FacturaCFDI", TipoDocumentoFactura,
                    GenerarLayoutInicialFacturaCFDI(), VersionLayoutFactura);
                SeedOActualizarPlantillaSistema(connection, "Cotizacion", TipoDocumentoCotizacion,
                    GenerarLayoutInicialCotizacion(), VersionLayoutCotizacion);
                SeedOActualizarPlantillaSistema(connection, "Propuesta económica", TipoDocumentoCotizacionPropuesta,
                    GenerarLayoutInicialCotizacionPropuesta(), VersionLayoutCotizacionPropuesta);
                SeedOActualizarPlantillaSistema(connection, "Pedido", TipoDocumentoPedido,
                    GenerarLayoutInicialPedido(), VersionLayoutPedido);
                SeedOActualizarPlantillaSistema(connection, "ComplementoPagoCFDI", TipoDocumentoComplementoPago,
                    GenerarLayoutInicialComplementoPago(), VersionLayoutComplementoPago);
                SeedOActualizarPlantillaSistema(connection, "Movimiento de Almacén", TipoDocumentoMovimientoAlmacen,
                    GenerarLayoutInicialMovimientoAlmacen(), VersionLayoutMovimientoAlmacen);
                SeedOActualizarPlantillaSistema(connection, "Pagaré", TipoDocumentoPagare,
                    GenerarLayoutInicialPagare(), VersionLayoutPagare);
                SeedOActualizarPlantillaSistema(connection, "Retiro / Incremento de caja", TipoDocumentoMovimientoCaja,
                    GenerarLayoutInicialMovimientoCaja(), VersionLayoutMovimientoCaja);
                SeedOActualizarPlantillaSistema(connection, "Traspaso entre cajas", TipoDocumentoTraspasoCaja,
                    GenerarLayoutInicialTraspasoCaja(), VersionLayoutTraspasoCaja);
                SeedOActualizarPlantillaSistema(connection, "Comprobante de pago", TipoDocumentoReciboPago,
                    GenerarLayoutInicialReciboPago(), VersionLayoutReciboPago);
                SeedOActualizarPlantillaSistema(connection, "Cheque (cheque-póliza)", TipoDocumentoCheque,
                    GenerarLayoutInicialCheque(), VersionLayoutCheque);
                // The flag is set only after all seeds succeed. A failure part-way leaves it
                // false, so the work is retried later.
                _schemaReady = true;
            }
        }

        /// <summary>
        /// Garantiza la plantilla de fábrica de un documento: si el usuario nunca la
        /// tuvo, la inserta; si sigue marcada como del sistema pero su versión de layout
        /// es anterior a la actual (cambio de layout de fábrica), recrea solo el binario.
        /// Nunca toca las plantillas que el usuario creó ni su activación.
        /// </summary>
        private static void SeedOActualizarPlantillaSistema(SqlConnection connection,
            string nombre, string tipoDocumento, byte[] layout, int versionActual)
        {
            // These defaults describe the case of no system row. That case leads to the insert
            // path below.
            int idExistente = 0;
            int versionInstalada = 0;
            bool yaExisteSistema = false;

            // If duplicate system rows exist for a type, ORDER BY id makes the oldest one the row
            // that gets upgraded.
            using (var buscar = new SqlCommand(@"
SELECT TOP 1 id, version_layout
FROM plantillas_impresion
WHERE tipo_documento = @tipo AND id_caja IS NULL AND es_sistema = 1
ORDER BY id", connection))
            {
                buscar.Parameters.AddWithValue("@tipo", tipoDocumento);
                using (var reader = buscar.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        yaExisteSistema = true;
                        idExistente = Convert.ToInt32(reader["id"]);
                        // A NULL version counts as 0, so any positive version constant triggers an
                        // upgrade.
                        versionInstalada = reader["version_layout"] == DBNull.Value
                            ? 0
                            : Convert.ToInt32(reader["version_layout"]);
                    }
                }
            }

            if (yaExisteSistema)
            {
                // Only a strictly older version is rewritten. The UPDATE sets just the layout and
                // version, so name, activo and id_caja keep their values.
                if (versionInstalada < versionActual)
                {
                    using var upd = new SqlCommand(@"
UPDATE plantillas_impresion
SET plantilla_layout = @layout, version_layout = @ver
WHERE id = @id", connection);
                    // Size -1 declares VARBINARY(MAX), so the parameter is not capped at a size
                    // inferred from the array.
                    upd.Parameters.Add("@layout", SqlDbType.VarBinary, -1).Value = layout;
                    upd.Parameters.AddWithValue("@ver", versionActual);
                    upd.Parameters.AddWithValue("@id", idExistente);
                    upd.ExecuteNonQuery();
                }
                return;
            }

            // No hay marca de sistema: solo se siembra si el cliente no tiene otra
            // plantilla global para ese documento (caso de bases pre-existentes).
            int existentesPostramo;
            // This counts every global row of the type. Because no system row was found, any match
            // is a user's global template. Example: a database holding a global FACTURA row under
            // a name the backfill did not list gets no factory row.
            using (var cuenta = new SqlCommand(@"
SELECT COUNT(1) FROM plantillas_impresion
WHERE tipo_documento = @tipo AND id_caja IS NULL", connection))
            {
                cuenta.Parameters.AddWithValue("@tipo", tipoDocumento);
                existentesPostramo = Convert.ToInt32(cuenta.ExecuteScalar());
            }
            if (existentesPostramo > 0)
                return;

            // id_caja is omitted, so the seeded row is global (NULL). It is also active, marked as
            // a system row and tagged with the current version.
            using var insert = new SqlCommand(@"
INSERT INTO plantillas_impresion (nombre, tipo_documento, plantilla_layout, activo, es_sistema, version_layout)
VALUES (@nombre, @tipo, @layout, 1, 1, @ver);", connection);
            insert.Parameters.AddWithValue("@nombre", nombre);
            insert.Parameters.AddWithValue("@tipo", tipoDocumento);
            insert.Parameters.Add("@layout", SqlDbType.VarBinary, -1).Value = layout;
            insert.Parameters.AddWithValue("@ver", versionActual);
            insert.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns this register's rows plus global rows, without layouts. Own rows come first,
        /// then active ones, then newest by id. With IdCaja null, ISNULL maps both sides to 0, so
        /// global rows count as own.
        /// </summary>
        public DataTable ObtenerPlantillas(string tipoDocumento, bool todasLasCajas = false)
        {
            EnsureSchemaAndSeed();
            const string sql = @"
SELECT id, id_caja, nombre, tipo_documento, activo, fecha_creacion
FROM plantillas_impresion
WHERE tipo_documento = @tipo" + "\n  AND (ISNULL(id_caja, 0) = ISNULL(@idCaja, 0) OR id_caja IS NULL)" + @"
ORDER BY CASE WHEN ISNULL(id_caja, 0) = ISNULL(@idCaja, 0) THEN 0 ELSE 1 END,
         activo DESC, id DESC";
            // Si se pide "todas las cajas" se mantiene el filtrado por tipo de documento,
            // pero se devuelven plantillas de cualquier caja.
            string queryText = todasLasCajas
                ? sql.Replace("\n  AND (ISNULL(id_caja, 0) = ISNULL(@idCaja, 0) OR id_caja IS NULL)", string.Empty)
                : sql;

            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand(queryText, connection);
            command.Parameters.AddWithValue("@tipo", tipoDocumento);
            command.Parameters.AddWithValue("@idCaja", Program.IdCaja.HasValue ? (object)Program.IdCaja.Value : DBNull.Value);
            var table = new DataTable();
            using var adapter = new SqlDataAdapter(command);
            // Fill opens and closes the connection itself, which is why no Open call appears here.
            adapter.Fill(table);
            return table;
        }

        /// <summary>
        /// Looks up a row by id alone, with no check on type, register or activo. A missing id or a
        /// NULL column returns null despite the non-nullable return type.
        /// </summary>
        public byte[] ObtenerLayoutPorId(int id)
        {
            EnsureSchemaAndSeed();
            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand("SELECT plantilla_layout FROM plantillas_impresion WHERE id = @id", connection);
            command.Parameters.AddWithValue("@id", id);
            connection.Open();
            object? value = command.ExecuteScalar();
            return value == null || value == DBNull.Value ? null! : (byte[])value;
        }

        /// <summary>
        /// Guarda una plantilla. Si el id coincide con una existente de la MISMA caja la
        /// actualiza; en cualquier otro caso inserta una nueva asociada a la caja indicada.
        /// De este modo, editar una plantilla global con idCaja=N  crea una copia propia
        /// para la caja N, y editar una plantilla de la caja M crea su copia para M.
        /// </summary>
        public int GuardarPlantilla(int? id, string nombre, string tipoDocumento, byte[] layout, bool activa, int? idCaja)
        {
            EnsureSchemaAndSeed();
            using var connection = new SqlConnection(_connectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            try
            {
                // A null idCaja is stored as DBNull, which makes the saved template global.
                object idCajaParam = idCaja.HasValue ? (object)idCaja.Value : DBNull.Value;

                bool mismaCaja = false;
                // A missing id, or one of zero or below, means a new template. An id that no
                // longer exists leaves mismaCaja false, so the template is inserted. Two nulls
                // compare equal in int? ==, so a global row saved as global counts as the same
                // scope.
                if (id.HasValue && id.Value > 0)
                {
                    using var check = new SqlCommand("SELECT id_caja FROM plantillas_impresion WHERE id = @id", connection, transaction);
                    check.Parameters.AddWithValue("@id", id.Value);
                    object? origen = check.ExecuteScalar();
                    if (origen != null)
                    {
                        int? origenCaja = origen == DBNull.Value ? null : Convert.ToInt32(origen);
                        mismaCaja = origenCaja == idCaja;
                    }
                }

                // Activating a template first deactivates every row of the same type in the same
                // scope, including system rows and the row about to be updated. The update or
                // insert then sets activo again. Cheques skip this step, so several cheque
                // templates can be active at once.
                if (activa && !EsTipo(tipoDocumento, TipoDocumentoCheque))
                {
                    using var deactivate = new SqlCommand(@"
UPDATE plantillas_impresion
SET activo = 0
WHERE tipo_documento = @tipo
  AND ISNULL(id_caja, 0) = ISNULL(@idCaja, 0)", connection, transaction);
                    deactivate.Parameters.AddWithValue("@tipo", tipoDocumento);
                    deactivate.Parameters.AddWithValue("@idCaja", idCajaParam);
                    deactivate.ExecuteNonQuery();
                }

                // Únicamente una plantilla de ESTA caja se actualiza in situ; el resto se
                // crea nuevo para no sobrescribir plantillas de otras cajas o globales.
                if (mismaCaja)
                {
                    // The update also clears es_sistema, so seeding never overwrites a user-edited
                    // row. Example: editing the global FacturaCFDI with idCaja null updates it in
                    // place. The next seed then finds no system row, counts one global row and
                    // inserts nothing.
                    using var update = new SqlCommand(@"
UPDATE plantillas_impresion
SET nombre = @nombre,
    tipo_documento = @tipo,
    plantilla_layout = @layout,
    activo = @activo,
    es_sistema = 0
WHERE id = @id;
SELECT @id;", connection, transaction);
                    update.Parameters.AddWithValue("@id", id!.Value);
                    update.Parameters.AddWithValue("@nombre", nombre);
                    update.Parameters.AddWithValue("@tipo", tipoDocumento);
                    update.Parameters.Add("@layout", SqlDbType.VarBinary, -1).Value = layout;
                    update.Parameters.AddWithValue("@activo", activa);
                    int updatedId = Convert.ToInt32(update.ExecuteScalar());
                    transaction.Commit();
                    return updatedId;
                }

                // es_sistema and version_layout are left to their column defaults of 0, so a saved
                // copy is never treated as a factory row. SCOPE_IDENTITY returns the id generated
                // by this INSERT.
                using var insert = new SqlCommand(@"
INSERT INTO plantillas_impresion (id_caja, nombre, tipo_documento, plantilla_layout, activo)
VALUES (@idCaja, @nombre, @tipo, @layout, @activo);
SELECT CAST(SCOPE_IDENTITY() AS INT);", connection, transaction);
                insert.Parameters.AddWithValue("@idCaja", idCajaParam);
                insert.Parameters.AddWithValue("@nombre", nombre);
                insert.Parameters.AddWithValue("@tipo", tipoDocumento);
                insert.Parameters.Add("@layout", SqlDbType.VarBinary, -1).Value = layout;
                insert.Parameters.AddWithValue("@activo", activa);
                int newId = Convert.ToInt32(insert.ExecuteScalar());
                transaction.Commit();
                return newId;
            }
            catch
            {
                // The rollback also undoes the deactivation step, so a failed save leaves the
                // previous active template in place.
                transaction.Rollback();
                throw;
            }
        }

        public XtraReport CrearReporteNotaVenta()
        {
            // Se prefiere la plantilla activa de Nota de Venta; cuando no existe,
            // queda el layout incluido en la aplicación.
            EnsureSchemaAndSeed();
            // The built-in report supplies bindings and parameters. CargarLayoutActivo replaces
            // its layout only when a non-empty active row exists, and otherwise leaves the
            // built-in layout.
            XtraReport report = new TicketVenta();
            CargarLayoutActivo(report, TipoDocumentoNotaVenta);
            return report;
        }

        public XtraReport CrearReporteFacturaCFDI()
        {
            EnsureSchemaAndSeed();
            XtraReport report = new FacturaCFDIReport();
            CargarLayoutActivo(report, TipoDocumentoFactura);
            return report;
        }

        public XtraReport CrearReporteCotizacion()
        {
            EnsureSchemaAndSeed();
            XtraReport report = new CotizacionReport();
            CargarLayoutActivo(report, TipoDocumentoCotizacion);
            return report;
        }

        public XtraReport CrearReporteCotizacionPropuesta()
        {
            EnsureSchemaAndSeed();
            XtraReport report = new CotizacionPropuestaReport();
            CargarLayoutActivo(report, TipoDocumentoCotizacionPropuesta);
            return report;
        }

        public XtraReport CrearReportePedido()
        {
            EnsureSchemaAndSeed();
            XtraReport report = new TicketVenta();
            // The PEDIDO layout is used only when TieneLayoutPropio finds an active non-system
            // PEDIDO row in any register. Otherwise the order prints with the active sales-ticket
            // layout.
            CargarLayoutActivo(report, TieneLayoutPropio(TipoDocumentoPedido) ? TipoDocumentoPedido : TipoDocumentoNotaVenta);
            return report;
        }

        /// <summary>Indica si existe una plantilla PROPIA del cliente (no de sistema) para un tipo de documento, independiente de la caja.</summary>
        private bool TieneLayoutPropio(string tipoDocumento)
        {
            try
            {
                // The connection comes from SqlConnectionFactory, not _connectionString. The query
                // returns 0 when the table does not exist yet. A NULL activo counts as active, and
                // the register is not checked.
                using var connection = IxriZo.Helpers.SqlConnectionFactory.OpenNew("TieneLayoutPropio", @"C:\ixrizo-inst\IxriZo\Impresion\PlantillaImpresionService.cs");
                using var command = new SqlCommand(@"
IF OBJECT_ID('dbo.plantillas_impresion','U') IS NULL SELECT 0
ELSE SELECT COUNT(*) FROM dbo.plantillas_impresion
      WHERE tipo_documento = @t AND ISNULL(es_sistema, 0) = 0 AND ISNULL(activo, 1) = 1", connection);
                command.Parameters.AddWithValue("@t", tipoDocumento);
                // The query always returns a count, so the ?? 0 only covers a null from
                // ExecuteScalar.
                return Convert.ToInt32(command.ExecuteScalar() ?? 0) > 0;
            }
            catch
            {
                return false; // ante cualquier duda (BD, esquema) se mantiene el comportamiento de siempre
            }
        }

        public XtraReport CrearReporteComplementoPago()
        {
            EnsureSchemaAndSeed();
            XtraReport report = new ComplementoPagoCFDIReport();
            CargarLayoutActivo(report, TipoDocumentoComplementoPago);
            return report;
        }

        public XtraReport CrearReporteMovimientoAlmacen()
        {
            EnsureSchemaAndSeed();
            XtraReport report = new MovimientoAlmacenReport();
            CargarLayoutActivo(report, TipoDocumentoMovimientoAlmacen);
            return report;
        }

        /// <summary>
        /// Uses the register of Program.IdCaja as it stands at the time of the call.
        /// </summary>
        public int RestaurarPorDefecto(string tipoDocumento)
        {
            return RestaurarPorDefecto(tipoDocumento, Program.IdCaja);
        }

        /// <summary>
        /// Does not run EnsureSchemaAndSeed. That is why it checks for the es_sistema column itself
        /// before building the filter.
        /// </summary>
        public int RestaurarPorDefecto(string tipoDocumento, int? idCaja)
        {
            using var connection = new SqlConnection(_connectionString);
            connection.Open();

            // Compatibilidad: si la columna es_sistema aún no existe en esta base,
            // se desactivan todas las plantillas activas del tipo.
            bool hayMarcaSistema;
            using (var check = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.plantillas_impresion','es_sistema') IS NULL THEN 0 ELSE 1 END", connection))
                hayMarcaSistema = Convert.ToInt32(check.ExecuteScalar() ?? 0) == 1;

            // Solo se desactivan plantillas PERSONALIZADAS; las plantillas de sistema
            // (es_sistema=1) no se tocan y siguen activas.
            string condicionSistema = hayMarcaSistema ? " AND ISNULL(es_sistema, 0) = 0" : "";
            // Returns the number of rows deactivated. With a null idCaja, "id_caja = @idCaja"
            // never matches, so only global rows are affected. A system row deactivated earlier by
            // GuardarPlantilla stays inactive. With no active row left, CargarLayoutActivo keeps
            // the built-in layout.
            using var command = new SqlCommand(@"
UPDATE plantillas_impresion SET activo = 0
WHERE tipo_documento = @tipo
  AND ISNULL(activo, 0) = 1
  AND (id_caja = @idCaja OR id_caja IS NULL)" + condicionSistema, connection);
            command.Parameters.AddWithValue("@tipo", tipoDocumento);
            command.Parameters.AddWithValue("@idCaja", idCaja.HasValue ? (object)idCaja.Value : DBNull.Value);
            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// Counts any in-scope row with a non-empty layout, whatever its activo or es_sistema
        /// value. Seeded system rows therefore also make this true. Any error, such as a missing
        /// table, yields false.
        /// </summary>
        public bool HayLayoutPersonalizado(string tipoDocumento)
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                using var command = new SqlCommand(@"
SELECT COUNT(*)
FROM plantillas_impresion
WHERE tipo_documento = @tipo
  AND (ISNULL(id_caja, 0) = ISNULL(@idCaja, 0) OR id_caja IS NULL)
  AND plantilla_layout IS NOT NULL
  AND DATALENGTH(plantilla_layout) > 0", connection);
                command.Parameters.AddWithValue("@tipo", tipoDocumento);
                command.Parameters.AddWithValue("@idCaja", Program.IdCaja.HasValue ? (object)Program.IdCaja.Value : DBNull.Value);
                connection.Open();
                return Convert.ToInt32(command.ExecuteScalar() ?? 0) > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Loads the single best row: own register first, then active, then highest id. Returns
        /// true when a stored layout was applied and false when the built-in layout remains. Both
        /// paths finish by applying the configurable parts and ParametrosSinSombra.
        /// </summary>
        private bool CargarLayoutActivo(XtraReport report, string tipoDocumento)
        {
            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand(@"
SELECT TOP 1 plantilla_layout
FROM plantillas_impresion
WHERE tipo_documento = @tipo
  AND ISNULL(activo, 1) = 1
  AND (ISNULL(id_caja, 0) = ISNULL(@idCaja, 0) OR id_caja IS NULL)
ORDER BY CASE WHEN ISNULL(id_caja, 0) = ISNULL(@idCaja, 0) THEN 0 ELSE 1 END,
         activo DESC, id DESC", connection);
            command.Parameters.AddWithValue("@tipo", tipoDocumento);
            command.Parameters.AddWithValue("@idCaja", Program.IdCaja.HasValue ? (object)Program.IdCaja.Value : DBNull.Value);

            connection.Open();
            object? value = command.ExecuteScalar();
            byte[]? layout = value == null || value == DBNull.Value ? null : (byte[])value;
            // An empty binary is treated the same as a missing row.
            if (layout != null && layout.Length > 0)
            {
                try
                {
                    using var stream = new MemoryStream(layout);
                    report.LoadLayoutFromXml(stream, false);
                }
                catch (Exception ex) when (EsErrorDeDeserializacionNoSegura(ex))
                {
                    // Una plantilla PERSONALIZADA ajena no debe tumbar la impresión: se repite
                    // la carga tras quitar sus datos enlazados.
                    byte[]? seguro = SanitizarLayout(layout);
                    // When sanitizing fails or yields nothing, "throw;" rethrows the original
                    // unsafe-deserialization error with its stack. The report factories do not
                    // catch it.
                    if (seguro == null || seguro.Length == 0)
                        throw;
                    using var streamSeguro = new MemoryStream(seguro);
                    report.LoadLayoutFromXml(streamSeguro, false);
                }

                AplicarConfigurables(report);
                ParametrosSinSombra.Aplicar(report);
                return true;
            }

            AplicarConfigurables(report);
            ParametrosSinSombra.Aplicar(report);
            return false;
        }

        /// <summary>
        /// Aplica los elementos configurables tras cargar el layout: la configuración del
        /// ticket de venta y, en los documentos cuya firma controla la plantilla, la firma.
        /// Se aplica aunque la plantilla tenga layout propio.
        /// </summary>
        private static void AplicarConfigurables(XtraReport report)
        {
            // Runs after any layout load, so ticket settings and signatures are applied even on
            // top of a user layout.
            if (report is TicketVenta ticket)
                ticket.AplicarConfiguracionTicket();

            if (LlevaFirmaDePlantilla(report))
                FirmaReporte.Asegurar(report);
        }

        /// <summary>Documentos cuya firma la controla la plantilla activa, con mínimo garantizado.</summary>
        internal static bool LlevaFirmaDePlantilla(XtraReport report)
            => report is ComplementoPagoCFDIReport
                || report is MovimientoAlmacenReport
                || report is CotizacionReport
                || report is CotizacionPropuestaReport
                || (report is DocumentoEditableReport && report is not ChequeReport);

        /// <summary>
        /// Captura los Parameters que declara una maqueta (nombre, tipo y valor de fábrica).
        /// </summary>
        internal static List<ParametroDeMaqueta> ParametrosDeLaMaqueta(XtraReport maqueta)
        {
            return maqueta.Parameters.Cast<DevExpress.XtraReports.Parameters.Parameter>()
                .Select(p => new ParametroDeMaqueta(p.Name, p.Type, p.Value))
                .ToList();
        }

        /// <summary>
        /// Agrega a la plantilla los Parameters de la maqueta que no existan ya en la
        /// plantilla del cliente (comparación por nombre). No se reemplazan los existentes.
        /// Devuelve cuántos se agregaron.
        /// </summary>
        internal static int CompletarParametrosFaltantes(XtraReport plantilla, IEnumerable<ParametroDeMaqueta> deLaMaqueta)
        {
            int agregados = 0;
            foreach (var p in deLaMaqueta)
            {
                // Names are matched case-insensitively, and added parameters are hidden. If the
                // input holds two entries named "Folio", the first is added and the second is then
                // found and skipped, so the result is 1.
                bool yaExiste = plantilla.Parameters.Cast<DevExpress.XtraReports.Parameters.Parameter>()
                    .Any(x => string.Equals(x.Name, p.Nombre, StringComparison.OrdinalIgnoreCase));
                if (yaExiste)
                    continue;

                plantilla.Parameters.Add(new DevExpress.XtraReports.Parameters.Parameter
                {
                    Name = p.Nombre,
                    Type = p.Tipo,
                    Value = p.Valor,
                    Visible = false
                });
                agregados++;
            }
            return agregados;
        }

        /// <summary>
        /// Detecta el error que lanza LoadLayoutFromXml cuando el layout guardado en BD
        /// contiene tipos bloqueados por la deserialización segura de DevExpress.
        /// </summary>
        private static bool EsErrorDeDeserializacionNoSegura(Exception ex)
        {
            // Detection relies on message text only. A message worded differently makes the filter
            // false, and the exception then propagates unchanged from the load.
            string msg = ex.Message ?? string.Empty;
            return msg.Contains("considered unsafe", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("not deserialized due to security reasons", StringComparison.OrdinalIgnoreCase)
                || (msg.Contains("deserialization", StringComparison.OrdinalIgnoreCase)
                    && msg.Contains("security", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Elimina del XML los bloques ComponentStorage, ObjectStorage, DataSources y
        /// DataSource, y los atributos de origen de datos. El reporte queda sin datos
        /// enlazados desde el layout. Devuelve null si el XML no se puede procesar.
        /// </summary>
        private static byte[]? SanitizarLayout(byte[] layout)
        {
            try
            {
                // The layout bytes are decoded as UTF-8 text, and whitespace is preserved so the
                // rest of the XML is kept as it was.
                XDocument documento = XDocument.Parse(System.Text.Encoding.UTF8.GetString(layout), LoadOptions.PreserveWhitespace);
                // Matches are collected with ToList before removal. Removing nodes while
                // enumerating Descendants would disturb the iteration.
                var raw = documento.Descendants()
                    .Where(e => e.Name.LocalName.Equals("ComponentStorage", StringComparison.OrdinalIgnoreCase)
                             || e.Name.LocalName.Equals("ObjectStorage", StringComparison.OrdinalIgnoreCase)
                             || e.Name.LocalName.Equals("DataSources", StringComparison.OrdinalIgnoreCase)
                             || e.Name.LocalName.Equals("DataSource", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                foreach (XElement r in raw)
                    r.Remove();

                // The collection runs after the element removal, so only attributes on the
                // remaining elements are gathered and removed.
                var atributosRaw = documento.Descendants()
                    .Attributes()
                    .Where(a => a.Name.LocalName.Equals("DataSource", StringComparison.OrdinalIgnoreCase)
                             || a.Name.LocalName.Equals("DataAdapter", StringComparison.OrdinalIgnoreCase)
                             || a.Name.LocalName.Equals("DataMember", StringComparison.OrdinalIgnoreCase)
                             || a.Name.LocalName.Equals("DataSourceSchema", StringComparison.OrdinalIgnoreCase)
                             || a.Name.LocalName.Equals("SerializableDataSource", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                foreach (XAttribute atributo in atributosRaw)
                    atributo.Remove();

                using var memoria = new MemoryStream();
                // DisableFormatting keeps the preserved whitespace instead of re-indenting the
                // document.
                documento.Save(memoria, SaveOptions.DisableFormatting);
                return memoria.ToArray();
            }
            catch
            {
                // Any parse or save error returns null, and the caller then rethrows the original
                // load error.
                return null;
            }
        }

        /// <summary>
        /// Each of these serializes a fresh default instance of its report class to XML. The bytes
        /// become the factory layout stored by the seed.
        /// </summary>
        public static byte[] GenerarLayoutInicialNotaVenta()
        {
            using var report = new TicketVenta();
            using var stream = new MemoryStream();
            report.SaveLayoutToXml(stream);
            return stream.ToArray();
        }

        public static byte[] GenerarLayoutInicialFacturaCFDI()
        {
            using var report = new FacturaCFDIReport();
            using var stream = new MemoryStream();
            report.SaveLayoutToXml(stream);
            return stream.ToArray();
        }

        public static byte[] GenerarLayoutInicialCotizacion()
        {
            using var report = new CotizacionReport();
            using var stream = new MemoryStream();
            report.SaveLayoutToXml(stream);
            return stream.ToArray();
        }

        public static byte[] GenerarLayoutInicialCotizacionPropuesta()
        {
            using var report = new CotizacionPropuestaReport();
            using var stream = new MemoryStream();
            report.SaveLayoutToXml(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// Uses TicketVenta, so the initial Pedido layout is the same as the sales-ticket one.
        /// </summary>
        public static byte[] GenerarLayoutInicialPedido()
        {
            using var report = new TicketVenta();
            using var stream = new MemoryStream();
            report.SaveLayoutToXml(stream);
            return stream.ToArray();
        }

        public static byte[] GenerarLayoutInicialComplementoPago()
        {
            using var report = new ComplementoPagoCFDIReport();
            using var stream = new MemoryStream();
            report.SaveLayoutToXml(stream);
            return stream.ToArray();
        }

        public static byte[] GenerarLayoutInicialMovimientoAlmacen()
        {
            using var report = new MovimientoAlmacenReport();
            using var stream = new MemoryStream();
            report.SaveLayoutToXml(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// These reports take their print format from configuration when constructed. The format in
        /// effect at that moment is what gets serialized into the seed.
        /// </summary>
        public static byte[] GenerarLayoutInicialPagare()
            => Serializar(new PagareReport(PagarePrintService.FormatoDelPagare()));

        public static byte[] GenerarLayoutInicialMovimientoCaja()
            => Serializar(new MovimientoCajaReport(FormatoImpresion.Para("FORMATO_IMPRESION_MOV_CAJA")));

        public static byte[] GenerarLayoutInicialTraspasoCaja()
            => Serializar(new TraspasoCajaReport(FormatoImpresion.Para("FORMATO_IMPRESION_TRASPASO_CAJA")));

        public static byte[] GenerarLayoutInicialReciboPago()
            => Serializar(new ReciboPagoReport(ReciboPagoPrintService.FormatoDelRecibo(IxriZo.Core.Cobranza.ParteRecibo.Cliente)));

        public static byte[] GenerarLayoutInicialCheque()
            => Serializar(new ChequeReport());

        /// <summary>
        /// Disposes the report it is given, so callers pass a fresh instance and must not use it
        /// afterwards.
        /// </summary>
        private static byte[] Serializar(XtraReport report)
        {
            using (report)
            {
                using var stream = new MemoryStream();
                report.SaveLayoutToXml(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Maps a document type to its built-in report class through case-insensitive comparisons.
        /// </summary>
        public static XtraReport CrearReporteBase(string tipoDocumento)
        {
            if (EsTipo(tipoDocumento, TipoDocumentoCotizacion)) return new CotizacionReport();
            if (EsTipo(tipoDocumento, TipoDocumentoCotizacionPropuesta)) return new CotizacionPropuestaReport();
            if (EsTipo(tipoDocumento, TipoDocumentoFactura)) return new FacturaCFDIReport();
            if (EsTipo(tipoDocumento, TipoDocumentoComplementoPago)) return new ComplementoPagoCFDIReport();
            if (EsTipo(tipoDocumento, TipoDocumentoMovimientoAlmacen)) return new MovimientoAlmacenReport();
            if (EsTipo(tipoDocumento, TipoDocumentoPagare)) return new PagareReport(PagarePrintService.FormatoDelPagare());
            if (EsTipo(tipoDocumento, TipoDocumentoMovimientoCaja)) return new MovimientoCajaReport(FormatoImpresion.Para("FORMATO_IMPRESION_MOV_CAJA"));
            if (EsTipo(tipoDocumento, TipoDocumentoTraspasoCaja)) return new TraspasoCajaReport(FormatoImpresion.Para("FORMATO_IMPRESION_TRASPASO_CAJA"));
            if (EsTipo(tipoDocumento, TipoDocumentoReciboPago)) return new ReciboPagoReport(ReciboPagoPrintService.FormatoDelRecibo(IxriZo.Core.Cobranza.ParteRecibo.Cliente));
            if (EsTipo(tipoDocumento, TipoDocumentoCheque)) return new ChequeReport();
            // Any type not listed above falls back to TicketVenta. This covers NOTA_VENTA, PEDIDO
            // and unknown keys.
            return new TicketVenta();
        }

        /// <summary>
        /// Formato de página con el que se crea la plantilla de fábrica de cada documento.
        /// El ticket de venta y el pedido usan el mismo (su layout es compartido);
        /// null en los documentos de hoja fiscal, que nunca se vuelven térmicos.
        /// </summary>
        public static FormatoImpresion FormatoDelDocumento(string tipoDocumento)
        {
            if (EsTipo(tipoDocumento, TipoDocumentoNotaVenta) || EsTipo(tipoDocumento, TipoDocumentoPedido))
                return FormatoImpresion.Para("FORMATO_IMPRESION_TICKET_VENTA");
            if (EsTipo(tipoDocumento, TipoDocumentoMovimientoAlmacen)) return FormatoImpresion.Para("FORMATO_IMPRESION_MOV_INVENTARIO");
            if (EsTipo(tipoDocumento, TipoDocumentoMovimientoCaja)) return FormatoImpresion.Para("FORMATO_IMPRESION_MOV_CAJA");
            if (EsTipo(tipoDocumento, TipoDocumentoTraspasoCaja)) return FormatoImpresion.Para("FORMATO_IMPRESION_TRASPASO_CAJA");
            if (EsTipo(tipoDocumento, TipoDocumentoPagare)) return PagarePrintService.FormatoDelPagare();
            if (EsTipo(tipoDocumento, TipoDocumentoReciboPago)) return ReciboPagoPrintService.FormatoDelRecibo(IxriZo.Core.Cobranza.ParteRecibo.Cliente);

            if (EsTipo(tipoDocumento, TipoDocumentoFactura))
            {
                var formato = FacturaPrintService.FormatoDeLaFactura();
                return formato.EsTermico ? null : formato; // carta/A4 se mantienen
            }

            if (EsTipo(tipoDocumento, TipoDocumentoCotizacion))
            {
                var formato = CotizacionPrintService.FormatoDeLaCotizacion();
                return formato.EsTermico ? null : formato; // carta/A4 se mantienen
            }

            return null;
        }

        /// <summary>
        /// Serializa el layout de fábrica de un documento con su formato vigente aplicado.
        /// </summary>
        public static byte[] GenerarLayoutPredeterminado(string tipoDocumento)
        {
            var report = CrearReporteBase(tipoDocumento);
            using (report)
            {
                TicketVenta.AplicarFormatoPagina(report, FormatoDelDocumento(tipoDocumento));
                using var stream = new MemoryStream();
                report.SaveLayoutToXml(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Ordinal comparison that ignores case. Two nulls compare as equal.
        /// </summary>
        private static bool EsTipo(string valor, string tipo)
        {
            return string.Equals(valor, tipo, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Instancia la plantilla PERSONALIZADA del cliente para un tipo de documento (la
        /// activa de esta caja o, en su defecto, la global), tomando como soporte la maqueta
        /// de fábrica del tipo. Si no hay plantilla personalizada, devuelve null y la
        /// impresión sigue con la maqueta de fábrica.
        /// Nunca propaga excepciones: ante cualquier fallo devuelve null.
        /// </summary>
        public XtraReport CrearReportePersonalizado(string tipoDocumento, Func<XtraReport> maquetaBase)
        {
            try
            {
                EnsureSchemaAndSeed();
                if (!HayPlantillaPersonalizada(tipoDocumento))
                    return null;

                var reporte = maquetaBase();
                CargarLayoutActivo(reporte, tipoDocumento);
                BlindarCamposDeFecha(reporte);
                return reporte;
            }
            catch (Exception ex)
            {
                // Every failure, including database errors raised by HayPlantillaPersonalizada, is
                // logged and turned into null, so the caller prints with the factory layout.
                IxriZo.Helpers.AppLogger.Error("[PlantillaImpresionService] no se pudo cargar la plantilla personalizada de " + tipoDocumento + "; se usará la maqueta de fábrica.", ex);
                return null;
            }
        }

        /// <summary>
        /// Imprime con una plantilla CONCRETA elegida por el cajero (varias por tipo),
        /// siempre que esté activa. Comparte la maqueta de fábrica como soporte de bindings
        /// y Parameters.
        /// </summary>
        public XtraReport CrearReporteDePlantilla(int idPlantilla, string tipoDocumento, Func<XtraReport> maquetaBase)
        {
            try
            {
                // The row must match both the id and the type and be active, with a NULL activo
                // counting as active. The register is not checked, so a template from any register
                // can be chosen.
                EnsureSchemaAndSeed();

                byte[] layout;
                using (var connection = new SqlConnection(_connectionString))
                using (var command = new SqlCommand(@"
SELECT plantilla_layout FROM plantillas_impresion
 WHERE id = @id AND tipo_documento = @tipo AND ISNULL(activo, 1) = 1", connection))
                {
                    command.Parameters.AddWithValue("@id", idPlantilla);
                    command.Parameters.AddWithValue("@tipo", tipoDocumento);
                    connection.Open();
                    object v = command.ExecuteScalar();
                    layout = v == null || v == DBNull.Value ? null : (byte[])v;
                }
                // A missing, inactive or empty row returns null without building the report.
                if (layout == null || layout.Length == 0)
                    return null;

                var report = maquetaBase();
                try
                {
                    using var stream = new MemoryStream(layout);
                    // Uses the same unsafe-content retry as CargarLayoutActivo. Here a failed
                    // sanitize is caught by the outer handler and turned into null.
                    report.LoadLayoutFromXml(stream, false);
                }
                catch (Exception ex) when (EsErrorDeDeserializacionNoSegura(ex))
                {
                    // Plantilla ajena: se reintenta sin los datos enlazados.
                    byte[]? seguro = SanitizarLayout(layout);
                    if (seguro == null || seguro.Length == 0)
                        throw;
                    using var streamSeguro = new MemoryStream(seguro);
                    report.LoadLayoutFromXml(streamSeguro, false);
                }

                // The steps run in the same order as in CargarLayoutActivo, with the date-label
                // adjustment added last.
                AplicarConfigurables(report);
                ParametrosSinSombra.Aplicar(report);
                BlindarCamposDeFecha(report);
                return report;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Error($"[PlantillaImpresionService] no se pudo cargar la plantilla #{idPlantilla} de {tipoDocumento}; " +
                    "se usará la maqueta de fábrica.", ex);
                return null;
            }
        }

        // Las etiquetas que muestran fecha, hora o vigencia reducen su letra hasta caber
        // en su caja, en lugar de recortarse.
        private static readonly string[] PrefijosParametroFecha = { "?FECHA", "?HORA", "?VIGENCIA" };

        /// <summary>
        /// Sets ShrinkOnly on each label whose expression bindings reference a date, time or
        /// validity parameter. Any error is logged at debug level and ignored.
        /// </summary>
        private static void BlindarCamposDeFecha(XtraReport report)
        {
            try
            {
                foreach (XRLabel etiqueta in EtiquetasDe(report))
                {
                    if (PintaUnaFecha(etiqueta))
                        etiqueta.TextFitMode = TextFitMode.ShrinkOnly;
                }
            }
            catch (Exception ex)
            {
                // El reacomodo es cosmético: nunca debe tumbar la impresión.
                IxriZo.Helpers.AppLogger.Debug("[PlantillaImpresionService.BlindarCamposDeFecha] " + ex.Message);
            }
        }

        private static bool PintaUnaFecha(XRLabel etiqueta)
        {
            // Only expression bindings are examined. A label showing a date through static text or
            // some other mechanism is not detected.
            foreach (ExpressionBinding binding in etiqueta.ExpressionBindings)
            {
                string expresion = (binding.Expression ?? string.Empty).ToUpperInvariant();
                foreach (string prefijo in PrefijosParametroFecha)
                {
                    if (expresion.Contains(prefijo, StringComparison.Ordinal))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks the control tree depth-first, starting at the report, whose direct children are
        /// its bands. A label is yielded before any labels nested inside it.
        /// </summary>
        private static IEnumerable<XRLabel> EtiquetasDe(XRControl contenedor)
        {
            foreach (XRControl hijo in contenedor.Controls)
            {
                if (hijo is XRLabel etiqueta)
                    yield return etiqueta;

                foreach (XRLabel anidada in EtiquetasDe(hijo))
                    yield return anidada;
            }
        }

        /// <summary>Parámetro de fábrica que la maqueta declara y que hay que conservar.</summary>
        internal readonly record struct ParametroDeMaqueta(string Nombre, Type Tipo, object Valor);

        /// <summary>
        /// Returns false when the es_sistema column is missing, because without it factory rows
        /// cannot be told apart. Here a NULL activo counts as inactive, unlike the ISNULL(activo,
        /// 1) used when loading. Exceptions are not caught at this level.
        /// </summary>
        public bool HayPlantillaPersonalizada(string tipoDocumento)
        {
            using var connection = new SqlConnection(_connectionString);
            connection.Open();

            bool hayMarcaSistema;
            using (var check = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.plantillas_impresion','es_sistema') IS NULL THEN 0 ELSE 1 END", connection))
                hayMarcaSistema = Convert.ToInt32(check.ExecuteScalar() ?? 0) == 1;
            if (!hayMarcaSistema)
                return false;

            using var command = new SqlCommand(@"
SELECT COUNT(1)
FROM plantillas_impresion
WHERE tipo_documento = @tipo
  AND ISNULL(es_sistema, 0) = 0
  AND ISNULL(activo, 0) = 1
  AND (ISNULL(id_caja, 0) = ISNULL(@idCaja, 0) OR id_caja IS NULL)", connection);
            command.Parameters.AddWithValue("@tipo", tipoDocumento);
            command.Parameters.AddWithValue("@idCaja", Program.IdCaja.HasValue ? (object)Program.IdCaja.Value : DBNull.Value);
            return Convert.ToInt32(command.ExecuteScalar() ?? 0) > 0;
        }
    }
}
