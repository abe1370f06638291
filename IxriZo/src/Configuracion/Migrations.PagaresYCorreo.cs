/*
 * Applies a series of additive SQL Server schema changes: new columns, one new table with its
 * indexes, a seeded payroll concept catalog, and relaxed nullability on mail settings. Each method
 * receives the same SqlConnection and SqlTransaction and hands them to Exec together with one
 * T-SQL text per step. Every step first checks with OBJECT_ID, COL_LENGTH, sys.indexes or
 * sys.columns whether its work is still pending. If the target table is absent, the step does
 * nothing. Within a method, later steps can depend on earlier ones, such as an index that needs a
 * column added just before, so their order matters.
 */
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Cambios de esquema. Son idempotentes a nivel de columna: cada sentencia comprueba
    /// <c>IF OBJECT_ID(...) IS NOT NULL AND COL_LENGTH(...) IS NULL</c>, asi que no puede
    /// romperse por repetirse.
    /// </summary>
    internal static partial class Migrations
    {
        /// <summary>
        /// Tres columnas fiscales que ya existían en bases actualizadas pero faltaban en el script
        /// de alta de base nueva.
        /// 
        /// No se hace DROP de ninguna columna sobrante en bases viejas: hay datos escritos en ella
        /// y no compromete nada.
        /// </summary>
        internal static void V360_FiscalColumnasSoloEnCreate(SqlConnection c, SqlTransaction tx)
        {
            // Adding a NOT NULL column to a table that already has rows only succeeds because of
            // the DEFAULT. SQL Server writes 'Pendiente Timbrado' into every existing invoice row,
            // so old invoices read with that status after the migration.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Facturas', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Facturas', 'Estatus') IS NULL
    ALTER TABLE dbo.Facturas ADD Estatus NVARCHAR(30) NOT NULL
        CONSTRAINT DF_Facturas_Estatus DEFAULT('Pendiente Timbrado');");
            // PagosCFDI and RelacionCFDI each get their own guard. One table may already hold
            // RetencionRESICO while the other does not, and only the missing one is altered.
            // Existing rows start at 0.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PagosCFDI', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.PagosCFDI', 'RetencionRESICO') IS NULL
    ALTER TABLE dbo.PagosCFDI ADD RetencionRESICO DECIMAL(18,2) NOT NULL
        CONSTRAINT DF_PagosCFDI_RetencionRESICO DEFAULT(0);");
            // This step mirrors the PagosCFDI step on RelacionCFDI. The constraint name is built
            // from the table name, so the two defaults do not collide in the database namespace.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RelacionCFDI', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.RelacionCFDI', 'RetencionRESICO') IS NULL
    ALTER TABLE dbo.RelacionCFDI ADD RetencionRESICO DECIMAL(18,2) NOT NULL
        CONSTRAINT DF_RelacionCFDI_RetencionRESICO DEFAULT(0);");
        }

        /// <summary>
        /// Moneda, propina y mesero de la propina en los pagos.
        /// </summary>
        internal static void V361_PagosMonedaYPropina(SqlConnection c, SqlTransaction tx)
        {
            // Existing payments are filled with 'MXN' through the default. The column holds three
            // characters and is NOT NULL, so any code inserting payments either passes a currency
            // or gets 'MXN'.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Pagos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Pagos', 'Moneda') IS NULL
    ALTER TABLE dbo.Pagos ADD Moneda NVARCHAR(3) NOT NULL
        CONSTRAINT DF_Pagos_Moneda DEFAULT('MXN');");
            // Existing payments get a tip of 0 rather than NULL. Sums over Propina therefore need
            // no null handling.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Pagos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Pagos', 'Propina') IS NULL
    ALTER TABLE dbo.Pagos ADD Propina DECIMAL(18,2) NOT NULL
        CONSTRAINT DF_Pagos_Propina DEFAULT(0);");
            // The column is nullable and has no default, so every existing payment ends up with
            // NULL. No foreign key is declared here, so the database does not check the value
            // against any other table.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Pagos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Pagos', 'IdMeseroPropina') IS NULL
    ALTER TABLE dbo.Pagos ADD IdMeseroPropina INT NULL;");
        }

        /// <summary>Niveles de stock por articulo (reabastecimiento). 0 = no calculado.</summary>
        internal static void V362_ArticulosNivelesStock(SqlConnection c, SqlTransaction tx)
        {
            // DECIMAL(18,4) allows fractional stock levels with four decimals. The default 0 marks
            // existing articles as not yet calculated, as the method summary states.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Articulos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos', 'StockMinimo') IS NULL
    ALTER TABLE dbo.Articulos ADD StockMinimo DECIMAL(18,4) NOT NULL
        CONSTRAINT DF_Articulos_StockMinimo DEFAULT(0);");
            // This step gets the same type and 0 default as StockMinimo. After the migration both
            // bounds are 0 for every existing article until something recalculates them.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Articulos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos', 'StockMaximo') IS NULL
    ALTER TABLE dbo.Articulos ADD StockMaximo DECIMAL(18,4) NOT NULL
        CONSTRAINT DF_Articulos_StockMaximo DEFAULT(0);");
            // Unlike the two stock bounds, existing articles receive 7 here, not 0. Code that
            // treats 0 as "not calculated" does not apply to this column.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Articulos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos', 'LeadTime') IS NULL
    ALTER TABLE dbo.Articulos ADD LeadTime INT NOT NULL
        CONSTRAINT DF_Articulos_LeadTime DEFAULT(7);");
        }

        /// <summary>No-op.</summary>
        internal static void V363_RefrescarVistasCongeladas(SqlConnection c, SqlTransaction tx) { }

        /// <summary>
        /// Catalogo base de conceptos de percepcion y deduccion SAT.
        /// 
        /// Es puramente aditivo: solo inserta los conceptos que falten, no borra ni altera nada.
        /// </summary>
        internal static void V364_NominaConceptosPrecargados(SqlConnection c, SqlTransaction tx)
        {
            // Each of the twelve concepts, seven perceptions and five deductions, is inserted only
            // when no row already has the same EsPercepcion flag and SAT code. The match ignores
            // Nombre, so a concept renamed by the user is not inserted again, and a rerun inserts
            // nothing. Perceptions fill IdTipoPercepcionSat and deductions fill
            // IdTipoDeduccionSat. The other code column is left out of each INSERT. Every seeded
            // row uses FormulaTipo 'Manual'.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaConceptos', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM dbo.NominaConceptos WHERE EsPercepcion=1 AND IdTipoPercepcionSat=N'001')
        INSERT INTO dbo.NominaConceptos (Nombre, EsPercepcion, IdTipoPercepcionSat, FormulaTipo) VALUES (N'Sueldo', 1, N'001', N'Manual');

    IF NOT EXISTS (SELECT 1 FROM dbo.NominaConceptos WHERE EsPercepcion=1 AND IdTipoPercepcionSat=N'002')
        INSERT INTO dbo.NominaConceptos (Nombre, EsPercepcion, IdTipoPercepcionSat, FormulaTipo) VALUES (N'Aguinaldo', 1, N'002', N'Manual');

    IF NOT EXISTS (SELECT 1 FROM dbo.NominaConceptos WHERE EsPercepcion=1 AND IdTipoPercepcionSat=N'003')
        INSERT INTO dbo.NominaConceptos (Nombre, EsPercepcion, IdTipoPercepcionSat, FormulaTipo) VALUES (N'PTU', 1, N'003', N'Manual');

    IF NOT EXISTS (SELECT 1 FROM dbo.NominaConceptos WHERE EsPercepcion=1 AND IdTipoPercepcionSat=N'019')
        INSERT INTO dbo.NominaConceptos (Nombre, EsPercepcion, IdTipoPercepcionSat, FormulaTipo) VALUES (N'Horas extra', 1, N'019', N'Manual');

    IF NOT EXISTS (SELECT 1 FROM dbo.NominaConceptos WHERE EsPercepcion=1 AND IdTipoPercepcionSat=N'021')
        INSERT INTO dbo.NominaConceptos (Nombre, EsPercepcion, IdTipoPercepcionSat, FormulaTipo) VALUES (N'Prima vacacional', 1, N'021', N'Manual');

    IF NOT EXISTS (SELECT 1 FROM dbo.NominaConceptos WHERE EsPercepcion=1 AND IdTipoPercepcionSat=N'022')
        INSERT INTO dbo.NominaConceptos (Nombre, EsPercepcion, IdTipoPercepcionSat, FormulaTipo) VALUES (N'Prima de antigüedad', 1, N'022', N'Manual');

    IF NOT EXISTS (SELECT 1 FROM dbo.NominaConceptos WHERE EsPercepcion=1 AND IdTipoPercepcionSat=N'023')
        INSERT INTO dbo.NominaConceptos (Nombre, EsPercepcion, IdTipoPercepcionSat, FormulaTipo) VALUES (N'Pagos por separación (indemnización)', 1, N'023', N'Manual');

    IF NOT EXISTS (SELECT 1 FROM dbo.NominaConceptos WHERE EsPercepcion=0 AND IdTipoDeduccionSat=N'001')
        INSERT INTO dbo.NominaConceptos (Nombre, EsPercepcion, IdTipoDeduccionSat, FormulaTipo) VALUES (N'Seguridad social (IMSS)', 0, N'001', N'Manual');

    IF NOT EXISTS (SELECT 1 FROM dbo.NominaConceptos WHERE EsPercepcion=0 AND IdTipoDeduccionSat=N'002')
        INSERT INTO dbo.NominaConceptos (Nombre, EsPercepcion, IdTipoDeduccionSat, FormulaTipo) VALUES (N'ISR retenido', 0, N'002', N'Manual');

    IF NOT EXISTS (SELECT 1 FROM dbo.NominaConceptos WHERE EsPercepcion=0 AND IdTipoDeduccionSat=N'005')
        INSERT INTO dbo.NominaConceptos (Nombre, EsPercepcion, IdTipoDeduccionSat, FormulaTipo) VALUES (N'INFONAVIT (aportaciones)', 0, N'005', N'Manual');

    IF NOT EXISTS (SELECT 1 FROM dbo.NominaConceptos WHERE EsPercepcion=0 AND IdTipoDeduccionSat=N'007')
        INSERT INTO dbo.NominaConceptos (Nombre, EsPercepcion, IdTipoDeduccionSat, FormulaTipo) VALUES (N'Pensión alimenticia', 0, N'007', N'Manual');

    IF NOT EXISTS (SELECT 1 FROM dbo.NominaConceptos WHERE EsPercepcion=0 AND IdTipoDeduccionSat=N'012')
        INSERT INTO dbo.NominaConceptos (Nombre, EsPercepcion, IdTipoDeduccionSat, FormulaTipo) VALUES (N'Préstamo / anticipo de nómina', 0, N'012', N'Manual');
END");
        }

        /// <summary>
        /// RowGuid en las tablas de puntos, monederos y movimientos de monedero, para cruzar
        /// registros entre sucursales por un identificador propio.
        /// 
        /// El indice unico filtrado es una red extra: si dos registros llegaran a compartir RowGuid
        /// (por ejemplo, al duplicar la base), el alta se rechaza en vez de mezclar dos saldos distintos.
        /// </summary>
        internal static void V365_SyncLealtadMonedero(SqlConnection c, SqlTransaction tx)
        {
            // The three table names are literals in this array and are interpolated into object
            // names, constraint names and index names. Each pass runs two statements against one
            // table. If a table is missing, both statements do nothing for it.
            foreach (var tabla in new[] { "PuntosClientes", "Monederos", "MovimientosMonedero" })
            {
                // Adding a nullable column with a DEFAULT, and without WITH VALUES, leaves
                // existing rows at NULL in SQL Server. Only rows inserted afterwards receive
                // NEWID(). After the first run the old rows therefore have no RowGuid.
                Exec(c, tx, $@"
IF OBJECT_ID(N'dbo.{tabla}', N'U') IS NOT NULL AND COL_LENGTH('dbo.{tabla}','RowGuid') IS NULL
    ALTER TABLE dbo.{tabla} ADD RowGuid UNIQUEIDENTIFIER NULL CONSTRAINT DF_{tabla}_RowGuid DEFAULT NEWID();");
                // This runs after the ADD because it needs the column to exist. The filter WHERE
                // RowGuid IS NOT NULL keeps the many NULL rows left by the previous step from
                // colliding in the unique index. Only assigned GUIDs must be distinct. The
                // existence check looks for the index by name.
                Exec(c, tx, $@"
IF OBJECT_ID(N'dbo.{tabla}', N'U') IS NOT NULL AND COL_LENGTH('dbo.{tabla}','RowGuid') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'UX_{tabla}_RowGuid' AND object_id = OBJECT_ID(N'dbo.{tabla}'))
    CREATE UNIQUE NONCLUSTERED INDEX UX_{tabla}_RowGuid ON dbo.{tabla} (RowGuid) WHERE RowGuid IS NOT NULL;");
            }
        }

        /// <summary>
        /// Pagares (art. 170 LGTOC) sobre las ventas a credito, con reimpresion controlada y
        /// cancelacion con motivo.
        /// </summary>
        internal static void V366_Pagares(SqlConnection c, SqlTransaction tx)
        {
            // La bandera por forma de pago (en vez de "efectivo sí / tarjeta no") para que cada
            // negocio declare cuándo aplica sin tocar código.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.FormasPago', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago', 'ImprimePagare') IS NULL
    ALTER TABLE dbo.FormasPago ADD ImprimePagare BIT NOT NULL
        CONSTRAINT DF_FormasPago_ImprimePagare DEFAULT(0);");

            // The column is nullable with no default, so existing sales keep NULL. The
            // per-installment due dates live in Pagares.FechaVencimiento, which is NOT NULL.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Ventas', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Ventas', 'FechaVencimiento') IS NULL
    ALTER TABLE dbo.Ventas ADD FechaVencimiento DATE NULL;");

            // The table is created only when it is missing. If a Pagares table already exists with
            // a different shape, this statement changes none of its columns. IdCliente is
            // required, while IdVenta, IdTienda, IdCaja and IdUsuario may be NULL. For example, a
            // credit sale split in three produces three rows with Parcialidad 1, 2 and 3, each
            // with TotalParcialidades 3. Because RowGuid exists from creation, every row inserted
            // later gets NEWID().
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Pagares', N'U') IS NULL
CREATE TABLE dbo.Pagares (
    IdPagare              INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Pagares PRIMARY KEY,
    Folio                 NVARCHAR(30)   NOT NULL,
    IdVenta               INT            NULL,
    IdCliente             INT            NOT NULL,
    IdTienda              INT            NULL,
    IdCaja                INT            NULL,
    IdUsuario             INT            NULL,

    -- Serie de parcialidades: un renglon = un pagare = una fecha unica de vencimiento.
    Parcialidad           INT            NOT NULL CONSTRAINT DF_Pagares_Parcialidad DEFAULT(1),
    TotalParcialidades    INT            NOT NULL CONSTRAINT DF_Pagares_TotalParc DEFAULT(1),

    -- Requisitos del art. 170 LGTOC, congelados al emitir.
    FechaSuscripcion      DATETIME       NOT NULL,
    LugarSuscripcion      NVARCHAR(200)  NOT NULL,
    FechaVencimiento      DATE           NOT NULL,
    LugarPago             NVARCHAR(200)  NOT NULL,
    Importe               DECIMAL(18,2)  NOT NULL,
    ImporteLetra          NVARCHAR(400)  NOT NULL,
    Moneda                NVARCHAR(3)    NOT NULL CONSTRAINT DF_Pagares_Moneda DEFAULT('MXN'),

    -- Beneficiario = la TIENDA (acreedor). Suscriptor = el CLIENTE (deudor). Invertirlos deja el
    -- titulo a favor del propio deudor y lo vuelve inservible: por eso son columnas separadas y
    -- ambas obligatorias en el nombre.
    BeneficiarioNombre    NVARCHAR(250)  NOT NULL,
    BeneficiarioRFC       NVARCHAR(20)   NULL,
    BeneficiarioDomicilio NVARCHAR(400)  NULL,
    SuscriptorNombre      NVARCHAR(250)  NOT NULL,
    SuscriptorRFC         NVARCHAR(20)   NULL,
    SuscriptorDomicilio   NVARCHAR(400)  NULL,
    SuscriptorTelefono    NVARCHAR(50)   NULL,

    InteresMoratorioPct   DECIMAL(9,4)   NULL,
    NoNegociable          BIT            NOT NULL CONSTRAINT DF_Pagares_NoNegociable DEFAULT(1),

    -- Un pagare NO se borra: se cancela dejando rastro de quien y por que.
    Cancelado             BIT            NOT NULL CONSTRAINT DF_Pagares_Cancelado DEFAULT(0),
    FechaCancelado        DATETIME       NULL,
    IdUsuarioCancela      INT            NULL,
    MotivoCancelacion     NVARCHAR(300)  NULL,

    -- Reimprimir es legitimo (se extravia, se moja), pero deja rastro: dos originales firmados por
    -- el mismo adeudo son dos titulos cobrables.
    Reimpresiones         INT            NOT NULL CONSTRAINT DF_Pagares_Reimpresiones DEFAULT(0),
    FechaAlta             DATETIME       NOT NULL CONSTRAINT DF_Pagares_FechaAlta DEFAULT(GETDATE()),
    RowGuid               UNIQUEIDENTIFIER NULL CONSTRAINT DF_Pagares_RowGuid DEFAULT NEWID()
);");

            // Folio is NOT NULL, so the unique index needs no filter. It does not look at
            // Cancelado, so a cancelled pagare still holds its folio and a new one cannot reuse
            // it.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Pagares', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'UX_Pagares_Folio' AND object_id = OBJECT_ID(N'dbo.Pagares'))
    CREATE UNIQUE NONCLUSTERED INDEX UX_Pagares_Folio ON dbo.Pagares (Folio);");

            // This index is not unique because one sale can carry several pagares, one per
            // installment. Pagares with IdVenta NULL are indexed too.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Pagares', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_Pagares_Venta' AND object_id = OBJECT_ID(N'dbo.Pagares'))
    CREATE INDEX IX_Pagares_Venta ON dbo.Pagares (IdVenta);");

            // IdCliente leads the key, so the index serves searches of one client's pagares
            // ordered or ranged by due date. It does not help queries that filter only on
            // FechaVencimiento.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Pagares', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_Pagares_Cliente_Vence' AND object_id = OBJECT_ID(N'dbo.Pagares'))
    CREATE INDEX IX_Pagares_Cliente_Vence ON dbo.Pagares (IdCliente, FechaVencimiento);");

            // The same filtered unique RowGuid index is used as on the loyalty tables. The
            // COL_LENGTH check skips it when a pre-existing Pagares table lacks RowGuid, because
            // the CREATE TABLE step above would not have added the column.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Pagares', N'U') IS NOT NULL AND COL_LENGTH('dbo.Pagares','RowGuid') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'UX_Pagares_RowGuid' AND object_id = OBJECT_ID(N'dbo.Pagares'))
    CREATE UNIQUE NONCLUSTERED INDEX UX_Pagares_RowGuid ON dbo.Pagares (RowGuid) WHERE RowGuid IS NOT NULL;");
        }

        /// <summary>
        /// Columnas que el POS escribe pero que ningun script de alta de base creaba: saldo de
        /// proveedores y los campos de recetas.
        /// </summary>
        internal static void V367_AltaBaseNuevaColumnasFaltantes(SqlConnection c, SqlTransaction tx)
        {
            // Existing suppliers start with a balance of 0 through the default. The NOT NULL lets
            // readers of SaldoActual skip null handling.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Proveedores', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Proveedores', 'SaldoActual') IS NULL
    ALTER TABLE dbo.Proveedores ADD SaldoActual DECIMAL(18,2) NOT NULL
        CONSTRAINT DF_Proveedores_SaldoActual DEFAULT(0);");

            // All ten columns are nullable with no default, so adding them leaves existing recipe
            // data untouched. Each column is checked on its own, so a table that already has some
            // of them receives only the rest.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Recetas', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Recetas','FolioReceta')        IS NULL ALTER TABLE dbo.Recetas ADD FolioReceta        VARCHAR(50)    NULL;
    IF COL_LENGTH('dbo.Recetas','FolioInterno')       IS NULL ALTER TABLE dbo.Recetas ADD FolioInterno       VARCHAR(30)    NULL;
    IF COL_LENGTH('dbo.Recetas','IdMedico')           IS NULL ALTER TABLE dbo.Recetas ADD IdMedico           INT            NULL;
    IF COL_LENGTH('dbo.Recetas','NombrePaciente')     IS NULL ALTER TABLE dbo.Recetas ADD NombrePaciente     VARCHAR(200)   NULL;
    IF COL_LENGTH('dbo.Recetas','EdadPaciente')       IS NULL ALTER TABLE dbo.Recetas ADD EdadPaciente       INT            NULL;
    IF COL_LENGTH('dbo.Recetas','SexoPaciente')       IS NULL ALTER TABLE dbo.Recetas ADD SexoPaciente       CHAR(1)        NULL;
    IF COL_LENGTH('dbo.Recetas','IdTipoReceta')       IS NULL ALTER TABLE dbo.Recetas ADD IdTipoReceta       INT            NULL;
    IF COL_LENGTH('dbo.Recetas','ImagenReceta')       IS NULL ALTER TABLE dbo.Recetas ADD ImagenReceta       VARBINARY(MAX) NULL;
    IF COL_LENGTH('dbo.Recetas','Observaciones')      IS NULL ALTER TABLE dbo.Recetas ADD Observaciones      VARCHAR(500)   NULL;
    IF COL_LENGTH('dbo.Recetas','UsuarioRegistro')    IS NULL ALTER TABLE dbo.Recetas ADD UsuarioRegistro    VARCHAR(50)    NULL;
END");

            // These four columns are NOT NULL, so their defaults fill existing recipes. After the
            // migration an old recipe reads as 'PENDIENTE' with 0 of 1 fills and Retenida 0. The
            // outer table check covers all four checks at once.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Recetas', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Recetas','Estado') IS NULL
        ALTER TABLE dbo.Recetas ADD Estado VARCHAR(20) NOT NULL
            CONSTRAINT DF_Recetas_Estado DEFAULT('PENDIENTE');
    IF COL_LENGTH('dbo.Recetas','MaxSurtidos') IS NULL
        ALTER TABLE dbo.Recetas ADD MaxSurtidos INT NOT NULL
            CONSTRAINT DF_Recetas_MaxSurtidos DEFAULT(1);
    IF COL_LENGTH('dbo.Recetas','SurtidosRealizados') IS NULL
        ALTER TABLE dbo.Recetas ADD SurtidosRealizados INT NOT NULL
            CONSTRAINT DF_Recetas_SurtidosRealizados DEFAULT(0);
    IF COL_LENGTH('dbo.Recetas','Retenida') IS NULL
        ALTER TABLE dbo.Recetas ADD Retenida BIT NOT NULL
            CONSTRAINT DF_Recetas_Retenida DEFAULT(0);
END");

            // Detail lines get the same 'PENDIENTE' default as the recipe header. Existing header
            // and detail rows therefore start in the same state.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RecetaDetalle', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.RecetaDetalle','Estado') IS NULL
    ALTER TABLE dbo.RecetaDetalle ADD Estado VARCHAR(20) NOT NULL
        CONSTRAINT DF_RecetaDetalle_Estado DEFAULT('PENDIENTE');");
        }

        /// <summary>
        /// Envio de correo por OAuth2 / Microsoft Graph, ademas del SMTP por clave que ya existia.
        /// 
        /// Las columnas son aditivas y de defaults seguros: las filas existentes quedan con
        /// Proveedor='SMTP', que es la conducta de siempre. Smtp, Puerto, Usuario y Password pasan a
        /// aceptar NULL, porque una configuracion de Graph no los usa.
        /// </summary>
        internal static void V368_CorreoGraphOAuth(SqlConnection c, SqlTransaction tx)
        {
            // A fresh install creates the table with Smtp, Puerto, Usuario and Password already
            // nullable, so the ALTER COLUMN step below finds nothing to change. Proveedor and the
            // OAuth columns are absent here on purpose, because the next statement adds them for
            // both new and existing tables. That is why this step must run first.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ConfigCorreo', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ConfigCorreo(
        IdConfigCorreo   INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Smtp             NVARCHAR(200)  NULL,
        Puerto           INT            NULL,
        Usuario          NVARCHAR(200)  NULL,
        Password         NVARCHAR(1024) NULL,
        Ssl              BIT            NOT NULL CONSTRAINT DF_ConfigCorreo_Ssl DEFAULT(1),
        NombreRemitente  NVARCHAR(200)  NULL,
        FechaModificacion DATETIME      NOT NULL CONSTRAINT DF_ConfigCorreo_Fecha DEFAULT(GETDATE())
    );
END");
            // Proveedor is NOT NULL with default 'SMTP', so every existing configuration row is
            // filled with 'SMTP' when the column is added. The OAuth fields are nullable, and
            // RefreshToken uses NVARCHAR(MAX), so token length has no fixed cap.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ConfigCorreo', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.ConfigCorreo','Proveedor') IS NULL
        ALTER TABLE dbo.ConfigCorreo ADD Proveedor NVARCHAR(20) NOT NULL
            CONSTRAINT DF_ConfigCorreo_Proveedor DEFAULT('SMTP');
    IF COL_LENGTH('dbo.ConfigCorreo','TenantId')     IS NULL ALTER TABLE dbo.ConfigCorreo ADD TenantId     NVARCHAR(100)  NULL;
    IF COL_LENGTH('dbo.ConfigCorreo','ClientId')     IS NULL ALTER TABLE dbo.ConfigCorreo ADD ClientId     NVARCHAR(100)  NULL;
    IF COL_LENGTH('dbo.ConfigCorreo','ClientSecret') IS NULL ALTER TABLE dbo.ConfigCorreo ADD ClientSecret NVARCHAR(1024) NULL;
    IF COL_LENGTH('dbo.ConfigCorreo','RefreshToken') IS NULL ALTER TABLE dbo.ConfigCorreo ADD RefreshToken NVARCHAR(MAX)  NULL;
    IF COL_LENGTH('dbo.ConfigCorreo','CuentaEnvio')  IS NULL ALTER TABLE dbo.ConfigCorreo ADD CuentaEnvio  NVARCHAR(200)  NULL;
END");
            // sys.columns.is_nullable = 0 selects only the columns that are still NOT NULL, so a
            // rerun issues no ALTER COLUMN. ALTER COLUMN restates the whole definition, so the
            // type written in each statement becomes the column's type.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ConfigCorreo', N'U') IS NOT NULL
BEGIN
    IF EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.ConfigCorreo')
                 AND name = 'Smtp' AND is_nullable = 0)
        ALTER TABLE dbo.ConfigCorreo ALTER COLUMN Smtp NVARCHAR(200) NULL;

    IF EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.ConfigCorreo')
                 AND name = 'Usuario' AND is_nullable = 0)
        ALTER TABLE dbo.ConfigCorreo ALTER COLUMN Usuario NVARCHAR(200) NULL;

    IF EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.ConfigCorreo')
                 AND name = 'Password' AND is_nullable = 0)
        ALTER TABLE dbo.ConfigCorreo ALTER COLUMN Password NVARCHAR(1024) NULL;

    IF EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.ConfigCorreo')
                 AND name = 'Puerto' AND is_nullable = 0)
        ALTER TABLE dbo.ConfigCorreo ALTER COLUMN Puerto INT NULL;
END");
            // This runs after Proveedor exists and rewrites rows whose value is NULL, empty or
            // only spaces to 'SMTP'. For example, '   ' trims to '' and becomes 'SMTP'. Rows with
            // any other text are left as they are.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ConfigCorreo', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.ConfigCorreo','Proveedor') IS NOT NULL
    UPDATE dbo.ConfigCorreo SET Proveedor = 'SMTP'
     WHERE Proveedor IS NULL OR LTRIM(RTRIM(Proveedor)) = '';");
        }

        /// <summary>
        /// Domicilio desglosado de cliente y domicilio de entrega.
        /// 
        /// CFDI4 pide calle, colonia, ciudad, estado y codigo postal como elementos separados.
        /// Las columnas viejas se CONSERVAN por compatibilidad con el resto del sistema.
        /// </summary>
        internal static void V369_ClienteDomicilioDesglosadoYEntrega(SqlConnection c, SqlTransaction tx)
        {
            // Fiscal: columnas NUEVAS que falta crear. Las viejas ya existen y se dejan tal cual.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Clientes', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Clientes','Calle')          IS NULL ALTER TABLE dbo.Clientes ADD Calle          NVARCHAR(200) NULL;
    IF COL_LENGTH('dbo.Clientes','NumeroExterior') IS NULL ALTER TABLE dbo.Clientes ADD NumeroExterior NVARCHAR(30)  NULL;
    IF COL_LENGTH('dbo.Clientes','NumeroInterior') IS NULL ALTER TABLE dbo.Clientes ADD NumeroInterior NVARCHAR(30)  NULL;
    IF COL_LENGTH('dbo.Clientes','Colonia')        IS NULL ALTER TABLE dbo.Clientes ADD Colonia        NVARCHAR(150) NULL;
    IF COL_LENGTH('dbo.Clientes','Municipio')      IS NULL ALTER TABLE dbo.Clientes ADD Municipio      NVARCHAR(150) NULL;
    IF COL_LENGTH('dbo.Clientes','Ciudad')         IS NULL ALTER TABLE dbo.Clientes ADD Ciudad         NVARCHAR(150) NULL;
    IF COL_LENGTH('dbo.Clientes','Estado')         IS NULL ALTER TABLE dbo.Clientes ADD Estado         NVARCHAR(100) NULL;
    IF COL_LENGTH('dbo.Clientes','Pais')           IS NULL ALTER TABLE dbo.Clientes ADD Pais           NVARCHAR(100) NULL;
    IF COL_LENGTH('dbo.Clientes','Referencias')    IS NULL ALTER TABLE dbo.Clientes ADD Referencias    NVARCHAR(500) NULL;
END");

            // Domicilio de ENTREGA. Para que el repartidor llegue a donde el cliente pide, no a donde
            // esta su razon social. Es independiente del fiscal: un cliente puede pedir a la oficina y
            // facturar a su casa.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Clientes', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Clientes','EntregaCalle')          IS NULL ALTER TABLE dbo.Clientes ADD EntregaCalle          NVARCHAR(200) NULL;
    IF COL_LENGTH('dbo.Clientes','EntregaNumeroExterior') IS NULL ALTER TABLE dbo.Clientes ADD EntregaNumeroExterior NVARCHAR(30)  NULL;
    IF COL_LENGTH('dbo.Clientes','EntregaNumeroInterior') IS NULL ALTER TABLE dbo.Clientes ADD EntregaNumeroInterior NVARCHAR(30)  NULL;
    IF COL_LENGTH('dbo.Clientes','EntregaColonia')        IS NULL ALTER TABLE dbo.Clientes ADD EntregaColonia        NVARCHAR(150) NULL;
    IF COL_LENGTH('dbo.Clientes','EntregaMunicipio')      IS NULL ALTER TABLE dbo.Clientes ADD EntregaMunicipio      NVARCHAR(150) NULL;
    IF COL_LENGTH('dbo.Clientes','EntregaCiudad')         IS NULL ALTER TABLE dbo.Clientes ADD EntregaCiudad         NVARCHAR(150) NULL;
    IF COL_LENGTH('dbo.Clientes','EntregaEstado')         IS NULL ALTER TABLE dbo.Clientes ADD EntregaEstado         NVARCHAR(100) NULL;
    IF COL_LENGTH('dbo.Clientes','EntregaPais')           IS NULL ALTER TABLE dbo.Clientes ADD EntregaPais           NVARCHAR(100) NULL;
    IF COL_LENGTH('dbo.Clientes','EntregaCodigoPostal')   IS NULL ALTER TABLE dbo.Clientes ADD EntregaCodigoPostal   NVARCHAR(10)  NULL;
    IF COL_LENGTH('dbo.Clientes','EntregaReferencias')    IS NULL ALTER TABLE dbo.Clientes ADD EntregaReferencias    NVARCHAR(500) NULL;
    IF COL_LENGTH('dbo.Clientes','EntregaTelefono')       IS NULL ALTER TABLE dbo.Clientes ADD EntregaTelefono       NVARCHAR(50)  NULL;
    IF COL_LENGTH('dbo.Clientes','EntregaDireccion')      IS NULL ALTER TABLE dbo.Clientes ADD EntregaDireccion      NVARCHAR(500) NULL;

    -- Bandera de 'la entrega es en el mismo domicilio fiscal'. Arranca en 0 y NO se infiere
    -- comparando textos: dos domicilios que hoy se escriben igual pueden separarse mañana, y
    -- adivinar dejaria al usuario sin saber por que se le movio una direccion que no toco.
    IF COL_LENGTH('dbo.Clientes','EntregaMismoQueFiscal') IS NULL
        ALTER TABLE dbo.Clientes ADD EntregaMismoQueFiscal BIT NOT NULL
            CONSTRAINT DF_Clientes_EntregaMismoFiscal DEFAULT(0);
END");
        }
    }
}
