using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Configuracion
{
    internal static partial class Migrations
    {
        /// <summary>
        /// Creates the tables for items customers asked for that were not in stock: the reason
        /// catalog, the status catalog and the capture table. It then adds permissions and menu
        /// entries. Every step checks whether its object already exists, so running it again on a
        /// base that already has the tables changes nothing.
        /// </summary>
        internal static void V427_CapturaDeFaltantes(SqlConnection c, SqlTransaction tx)
        {
            // Catálogo de motivos. Un texto libre no dice nada: en el reporte nadie suma
            // "Sin existencia" contra "no había" contra "no lo manejamos" y llega a una cifra.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.FaltantesMotivo','U') IS NULL
    CREATE TABLE dbo.FaltantesMotivo(
        IdMotivoFaltante INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_FaltantesMotivo PRIMARY KEY,
        Nombre           NVARCHAR(80) NOT NULL,
        Orden            INT          NOT NULL CONSTRAINT DF_FaltantesMotivo_Orden  DEFAULT(0),
        Activo           BIT          NOT NULL CONSTRAINT DF_FaltantesMotivo_Activo DEFAULT(1));");
            // Seeds the reasons only while the table has no rows at all. Once the catalog has been
            // edited, a rerun leaves it as it is, even if some of these names are gone.
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.FaltantesMotivo)
    INSERT INTO dbo.FaltantesMotivo (Nombre, Orden) VALUES
        (N'Sin existencia',   10),
        (N'No lo manejamos',  20),
        (N'Precio',           30),
        (N'Calidad / marca',  40),
        (N'Otro',             50);");

            Exec(c, tx, @"
IF OBJECT_ID('dbo.FaltantesEstatus','U') IS NULL
    CREATE TABLE dbo.FaltantesEstatus(
        IdEstatusFaltante INT          NOT NULL CONSTRAINT PK_FaltantesEstatus PRIMARY KEY,
        Nombre            NVARCHAR(40) NOT NULL,
        Orden             INT          NOT NULL CONSTRAINT DF_FaltantesEstatus_Orden  DEFAULT(0),
        -- Ya no se mueve: ni se vuelve a atender ni sigue contando como demanda pendiente.
        EsFinal           BIT          NOT NULL CONSTRAINT DF_FaltantesEstatus_Final  DEFAULT(0),
        -- Se surtió (se compró, se consiguió, se le vendió). Cuenta como demanda RESUELTA.
        EsAtendido        BIT          NOT NULL CONSTRAINT DF_FaltantesEstatus_Atend  DEFAULT(0),
        -- Se decidió NO surtirlo. Es final, pero no es lo mismo que atendido: uno dice
        -- ""ya lo tengo"" y el otro ""no lo voy a tener"", y confundirlos borra del reporte la
        -- demanda que el dueño rechazó a propósito.
        EsDescartado      BIT          NOT NULL CONSTRAINT DF_FaltantesEstatus_Desc   DEFAULT(0),
        Activo            BIT          NOT NULL CONSTRAINT DF_FaltantesEstatus_Activo DEFAULT(1));");
            // The ids are written explicitly because this table has no IDENTITY. Id 1 must stay
            // Pendiente, since Faltantes.IdEstatusFaltante defaults to 1. Atendido and Descartado
            // are both final, but each sets only its own flag.
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.FaltantesEstatus)
    INSERT INTO dbo.FaltantesEstatus
        (IdEstatusFaltante, Nombre, Orden, EsFinal, EsAtendido, EsDescartado, Activo)
    VALUES
        (1, N'Pendiente',  10, 0, 0, 0, 1),
        (2, N'Atendido',   20, 1, 1, 0, 1),
        (3, N'Descartado', 30, 1, 0, 1, 1);");

            // Every column except the identity key is either NULL-able or NOT NULL with a DEFAULT.
            // That is what lets the loop and block below add them to an older copy of the table
            // without failing on rows it already holds.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Faltantes','U') IS NULL
    CREATE TABLE dbo.Faltantes(
        IdFaltante          INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Faltantes PRIMARY KEY,
        Fecha               DATETIME       NOT NULL CONSTRAINT DF_Faltantes_Fecha  DEFAULT(GETDATE()),
        IdTienda            INT            NULL,
        IdCaja              INT            NULL,
        IdUsuario           INT            NULL,
        -- NULL cuando la tienda NI SIQUIERA maneja lo que pidieron: ése es el renglón que dice qué
        -- debería empezar a vender, y exigir el artículo del catálogo lo dejaría fuera.
        IdArticulo          INT            NULL,
        DescripcionLibre    NVARCHAR(200)  NULL,
        Cantidad            DECIMAL(18,4)  NOT NULL CONSTRAINT DF_Faltantes_Cantidad DEFAULT(1),
        IdCliente           INT            NULL,
        IdProveedorSugerido INT            NULL,
        IdMotivoFaltante    INT            NULL,
        IdEstatusFaltante   INT            NOT NULL CONSTRAINT DF_Faltantes_Estatus  DEFAULT(1),
        Nota                NVARCHAR(300)  NULL,
        FechaAtencion       DATETIME       NULL,
        IdUsuarioAtiende    INT            NULL,
        Activo              BIT            NOT NULL CONSTRAINT DF_Faltantes_Activo   DEFAULT(1));");

            // Por si la tabla ya existía de un intento anterior con alguna columna distinta.
            foreach (string col in new[]
            {
                "IdTienda INT NULL",          "IdCaja INT NULL",          "IdUsuario INT NULL",
                "IdArticulo INT NULL",        "DescripcionLibre NVARCHAR(200) NULL",
                "IdCliente INT NULL",         "IdProveedorSugerido INT NULL",
                "IdMotivoFaltante INT NULL",  "Nota NVARCHAR(300) NULL",
                "FechaAtencion DATETIME NULL","IdUsuarioAtiende INT NULL"
            })
            {
                // The column name is the text before the first space. For example, "FechaAtencion
                // DATETIME NULL" gives "FechaAtencion", which is then checked with COL_LENGTH
                // before the ADD.
                string nombre = col.Substring(0, col.IndexOf(' '));
                // Runs only if the table exists and the column is missing, so a rerun adds nothing
                // twice.
                Exec(c, tx, $@"
IF OBJECT_ID('dbo.Faltantes','U') IS NOT NULL AND COL_LENGTH('dbo.Faltantes','{nombre}') IS NULL
    ALTER TABLE dbo.Faltantes ADD {col};");
            }
            // NOT NULL con DEFAULT: en una tabla ya existente el ADD se rellena solo y no rompe nada.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Faltantes','U') IS NOT NULL AND COL_LENGTH('dbo.Faltantes','Fecha') IS NULL
    ALTER TABLE dbo.Faltantes ADD Fecha DATETIME NOT NULL CONSTRAINT DF_Faltantes_Fecha DEFAULT(GETDATE());
IF OBJECT_ID('dbo.Faltantes','U') IS NOT NULL AND COL_LENGTH('dbo.Faltantes','Cantidad') IS NULL
    ALTER TABLE dbo.Faltantes ADD Cantidad DECIMAL(18,4) NOT NULL CONSTRAINT DF_Faltantes_Cantidad DEFAULT(1);
IF OBJECT_ID('dbo.Faltantes','U') IS NOT NULL AND COL_LENGTH('dbo.Faltantes','IdEstatusFaltante') IS NULL
    ALTER TABLE dbo.Faltantes ADD IdEstatusFaltante INT NOT NULL CONSTRAINT DF_Faltantes_Estatus DEFAULT(1);
IF OBJECT_ID('dbo.Faltantes','U') IS NOT NULL AND COL_LENGTH('dbo.Faltantes','Activo') IS NULL
    ALTER TABLE dbo.Faltantes ADD Activo BIT NOT NULL CONSTRAINT DF_Faltantes_Activo DEFAULT(1);");

            // Que no se pueda guardar un faltante SIN decir qué se pidió: ni artículo ni texto.
            // WITH NOCHECK: las filas que ya existían no se validan al agregar el candado.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Faltantes','U') IS NOT NULL
   AND COL_LENGTH('dbo.Faltantes','IdArticulo')       IS NOT NULL
   AND COL_LENGTH('dbo.Faltantes','DescripcionLibre') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.check_constraints WHERE name = N'CK_Faltantes_QueSePidio')
    ALTER TABLE dbo.Faltantes WITH NOCHECK ADD CONSTRAINT CK_Faltantes_QueSePidio
        CHECK (IdArticulo IS NOT NULL OR LTRIM(RTRIM(ISNULL(DescripcionLibre,N''))) <> N'');");

            // El reporte es por fecha y por artículo; sin estos índices se vuelve lento en cuanto
            // la captura crece.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Faltantes','U') IS NOT NULL
   AND COL_LENGTH('dbo.Faltantes','Fecha')             IS NOT NULL
   AND COL_LENGTH('dbo.Faltantes','IdTienda')          IS NOT NULL
   AND COL_LENGTH('dbo.Faltantes','IdArticulo')        IS NOT NULL
   AND COL_LENGTH('dbo.Faltantes','IdEstatusFaltante') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_Faltantes_fecha' AND object_id=OBJECT_ID('dbo.Faltantes'))
    EXEC('CREATE INDEX IX_Faltantes_fecha ON dbo.Faltantes(Fecha DESC)
          INCLUDE (IdTienda, IdArticulo, IdEstatusFaltante)');");
            // The key starts with IdArticulo and then Fecha DESC, to serve lookups of one item's
            // requests from newest to oldest. Like the index above, it is created through EXEC
            // inside the IF.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Faltantes','U') IS NOT NULL
   AND COL_LENGTH('dbo.Faltantes','IdArticulo') IS NOT NULL
   AND COL_LENGTH('dbo.Faltantes','Fecha')      IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_Faltantes_articulo' AND object_id=OBJECT_ID('dbo.Faltantes'))
    EXEC('CREATE INDEX IX_Faltantes_articulo ON dbo.Faltantes(IdArticulo, Fecha DESC)');");

            // La captura se otorga a quien ya puede hacer una venta nueva.
            SembrarPermisoAnclado(c, tx, "FUNC_FALT_CAPTURAR", "FUNC_VENTA_NUEVA", "Faltantes");
            // El reporte se otorga donde ya se ve el reporte de inventario.
            SembrarPermisoAnclado(c, tx, "FUNC_FALT_REPORTE",  "FUNC_RPT_INVENTARIO", "Faltantes");
            // Los catálogos de motivo y estatus, a quien configura las vistas.
            SembrarPermisoAnclado(c, tx, "FUNC_FALT_CATALOGO", "FUNC_CFG_VISTAS", "Faltantes");

            // === Catálogos visibles ===
            // Se registran en VistasPersonalizadas; el permiso, el subgrupo y el icono solo se
            // llenan donde todavía están vacíos.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

            // Each entry is one menu item. Modulo plus Item is the key used to find an existing
            // row, both in the insert and in the three updates below. Renaming either one in this
            // list would create a second row instead of updating the first.
            var vistas = new (string Modulo, string Subgrupo, string Item, string Vista, string Tabla, string Tipo,
                              int OrdenModulo, int OrdenItem, string Formulario, string Permiso, string Icono)[]
            {
                ("Inventarios", "Qué se mueve y qué no", "Capturar un faltante", "FaltantesCaptura", "Faltantes", "EDICION",
                    6, 150, "FrmCapturaFaltante", "FUNC_FALT_CAPTURAR", "dx:svgimages/icon builder/security_warning.svg"),
                ("Inventarios", "Qué se mueve y qué no", "Lo que me pidieron y no había", "FaltantesReporte", "Faltantes", "CONSULTA",
                    6, 330, "FrmReporteFaltantes", "FUNC_FALT_REPORTE", "dx:svgimages/icon builder/business_barchart.svg"),
                ("Catálogos", "Del negocio", "Motivos de faltante", "FaltantesMotivoCat", "FaltantesMotivo", "EDICION",
                    145, 230, "FrmFaltantesMotivo", "FUNC_FALT_CATALOGO", "dx:svgimages/icon builder/security_warning.svg"),
                ("Catálogos", "Del negocio", "Estatus de faltante", "FaltantesEstatusCat", "FaltantesEstatus", "EDICION",
                    145, 240, "FrmFaltantesEstatus", "FUNC_FALT_CATALOGO", "dx:svgimages/icon builder/actions_calendar.svg")
            };

            foreach (var v in vistas)
            {
                // Inserts only when no row with the same module and item name exists.
                // formulario_edicion is filled only for EDICION entries. CONSULTA entries get
                // NULL, so the report opens read-only.
                Exec(c, tx, $@"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
               WHERE modulo = N'{v.Modulo}' AND nombre_item = N'{v.Item}')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'{v.Modulo}',N'{v.Item}',N'{v.Vista}',N'{v.Tabla}',N'{v.Tipo}',1,
            {v.OrdenModulo},{v.OrdenItem},N'{v.Formulario}',
            {(v.Tipo == "EDICION" ? "N'" + v.Formulario + "'" : "NULL")});");
            }

            // These updates only fill values that are still empty, so a permission, subgroup or
            // icon changed by hand is kept. Each update runs only if its column exists on this
            // base.
            foreach (var v in vistas)
            {
                Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'{v.Permiso}'
     WHERE modulo = N'{v.Modulo}' AND nombre_item = N'{v.Item}'
       AND ISNULL(permiso, N'') = N'';");
                // Unlike permiso and icono, subgrupo is filled only when it is NULL. An empty
                // string counts as already set.
                Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET subgrupo = N'{v.Subgrupo}'
     WHERE modulo = N'{v.Modulo}' AND nombre_item = N'{v.Item}'
       AND subgrupo IS NULL;");
                Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET icono = N'{v.Icono}'
     WHERE modulo = N'{v.Modulo}' AND nombre_item = N'{v.Item}'
       AND ISNULL(icono, N'') = N'';");
            }
        }

        /// <summary>
        /// V428 -- Bandera explícita de cobranza en movimientos_caja. El cobro que se mete por
        /// "Entrada de efectivo" es dinero que entra sin traer la venta; con la bandera guardada el
        /// corte ya no depende de cómo se escribió el MOTIVO.
        ///
        /// ADITIVA: los registros de antes nacen en 0, así que se rellenan con el mismo criterio de
        /// <c>CobranzaCaja.ExprEsCobranza</c> sobre las columnas que existan.
        /// </summary>
        internal static void V428_EsCobranzaEnMovimientosCaja(SqlConnection c, SqlTransaction tx)
        {
            // Without movimientos_caja there is nothing to flag, and the step ends without error.
            if (!TablaExisteMig(c, tx, "movimientos_caja")) return;

            using (var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.movimientos_caja','es_cobranza') IS NULL
    ALTER TABLE dbo.movimientos_caja
        ADD es_cobranza BIT NOT NULL
            CONSTRAINT DF_movimientos_caja_es_cobranza DEFAULT (0);", c, tx))
            { cmd.ExecuteNonQuery(); }

            // Backfill needs at least one of these columns. If both are missing, the new column
            // stays 0 on every old row.
            bool tieneOrigenDoc = DetectarCol(c, tx, "movimientos_caja", new[] { "origen_documento" }) != null;
            bool tieneMotivo = DetectarCol(c, tx, "movimientos_caja", new[] { "motivo" }) != null;
            if (!tieneOrigenDoc && !tieneMotivo) return;

            // A column that does not exist is passed as an empty string, so the expression is
            // built only from the columns found on this base.
            string cond = IxriZo.Core.Cajas.CobranzaCaja.ExprEsCobranza(string.Empty,
                tieneOrigenDoc ? "origen_documento" : string.Empty,
                tieneMotivo ? "motivo" : string.Empty);

            // Only rows still at 0 with tipo_movimiento 'Incremento' are marked. Rows already at 1
            // are never touched, so a rerun only looks at rows not yet marked. The timeout is 300
            // seconds because this scans the whole table.
            using (var cmd = new SqlCommand($@"
UPDATE dbo.movimientos_caja
   SET es_cobranza = 1
 WHERE ISNULL(es_cobranza, 0) = 0
   AND tipo_movimiento = N'Incremento'
   AND {cond};", c, tx) { CommandTimeout = 300 })
            { cmd.ExecuteNonQuery(); }
        }

        /// <summary>
        /// V429 -- El mismo criterio que V428, pero en Pagos. Los cobros ya registrados se marcan
        /// por la referencia exacta <c>Cobranza cliente</c>.
        ///
        /// El procedimiento <c>spPagoRegistrar</c> se reconstruye para recibir @EsCobranza OPCIONAL
        /// (DEFAULT 0), así el código que no lo manda sigue funcionando igual.
        /// </summary>
        internal static void V429_EsCobranzaEnPagos(SqlConnection c, SqlTransaction tx)
        {
            // Without Pagos there is no column to add and no procedure to rebuild.
            if (!TablaExisteMig(c, tx, "Pagos")) return;

            // Si la columna no existe, el UPDATE de abajo revienta y la transacción entera se aborta.
            using (var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.Pagos','EsCobranza') IS NULL
    ALTER TABLE dbo.Pagos
        ADD EsCobranza BIT NOT NULL
            CONSTRAINT DF_Pagos_EsCobranza DEFAULT (0);", c, tx))
            { cmd.ExecuteNonQuery(); }

            if (DetectarCol(c, tx, "Pagos", new[] { "Referencia" }) != null)
            {
                // A row matches only when the trimmed Referencia equals the literal exactly. A
                // NULL reference becomes '' and never matches. Any other wording is left at 0.
                using (var cmd = new SqlCommand(@"
UPDATE dbo.Pagos
   SET EsCobranza = 1
 WHERE ISNULL(EsCobranza, 0) = 0
   AND LTRIM(RTRIM(ISNULL(Referencia, ''))) = N'Cobranza cliente';", c, tx) { CommandTimeout = 300 })
                { cmd.ExecuteNonQuery(); }
            }

            // Se retira la versión vieja del procedimiento y se crea la nueva.
            if (DetectarCol(c, tx, "Pagos", new[] { "EsCobranza" }) == null) return;

            // This is reached only after EsCobranza is confirmed on Pagos. The new procedure
            // inserts into that column, so creating it against a base without the column would
            // fail. Dropping first is what lets the CREATE reuse the same name.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.spPagoRegistrar', N'P') IS NOT NULL
    DROP PROCEDURE dbo.spPagoRegistrar;");

            // Parámetro OPCIONAL al final: con DEFAULT el código viejo no se entera
            // del campo y el cobro se inserta como antes, con EsCobranza = 0.
            Exec(c, tx, @"
CREATE PROCEDURE dbo.spPagoRegistrar
    @IdVenta INT,
    @IdFormaPago INT,
    @IdUsuario INT,
    @Monto DECIMAL(18,2),
    @Moneda NVARCHAR(3) = N'MXN',
    @Referencia NVARCHAR(100) = N'',
    @Tipo NVARCHAR(20) = N'Pago',
    @Fecha DATETIME = NULL,
    @IdCaja INT = NULL,
    @Propina DECIMAL(18,2) = 0,
    @IdMeseroPropina INT = NULL,
    @EsCobranza BIT = 0
AS
BEGIN
    SET NOCOUNT ON;

    IF @Fecha IS NULL SET @Fecha = GETDATE();

    INSERT INTO dbo.Pagos
        (IdVenta, IdFormaPago, IdUsuario, Monto, Moneda, Referencia, Tipo, Fecha, IdCaja, Propina, IdMeseroPropina, EsCobranza)
    VALUES
        (@IdVenta, @IdFormaPago, @IdUsuario, @Monto, @Moneda, @Referencia, @Tipo, @Fecha, @IdCaja, @Propina, @IdMeseroPropina, @EsCobranza);

    SELECT CAST(SCOPE_IDENTITY() AS INT) AS IdPago;
END;");
        }

        /// <summary>
        /// V430 -- LIBRO ÚNICO DE CAJA. Crea el catálogo <c>TiposMovimientoCaja</c>, lo
        /// siembra, y agrega a <c>Pagos</c> las columnas IdTipoMovimiento, AperturaId, Motivo e
        /// IdTienda, con la llave foránea hacia el catálogo.
        ///
        /// ADITIVA: los pagos registrados antes conservan <c>IdTipoMovimiento</c> NULL.
        /// </summary>
        internal static void V430_LibroDeCajaFase1(SqlConnection c, SqlTransaction tx)
        {
            // Después de crear el catálogo se envía su semilla, que es IDEMPOTENTE: así una base que
            // nace y una que se actualiza quedan con el catálogo idéntico.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.TiposMovimientoCaja', N'U') IS NULL
CREATE TABLE dbo.TiposMovimientoCaja (
    IdTipoMovimientoCaja INT IDENTITY(1,1) NOT NULL
        CONSTRAINT PK_TiposMovimientoCaja PRIMARY KEY,
    Nombre        NVARCHAR(60)  NOT NULL,
    -- +1 el dinero ENTRA al cajón, -1 SALE, 0 no lo mueve. La ARITMÉTICA del corte sale de aquí y
    -- no de las banderas: con el signo aparte, un gasto puede ser retiro Y gasto sin que la suma
    -- quede ambigua, y no existe el renglón que es retiro e incremento a la vez.
    Signo         SMALLINT      NOT NULL CONSTRAINT DF_TiposMovCaja_Signo DEFAULT (0),
    -- Las banderas DESCRIBEN el concepto, para poder apartarlo en su rubro del corte.
    EsPagoVenta   BIT NOT NULL CONSTRAINT DF_TiposMovCaja_PagoVenta  DEFAULT (0),
    EsCambio      BIT NOT NULL CONSTRAINT DF_TiposMovCaja_Cambio     DEFAULT (0),
    EsRetiro      BIT NOT NULL CONSTRAINT DF_TiposMovCaja_Retiro     DEFAULT (0),
    EsIncremento  BIT NOT NULL CONSTRAINT DF_TiposMovCaja_Incremento DEFAULT (0),
    EsDevolucion  BIT NOT NULL CONSTRAINT DF_TiposMovCaja_Devolucion DEFAULT (0),
    EsGasto       BIT NOT NULL CONSTRAINT DF_TiposMovCaja_Gasto      DEFAULT (0),
    EsCobranza    BIT NOT NULL CONSTRAINT DF_TiposMovCaja_Cobranza   DEFAULT (0),
    Orden         INT NOT NULL CONSTRAINT DF_TiposMovCaja_Orden      DEFAULT (0),
    Activo        BIT NOT NULL CONSTRAINT DF_TiposMovCaja_Activo     DEFAULT (1)
);");
            // The seed runs on every pass, only once the table is present. Because it is
            // idempotent, a new base and an upgraded one end with the same rows.
            if (TablaExisteMig(c, tx, "TiposMovimientoCaja"))
                Exec(c, tx, IxriZo.Core.Cajas.TipoMovimientoCaja.SqlSemilla("dbo.TiposMovimientoCaja"));

            // The catalog can exist even when Pagos does not. In that case only the Pagos columns
            // and the foreign key are skipped.
            if (!TablaExisteMig(c, tx, "Pagos")) return;

            // All four columns are added as NULL-able, so existing payments get NULL and no
            // default is needed.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.Pagos','IdTipoMovimiento') IS NULL
    ALTER TABLE dbo.Pagos ADD IdTipoMovimiento INT NULL;");
            Exec(c, tx, @"
IF COL_LENGTH('dbo.Pagos','AperturaId') IS NULL
    ALTER TABLE dbo.Pagos ADD AperturaId INT NULL;");
            Exec(c, tx, @"
IF COL_LENGTH('dbo.Pagos','Motivo') IS NULL
    ALTER TABLE dbo.Pagos ADD Motivo NVARCHAR(500) NULL;");
            Exec(c, tx, @"
IF COL_LENGTH('dbo.Pagos','IdTienda') IS NULL
    ALTER TABLE dbo.Pagos ADD IdTienda INT NULL;");

            // WITH NOCHECK: los pagos que ya existen no se validan contra el catálogo; las filas
            // nuevas o editadas sí.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.TiposMovimientoCaja', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Pagos','IdTipoMovimiento') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_Pagos_TipoMovimientoCaja')
    ALTER TABLE dbo.Pagos WITH NOCHECK
        ADD CONSTRAINT FK_Pagos_TipoMovimientoCaja
            FOREIGN KEY (IdTipoMovimiento) REFERENCES dbo.TiposMovimientoCaja (IdTipoMovimientoCaja);");
        }
        /// <summary>
        /// V431 -- El libro único de caja necesita pagos SIN venta real, así que
        /// <c>dbo.Pagos.IdVenta</c> se relaja a NULL. <c>ALTER COLUMN</c> no puede pasar sobre los
        /// índices que incluyen la columna: los índices no únicos se borran, se altera la columna y
        /// se recrean con su misma definición. Si IdVenta forma parte de la PK o de un índice único,
        /// la columna no se toca.
        /// </summary>
        internal static void V431_PagosIdVentaNullable(SqlConnection c, SqlTransaction tx)
        {
            // A base without Pagos has no IdVenta to relax.
            if (!TablaExisteMig(c, tx, "Pagos")) return;

            // Reading is_nullable first makes a rerun end here once the column already admits
            // NULL. No index is dropped in that case.
            bool yaNullable;
            using (var cmd = new SqlCommand(@"
SELECT CAST(CASE WHEN c.is_nullable = 1 THEN 1 ELSE 0 END AS INT)
FROM sys.columns c
WHERE c.object_id = OBJECT_ID(N'dbo.Pagos') AND c.name = N'IdVenta'", c, tx))
            {
                var v = cmd.ExecuteScalar();
                // No row means Pagos has no IdVenta column, so nothing is changed.
                if (v == null || v == DBNull.Value) return; // columna NO encontrada: no hay nada que hacer
                yaNullable = Convert.ToInt32(v) == 1;
            }
            if (yaNullable) return;

            var indices = new List<(string Nombre, string Create)>();
            // Builds the CREATE script for each index before anything is dropped, because after
            // the DROP its definition can no longer be read. Only nonclustered, non-unique indexes
            // that contain IdVenta are listed. Key columns keep their order and DESC. Included
            // columns go into INCLUDE, and any filter goes into WHERE. STUFF(...,1,2,'') removes
            // the leading ", ". With no included columns the INCLUDE part is NULL, and ISNULL
            // turns it into ''.
            using (var cmd = new SqlCommand(@"
SELECT i.name,
       'CREATE ' + CASE WHEN i.is_unique = 1 THEN 'UNIQUE ' ELSE '' END + 'NONCLUSTERED INDEX '
         + QUOTENAME(i.name) + ' ON dbo.Pagos ('
         + STUFF((SELECT ', ' + QUOTENAME(cc.name) + CASE WHEN ic2.is_descending_key = 1 THEN ' DESC' ELSE '' END
                  FROM sys.index_columns ic2
                  JOIN sys.columns cc ON cc.object_id = ic2.object_id AND cc.column_id = ic2.column_id
                  WHERE ic2.object_id = i.object_id AND ic2.index_id = i.index_id AND ic2.is_included_column = 0
                  ORDER BY ic2.key_ordinal
                  FOR XML PATH(''), TYPE).value('.', 'NVARCHAR(MAX)'), 1, 2, '')
         + ')'
         + ISNULL(' INCLUDE (' + STUFF((SELECT ', ' + QUOTENAME(cc.name)
                  FROM sys.index_columns ic3
                  JOIN sys.columns cc ON cc.object_id = ic3.object_id AND cc.column_id = ic3.column_id
                  WHERE ic3.object_id = i.object_id AND ic3.index_id = i.index_id AND ic3.is_included_column = 1
                  ORDER BY ic3.index_column_id
                  FOR XML PATH(''), TYPE).value('.', 'NVARCHAR(MAX)'), 1, 2, '') + ')', '')
         + ISNULL(' WHERE ' + i.filter_definition, '') + ';'
FROM sys.indexes i
WHERE i.object_id = OBJECT_ID(N'dbo.Pagos')
  AND i.is_primary_key = 0 AND i.is_unique_constraint = 0 AND i.is_unique = 0
  AND i.type = 2
  AND EXISTS (SELECT 1 FROM sys.index_columns ic
              JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id
              WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id AND col.name = N'IdVenta')", c, tx))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read()) indices.Add((rd.GetString(0), rd.GetString(1)));

            // Si IdVenta forma parte de la PK o de un índice único, no se relaja la columna.
            using (var cmd = new SqlCommand(@"
SELECT COUNT(1) FROM sys.indexes i
WHERE i.object_id = OBJECT_ID(N'dbo.Pagos')
  AND (i.is_primary_key = 1 OR i.is_unique = 1)
  AND EXISTS (SELECT 1 FROM sys.index_columns ic
              JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id
              WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id AND col.name = N'IdVenta')", c, tx))
            {
                // This check runs before any DROP. If IdVenta is in the PK or a unique index, the
                // step returns with every index and the column exactly as they were.
                if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0)
                {
                    AppLogger.Warn(
                        "[V431] dbo.Pagos.IdVenta sostiene un índice ÚNICO o la PK: no se relaja la columna. " +
                        "El libro único de caja no podrá escribir movimientos sin venta en esta base.", null);
                    return;
                }
            }
            // The order matters: drop the listed indexes, alter the column, then recreate them.
            // ALTER COLUMN fails while a listed index still holds IdVenta. Doubling any ']' keeps
            // a name containing that character inside the brackets.
            foreach (var (idxName, _) in indices)
                Exec(c, tx, $"DROP INDEX [{idxName.Replace("]", "]]")}] ON dbo.Pagos;");
            // Going from NOT NULL to NULL keeps every existing value, so no row has to be
            // rewritten.
            Exec(c, tx, "ALTER TABLE dbo.Pagos ALTER COLUMN IdVenta INT NULL;");
            foreach (var (_, rebuild) in indices) Exec(c, tx, rebuild);
            // A count of 0 means the column had no nonclustered index to rebuild.
            AppLogger.Info($"[V431] dbo.Pagos.IdVenta ahora admite NULL. Índices reconstruidos: {indices.Count}.", null);
        }

    }
}
