/*
 * Applies numbered schema migration steps, each a static method that gets an open SqlConnection
 * and SqlTransaction and sends SQL batches through Exec. Each inline batch checks OBJECT_ID,
 * COL_LENGTH, sys.indexes or existing rows before acting, so running a step again leaves existing
 * tables, columns, indexes and rows as they are. Most steps first create or extend tables. Then,
 * only when TablaExisteMig returns true for VistasPersonalizadas, they register a screen there and
 * fill its permiso, subgrupo and icono columns only where these are still empty. Some steps run
 * SQL taken from members such as LotesCargosIva or DdlCategoriaGastoClaveSistema.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion;

/// <summary>
/// Migraciones aditivas del esquema, sin que el cliente corra scripts a mano.
/// </summary>
internal static partial class Migrations
{
    // ========================================================================
    // V537 — CALENDARIO DEL PROVEEDOR (ProveedorCalendario).
    // ========================================================================
    internal static void V537_CalendarioDelProveedor(SqlConnection c, SqlTransaction tx)
    {
        // Dia is limited to 1..7 by a CHECK constraint, and Visita and Entrega default to 0, so an
        // inserted row that names no flag marks neither a visit nor a delivery on that day.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ProveedorCalendario', N'U') IS NULL
CREATE TABLE dbo.ProveedorCalendario (
    IdProveedorCalendario INT IDENTITY(1,1) NOT NULL
        CONSTRAINT PK_ProveedorCalendario PRIMARY KEY,
    IdProveedor INT NOT NULL,
    Dia         TINYINT NOT NULL
        CONSTRAINT CK_ProveedorCalendario_Dia CHECK (Dia BETWEEN 1 AND 7),
    Visita      BIT NOT NULL CONSTRAINT DF_ProveedorCalendario_Visita  DEFAULT(0),
    Entrega     BIT NOT NULL CONSTRAINT DF_ProveedorCalendario_Entrega DEFAULT(0)
);");

        // A unique index on (IdProveedor, Dia) allows at most one row per provider per weekday, so
        // a provider can have at most 7 calendar rows. The index is looked up by name and table,
        // so a rerun creates nothing.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ProveedorCalendario', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_ProveedorCalendario'
                     AND object_id = OBJECT_ID(N'dbo.ProveedorCalendario'))
    CREATE UNIQUE INDEX UX_ProveedorCalendario
        ON dbo.ProveedorCalendario(IdProveedor, Dia);");

        // The foreign key is added only when Proveedores exists, has an IdProveedor column, and
        // that column is part of its primary-key index. Otherwise the step ends without the
        // constraint. ON DELETE CASCADE removes a provider's calendar rows when the provider row
        // is deleted.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ProveedorCalendario', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.Proveedores', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Proveedores', 'IdProveedor') IS NOT NULL
   AND EXISTS (SELECT 1 FROM sys.indexes i
               WHERE i.object_id = OBJECT_ID(N'dbo.Proveedores') AND i.is_primary_key = 1
                 AND EXISTS (SELECT 1 FROM sys.index_columns ic
                             JOIN sys.columns col ON col.object_id = ic.object_id
                                                 AND col.column_id = ic.column_id
                             WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id
                               AND col.name = N'IdProveedor'))
   AND OBJECT_ID(N'FK_ProveedorCalendario_Proveedor', N'F') IS NULL
    ALTER TABLE dbo.ProveedorCalendario WITH CHECK
        ADD CONSTRAINT FK_ProveedorCalendario_Proveedor
            FOREIGN KEY (IdProveedor) REFERENCES dbo.Proveedores(IdProveedor)
            ON DELETE CASCADE;");

        // --- Registro en el catálogo -----------------------------------
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
            return;

        // The screen row is inserted only once, keyed by nombre_vista. orden_modulo takes the
        // highest value already used by the 'Compras y Proveedores' rows. If that module has no
        // rows, MAX returns NULL and ISNULL falls back to 7.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista = N'CalendarioProveedores')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Compras y Proveedores',N'Calendario de proveedores (quién pasa hoy)',
            N'CalendarioProveedores',N'ProveedorCalendario',N'CONSULTA',1,
            ISNULL((SELECT MAX(orden_modulo) FROM dbo.VistasPersonalizadas
                    WHERE modulo = N'Compras y Proveedores'), 7),
            118,N'FrmCalendarioProveedores',NULL);");

        // The UPDATE runs through EXEC because SQL Server compiles a static statement against the
        // whole batch, and a reference to a missing permiso column would fail before the
        // COL_LENGTH check runs. Only a NULL or empty permiso is overwritten, so a value set by
        // hand survives reruns.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_COMPRAS_CREAR''
           WHERE nombre_vista = N''CalendarioProveedores'' AND ISNULL(permiso, N'''') = N''''');");

        // subgrupo is copied from the 'Compras y Proveedores' row whose formulario_consulta is
        // ProveedoresFrm. If no such row has a subgrupo, the subquery yields NULL and the column
        // stays NULL, so a later run tries again.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas
              SET subgrupo = (SELECT TOP 1 subgrupo FROM dbo.VistasPersonalizadas
                              WHERE modulo = N''Compras y Proveedores''
                                AND formulario_consulta = N''ProveedoresFrm''
                                AND subgrupo IS NOT NULL)
           WHERE nombre_vista = N''CalendarioProveedores'' AND subgrupo IS NULL');");

        // The icon is borrowed from any row of the same module that has a non-empty icono. It is
        // written only when the calendar row's own icono is NULL or empty.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas
              SET icono = (SELECT TOP 1 icono FROM dbo.VistasPersonalizadas
                           WHERE modulo = N''Compras y Proveedores'' AND ISNULL(icono, N'''') <> N'''')
           WHERE nombre_vista = N''CalendarioProveedores'' AND ISNULL(icono, N'''') = N''''');");
    }

    // ========================================================================
    // V536 — CAMPOS ADICIONALES DEL ARTÍCULO (CamposArticulo + ArticuloCampoValor).
    // ========================================================================
    internal static void V536_CamposAdicionalesDelArticulo(SqlConnection c, SqlTransaction tx)
    {
        // Tipo defaults to 'Texto', Activo to 1 and Orden to 0. Opciones may be NULL, so a field
        // created with only a Nombre comes out as an active text field with order 0.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CamposArticulo', N'U') IS NULL
CREATE TABLE dbo.CamposArticulo (
    IdCampoArticulo INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_CamposArticulo PRIMARY KEY,
    Nombre          NVARCHAR(60)  NOT NULL,
    Tipo            NVARCHAR(20)  NOT NULL CONSTRAINT DF_CamposArticulo_Tipo DEFAULT(N'Texto'),
    Opciones        NVARCHAR(1000) NULL,
    Obligatorio     BIT           NOT NULL CONSTRAINT DF_CamposArticulo_Obligatorio DEFAULT(0),
    Activo          BIT           NOT NULL CONSTRAINT DF_CamposArticulo_Activo DEFAULT(1),
    Orden           INT           NOT NULL CONSTRAINT DF_CamposArticulo_Orden DEFAULT(0)
);");

        // The unique index is filtered on Activo = 1. Names must differ only among active fields:
        // two inactive fields may share a name, and an inactive field's name can be reused by a
        // new active one.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CamposArticulo', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_CamposArticulo_Nombre'
                     AND object_id = OBJECT_ID(N'dbo.CamposArticulo'))
    CREATE UNIQUE INDEX UX_CamposArticulo_Nombre
        ON dbo.CamposArticulo(Nombre) WHERE Activo = 1;");

        // Values are stored as NVARCHAR(200) whatever the field's Tipo is, so longer values will
        // not fit this column.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ArticuloCampoValor', N'U') IS NULL
CREATE TABLE dbo.ArticuloCampoValor (
    IdArticuloCampoValor INT IDENTITY(1,1) NOT NULL
        CONSTRAINT PK_ArticuloCampoValor PRIMARY KEY,
    IdArticulo      INT NOT NULL,
    IdCampoArticulo INT NOT NULL,
    Valor           NVARCHAR(200) NULL
);");

        // A unique (IdArticulo, IdCampoArticulo) index lets each article hold at most one value
        // per additional field.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ArticuloCampoValor', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_ArticuloCampoValor'
                     AND object_id = OBJECT_ID(N'dbo.ArticuloCampoValor'))
    CREATE UNIQUE INDEX UX_ArticuloCampoValor
        ON dbo.ArticuloCampoValor(IdArticulo, IdCampoArticulo);");

        // The constraint is added only when both tables exist and no object with that foreign-key
        // name exists yet. With ON DELETE CASCADE, deleting a CamposArticulo row also deletes
        // every stored value of that field.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ArticuloCampoValor', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.CamposArticulo', N'U') IS NOT NULL
   AND OBJECT_ID(N'FK_ArticuloCampoValor_Campo', N'F') IS NULL
    ALTER TABLE dbo.ArticuloCampoValor WITH CHECK
        ADD CONSTRAINT FK_ArticuloCampoValor_Campo
            FOREIGN KEY (IdCampoArticulo) REFERENCES dbo.CamposArticulo(IdCampoArticulo)
            ON DELETE CASCADE;");

        // --- Registro en el catálogo -----------------------------------
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
            return;

        // Inserted once per nombre_vista. orden_modulo follows the largest value in 'Catálogos',
        // or 15 when that module has no rows. orden_item is the literal 215.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista = N'CamposArticulo')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Catálogos',N'Campos adicionales de artículos',N'CamposArticulo',
            N'CamposArticulo',N'CONSULTA',1,
            ISNULL((SELECT MAX(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = N'Catálogos'), 15),
            215,N'FrmCamposArticulo',NULL);");

        // El mismo permiso que edita los artículos porque los datos son del mismo artículo.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_ART_EDITAR''
           WHERE nombre_vista = N''CamposArticulo'' AND ISNULL(permiso, N'''') = N''''');");

        // subgrupo is taken from the 'Catálogos' row named vw_familias. If it is missing or has no
        // subgrupo, the new row keeps NULL until a later run finds one.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas
              SET subgrupo = (SELECT TOP 1 subgrupo FROM dbo.VistasPersonalizadas
                              WHERE modulo = N''Catálogos'' AND nombre_vista = N''vw_familias''
                                AND subgrupo IS NOT NULL)
           WHERE nombre_vista = N''CamposArticulo'' AND subgrupo IS NULL');");

        // Only an empty icono is replaced. The value comes from the first 'Catálogos' row that has
        // one, so a hand-picked icon is kept.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas
              SET icono = (SELECT TOP 1 icono FROM dbo.VistasPersonalizadas
                           WHERE modulo = N''Catálogos'' AND ISNULL(icono, N'''') <> N'''')
           WHERE nombre_vista = N''CamposArticulo'' AND ISNULL(icono, N'''') = N''''');");
    }

    // ========================================================================
    // V440 — CANCELACIÓN DEL COMPLEMENTO DE PAGO.
    //   Se marca como cancelado en lugar de borrarlo, y se separa la
    //   solicitud de cancelación de la cancelación firme.
    // ========================================================================
    internal static void V440_CancelacionComplementoPago(SqlConnection c, SqlTransaction tx)
    {
        // When TablaExisteMig returns false for PagosCFDI, none of the columns or the index below
        // are attempted.
        if (!TablaExisteMig(c, tx, "PagosCFDI")) return;
        // Adding a NOT NULL column with a default fills existing rows with 0, so every payment
        // complement already stored starts as not cancelled.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.PagosCFDI','Cancelada') IS NULL
    ALTER TABLE dbo.PagosCFDI ADD Cancelada BIT NOT NULL CONSTRAINT DF_PagosCFDI_Cancelada DEFAULT(0);");
        // Each column has its own COL_LENGTH guard, so a run that stopped part-way through this
        // list is completed by the next run without errors on columns already present.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.PagosCFDI','FechaCancelacion') IS NULL
    ALTER TABLE dbo.PagosCFDI ADD FechaCancelacion DATETIME NULL;
IF COL_LENGTH('dbo.PagosCFDI','MotivoCancelacion') IS NULL
    ALTER TABLE dbo.PagosCFDI ADD MotivoCancelacion NVARCHAR(200) NULL;
IF COL_LENGTH('dbo.PagosCFDI','FolioSustitucion') IS NULL
    ALTER TABLE dbo.PagosCFDI ADD FolioSustitucion NVARCHAR(100) NULL;
IF COL_LENGTH('dbo.PagosCFDI','EstatusCancelacion') IS NULL
    ALTER TABLE dbo.PagosCFDI ADD EstatusCancelacion NVARCHAR(30) NULL;
IF COL_LENGTH('dbo.PagosCFDI','FechaSolicitudCancelacion') IS NULL
    ALTER TABLE dbo.PagosCFDI ADD FechaSolicitudCancelacion DATETIME NULL;
IF COL_LENGTH('dbo.PagosCFDI','AcuseCancelacion') IS NULL
    ALTER TABLE dbo.PagosCFDI ADD AcuseCancelacion NVARCHAR(MAX) NULL;");
        // The index is created only after Cancelada exists, because the index names that column.
        // It serves lookups by IdFactura filtered on the cancelled flag.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.PagosCFDI','Cancelada') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_PagosCFDI_IdFactura_Cancelada'
                     AND object_id = OBJECT_ID(N'dbo.PagosCFDI'))
    CREATE INDEX IX_PagosCFDI_IdFactura_Cancelada ON dbo.PagosCFDI(IdFactura, Cancelada);");
    }

    // ========================================================================
    // V682 — CANCELACIÓN DE NOTA DE CRÉDITO DE PROVEEDOR.
    // ========================================================================
    internal static void V682_CancelacionNotaCreditoProveedor(SqlConnection c, SqlTransaction tx)
    {
        // The SQL text comes from SqlCancelacionNotaCreditoProveedor and runs before the privilege
        // seeding, on the same connection and transaction.
        Exec(c, tx, SqlCancelacionNotaCreditoProveedor);

        // Privilegio propio: herencia desde el permiso del módulo.
        SembrarPermisoAnclado(c, tx, "FUNC_CXP_CANCELAR_NOTA_CREDITO", "FUNC_CXP_DESCUENTO", "CxP");
    }

    // ========================================================================
    // V713 — CANCELACIÓN DE LA VENTA PENDIENTE DE PAGO
    // ========================================================================
    internal static void V713_CancelacionVentaPendiente(SqlConnection c, SqlTransaction tx)
    {
        // Each batch in LotesCancelacionVentaPendiente is sent as its own Exec call, in list
        // order. If an Exec call throws, the remaining batches are not reached.
        foreach (var lote in LotesCancelacionVentaPendiente) Exec(c, tx, lote);
    }

    // ========================================================================
    // V727 — CARGOS O RETENCIONES ADICIONALES DE IVA.
    // ========================================================================
    internal static void V727_CargosIva(SqlConnection c, SqlTransaction tx)
    {
        // Runs every entry of LotesCargosIva, one Exec per batch, in list order. Keeping them as
        // separate batches lets a later batch reference objects created by an earlier one.
        foreach (var lote in LotesCargosIva) Exec(c, tx, lote);
    }

    // ========================================================================
    // V615–V616 — CARTA PORTE.
    //   V615: peso bruto vehicular del autotransporte de la carta porte.
    //   V616: tienda de la carta porte, copiada de la factura.
    // ========================================================================
    internal static void V615_CartaPortePesoBrutoVehicular(SqlConnection c, SqlTransaction tx)
        => Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CartaPorteAutotransporte', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.CartaPorteAutotransporte', 'PesoBrutoVehicular') IS NULL
    ALTER TABLE dbo.CartaPorteAutotransporte ADD PesoBrutoVehicular DECIMAL(18,2) NULL;");

    /// <summary>
    /// The step runs as two batches. The UPDATE can only compile once IdTienda exists on
    /// CartaPorte, so the column has to be added first.
    /// </summary>
    internal static void V616_CartaPorteTienda(SqlConnection c, SqlTransaction tx)
    {
        // The column is nullable, so existing carta porte rows get NULL until the copy below fills
        // them.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CartaPorte', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.CartaPorte', 'IdTienda') IS NULL
    ALTER TABLE dbo.CartaPorte ADD IdTienda INT NULL;");
        // Las facturas de tienda ya guardan su tienda: se copia de ahí.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.CartaPorte', 'IdTienda') IS NOT NULL AND COL_LENGTH('dbo.Facturas', 'IdTienda') IS NOT NULL
    EXEC sp_executesql N'UPDATE cp SET IdTienda = f.IdTienda
                           FROM dbo.CartaPorte cp INNER JOIN dbo.Facturas f ON f.IdFactura = cp.IdFactura
                          WHERE cp.IdTienda IS NULL AND f.IdTienda IS NOT NULL';");
    }

    // ========================================================================
    // V719 — SCHEMA DEL CATÁLOGO EMIDA
    // ========================================================================
    internal static void V719_CatalogoEmida(SqlConnection c, SqlTransaction tx)
    {
        // Sends the LotesCatalogoEmida batches in list order within the caller's transaction.
        foreach (var lote in LotesCatalogoEmida) Exec(c, tx, lote);
    }

    // ========================================================================
    // V646 — ORDEN manual de los canales de venta
    //   Columna entera en PlataformasDelivery; el orden de cada negocio
    //   vive en su base.
    // ========================================================================
    internal static void V646_CatalogoPlataformas(SqlConnection c, SqlTransaction tx)
    {
        // Orden is nullable, so platforms already stored start with NULL. The seeding batch below
        // relies on that NULL to pick which rows to number.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PlataformasDelivery', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.PlataformasDelivery', 'Orden') IS NULL
    ALTER TABLE dbo.PlataformasDelivery ADD Orden INT NULL;");

        // Siembra respetando lo que ya hubiera en la tabla: a las plataformas
        // sin orden se les asigna al final, en orden de nombre.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PlataformasDelivery', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.PlataformasDelivery', 'Orden') IS NOT NULL
    EXEC sp_executesql N'
DECLARE @base INT = ISNULL((SELECT MAX(Orden) FROM dbo.PlataformasDelivery), 0);
;WITH sin AS (
    SELECT IdPlataforma, ROW_NUMBER() OVER (ORDER BY Nombre, IdPlataforma) AS rn
      FROM dbo.PlataformasDelivery
     WHERE Orden IS NULL)
UPDATE p SET Orden = @base + sin.rn * 10
  FROM dbo.PlataformasDelivery p
  JOIN sin ON sin.IdPlataforma = p.IdPlataforma;';");
        // From here on, the work touches only the menu catalogue. Without VistasPersonalizadas,
        // the method returns after the schema changes above. The ordering step above numbers only
        // rows whose Orden is NULL, starting after the current maximum, in steps of 10 by Nombre
        // and then IdPlataforma. For example, with a maximum of 20 and unordered platforms 'A' and
        // 'B', A gets 30 and B gets 40, and a rerun finds no NULLs.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
            return;
        // Apuntar el catálogo a la pantalla.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                WHERE nombre_vista = N'CanalesPedido'
                   OR formulario_consulta = N'FrmCatalogosPlataformas'
                   OR formulario_edicion = N'FrmCatalogosPlataformas'
                   OR (modulo = N'Catálogos' AND nombre_item = N'Para llevar, domicilio y plataformas'))
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Catálogos',N'Para llevar, domicilio y plataformas',N'CanalesPedido',N'PlataformasDelivery',
            N'EDICION',1,145,245,N'FrmCatalogosPlataformas',N'FrmCatalogosPlataformas');");

        // Permiso, subgrupo e icono: sólo si no trae uno.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_REST_PLATAFORMAS''
                          WHERE nombre_vista = N''CanalesPedido'' AND ISNULL(permiso, N'''') = N''''';");
        // Unlike the steps that copy a sibling's subgrupo, this one writes the literal 'Del
        // negocio', and only when subgrupo is NULL.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Del negocio''
                          WHERE nombre_vista = N''CanalesPedido'' AND subgrupo IS NULL';");
        // Sets the fixed icon path only when icono is NULL or empty. The path is stored exactly as
        // written in this batch.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET icono = N''dx:svgimages/icon%20builder/shopping_delivery.svg''
                          WHERE nombre_vista = N''CanalesPedido'' AND ISNULL(icono, N'''') = N''''';");
    }

    // ========================================================================
    // V741 — CATÁLOGOS EXTENDIDOS
    // ========================================================================
    internal static void V741_CatalogosExtendidos(SqlConnection c, SqlTransaction tx)
    {
        // The batch list runs before anything else, so the catalogue entry below is added only
        // after those batches have completed without throwing.
        foreach (var lote in LotesCatalogosExtendidos) Exec(c, tx, lote);
        // Both NOT EXISTS checks must pass. The row is skipped if any row already uses this
        // nombre_vista or form, or if 'Catálogos' already has an item called 'Catálogos
        // extendidos'. orden_modulo falls back to 15 when the module is empty, and orden_item is
        // 216. The permiso that follows is copied from the first vw_familia or vw_familias row
        // that has a non-empty one.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
            return;
        // Apuntar el catálogo a la pantalla.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                WHERE nombre_vista = N'CatalogosExtendidos' OR formulario_consulta = N'FrmCatalogosExtendidos')
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                    WHERE modulo = N'Catálogos' AND nombre_item = N'Catálogos extendidos')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Catálogos',N'Catálogos extendidos',N'CatalogosExtendidos',
            N'CatalogosExtendidos',N'CONSULTA',1,
            ISNULL((SELECT MAX(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = N'Catálogos'), 15),
            216,N'FrmCatalogosExtendidos',NULL);");
        // Permiso tomado de las familias; subgrupo e icono, primero de
        // CamposArticulo y luego del resto del módulo.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas
              SET permiso = (SELECT TOP 1 f.permiso FROM dbo.VistasPersonalizadas f
                              WHERE f.nombre_vista IN (N''vw_familia'', N''vw_familias'') AND ISNULL(f.permiso, N'''') <> N'''')
           WHERE nombre_vista = N''CatalogosExtendidos'' AND ISNULL(permiso, N'''') = N''''');");
        // COALESCE takes the CamposArticulo row's subgrupo first, the row that V536 registers.
        // When that is NULL, it takes the family row's subgrupo. If both are NULL, the column
        // stays NULL.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas
              SET subgrupo = COALESCE(
                    (SELECT TOP 1 h.subgrupo FROM dbo.VistasPersonalizadas h
                      WHERE h.nombre_vista = N''CamposArticulo'' AND h.subgrupo IS NOT NULL),
                    (SELECT TOP 1 f.subgrupo FROM dbo.VistasPersonalizadas f
                      WHERE f.nombre_vista IN (N''vw_familia'', N''vw_familias'') AND f.subgrupo IS NOT NULL))
           WHERE nombre_vista = N''CatalogosExtendidos'' AND subgrupo IS NULL');");
        // Same fallback order for icono: first the CamposArticulo row, then any 'Catálogos' row
        // with a non-empty icon.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas
              SET icono = COALESCE(
                    (SELECT TOP 1 h.icono FROM dbo.VistasPersonalizadas h
                      WHERE h.nombre_vista = N''CamposArticulo'' AND ISNULL(h.icono, N'''') <> N''''),
                    (SELECT TOP 1 g.icono FROM dbo.VistasPersonalizadas g
                      WHERE g.modulo = N''Catálogos'' AND ISNULL(g.icono, N'''') <> N''''))
           WHERE nombre_vista = N''CatalogosExtendidos'' AND ISNULL(icono, N'''') = N''''');");
    }

    // ========================================================================
    // V647 — CATÁLOGO DE TIEMPOS DE ORDENADO (cursos de la orden en restaurante)
    // ========================================================================
    internal static void V647_CatalogoTiempos(SqlConnection c, SqlTransaction tx)
    {
        // Tabla (idempotente). Los 3 cursos de fábrica se insertan una sola
        // vez, al crearla: si luego el cliente borra uno, no vuelve a sembrarse.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.TiemposOrdenado', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.TiemposOrdenado (
        IdTiempo        TINYINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_TiemposOrdenado PRIMARY KEY,
        Nombre          NVARCHAR(40) NOT NULL,
        Orden           INT NOT NULL CONSTRAINT DF_TiemposOrdenado_Orden DEFAULT (0),
        SaleDeInmediato BIT NOT NULL CONSTRAINT DF_TiemposOrdenado_SaleDeInmediato DEFAULT (0),
        Activo          BIT NOT NULL CONSTRAINT DF_TiemposOrdenado_Activo DEFAULT (1),
        CONSTRAINT UQ_TiemposOrdenado_Nombre UNIQUE (Nombre)
    );
    SET IDENTITY_INSERT dbo.TiemposOrdenado ON;
    INSERT INTO dbo.TiemposOrdenado (IdTiempo, Nombre, Orden, SaleDeInmediato, Activo)
    VALUES (1, N'1er tiempo', 10, 0, 1), (2, N'2º tiempo', 20, 0, 1), (3, N'3er tiempo', 30, 0, 1);
    SET IDENTITY_INSERT dbo.TiemposOrdenado OFF;
END");

        // Apuntar el catálogo a la pantalla.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
            return;
        // The insert is skipped if a row matches this nombre_vista, either form name, or the
        // module and item name pair. orden_modulo is the literal 145 and orden_item is 247, with
        // the same form used for both consulta and edicion.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                WHERE nombre_vista = N'TiemposOrdenado'
                   OR formulario_consulta = N'FrmTiemposOrdenado'
                   OR formulario_edicion = N'FrmTiemposOrdenado'
                   OR (modulo = N'Catálogos' AND nombre_item = N'Tiempos de ordenado'))
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Catálogos',N'Tiempos de ordenado',N'TiemposOrdenado',N'TiemposOrdenado',
            N'EDICION',1,145,247,N'FrmTiemposOrdenado',N'FrmTiemposOrdenado');");
        // Permiso, subgrupo e icono: sólo si no trae uno.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_REST_KDS''
                          WHERE nombre_vista = N''TiemposOrdenado'' AND ISNULL(permiso, N'''') = N''''';");
        // Writes the literal 'Del negocio' subgrupo only when none is set.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Del negocio''
                          WHERE nombre_vista = N''TiemposOrdenado'' AND subgrupo IS NULL';");
        // Fills icono with the clock icon path only when the row has none.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET icono = N''dx:svgimages/icon builder/actions_clock.svg''
                          WHERE nombre_vista = N''TiemposOrdenado'' AND ISNULL(icono, N'''') = N''''';");
    }

    // ========================================================================
    // V445 — CATÁLOGO POR TIENDA (veto en ArticulosTienda)
    //   Implícito todos-abiertos: sólo un veto explícito (Disponible=0) crea
    //   fila. FechaBaja/Usuario dan la traza (cuándo y quién vetó).
    // ========================================================================
    internal static void V445_CatalogoPorTienda(SqlConnection c, SqlTransaction tx)
    {
        // The UNIQUE (IdArticulo, IdTienda) constraint allows one row per article and store.
        // Disponible defaults to 1, so a veto has to set it to 0 explicitly.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ArticulosTienda', N'U') IS NULL
CREATE TABLE dbo.ArticulosTienda (
    IdArticuloTienda INT IDENTITY(1,1) NOT NULL,
    IdArticulo       INT               NOT NULL,
    IdTienda         INT               NOT NULL,
    Disponible       BIT               NOT NULL CONSTRAINT DF_ArticulosTienda_Disponible DEFAULT(1),
    FechaBaja        DATETIME          NULL,
    Usuario          NVARCHAR(50)      NULL,
    CONSTRAINT PK_ArticulosTienda PRIMARY KEY (IdArticuloTienda),
    CONSTRAINT UX_ArticulosTienda_Articulo_Tienda UNIQUE (IdArticulo, IdTienda)
);");
        // The filtered index covers only rows with Disponible = 0. Lookups of vetoed articles per
        // store read just those rows, and rows that are available again are left out of the index.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ArticulosTienda', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_ArticulosTienda_Tienda_Veto'
                     AND object_id = OBJECT_ID(N'dbo.ArticulosTienda'))
    CREATE NONCLUSTERED INDEX IX_ArticulosTienda_Tienda_Veto
        ON dbo.ArticulosTienda (IdTienda, IdArticulo)
        WHERE Disponible = 0;");
        // VistasPersonalizadas: la pantalla nueva en Artículos.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
            return;
        // The duplicate check uses modulo and nombre_item, not nombre_vista. orden_modulo copies
        // the value of an active 'Artículos' row, or 2 when there is none, and orden_item is 130.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
               WHERE modulo = N'Artículos' AND nombre_item = N'Catálogo por tienda')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Artículos',N'Catálogo por tienda',N'CatalogoTienda',N'ArticulosTienda',N'CONSULTA',1,
            ISNULL((SELECT TOP 1 orden_modulo FROM dbo.VistasPersonalizadas
                     WHERE modulo = N'Artículos' AND activo = 1), 2),
            130, N'FrmCatalogoTienda', NULL);");
        // Permiso, subgrupo e icono: sólo si no trae uno.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_ART_EDITAR''
     WHERE modulo = N''Artículos'' AND nombre_item = N''Catálogo por tienda''
       AND ISNULL(permiso, N'''') = N''''');");
        // Matches the row by module and item name, the same keys as the insert guard, and writes
        // the literal 'Artículos' subgrupo only when it is NULL.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Artículos''
     WHERE modulo = N''Artículos'' AND nombre_item = N''Catálogo por tienda''
       AND subgrupo IS NULL');");
        // Sets the store icon path only when the row's icono is NULL or empty, matched by the same
        // module and item name.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas SET icono = N''dx:svgimages/icon builder/shopping_store.svg''
     WHERE modulo = N''Artículos'' AND nombre_item = N''Catálogo por tienda''
       AND ISNULL(icono, N'''') = N''''');");
    }

    // ========================================================================
    // V684 — CATEGORÍA DE GASTO CLAVE.
    // ========================================================================
    internal static void V684_CategoriaGastoClave(SqlConnection c, SqlTransaction tx)
    {
        // DdlCategoriaGastoClaveSistema runs before DdlCategoriaGastoClaveSemilla, in the same
        // transaction.
        Exec(c, tx, DdlCategoriaGastoClaveSistema);
        Exec(c, tx, DdlCategoriaGastoClaveSemilla);
    }
}
