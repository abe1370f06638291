/*
 * Adds schema and reference data for payroll, cash register, invoicing, sales goals and clients as
 * numbered migration steps. Each step takes an open SqlConnection and its SqlTransaction and hands
 * one T-SQL batch at a time to Exec. Every batch carries its own guard (OBJECT_ID, COL_LENGTH,
 * sys.indexes, sys.foreign_keys or NOT EXISTS), so a rerun finds the work done and changes
 * nothing. Within a step the order matters: columns come before the foreign keys that use them,
 * parent tables before child tables, and tables before their indexes. The 2026 ISR and subsidy
 * brackets are inserted per periodicity only when no row for that Vigencia and Periodicidad
 * exists, so an existing partial set is left as it is. V346 and V349 rewrite or delete rows, and
 * the other steps only add structure.
 */
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion;

/// <summary>
/// Pasos de migración que reescriben datos o agregan estructura de forma
/// idempotente: cada paso se protege con un guard "existe / no existe" para
/// poder ejecutarse más de una vez sin efecto adicional.
/// </summary>
internal static partial class Migrations
{
    /// <summary>
    /// Tarifas ISR y tabla de subsidio al empleo 2026, periodicidad mensual (05)
    /// y quincenal (04). Cada bloque se inserta sólo si la vigencia/periodicidad
    /// aún no existe.
    /// </summary>
    internal static void V345_NominaTarifasReales2026(SqlConnection c, SqlTransaction tx)
    {
        // ISR mensual 2026
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaTablaIsr', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.NominaTablaIsr WHERE Vigencia = N'2026' AND Periodicidad = N'05')
INSERT INTO dbo.NominaTablaIsr (Vigencia, Periodicidad, LimiteInferior, LimiteSuperior, CuotaFija, PorcentajeExcedente) VALUES
(N'2026', N'05', 0.01, 844.59, 0.00, 1.92),
(N'2026', N'05', 844.60, 7168.51, 16.22, 6.40),
(N'2026', N'05', 7168.52, 12598.02, 420.95, 10.88),
(N'2026', N'05', 12598.03, 14644.64, 1011.68, 16.00),
(N'2026', N'05', 14644.65, 17533.64, 1339.14, 17.92),
(N'2026', N'05', 17533.65, 35362.83, 1856.84, 21.36),
(N'2026', N'05', 35362.84, 55736.68, 5665.16, 23.52),
(N'2026', N'05', 55736.69, 106410.50, 10457.09, 30.00),
(N'2026', N'05', 106410.51, 141880.66, 25659.23, 32.00),
(N'2026', N'05', 141880.67, 425641.99, 37009.69, 34.00),
(N'2026', N'05', 425642.00, NULL, 133488.54, 35.00);");

        // ISR quincenal 2026
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaTablaIsr', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.NominaTablaIsr WHERE Vigencia = N'2026' AND Periodicidad = N'04')
INSERT INTO dbo.NominaTablaIsr (Vigencia, Periodicidad, LimiteInferior, LimiteSuperior, CuotaFija, PorcentajeExcedente) VALUES
(N'2026', N'04', 0.01, 416.70, 0.00, 1.92),
(N'2026', N'04', 416.71, 3537.15, 7.95, 6.40),
(N'2026', N'04', 3537.16, 6216.15, 207.75, 10.88),
(N'2026', N'04', 6216.16, 7225.95, 499.20, 16.00),
(N'2026', N'04', 7225.96, 8651.40, 660.75, 17.92),
(N'2026', N'04', 8651.41, 17448.75, 916.20, 21.36),
(N'2026', N'04', 17448.76, 27501.60, 2795.25, 23.52),
(N'2026', N'04', 27501.61, 52505.25, 5159.70, 30.00),
(N'2026', N'04', 52505.26, 70006.95, 12660.75, 32.00),
(N'2026', N'04', 70006.96, 210020.70, 18261.30, 34.00),
(N'2026', N'04', 210020.71, NULL, 65866.05, 35.00);");

        // Subsidio mensual 2026
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaTablaSubsidioEmpleo', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.NominaTablaSubsidioEmpleo WHERE Vigencia = N'2026' AND Periodicidad = N'05')
INSERT INTO dbo.NominaTablaSubsidioEmpleo (Vigencia, Periodicidad, LimiteInferior, LimiteSuperior, Subsidio) VALUES
(N'2026', N'05', 0.01, 11492.66, 536.22);");

        // Subsidio quincenal 2026
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaTablaSubsidioEmpleo', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.NominaTablaSubsidioEmpleo WHERE Vigencia = N'2026' AND Periodicidad = N'04')
INSERT INTO dbo.NominaTablaSubsidioEmpleo (Vigencia, Periodicidad, LimiteInferior, LimiteSuperior, Subsidio) VALUES
(N'2026', N'04', 0.01, 5670.72, 264.58);");
    }

    /// <summary>
    /// Las formas de pago tarjeta/transferencia quedan con
    /// AplicaRetirosIncrementos = 1 cuando lo tenían en 0 o NULL. Las demás
    /// formas no se modifican.
    /// </summary>
    internal static void V346_FormasPagoAplicaRetirosNoEfectivo(SqlConnection c, SqlTransaction tx)
    {
        // The UPDATE is wrapped in EXEC so it is compiled only when reached. SQL Server checks the
        // column names of an existing table when the batch is compiled, so a direct UPDATE naming
        // a missing column would fail before the COL_LENGTH guards ran. NULL flags count as 0. A
        // row with EsTarjeta NULL, EsTransferencia 1 and AplicaRetirosIncrementos NULL is set to
        // 1, while a row with both type flags 0 or NULL is untouched. Rows already at 1 are
        // skipped, so a second run updates nothing.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.FormasPago','U') IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago','AplicaRetirosIncrementos') IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago','EsTarjeta') IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago','EsTransferencia') IS NOT NULL
    EXEC('UPDATE dbo.FormasPago
          SET AplicaRetirosIncrementos = 1
          WHERE ISNULL(AplicaRetirosIncrementos,0) = 0
            AND (ISNULL(EsTarjeta,0) = 1 OR ISNULL(EsTransferencia,0) = 1)');");
    }

    /// <summary>
    /// Snapshot de la forma de pago del fondo de caja en el corte y en la
    /// apertura. Columnas sin FK.
    /// </summary>
    internal static void V347_CorteCajaFondoPorForma(SqlConnection c, SqlTransaction tx)
    {
        // Each table has its own guard, so if aperturas_caja is missing the CorteCaja column is
        // still added, and the reverse also holds. The column is a plain nullable INT with no
        // foreign key, so existing rows get NULL and any integer is accepted.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.CorteCaja','U') IS NOT NULL
   AND COL_LENGTH('dbo.CorteCaja','IdFormaPagoFondo') IS NULL
    ALTER TABLE dbo.CorteCaja ADD IdFormaPagoFondo INT NULL;");
        // Same guard pattern for the opening table, using the same column name as on CorteCaja so
        // both snapshots are stored alike.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.aperturas_caja','U') IS NOT NULL
   AND COL_LENGTH('dbo.aperturas_caja','IdFormaPagoFondo') IS NULL
    ALTER TABLE dbo.aperturas_caja ADD IdFormaPagoFondo INT NULL;");
    }

    /// <summary>
    /// Folio propio por forma de pago en los movimientos de caja
    /// (columna folio_forma).
    /// </summary>
    internal static void V348_MovimientosCajaFolioPorForma(SqlConnection c, SqlTransaction tx)
    {
        // Adds the per-payment-method folio as a nullable INT. Existing movement rows are left
        // with NULL, and nothing in this step fills or numbers them.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.movimientos_caja','U') IS NOT NULL
   AND COL_LENGTH('dbo.movimientos_caja','folio_forma') IS NULL
    ALTER TABLE dbo.movimientos_caja ADD folio_forma INT NULL;");
    }

    /// <summary>
    /// Limpieza de datos: borra las filas FORMATO_IMPRESION_* con scope de
    /// tienda o caja cuyo valor está vacío, de modo que aplique el valor global.
    /// </summary>
    internal static void V349_FormatoImpresionSoloScopeGlobal(SqlConnection c, SqlTransaction tx)
    {
        // The brackets escape the underscore, which LIKE otherwise treats as a single-character
        // wildcard; without them a key such as 'FORMATOXIMPRESION...' would also match. Only
        // scoped rows are touched, so a row with both IdTienda and IdCaja NULL is kept even if its
        // value is empty. A Valor that is NULL, empty or only spaces trims to '' and the row is
        // deleted; a row whose Valor is ' A ' stays.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.ConfiguracionSistemaScope','U') IS NOT NULL
    DELETE FROM dbo.ConfiguracionSistemaScope
    WHERE  Clave LIKE 'FORMATO[_]IMPRESION[_]%'
      AND  (IdTienda IS NOT NULL OR IdCaja IS NOT NULL)
      AND  ISNULL(LTRIM(RTRIM(Valor)), '') = '';");
    }

    /// <summary>
    /// Declara columnas y tablas que pueden faltar en el schema:
    /// - Facturas: FechaTimbrado / Cancelada (NOT NULL DEFAULT 0) /
    ///   FechaCancelacion / MotivoCancelacion.
    /// - Ventas.Cancelada (NOT NULL DEFAULT 0).
    /// - MaestroComandas.IdCaja.
    /// - ArticulosCompuestos (composición de artículos) con su índice por
    ///   componente.
    /// </summary>
    internal static void V350_ColumnasFaltantesSinDeclarar(SqlConnection c, SqlTransaction tx)
    {
        // Each of the four Facturas columns has its own guard, so a table that already has some of
        // them only receives the missing ones.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Facturas','U') IS NOT NULL
   AND COL_LENGTH('dbo.Facturas','FechaTimbrado') IS NULL
    ALTER TABLE dbo.Facturas ADD FechaTimbrado DATETIME NULL;");
        // A NOT NULL column added to a table that may already hold rows needs a default, and
        // DEFAULT(0) fills existing invoices with 0. The constraint gets a fixed name rather than
        // a system-generated one.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Facturas','U') IS NOT NULL
   AND COL_LENGTH('dbo.Facturas','Cancelada') IS NULL
    ALTER TABLE dbo.Facturas ADD Cancelada BIT NOT NULL
        CONSTRAINT DF_Facturas_Cancelada DEFAULT(0);");
        // Nullable, so existing invoices and invoices that are not cancelled carry NULL here.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Facturas','U') IS NOT NULL
   AND COL_LENGTH('dbo.Facturas','FechaCancelacion') IS NULL
    ALTER TABLE dbo.Facturas ADD FechaCancelacion DATETIME NULL;");
        // Holds up to 500 characters; existing invoices get NULL.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Facturas','U') IS NOT NULL
   AND COL_LENGTH('dbo.Facturas','MotivoCancelacion') IS NULL
    ALTER TABLE dbo.Facturas ADD MotivoCancelacion NVARCHAR(500) NULL;");
        // Same pattern as Facturas.Cancelada: existing sales rows receive 0 through the named
        // default.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Ventas','U') IS NOT NULL
   AND COL_LENGTH('dbo.Ventas','Cancelada') IS NULL
    ALTER TABLE dbo.Ventas ADD Cancelada BIT NOT NULL
        CONSTRAINT DF_Ventas_Cancelada DEFAULT(0);");
        // Nullable INT without a foreign key; existing orders keep NULL.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.MaestroComandas','U') IS NOT NULL
   AND COL_LENGTH('dbo.MaestroComandas','IdCaja') IS NULL
    ALTER TABLE dbo.MaestroComandas ADD IdCaja INT NULL;");
        // The composite primary key allows each component only once per composite article, so
        // inserting the same pair twice fails. Cantidad defaults to 1 and keeps four decimal
        // places, e.g. 0.2500.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.ArticulosCompuestos','U') IS NULL
CREATE TABLE dbo.ArticulosCompuestos (
    IdArticuloCompuesto  INT           NOT NULL,
    IdArticuloComponente INT           NOT NULL,
    Cantidad             DECIMAL(18,4) NOT NULL
        CONSTRAINT DF_ArticulosCompuestos_Cantidad DEFAULT(1),
    CONSTRAINT PK_ArticulosCompuestos PRIMARY KEY (IdArticuloCompuesto, IdArticuloComponente)
);");
        // The primary key leads with IdArticuloCompuesto, so it serves lookups by composite
        // article but not by component alone; this index covers searches for the composites that
        // use a given component. The name is checked together with this table's object_id, so a
        // same-named index on another table does not block it.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.ArticulosCompuestos','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_ArticulosCompuestos_Componente'
                     AND object_id = OBJECT_ID(N'dbo.ArticulosCompuestos'))
    CREATE INDEX IX_ArticulosCompuestos_Componente
        ON dbo.ArticulosCompuestos (IdArticuloComponente);");
    }

    #region Nómina: catálogos y configuración

    // =================================================================
    // V351: Incidencias de nómina (faltas/permisos y folio IMSS de incapacidades).
    // =================================================================
    internal static void V351_NominaIncidencias(SqlConnection c, SqlTransaction tx)
    {
        // Adds the folio to incapacity records only if that table already exists. It holds up to
        // 30 characters and is NULL for existing rows.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaIncapacidades', N'U') IS NOT NULL AND COL_LENGTH('dbo.NominaIncapacidades', 'FolioIMSS') IS NULL
    ALTER TABLE dbo.NominaIncapacidades ADD FolioIMSS NVARCHAR(30) NULL;");

        // The foreign key requires dbo.NominaRecibos to exist when the table is created. The
        // second IF checks for the table again, so the index is created both on a table made in
        // this batch and on one left without the index by an earlier run. Dias defaults to 0 and
        // is not derived from FechaInicio and FechaFin here.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaFaltasPermisos', N'U') IS NULL
CREATE TABLE dbo.NominaFaltasPermisos (
    IdFaltaPermiso INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NominaFaltasPermisos PRIMARY KEY,
    IdRecibo       INT            NOT NULL,
    Tipo           NVARCHAR(20)   NOT NULL,  -- Falta / PermisoConGoce / PermisoSinGoce
    FechaInicio    DATE           NOT NULL,
    FechaFin       DATE           NOT NULL,
    Dias           INT            NOT NULL DEFAULT 0,
    Motivo         NVARCHAR(200)  NULL,
    CONSTRAINT FK_NominaFaltasPermisos_Recibo FOREIGN KEY (IdRecibo) REFERENCES dbo.NominaRecibos(IdRecibo)
);

IF OBJECT_ID(N'dbo.NominaFaltasPermisos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_NominaFaltasPermisos_IdRecibo' AND object_id = OBJECT_ID('dbo.NominaFaltasPermisos'))
    CREATE INDEX IX_NominaFaltasPermisos_IdRecibo ON dbo.NominaFaltasPermisos(IdRecibo);");
    }

    // =================================================================
    // V352: Metas de ventas por tienda y periodo.
    // =================================================================
    internal static void V352_MetasVentas(SqlConnection c, SqlTransaction tx)
    {
        // IdTienda and IdUsuario are nullable and have no foreign keys. The index column order
        // (IdTienda, TipoPeriodo, Activo) serves filters that give the store first; a filter on
        // TipoPeriodo alone cannot seek on it. FechaAlta defaults to the insert time and Activo to
        // 1.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.MetasVentas', N'U') IS NULL
CREATE TABLE dbo.MetasVentas (
    IdMeta       INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_MetasVentas PRIMARY KEY,
    IdTienda     INT            NULL,
    TipoPeriodo  NVARCHAR(10)   NOT NULL,  -- Diario / Mensual / Anual
    Monto        DECIMAL(18,2)  NOT NULL,
    Observaciones NVARCHAR(300) NULL,
    IdUsuario    INT            NULL,
    FechaAlta    DATETIME       NOT NULL DEFAULT GETDATE(),
    Activo       BIT            NOT NULL DEFAULT 1
);

IF OBJECT_ID(N'dbo.MetasVentas', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_MetasVentas_Tienda_Tipo_Activo' AND object_id = OBJECT_ID('dbo.MetasVentas'))
    CREATE INDEX IX_MetasVentas_Tienda_Tipo_Activo ON dbo.MetasVentas(IdTienda, TipoPeriodo, Activo);");
    }

    // =================================================================
    // V353: Registro patronal IMSS (catálogo + asignación por empleado).
    // =================================================================
    internal static void V353_NominaRegistrosPatronales(SqlConnection c, SqlTransaction tx)
    {
        // Creates only the catalog; the link from employees is added by the next two batches.
        // RegistroPatronal is required and holds up to 20 characters, and Activo defaults to 1.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaRegistrosPatronales', N'U') IS NULL
CREATE TABLE dbo.NominaRegistrosPatronales (
    IdRegistroPatronal INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NominaRegistrosPatronales PRIMARY KEY,
    RegistroPatronal    NVARCHAR(20)  NOT NULL,
    Descripcion         NVARCHAR(200) NULL,
    Activo              BIT           NOT NULL DEFAULT 1,
    FechaAlta           DATETIME      NOT NULL DEFAULT GETDATE()
);");

        // Must run before the foreign key below, which references this column. Existing employees
        // get NULL, which the foreign key permits.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL AND COL_LENGTH('dbo.Empleados', 'IdRegistroPatronal') IS NULL
    ALTER TABLE dbo.Empleados ADD IdRegistroPatronal INT NULL;");

        // Needs both tables, so on a database without the catalog the column exists but stays
        // unconstrained until a later run. The name is looked up in sys.foreign_keys without a
        // table filter, so a constraint with this name anywhere in the database skips the step.
        // Once the key is added, every non-NULL IdRegistroPatronal must match a catalog row.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.NominaRegistrosPatronales', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_Empleados_RegistroPatronal')
    ALTER TABLE dbo.Empleados ADD CONSTRAINT FK_Empleados_RegistroPatronal
        FOREIGN KEY (IdRegistroPatronal) REFERENCES dbo.NominaRegistrosPatronales(IdRegistroPatronal);");
    }

    // =================================================================
    // V354: Control de préstamos (crédito/caja de ahorro) y descuento en nómina.
    // =================================================================
    internal static void V354_NominaPrestamos(SqlConnection c, SqlTransaction tx)
    {
        // The foreign key requires dbo.Empleados. Estado defaults to 'Activo' through a named
        // constraint. MontoTotal, NumeroParcialidades, MontoParcialidad and SaldoPendiente have no
        // defaults and no constraint relating them, so the code that inserts a loan supplies all
        // four values.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaPrestamos', N'U') IS NULL
CREATE TABLE dbo.NominaPrestamos (
    IdPrestamo          INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NominaPrestamos PRIMARY KEY,
    IdEmpleado          INT            NOT NULL,
    FechaOtorgamiento   DATE           NOT NULL,
    MontoTotal          DECIMAL(18,2)  NOT NULL,
    NumeroParcialidades INT            NOT NULL,
    MontoParcialidad    DECIMAL(18,2)  NOT NULL,
    SaldoPendiente      DECIMAL(18,2)  NOT NULL,
    Estado              NVARCHAR(20)   NOT NULL CONSTRAINT DF_NominaPrestamos_Estado DEFAULT (N'Activo'), -- Activo/Liquidado/Cancelado
    Observaciones       NVARCHAR(300)  NULL,
    FechaAlta           DATETIME       NOT NULL DEFAULT GETDATE(),
    CONSTRAINT FK_NominaPrestamos_Empleado FOREIGN KEY (IdEmpleado) REFERENCES dbo.Empleados(IdEmpleado)
);");

        // The index order (IdEmpleado, Estado) serves looking up an employee's loans, optionally
        // narrowed by state.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaPrestamos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_NominaPrestamos_Empleado_Estado' AND object_id = OBJECT_ID('dbo.NominaPrestamos'))
    CREATE INDEX IX_NominaPrestamos_Empleado_Estado ON dbo.NominaPrestamos(IdEmpleado, Estado);");

        // Created after NominaPrestamos because its foreign key references that table; it also
        // requires dbo.NominaRecibos. Fecha defaults to the insert time.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaPrestamosAplicaciones', N'U') IS NULL
CREATE TABLE dbo.NominaPrestamosAplicaciones (
    IdAplicacion INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NominaPrestamosAplicaciones PRIMARY KEY,
    IdPrestamo   INT           NOT NULL,
    IdRecibo     INT           NOT NULL,
    Monto        DECIMAL(18,2) NOT NULL,
    Fecha        DATETIME      NOT NULL DEFAULT GETDATE(),
    CONSTRAINT FK_NominaPrestamosAplicaciones_Prestamo FOREIGN KEY (IdPrestamo) REFERENCES dbo.NominaPrestamos(IdPrestamo),
    CONSTRAINT FK_NominaPrestamosAplicaciones_Recibo FOREIGN KEY (IdRecibo) REFERENCES dbo.NominaRecibos(IdRecibo)
);");

        // Unique on (IdPrestamo, IdRecibo), so a loan can have only one application per receipt. A
        // second deduction of loan 7 on receipt 40 fails on insert instead of being recorded
        // twice.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaPrestamosAplicaciones', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_NominaPrestamosAplicaciones_Prestamo_Recibo' AND object_id = OBJECT_ID('dbo.NominaPrestamosAplicaciones'))
    CREATE UNIQUE INDEX UX_NominaPrestamosAplicaciones_Prestamo_Recibo ON dbo.NominaPrestamosAplicaciones(IdPrestamo, IdRecibo);");
    }

    // =================================================================
    // V355: Registro de horas extra (informativo) por semana de nómina.
    // =================================================================
    internal static void V355_NominaHorasExtra(SqlConnection c, SqlTransaction tx)
    {
        // The foreign key requires dbo.NominaRecibos. FechaSemana marks the week, and
        // HorasExtraSemana keeps 9 digits with 2 decimals, e.g. 12.50.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaHorasExtra', N'U') IS NULL
CREATE TABLE dbo.NominaHorasExtra (
    IdHoraExtra       INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NominaHorasExtra PRIMARY KEY,
    IdRecibo          INT            NOT NULL,
    FechaSemana       DATE           NOT NULL,
    HorasExtraSemana  DECIMAL(9,2)   NOT NULL,
    CONSTRAINT FK_NominaHorasExtra_Recibo FOREIGN KEY (IdRecibo) REFERENCES dbo.NominaRecibos(IdRecibo)
);");

        // Index on IdRecibo serves loading the overtime rows of one receipt.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaHorasExtra', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_NominaHorasExtra_IdRecibo' AND object_id = OBJECT_ID('dbo.NominaHorasExtra'))
    CREATE INDEX IX_NominaHorasExtra_IdRecibo ON dbo.NominaHorasExtra(IdRecibo);");
    }

    /// <summary>
    /// PTU: un reparto por ejercicio con el monto total a repartir y su detalle
    /// por empleado (días trabajados, salario devengado, montos parciales y total,
    /// y el recibo de nómina en que se pagó).
    /// </summary>
    internal static void V356_NominaPtu(SqlConnection c, SqlTransaction tx)
    {
        // The parent table is created first because NominaPtuDetalle references it. Estado
        // defaults to 'Borrador' through a named constraint, and FechaCalculo defaults to the
        // insert time.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaPtuRepartos', N'U') IS NULL
CREATE TABLE dbo.NominaPtuRepartos (
    IdReparto           INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NominaPtuRepartos PRIMARY KEY,
    Ejercicio           INT            NOT NULL,
    MontoTotalARepartir DECIMAL(18,2)  NOT NULL,
    FechaCalculo        DATETIME       NOT NULL DEFAULT GETDATE(),
    Estado              NVARCHAR(20)   NOT NULL CONSTRAINT DF_NominaPtuRepartos_Estado DEFAULT (N'Borrador')
);");

        // Depends on NominaPtuRepartos, Empleados and NominaRecibos all existing. IdRecibo is
        // nullable, so a detail row can exist without a receipt, and the foreign key checks it
        // only when it is set. Days and amounts all default to 0, and the database stores
        // MontoTotal as given rather than computing it from MontoPorDias and MontoPorSalario.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaPtuDetalle', N'U') IS NULL
CREATE TABLE dbo.NominaPtuDetalle (
    IdDetallePtu              INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NominaPtuDetalle PRIMARY KEY,
    IdReparto                 INT            NOT NULL,
    IdEmpleado                INT            NOT NULL,
    DiasTrabajadosEjercicio   INT            NOT NULL DEFAULT 0,
    SalarioDevengadoEjercicio DECIMAL(18,2)  NOT NULL DEFAULT 0,
    MontoPorDias              DECIMAL(18,2)  NOT NULL DEFAULT 0,
    MontoPorSalario           DECIMAL(18,2)  NOT NULL DEFAULT 0,
    MontoTotal                DECIMAL(18,2)  NOT NULL DEFAULT 0,
    IdRecibo                  INT            NULL,
    CONSTRAINT FK_NominaPtuDetalle_Reparto FOREIGN KEY (IdReparto) REFERENCES dbo.NominaPtuRepartos(IdReparto),
    CONSTRAINT FK_NominaPtuDetalle_Empleado FOREIGN KEY (IdEmpleado) REFERENCES dbo.Empleados(IdEmpleado),
    CONSTRAINT FK_NominaPtuDetalle_Recibo FOREIGN KEY (IdRecibo) REFERENCES dbo.NominaRecibos(IdRecibo)
);");

        // Serves loading all detail rows of one distribution.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaPtuDetalle', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_NominaPtuDetalle_Reparto' AND object_id = OBJECT_ID('dbo.NominaPtuDetalle'))
    CREATE INDEX IX_NominaPtuDetalle_Reparto ON dbo.NominaPtuDetalle(IdReparto);");
    }

    /// <summary>
    /// Cálculo anual (ajuste): una fila por empleado/ejercicio con el total
    /// gravado, el ISR retenido acumulado, el ISR anual causado, la diferencia y
    /// el saldo pendiente de aplicar; las aplicaciones registran qué monto se
    /// aplicó en cada recibo de nómina.
    /// </summary>
    internal static void V357_NominaAjusteAnual(SqlConnection c, SqlTransaction tx)
    {
        // AplicaCalculoAnual is NOT NULL with no default, so every insert must supply it. The
        // amount columns default to 0 and are stored as given; the database does not derive
        // Diferencia or SaldoPendienteAplicar from the other totals.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaAjustesAnuales', N'U') IS NULL
CREATE TABLE dbo.NominaAjustesAnuales (
    IdAjuste                  INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NominaAjustesAnuales PRIMARY KEY,
    IdEmpleado                INT            NOT NULL,
    Ejercicio                 INT            NOT NULL,
    AplicaCalculoAnual        BIT            NOT NULL,
    ComunicoDeclaracionPropia BIT            NOT NULL DEFAULT 0,
    TotalGravado              DECIMAL(18,2)  NOT NULL DEFAULT 0,
    IsrRetenidoAcumulado      DECIMAL(18,2)  NOT NULL DEFAULT 0,
    IsrAnualCausado           DECIMAL(18,2)  NOT NULL DEFAULT 0,
    Diferencia                DECIMAL(18,2)  NOT NULL DEFAULT 0,
    SaldoPendienteAplicar     DECIMAL(18,2)  NOT NULL DEFAULT 0,
    FechaCalculo              DATETIME       NOT NULL DEFAULT GETDATE(),
    CONSTRAINT FK_NominaAjustesAnuales_Empleado FOREIGN KEY (IdEmpleado) REFERENCES dbo.Empleados(IdEmpleado)
);");

        // Created after NominaAjustesAnuales because of its foreign key; it also requires
        // dbo.NominaRecibos.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaAjustesAnualesAplicaciones', N'U') IS NULL
CREATE TABLE dbo.NominaAjustesAnualesAplicaciones (
    IdAplicacion INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NominaAjustesAnualesAplicaciones PRIMARY KEY,
    IdAjuste     INT           NOT NULL,
    IdRecibo     INT           NOT NULL,
    Monto        DECIMAL(18,2) NOT NULL,
    Fecha        DATETIME      NOT NULL DEFAULT GETDATE(),
    CONSTRAINT FK_NominaAjustesAnualesAplicaciones_Ajuste FOREIGN KEY (IdAjuste) REFERENCES dbo.NominaAjustesAnuales(IdAjuste),
    CONSTRAINT FK_NominaAjustesAnualesAplicaciones_Recibo FOREIGN KEY (IdRecibo) REFERENCES dbo.NominaRecibos(IdRecibo)
);");

        // Unique on (IdAjuste, IdRecibo), so an adjustment can be applied only once per receipt,
        // and a repeated insert for the same pair fails.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaAjustesAnualesAplicaciones', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_NominaAjustesAnualesAplicaciones_Ajuste_Recibo' AND object_id = OBJECT_ID('dbo.NominaAjustesAnualesAplicaciones'))
    CREATE UNIQUE INDEX UX_NominaAjustesAnualesAplicaciones_Ajuste_Recibo ON dbo.NominaAjustesAnualesAplicaciones(IdAjuste, IdRecibo);");
    }

    /// <summary>
    /// Dispersión bancaria: CLABE del empleado (Empleados.CLABE) y layouts
    /// configurables por campos (ancho fijo o delimitado, encabezado, salto de
    /// línea) para generar el archivo que pide cada banco.
    /// </summary>
    internal static void V358_NominaDispersionBancaria(SqlConnection c, SqlTransaction tx)
    {
        // NVARCHAR(18) fits the 18-digit CLABE; the database applies no format check, and existing
        // employees get NULL.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL AND COL_LENGTH('dbo.Empleados', 'CLABE') IS NULL
    ALTER TABLE dbo.Empleados ADD CLABE NVARCHAR(18) NULL;");

        // With its defaults a new layout is fixed-width, has no header line and uses CRLF line
        // endings. Delimitador is nullable and holds up to 5 characters.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaDispersionLayouts', N'U') IS NULL
CREATE TABLE dbo.NominaDispersionLayouts (
    IdLayout          INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NominaDispersionLayouts PRIMARY KEY,
    Nombre            NVARCHAR(100)  NOT NULL,
    AnchoFijo         BIT            NOT NULL DEFAULT 1,
    Delimitador       NVARCHAR(5)    NULL,
    IncluyeEncabezado BIT            NOT NULL DEFAULT 0,
    SaltoLinea        NVARCHAR(10)   NOT NULL DEFAULT N'CRLF', -- CRLF / LF
    Activo            BIT            NOT NULL DEFAULT 1,
    FechaAlta         DATETIME       NOT NULL DEFAULT GETDATE()
);");

        // Created after NominaDispersionLayouts because of its foreign key. The defaults give a
        // text field, left alignment, space padding, 2 decimals and no implied decimal point.
        // Ancho and NombreCampo are nullable, and ValorFijo holds up to 100 characters of fixed
        // content.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaDispersionCampos', N'U') IS NULL
CREATE TABLE dbo.NominaDispersionCampos (
    IdCampo             INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NominaDispersionCampos PRIMARY KEY,
    IdLayout            INT           NOT NULL,
    Orden               INT           NOT NULL,
    NombreCampo         NVARCHAR(50)  NULL,  -- CLABE/Banco/NombreCompleto/Nombre/Apellidos/RFC/CURP/Monto/NumeroEmpleado/IdRecibo/FechaPago/Referencia
    Tipo                NVARCHAR(10)  NOT NULL DEFAULT N'Texto', -- Texto/Numero/Fecha
    Ancho               INT           NULL,
    Alineacion          NVARCHAR(10)  NOT NULL DEFAULT N'Izquierda',
    CaracterRelleno     NCHAR(1)      NOT NULL DEFAULT N' ',
    FormatoFecha        NVARCHAR(20)  NULL,
    Decimales           INT           NOT NULL DEFAULT 2,
    ImplicaPuntoDecimal BIT           NOT NULL DEFAULT 0,
    ValorFijo           NVARCHAR(100) NULL,
    CONSTRAINT FK_NominaDispersionCampos_Layout FOREIGN KEY (IdLayout) REFERENCES dbo.NominaDispersionLayouts(IdLayout)
);");

        // Index on (IdLayout, Orden) serves reading a layout's fields in their output order.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaDispersionCampos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_NominaDispersionCampos_Layout' AND object_id = OBJECT_ID('dbo.NominaDispersionCampos'))
    CREATE INDEX IX_NominaDispersionCampos_Layout ON dbo.NominaDispersionCampos(IdLayout, Orden);");
    }

    /// <summary>
    /// Tipo de cliente como texto libre (NVARCHAR(60)) en Clientes.
    /// </summary>
    internal static void V359_ClientesTipoCliente(SqlConnection c, SqlTransaction tx)
    {
        // Free text up to 60 characters with no catalog or foreign key; existing clients get NULL.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Clientes', N'U') IS NOT NULL AND COL_LENGTH('dbo.Clientes', 'TipoCliente') IS NULL
    ALTER TABLE dbo.Clientes ADD TipoCliente NVARCHAR(60) NULL;");
    }

    #endregion
}
