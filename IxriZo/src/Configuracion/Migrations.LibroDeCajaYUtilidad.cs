using System;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Cajas;
using IxriZo.Helpers;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Migraciones de esquema diferidas. Cada una es IDEMPOTENTE (se puede
    /// correr varias veces sin efecto) y se registra en dbo.schema_version
    /// (ver SchemaVersion / DatabaseSetup.VerificarYActualizarBD).
    ///
    /// Convenio: UN numero de version = UNA sola migracion.
    /// </summary>
    internal static partial class Migrations
    {
        /// <summary>
        /// Version 4.32 - Fondo inicial ("Agregar Efectivo al Inicio") del libro de
        /// caja y vinculo Pagos ↔ movimientos_caja para que el espejo no duplique.
        /// </summary>
        internal static void V432_FondoInicialYVinculoDelEspejo(SqlConnection c, SqlTransaction tx)
        {
            // The EsFondoInicial column must be added before the INSERT below refers to it, in the
            // same batch order.
            if (TablaExisteMig(c, tx, "TiposMovimientoCaja"))
            {
                Exec(c, tx, @"
IF COL_LENGTH('dbo.TiposMovimientoCaja','EsFondoInicial') IS NULL
    ALTER TABLE dbo.TiposMovimientoCaja
        ADD EsFondoInicial BIT NOT NULL
            CONSTRAINT DF_TiposMovCaja_FondoInicial DEFAULT (0);");

                // Se agrega despues de los tipos existentes: no se reordena
                // nada, cada local conserva sus Ids.
                var s = TipoMovimientoCaja.FondoInicial;
                // The EsFondoInicial flag, not the name, decides whether the row already exists.
                // Renaming the opening-fund type on a till therefore never adds a second one. The
                // other flags are all 0, so the copy in V433 never matches this type.
                using (var cmd = new SqlCommand(@"
IF NOT EXISTS (SELECT 1 FROM dbo.TiposMovimientoCaja WHERE EsFondoInicial = 1)
    INSERT INTO dbo.TiposMovimientoCaja
        (Nombre, Signo, Orden, EsPagoVenta, EsCambio, EsRetiro, EsIncremento,
         EsDevolucion, EsGasto, EsCobranza, EsFondoInicial, Activo)
    VALUES (@n, @s, @o, 0, 0, 0, 0, 0, 0, 0, 1, 1);", c, tx))
                {
                    cmd.Parameters.AddWithValue("@n", s.Nombre);
                    cmd.Parameters.AddWithValue("@s", s.Signo);
                    cmd.Parameters.AddWithValue("@o", s.Orden);
                    cmd.ExecuteNonQuery();
                }
            }

            // The Pagos link is independent of the cash-book types. When Pagos is missing only the
            // first half runs.
            if (!TablaExisteMig(c, tx, "Pagos")) return;

            // FK logica hacia dbo.movimientos_caja (sin FK fisica).
            // NULL = el cobro que el cajero capturo.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.Pagos','IdMovimientoCaja') IS NULL
    ALTER TABLE dbo.Pagos ADD IdMovimientoCaja INT NULL;");

            // Indice PARCIAL: la FK es nullable (los cobros del cajero van NULL)
            // y dominan la tabla.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Pagos','U') IS NOT NULL
   AND COL_LENGTH('dbo.Pagos','IdMovimientoCaja') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_Pagos_IdMovimientoCaja'
                     AND object_id = OBJECT_ID(N'dbo.Pagos'))
    CREATE NONCLUSTERED INDEX IX_Pagos_IdMovimientoCaja
        ON dbo.Pagos (IdMovimientoCaja)
        WHERE IdMovimientoCaja IS NOT NULL;");
        }

        /// <summary>
        /// Version 4.33 - Copia a dbo.Pagos los retiros, incrementos y devoluciones
        /// de dbo.movimientos_caja que aun no tienen linea ahi, para que el corte
        /// (que lee Pagos) los vea. Solo corre si Pagos.IdVenta ya es nullable.
        /// Los movimientos sin forma de pago no se copian; se cuentan para el log.
        /// </summary>
        internal static void V433_BackfillLibroDeCaja(SqlConnection c, SqlTransaction tx)
        {
            if (!TablaExisteMig(c, tx, "Pagos") ||
                !TablaExisteMig(c, tx, "movimientos_caja") ||
                !TablaExisteMig(c, tx, "TiposMovimientoCaja")) return;

            if (DetectarCol(c, tx, "Pagos", "IdMovimientoCaja") == null ||
                DetectarCol(c, tx, "Pagos", "IdTipoMovimiento") == null ||
                DetectarCol(c, tx, "Pagos", "AperturaId") == null) return;

            // ¿Pagos.IdVenta ya es nullable? (lo leo del catalogo).
            bool idVentaNullable;
            using (var cmd = new SqlCommand(@"
SELECT CAST(CASE WHEN c.is_nullable = 1 THEN 1 ELSE 0 END AS INT)
FROM sys.columns c
WHERE c.object_id = OBJECT_ID(N'dbo.Pagos') AND c.name = N'IdVenta'", c, tx))
            {
                var v = cmd.ExecuteScalar();
                // A missing IdVenta column makes ExecuteScalar return null, which counts as not
                // nullable and stops the migration.
                idVentaNullable = v != null && v != DBNull.Value && Convert.ToInt32(v) == 1;
            }
            // Every copied row gets IdVenta = NULL, so the backfill is skipped entirely while the
            // column is still NOT NULL. It is not recorded as a failure, and a later run can copy
            // once the column allows NULL.
            if (!idVentaNullable) return; // red para un servidor atrasado: sin esto el INSERT revienta

            // Monto en Pagos (nunca se asume Monto).
            var montoPagos = DetectarCol(c, tx, "Pagos", "Monto")
                             ?? DetectarCol(c, tx, "Pagos", "Importe") ?? "Monto";
            var pagosTieneEsCob = DetectarCol(c, tx, "Pagos", "EsCobranza") != null;
            var movTieneEsCob = DetectarCol(c, tx, "movimientos_caja", "es_cobranza") != null;
            var movTieneOrig = DetectarCol(c, tx, "movimientos_caja", "origen_documento") != null;
            var movTieneIdDoc = DetectarCol(c, tx, "movimientos_caja", "id_documento") != null;
            var pagosTieneMot = DetectarCol(c, tx, "Pagos", "Motivo") != null;
            var pagosTieneTienda = DetectarCol(c, tx, "Pagos", "IdTienda") != null;
            var movTieneTienda = DetectarCol(c, tx, "movimientos_caja", "id_tienda") != null;
            var pagosTieneCaja = DetectarCol(c, tx, "Pagos", "IdCaja") != null;
            var movTieneCaja = DetectarCol(c, tx, "movimientos_caja", "id_caja") != null;
            var pagosTieneDoc = DetectarCol(c, tx, "Pagos", "DocumentoOrigenId") != null
                             && DetectarCol(c, tx, "Pagos", "TipoDocumentoOrigen") != null;

            // Clasificador de cobranza, comun al tipo de movimiento y a la
            // columna EsCobranza.
            var cond = movTieneEsCob
                ? "ISNULL(mc.es_cobranza, 0) = 1"
                : (movTieneOrig
                    ? CobranzaCaja.ExprEsCobranza("", "mc.origen_documento", "mc.motivo")
                    : "(1=0)");
            // Tipo desde los FLAGS de TiposMovimientoCaja.
            var selTipo = $@"(
    SELECT TOP 1 t.IdTipoMovimientoCaja
    FROM dbo.TiposMovimientoCaja t
    WHERE ISNULL(t.Activo,1) = 1
      AND ( (t.EsCobranza = 1 AND {cond})
         OR (t.EsCobranza = 0 AND t.EsGasto = 0 AND t.EsDevolucion = 0 AND t.EsIncremento = 1
             AND mc.tipo_movimiento = N'Incremento' AND NOT ({cond}))
         OR (t.EsCobranza = 0 AND t.EsGasto = 0 AND t.EsRetiro = 1
             AND mc.tipo_movimiento = N'Retiro'    AND NOT ({cond}))
         OR (t.EsDevolucion = 1 AND mc.tipo_movimiento = N'Devuelto') )
    ORDER BY t.Orden, t.IdTipoMovimientoCaja)";

            var extraCols = (pagosTieneEsCob ? ", EsCobranza" : "")
                            + (pagosTieneMot ? ", Motivo" : "")
                            + (pagosTieneTienda ? ", IdTienda" : "")
                            + (pagosTieneCaja ? ", IdCaja" : "")
                            + (pagosTieneDoc ? ", DocumentoOrigenId, TipoDocumentoOrigen" : "");
            // Each extra SELECT expression must line up position by position with the column names
            // added in extraCols just above. When Pagos has a column that movimientos_caja lacks,
            // a typed NULL keeps the count and order equal; without it the INSERT would fail on a
            // column count mismatch.
            var extraSel  = (pagosTieneEsCob ? ", CASE WHEN " + cond + " THEN 1 ELSE 0 END" : "")
                            + (pagosTieneMot ? ", LEFT(ISNULL(mc.motivo, N''), 500)" : "")
                            + (pagosTieneTienda ? (movTieneTienda ? ", mc.id_tienda" : ", CAST(NULL AS INT)") : "")
                            + (pagosTieneCaja ? (movTieneCaja ? ", mc.id_caja" : ", CAST(NULL AS INT)") : "")
                            + (pagosTieneDoc ? (movTieneIdDoc && movTieneOrig ? ", mc.id_documento, mc.origen_documento" : ", CAST(NULL AS INT), CAST(NULL AS NVARCHAR(30))") : "");

            // The NOT EXISTS on IdMovimientoCaja is what makes a rerun copy nothing twice: each
            // movement is linked to at most one copied Pagos row. Rows with a NULL id_forma_pago
            // are left out here and are counted only by the query that follows.
            var insert = $@"
INSERT INTO dbo.Pagos
    (IdVenta, IdFormaPago, IdUsuario, [{montoPagos}], Moneda, Referencia, Tipo, Fecha,
     IdTipoMovimiento, AperturaId, IdMovimientoCaja{extraCols})
SELECT NULL, mc.id_forma_pago, mc.usuario_id, mc.monto, N'MXN',
       LEFT(ISNULL(mc.motivo, N''), 100), LEFT(mc.tipo_movimiento, 20), mc.fecha,
       {selTipo}, mc.apertura_id, mc.id{extraSel}
FROM dbo.movimientos_caja mc
WHERE mc.tipo_movimiento IN (N'Retiro', N'Incremento', N'Devuelto')
  AND mc.id_forma_pago IS NOT NULL
  AND NOT EXISTS (SELECT 1 FROM dbo.Pagos p WHERE p.IdMovimientoCaja = mc.id);";

            // 10 minutos: el backfill puede recorrer toda la tabla.
            using (var cmd = new SqlCommand(insert, c, tx) { CommandTimeout = 600 })
            {
                var copiados = cmd.ExecuteNonQuery();

                // Los que NO se copian se cuentan para el LOG.
                int sinForma; decimal montoSinForma;
                using (var cmd2 = new SqlCommand(@"
SELECT COUNT(1), ISNULL(SUM(mc.monto), 0)
FROM dbo.movimientos_caja mc
WHERE mc.tipo_movimiento IN (N'Retiro', N'Incremento', N'Devuelto')
  AND mc.id_forma_pago IS NULL", c, tx) { CommandTimeout = 120 })
                using (var r = cmd2.ExecuteReader())
                {
                    sinForma = 0; montoSinForma = 0;
                    if (r.Read()) { sinForma = r.IsDBNull(0) ? 0 : Convert.ToInt32(r[0]); montoSinForma = r.IsDBNull(1) ? 0 : Convert.ToDecimal(r[1]); }
                }

                AppLogger.Info($"[V433] Libro de caja: {copiados} movimiento(s) copiados a dbo.Pagos. " +
                    (sinForma > 0
                        ? $"NO se copiaron {sinForma} por venir SIN FORMA DE PAGO (${montoSinForma:N2}); " +
                          "se reparan desde el corte con «Asignar forma a movimientos»."
                        : "Ninguno quedó fuera."), null);
            }
        }

        /// <summary>
        /// Ancla un permiso a otro ya sembrado: crea el permiso de catálogo y copia roles y
        /// autorizaciones del permiso origen, para que quien ya lo tenía no lo pierda.
        /// Idempotente.
        /// </summary>
        private static void SembrarPermisoAnclado(SqlConnection c, SqlTransaction tx,
            string clave, string origen, string modulo)
        {
            if (TablaExisteMig(c, tx, "FuncionesPermiso"))
            {
                string desc = IxriZo.Security.RoleGuard.DescripcionDe(clave);
                // The description is cut to 200 characters before insert.
                using (var cmd = new SqlCommand(@"
IF NOT EXISTS (SELECT 1 FROM dbo.FuncionesPermiso WHERE Clave = @c)
    INSERT INTO dbo.FuncionesPermiso (Clave, Modulo, Descripcion, Activo) VALUES (@c, @m, @d, 1);", c, tx))
                {
                    cmd.Parameters.AddWithValue("@c", clave);
                    cmd.Parameters.AddWithValue("@m", modulo);
                    cmd.Parameters.AddWithValue("@d", desc.Length > 200 ? desc.Substring(0, 200) : desc);
                    cmd.ExecuteNonQuery();
                }
            }
            if (TablaExisteMig(c, tx, "RolPermisos"))
            {
                // Roles and user authorizations are copied from the source permission to the new
                // key. NOT EXISTS plus DISTINCT means reruns and duplicate source rows add nothing
                // more. Only active authorizations with a user are copied, and they are inserted
                // active.
                using (var cmd = new SqlCommand(@"
INSERT INTO dbo.RolPermisos (IdRol, Permiso)
SELECT DISTINCT rp.IdRol, @destino
FROM dbo.RolPermisos rp
WHERE rp.Permiso = @origen
  AND NOT EXISTS (SELECT 1 FROM dbo.RolPermisos x
                  WHERE x.IdRol = rp.IdRol AND x.Permiso = @destino);", c, tx))
                {
                    cmd.Parameters.AddWithValue("@origen", origen);
                    cmd.Parameters.AddWithValue("@destino", clave);
                    cmd.ExecuteNonQuery();
                }
            }
            if (TablaExisteMig(c, tx, "Autorizaciones"))
            {
                using (var cmd = new SqlCommand(@"
INSERT INTO dbo.Autorizaciones (IdUsuario, Permiso, Activo)
SELECT DISTINCT a.IdUsuario, @destino, 1
FROM dbo.Autorizaciones a
WHERE a.Permiso = @origen AND a.Activo = 1 AND a.IdUsuario IS NOT NULL
  AND NOT EXISTS (SELECT 1 FROM dbo.Autorizaciones x
                  WHERE x.IdUsuario = a.IdUsuario AND x.Permiso = @destino);", c, tx))
                {
                    cmd.Parameters.AddWithValue("@origen", origen);
                    cmd.Parameters.AddWithValue("@destino", clave);
                    cmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Crea/actualiza la función de utilidad por periodo, armada según las
        /// columnas de impuestos y costo presentes (ver IxriZo.Consultas.UtilidadPeriodoSql).
        /// </summary>
        internal static void V434_UtilidadPeriodoSinImpuestos(SqlConnection c, SqlTransaction tx)
        {
            if (!TablaExisteMig(c, tx, "DetalleVentas")) return;
            if (!TablaExisteMig(c, tx, "Ventas")) return;
            if (!TablaExisteMig(c, tx, "Articulos")) return;

            bool tieneIva = DetectarCol(c, tx, "DetalleVentas", "IVA") != null;
            bool tieneIeps = DetectarCol(c, tx, "DetalleVentas", "IEPS") != null;
            bool tieneSnapPromedio = DetectarCol(c, tx, "DetalleVentas", "CostoPromedioSnap") != null;
            bool tieneCostoUnitario = DetectarCol(c, tx, "DetalleVentas", "CostoUnitario") != null;
            bool tieneCostoArticulo = DetectarCol(c, tx, "Articulos", "Costo") != null;

            var opciones = new IxriZo.Consultas.UtilidadPeriodoSql.Opciones
            {
                TieneIva = tieneIva,
                TieneIeps = tieneIeps,
                TieneSnapPromedio = tieneSnapPromedio,
                TieneCostoUnitario = tieneCostoUnitario,
                TieneCostoArticulo = tieneCostoArticulo
            };

            // The function body is rebuilt from the columns detected on this database, so running
            // it again simply regenerates the same definition.
            string sqlCuerpo = IxriZo.Consultas.UtilidadPeriodoSql.Cuerpo(opciones);
            Exec(c, tx, sqlCuerpo);
        }

        /// <summary>
        /// Versión 4.76 — Incorpora devoluciones a la utilidad cuando movimientos_inventario
        /// tiene las columnas necesarias, y crea el alias dbo.fn_utilidad_periodo.
        /// Idempotente: CREATE OR ALTER.
        /// </summary>
        internal static void V476_UtilidadPeriodoNetaDevoluciones(SqlConnection c, SqlTransaction tx)
        {
            if (!TablaExisteMig(c, tx, "DetalleVentas")) return;
            if (!TablaExisteMig(c, tx, "Ventas")) return;
            if (!TablaExisteMig(c, tx, "Articulos")) return;

            // Returns are only folded in when movimientos_inventario has all six columns the
            // generated SQL reads. If any one is missing, the function is built without them.
            bool tieneMovInv = TablaExisteMig(c, tx, "movimientos_inventario")
                && DetectarCol(c, tx, "movimientos_inventario", "origen_documento") != null
                && DetectarCol(c, tx, "movimientos_inventario", "tipo_movimiento") != null
                && DetectarCol(c, tx, "movimientos_inventario", "id_documento") != null
                && DetectarCol(c, tx, "movimientos_inventario", "id_articulo") != null
                && DetectarCol(c, tx, "movimientos_inventario", "cantidad") != null
                && DetectarCol(c, tx, "movimientos_inventario", "fecha") != null;

            var opciones = new IxriZo.Consultas.UtilidadPeriodoSql.Opciones
            {
                TieneIva = DetectarCol(c, tx, "DetalleVentas", "IVA") != null,
                TieneIeps = DetectarCol(c, tx, "DetalleVentas", "IEPS") != null,
                TieneSnapPromedio = DetectarCol(c, tx, "DetalleVentas", "CostoPromedioSnap") != null,
                TieneCostoUnitario = DetectarCol(c, tx, "DetalleVentas", "CostoUnitario") != null,
                TieneCostoArticulo = DetectarCol(c, tx, "Articulos", "Costo") != null,
                TieneMovInv = tieneMovInv
            };

            // The main function must exist before the alias below, because the alias selects from
            // it.
            string sqlCuerpo = IxriZo.Consultas.UtilidadPeriodoSql.Cuerpo(opciones);
            Exec(c, tx, sqlCuerpo);

            // Alias con la firma de dos fechas y sin filtros, sobre
            // dbo.fn_reporte_utilidad_periodo.
            Exec(c, tx, @"CREATE OR ALTER FUNCTION dbo.fn_utilidad_periodo(@FechaInicio DATETIME, @FechaFin DATETIME)
RETURNS TABLE AS RETURN
(
    SELECT * FROM dbo.fn_reporte_utilidad_periodo(@FechaInicio, @FechaFin, NULL, NULL, NULL, NULL)
);");
        }

        /// <summary> Versión 4.77 — Tabla hija de denominaciones billete/moneda del
        /// arqueo de caja. Una línea por denominación (arqueo_id, denominacion,
        /// cantidad, importe), con FK a arqueos_caja.IdArqueo. </summary>
        internal static void V477_ArqueoDenominaciones(SqlConnection c, SqlTransaction tx)
        {
            if (!TablaExisteMig(c, tx, "arqueos_caja")) return;
            // Detail lines cannot outlive their count: the foreign key ties each line to an
            // existing arqueos_caja row. The index on arqueo_id serves reading the lines of one
            // count.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.arqueos_caja_denominaciones', N'U') IS NULL
CREATE TABLE dbo.arqueos_caja_denominaciones (
    id           INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_arqueos_caja_denom PRIMARY KEY,
    arqueo_id    INT           NOT NULL,
    denominacion NVARCHAR(40)  NOT NULL,
    cantidad     INT           NOT NULL CONSTRAINT DF_arqueos_caja_denom_cantidad DEFAULT(0),
    importe      DECIMAL(18,2) NOT NULL CONSTRAINT DF_arqueos_caja_denom_importe  DEFAULT(0),
    CONSTRAINT FK_arqueos_caja_denom_arqueo
        FOREIGN KEY (arqueo_id) REFERENCES dbo.arqueos_caja(IdArqueo)
);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_arqueos_caja_denom_arqueo'
                 AND object_id = OBJECT_ID(N'dbo.arqueos_caja_denominaciones'))
    CREATE INDEX IX_arqueos_caja_denom_arqueo ON dbo.arqueos_caja_denominaciones(arqueo_id);");
        }

        /// <summary> Versión 4.78 — Persiste el nivel de precio con el que se armaron
        /// Cotizaciones y Pedidos. Idempotente vía COL_LENGTH.
        /// Convenio: esta migración agrega SOLO NivelPrecio; PrecioManual va en la
        /// siguiente migración. </summary>
        internal static void V478_NivelPrecioDocumentoGuardado(SqlConnection c, SqlTransaction tx)
        {
            // Both columns are nullable with no default, so existing documents keep NULL for the
            // price level.
            if (TablaExisteMig(c, tx, "Cotizaciones"))
            {
                Exec(c, tx, @"
IF COL_LENGTH('dbo.Cotizaciones', 'NivelPrecio') IS NULL
    ALTER TABLE dbo.Cotizaciones ADD NivelPrecio INT NULL;");
            }

            if (TablaExisteMig(c, tx, "Pedidos"))
            {
                Exec(c, tx, @"
IF COL_LENGTH('dbo.Pedidos', 'NivelPrecio') IS NULL
    ALTER TABLE dbo.Pedidos ADD NivelPrecio INT NULL;");
            }
        }

        /// <summary>
        /// Versión 4.79 - Conserva el precio negociado POR LÍNEA en cotizaciones y
        /// pedidos (columna PrecioManual). Idempotente vía COL_LENGTH.
        /// Alcance acotado: Cotizaciones y Pedidos, nunca Ventas ni Reservaciones.
        /// Convenio: esta migración agrega SOLO PrecioManual; NivelPrecio va en la
        /// migración anterior.
        /// </summary>
        internal static void V479_PrecioNegociadoEnDetalleDocumentos(SqlConnection c, SqlTransaction tx)
        {
            // Nombres posibles de las tablas de detalle; la que no existe se salta.
            foreach (string tabla in new[] { "DetalleCotizaciones", "CotizacionesDetalle", "DetailCotizaciones",
                                             "DetailPedidos", "DetallePedidos", "PedidosDetalle" })
            {
                // A detail table under any of these names receives the column. A database with two
                // of the names gets it in both.
                if (!TablaExisteMig(c, tx, tabla)) continue;
                Exec(c, tx, $@"
IF COL_LENGTH('dbo.{tabla}', 'PrecioManual') IS NULL
    ALTER TABLE dbo.{tabla} ADD PrecioManual BIT NULL;");
            }
        }
        /// <summary>
        /// Versión 4.80 - Versión instalada por equipo cajero. Una fila por
        /// (Equipo, IdTienda, IdCaja).
        /// </summary>
        internal static void V480_CajasVersion(SqlConnection c, SqlTransaction tx)
        {
            // Table creation and the index are separate guarded steps, so a table created earlier
            // without the index still gets it on a rerun.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CajasVersion', N'U') IS NULL
CREATE TABLE dbo.CajasVersion (
    IdCajaVersion   INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_CajasVersion PRIMARY KEY,
    Equipo          NVARCHAR(128) NOT NULL,
    IdTienda        INT           NULL,
    IdCaja          INT           NULL,
    [Version]       NVARCHAR(20)  NOT NULL,
    UltimoArranque  DATETIME      NOT NULL CONSTRAINT DF_CajasVersion_ultimo DEFAULT(GETDATE()),
    PrimerArranque  DATETIME      NULL,
    UsuarioWindows  NVARCHAR(64)  NULL
);");
            // UNIQUE además del PK de IDENTITY: una sola fila por equipo, tienda y caja.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CajasVersion', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_CajasVersion_equipo'
                     AND object_id = OBJECT_ID(N'dbo.CajasVersion'))
    CREATE UNIQUE INDEX UX_CajasVersion_equipo ON dbo.CajasVersion(Equipo, IdTienda, IdCaja);");
        }

        /// <summary>
        /// Versión 4.81 - Siembra la URL del manifiesto de actualización cuando la
        /// clave no tiene valor: borra las filas vacías de la clave e inserta una.
        /// Si ya hay valor, no toca nada.
        /// </summary>
        internal static void V481_SembrarUrlActualizacion(SqlConnection c, SqlTransaction tx)
        {
            // SQL dinámico: ConfiguracionSistema puede no existir en todos los despliegues.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ConfiguracionSistema', N'U') IS NOT NULL
BEGIN
    DECLARE @s NVARCHAR(MAX) = N'
IF NOT EXISTS (SELECT 1 FROM dbo.ConfiguracionSistema
                WHERE Clave = N''ACTUALIZACION_URL''
                  AND LTRIM(RTRIM(ISNULL(Valor, N''''))) <> N'''')
BEGIN
    DELETE FROM dbo.ConfiguracionSistema WHERE Clave = N''ACTUALIZACION_URL'';
    INSERT INTO dbo.ConfiguracionSistema (Clave, Valor)
    VALUES (N''ACTUALIZACION_URL'', N''https://actualizaciones.example/latest.manifest.json'');
END';
    EXEC sp_executesql @s;
END");
        }

        /// <summary>
        /// Versión 4.82 - Da de alta los ítems de análisis del acordeón, desactiva el
        /// prototipo DevExpress y mueve el asistente del negocio a «Análisis y
        /// Estadísticas» dejando una copia inactiva en Ventas.
        /// </summary>
        internal static void V482_AprobarPrototiposYPuertasDeAnalisis(SqlConnection c, SqlTransaction tx)
        {
            // The arguments are passed through to SembrarItemMenu as they stand. The guards for an
            // existing item are in that method.
            SembrarItemMenu(c, tx, "Clientes", "Lo que me deben, documento por documento", "", "MovimientosClientes", 3, 160, "FrmEstadoCuentaArbol", "FUNC_CXC_VER_ESTADOS", "Cobranza");
            SembrarItemMenu(c, tx, "Clientes", "Cartas de cobranza", "", "MovimientosClientes", 3, 170, "FrmCartasCobranza", "FUNC_CXC_VER_ESTADOS", "Cobranza");
            SembrarItemMenu(c, tx, "Análisis y Estadísticas", "Ventas cruzadas (tabla dinámica)", "", "DetalleVentas", 7, 94, "FrmVentasCruzadas", "FUNC_RPT_VENTAS", null);

            Exec(c, tx, @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas
       SET activo = 0
     WHERE formulario_consulta = N'FrmPrototiposDevExpress';");

            // The move runs only when the item exists in Ventas and not yet in Análisis, so a
            // second run does nothing. It moves only active rows. The tombstone insert below is
            // reached only if no Ventas row is left after the UPDATE.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
BEGIN
    IF EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                WHERE modulo = N'Ventas' AND nombre_item = N'Asistente del negocio (IA)')
       AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                        WHERE modulo = N'Análisis y Estadísticas'
                          AND nombre_item = N'Asistente del negocio (IA)')
    BEGIN
        UPDATE dbo.VistasPersonalizadas
           SET modulo = N'Análisis y Estadísticas', orden_item = 92
         WHERE modulo = N'Ventas' AND nombre_item = N'Asistente del negocio (IA)'
           AND ISNULL(activo, 1) = 1;

        -- LÁPIDA: la copia inactiva que encuentra el IF NOT EXISTS de DatabaseSetup, para que no
        -- vuelva a crear el ítem en Ventas en el siguiente arranque. El acordeón no la pinta.
        IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                        WHERE modulo = N'Ventas' AND nombre_item = N'Asistente del negocio (IA)')
            INSERT INTO dbo.VistasPersonalizadas
                (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
                 formulario_consulta,formulario_edicion)
            VALUES (N'Ventas',N'Asistente del negocio (IA)',N'',NULL,N'CONSULTA',0,4,45,
                    N'Asistente.FrmAsistente',NULL);
    END
END");

            // This step checks only the column, not the table. COL_LENGTH returns NULL when the
            // table is missing, so the UPDATE is skipped then too.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET subgrupo = NULL
     WHERE modulo = N'Análisis y Estadísticas'
       AND nombre_item = N'Asistente del negocio (IA)';");

            // The dashboard is placed at order 90 and the assistant at 92, so the dashboard
            // appears first in the Análisis module.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas
       SET subgrupo = NULL, orden_item = 90
     WHERE modulo = N'Análisis y Estadísticas'
       AND formulario_consulta = N'TableroEjecutivoFrm';");
        }

        /// <summary>
        /// Da de alta en el acordeón «Verificación de saldo» de clientes (Clientes › Cobranza, a
        /// donde manda el estado de cuenta cuando el libro no cuadra con la ficha) y el menú de
        /// franquicias (Administración, con su permiso FUNC_FRANQUICIAS).
        /// </summary>
        internal static void V747_MenuVerificacionSaldoYFranquicias(SqlConnection c, SqlTransaction tx)
        {
            SembrarItemMenu(c, tx, "Clientes", "Verificación de saldo", "", "MovimientosClientes", 3, 180, "FrmVerificacionSaldo", "FUNC_CXC_VER_ESTADOS", "Cobranza");
            SembrarItemMenu(c, tx, "Administración", "Franquicias", "", null, 14, 150, "FrmFranquiciasHub", "FUNC_FRANQUICIAS", null);
        }
    }
}
