/*
 * Adds SQL Server schema for tip sharing by position, a cause on inventory shrinkage movements,
 * electronic wallets, invoice-to-sale links and payroll. Each method takes an open connection and
 * transaction and hands T-SQL batches to Exec. Almost every statement is wrapped in an OBJECT_ID,
 * COL_LENGTH, sys.indexes or sys.foreign_keys check, so a repeated run skips what already exists.
 * Optional links to tables the module may lack are added only when those tables are found;
 * otherwise they are skipped rather than failing. The payroll steps must run in order V339, V340,
 * V341, V342 and then V344, because later tables declare unconditional foreign keys to tables
 * created earlier.
 */
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion
{
    internal static partial class Migrations
    {
        // =====================================================================
        // V336 — Reparto de propinas por puesto
        // =====================================================================
        internal static void V336_RepartoPropinas(SqlConnection c, SqlTransaction tx)
        {
            // The four default positions are inserted only while PuestosOperativos has no rows, so
            // a rerun does not duplicate them. A catalog the user has edited, even down to one
            // row, is also left as it is.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PuestosOperativos', N'U') IS NULL
CREATE TABLE dbo.PuestosOperativos (
    IdPuesto INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nombre   NVARCHAR(80) NOT NULL,
    Activo   BIT          NOT NULL DEFAULT 1
);

IF OBJECT_ID(N'dbo.PuestosOperativos', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.PuestosOperativos)
INSERT INTO dbo.PuestosOperativos (Nombre) VALUES (N'Mesero'), (N'Cocina'), (N'Ayudante'), (N'Cajero');");

            // COL_LENGTH returns NULL both when the column is missing and when the table is
            // missing, so without this check the ALTER would be attempted on a nonexistent
            // Usuarios table and fail inside the transaction.
            if (TablaExisteMig(c, tx, "Usuarios"))
            {
                // The column is nullable, so existing users stay valid with no position. The
                // foreign key is added only when the column and PuestosOperativos both exist and
                // no key with this name is present anywhere in the database.
                Exec(c, tx, @"
IF COL_LENGTH('dbo.Usuarios', 'IdPuestoOperativo') IS NULL
    ALTER TABLE dbo.Usuarios ADD IdPuestoOperativo INT NULL;

IF COL_LENGTH('dbo.Usuarios', 'IdPuestoOperativo') IS NOT NULL
   AND OBJECT_ID(N'dbo.PuestosOperativos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_Usuarios_PuestoOperativo')
    ALTER TABLE dbo.Usuarios ADD CONSTRAINT FK_Usuarios_PuestoOperativo
        FOREIGN KEY (IdPuestoOperativo) REFERENCES dbo.PuestosOperativos(IdPuesto);");
            }

            // IdPuesto is the primary key, so there is at most one percentage rule per position; a
            // second rule for the same position is rejected. There is no foreign key to
            // PuestosOperativos, so a rule can name a position id that does not exist.
            // DECIMAL(5,2) holds values from -999.99 to 999.99.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ReglasRepartoPropina', N'U') IS NULL
CREATE TABLE dbo.ReglasRepartoPropina (
    IdPuesto   INT           NOT NULL PRIMARY KEY,
    Porcentaje DECIMAL(5,2)  NOT NULL DEFAULT 0
);");

            // Header-and-detail pair: one RepartosPropina row per distribution and one
            // RepartosPropinaDetalle row per user paid. The detail foreign key has no cascade, so
            // a header with detail rows cannot be deleted until its details are removed. IdCierre
            // and the user columns have no foreign keys.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RepartosPropina', N'U') IS NULL
CREATE TABLE dbo.RepartosPropina (
    IdReparto     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdCierre      INT            NOT NULL,
    Fecha         DATETIME       NOT NULL DEFAULT GETDATE(),
    TotalPropina  DECIMAL(18,2)  NOT NULL DEFAULT 0,
    Modo          NVARCHAR(20)   NOT NULL DEFAULT 'Igualitario',
    IdUsuario     INT            NULL
);

IF OBJECT_ID(N'dbo.RepartosPropinaDetalle', N'U') IS NULL
CREATE TABLE dbo.RepartosPropinaDetalle (
    IdRepartoDetalle INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdReparto        INT            NOT NULL,
    IdUsuario        INT            NOT NULL,
    IdPuesto         INT            NULL,
    Importe          DECIMAL(18,2)  NOT NULL DEFAULT 0,
    CONSTRAINT FK_RepartoPropinaDetalle_Reparto
        FOREIGN KEY (IdReparto) REFERENCES dbo.RepartosPropina(IdReparto)
);");

            // These indexes support finding the distribution for a given cierre and loading the
            // detail rows of one distribution. Each is created only if an index with that name is
            // not already on that table.
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_RepartosPropina_IdCierre' AND object_id = OBJECT_ID('dbo.RepartosPropina'))
    CREATE INDEX IX_RepartosPropina_IdCierre ON dbo.RepartosPropina(IdCierre);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_RepartoPropinaDetalle_IdReparto' AND object_id = OBJECT_ID('dbo.RepartosPropinaDetalle'))
    CREATE INDEX IX_RepartoPropinaDetalle_IdReparto ON dbo.RepartosPropinaDetalle(IdReparto);");
        }

        // =====================================================================
        // V337 — Merma: campo de causa en el movimiento de inventario
        // =====================================================================
        internal static void V337_MermaCausaMovimiento(SqlConnection c, SqlTransaction tx)
        {
            // If the inventory movements table is absent, the whole step is skipped and no causa
            // column is added.
            if (!TablaExisteMig(c, tx, "movimientos_inventario")) return;

            // The new column is nullable, so existing movements remain valid without a cause. The
            // foreign key is added only if CausasMerma already exists; otherwise the column stays
            // without referential checks until a later run finds that table.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.movimientos_inventario', 'id_causa_merma') IS NULL
    ALTER TABLE dbo.movimientos_inventario ADD id_causa_merma INT NULL;

IF COL_LENGTH('dbo.movimientos_inventario', 'id_causa_merma') IS NOT NULL
   AND OBJECT_ID(N'dbo.CausasMerma', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_MovInv_CausaMerma')
    ALTER TABLE dbo.movimientos_inventario ADD CONSTRAINT FK_MovInv_CausaMerma
        FOREIGN KEY (id_causa_merma) REFERENCES dbo.CausasMerma(IdCausa);");
        }

        // =====================================================================
        // V338 — Monedero electrónico
        // =====================================================================
        internal static void V338_Monederos(SqlConnection c, SqlTransaction tx)
        {
            // Codigo is NOT NULL and gets a unique index, so every wallet code must be distinct: a
            // second wallet with an existing code is rejected. IdCliente is nullable and has no
            // foreign key, so a wallet can exist without a client.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Monederos', N'U') IS NULL
CREATE TABLE dbo.Monederos (
    IdMonedero INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Codigo     NVARCHAR(30)   NOT NULL,
    IdCliente  INT            NULL,
    Saldo      DECIMAL(18,2)  NOT NULL DEFAULT 0,
    Activo     BIT            NOT NULL DEFAULT 1,
    FechaAlta  DATETIME       NOT NULL DEFAULT GETDATE()
);

IF OBJECT_ID(N'dbo.Monederos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_Monederos_Codigo' AND object_id = OBJECT_ID('dbo.Monederos'))
    CREATE UNIQUE INDEX UX_Monederos_Codigo ON dbo.Monederos(Codigo);");

            // Each movement stores the balance before and after alongside the amount, so history
            // can be read without replaying earlier rows. The composite index serves reading one
            // wallet's movements by date. The IdVenta index is filtered to non-null values, so
            // movements without a sale take no index space. IdMonederoDestino and IdVenta have no
            // foreign keys.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.MovimientosMonedero', N'U') IS NULL
CREATE TABLE dbo.MovimientosMonedero (
    IdMovimiento      INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdMonedero        INT            NOT NULL,
    Fecha             DATETIME       NOT NULL DEFAULT GETDATE(),
    Concepto          NVARCHAR(20)   NOT NULL,
    Importe           DECIMAL(18,2)  NOT NULL,
    SaldoAnterior     DECIMAL(18,2)  NOT NULL,
    SaldoNuevo        DECIMAL(18,2)  NOT NULL,
    IdVenta           INT            NULL,
    IdMonederoDestino INT            NULL,
    Referencia        NVARCHAR(100)  NULL,
    Observaciones     NVARCHAR(300)  NULL,
    IdUsuario         INT            NULL,
    CONSTRAINT FK_MovMonedero_Monedero FOREIGN KEY (IdMonedero) REFERENCES dbo.Monederos(IdMonedero)
);

IF OBJECT_ID(N'dbo.MovimientosMonedero', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_MovMonedero_IdMonedero_Fecha' AND object_id = OBJECT_ID('dbo.MovimientosMonedero'))
    CREATE INDEX IX_MovMonedero_IdMonedero_Fecha ON dbo.MovimientosMonedero(IdMonedero, Fecha);

IF OBJECT_ID(N'dbo.MovimientosMonedero', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_MovMonedero_IdVenta' AND object_id = OBJECT_ID('dbo.MovimientosMonedero'))
    CREATE INDEX IX_MovMonedero_IdVenta ON dbo.MovimientosMonedero(IdVenta) WHERE IdVenta IS NOT NULL;");

            // Catálogo de formas de pago: tabla puede llamarse FormasPago o FormasDePago.
            string tablaFormas = TablaExisteMig(c, tx, "FormasPago") ? "FormasPago" : TablaExisteMig(c, tx, "FormasDePago") ? "FormasDePago" : "";
            // When neither payment-method table name is found, nothing below runs and no payment
            // method is marked as a wallet.
            if (tablaFormas.Length > 0)
            {
                // The table name is interpolated into the SQL but can only be one of the two
                // literals checked above. For example, with FormasDePago the column gets the
                // constraint DF_FormasDePago_EsMonedero. Because the column is NOT NULL with a
                // default, existing rows are filled with 0 when it is added.
                Exec(c, tx, $@"
IF COL_LENGTH('dbo.{tablaFormas}', 'EsMonedero') IS NULL
    ALTER TABLE dbo.{tablaFormas} ADD EsMonedero BIT NOT NULL CONSTRAINT DF_{tablaFormas}_EsMonedero DEFAULT(0);");

                // A Monedero method is inserted only when no row is already flagged EsMonedero = 1
                // and no row is named Monedero. If a row named Monedero exists but is not flagged,
                // nothing is inserted or updated. Only Nombre and EsMonedero are supplied, so any
                // other NOT NULL column without a default on this table would make the INSERT
                // fail.
                Exec(c, tx, $@"
IF COL_LENGTH('dbo.{tablaFormas}', 'EsMonedero') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.{tablaFormas} WHERE EsMonedero = 1)
INSERT INTO dbo.{tablaFormas} (Nombre, EsMonedero)
SELECT N'Monedero', 1
WHERE NOT EXISTS (SELECT 1 FROM dbo.{tablaFormas} WHERE Nombre = N'Monedero');");
            }
        }

        // =====================================================================
        // V338b — FacturasVentas (tabla puente factura ↔ venta, relación 1:N)
        // ---------------------------------------------------------------------
        // Antes el vínculo era 1 factura por venta, y la función dbo.usp_getFacturas
        // usaba OPENQUERY al ERP para cruzar Ventas (IxriZo) contra Facturas (ERP) — ese
        // modelo se abandonó (14-may-2026). Ahora una factura (global o por ticket) puede
        // cubrir varios tickets. El catálogo de facturas (Facturas_Listado / usp_getFacturas)
        // lee esta tabla en vez del OPENQUERY: pesaba ~28-38s y estaba incompleto (100 ventas
        // nuevas, 0 facturas para esas).
        // =====================================================================
        internal static void V338b_FacturasVentas(SqlConnection c, SqlTransaction tx)
        {
            // IdFactura viene del ERP y no tiene UNIQUE → PK compuesta. IdVenta apunta a Venta.id_venta.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.FacturasVentas', N'U') IS NULL
    CREATE TABLE dbo.FacturasVentas (
        IdFactura INT NOT NULL,
        IdVenta   INT NOT NULL,
        CONSTRAINT PK_FacturasVentas PRIMARY KEY CLUSTERED (IdFactura, IdVenta)
    );");

            // Lado ticket-céntrico (¿esta venta ya está facturada?). El lado factura-céntrico
            // (¿qué tickets cubre esta factura?) ya lo cubre el índice por el PK.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.FacturasVentas', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_FacturasVentas_IdVenta'
                     AND object_id = OBJECT_ID(N'dbo.FacturasVentas'))
    CREATE INDEX IX_FacturasVentas_IdVenta ON dbo.FacturasVentas (IdVenta);");
        }
        // =====================================================================
        // V339 — Nómina: catálogos del SAT (incluye los que el anexo marcaba como "en desarrollo")
        // =====================================================================
        internal static void V339_NominaCatalogosSat(SqlConnection c, SqlTransaction tx)
        {
            // The schema work is delegated to the helper with the same connection and transaction,
            // so it commits or rolls back together with the rest of the migration run. V340, V341
            // and V342 look for the sat_nom_* tables when adding their foreign keys and skip those
            // keys if the tables are absent.
            IxriZo.CFDI.SatCatalogosNominaSchemaHelper.AsegurarEsquema(c, tx);
        }

        // =====================================================================
        // V340 — Nómina: tabla de Empleados (fuente del NumEmpleado y del domicilio
        // fiscal del receptor del XML).
        // Va justo después de V339 porque Empleados referencia a los catálogos sat_nom_* por FK.
        // =====================================================================
        internal static void V340_NominaEmpleados(SqlConnection c, SqlTransaction tx)
        {
            // The SAT catalog columns are NVARCHAR(5) keys matched against clave in the sat_nom_*
            // tables. The salary columns use four decimals, while totals elsewhere use two. RFC,
            // CURP and NSS are sized at 13, 18 and 11 characters, and the RFC is made unique
            // below.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Empleados', N'U') IS NULL
CREATE TABLE dbo.Empleados (
    IdEmpleado             INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Empleados PRIMARY KEY,
    Nombre                 NVARCHAR(100)  NOT NULL,
    Apellidos              NVARCHAR(100)  NOT NULL DEFAULT '',
    RFC                    NVARCHAR(13)   NULL,
    CURP                   NVARCHAR(18)   NULL,
    NSS                    NVARCHAR(11)   NULL,
    FechaIngreso           DATE           NOT NULL DEFAULT CAST(GETDATE() AS DATE),
    FechaBaja              DATE           NULL,
    Puesto                 NVARCHAR(100)  NULL,
    SalarioBaseCotiz       DECIMAL(18,4)  NOT NULL DEFAULT 0,
    SalarioDiarioIntegrado DECIMAL(18,4)  NOT NULL DEFAULT 0,
    IdTipoContrato         NVARCHAR(5)    NULL,
    IdTipoJornada          NVARCHAR(5)    NULL,
    IdTipoRegimen          NVARCHAR(5)    NULL,
    IdPeriodicidadPago     NVARCHAR(5)    NULL,
    IdRiesgoPuesto         NVARCHAR(5)    NULL,
    IdUsuario              INT            NULL,
    Activo                 BIT            NOT NULL DEFAULT 1,
    FechaAlta              DATETIME       NOT NULL DEFAULT GETDATE()
);");

            // Five optional foreign keys follow one pattern: each is added only if Empleados and
            // its catalog table both exist and no key with that name exists. If a catalog table is
            // missing, that column is left unchecked, and a later run adds the key once the table
            // appears. The referenced clave column must be a primary key or unique on each catalog
            // for the ALTER to succeed.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.sat_nom_tipo_contrato', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_Empleados_TipoContrato')
    ALTER TABLE dbo.Empleados ADD CONSTRAINT FK_Empleados_TipoContrato
        FOREIGN KEY (IdTipoContrato) REFERENCES dbo.sat_nom_tipo_contrato(clave);

IF OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.sat_nom_tipo_jornada', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_Empleados_TipoJornada')
    ALTER TABLE dbo.Empleados ADD CONSTRAINT FK_Empleados_TipoJornada
        FOREIGN KEY (IdTipoJornada) REFERENCES dbo.sat_nom_tipo_jornada(clave);

IF OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.sat_nom_tipo_regimen', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_Empleados_TipoRegimen')
    ALTER TABLE dbo.Empleados ADD CONSTRAINT FK_Empleados_TipoRegimen
        FOREIGN KEY (IdTipoRegimen) REFERENCES dbo.sat_nom_tipo_regimen(clave);

IF OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.sat_nom_periodicidad_pago', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_Empleados_PeriodicidadPago')
    ALTER TABLE dbo.Empleados ADD CONSTRAINT FK_Empleados_PeriodicidadPago
        FOREIGN KEY (IdPeriodicidadPago) REFERENCES dbo.sat_nom_periodicidad_pago(clave);

IF OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.sat_nom_riesgo_puesto', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_Empleados_RiesgoPuesto')
    ALTER TABLE dbo.Empleados ADD CONSTRAINT FK_Empleados_RiesgoPuesto
        FOREIGN KEY (IdRiesgoPuesto) REFERENCES dbo.sat_nom_riesgo_puesto(clave);");

            // The user link is optional: without a Usuarios table, IdUsuario stays a plain
            // nullable integer.
            if (TablaExisteMig(c, tx, "Usuarios"))
            {
                // Unlike the catalog keys, this check does not look for Usuarios through OBJECT_ID
                // in SQL; it relies on the TablaExisteMig result above.
                Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_Empleados_Usuario')
    ALTER TABLE dbo.Empleados ADD CONSTRAINT FK_Empleados_Usuario
        FOREIGN KEY (IdUsuario) REFERENCES dbo.Usuarios(IdUsuario);");
            }

            // The filter makes the index unique only among non-null RFCs. Two employees without an
            // RFC are accepted, but a second employee with an RFC already on file is rejected.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_Empleados_RFC' AND object_id = OBJECT_ID('dbo.Empleados'))
    CREATE UNIQUE INDEX UX_Empleados_RFC ON dbo.Empleados(RFC) WHERE RFC IS NOT NULL;");
        }
        // =====================================================================
        // V341 — Nómina: conceptos (percepciones/deducciones) del catálogo propio.
        // Va antes de Recibos/Detalle porque el detalle referencia a NominaConceptos por FK.
        // =====================================================================
        internal static void V341_NominaConceptos(SqlConnection c, SqlTransaction tx)
        {
            // The defaults are named DF_NominaConceptos_*, so they can later be dropped or altered
            // by a known name instead of a generated one. EsPercepcion has no default, so every
            // insert must supply it.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaConceptos', N'U') IS NULL
CREATE TABLE dbo.NominaConceptos (
    IdConcepto           INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NominaConceptos PRIMARY KEY,
    Nombre               NVARCHAR(150)  NOT NULL,
    EsPercepcion         BIT            NOT NULL,   -- 1=percepción, 0=deducción
    IdTipoPercepcionSat  NVARCHAR(5)    NULL,       -- FK a sat_nom_tipo_percepcion (si EsPercepcion=1)
    IdTipoDeduccionSat   NVARCHAR(5)    NULL,       -- FK a sat_nom_tipo_deduccion (si EsPercepcion=0)
    FormulaTipo          NVARCHAR(20)   NOT NULL CONSTRAINT DF_NominaConceptos_FormulaTipo DEFAULT ('Manual'), -- Fijo/PorcentajeSBC/Manual
    Valor                DECIMAL(18,4)  NOT NULL CONSTRAINT DF_NominaConceptos_Valor DEFAULT (0),
    Activo               BIT            NOT NULL CONSTRAINT DF_NominaConceptos_Activo DEFAULT (1)
);");

            // Two optional keys, one per SAT type column, each added only when its catalog table
            // exists. Both columns are nullable, so a concept fills only the one that matches its
            // EsPercepcion value.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaConceptos', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.sat_nom_tipo_percepcion', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_NominaConceptos_TipoPercepcion')
    ALTER TABLE dbo.NominaConceptos ADD CONSTRAINT FK_NominaConceptos_TipoPercepcion
        FOREIGN KEY (IdTipoPercepcionSat) REFERENCES dbo.sat_nom_tipo_percepcion(clave);

IF OBJECT_ID(N'dbo.NominaConceptos', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.sat_nom_tipo_deduccion', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_NominaConceptos_TipoDeduccion')
    ALTER TABLE dbo.NominaConceptos ADD CONSTRAINT FK_NominaConceptos_TipoDeduccion
        FOREIGN KEY (IdTipoDeduccionSat) REFERENCES dbo.sat_nom_tipo_deduccion(clave);");

            // Catálogo común mínimo para que las pantallas no arranquen vacías: 3 conceptos.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaConceptos', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.NominaConceptos)
INSERT INTO dbo.NominaConceptos (Nombre, EsPercepcion, IdTipoPercepcionSat, IdTipoDeduccionSat, FormulaTipo) VALUES
(N'Sueldo', 1, N'001', NULL, N'Manual'),
(N'ISR retenido', 0, NULL, N'002', N'Manual'),
(N'Seguridad social (IMSS)', 0, NULL, N'001', N'Manual');");
        }

        // =====================================================================
        // V342 — Nómina: periodos, recibos y detalle (el timbrado lo hace NominaService).
        // =====================================================================
        internal static void V342_NominaPeriodosRecibos(SqlConnection c, SqlTransaction tx)
        {
            // FechaPago and the period dates are required with no defaults, so callers must supply
            // all three. Estado starts as Abierto through a named default, and FechaCierre stays
            // NULL until something sets it.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaPeriodos', N'U') IS NULL
CREATE TABLE dbo.NominaPeriodos (
    IdPeriodo          INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NominaPeriodos PRIMARY KEY,
    FechaInicio        DATE           NOT NULL,
    FechaFin           DATE           NOT NULL,
    FechaPago          DATE           NOT NULL,
    IdPeriodicidadPago NVARCHAR(5)    NULL,
    Estado             NVARCHAR(20)   NOT NULL CONSTRAINT DF_NominaPeriodos_Estado DEFAULT ('Abierto'), -- Abierto/Cerrado
    FechaCierre        DATETIME       NULL,
    FechaAlta          DATETIME       NOT NULL DEFAULT GETDATE()
);");

            // The periodicity link is optional like the employee one: it is added only when the
            // SAT periodicity catalog is present.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaPeriodos', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.sat_nom_periodicidad_pago', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_NominaPeriodos_PeriodicidadPago')
    ALTER TABLE dbo.NominaPeriodos ADD CONSTRAINT FK_NominaPeriodos_PeriodicidadPago
        FOREIGN KEY (IdPeriodicidadPago) REFERENCES dbo.sat_nom_periodicidad_pago(clave);");

            // Both foreign keys here are unconditional, so this CREATE fails if Empleados does not
            // exist yet. That is why V340 must run before this step. UUID is sized at 36
            // characters, the length of a hyphenated GUID in text form. The totals and Neto
            // default to 0 and are stored values.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaRecibos', N'U') IS NULL
CREATE TABLE dbo.NominaRecibos (
    IdRecibo             INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NominaRecibos PRIMARY KEY,
    IdPeriodo            INT            NOT NULL,
    IdEmpleado           INT            NOT NULL,
    Estado               NVARCHAR(20)   NOT NULL CONSTRAINT DF_NominaRecibos_Estado DEFAULT ('Borrador'), -- Borrador/Calculado/Timbrado/Cancelado
    UUID                 NVARCHAR(36)   NULL,
    SelloSat             NVARCHAR(MAX)  NULL,
    FechaTimbrado        DATETIME       NULL,
    TotalPercepciones    DECIMAL(18,2)  NOT NULL DEFAULT 0,
    TotalDeducciones     DECIMAL(18,2)  NOT NULL DEFAULT 0,
    Neto                 DECIMAL(18,2)  NOT NULL DEFAULT 0,
    FechaAlta            DATETIME       NOT NULL DEFAULT GETDATE(),
    CONSTRAINT FK_NominaRecibos_Periodo FOREIGN KEY (IdPeriodo) REFERENCES dbo.NominaPeriodos(IdPeriodo),
    CONSTRAINT FK_NominaRecibos_Empleado FOREIGN KEY (IdEmpleado) REFERENCES dbo.Empleados(IdEmpleado)
);");

            // The unique pair allows at most one receipt per employee per period. Inserting a
            // second receipt for the same employee in the same period is rejected, so
            // recalculating a period has to update the existing receipt rather than insert
            // another.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaRecibos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_NominaRecibos_Periodo_Empleado' AND object_id = OBJECT_ID('dbo.NominaRecibos'))
    CREATE UNIQUE INDEX UX_NominaRecibos_Periodo_Empleado ON dbo.NominaRecibos(IdPeriodo, IdEmpleado);");

            // The detail references NominaConceptos without a guard, so V341 must already have
            // run. All three amounts are nullable, so which ones are filled depends on the
            // concept's kind; no constraint ties them to EsPercepcion.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaReciboDetalle', N'U') IS NULL
CREATE TABLE dbo.NominaReciboDetalle (
    IdDetalle       INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NominaReciboDetalle PRIMARY KEY,
    IdRecibo        INT            NOT NULL,
    IdConcepto      INT            NOT NULL,
    ImporteGravado  DECIMAL(18,2)  NULL,   -- percepciones
    ImporteExento   DECIMAL(18,2)  NULL,   -- percepciones
    Importe         DECIMAL(18,2)  NULL,   -- deducciones (un solo importe, confirmado contra el XSD)
    CONSTRAINT FK_NominaReciboDetalle_Recibo FOREIGN KEY (IdRecibo) REFERENCES dbo.NominaRecibos(IdRecibo),
    CONSTRAINT FK_NominaReciboDetalle_Concepto FOREIGN KEY (IdConcepto) REFERENCES dbo.NominaConceptos(IdConcepto)
);");

            // Supports loading all lines of one receipt. The primary key on IdDetalle does not
            // help that lookup.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaReciboDetalle', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_NominaReciboDetalle_IdRecibo' AND object_id = OBJECT_ID('dbo.NominaReciboDetalle'))
    CREATE INDEX IX_NominaReciboDetalle_IdRecibo ON dbo.NominaReciboDetalle(IdRecibo);");

            // Disability rows hang off a receipt, not an employee, so they are recorded per pay
            // period. Dias defaults to 0 and is stored, not computed from FechaInicio and
            // FechaFin. The foreign key has no cascade, so a receipt with disability rows cannot
            // be deleted first.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaIncapacidades', N'U') IS NULL
CREATE TABLE dbo.NominaIncapacidades (
    IdIncapacidad INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NominaIncapacidades PRIMARY KEY,
    IdRecibo      INT            NOT NULL,
    Tipo          NVARCHAR(5)    NOT NULL,  -- 01=Enfermedad general, 02=Riesgo de trabajo, 03=Maternidad, 04=Paternidad
    FechaInicio   DATE           NOT NULL,
    FechaFin      DATE           NOT NULL,
    Dias          INT            NOT NULL DEFAULT 0,
    Porcentaje    DECIMAL(9,4)   NULL,
    CONSTRAINT FK_NominaIncapacidades_Recibo FOREIGN KEY (IdRecibo) REFERENCES dbo.NominaRecibos(IdRecibo)
);");
        }
        // =====================================================================
        // V343 — Nómina: póliza contable del periodo (cabecera + partidas).
        // Generación automática de asientos; el sub-menú Pólizas ya existía, solo faltaba el motor.
        // =====================================================================
        internal static void V343_NominaPolizas(SqlConnection c, SqlTransaction tx)
        {
            // IdPeriodo has no foreign key to NominaPeriodos but is indexed for lookup by period,
            // and nothing limits a period to one poliza. TotalCargos and TotalAbonos are stored
            // columns, and no constraint ties them to the sum of the partidas.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PolizasNomina', N'U') IS NULL
CREATE TABLE dbo.PolizasNomina (
    IdPoliza      INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdPeriodo     INT            NOT NULL,
    Folio         NVARCHAR(40)   NOT NULL DEFAULT '',
    Fecha         DATETIME       NOT NULL DEFAULT GETDATE(),
    Concepto      NVARCHAR(200)  NOT NULL DEFAULT '',
    TotalCargos   DECIMAL(18,2)  NOT NULL DEFAULT 0,
    TotalAbonos   DECIMAL(18,2)  NOT NULL DEFAULT 0,
    Estatus       NVARCHAR(20)   NOT NULL DEFAULT 'Registrada',
    IdUsuario     INT            NULL,
    FechaCreacion DATETIME       NOT NULL DEFAULT GETDATE()
);

IF OBJECT_ID(N'dbo.PolizasNomina', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_PolizasNomina_Periodo' AND object_id = OBJECT_ID('dbo.PolizasNomina'))
    CREATE INDEX IX_PolizasNomina_Periodo ON dbo.PolizasNomina(IdPeriodo);");

            // ON DELETE CASCADE means deleting a poliza also deletes its partidas. That differs
            // from the receipt and tip detail tables in this file, where a parent with child rows
            // cannot be deleted.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PolizaNominaPartidas', N'U') IS NULL
CREATE TABLE dbo.PolizaNominaPartidas (
    IdPartida INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdPoliza  INT            NOT NULL,
    Cuenta    NVARCHAR(40)   NOT NULL DEFAULT '',
    Concepto  NVARCHAR(200)  NOT NULL DEFAULT '',
    Cargo     DECIMAL(18,2)  NOT NULL DEFAULT 0,
    Abono     DECIMAL(18,2)  NOT NULL DEFAULT 0,
    CONSTRAINT FK_PolizaNominaPartidas_Poliza FOREIGN KEY (IdPoliza)
        REFERENCES dbo.PolizasNomina(IdPoliza) ON DELETE CASCADE
);");
        }
        // =====================================================================
        // V344 — Nómina: importes habituales por empleado (EmpleadoConceptos).
        // Pre-fill de Empleados→Conceptos; el motor sigue leyendo RetencionesNomina como la
        // única fuente de verdad — esta tabla solo alimenta el PUT de retenciones.
        // =====================================================================
        internal static void V344_NominaEmpleadoConceptos(SqlConnection c, SqlTransaction tx)
        {
            // Both foreign keys are unconditional, so Empleados (V340) and NominaConceptos (V341)
            // must exist before this runs. The unique index on (IdEmpleado, IdConcepto) allows
            // only one row per employee and concept; repeated saves must update that row rather
            // than insert a new one. Activo lets a pairing be switched off without deleting it.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EmpleadoConceptos', N'U') IS NULL
CREATE TABLE dbo.EmpleadoConceptos (
    IdEmpleadoConcepto INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EmpleadoConceptos PRIMARY KEY,
    IdEmpleado         INT            NOT NULL,
    IdConcepto         INT            NOT NULL,
    ImporteGravado     DECIMAL(18,2)  NOT NULL DEFAULT 0,  -- percepciones
    ImporteExento      DECIMAL(18,2)  NOT NULL DEFAULT 0,  -- percepciones
    Importe            DECIMAL(18,2)  NOT NULL DEFAULT 0,  -- deducciones
    Activo             BIT            NOT NULL CONSTRAINT DF_EmpleadoConceptos_Activo DEFAULT (1),
    CONSTRAINT FK_EmpleadoConceptos_Empleado FOREIGN KEY (IdEmpleado) REFERENCES dbo.Empleados(IdEmpleado),
    CONSTRAINT FK_EmpleadoConceptos_Concepto FOREIGN KEY (IdConcepto) REFERENCES dbo.NominaConceptos(IdConcepto)
);

IF OBJECT_ID(N'dbo.EmpleadoConceptos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_EmpleadoConceptos_Empleado_Concepto' AND object_id = OBJECT_ID('dbo.EmpleadoConceptos'))
    CREATE UNIQUE INDEX UX_EmpleadoConceptos_Empleado_Concepto ON dbo.EmpleadoConceptos(IdEmpleado, IdConcepto);");
        }
    }
}
