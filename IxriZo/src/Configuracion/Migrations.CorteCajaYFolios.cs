using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion
{
    internal static partial class Migrations
    {
        // v1.8.0 — Pieza clave: el canal de venta libre se materializa como el
        // artículo '0' (Clave "0") de la tabla Articulos. El cajero captura
        // en el POS la descripción y el precio, y cada venta registrada queda
        // guardada en VentasArticuloLibre (tabla propia) para poder consultar
        // los artículos libres después (reportes / historial).
        //
        // VentasCaptura NO se toca: esa tabla está activa y ligada al pipeline
        // de facturación actual; mezclar este nuevo flujo ahí rompería lo que
        // ya funciona.
        internal static void V180_ArticuloLibre(SqlConnection c, SqlTransaction tx)
        {
            // 1. Insertar el artículo '0' solo si no existe. Solo columnas que
            //    sabemos que existen en Articulos (las que ya usa el código).
            Exec(c, tx, @"
-- 1. Artículo libre (Clave '0'): nombre y precio se capturan en el POS.
IF OBJECT_ID(N'dbo.Articulos', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.Articulos WHERE Clave = N'0')
BEGIN
    INSERT INTO dbo.Articulos (Clave, Nombre, PrecioVenta, Costo, ManejaInventario, Activo)
    VALUES (N'0', N'ARTÍCULO LIBRE', 0, 0, 0, 1);
END

-- 2. Tabla de registro de ventas de artículo libre.
IF OBJECT_ID(N'dbo.VentasArticuloLibre', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.VentasArticuloLibre (
        IdVentaArticuloLibre INT IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_VentasArticuloLibre PRIMARY KEY,
        IdVenta        INT           NULL,
        Folio          NVARCHAR(40)  NULL,
        Fecha          DATETIME      NOT NULL CONSTRAINT DF_VAL_Fecha DEFAULT(GETDATE()),
        Linea          INT           NULL,
        Descripcion    NVARCHAR(255) NULL,
        Cantidad       DECIMAL(18,4) NOT NULL CONSTRAINT DF_VAL_Cantidad DEFAULT(0),
        PrecioUnitario DECIMAL(18,4) NOT NULL CONSTRAINT DF_VAL_Precio   DEFAULT(0),
        Total          DECIMAL(18,4) NOT NULL CONSTRAINT DF_VAL_Total    DEFAULT(0),
        IdUsuario      INT           NULL,
        IdCaja         INT           NULL,
        IdTienda       INT           NULL
    );
    CREATE INDEX IX_VentasArticuloLibre_Fecha ON dbo.VentasArticuloLibre (Fecha);
END");
        }
        // ====================================================================
        // v1.7.9 — Hardening de folios fiscales.
        //   (1) UNIQUE (Serie, Folio) en Facturas: red fiscal contra cajas que
        //       reutilicen un folio. Si ya hay duplicados se omite y no aborta.
        //   (2) Re-sync Folios.ultimo_consecutivo desde MAX históricos.
        // ====================================================================
        internal static void V179_FoliosUniqueYResync(SqlConnection c, SqlTransaction tx)
        {
            // The UNIQUE constraint is added only when no (Serie, Folio) pair already repeats;
            // otherwise the ALTER would fail and abort the whole transaction, so with duplicates
            // present the step is skipped silently and repeats on every run until the data is
            // cleaned. Rows with NULL Folio count in the duplicate check, as the constraint treats NULLs as equal.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Facturas','U') IS NOT NULL
   AND COL_LENGTH('dbo.Facturas','Serie') IS NOT NULL
   AND COL_LENGTH('dbo.Facturas','Folio') IS NOT NULL
   AND NOT EXISTS (
       SELECT 1 FROM sys.indexes
       WHERE object_id = OBJECT_ID('dbo.Facturas','U')
         AND name = 'UQ_Facturas_SerieFolio')
   AND NOT EXISTS (
       SELECT 1 FROM dbo.Facturas
       GROUP BY Serie, Folio
       HAVING COUNT(*) > 1)
BEGIN
    ALTER TABLE dbo.Facturas
        ADD CONSTRAINT UQ_Facturas_SerieFolio UNIQUE (Serie, Folio);
END;");

            // Folios.ultimo_consecutivo is only ever raised, never lowered: the WHERE mx.MaxFolio
            // > ultimo_consecutivo keeps a counter that is already ahead. Folio values that are
            // not numeric become NULL through TRY_CONVERT and are ignored by MAX; with no numeric
            // folios MaxFolio is 0 and nothing moves. Example: invoices 'A'/'120' and 'B'/'95'
            // plus counter 100 for type 'F' gives 120.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Folios','U') IS NOT NULL
   AND OBJECT_ID('dbo.Facturas','U') IS NOT NULL
   AND COL_LENGTH('dbo.Facturas','Folio') IS NOT NULL
BEGIN
    UPDATE fo
    SET fo.ultimo_consecutivo = mx.MaxFolio
    FROM dbo.Folios fo
    CROSS APPLY (
        SELECT ISNULL(MAX(TRY_CONVERT(INT, fa.Folio)), 0) AS MaxFolio
        FROM dbo.Facturas fa
        WHERE UPPER(ISNULL(fa.Serie,'')) NOT IN ('NC')
          AND fa.Folio IS NOT NULL
    ) mx
    WHERE fo.tipo_documento = 'F'
      AND mx.MaxFolio > fo.ultimo_consecutivo;

    UPDATE fo
    SET fo.ultimo_consecutivo = mx.MaxFolio
    FROM dbo.Folios fo
    CROSS APPLY (
        SELECT ISNULL(MAX(TRY_CONVERT(INT, fa.Folio)), 0) AS MaxFolio
        FROM dbo.Facturas fa
        WHERE UPPER(ISNULL(fa.Serie,'')) = 'NC'
          AND fa.Folio IS NOT NULL
    ) mx
    WHERE fo.tipo_documento = 'N'
      AND mx.MaxFolio > fo.ultimo_consecutivo;
END;");
        }
        // v1.7.8: Persistir el método de pago en los movimientos de CAJA
        // (propina / cambio), igual que el corte del POS. Opcionales, NULL.
        // idempotente. No toca tablas fiscales ni afecta el corte existente.
        internal static void V178_MovimientosCajaFormaPago(SqlConnection c, SqlTransaction tx)
        {
            // Two spellings of the cash movements table are handled; each ALTER runs only if that
            // table exists and lacks the column, so both, one or neither may change, and repeating
            // the step does nothing.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.movimientos_caja','U') IS NOT NULL
   AND COL_LENGTH('dbo.movimientos_caja','id_forma_pago') IS NULL
    ALTER TABLE dbo.movimientos_caja ADD id_forma_pago INT NULL;

IF OBJECT_ID('dbo.MovimientosCaja','U') IS NOT NULL
   AND COL_LENGTH('dbo.MovimientosCaja','IdFormaPago') IS NULL
    ALTER TABLE dbo.MovimientosCaja ADD IdFormaPago INT NULL;");
        }

        // v1.9.5: Tablas para cierre de caja con denominaciones y registro de
        // reasignaciones de pago.
        internal static void V195_CierreCajaPagosReasignaciones(SqlConnection c, SqlTransaction tx)
        {
            // Each CREATE TABLE is guarded by OBJECT_ID, so an existing table keeps its structure
            // as is; columns missing from an older copy are not added here.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.cierres_caja', N'U') IS NULL
CREATE TABLE dbo.cierres_caja (
    id                    INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_cierres_caja PRIMARY KEY,
    numero_caja           INT           NOT NULL,
    usuario               NVARCHAR(120) NOT NULL,
    fecha_apertura        DATETIME      NOT NULL,
    fecha_cierre          DATETIME      NOT NULL,
    monto_inicial         DECIMAL(18,2) NOT NULL CONSTRAINT DF_cierres_caja_monto_inicial         DEFAULT(0),
    ventas_efectivo       DECIMAL(18,2) NOT NULL CONSTRAINT DF_cierres_caja_ventas_efectivo       DEFAULT(0),
    ventas_tarjeta        DECIMAL(18,2) NOT NULL CONSTRAINT DF_cierres_caja_ventas_tarjeta        DEFAULT(0),
    ventas_transferencia  DECIMAL(18,2) NOT NULL CONSTRAINT DF_cierres_caja_ventas_transferencia  DEFAULT(0),
    ventas_otros          DECIMAL(18,2) NOT NULL CONSTRAINT DF_cierres_caja_ventas_otros          DEFAULT(0),
    total_ventas          DECIMAL(18,2) NOT NULL CONSTRAINT DF_cierres_caja_total_ventas          DEFAULT(0),
    efectivo_esperado     DECIMAL(18,2) NOT NULL CONSTRAINT DF_cierres_caja_efectivo_esperado     DEFAULT(0),
    efectivo_contado      DECIMAL(18,2) NOT NULL CONSTRAINT DF_cierres_caja_efectivo_contado      DEFAULT(0),
    diferencia            DECIMAL(18,2) NOT NULL CONSTRAINT DF_cierres_caja_diferencia            DEFAULT(0)
);");

            // This table is created after cierres_caja because its foreign key references
            // cierres_caja(id); reversing the order would fail when neither exists.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.cierres_caja_denominaciones', N'U') IS NULL
CREATE TABLE dbo.cierres_caja_denominaciones (
    id           INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_cierres_caja_denom PRIMARY KEY,
    cierre_id    INT           NOT NULL,
    denominacion NVARCHAR(40)  NOT NULL,
    cantidad     INT           NOT NULL CONSTRAINT DF_cierres_caja_denom_cantidad DEFAULT(0),
    importe      DECIMAL(18,2) NOT NULL CONSTRAINT DF_cierres_caja_denom_importe  DEFAULT(0),
    CONSTRAINT FK_cierres_caja_denom_cierre
        FOREIGN KEY (cierre_id) REFERENCES dbo.cierres_caja(id)
);");

            // IdPago and both payment method ids carry no foreign key, so the rows only record
            // what changed and the referenced rows are not checked.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PagosReasignaciones', N'U') IS NULL
CREATE TABLE dbo.PagosReasignaciones (
    Id                  INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PagosReasignaciones PRIMARY KEY,
    IdPago              INT           NOT NULL,
    IdFormaPagoAnterior INT           NOT NULL,
    IdFormaPagoNuevo    INT           NOT NULL,
    Motivo              NVARCHAR(500) NOT NULL,
    IdUsuario           INT           NULL,
    Fecha               DATETIME      NOT NULL CONSTRAINT DF_PagosReasignaciones_Fecha DEFAULT(GETDATE())
);");
        }

        // v1.9.6: Precios de venta con margen configurable; se calcula el precio
        // base desde el Costo y el margen seleccionado.
        internal static void V196_PreciosMargen(SqlConnection c, SqlTransaction tx)
        {
            // Margen is nullable with no default; existing prices get NULL, and the code that
            // reads it must treat NULL as "no margin set".
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Precios', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Precios','Margen') IS NULL
    ALTER TABLE dbo.Precios ADD Margen DECIMAL(9,4) NULL;");
        }

        // Combos — mecánica disparador/beneficio. Cuando se vende el
        // artículo disparador se otorga un beneficio (descuento % / precio
        // preestablecido / artículo(s) regalado(s)). Tipos:
        //   'D' = Descuento % sobre los artículos de la capa
        //   'P' = Precio preestablecido para artículo listado
        //   'R' = Artículo(s) regalado(s) (precio 0)
        internal static void V197_Combos(SqlConnection c, SqlTransaction tx)
        {
            // TipoBeneficio holds one of 'D', 'P' or 'R' as listed above; the table has no CHECK,
            // so other letters are accepted by the database.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Combos', N'U') IS NULL
CREATE TABLE dbo.Combos (
    IdCombo              INT           IDENTITY(1,1) NOT NULL CONSTRAINT PK_Combos PRIMARY KEY,
    Nombre               NVARCHAR(200) NOT NULL,
    IdArticuloDisparador INT           NOT NULL,
    CantidadDisparador   DECIMAL(18,4) NOT NULL CONSTRAINT DF_Combos_CantDisp DEFAULT(1),
    TipoBeneficio        CHAR(1)       NOT NULL CONSTRAINT DF_Combos_TipoBen  DEFAULT('D'),
    ValorBeneficio       DECIMAL(18,4) NOT NULL CONSTRAINT DF_Combos_ValorBen DEFAULT(0),
    TieneVigencia        BIT           NOT NULL CONSTRAINT DF_Combos_TieneVig  DEFAULT(0),
    FechaInicio          DATE          NULL,
    FechaFin             DATE          NULL,
    LimiteArticulos      INT           NULL,
    Activo               BIT           NOT NULL CONSTRAINT DF_Combos_Activo    DEFAULT(1),
    FechaCreacion        DATETIME      NOT NULL CONSTRAINT DF_Combos_FechaCrea DEFAULT(GETDATE())
);");
            // The UNIQUE (IdCombo, IdArticulo) keeps an article from appearing twice in the same
            // combo; the tables below apply the same rule per store and per price level.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CombosDetalle', N'U') IS NULL
CREATE TABLE dbo.CombosDetalle (
    IdComboDetalle INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_CombosDetalle PRIMARY KEY,
    IdCombo        INT NOT NULL,
    IdArticulo     INT NOT NULL,
    CONSTRAINT UQ_CombosDetalle UNIQUE (IdCombo, IdArticulo)
);");
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CombosTienda', N'U') IS NULL
CREATE TABLE dbo.CombosTienda (
    IdComboTienda INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_CombosTienda PRIMARY KEY,
    IdCombo       INT NOT NULL,
    IdTienda      INT NOT NULL,
    CONSTRAINT UQ_CombosTienda UNIQUE (IdCombo, IdTienda)
);");
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CombosNivel', N'U') IS NULL
CREATE TABLE dbo.CombosNivel (
    IdComboNivel INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_CombosNivel PRIMARY KEY,
    IdCombo      INT NOT NULL,
    NivelPrecio  INT NOT NULL,
    CONSTRAINT UQ_CombosNivel UNIQUE (IdCombo, NivelPrecio)
);");
        }

        // v1.9.8: Sesión de captura en Ventas — campo que indica cuándo se abrió
        // la captura actual. Lo usa la lógica de combos para excluir líneas en
        // captura y ventas no guardadas (auto-agregado + auto-eliminación).
        internal static void V198_VentasInicioCaptura(SqlConnection c, SqlTransaction tx)
        {
            // Rows that existed before this column get NULL in FechaInicioCaptura.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Ventas', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Ventas','FechaInicioCaptura') IS NULL
    ALTER TABLE dbo.Ventas ADD FechaInicioCaptura DATETIME NULL;");
        }

        // v1.9.16: Rangos de folios de Ventas/Facturas/Movimientos por corte de caja.
        // Antes CorteCajaService.Cerrar pasaba todos estos valores como NULL y el
        // spConfirmarCierreCajero no escribía estas columnas — los reportes de corte
        // siempre veían FolioVenta/FacturaInicial = '-' aunque el corte tuviera ventas.
        internal static void V199_CorteCajaFolios(SqlConnection c, SqlTransaction tx)
        {
            // Both spellings of the cut table are covered; each of the 6 columns is added only
            // where missing, so at most 12 ALTERs run and a second pass runs none.
            var tablas = new[] { "dbo.cortes_caja", "dbo.CorteCaja" };
            var cols   = new[] { "FolioVentaInicial","FolioVentaFinal",
                                 "FolioFacturaInicial","FolioFacturaFinal",
                                 "FolioMovInicial","FolioMovFinal" };
            // The table and column names are interpolated into the SQL text, which is acceptable
            // only because they come from the fixed arrays above.
            foreach (var t in tablas)
                foreach (var col in cols)
                    Exec(c, tx, $@"
IF OBJECT_ID(N'{t}', N'U') IS NOT NULL
   AND COL_LENGTH('{t}', '{col}') IS NULL
    ALTER TABLE {t} ADD {col} NVARCHAR(50) NULL;");
        }

        // v1.9.17: dbo.vwCorteCaja referenciaba columnas y alias que no corresponden
        // al esquema actual. La vista falla al usarse y cualquier SP que la consuma
        // devuelve cero filas — efecto observable: tras confirmar un corte en BD,
        // la pantalla del cajero seguía intentando "confirmar" porque el SP no
        // encontraba el corte (vista rota), o el resultado nunca reflejaba la BD.
        // Además: la tabla CorteCaja no tenía columnas Incrementos/Diferencia.
        internal static void V200_VistaCorteCajaFolios(SqlConnection c, SqlTransaction tx)
        {
            // Incrementos and Diferencia are added before the view is rebuilt because the view
            // selects them; NOT NULL with DEFAULT(0) fills existing rows with 0 during the ALTER.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CorteCaja', N'U') IS NOT NULL AND COL_LENGTH('dbo.CorteCaja','Incrementos') IS NULL
    ALTER TABLE dbo.CorteCaja ADD Incrementos DECIMAL(18,2) NOT NULL CONSTRAINT DF_CorteCaja_Incrementos DEFAULT(0);");

            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CorteCaja', N'U') IS NOT NULL AND COL_LENGTH('dbo.CorteCaja','Diferencia') IS NULL
    ALTER TABLE dbo.CorteCaja ADD Diferencia DECIMAL(18,2) NOT NULL CONSTRAINT DF_CorteCaja_Diferencia DEFAULT(0);");

            // Recrear vwCorteCaja con la estructura real de CorteCaja:
            //   Retiros      = señal neta de movimientos (SP guarda -(retiros)+(incrementos))
            //   Incrementos  = entradas de efectivo registradas
            //   Diferencia   = EfectivoReal - EfectivoEsperado
            Exec(c, tx, @"
CREATE OR ALTER VIEW dbo.vwCorteCaja AS
SELECT
    cc.IdCorteCaja, cc.Folio, cc.Fecha, cc.HoraInicio, cc.HoraFin,
    cc.IdTienda, cc.IdCajero,
    ISNULL(t.Nombre, '') AS TiendaNombre,
    ISNULL(u.Nombre, '') AS CajeroNombre,
    cc.FondoInicial, cc.VentasEfectivo, cc.VentasTarjeta, cc.VentasTransferencia,
    cc.VentasOtros, cc.TotalVentas, cc.Retiros, cc.Incrementos,
    cc.EfectivoEsperado, cc.EfectivoReal, cc.Diferencia,
    cc.Observaciones, cc.Estatus,
    cc.FolioVentaInicial, cc.FolioVentaFinal,
    cc.FolioFacturaInicial, cc.FolioFacturaFinal,
    cc.FolioMovInicial, cc.FolioMovFinal
FROM dbo.CorteCaja cc
LEFT JOIN dbo.Tiendas  t ON t.IdTienda  = cc.IdTienda
LEFT JOIN dbo.Usuarios u ON u.IdUsuario = cc.IdCajero;");
        }

        // v1.9.7: agrega 2 columnas bit a dbo.FormasPago para soportar
        // el menú "Pagar clientes" y "Pagar proveedores" desde consultas
        // CxC / CxP. La empresa configura aquí qué formas pago están
        // habilitadas para cada tipo de pago.
        // Las columnas se crean en 0 — la empresa las marca manualmente la
        // primera vez que abre Pagar clientes/Pagar proveedores.
        internal static void V201_FormasPagoCreditoProveedores(SqlConnection c, SqlTransaction tx)
        {
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.FormasPago', N'U') IS NOT NULL AND COL_LENGTH('dbo.FormasPago','CreditoClientes') IS NULL
    ALTER TABLE dbo.FormasPago ADD CreditoClientes BIT NOT NULL CONSTRAINT DF_FormasPago_CreditoClientes DEFAULT(0);");

            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.FormasPago', N'U') IS NOT NULL AND COL_LENGTH('dbo.FormasPago','CreditoProveedores') IS NULL
    ALTER TABLE dbo.FormasPago ADD CreditoProveedores BIT NOT NULL CONSTRAINT DF_FormasPago_CreditoProveedores DEFAULT(0);");
        }

        // v1.9.9: Índice único filtrado por (IdTienda, IdCaja) en estatus
        // 'Abierta' sobre CorteCaja. Garantiza que nunca pueda haber dos cortes
        // abiertos simultáneamente para la misma caja en la misma sucursal,
        // sin importar la versión del SP que llame CajeroObtenerStatus.
        // Cierra definitivamente la condición TOCTOU cuando dos cajeros
        // confirman su clave en paralelo.
        internal static void V202_CorteCajaAbiertaUnica(SqlConnection c, SqlTransaction tx)
        {
            // The filtered unique index is created only if no store/register already has more than
            // one 'Abierta' cut, otherwise CREATE would fail inside the transaction. Without an
            // IdCaja column the rule narrows to one open cut per store. EXEC defers compiling the
            // duplicate check and the CREATE, so a reference to IdCaja is not resolved in the branch
            // where the column is missing.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CorteCaja', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.CorteCaja','Estatus') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'UX_CorteCaja_AbiertaUnica'
                     AND object_id = OBJECT_ID('dbo.CorteCaja'))
BEGIN
    IF COL_LENGTH('dbo.CorteCaja','IdCaja') IS NOT NULL
    BEGIN
        EXEC('IF NOT EXISTS (SELECT 1 FROM dbo.CorteCaja
                       WHERE Estatus = ''Abierta''
                       GROUP BY IdTienda, IdCaja HAVING COUNT(*) > 1)
            CREATE UNIQUE INDEX UX_CorteCaja_AbiertaUnica
                  ON dbo.CorteCaja(IdTienda, IdCaja) WHERE Estatus = ''Abierta''');
    END
    ELSE
    BEGIN
        IF NOT EXISTS (SELECT 1 FROM dbo.CorteCaja
                       WHERE Estatus = 'Abierta'
                       GROUP BY IdTienda HAVING COUNT(*) > 1)
            EXEC('CREATE UNIQUE INDEX UX_CorteCaja_AbiertaUnica
                  ON dbo.CorteCaja(IdTienda) WHERE Estatus = ''Abierta''');
    END
END");
        }

        // v1.9.10: Gestión de tallas.
        //  - CurvasTalla / Tallas: catálogo (las precarga el usuario desde
        //    Administración; el SoftRestaurant se usa solo como plantilla
        //    manual). Curva CHICA/MEDIANA/GRANDE = ruta de registro rápido.
        //  - ArticulosTalla: una fila por (artículo, talla) → variante vendible
        //    con SKU propio.
        //  - Existencias.IdArticuloTalla: stock desglosado; SIEMPRE coexiste con
        //    el genérico (articulo SIN talla) en la tabla Existencias.
        //  - movimientos_inventario.id_articulo_talla: kardex por (artículo, talla).
        //  - Articulos.ManejaTallas / IdCurvaTalla: marca y curva por defecto.
        internal static void V203_GestionTallas(SqlConnection c, SqlTransaction tx)
        {
            // --- Catálogos ---
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CurvasTalla', N'U') IS NULL
CREATE TABLE dbo.CurvasTalla (
    IdCurvaTalla INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nombre       NVARCHAR(60)      NOT NULL,
    Tipo         NVARCHAR(20)      NOT NULL CONSTRAINT DF_CurvasTalla_Tipo DEFAULT(N''),
    Activo       BIT               NOT NULL CONSTRAINT DF_CurvasTalla_Activo DEFAULT(1)
);");

            // Tallas is created after CurvasTalla and ArticulosTalla after Tallas, following the
            // foreign key chain; UQ_Talla keeps a size value from repeating within one curve.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Tallas', N'U') IS NULL
CREATE TABLE dbo.Tallas (
    IdTalla      INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdCurvaTalla INT               NOT NULL,
    Valor        NVARCHAR(10)      NOT NULL,
    Orden        INT               NOT NULL CONSTRAINT DF_Tallas_Orden DEFAULT(0),
    CONSTRAINT UQ_Talla UNIQUE (IdCurvaTalla, Valor),
    CONSTRAINT FK_Tallas_Curva FOREIGN KEY (IdCurvaTalla) REFERENCES dbo.CurvasTalla(IdCurvaTalla)
);");

            // --- Entidad vendible: artículo + talla ---
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ArticulosTalla', N'U') IS NULL
CREATE TABLE dbo.ArticulosTalla (
    IdArticuloTalla INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdArticulo      INT               NOT NULL,
    IdTalla         INT               NOT NULL,
    CodigoBarras    VARCHAR(20)       NULL,
    PrecioOverride  DECIMAL(18,4)     NULL,
    Activo          BIT               NOT NULL CONSTRAINT DF_ArticulosTalla_Activo DEFAULT(1),
    CONSTRAINT UQ_ArticuloTalla UNIQUE (IdArticulo, IdTalla),
    CONSTRAINT FK_ArtTalla_Articulo FOREIGN KEY (IdArticulo) REFERENCES dbo.Articulos(IdArticulo),
    CONSTRAINT FK_ArtTalla_Talla    FOREIGN KEY (IdTalla)    REFERENCES dbo.Tallas(IdTalla)
);");

            // The index is filtered on CodigoBarras IS NOT NULL, so any number of variants can
            // lack a barcode while a filled barcode stays unique.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ArticulosTalla', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_ArticulosTalla_CodigoBarras'
                   AND object_id = OBJECT_ID('dbo.ArticulosTalla'))
    CREATE UNIQUE INDEX UX_ArticulosTalla_CodigoBarras
        ON dbo.ArticulosTalla(CodigoBarras) WHERE CodigoBarras IS NOT NULL;");

            // --- Marca y curva por defecto en Articulos ---
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Articulos', N'U') IS NOT NULL AND COL_LENGTH('dbo.Articulos','ManejaTallas') IS NULL
    ALTER TABLE dbo.Articulos ADD ManejaTallas BIT NOT NULL CONSTRAINT DF_Articulos_ManejaTallas DEFAULT(0);");

            // IdCurvaTalla is added before its foreign key; the next step checks COL_LENGTH so the
            // constraint is applied only once the column exists.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Articulos', N'U') IS NOT NULL AND COL_LENGTH('dbo.Articulos','IdCurvaTalla') IS NULL
    ALTER TABLE dbo.Articulos ADD IdCurvaTalla INT NULL;");

            // Foreign keys are looked up by name only in sys.foreign_keys, so a constraint with
            // this name on another table would also skip this step.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.Articulos','IdCurvaTalla') IS NOT NULL
   AND OBJECT_ID(N'dbo.CurvasTalla', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_Articulos_CurvaTalla')
    ALTER TABLE dbo.Articulos ADD CONSTRAINT FK_Articulos_CurvaTalla
        FOREIGN KEY (IdCurvaTalla) REFERENCES dbo.CurvasTalla(IdCurvaTalla);");

            // --- Existencias: columna nullable (filas SIN_TALLA conviven con filas con talla) ---
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Existencias', N'U') IS NOT NULL AND COL_LENGTH('dbo.Existencias','IdArticuloTalla') IS NULL
    ALTER TABLE dbo.Existencias ADD IdArticuloTalla INT NULL;");

            // Existencias.IdArticuloTalla stays nullable: NULL marks the generic row without a
            // size, which lives beside the per-size rows for the same article and warehouse.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.Existencias','IdArticuloTalla') IS NOT NULL
   AND OBJECT_ID(N'dbo.ArticulosTalla', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_Existencias_ArticuloTalla')
    ALTER TABLE dbo.Existencias ADD CONSTRAINT FK_Existencias_ArticuloTalla
        FOREIGN KEY (IdArticuloTalla) REFERENCES dbo.ArticulosTalla(IdArticuloTalla);");

            // Reemplazar la restricción única heredada por una que considere la talla.
            Exec(c, tx, @"
IF EXISTS (SELECT 1 FROM sys.key_constraints
           WHERE name = 'UK_Existencias_Articulo_Almacen' AND parent_object_id = OBJECT_ID('dbo.Existencias'))
    ALTER TABLE dbo.Existencias DROP CONSTRAINT UK_Existencias_Articulo_Almacen;
ELSE IF EXISTS (SELECT 1 FROM sys.indexes
                WHERE name = 'UK_Existencias_Articulo_Almacen' AND object_id = OBJECT_ID('dbo.Existencias'))
    DROP INDEX UK_Existencias_Articulo_Almacen ON dbo.Existencias;");

            // The new unique index includes IdArticuloTalla, so one generic row plus one row per
            // size can coexist. A unique index treats NULLs as equal, so only one generic (NULL)
            // row is allowed per article and warehouse. It is skipped if that combination already
            // repeats.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.Existencias','IdArticuloTalla') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'UX_Existencias_Art_Alm_Talla' AND object_id = OBJECT_ID('dbo.Existencias'))
   AND NOT EXISTS (SELECT 1 FROM dbo.Existencias
                   GROUP BY IdArticulo, IdAlmacen, IdArticuloTalla HAVING COUNT(*) > 1)
    CREATE UNIQUE INDEX UX_Existencias_Art_Alm_Talla
        ON dbo.Existencias(IdArticulo, IdAlmacen, IdArticuloTalla);");

            // --- Kardex por talla ---
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.movimientos_inventario', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.movimientos_inventario','id_articulo_talla') IS NULL
    ALTER TABLE dbo.movimientos_inventario ADD id_articulo_talla INT NULL;");

            // The old key is dropped before this index is created; with the old key in place a
            // second row for the same article and warehouse, even with a different size, would
            // still be rejected.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.movimientos_inventario','id_articulo_talla') IS NOT NULL
   AND OBJECT_ID(N'dbo.ArticulosTalla', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_MovInv_ArticuloTalla')
    ALTER TABLE dbo.movimientos_inventario ADD CONSTRAINT FK_MovInv_ArticuloTalla
        FOREIGN KEY (id_articulo_talla) REFERENCES dbo.ArticulosTalla(IdArticuloTalla);");

            // --- Vista: existencia total por artículo y almacén (suma todas las tallas) ---
            Exec(c, tx, "IF OBJECT_ID(N'dbo.vw_ExistenciaArticulo', N'V') IS NOT NULL DROP VIEW dbo.vw_ExistenciaArticulo;");
            // The view adds generic and per-size rows alike; if both hold stock for the same
            // article, ExistenciaTotal counts both.
            Exec(c, tx, @"
CREATE VIEW dbo.vw_ExistenciaArticulo AS
SELECT IdArticulo, IdAlmacen, SUM(Existencia) AS ExistenciaTotal
FROM dbo.Existencias
GROUP BY IdArticulo, IdAlmacen;");

            // --- Vista: existencia desglosada por talla con descripción (para Existencias / tarjeta de artículo) ---
            string colFam = DetectarCol(c, tx, "Articulos", new[] { "IdFamilia", "id_familia", "familia_id" });
            // DetectarCol returns the first matching column name or null; each name is checked
            // against several spellings because Articulos may use any of them.
            string colSub = DetectarCol(c, tx, "Articulos", new[] { "IdSubfamilia", "IdSubFamilia", "id_subfamilia", "subfamilia_id" });
            string colCat = DetectarCol(c, tx, "Articulos", new[] { "IdCategoria", "id_categoria", "categoria_id" });
            // A join is added only when both the column and the catalog table exist; otherwise the
            // view returns NULL for that field, so the view always exposes the same columns.
            bool haveFam = colFam != null && TablaExisteMig(c, tx, "Familias");
            bool haveSub = colSub != null && TablaExisteMig(c, tx, "SubFamilias");
            bool haveCat = colCat != null && TablaExisteMig(c, tx, "Categorias");

            // The CAST keeps the column typed as NVARCHAR(200) even when it is always NULL.
            string expFam = haveFam ? "f.Nombre" : "CAST(NULL AS NVARCHAR(200))";
            string expSub = haveSub ? "sf.Nombre" : "CAST(NULL AS NVARCHAR(200))";
            string expCat = haveCat ? "cat.Nombre" : "CAST(NULL AS NVARCHAR(200))";
            // The detected column name goes into the SQL text inside brackets; it comes from the
            // fixed candidate lists above.
            string joinFam = haveFam ? $"LEFT JOIN dbo.Familias    f   ON f.IdFamilia      = a.[{colFam}]" : "";
            string joinSub = haveSub ? $"LEFT JOIN dbo.SubFamilias sf  ON sf.IdSubFamilia  = a.[{colSub}]" : "";
            string joinCat = haveCat ? $"LEFT JOIN dbo.Categorias  cat ON cat.IdCategoria  = a.[{colCat}]" : "";

            // The view is dropped and created again on each run so it follows the joins found this
            // time.
            Exec(c, tx, "IF OBJECT_ID(N'dbo.vw_ExistenciasPorTalla', N'V') IS NOT NULL DROP VIEW dbo.vw_ExistenciasPorTalla;");
            // The inner join to ArticulosTalla leaves out generic rows, so this view shows only
            // per-size stock of articles with ManejaTallas = 1.
            Exec(c, tx, $@"
CREATE VIEW dbo.vw_ExistenciasPorTalla AS
SELECT a.Clave, a.Nombre,
       {expFam}  AS Familia,
       {expSub}  AS Subfamilia,
       {expCat}  AS Categoria,
       t.Valor   AS Talla,
       t.Orden   AS TallaOrden,
       e.IdAlmacen,
       e.Existencia
FROM dbo.Existencias e
JOIN dbo.Articulos      a   ON a.IdArticulo        = e.IdArticulo
JOIN dbo.ArticulosTalla atx ON atx.IdArticuloTalla = e.IdArticuloTalla
JOIN dbo.Tallas         t   ON t.IdTalla           = atx.IdTalla
{joinFam}
{joinSub}
{joinCat}
WHERE a.ManejaTallas = 1;");
        }
    }
}
