namespace IxriZo.Configuracion;

/// <summary>Migraciones de esquema.</summary>
internal static partial class Migrations
{
    internal const string VersionModulosQueRepararApago = "1.9.320.57";

    internal const string VersionNetPaySinConfirmar = "1.9.320.153";

    /// <summary>
    /// The filtered index is created through sp_executesql because Referencia may be added earlier
    /// in this same batch. A static CREATE INDEX would be compiled before the column exists.
    /// </summary>
    internal const string SqlNetPaySinConfirmar = @"
IF OBJECT_ID(N'dbo.PagosNetPay','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.PagosNetPay','Referencia') IS NULL
        ALTER TABLE dbo.PagosNetPay ADD Referencia NVARCHAR(60) NULL;
    IF COL_LENGTH('dbo.PagosNetPay','SinConfirmarUtc') IS NULL
        ALTER TABLE dbo.PagosNetPay ADD SinConfirmarUtc DATETIME2 NULL;
    IF COL_LENGTH('dbo.PagosNetPay','DescartadoUtc') IS NULL
        ALTER TABLE dbo.PagosNetPay ADD DescartadoUtc DATETIME2 NULL;
    IF COL_LENGTH('dbo.PagosNetPay','DescartadoPor') IS NULL
        ALTER TABLE dbo.PagosNetPay ADD DescartadoPor INT NULL;
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_PagosNetPay_Referencia' AND object_id = OBJECT_ID(N'dbo.PagosNetPay'))
        EXEC sp_executesql N'CREATE INDEX IX_PagosNetPay_Referencia ON dbo.PagosNetPay(Referencia) WHERE Referencia IS NOT NULL';
END";

    internal const string VersionComisionRecarga = "1.9.320.179";

    /// <summary>
    /// The outer check on RECCOM makes the whole block run at most once per database. The column
    /// lists are built from the columns that really exist in Articulos, so older layouts still get
    /// a valid INSERT. The tax column falls back from TasaIVA to IVA, and ObjetoImpCFDI to
    /// ObjetoImp. After the insert, REC is marked as not allowing discounts, and the recharge
    /// payment methods are turned off.
    /// </summary>
    internal const string SqlComisionRecarga = @"
IF OBJECT_ID(N'dbo.Articulos','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.Articulos WHERE Clave = N'RECCOM')
BEGIN
    -- En una base NUEVA el REC lo crea la V176, que corre DESPUÉS de MainScript: sin esto, el sello de RECCOM lo dejaría
    -- con descuento para siempre. Nace aquí con la misma forma de la V176 (y la V176 repetida lo encuentra).
    IF NOT EXISTS (SELECT 1 FROM dbo.Articulos WHERE Clave = N'REC')
    BEGIN
        DECLARE @colsRe NVARCHAR(MAX) = N'Clave, Nombre', @valsRe NVARCHAR(MAX) = N'N''REC'', N''Recarga de tiempo aire''';
        IF COL_LENGTH('dbo.Articulos','PrecioVenta') IS NOT NULL SELECT @colsRe += N', PrecioVenta', @valsRe += N', 0';
        IF COL_LENGTH('dbo.Articulos','Costo') IS NOT NULL SELECT @colsRe += N', Costo', @valsRe += N', 0';
        IF COL_LENGTH('dbo.Articulos','ManejaInventario') IS NOT NULL SELECT @colsRe += N', ManejaInventario', @valsRe += N', 0';
        IF COL_LENGTH('dbo.Articulos','Activo') IS NOT NULL SELECT @colsRe += N', Activo', @valsRe += N', 1';
        DECLARE @sqlRe NVARCHAR(MAX) = N'INSERT INTO dbo.Articulos (' + @colsRe + N') VALUES (' + @valsRe + N')';
        EXEC sp_executesql @sqlRe;
    END;

    DECLARE @colsRc NVARCHAR(MAX) = N'Clave, Nombre',
            @valsRc NVARCHAR(MAX) = N'N''RECCOM'', N''Comisión por recarga o pago de servicio''';
    IF COL_LENGTH('dbo.Articulos','PrecioVenta') IS NOT NULL SELECT @colsRc += N', PrecioVenta', @valsRc += N', 0';
    IF COL_LENGTH('dbo.Articulos','Costo') IS NOT NULL SELECT @colsRc += N', Costo', @valsRc += N', 0';
    IF COL_LENGTH('dbo.Articulos','ManejaInventario') IS NOT NULL SELECT @colsRc += N', ManejaInventario', @valsRc += N', 0';
    IF COL_LENGTH('dbo.Articulos','Activo') IS NOT NULL SELECT @colsRc += N', Activo', @valsRc += N', 1';
    IF COL_LENGTH('dbo.Articulos','TasaIVA') IS NOT NULL SELECT @colsRc += N', TasaIVA', @valsRc += N', 0.16';
    ELSE IF COL_LENGTH('dbo.Articulos','IVA') IS NOT NULL SELECT @colsRc += N', IVA', @valsRc += N', 0.16';
    IF COL_LENGTH('dbo.Articulos','PrecioIncluyeImpuesto') IS NOT NULL SELECT @colsRc += N', PrecioIncluyeImpuesto', @valsRc += N', 1';
    IF COL_LENGTH('dbo.Articulos','ObjetoImpCFDI') IS NOT NULL SELECT @colsRc += N', ObjetoImpCFDI', @valsRc += N', N''02''';
    ELSE IF COL_LENGTH('dbo.Articulos','ObjetoImp') IS NOT NULL SELECT @colsRc += N', ObjetoImp', @valsRc += N', N''02''';
    IF COL_LENGTH('dbo.Articulos','Exento') IS NOT NULL SELECT @colsRc += N', Exento', @valsRc += N', 0';
    IF COL_LENGTH('dbo.Articulos','NoPermiteDescuento') IS NOT NULL SELECT @colsRc += N', NoPermiteDescuento', @valsRc += N', 1';
    IF COL_LENGTH('dbo.Articulos','ClaveUnidadSAT') IS NOT NULL SELECT @colsRc += N', ClaveUnidadSAT', @valsRc += N', N''E48''';
    DECLARE @sqlRc NVARCHAR(MAX) = N'INSERT INTO dbo.Articulos (' + @colsRc + N') VALUES (' + @valsRc + N')';
    EXEC sp_executesql @sqlRc;

    IF COL_LENGTH('dbo.Articulos','NoPermiteDescuento') IS NOT NULL
        EXEC sp_executesql N'UPDATE dbo.Articulos SET NoPermiteDescuento = 1 WHERE Clave = N''REC'' AND ISNULL(NoPermiteDescuento, 0) = 0';

    IF OBJECT_ID(N'dbo.FormasPago','U') IS NOT NULL
       AND COL_LENGTH('dbo.FormasPago','EsRecargaEmida') IS NOT NULL AND COL_LENGTH('dbo.FormasPago','Activo') IS NOT NULL
        EXEC sp_executesql N'UPDATE dbo.FormasPago SET Activo = 0 WHERE EsRecargaEmida = 1 AND Activo = 1';
END;";

    internal const string VersionCompraUsaSuRenglon = "1.9.320.80";

    internal const string SqlV599 = @"
IF OBJECT_ID(N'dbo.movimientos_inventario', N'U') IS NOT NULL AND COL_LENGTH('dbo.movimientos_inventario','id_articulo_compuesto') IS NULL
    ALTER TABLE dbo.movimientos_inventario ADD id_articulo_compuesto INT NULL;";

    /// <summary>
    /// Pulls the composite item id out of the free-text observation. The offset 30 is the length of
    /// the searched phrase including its trailing space. For example, 'Salida por artículo
    /// compuesto 123 por venta' gives '123'. The '.' appended before PATINDEX guarantees a
    /// non-digit, so a number that ends the text is still cut correctly. Rows that would point to
    /// themselves, to an item that does not exist, or that fail TRY_CAST stay NULL. Only NULL rows
    /// are touched, so repeating the script changes nothing.
    /// </summary>
    internal const string SqlV600 = @"
IF OBJECT_ID(N'dbo.movimientos_inventario', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.movimientos_inventario','id_articulo_compuesto') IS NOT NULL
   AND COL_LENGTH('dbo.movimientos_inventario','observaciones') IS NOT NULL
   AND OBJECT_ID(N'dbo.Articulos', N'U') IS NOT NULL
BEGIN
    EXEC sp_executesql N'
    ;WITH s AS (
        SELECT m.id,
               SUBSTRING(m.observaciones, CHARINDEX(N''Salida por artículo compuesto '', m.observaciones) + 30, 20) AS resto
        FROM dbo.movimientos_inventario m
        WHERE m.id_articulo_compuesto IS NULL
          AND m.observaciones LIKE N''%Salida por artículo compuesto [0-9]%''
    ), n AS (
        SELECT id, TRY_CAST(LEFT(resto, PATINDEX(N''%[^0-9]%'', resto + N''.'') - 1) AS INT) AS compuesto
        FROM s
    )
    UPDATE m SET m.id_articulo_compuesto = n.compuesto
    FROM dbo.movimientos_inventario m
    JOIN n ON n.id = m.id
    WHERE n.compuesto IS NOT NULL
      AND n.compuesto <> m.id_articulo
      AND EXISTS (SELECT 1 FROM dbo.Articulos a WHERE a.IdArticulo = n.compuesto);';
END";

    internal const string VersionRebajasCliente = "1.9.320.216";

    internal const string VersionMensajesEmida = "1.9.320.219";

    /// <summary>
    /// The unique (TerminalId, Huella) pair keeps the same message from being stored twice per
    /// terminal.
    /// </summary>
    internal const string SqlTablaEmidaMensajes = @"IF OBJECT_ID(N'dbo.EmidaMensajes', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.EmidaMensajes (
        IdEmidaMensaje INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EmidaMensajes PRIMARY KEY,
        TerminalId     NVARCHAR(50)  NOT NULL,
        Huella         CHAR(64)      NOT NULL,
        Texto          NVARCHAR(MAX) NOT NULL,
        FechaRecibido  DATETIME      NOT NULL CONSTRAINT DF_EmidaMensajes_FechaRecibido DEFAULT (dbo.fn_HoraLocal()),
        Leido          BIT           NOT NULL CONSTRAINT DF_EmidaMensajes_Leido DEFAULT (0),
        CONSTRAINT UX_EmidaMensajes_Terminal_Huella UNIQUE (TerminalId, Huella)
    );
END";

    internal const string SqlTablaDuplicadosScope = @"
IF OBJECT_ID(N'dbo.ConfiguracionSistemaScopeDuplicados', N'U') IS NULL
CREATE TABLE dbo.ConfiguracionSistemaScopeDuplicados (
    IdConfiguracionScope INT           NOT NULL CONSTRAINT PK_ConfiguracionSistemaScopeDuplicados PRIMARY KEY,
    Clave                NVARCHAR(150) NOT NULL,
    Valor                NVARCHAR(MAX) NULL,
    IdTienda             INT           NULL,
    IdCaja               INT           NULL,
    FechaModificacion    DATETIME      NULL,
    FechaRetiro          DATETIME2     NOT NULL
        CONSTRAINT DF_ConfiguracionSistemaScopeDuplicados_FechaRetiro DEFAULT (dbo.fn_HoraLocal())
);";

    internal const string VersionConfiguracionScopeLlave = "1.9.320.148";

    /// <summary>
    /// TiendaLlave and CajaLlave turn NULL into 0 so that global or store-wide settings collide in
    /// the unique index. Two rows (Clave X, NULL, NULL) would both be (X, 0, 0), whereas NULLs
    /// alone would not be compared as equal. The index is created only when no duplicates exist
    /// yet. Otherwise the script ends without it, and a later run tries again.
    /// </summary>
    internal const string SqlLlaveNaturalScope = @"
IF OBJECT_ID(N'dbo.ConfiguracionSistemaScope', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.ConfiguracionSistemaScope', 'IdTienda') IS NOT NULL
   AND COL_LENGTH('dbo.ConfiguracionSistemaScope', 'IdCaja') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.ConfiguracionSistemaScope', 'TiendaLlave') IS NULL
        EXEC sp_executesql N'ALTER TABLE dbo.ConfiguracionSistemaScope ADD TiendaLlave AS ISNULL(IdTienda, 0) PERSISTED;';
    IF COL_LENGTH('dbo.ConfiguracionSistemaScope', 'CajaLlave') IS NULL
        EXEC sp_executesql N'ALTER TABLE dbo.ConfiguracionSistemaScope ADD CajaLlave AS ISNULL(IdCaja, 0) PERSISTED;';
    IF NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'UX_ConfiguracionSistemaScope_LlaveNatural'
                     AND object_id = OBJECT_ID(N'dbo.ConfiguracionSistemaScope'))
        EXEC sp_executesql N'
IF NOT EXISTS (SELECT 1 FROM dbo.ConfiguracionSistemaScope
               GROUP BY Clave, TiendaLlave, CajaLlave HAVING COUNT(*) > 1)
    CREATE UNIQUE INDEX UX_ConfiguracionSistemaScope_LlaveNatural
        ON dbo.ConfiguracionSistemaScope (Clave, TiendaLlave, CajaLlave);';
END";

    internal const string VersionConfiguracionCola = "1.9.320.149";

    /// <summary>
    /// Marca identifies each queued change. ConfiguracionColaAplicada keys on it, so a change
    /// already applied is recognised when it arrives again.
    /// </summary>
    internal const string SqlTablasColaConfiguracion = @"
IF OBJECT_ID(N'dbo.ConfiguracionColaSubida', N'U') IS NULL
CREATE TABLE dbo.ConfiguracionColaSubida (
    IdCola          BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ConfiguracionColaSubida PRIMARY KEY,
    Marca           UNIQUEIDENTIFIER NOT NULL CONSTRAINT DF_ConfiguracionColaSubida_Marca DEFAULT (NEWID()),
    Tabla           TINYINT          NOT NULL,
    Clave           NVARCHAR(150)    NOT NULL,
    IdTienda        INT              NULL,
    IdCaja          INT              NULL,
    Valor           NVARCHAR(MAX)    NULL,
    EsBaja          BIT              NOT NULL,
    ValorAnterior   NVARCHAR(MAX)    NULL,
    ExistiaAntes    BIT              NOT NULL,
    EsSecreto       BIT              NOT NULL CONSTRAINT DF_ConfiguracionColaSubida_EsSecreto DEFAULT (0),
    IdUsuario       INT              NULL,
    NombreUsuario   NVARCHAR(150)    NULL,
    IdTiendaOrigen  INT              NULL,
    IdCajaOrigen    INT              NULL,
    Origen          NVARCHAR(120)    NULL,
    TextoAuditoria  NVARCHAR(MAX)    NULL,
    Intentos        INT              NOT NULL CONSTRAINT DF_ConfiguracionColaSubida_Intentos DEFAULT (0),
    UltimoError     NVARCHAR(400)    NULL,
    Fecha           DATETIME2        NOT NULL CONSTRAINT DF_ConfiguracionColaSubida_Fecha DEFAULT (dbo.fn_HoraLocal())
);
IF OBJECT_ID(N'dbo.ConfiguracionColaAplicada', N'U') IS NULL
CREATE TABLE dbo.ConfiguracionColaAplicada (
    Marca           UNIQUEIDENTIFIER NOT NULL CONSTRAINT PK_ConfiguracionColaAplicada PRIMARY KEY,
    Clave           NVARCHAR(150)    NOT NULL,
    IdTiendaOrigen  INT              NULL,
    IdCajaOrigen    INT              NULL,
    Conflicto       BIT              NOT NULL,
    FechaAplicada   DATETIME2        NOT NULL CONSTRAINT DF_ConfiguracionColaAplicada_Fecha DEFAULT (dbo.fn_HoraLocal())
);";

    internal const string NombreBitacoraImpresionAnterior = "Qué se imprimió y quién lo reimprimió";
    internal const string NombreBitacoraImpresion = "Bitácora de impresión";

    internal const string VersionMenuAdministracion = "1.9.320.116";

    internal const string VersionMenuPuestos = "1.9.320.123";

    internal const string AccionMenuUsuariosPermisos = "ACCION:UsuariosPermisos";
    internal const string PermisoMenuUsuariosPermisos = "FUNC_CFG_USUARIOS";
    internal const string AccionLapidaPersonal = "ACCION:Autorizaciones";
    internal const string VersionMenuUsuariosPermisos = "1.9.320.125";

    internal const string SqlSembrarMenuUsuariosPermisos = @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
BEGIN
    DECLARE @modulo NVARCHAR(200) = ISNULL((SELECT TOP 1 modulo FROM dbo.VistasPersonalizadas
                                             WHERE modulo COLLATE Latin1_General_CI_AI = N'Administracion' COLLATE Latin1_General_CI_AI
                                             ORDER BY CASE WHEN modulo = N'Administración' THEN 0 ELSE 1 END), N'Administración');
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE formulario_consulta = N'ACCION:UsuariosPermisos')
       AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo = @modulo AND nombre_item = N'Usuarios y permisos')
    BEGIN
        DECLARE @orden INT = ISNULL((SELECT MIN(orden_item) FROM dbo.VistasPersonalizadas
                                      WHERE modulo = @modulo AND formulario_consulta = N'ACCION:Autorizaciones'
                                        AND ISNULL(activo, 1) = 1), 21) - 1;
        DECLARE @ordenModulo INT = ISNULL((SELECT MIN(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = @modulo), 14);
        DECLARE @cols NVARCHAR(MAX) = N'modulo, nombre_item, nombre_vista, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta';
        DECLARE @vals NVARCHAR(MAX) = N'@modulo, N''Usuarios y permisos'', N'''', N''CONSULTA'', 1, @ordenModulo, @orden, N''ACCION:UsuariosPermisos''';
        IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
        BEGIN
            SET @cols += N', subgrupo';
            SET @vals += N', N''Usuarios y permisos''';
        END
        IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
        BEGIN
            SET @cols += N', permiso';
            SET @vals += N', N''FUNC_CFG_USUARIOS''';
        END
        DECLARE @sql NVARCHAR(MAX) = N'INSERT INTO dbo.VistasPersonalizadas (' + @cols + N') VALUES (' + @vals + N')';
        EXEC sp_executesql @sql, N'@modulo NVARCHAR(200), @ordenModulo INT, @orden INT', @modulo, @ordenModulo, @orden;
    END
END";

    internal const string VersionMenuUsuariosConsolidado = "1.9.320.126";

    internal const string VersionUsuarioUnico = "1.9.320.150";
    internal const string IndiceUsuarioUnico = "UX_Usuarios_Usuario";

    /// <summary>
    /// An expression fragment, not a statement. It is true when dbo.Usuarios has an enabled,
    /// unfiltered unique index whose only key column is Usuario.
    /// </summary>
    internal const string SqlHayLlaveUsuario = @"
EXISTS (SELECT 1 FROM sys.indexes i
         WHERE i.object_id = OBJECT_ID(N'dbo.Usuarios') AND i.is_unique = 1 AND i.has_filter = 0 AND i.is_disabled = 0
           AND EXISTS (SELECT 1 FROM sys.index_columns ic
                         JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
                        WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.key_ordinal = 1 AND c.name = N'Usuario')
           AND (SELECT COUNT(*) FROM sys.index_columns x
                 WHERE x.object_id = i.object_id AND x.index_id = i.index_id AND x.key_ordinal > 0) = 1)";

    internal const string OrigenAuditoriaUsuarioUnico = "V654 llave única de Usuarios.Usuario";

    internal const string VersionValeAbono = "1.9.320.228";

    internal const string VersionConsecutivoPoliza = "1.9.320.128";

    internal const string FormularioGruposVolumen = "Precios.FrmGruposVolumen";
    internal const string ItemGruposVolumen = "Precio por volumen, sumando por grupo";

    internal const string SqlV604Tablas = @"
IF OBJECT_ID(N'dbo.PromocionesAxBAgrupacion', N'U') IS NULL
    CREATE TABLE dbo.PromocionesAxBAgrupacion (
        IdPromocionAgrupacion INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PromocionesAxBAgrupacion PRIMARY KEY,
        IdPromocion INT           NOT NULL,
        Ambito      NVARCHAR(20)  NOT NULL CONSTRAINT CK_PromocionesAxBAgrupacion_Ambito
                                  CHECK (Ambito IN (N'Familia', N'Subfamilia', N'Categoria', N'Tipo')),
        IdAmbito    INT           NULL,
        Texto       NVARCHAR(30)  NULL
    );
IF OBJECT_ID(N'dbo.GruposVolumen', N'U') IS NULL
    CREATE TABLE dbo.GruposVolumen (
        IdGrupoVolumen INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_GruposVolumen PRIMARY KEY,
        Nombre         NVARCHAR(100) NOT NULL,
        Orden          INT           NOT NULL CONSTRAINT DF_GruposVolumen_Orden DEFAULT (0),
        Activo         BIT           NOT NULL CONSTRAINT DF_GruposVolumen_Activo DEFAULT (1),
        FechaCreacion  DATETIME      NOT NULL CONSTRAINT DF_GruposVolumen_Fecha DEFAULT (dbo.fn_HoraLocal())
    );
IF OBJECT_ID(N'dbo.GruposVolumenMiembro', N'U') IS NULL
    CREATE TABLE dbo.GruposVolumenMiembro (
        IdMiembro      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_GruposVolumenMiembro PRIMARY KEY,
        IdGrupoVolumen INT           NOT NULL,
        Ambito         NVARCHAR(20)  NOT NULL CONSTRAINT CK_GruposVolumenMiembro_Ambito
                                     CHECK (Ambito IN (N'Familia', N'Subfamilia', N'Categoria', N'Tipo', N'Articulo')),
        IdAmbito       INT           NULL,
        Texto          NVARCHAR(30)  NULL
    );";

    internal const string SqlV604Llaves = @"
IF OBJECT_ID(N'dbo.PromocionesAxBAgrupacion', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_PromocionesAxBAgrupacion_Promocion'
                   AND object_id = OBJECT_ID(N'dbo.PromocionesAxBAgrupacion'))
    CREATE INDEX IX_PromocionesAxBAgrupacion_Promocion ON dbo.PromocionesAxBAgrupacion (IdPromocion) INCLUDE (Ambito, IdAmbito, Texto);
IF OBJECT_ID(N'dbo.PromocionesAxBAgrupacion', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.PromocionesAxB', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.PromocionesAxB','IdPromocion') IS NOT NULL
   AND EXISTS (SELECT 1 FROM sys.key_constraints WHERE parent_object_id = OBJECT_ID(N'dbo.PromocionesAxB') AND type = 'PK')
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_PromocionesAxBAgrupacion_Promocion')
    ALTER TABLE dbo.PromocionesAxBAgrupacion WITH CHECK
        ADD CONSTRAINT FK_PromocionesAxBAgrupacion_Promocion FOREIGN KEY (IdPromocion) REFERENCES dbo.PromocionesAxB (IdPromocion);
IF OBJECT_ID(N'dbo.GruposVolumenMiembro', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_GruposVolumenMiembro_Grupo'
                   AND object_id = OBJECT_ID(N'dbo.GruposVolumenMiembro'))
    CREATE INDEX IX_GruposVolumenMiembro_Grupo ON dbo.GruposVolumenMiembro (IdGrupoVolumen) INCLUDE (Ambito, IdAmbito, Texto);
IF OBJECT_ID(N'dbo.GruposVolumenMiembro', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_GruposVolumenMiembro_Grupo')
    ALTER TABLE dbo.GruposVolumenMiembro WITH CHECK
        ADD CONSTRAINT FK_GruposVolumenMiembro_Grupo FOREIGN KEY (IdGrupoVolumen) REFERENCES dbo.GruposVolumen (IdGrupoVolumen);";

    internal const string SqlV604Detalle = @"
IF OBJECT_ID(N'dbo.DetalleVentas', N'U') IS NOT NULL AND COL_LENGTH('dbo.DetalleVentas','IdPromocionRegalo') IS NULL
    ALTER TABLE dbo.DetalleVentas ADD IdPromocionRegalo INT NULL;";

    internal const string VersionMenuPaquetes = "1.9.320.222";

    internal const string VersionMenuVentasKits = "1.9.320.147";

    internal const string VersionConsolidador = "1.9.320.242";

    internal const string FormularioEstCobro = "FrmCobroEstacionamiento";
    internal const string FormularioEstBoletos = "FrmBoletosEstacionamiento";

    internal const string VersionPaquetesVendidos = "1.9.320.231";

    internal const string VersionPuestosEsquema = "1.9.320.117";

    internal const string VersionVistasPublicadas = "1.9.320.225";

    internal const string VersionPagosProvisionalesIsr = "1.9.320.190";

    /// <summary>
    /// The rate tables are seeded only when empty, so rows edited by the user survive. The filtered
    /// unique index allows only one Vigente payment per company, year and month. Replaced rows stay
    /// as Sustituido.
    /// </summary>
    internal const string SqlPagosProvisionalesIsr = @"
IF OBJECT_ID(N'dbo.IsrEjercicioDatos', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.IsrEjercicioDatos (
        IdIsrEjercicio       INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_IsrEjercicioDatos PRIMARY KEY,
        IdRazonSocial        INT            NOT NULL,
        Ejercicio            INT            NOT NULL,
        RegimenFiscal        NVARCHAR(5)    NOT NULL,
        Fuente               NVARCHAR(10)   NOT NULL,
        CoeficienteUtilidad  DECIMAL(9,4)   NULL,
        PerdidasPorAmortizar DECIMAL(18,2)  NOT NULL CONSTRAINT DF_IsrEjercicioDatos_Perdidas DEFAULT (0),
        PtuPagada            DECIMAL(18,2)  NOT NULL CONSTRAINT DF_IsrEjercicioDatos_Ptu DEFAULT (0),
        MesPagoPtu           TINYINT        NULL,
        IdUsuario            INT            NULL,
        FechaModificacion    DATETIME       NOT NULL CONSTRAINT DF_IsrEjercicioDatos_Fecha DEFAULT (dbo.fn_HoraLocal()),
        CONSTRAINT UX_IsrEjercicioDatos UNIQUE (IdRazonSocial, Ejercicio),
        CONSTRAINT CK_IsrEjercicioDatos_Fuente CHECK (Fuente IN (N'Libro', N'Cfdi')),
        CONSTRAINT CK_IsrEjercicioDatos_Coeficiente CHECK (CoeficienteUtilidad IS NULL OR (CoeficienteUtilidad >= 0 AND CoeficienteUtilidad <= 1)),
        CONSTRAINT CK_IsrEjercicioDatos_Importes CHECK (PerdidasPorAmortizar >= 0 AND PtuPagada >= 0),
        CONSTRAINT CK_IsrEjercicioDatos_MesPtu CHECK (MesPagoPtu IS NULL OR MesPagoPtu BETWEEN 1 AND 12)
    );
END

IF OBJECT_ID(N'dbo.TarifaResicoPf', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.TarifaResicoPf (
        IdTramo        INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_TarifaResicoPf PRIMARY KEY,
        Ejercicio      INT            NOT NULL,
        LimiteSuperior DECIMAL(18,2)  NOT NULL,
        Tasa           DECIMAL(9,6)   NOT NULL,
        CONSTRAINT UX_TarifaResicoPf UNIQUE (Ejercicio, LimiteSuperior),
        CONSTRAINT CK_TarifaResicoPf_Tasa CHECK (Tasa >= 0 AND Tasa < 1 AND LimiteSuperior > 0)
    );
END

IF OBJECT_ID(N'dbo.TarifaResicoPf', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.TarifaResicoPf)
    INSERT INTO dbo.TarifaResicoPf (Ejercicio, LimiteSuperior, Tasa) VALUES
        (2026, 25000.00, 0.010000), (2026, 50000.00, 0.011000), (2026, 83333.33, 0.015000),
        (2026, 208333.33, 0.020000), (2026, 3500000.00, 0.025000);

IF OBJECT_ID(N'dbo.PagosProvisionalesIsr', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.PagosProvisionalesIsr (
        IdPagoProvisional  INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PagosProvisionalesIsr PRIMARY KEY,
        IdRazonSocial      INT            NOT NULL,
        Ejercicio          INT            NOT NULL,
        Mes                TINYINT        NOT NULL,
        RegimenFiscal      NVARCHAR(5)    NOT NULL,
        Fuente             NVARCHAR(10)   NOT NULL,
        Ingresos           DECIMAL(18,2)  NOT NULL,
        Deducciones        DECIMAL(18,2)  NOT NULL,
        OtrasDeducciones   DECIMAL(18,2)  NOT NULL CONSTRAINT DF_PagosProvisionalesIsr_Otras DEFAULT (0),
        RetencionMes       DECIMAL(18,2)  NOT NULL CONSTRAINT DF_PagosProvisionalesIsr_Ret DEFAULT (0),
        CoeficienteUtilidad DECIMAL(9,4)  NULL,
        PtuAplicada        DECIMAL(18,2)  NOT NULL,
        PerdidaAplicada    DECIMAL(18,2)  NOT NULL,
        BaseGravable       DECIMAL(18,2)  NOT NULL,
        IsrCausado         DECIMAL(18,2)  NOT NULL,
        PagosAnteriores    DECIMAL(18,2)  NOT NULL,
        Retenciones        DECIMAL(18,2)  NOT NULL,
        IsrACargo          DECIMAL(18,2)  NOT NULL,
        Detalle            NVARCHAR(MAX)  NULL,
        IdPolizaBorrador   INT            NULL,
        Estatus            NVARCHAR(15)   NOT NULL CONSTRAINT DF_PagosProvisionalesIsr_Estatus DEFAULT (N'Vigente'),
        FechaPresentacion  DATE           NULL,
        NumeroOperacion    NVARCHAR(40)   NULL,
        Motivo             NVARCHAR(300)  NULL,
        IdUsuario          INT            NULL,
        Fecha              DATETIME       NOT NULL CONSTRAINT DF_PagosProvisionalesIsr_Fecha DEFAULT (dbo.fn_HoraLocal()),
        CONSTRAINT CK_PagosProvisionalesIsr_Mes CHECK (Mes BETWEEN 1 AND 12),
        CONSTRAINT CK_PagosProvisionalesIsr_Estatus CHECK (Estatus IN (N'Vigente', N'Sustituido')),
        CONSTRAINT CK_PagosProvisionalesIsr_Fuente CHECK (Fuente IN (N'Libro', N'Cfdi')),
        CONSTRAINT CK_PagosProvisionalesIsr_ACargo CHECK (IsrACargo >= 0)
    );
    CREATE UNIQUE INDEX UX_PagosProvisionalesIsr_Vigente ON dbo.PagosProvisionalesIsr (IdRazonSocial, Ejercicio, Mes)
        WHERE Estatus = N'Vigente';
END";

    internal const string VersionPtuReglas = "1.9.320.194";

    /// <summary>
    /// The new NOT NULL columns carry defaults so that existing rows get 0 instead of failing. The
    /// history table allows one row per employee and year.
    /// </summary>
    internal const string SqlPtuReglas = @"
IF OBJECT_ID(N'dbo.NominaRegistrosPatronales', N'U') IS NOT NULL AND COL_LENGTH('dbo.NominaRegistrosPatronales', 'IdRazonSocial') IS NULL
    ALTER TABLE dbo.NominaRegistrosPatronales ADD IdRazonSocial INT NULL;
IF OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL AND COL_LENGTH('dbo.Empleados', 'NoParticipaPtu') IS NULL
    ALTER TABLE dbo.Empleados ADD NoParticipaPtu BIT NOT NULL CONSTRAINT DF_Empleados_NoParticipaPtu DEFAULT (0);
IF OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL AND COL_LENGTH('dbo.Empleados', 'TrabajadorConfianza') IS NULL
    ALTER TABLE dbo.Empleados ADD TrabajadorConfianza BIT NOT NULL CONSTRAINT DF_Empleados_TrabajadorConfianza DEFAULT (0);
IF OBJECT_ID(N'dbo.NominaPtuRepartos', N'U') IS NOT NULL AND COL_LENGTH('dbo.NominaPtuRepartos', 'IdRazonSocial') IS NULL
    ALTER TABLE dbo.NominaPtuRepartos ADD IdRazonSocial INT NULL;
IF OBJECT_ID(N'dbo.NominaPtuRepartos', N'U') IS NOT NULL AND COL_LENGTH('dbo.NominaPtuRepartos', 'NoRepartidoPorTope') IS NULL
    ALTER TABLE dbo.NominaPtuRepartos ADD NoRepartidoPorTope DECIMAL(18,2) NOT NULL CONSTRAINT DF_NominaPtuRepartos_NoRepartido DEFAULT (0);
IF OBJECT_ID(N'dbo.NominaPtuRepartos', N'U') IS NOT NULL AND COL_LENGTH('dbo.NominaPtuRepartos', 'IdCalculoAnual') IS NULL
    ALTER TABLE dbo.NominaPtuRepartos ADD IdCalculoAnual INT NULL;
IF OBJECT_ID(N'dbo.NominaPtuDetalle', N'U') IS NOT NULL AND COL_LENGTH('dbo.NominaPtuDetalle', 'SalarioDiarioTope') IS NULL
    ALTER TABLE dbo.NominaPtuDetalle ADD SalarioDiarioTope DECIMAL(18,2) NULL;
IF OBJECT_ID(N'dbo.NominaPtuDetalle', N'U') IS NOT NULL AND COL_LENGTH('dbo.NominaPtuDetalle', 'SalarioBase') IS NULL
    ALTER TABLE dbo.NominaPtuDetalle ADD SalarioBase DECIMAL(18,2) NULL;
IF OBJECT_ID(N'dbo.NominaPtuDetalle', N'U') IS NOT NULL AND COL_LENGTH('dbo.NominaPtuDetalle', 'MontoCalculado') IS NULL
    ALTER TABLE dbo.NominaPtuDetalle ADD MontoCalculado DECIMAL(18,2) NULL;
IF OBJECT_ID(N'dbo.NominaPtuDetalle', N'U') IS NOT NULL AND COL_LENGTH('dbo.NominaPtuDetalle', 'Tope') IS NULL
    ALTER TABLE dbo.NominaPtuDetalle ADD Tope DECIMAL(18,2) NULL;
IF OBJECT_ID(N'dbo.NominaPtuDetalle', N'U') IS NOT NULL AND COL_LENGTH('dbo.NominaPtuDetalle', 'TopeOrigen') IS NULL
    ALTER TABLE dbo.NominaPtuDetalle ADD TopeOrigen NVARCHAR(60) NULL;
IF OBJECT_ID(N'dbo.NominaPtuDetalle', N'U') IS NOT NULL AND COL_LENGTH('dbo.NominaPtuDetalle', 'Excedente') IS NULL
    ALTER TABLE dbo.NominaPtuDetalle ADD Excedente DECIMAL(18,2) NOT NULL CONSTRAINT DF_NominaPtuDetalle_Excedente DEFAULT (0);
IF OBJECT_ID(N'dbo.NominaPtuDetalle', N'U') IS NOT NULL AND COL_LENGTH('dbo.NominaPtuDetalle', 'Excluido') IS NULL
    ALTER TABLE dbo.NominaPtuDetalle ADD Excluido BIT NOT NULL CONSTRAINT DF_NominaPtuDetalle_Excluido DEFAULT (0);
IF OBJECT_ID(N'dbo.NominaPtuDetalle', N'U') IS NOT NULL AND COL_LENGTH('dbo.NominaPtuDetalle', 'MotivoExclusion') IS NULL
    ALTER TABLE dbo.NominaPtuDetalle ADD MotivoExclusion NVARCHAR(200) NULL;

IF OBJECT_ID(N'dbo.NominaPtuHistorial', N'U') IS NULL AND OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL
BEGIN
    CREATE TABLE dbo.NominaPtuHistorial (
        IdHistorial  INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NominaPtuHistorial PRIMARY KEY,
        IdEmpleado   INT            NOT NULL CONSTRAINT FK_NominaPtuHistorial_Empleado REFERENCES dbo.Empleados (IdEmpleado),
        Ejercicio    INT            NOT NULL,
        Monto        DECIMAL(18,2)  NOT NULL,
        Motivo       NVARCHAR(300)  NOT NULL,
        IdUsuario    INT            NULL,
        Fecha        DATETIME       NOT NULL CONSTRAINT DF_NominaPtuHistorial_Fecha DEFAULT (dbo.fn_HoraLocal()),
        CONSTRAINT UX_NominaPtuHistorial UNIQUE (IdEmpleado, Ejercicio),
        CONSTRAINT CK_NominaPtuHistorial_Monto CHECK (Monto >= 0)
    );
END";

    internal const string VersionTiemposEmida = "1.9.320.217";

    internal const string VersionActivosFijos = "1.9.320.133";
    internal const string VersionActivosFijosMenu = "1.9.320.135";
    internal const string VersionAgrupadoresYSobrantes = "1.9.320.164";
    internal const string VersionAjusteRepartoPropina = "1.9.320.176";

    internal const string DdlAjusteRepartoPropina = @"
IF OBJECT_ID(N'dbo.RepartosPropina', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.RepartosPropina', 'IdRepartoAjustado') IS NULL
    ALTER TABLE dbo.RepartosPropina ADD IdRepartoAjustado INT NULL;
IF OBJECT_ID(N'dbo.RepartosPropina', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.RepartosPropina', 'Motivo') IS NULL
    ALTER TABLE dbo.RepartosPropina ADD Motivo NVARCHAR(300) NULL;";

    /// <summary>
    /// Kept apart from the column script so that IdRepartoAjustado exists before this index
    /// statement is compiled.
    /// </summary>
    internal const string DdlAjusteRepartoPropinaIndice = @"
IF OBJECT_ID(N'dbo.RepartosPropina', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.RepartosPropina', 'IdRepartoAjustado') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_RepartosPropina_IdRepartoAjustado' AND object_id = OBJECT_ID(N'dbo.RepartosPropina'))
    CREATE INDEX IX_RepartosPropina_IdRepartoAjustado ON dbo.RepartosPropina(IdRepartoAjustado);";

    internal const string VersionAlmacenRenglonCompra = "1.9.320.205";
    internal const string VersionAnticipoDevolucion = "1.9.320.158";
    internal const string VersionFormaAnticipoLavanderia = "1.9.320.159";

    internal const string SqlAnticipoDevolucion = @"
IF OBJECT_ID(N'dbo.Anticipos','U') IS NOT NULL AND COL_LENGTH('dbo.Anticipos','MontoDevuelto') IS NULL
    ALTER TABLE dbo.Anticipos ADD MontoDevuelto DECIMAL(18,2) NOT NULL
        CONSTRAINT DF_Anticipos_MontoDevuelto DEFAULT(0);

IF OBJECT_ID(N'dbo.Anticipos','U') IS NOT NULL AND COL_LENGTH('dbo.Anticipos','FechaDevolucion') IS NULL
    ALTER TABLE dbo.Anticipos ADD FechaDevolucion DATETIME NULL;

IF OBJECT_ID(N'dbo.Anticipos','U') IS NOT NULL AND COL_LENGTH('dbo.Anticipos','MotivoDevolucion') IS NULL
    ALTER TABLE dbo.Anticipos ADD MotivoDevolucion NVARCHAR(200) NULL;

IF OBJECT_ID(N'dbo.Anticipos','U') IS NOT NULL AND COL_LENGTH('dbo.Anticipos','IdMovimientoCajaDevolucion') IS NULL
    ALTER TABLE dbo.Anticipos ADD IdMovimientoCajaDevolucion INT NULL;

IF OBJECT_ID(N'dbo.Anticipos','U') IS NOT NULL AND COL_LENGTH('dbo.Anticipos','IdUsuarioDevolucion') IS NULL
    ALTER TABLE dbo.Anticipos ADD IdUsuarioDevolucion INT NULL;";

    internal const string VersionAnticipoReferencia = "1.9.320.181";

    internal const string SqlAnticipoReferencia = @"
IF OBJECT_ID(N'dbo.Anticipos','U') IS NOT NULL AND COL_LENGTH('dbo.Anticipos','Referencia') IS NULL
    ALTER TABLE dbo.Anticipos ADD Referencia NVARCHAR(100) NULL;";

    internal const string VersionAnulacionSigueContando = "1.9.320.129";
    internal const string VersionAnularPoliza = "1.9.320.122";
    internal const string VersionAsistencia = "1.9.320.203";
    internal const string VersionBancosCheques = "1.9.320.132";
    internal const string VersionMenuBancos = "1.9.320.134";

    internal const string SqlV636CuentasBancarias = @"
IF OBJECT_ID(N'dbo.CuentasBancarias', N'U') IS NULL
CREATE TABLE dbo.CuentasBancarias (
    IdCuentaBancaria  INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_CuentasBancarias PRIMARY KEY,
    Nombre            NVARCHAR(100) NOT NULL,
    Banco             NVARCHAR(100) NULL,
    NumeroCuenta      NVARCHAR(30)  NULL,
    Clabe             NVARCHAR(18)  NULL,
    Moneda            NCHAR(3)      NOT NULL CONSTRAINT DF_CuentasBancarias_Moneda DEFAULT (N'MXN'),
    IdCuentaContable  INT NULL,
    SiguienteCheque   INT NULL,
    IdPlantillaCheque INT NULL,
    Orden             INT NOT NULL CONSTRAINT DF_CuentasBancarias_Orden DEFAULT (0),
    Activo            BIT NOT NULL CONSTRAINT DF_CuentasBancarias_Activo DEFAULT (1),
    FechaCreacion     DATETIME NOT NULL CONSTRAINT DF_CuentasBancarias_FechaCreacion DEFAULT (dbo.fn_HoraLocal())
);";

    internal const string SqlV636FkCuentaContable = @"
IF OBJECT_ID(N'dbo.FK_CuentasBancarias_CuentaContable', N'F') IS NULL
    ALTER TABLE dbo.CuentasBancarias WITH CHECK ADD CONSTRAINT FK_CuentasBancarias_CuentaContable
        FOREIGN KEY (IdCuentaContable) REFERENCES dbo.CuentasContables (IdCuenta);";

    internal const string SqlV636FkPlantilla = @"
IF OBJECT_ID(N'dbo.FK_CuentasBancarias_PlantillaCheque', N'F') IS NULL
    ALTER TABLE dbo.CuentasBancarias WITH CHECK ADD CONSTRAINT FK_CuentasBancarias_PlantillaCheque
        FOREIGN KEY (IdPlantillaCheque) REFERENCES dbo.plantillas_impresion (id) ON DELETE SET NULL;";

    internal const string SqlV636Cheques = @"
IF OBJECT_ID(N'dbo.Cheques', N'U') IS NULL
CREATE TABLE dbo.Cheques (
    IdCheque                    INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Cheques PRIMARY KEY,
    IdCuentaBancaria            INT NOT NULL CONSTRAINT FK_Cheques_CuentaBancaria REFERENCES dbo.CuentasBancarias (IdCuentaBancaria),
    Numero                      INT NOT NULL,
    IdPagoProveedor             INT NULL,
    Beneficiario                NVARCHAR(200) NOT NULL,
    Importe                     DECIMAL(18,2) NOT NULL,
    Moneda                      NCHAR(3) NOT NULL CONSTRAINT DF_Cheques_Moneda DEFAULT (N'MXN'),
    Fecha                       DATE NOT NULL,
    Concepto                    NVARCHAR(300) NULL,
    ParaAbonoEnCuenta           BIT NOT NULL CONSTRAINT DF_Cheques_ParaAbonoEnCuenta DEFAULT (1),
    IdUsuarioAutorizaSinLeyenda INT NULL,
    Estatus                     NVARCHAR(20) NOT NULL CONSTRAINT DF_Cheques_Estatus DEFAULT (N'Emitido'),
    FechaEmision                DATETIME NOT NULL CONSTRAINT DF_Cheques_FechaEmision DEFAULT (dbo.fn_HoraLocal()),
    IdUsuarioEmite              INT NULL,
    Impresiones                 INT NOT NULL CONSTRAINT DF_Cheques_Impresiones DEFAULT (0),
    FechaUltimaImpresion        DATETIME NULL,
    FechaCancelacion            DATETIME NULL,
    IdUsuarioCancela            INT NULL,
    MotivoCancelacion           NVARCHAR(300) NULL,
    IdChequeReposicion          INT NULL CONSTRAINT FK_Cheques_Reposicion REFERENCES dbo.Cheques (IdCheque),
    CONSTRAINT CK_Cheques_Estatus CHECK (Estatus IN (N'Emitido', N'Cancelado')),
    CONSTRAINT CK_Cheques_Importe CHECK (Importe > 0),
    CONSTRAINT CK_Cheques_Numero  CHECK (Numero > 0)
);";

    /// <summary>
    /// The filtered index allows only one Emitido cheque per supplier payment. Cancelled cheques do
    /// not count.
    /// </summary>
    internal const string SqlV636ChequesIndices = @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_Cheques_CuentaNumero' AND object_id = OBJECT_ID(N'dbo.Cheques'))
    CREATE UNIQUE INDEX UX_Cheques_CuentaNumero ON dbo.Cheques (IdCuentaBancaria, Numero);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_Cheques_PagoVigente' AND object_id = OBJECT_ID(N'dbo.Cheques'))
    CREATE UNIQUE INDEX UX_Cheques_PagoVigente ON dbo.Cheques (IdPagoProveedor)
        WHERE Estatus = N'Emitido' AND IdPagoProveedor IS NOT NULL;";

    internal const string SqlV636FkChequePago = @"
IF OBJECT_ID(N'dbo.FK_Cheques_PagoProveedor', N'F') IS NULL
    ALTER TABLE dbo.Cheques WITH CHECK ADD CONSTRAINT FK_Cheques_PagoProveedor
        FOREIGN KEY (IdPagoProveedor) REFERENCES dbo.PagosProveedores (IdPagoProveedor);";

    internal const string SqlV636PagoCuenta = @"
IF COL_LENGTH('dbo.PagosProveedores','IdCuentaBancaria') IS NULL
    ALTER TABLE dbo.PagosProveedores ADD IdCuentaBancaria INT NULL;";

    /// <summary>
    /// NOCHECK lets the key be added without validating existing rows.
    /// </summary>
    internal const string SqlV636PagoCuentaFk = @"
IF OBJECT_ID(N'dbo.FK_PagosProveedores_CuentaBancaria', N'F') IS NULL
    ALTER TABLE dbo.PagosProveedores WITH NOCHECK ADD CONSTRAINT FK_PagosProveedores_CuentaBancaria
        FOREIGN KEY (IdCuentaBancaria) REFERENCES dbo.CuentasBancarias (IdCuentaBancaria);";

    internal const string SqlV636FormaCuenta = @"
IF COL_LENGTH('dbo.FormasPago','IdCuentaBancaria') IS NULL
    ALTER TABLE dbo.FormasPago ADD IdCuentaBancaria INT NULL;";

    internal const string SqlV636FormaCuentaFk = @"
IF OBJECT_ID(N'dbo.FK_FormasPago_CuentaBancaria', N'F') IS NULL
    ALTER TABLE dbo.FormasPago WITH NOCHECK ADD CONSTRAINT FK_FormasPago_CuentaBancaria
        FOREIGN KEY (IdCuentaBancaria) REFERENCES dbo.CuentasBancarias (IdCuentaBancaria);";

    internal const string SqlV636FormaEsCheque = @"
IF COL_LENGTH('dbo.FormasPago','EsCheque') IS NULL
    ALTER TABLE dbo.FormasPago ADD EsCheque BIT NOT NULL CONSTRAINT DF_FormasPago_EsCheque DEFAULT (0);";

    internal const string VersionBitacoraUsuarioAfectado = "1.9.320.124";
    internal const string VersionCalculoAnualIsr = "1.9.320.193";

    /// <summary>
    /// The balance check makes a calculation either payable or in favour, never both: at least one
    /// of IsrACargo and IsrAFavor is 0. The yearly rate table is seeded only when empty.
    /// </summary>
    internal const string SqlCalculoAnualIsr = @"
IF OBJECT_ID(N'dbo.CuentasContables', N'U') IS NOT NULL AND COL_LENGTH('dbo.CuentasContables', 'AjusteInflacion') IS NULL
    ALTER TABLE dbo.CuentasContables ADD AjusteInflacion NVARCHAR(10) NULL
        CONSTRAINT CK_CuentasContables_AjusteInflacion CHECK (AjusteInflacion IS NULL OR AjusteInflacion IN (N'Credito', N'Deuda', N'Fuera'));

IF OBJECT_ID(N'dbo.TarifaResicoPfAnual', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.TarifaResicoPfAnual (
        IdTramo        INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_TarifaResicoPfAnual PRIMARY KEY,
        Ejercicio      INT            NOT NULL,
        LimiteSuperior DECIMAL(18,2)  NOT NULL,
        Tasa           DECIMAL(9,6)   NOT NULL,
        CONSTRAINT UX_TarifaResicoPfAnual UNIQUE (Ejercicio, LimiteSuperior),
        CONSTRAINT CK_TarifaResicoPfAnual_Tasa CHECK (Tasa >= 0 AND Tasa < 1 AND LimiteSuperior > 0)
    );
END

IF OBJECT_ID(N'dbo.TarifaResicoPfAnual', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.TarifaResicoPfAnual)
    INSERT INTO dbo.TarifaResicoPfAnual (Ejercicio, LimiteSuperior, Tasa) VALUES
        (2026, 300000.00, 0.010000), (2026, 600000.00, 0.011000), (2026, 1000000.00, 0.015000),
        (2026, 2500000.00, 0.020000), (2026, 3500000.00, 0.025000);

IF OBJECT_ID(N'dbo.ConciliacionFiscalPartidas', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ConciliacionFiscalPartidas (
        IdPartida      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ConciliacionFiscalPartidas PRIMARY KEY,
        IdRazonSocial  INT            NOT NULL,
        Ejercicio      INT            NOT NULL,
        Concepto       NVARCHAR(200)  NOT NULL,
        Importe        DECIMAL(18,2)  NOT NULL,
        EsIngreso      BIT            NOT NULL CONSTRAINT DF_ConciliacionFiscalPartidas_EsIngreso DEFAULT (0),
        Motivo         NVARCHAR(300)  NOT NULL,
        Activa         BIT            NOT NULL CONSTRAINT DF_ConciliacionFiscalPartidas_Activa DEFAULT (1),
        IdUsuario      INT            NULL,
        Fecha          DATETIME       NOT NULL CONSTRAINT DF_ConciliacionFiscalPartidas_Fecha DEFAULT (dbo.fn_HoraLocal()),
        IdUsuarioBaja  INT            NULL,
        FechaBaja      DATETIME       NULL,
        MotivoBaja     NVARCHAR(300)  NULL,
        CONSTRAINT CK_ConciliacionFiscalPartidas_Importe CHECK (Importe <> 0)
    );
    CREATE INDEX IX_ConciliacionFiscalPartidas_Ejercicio ON dbo.ConciliacionFiscalPartidas (IdRazonSocial, Ejercicio, Activa);
END

IF OBJECT_ID(N'dbo.CalculosAnualesIsr', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.CalculosAnualesIsr (
        IdCalculoAnual       INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_CalculosAnualesIsr PRIMARY KEY,
        IdRazonSocial        INT            NOT NULL,
        Ejercicio            INT            NOT NULL,
        RegimenFiscal        NVARCHAR(5)    NOT NULL,
        UtilidadContable     DECIMAL(18,2)  NOT NULL,
        IngresosNominales    DECIMAL(18,2)  NOT NULL,
        Deducciones          DECIMAL(18,2)  NOT NULL,
        AjusteAcumulable     DECIMAL(18,2)  NOT NULL,
        AjusteDeducible      DECIMAL(18,2)  NOT NULL,
        NoDeducibleExentos   DECIMAL(18,2)  NOT NULL,
        UtilidadFiscal       DECIMAL(18,2)  NOT NULL,
        PerdidaFiscal        DECIMAL(18,2)  NOT NULL,
        PtuPagada            DECIMAL(18,2)  NOT NULL,
        PerdidaAplicada      DECIMAL(18,2)  NOT NULL,
        ResultadoFiscal      DECIMAL(18,2)  NOT NULL,
        IsrCausado           DECIMAL(18,2)  NOT NULL,
        PagosProvisionales   DECIMAL(18,2)  NOT NULL,
        Retenciones          DECIMAL(18,2)  NOT NULL,
        IsrACargo            DECIMAL(18,2)  NOT NULL,
        IsrAFavor            DECIMAL(18,2)  NOT NULL,
        RentaGravablePtu     DECIMAL(18,2)  NULL,
        PtuARepartir         DECIMAL(18,2)  NULL,
        CoeficienteUtilidad  DECIMAL(9,4)   NULL,
        OtrosIngresosPersona DECIMAL(18,2)  NOT NULL CONSTRAINT DF_CalculosAnualesIsr_Otros DEFAULT (0),
        DeduccionesPersonales DECIMAL(18,2) NOT NULL CONSTRAINT DF_CalculosAnualesIsr_Personales DEFAULT (0),
        Detalle              NVARCHAR(MAX)  NULL,
        IdPolizaBorrador     INT            NULL,
        Estatus              NVARCHAR(15)   NOT NULL CONSTRAINT DF_CalculosAnualesIsr_Estatus DEFAULT (N'Vigente'),
        FechaPresentacion    DATE           NULL,
        NumeroOperacion      NVARCHAR(40)   NULL,
        Motivo               NVARCHAR(300)  NULL,
        IdUsuario            INT            NULL,
        Fecha                DATETIME       NOT NULL CONSTRAINT DF_CalculosAnualesIsr_Fecha DEFAULT (dbo.fn_HoraLocal()),
        CONSTRAINT CK_CalculosAnualesIsr_Estatus CHECK (Estatus IN (N'Vigente', N'Sustituido')),
        CONSTRAINT CK_CalculosAnualesIsr_Saldo CHECK (IsrACargo >= 0 AND IsrAFavor >= 0 AND (IsrACargo = 0 OR IsrAFavor = 0))
    );
    CREATE UNIQUE INDEX UX_CalculosAnualesIsr_Vigente ON dbo.CalculosAnualesIsr (IdRazonSocial, Ejercicio) WHERE Estatus = N'Vigente';
END";

    internal const string VersionCancelacionNotaCreditoProveedor = "1.9.320.178";

    /// <summary>
    /// The unique index on the return movement is replaced with one filtered to Cancelado = 0, so a
    /// cancelled note frees its return for a new note. It is recognised as done by 'Cancelado'
    /// appearing in the filter, which makes a rerun a no-op.
    /// </summary>
    internal const string SqlCancelacionNotaCreditoProveedor = @"
IF OBJECT_ID(N'dbo.NotasCreditoProveedor','U') IS NOT NULL AND COL_LENGTH('dbo.NotasCreditoProveedor','MotivoCancelacion') IS NULL
    ALTER TABLE dbo.NotasCreditoProveedor ADD MotivoCancelacion NVARCHAR(300) NULL;

IF OBJECT_ID(N'dbo.NotasCreditoProveedor','U') IS NOT NULL AND COL_LENGTH('dbo.NotasCreditoProveedor','FechaCancelacion') IS NULL
    ALTER TABLE dbo.NotasCreditoProveedor ADD FechaCancelacion DATETIME NULL;

IF OBJECT_ID(N'dbo.NotasCreditoProveedor','U') IS NOT NULL AND COL_LENGTH('dbo.NotasCreditoProveedor','IdUsuarioCancelacion') IS NULL
    ALTER TABLE dbo.NotasCreditoProveedor ADD IdUsuarioCancelacion INT NULL;

IF OBJECT_ID(N'dbo.NotasCreditoProveedor','U') IS NOT NULL
   AND COL_LENGTH('dbo.NotasCreditoProveedor','IdMovimientoDevolucion') IS NOT NULL
   AND COL_LENGTH('dbo.NotasCreditoProveedor','Cancelado') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.NotasCreditoProveedor')
                                               AND name = N'UX_NotasCreditoProveedor_Devolucion'
                                               AND filter_definition LIKE N'%Cancelado%')
BEGIN
    IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.NotasCreditoProveedor')
                                           AND name = N'UX_NotasCreditoProveedor_Devolucion')
        EXEC sp_executesql N'DROP INDEX UX_NotasCreditoProveedor_Devolucion ON dbo.NotasCreditoProveedor';
    EXEC sp_executesql N'CREATE UNIQUE INDEX UX_NotasCreditoProveedor_Devolucion
        ON dbo.NotasCreditoProveedor (IdMovimientoDevolucion) WHERE IdMovimientoDevolucion IS NOT NULL AND Cancelado = 0';
END;";

    internal const string VersionCancelacionVentaPendiente = "1.9.320.209";
    internal const string VersionCargosIva = "1.9.320.223";
    internal const string VersionCatalogoEmida = "1.9.320.215";
    internal const string VersionCatalogoPlataformas = "1.9.320.142";
    internal const string VersionCatalogosExtendidos = "1.9.320.237";
    internal const string VersionCatalogoTiempos = "1.9.320.143";
    internal const string VersionCategoriaGastoClave = "1.9.320.180";
    internal const string ClaveSistemaIndemnizacion = "LAV_INDEMNIZACION";

    internal const string DdlCategoriaGastoClaveSistema = @"
IF OBJECT_ID(N'dbo.CategoriasGastos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.CategoriasGastos', 'ClaveSistema') IS NULL
    ALTER TABLE dbo.CategoriasGastos ADD ClaveSistema NVARCHAR(30) NULL;";

    /// <summary>
    /// The LAV_INDEMNIZACION key is given to one category only. The choices are tried in order: the
    /// active category with the expected name, then any category with that name, then the category
    /// of the most recent claim's expense. When none of these exists, nothing is marked. The
    /// filtered unique index keeps any ClaveSistema on at most one category.
    /// </summary>
    internal const string DdlCategoriaGastoClaveSemilla = @"
IF OBJECT_ID(N'dbo.CategoriasGastos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.CategoriasGastos', 'ClaveSistema') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.indexes
                    WHERE name = 'UX_CategoriasGastos_ClaveSistema' AND object_id = OBJECT_ID(N'dbo.CategoriasGastos'))
        EXEC sp_executesql N'CREATE UNIQUE NONCLUSTERED INDEX UX_CategoriasGastos_ClaveSistema
                                 ON dbo.CategoriasGastos(ClaveSistema) WHERE ClaveSistema IS NOT NULL;';
    EXEC sp_executesql N'
IF NOT EXISTS (SELECT 1 FROM dbo.CategoriasGastos WHERE ClaveSistema = N''LAV_INDEMNIZACION'')
BEGIN
    DECLARE @id INT = (SELECT MIN(IdCategoriaGasto) FROM dbo.CategoriasGastos
                        WHERE Nombre = N''Reclamos e indemnizaciones'' AND ISNULL(Activo, 1) = 1);
    IF @id IS NULL
        SET @id = (SELECT MIN(IdCategoriaGasto) FROM dbo.CategoriasGastos WHERE Nombre = N''Reclamos e indemnizaciones'');
    -- Renombrada ANTES de esta version: la categoria con que se pago la indemnizacion mas reciente de un reclamo.
    IF @id IS NULL AND OBJECT_ID(N''dbo.LavReclamos'', N''U'') IS NOT NULL AND OBJECT_ID(N''dbo.Gastos'', N''U'') IS NOT NULL
        SET @id = (SELECT TOP 1 g.IdCategoriaGasto
                     FROM dbo.LavReclamos r
                     JOIN dbo.Gastos g ON g.IdGasto = r.IdGasto
                     JOIN dbo.CategoriasGastos cg ON cg.IdCategoriaGasto = g.IdCategoriaGasto
                    ORDER BY r.IdReclamo DESC);
    IF @id IS NOT NULL
        UPDATE dbo.CategoriasGastos SET ClaveSistema = N''LAV_INDEMNIZACION'' WHERE IdCategoriaGasto = @id;
END';
END";

    internal const string VersionCentrosPresupuestos = "1.9.320.195";

    /// <summary>
    /// Each store gets a cost centre with key 'T' plus its id padded to 3 digits and Orden = id *
    /// 10. For example, store 7 becomes 'T007' with Orden 70. Stores that already have a centre are
    /// skipped.
    /// </summary>
    internal const string SqlCentrosPresupuestos = @"
IF OBJECT_ID(N'dbo.CentrosCosto', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.CentrosCosto (
        IdCentroCosto  INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_CentrosCosto PRIMARY KEY,
        Clave          NVARCHAR(20)   NOT NULL,
        Nombre         NVARCHAR(120)  NOT NULL,
        IdTienda       INT            NULL,
        Orden          INT            NOT NULL CONSTRAINT DF_CentrosCosto_Orden DEFAULT (0),
        Activo         BIT            NOT NULL CONSTRAINT DF_CentrosCosto_Activo DEFAULT (1),
        IdUsuario      INT            NULL,
        FechaAlta      DATETIME       NOT NULL CONSTRAINT DF_CentrosCosto_FechaAlta DEFAULT (dbo.fn_HoraLocal()),
        CONSTRAINT UX_CentrosCosto_Clave UNIQUE (Clave)
    );
    CREATE UNIQUE INDEX UX_CentrosCosto_Tienda ON dbo.CentrosCosto (IdTienda) WHERE IdTienda IS NOT NULL;

    IF OBJECT_ID(N'dbo.Tiendas', N'U') IS NOT NULL AND COL_LENGTH('dbo.Tiendas', 'Nombre') IS NOT NULL
        EXEC sp_executesql N'
INSERT INTO dbo.CentrosCosto (Clave, Nombre, IdTienda, Orden)
SELECT N''T'' + RIGHT(N''000'' + CAST(t.IdTienda AS NVARCHAR(10)), 3), LEFT(t.Nombre, 120), t.IdTienda, t.IdTienda * 10
  FROM dbo.Tiendas t
 WHERE NOT EXISTS (SELECT 1 FROM dbo.CentrosCosto c WHERE c.IdTienda = t.IdTienda);';
END

IF OBJECT_ID(N'dbo.PolizaPartidas', N'U') IS NOT NULL AND COL_LENGTH('dbo.PolizaPartidas', 'IdCentroCosto') IS NULL
    ALTER TABLE dbo.PolizaPartidas ADD IdCentroCosto INT NULL
        CONSTRAINT FK_PolizaPartidas_CentrosCosto REFERENCES dbo.CentrosCosto (IdCentroCosto);

IF OBJECT_ID(N'dbo.Presupuestos', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Presupuestos (
        IdPresupuesto  INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Presupuestos PRIMARY KEY,
        IdRazonSocial  INT            NOT NULL,
        Ejercicio      INT            NOT NULL,
        Version        INT            NOT NULL,
        Nombre         NVARCHAR(120)  NOT NULL,
        Estatus        NVARCHAR(15)   NOT NULL CONSTRAINT DF_Presupuestos_Estatus DEFAULT (N'Vigente'),
        Motivo         NVARCHAR(300)  NULL,
        IdUsuario      INT            NULL,
        Fecha          DATETIME       NOT NULL CONSTRAINT DF_Presupuestos_Fecha DEFAULT (dbo.fn_HoraLocal()),
        CONSTRAINT UX_Presupuestos_Version UNIQUE (IdRazonSocial, Ejercicio, Version),
        CONSTRAINT CK_Presupuestos_Estatus CHECK (Estatus IN (N'Vigente', N'Sustituido'))
    );
    CREATE UNIQUE INDEX UX_Presupuestos_Vigente ON dbo.Presupuestos (IdRazonSocial, Ejercicio) WHERE Estatus = N'Vigente';
END

IF OBJECT_ID(N'dbo.PresupuestoRenglones', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.PresupuestoRenglones (
        IdRenglon      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PresupuestoRenglones PRIMARY KEY,
        IdPresupuesto  INT            NOT NULL CONSTRAINT FK_PresupuestoRenglones_Presupuestos REFERENCES dbo.Presupuestos (IdPresupuesto),
        Cuenta         NVARCHAR(150)  NOT NULL,
        IdCentroCosto  INT            NULL CONSTRAINT FK_PresupuestoRenglones_CentrosCosto REFERENCES dbo.CentrosCosto (IdCentroCosto),
        Mes            TINYINT        NOT NULL,
        Importe        DECIMAL(18,2)  NOT NULL,
        CONSTRAINT CK_PresupuestoRenglones_Mes CHECK (Mes BETWEEN 1 AND 12)
    );
    CREATE UNIQUE INDEX UX_PresupuestoRenglones ON dbo.PresupuestoRenglones (IdPresupuesto, Cuenta, IdCentroCosto, Mes);
END";

    internal const string VersionCfdiRecibidos = "1.9.320.184";

    internal const string SqlCfdiRecibidos = @"
IF OBJECT_ID(N'dbo.Compras','U') IS NOT NULL AND COL_LENGTH('dbo.Compras','UUID_CFDI') IS NULL
    ALTER TABLE dbo.Compras ADD UUID_CFDI NVARCHAR(36) NULL;
IF OBJECT_ID(N'dbo.CfdiRecibidos','U') IS NULL
BEGIN
    CREATE TABLE dbo.CfdiRecibidos (
        IdCfdiRecibido     INT            IDENTITY(1,1) NOT NULL CONSTRAINT PK_CfdiRecibidos PRIMARY KEY,
        Uuid               NVARCHAR(36)   NOT NULL,
        Origen             NVARCHAR(10)   NOT NULL,
        Version            NVARCHAR(5)    NULL,
        TipoComprobante    NVARCHAR(1)    NULL,
        RfcEmisor          NVARCHAR(13)   NULL,
        NombreEmisor       NVARCHAR(300)  NULL,
        RegimenEmisor      NVARCHAR(3)    NULL,
        RfcReceptor        NVARCHAR(13)   NULL,
        NombreReceptor     NVARCHAR(300)  NULL,
        UsoCfdi            NVARCHAR(4)    NULL,
        Serie              NVARCHAR(25)   NULL,
        Folio              NVARCHAR(40)   NULL,
        FechaEmision       DATETIME       NULL,
        FechaTimbrado      DATETIME       NULL,
        NoCertificadoSat   NVARCHAR(20)   NULL,
        SubTotal           DECIMAL(18,6)  NULL,
        Descuento          DECIMAL(18,6)  NULL,
        TotalTrasladados   DECIMAL(18,6)  NULL,
        TotalRetenidos     DECIMAL(18,6)  NULL,
        Total              DECIMAL(18,6)  NULL,
        Moneda             NVARCHAR(3)    NULL,
        TipoCambio         DECIMAL(18,6)  NULL,
        MetodoPago         NVARCHAR(3)    NULL,
        FormaPago          NVARCHAR(2)    NULL,
        Xml                NVARCHAR(MAX)  NULL,
        IdUsuario          INT            NULL,
        FechaRegistro      DATETIME       NOT NULL CONSTRAINT DF_CfdiRecibidos_FechaRegistro DEFAULT dbo.fn_HoraLocal()
    );
END;
IF OBJECT_ID(N'dbo.CfdiRecibidos','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.CfdiRecibidos') AND name = N'UX_CfdiRecibidos_Uuid')
    CREATE UNIQUE INDEX UX_CfdiRecibidos_Uuid ON dbo.CfdiRecibidos (Uuid);";

    /// <summary>
    /// A purchase gets the UUID trimmed and upper-cased, under three conditions: it has none yet,
    /// it has exactly one import, and no other purchase already carries that UUID. The registry is
    /// then filled from the import log with Origen BITACORA, skipping UUIDs already present. For
    /// foreign-currency purchases the total is taken in that currency (TotalMoneda) instead of the
    /// CFDI total.
    /// </summary>
    internal const string SqlCfdiRecibidosBitacora = @"
IF OBJECT_ID(N'dbo.CfdiRecibidos','U') IS NOT NULL AND OBJECT_ID(N'dbo.ImportacionesCFDI','U') IS NOT NULL
   AND OBJECT_ID(N'dbo.Compras','U') IS NOT NULL AND COL_LENGTH('dbo.Compras','UUID_CFDI') IS NOT NULL
BEGIN
    EXEC sys.sp_executesql N'
UPDATE c SET c.UUID_CFDI = UPPER(LTRIM(RTRIM(i.UUID)))
  FROM dbo.Compras c
  INNER JOIN dbo.ImportacionesCFDI i ON i.IdCompra = c.IdCompra
 WHERE NULLIF(LTRIM(RTRIM(c.UUID_CFDI)), N'''') IS NULL
   AND NULLIF(LTRIM(RTRIM(i.UUID)), N'''') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.ImportacionesCFDI i2 WHERE i2.IdCompra = c.IdCompra AND i2.IdImportacion <> i.IdImportacion)
   AND NOT EXISTS (SELECT 1 FROM dbo.Compras c2 WHERE c2.UUID_CFDI = LTRIM(RTRIM(i.UUID)) AND c2.IdCompra <> c.IdCompra);';
    IF COL_LENGTH('dbo.Compras','Moneda') IS NOT NULL AND COL_LENGTH('dbo.Compras','TotalMoneda') IS NOT NULL
        EXEC sys.sp_executesql N'
INSERT INTO dbo.CfdiRecibidos (Uuid, Origen, RfcEmisor, NombreEmisor, Total, Moneda, IdUsuario, FechaRegistro)
SELECT UPPER(LTRIM(RTRIM(i.UUID))), N''BITACORA'',
       NULLIF(LTRIM(RTRIM(i.RfcEmisor)), N''''), NULLIF(LTRIM(RTRIM(i.NombreEmisor)), N''''),
       CASE WHEN NULLIF(RTRIM(c.Moneda), N'''') IS NOT NULL AND RTRIM(c.Moneda) <> N''MXN'' THEN c.TotalMoneda ELSE i.TotalCFDI END,
       CASE WHEN NULLIF(RTRIM(c.Moneda), N'''') IS NOT NULL THEN RTRIM(c.Moneda) END,
       i.IdUsuario, ISNULL(i.Fecha, dbo.fn_HoraLocal())
  FROM dbo.ImportacionesCFDI i
  LEFT JOIN dbo.Compras c ON c.IdCompra = i.IdCompra
 WHERE NULLIF(LTRIM(RTRIM(i.UUID)), N'''') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.ImportacionesCFDI i2
                    WHERE UPPER(LTRIM(RTRIM(i2.UUID))) = UPPER(LTRIM(RTRIM(i.UUID))) AND i2.IdImportacion < i.IdImportacion)
   AND NOT EXISTS (SELECT 1 FROM dbo.CfdiRecibidos r WHERE r.Uuid = UPPER(LTRIM(RTRIM(i.UUID))));';
    ELSE
        EXEC sys.sp_executesql N'
INSERT INTO dbo.CfdiRecibidos (Uuid, Origen, RfcEmisor, NombreEmisor, Total, IdUsuario, FechaRegistro)
SELECT UPPER(LTRIM(RTRIM(i.UUID))), N''BITACORA'',
       NULLIF(LTRIM(RTRIM(i.RfcEmisor)), N''''), NULLIF(LTRIM(RTRIM(i.NombreEmisor)), N''''),
       i.TotalCFDI, i.IdUsuario, ISNULL(i.Fecha, dbo.fn_HoraLocal())
  FROM dbo.ImportacionesCFDI i
 WHERE NULLIF(LTRIM(RTRIM(i.UUID)), N'''') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.ImportacionesCFDI i2
                    WHERE UPPER(LTRIM(RTRIM(i2.UUID))) = UPPER(LTRIM(RTRIM(i.UUID))) AND i2.IdImportacion < i.IdImportacion)
   AND NOT EXISTS (SELECT 1 FROM dbo.CfdiRecibidos r WHERE r.Uuid = UPPER(LTRIM(RTRIM(i.UUID))));';
END";

    internal const string VersionCierreComplementaria = "1.9.320.136";
    internal const string VersionCobrosACuenta = "1.9.320.221";
    internal const string VersionCodigoRecarga = "1.9.320.213";

    internal const string SqlV606 = @"
IF OBJECT_ID(N'dbo.DetalleComandas', N'U') IS NOT NULL AND COL_LENGTH('dbo.DetalleComandas','EsRegalo') IS NULL
    ALTER TABLE dbo.DetalleComandas ADD EsRegalo BIT NULL;
IF OBJECT_ID(N'dbo.DetalleComandas', N'U') IS NOT NULL AND COL_LENGTH('dbo.DetalleComandas','IdPromocionRegalo') IS NULL
    ALTER TABLE dbo.DetalleComandas ADD IdPromocionRegalo INT NULL;
IF OBJECT_ID(N'dbo.DetalleComandas', N'U') IS NOT NULL AND COL_LENGTH('dbo.DetalleComandas','IdDetalleOrigenRegalo') IS NULL
    ALTER TABLE dbo.DetalleComandas ADD IdDetalleOrigenRegalo INT NULL;
IF OBJECT_ID(N'dbo.DetalleComandas', N'U') IS NOT NULL AND COL_LENGTH('dbo.DetalleComandas','PrecioDeLista') IS NULL
    ALTER TABLE dbo.DetalleComandas ADD PrecioDeLista BIT NULL;";

    internal const string VersionComisionLiquidacionTienda = "1.9.320.235";

    internal const string SqlComisionLiquidacionTienda = @"
IF OBJECT_ID(N'dbo.ComisionLiquidaciones','U') IS NOT NULL AND COL_LENGTH('dbo.ComisionLiquidaciones','IdTienda') IS NULL
    ALTER TABLE dbo.ComisionLiquidaciones ADD IdTienda INT NULL;
IF OBJECT_ID(N'dbo.ComisionLiquidaciones','U') IS NOT NULL AND COL_LENGTH('dbo.ComisionLiquidaciones','IdCaja') IS NULL
    ALTER TABLE dbo.ComisionLiquidaciones ADD IdCaja INT NULL;";

    internal const string VersionConceptoVacaciones = "1.9.320.175";
    internal const string ClaveSistemaVacaciones = "VACACIONES";

    internal const string DdlConceptoClaveSistema = @"
IF OBJECT_ID(N'dbo.NominaConceptos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.NominaConceptos', 'ClaveSistema') IS NULL
    ALTER TABLE dbo.NominaConceptos ADD ClaveSistema NVARCHAR(30) NULL;";

    /// <summary>
    /// The check for percepción 001 runs in dynamic SQL so that a missing SAT catalogue table does
    /// not break compilation. When the catalogue is absent, the concept is still seeded.
    /// </summary>
    internal const string DdlConceptoVacacionesSemilla = @"
IF OBJECT_ID(N'dbo.NominaConceptos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.NominaConceptos', 'ClaveSistema') IS NOT NULL
BEGIN
    -- El catálogo del SAT se pregunta en SQL dinámico: un OR con OBJECT_ID no protege la referencia a una tabla ausente.
    DECLARE @conClave001 BIT = 1;
    IF OBJECT_ID(N'dbo.sat_nom_tipo_percepcion', N'U') IS NOT NULL
        EXEC sp_executesql N'SELECT @ok = CASE WHEN EXISTS (SELECT 1 FROM dbo.sat_nom_tipo_percepcion WHERE clave = N''001'') THEN 1 ELSE 0 END',
                           N'@ok BIT OUTPUT', @ok = @conClave001 OUTPUT;
    IF @conClave001 = 1
        EXEC sp_executesql N'
IF NOT EXISTS (SELECT 1 FROM dbo.NominaConceptos WHERE ClaveSistema = N''VACACIONES'')
    INSERT INTO dbo.NominaConceptos (Nombre, EsPercepcion, IdTipoPercepcionSat, FormulaTipo, Activo, ClaveSistema)
    VALUES (N''Vacaciones (finiquito)'', 1, N''001'', N''Manual'', 1, N''VACACIONES'');';
END";

    internal const string VersionConciliacionBancaria = "1.9.320.162";

    /// <summary>
    /// Every bank movement is one-sided: either Cargo or Abono is positive and the other is 0. The
    /// unique (cuenta, Huella) index lets a repeated statement import detect lines it has already
    /// loaded.
    /// </summary>
    internal const string SqlConciliacionBancaria = @"
IF OBJECT_ID(N'dbo.FormatosEstadoCuenta', N'U') IS NULL AND OBJECT_ID(N'dbo.CuentasBancarias', N'U') IS NOT NULL
CREATE TABLE dbo.FormatosEstadoCuenta (
    IdCuentaBancaria       INT          NOT NULL CONSTRAINT PK_FormatosEstadoCuenta PRIMARY KEY
                                        CONSTRAINT FK_FormatosEstadoCuenta_CuentaBancaria REFERENCES dbo.CuentasBancarias (IdCuentaBancaria),
    FilasEncabezado        INT          NOT NULL CONSTRAINT DF_FormatosEstadoCuenta_FilasEncabezado DEFAULT (1),
    ColFecha               INT          NOT NULL,
    ColDescripcion         INT          NOT NULL,
    ColReferencia          INT          NULL,
    ColCargo               INT          NULL,
    ColAbono               INT          NULL,
    ColImporte             INT          NULL,
    ImporteNegativoEsCargo BIT          NOT NULL CONSTRAINT DF_FormatosEstadoCuenta_Negativo DEFAULT (1),
    FormatoFecha           NVARCHAR(30) NOT NULL CONSTRAINT DF_FormatosEstadoCuenta_FormatoFecha DEFAULT (N'dd/MM/yyyy'),
    SeparadorDecimal       NCHAR(1)     NOT NULL CONSTRAINT DF_FormatosEstadoCuenta_Separador DEFAULT (N'.'),
    IdUsuario              INT          NULL,
    FechaModificacion      DATETIME     NOT NULL CONSTRAINT DF_FormatosEstadoCuenta_Fecha DEFAULT (dbo.fn_HoraLocal())
);

IF OBJECT_ID(N'dbo.ImportacionesEstadoCuenta', N'U') IS NULL AND OBJECT_ID(N'dbo.CuentasBancarias', N'U') IS NOT NULL
CREATE TABLE dbo.ImportacionesEstadoCuenta (
    IdImportacion    INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ImportacionesEstadoCuenta PRIMARY KEY,
    IdCuentaBancaria INT           NOT NULL CONSTRAINT FK_ImportacionesEstadoCuenta_CuentaBancaria REFERENCES dbo.CuentasBancarias (IdCuentaBancaria),
    Archivo          NVARCHAR(260) NULL,
    Leidos           INT           NOT NULL CONSTRAINT DF_ImportacionesEstadoCuenta_Leidos DEFAULT (0),
    Nuevos           INT           NOT NULL CONSTRAINT DF_ImportacionesEstadoCuenta_Nuevos DEFAULT (0),
    Repetidos        INT           NOT NULL CONSTRAINT DF_ImportacionesEstadoCuenta_Repetidos DEFAULT (0),
    Rechazados       INT           NOT NULL CONSTRAINT DF_ImportacionesEstadoCuenta_Rechazados DEFAULT (0),
    IdUsuario        INT           NULL,
    Fecha            DATETIME      NOT NULL CONSTRAINT DF_ImportacionesEstadoCuenta_Fecha DEFAULT (dbo.fn_HoraLocal())
);

IF OBJECT_ID(N'dbo.MovimientosBancarios', N'U') IS NULL AND OBJECT_ID(N'dbo.CuentasBancarias', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.ImportacionesEstadoCuenta', N'U') IS NOT NULL
CREATE TABLE dbo.MovimientosBancarios (
    IdMovimientoBancario INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_MovimientosBancarios PRIMARY KEY,
    IdCuentaBancaria     INT           NOT NULL CONSTRAINT FK_MovimientosBancarios_CuentaBancaria REFERENCES dbo.CuentasBancarias (IdCuentaBancaria),
    Fecha                DATE          NOT NULL,
    Descripcion          NVARCHAR(250) NOT NULL,
    Referencia           NVARCHAR(100) NULL,
    Cargo                DECIMAL(18,2) NOT NULL CONSTRAINT DF_MovimientosBancarios_Cargo DEFAULT (0),
    Abono                DECIMAL(18,2) NOT NULL CONSTRAINT DF_MovimientosBancarios_Abono DEFAULT (0),
    Huella               NVARCHAR(64)  NOT NULL,
    Origen               NVARCHAR(20)  NOT NULL,
    IdImportacion        INT           NULL CONSTRAINT FK_MovimientosBancarios_Importacion REFERENCES dbo.ImportacionesEstadoCuenta (IdImportacion),
    IdUsuario            INT           NULL,
    FechaRegistro        DATETIME      NOT NULL CONSTRAINT DF_MovimientosBancarios_FechaRegistro DEFAULT (dbo.fn_HoraLocal()),
    Activo               BIT           NOT NULL CONSTRAINT DF_MovimientosBancarios_Activo DEFAULT (1),
    FechaBaja            DATETIME      NULL,
    IdUsuarioBaja        INT           NULL,
    MotivoBaja           NVARCHAR(250) NULL,
    CONSTRAINT CK_MovimientosBancarios_UnLado CHECK ((Cargo > 0 AND Abono = 0) OR (Abono > 0 AND Cargo = 0))
);

IF OBJECT_ID(N'dbo.MovimientosBancarios', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.MovimientosBancarios') AND name = N'UX_MovimientosBancarios_Huella')
    EXEC sp_executesql N'CREATE UNIQUE INDEX UX_MovimientosBancarios_Huella ON dbo.MovimientosBancarios (IdCuentaBancaria, Huella)';

IF OBJECT_ID(N'dbo.MovimientosBancarios', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.MovimientosBancarios') AND name = N'IX_MovimientosBancarios_Fecha')
    EXEC sp_executesql N'CREATE INDEX IX_MovimientosBancarios_Fecha ON dbo.MovimientosBancarios (IdCuentaBancaria, Fecha)';

IF OBJECT_ID(N'dbo.ConciliacionesBancarias', N'U') IS NULL AND OBJECT_ID(N'dbo.MovimientosBancarios', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.PolizaPartidas', N'U') IS NOT NULL
CREATE TABLE dbo.ConciliacionesBancarias (
    IdConciliacion       INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ConciliacionesBancarias PRIMARY KEY,
    IdMovimientoBancario INT           NOT NULL CONSTRAINT FK_ConciliacionesBancarias_Movimiento REFERENCES dbo.MovimientosBancarios (IdMovimientoBancario),
    IdPartida            INT           NOT NULL CONSTRAINT FK_ConciliacionesBancarias_Partida REFERENCES dbo.PolizaPartidas (IdPartida),
    Importe              DECIMAL(18,2) NOT NULL CONSTRAINT CK_ConciliacionesBancarias_Importe CHECK (Importe > 0),
    IdPolizaGenerada     INT           NULL,
    Vigente              BIT           NOT NULL CONSTRAINT DF_ConciliacionesBancarias_Vigente DEFAULT (1),
    IdUsuario            INT           NULL,
    Fecha                DATETIME      NOT NULL CONSTRAINT DF_ConciliacionesBancarias_Fecha DEFAULT (dbo.fn_HoraLocal()),
    FechaBaja            DATETIME      NULL,
    IdUsuarioBaja        INT           NULL,
    MotivoBaja           NVARCHAR(250) NULL
);

IF OBJECT_ID(N'dbo.ConciliacionesBancarias', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ConciliacionesBancarias') AND name = N'IX_ConciliacionesBancarias_Movimiento')
    EXEC sp_executesql N'CREATE INDEX IX_ConciliacionesBancarias_Movimiento ON dbo.ConciliacionesBancarias (IdMovimientoBancario) INCLUDE (Importe, Vigente)';

IF OBJECT_ID(N'dbo.ConciliacionesBancarias', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ConciliacionesBancarias') AND name = N'IX_ConciliacionesBancarias_Partida')
    EXEC sp_executesql N'CREATE INDEX IX_ConciliacionesBancarias_Partida ON dbo.ConciliacionesBancarias (IdPartida) INCLUDE (Importe, Vigente)';";

    internal const string VersionConciliacionSaldoRecargas = "1.9.320.212";

    internal const string FormularioConsultaTraspasos = "Consultas.Movimientos.TransferenciasFrm";
    internal const string VersionContabilizacionAutomatica = "1.9.320.137";
    internal const string VersionMenuContabilizacionAutomatica = "1.9.320.138";
    internal const string FormularioTiposReceta = "Farmacia.FrmTiposReceta";
    internal const string FormularioClasificacionesControlados = "Farmacia.FrmClasificacionesControlados";
    internal const string FkClasificacionTipoReceta = "FK_ClasificacionControlados_TipoReceta";

    /// <summary>
    /// Binary collation makes case and accent differences count as a different name. The NULL-aware
    /// comparisons treat two NULLs as equal. The ISNULL defaults make a NULL column equal to that
    /// default value.
    /// </summary>
    private const string CoincideTipoRecetaSql = @"
    Nombre COLLATE Latin1_General_BIN2 = @aNombre
AND DiasVigencia = @aDias
AND ISNULL(PermiteControlados, 0) = @aCtrl
AND ISNULL(RequiereSello, 0) = @aSello
AND ISNULL(RequiereFirma, 1) = @aFirma
AND ISNULL(MaxSurtidos, 1) = @aSurt
AND ((ColorReceta IS NULL AND @aColor IS NULL) OR ColorReceta COLLATE Latin1_General_BIN2 = @aColor)
AND ((NormaNOM IS NULL AND @aNorma IS NULL) OR NormaNOM COLLATE Latin1_General_BIN2 = @aNorma)";

    /// <summary>
    /// Same matching rules as for the prescription types: binary text comparison, two NULLs are
    /// equal, and NULL DiasVigenciaReceta counts as 30.
    /// </summary>
    private const string CoincideClasificacionSql = @"
    Nombre COLLATE Latin1_General_BIN2 = @aNombre
AND ((Grupo IS NULL AND @aGrupo IS NULL) OR Grupo COLLATE Latin1_General_BIN2 = @aGrupo)
AND ((RequiereTipoReceta IS NULL AND @aTipo IS NULL) OR RequiereTipoReceta COLLATE Latin1_General_BIN2 = @aTipo)
AND ((MaxUnidadesPorReceta IS NULL AND @aMax IS NULL) OR MaxUnidadesPorReceta = @aMax)
AND ISNULL(DiasVigenciaReceta, 30) = @aDias
AND ((NormaAplicable IS NULL AND @aNorma IS NULL) OR NormaAplicable COLLATE Latin1_General_BIN2 = @aNorma)
AND ((Descripcion IS NULL AND @aDesc IS NULL) OR Descripcion COLLATE Latin1_General_BIN2 = @aDesc)";

    internal const string VersionCreditoProveedorDesglose = "1.9.320.160";

    /// <summary>
    /// The first form of the index covers every non-null return. It is created only when no index
    /// with that name exists, so it never overrides the cancellation-aware version.
    /// </summary>
    internal const string SqlCreditoProveedorDesglose = @"
IF OBJECT_ID(N'dbo.MovimientosProveedores','U') IS NOT NULL AND COL_LENGTH('dbo.MovimientosProveedores','ImporteBase') IS NULL
    ALTER TABLE dbo.MovimientosProveedores ADD ImporteBase DECIMAL(18,2) NULL;

IF OBJECT_ID(N'dbo.MovimientosProveedores','U') IS NOT NULL AND COL_LENGTH('dbo.MovimientosProveedores','ImporteIva') IS NULL
    ALTER TABLE dbo.MovimientosProveedores ADD ImporteIva DECIMAL(18,2) NULL;

IF OBJECT_ID(N'dbo.MovimientosProveedores','U') IS NOT NULL AND COL_LENGTH('dbo.MovimientosProveedores','ImporteIeps') IS NULL
    ALTER TABLE dbo.MovimientosProveedores ADD ImporteIeps DECIMAL(18,2) NULL;

IF OBJECT_ID(N'dbo.NotasCreditoProveedor','U') IS NOT NULL AND COL_LENGTH('dbo.NotasCreditoProveedor','Subtotal') IS NULL
    ALTER TABLE dbo.NotasCreditoProveedor ADD Subtotal DECIMAL(18,2) NULL;

IF OBJECT_ID(N'dbo.NotasCreditoProveedor','U') IS NOT NULL AND COL_LENGTH('dbo.NotasCreditoProveedor','Iva') IS NULL
    ALTER TABLE dbo.NotasCreditoProveedor ADD Iva DECIMAL(18,2) NULL;

IF OBJECT_ID(N'dbo.NotasCreditoProveedor','U') IS NOT NULL AND COL_LENGTH('dbo.NotasCreditoProveedor','Ieps') IS NULL
    ALTER TABLE dbo.NotasCreditoProveedor ADD Ieps DECIMAL(18,2) NULL;

IF OBJECT_ID(N'dbo.NotasCreditoProveedor','U') IS NOT NULL AND COL_LENGTH('dbo.NotasCreditoProveedor','IdMovimientoDevolucion') IS NULL
    ALTER TABLE dbo.NotasCreditoProveedor ADD IdMovimientoDevolucion BIGINT NULL;

IF OBJECT_ID(N'dbo.NotasCreditoProveedor','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.NotasCreditoProveedor')
                                               AND name = N'UX_NotasCreditoProveedor_Devolucion')
    EXEC sp_executesql N'CREATE UNIQUE INDEX UX_NotasCreditoProveedor_Devolucion
        ON dbo.NotasCreditoProveedor (IdMovimientoDevolucion) WHERE IdMovimientoDevolucion IS NOT NULL';";

    // Copia repetida: GrupoMenuCrm y VersionRbacCompleto ya están en Migrations.CrmYEsquemaBase.cs y Migrations.FiscalYRbac.cs (mismo valor).
#if COPIA_REPETIDA
    internal const string GrupoMenuCrm = "Prospectos";
    internal const string VersionRbacCompleto = "1.7.5";
#endif
    internal const string VersionDatosSemillaBase = "1.9.64";
    internal const string ClaveCentinelaDiferida = "RBAC_V311_DIFERIDA";
    internal const string ClaveCentinelaMigracion = "RBAC_V311_APLICADA";
    internal const string ClaveCentinelaPreservacion = "RBAC_PRESERVACION_APLICADA";
    internal const string VersionDepositosEmida = "1.9.320.220";

    /// <summary>
    /// One notice per balance purchase, enforced by the unique key. It is created only when
    /// ComprasSaldoRecargas exists for the foreign key.
    /// </summary>
    internal const string SqlTablaEmidaAvisosDeposito = @"IF OBJECT_ID(N'dbo.EmidaAvisosDeposito', N'U') IS NULL AND OBJECT_ID(N'dbo.ComprasSaldoRecargas', N'U') IS NOT NULL
CREATE TABLE dbo.EmidaAvisosDeposito (
    IdAvisoDeposito  INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EmidaAvisosDeposito PRIMARY KEY,
    IdCompraSaldo    INT           NOT NULL CONSTRAINT FK_EmidaAvisosDeposito_CompraSaldo REFERENCES dbo.ComprasSaldoRecargas (IdCompraSaldo),
    TerminalId       NVARCHAR(50)  NOT NULL,
    PaymentRequestId NVARCHAR(20)  NULL,
    BancoEmida       NVARCHAR(10)  NOT NULL,
    TipoDeposito     NVARCHAR(40)  NOT NULL,
    TipoFactura      NVARCHAR(4)   NOT NULL CONSTRAINT CK_EmidaAvisosDeposito_TipoFactura CHECK (TipoFactura IN (N'INV', N'NINV')),
    Referencia       NVARCHAR(64)  NOT NULL,
    CuentaOrigen     NVARCHAR(4)   NULL,
    Estatus          NVARCHAR(20)  NOT NULL,
    Motivo           NVARCHAR(250) NULL,
    FechaAviso       DATETIME      NOT NULL CONSTRAINT DF_EmidaAvisosDeposito_FechaAviso DEFAULT (dbo.fn_HoraLocal()),
    FechaEstatus     DATETIME      NULL,
    IdUsuario        INT           NULL,
    CONSTRAINT UX_EmidaAvisosDeposito_CompraSaldo UNIQUE (IdCompraSaldo)
);";

    internal const string VersionDescargaMasiva = "1.9.320.196";

    internal const string SqlDescargaMasiva = @"
IF OBJECT_ID(N'dbo.DescargasSat', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.DescargasSat (
        IdDescarga      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DescargasSat PRIMARY KEY,
        IdRazonSocial   INT            NULL,
        Rfc             NVARCHAR(13)   NOT NULL,
        Tipo            NVARCHAR(1)    NOT NULL,
        Contenido       NVARCHAR(10)   NOT NULL,
        Desde           DATETIME       NULL,
        Hasta           DATETIME       NULL,
        Origen          NVARCHAR(10)   NOT NULL,
        IdSolicitud     NVARCHAR(40)   NULL,
        Estado          NVARCHAR(30)   NOT NULL,
        Mensaje         NVARCHAR(500)  NULL,
        NumeroCfdis     INT            NULL,
        Paquetes        NVARCHAR(MAX)  NULL,
        Leidos          INT            NULL,
        Nuevos          INT            NULL,
        IdUsuario       INT            NULL,
        Fecha           DATETIME       NOT NULL CONSTRAINT DF_DescargasSat_Fecha DEFAULT (dbo.fn_HoraLocal()),
        FechaActualizacion DATETIME    NULL,
        CONSTRAINT CK_DescargasSat_Tipo CHECK (Tipo IN (N'E', N'R')),
        CONSTRAINT CK_DescargasSat_Origen CHECK (Origen IN (N'SERVICIO', N'ARCHIVO'))
    );
END

IF OBJECT_ID(N'dbo.CfdiSat', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.CfdiSat (
        IdCfdiSat        INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_CfdiSat PRIMARY KEY,
        Uuid             NVARCHAR(36)   NOT NULL,
        Tipo             NVARCHAR(1)    NOT NULL,
        IdRazonSocial    INT            NULL,
        RfcEmisor        NVARCHAR(13)   NOT NULL,
        NombreEmisor     NVARCHAR(300)  NULL,
        RfcReceptor      NVARCHAR(13)   NOT NULL,
        NombreReceptor   NVARCHAR(300)  NULL,
        FechaEmision     DATETIME       NULL,
        Total            DECIMAL(18,6)  NULL,
        Efecto           NVARCHAR(1)    NULL,
        Vigente          BIT            NOT NULL,
        FechaCancelacion DATETIME       NULL,
        Xml              NVARCHAR(MAX)  NULL,
        IdDescarga       INT            NULL CONSTRAINT FK_CfdiSat_DescargasSat REFERENCES dbo.DescargasSat (IdDescarga),
        FechaRegistro    DATETIME       NOT NULL CONSTRAINT DF_CfdiSat_FechaRegistro DEFAULT (dbo.fn_HoraLocal()),
        FechaActualizacion DATETIME     NULL,
        CONSTRAINT CK_CfdiSat_Tipo CHECK (Tipo IN (N'E', N'R'))
    );
    CREATE UNIQUE INDEX UX_CfdiSat_Uuid ON dbo.CfdiSat (Uuid);
    CREATE INDEX IX_CfdiSat_Fecha ON dbo.CfdiSat (Tipo, FechaEmision);
END";

    internal const string VersionDescuentoCompra = "1.9.320.127";
    internal const string VersionDescuentoPactado = "1.9.320.214";
    internal const string FormularioDetalleFacturasCliente = "Consultas.FrmReporteFacturasCliente";
    internal const string ItemDetalleFacturasCliente = "Detalle de facturas por cliente";
    internal const string VersionDevolucionProveedorCredito = "1.9.320.234";
    internal const string VersionDevolucionRenglones = "1.9.320.233";
    internal const string VersionDevolucionSinTicket = "1.9.320.232";

    internal const string SqlDevolucionSinTicket = @"
IF OBJECT_ID(N'dbo.MovimientosClientes','U') IS NOT NULL AND COL_LENGTH('dbo.MovimientosClientes','IdDevolucion') IS NULL
    ALTER TABLE dbo.MovimientosClientes ADD IdDevolucion BIGINT NULL;

IF OBJECT_ID(N'dbo.MovimientosClientes','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.MovimientosClientes')
                                               AND name = N'IX_MovimientosClientes_IdDevolucion')
    EXEC sp_executesql N'CREATE INDEX IX_MovimientosClientes_IdDevolucion
        ON dbo.MovimientosClientes (IdDevolucion) WHERE IdDevolucion IS NOT NULL';

IF OBJECT_ID(N'dbo.MovimientosMonedero','U') IS NOT NULL AND COL_LENGTH('dbo.MovimientosMonedero','IdDevolucion') IS NULL
    ALTER TABLE dbo.MovimientosMonedero ADD IdDevolucion BIGINT NULL;

IF OBJECT_ID(N'dbo.MovimientosMonedero','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.MovimientosMonedero')
                                               AND name = N'IX_MovMonedero_IdDevolucion')
    EXEC sp_executesql N'CREATE INDEX IX_MovMonedero_IdDevolucion
        ON dbo.MovimientosMonedero (IdDevolucion) WHERE IdDevolucion IS NOT NULL';";

    internal const string VersionDiot54 = "1.9.320.185";

    internal const string SqlDiot54Columnas = @"
IF OBJECT_ID(N'dbo.CategoriasGastos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.CategoriasGastos', 'NaturalezaIvaDiot') IS NULL
    ALTER TABLE dbo.CategoriasGastos ADD NaturalezaIvaDiot NVARCHAR(2) NULL;
IF OBJECT_ID(N'dbo.CategoriasGastos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.CategoriasGastos', 'NaturalezaIvaDiot') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.check_constraints WHERE name = N'CK_CategoriasGastos_NaturalezaIvaDiot')
    EXEC sp_executesql N'ALTER TABLE dbo.CategoriasGastos WITH CHECK ADD CONSTRAINT CK_CategoriasGastos_NaturalezaIvaDiot
        CHECK (NaturalezaIvaDiot IS NULL OR NaturalezaIvaDiot IN (N''NO'', N''IS''));';
IF OBJECT_ID(N'dbo.Proveedores', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Proveedores', 'LugarJurisdiccionFiscal') IS NULL
    ALTER TABLE dbo.Proveedores ADD LugarJurisdiccionFiscal NVARCHAR(300) NULL;";

    internal const string SqlDiotProporciones = @"
IF OBJECT_ID(N'dbo.DiotProporciones', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.DiotProporciones (
        IdDiotProporcion     INT            IDENTITY(1,1) NOT NULL CONSTRAINT PK_DiotProporciones PRIMARY KEY,
        Ejercicio            INT            NOT NULL,
        Mes                  INT            NOT NULL,
        IdRazonSocial        INT            NULL,
        Proporcion           DECIMAL(9,4)   NOT NULL,
        ProporcionCalculada  DECIMAL(9,4)   NULL,
        Gravadas             DECIMAL(18,2)  NULL,
        Exentas              DECIMAL(18,2)  NULL,
        Motivo               NVARCHAR(300)  NULL,
        Vigente              BIT            NOT NULL CONSTRAINT DF_DiotProporciones_Vigente DEFAULT 1,
        IdUsuario            INT            NULL,
        FechaRegistro        DATETIME       NOT NULL CONSTRAINT DF_DiotProporciones_FechaRegistro DEFAULT dbo.fn_HoraLocal(),
        CONSTRAINT CK_DiotProporciones_Proporcion CHECK (Proporcion >= 0 AND Proporcion <= 1),
        CONSTRAINT CK_DiotProporciones_Mes CHECK (Mes BETWEEN 1 AND 12)
    );
    CREATE INDEX IX_DiotProporciones_Mes ON dbo.DiotProporciones (Ejercicio, Mes, IdRazonSocial, Vigente);
END";

    internal const string VersionDiotCategoriaGasto = "1.9.320.168";

    internal const string DdlDiotCategoriaGasto = @"
IF OBJECT_ID(N'dbo.CategoriasGastos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.CategoriasGastos', 'TipoOperacionDiot') IS NULL
    ALTER TABLE dbo.CategoriasGastos ADD TipoOperacionDiot NVARCHAR(2) NULL;";

    internal const string DdlDiotCategoriaGastoCheck = @"
IF OBJECT_ID(N'dbo.CategoriasGastos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.CategoriasGastos', 'TipoOperacionDiot') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.check_constraints WHERE name = N'CK_CategoriasGastos_TipoOperacionDiot')
    EXEC sp_executesql N'ALTER TABLE dbo.CategoriasGastos WITH CHECK ADD CONSTRAINT CK_CategoriasGastos_TipoOperacionDiot
        CHECK (TipoOperacionDiot IS NULL OR TipoOperacionDiot IN (N''02'', N''03'', N''06'', N''85''));';";

    internal const string VersionDocumentosProduccion = "1.9.320.206";
    internal const string VersionDocumentosProduccionMenu = "1.9.320.207";
    internal const string VersionEnviosContabilidad = "1.9.320.167";

    internal const string DdlEnviosContabilidad = @"
IF OBJECT_ID(N'dbo.EnviosContabilidadElectronica', N'U') IS NULL
CREATE TABLE dbo.EnviosContabilidadElectronica (
    IdEnvio          INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EnviosContabilidadElectronica PRIMARY KEY,
    IdRazonSocial    INT            NULL,
    Rfc              NVARCHAR(13)   NOT NULL,
    Ejercicio        INT            NOT NULL,
    Mes              INT            NOT NULL,
    Tipo             NVARCHAR(2)    NOT NULL,
    TipoSolicitud    NVARCHAR(2)    NULL,
    NumOrdenTramite  NVARCHAR(20)   NULL,
    FechaModBal      DATE           NULL,
    NombreArchivo    NVARCHAR(80)   NOT NULL,
    Huella           CHAR(64)       NOT NULL,
    Sellado          BIT            NOT NULL CONSTRAINT DF_EnviosCE_Sellado DEFAULT (0),
    NoCertificado    NVARCHAR(20)   NULL,
    IdEnvioAnterior  INT            NULL CONSTRAINT FK_EnviosCE_Anterior REFERENCES dbo.EnviosContabilidadElectronica (IdEnvio),
    FechaGeneracion  DATETIME       NOT NULL CONSTRAINT DF_EnviosCE_FechaGeneracion DEFAULT (dbo.fn_HoraLocal()),
    IdUsuario        INT            NULL,
    Estado           NVARCHAR(12)   NOT NULL CONSTRAINT DF_EnviosCE_Estado DEFAULT (N'SinAcuse')
                                    CONSTRAINT CK_EnviosCE_Estado CHECK (Estado IN (N'SinAcuse', N'Aceptado', N'Rechazado')),
    NumeroOperacion  NVARCHAR(50)   NULL,
    FechaEnvio       DATETIME       NULL,
    MotivoRechazo    NVARCHAR(500)  NULL,
    FechaAcuse       DATETIME       NULL,
    IdUsuarioAcuse   INT            NULL
);";

    internal const string DdlEnviosContabilidadIndice = @"
IF OBJECT_ID(N'dbo.EnviosContabilidadElectronica', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_EnviosCE_Mes' AND object_id = OBJECT_ID(N'dbo.EnviosContabilidadElectronica'))
    CREATE INDEX IX_EnviosCE_Mes ON dbo.EnviosContabilidadElectronica (Rfc, Ejercicio, Mes, Tipo);";

    internal const string VersionEstadosFinancierosNif = "1.9.320.169";
    internal const string VersionIvaDelMes = "1.9.320.170";
    internal const string VersionFiniquitoMarca = "1.9.320.174";

    internal const string DdlFiniquitoMarca = @"
IF OBJECT_ID(N'dbo.NominaRecibos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.NominaRecibos', 'EsFiniquito') IS NULL
    ALTER TABLE dbo.NominaRecibos ADD EsFiniquito BIT NOT NULL CONSTRAINT DF_NominaRecibos_EsFiniquito DEFAULT (0);";

    internal const string VersionFkCategoriaGasto = "1.9.320.151";
    internal const string NombreFkCategoriaGasto = "FK_Gastos_IdCategoriaGasto";

    /// <summary>
    /// An expression fragment. It is true when an enabled foreign key links Gastos.IdCategoriaGasto
    /// to CategoriasGastos.IdCategoriaGasto and has exactly that one column.
    /// </summary>
    internal const string SqlHayFkCategoriaGasto = @"
EXISTS (SELECT 1 FROM sys.foreign_keys fk
         WHERE fk.parent_object_id = OBJECT_ID(N'dbo.Gastos')
           AND fk.referenced_object_id = OBJECT_ID(N'dbo.CategoriasGastos')
           AND fk.is_disabled = 0
           AND EXISTS (SELECT 1 FROM sys.foreign_key_columns k
                         JOIN sys.columns pc ON pc.object_id = k.parent_object_id AND pc.column_id = k.parent_column_id
                         JOIN sys.columns rc ON rc.object_id = k.referenced_object_id AND rc.column_id = k.referenced_column_id
                        WHERE k.constraint_object_id = fk.object_id
                          AND pc.name = N'IdCategoriaGasto' AND rc.name = N'IdCategoriaGasto')
           AND (SELECT COUNT(*) FROM sys.foreign_key_columns x WHERE x.constraint_object_id = fk.object_id) = 1)";

    internal const string VersionFormaPagoCaja = "1.9.320.239";

    internal const string SqlV611 = @"
IF OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL AND COL_LENGTH('dbo.Empleados','Foto') IS NULL
    ALTER TABLE dbo.Empleados ADD Foto VARBINARY(MAX) NULL;
IF OBJECT_ID(N'dbo.Usuarios', N'U') IS NOT NULL AND COL_LENGTH('dbo.Usuarios','Foto') IS NULL
    ALTER TABLE dbo.Usuarios ADD Foto VARBINARY(MAX) NULL;";

    internal const string VersionFraccionesLgs = "1.9.320.98";
    internal const string FkClasificacionGrupo = "FK_ClasificacionControlados_Grupo";
    internal const string NombreMenuGruposControl = "Grupos de control de medicamentos";
    internal const string NombreMenuClasificacionesAntes = "Clasificaciones de controlados";

    internal const string DdlColumnaGrupoClasificacion = @"
IF OBJECT_ID(N'dbo.ClasificacionControlados', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.ClasificacionControlados', 'IdGrupo') IS NULL
    ALTER TABLE dbo.ClasificacionControlados ADD IdGrupo INT NULL;";

    /// <summary>Lo que corre la versión FraccionesLgs: la columna que liga cada clasificación con su grupo.</summary>
    internal static readonly string[] LotesFraccionesLgs = { DdlColumnaGrupoClasificacion };

    /// <summary>
    /// La tasa y el plazo que la venta congela en cada pago (VentaGuardadoService.SellarComisionBancaria)
    /// y la categoría contable de la tienda (CategoriaTiendaRepo): ningún creador las arma.
    /// </summary>
    internal const string SqlV748 = @"
IF OBJECT_ID(N'dbo.Pagos', N'U') IS NOT NULL AND COL_LENGTH('dbo.Pagos','TasaComisionBancaria') IS NULL
    ALTER TABLE dbo.Pagos ADD TasaComisionBancaria DECIMAL(18,4) NULL;
IF OBJECT_ID(N'dbo.Pagos', N'U') IS NOT NULL AND COL_LENGTH('dbo.Pagos','PlazoMesesSinIntereses') IS NULL
    ALTER TABLE dbo.Pagos ADD PlazoMesesSinIntereses INT NULL;
IF OBJECT_ID(N'dbo.Tiendas', N'U') IS NOT NULL AND COL_LENGTH('dbo.Tiendas','IdCategoriaTienda') IS NULL
    ALTER TABLE dbo.Tiendas ADD IdCategoriaTienda INT NULL;";

    internal const string VersionImportacionPolizas = "1.9.320.191";

    /// <summary>
    /// Huella is indexed so that a repeated import file can be found. PolizaComprobantesImportados
    /// rows are deleted together with their policy.
    /// </summary>
    internal const string SqlImportacionPolizas = @"
IF OBJECT_ID(N'dbo.ImportacionesPolizas', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ImportacionesPolizas (
        IdImportacion  INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ImportacionesPolizas PRIMARY KEY,
        IdRazonSocial  INT            NULL,
        Formato        TINYINT        NOT NULL,
        Archivo        NVARCHAR(260)  NOT NULL,
        Huella         CHAR(64)       NOT NULL,
        Modo           NVARCHAR(12)   NOT NULL,
        Polizas        INT            NOT NULL,
        Omitidas       INT            NOT NULL CONSTRAINT DF_ImportacionesPolizas_Omitidas DEFAULT (0),
        Cargos         DECIMAL(18,2)  NOT NULL CONSTRAINT DF_ImportacionesPolizas_Cargos DEFAULT (0),
        IdUsuario      INT            NULL,
        Fecha          DATETIME       NOT NULL CONSTRAINT DF_ImportacionesPolizas_Fecha DEFAULT (dbo.fn_HoraLocal()),
        CONSTRAINT CK_ImportacionesPolizas_Formato CHECK (Formato BETWEEN 1 AND 3),
        CONSTRAINT CK_ImportacionesPolizas_Modo CHECK (Modo IN (N'Preliminar', N'Registrada')),
        CONSTRAINT CK_ImportacionesPolizas_Conteos CHECK (Polizas >= 0 AND Omitidas >= 0)
    );
    CREATE INDEX IX_ImportacionesPolizas_Huella ON dbo.ImportacionesPolizas (Huella);
END
IF OBJECT_ID(N'dbo.ImportacionPolizasDetalle', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ImportacionPolizasDetalle (
        IdImportacion  INT            NOT NULL CONSTRAINT FK_ImportacionPolizasDetalle_Importacion
                                               REFERENCES dbo.ImportacionesPolizas (IdImportacion),
        IdPoliza       INT            NOT NULL,
        ClaveOrigen    NVARCHAR(120)  NOT NULL,
        NumeroOrigen   NVARCHAR(60)   NOT NULL,
        CONSTRAINT PK_ImportacionPolizasDetalle PRIMARY KEY (IdImportacion, IdPoliza)
    );
    CREATE INDEX IX_ImportacionPolizasDetalle_Clave ON dbo.ImportacionPolizasDetalle (ClaveOrigen) INCLUDE (IdPoliza);
END
IF OBJECT_ID(N'dbo.ImportacionCuentasAsignadas', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ImportacionCuentasAsignadas (
        IdAsignacion   INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ImportacionCuentasAsignadas PRIMARY KEY,
        IdRazonSocial  INT            NOT NULL CONSTRAINT DF_ImportacionCuentasAsignadas_Razon DEFAULT (0),
        CuentaOrigen   NVARCHAR(60)   NOT NULL,
        IdCuenta       INT            NOT NULL,
        IdUsuario      INT            NULL,
        Fecha          DATETIME       NOT NULL CONSTRAINT DF_ImportacionCuentasAsignadas_Fecha DEFAULT (dbo.fn_HoraLocal()),
        CONSTRAINT UX_ImportacionCuentasAsignadas UNIQUE (IdRazonSocial, CuentaOrigen)
    );
END
IF OBJECT_ID(N'dbo.PolizaComprobantesImportados', N'U') IS NULL AND OBJECT_ID(N'dbo.Polizas', N'U') IS NOT NULL
BEGIN
    CREATE TABLE dbo.PolizaComprobantesImportados (
        IdPoliza       INT            NOT NULL CONSTRAINT FK_PolizaComprobantesImportados_Poliza
                                               REFERENCES dbo.Polizas (IdPoliza) ON DELETE CASCADE,
        Uuid           CHAR(36)       NOT NULL,
        Rfc            NVARCHAR(13)   NULL,
        MontoTotal     DECIMAL(18,2)  NULL,
        CONSTRAINT PK_PolizaComprobantesImportados PRIMARY KEY (IdPoliza, Uuid)
    );
END
";

    internal const string VersionImportarRecetasPTMenu = "1.9.320.204";
    internal const string VersionKitCargoHuecoActivo = "1.9.320.229";
    internal const string VersionKitComponenteFijo = "1.9.320.227";
    internal const string VersionLibroContablePorClave = "1.9.320.121";
    internal const string VersionLibroPorRazonSocial = "1.9.320.155";

    /// <summary>
    /// CREATE FUNCTION has to be the first statement of its batch, hence the dynamic SQL. The new
    /// NOT NULL columns get their value from the function default, so existing rows fall to the
    /// principal company: the one with EsPrincipal first, then the lowest id. The cursor rebuilds
    /// each listed unique index with IdRazonSocial in the key, only when that column is not in it
    /// yet. It keeps whatever filter the index already has in this database.
    /// </summary>
    internal const string SqlLibroPorRazonSocial = @"
IF OBJECT_ID(N'dbo.RazonesSociales','U') IS NOT NULL AND OBJECT_ID(N'dbo.fn_RazonSocialPrincipal') IS NULL
    EXEC sp_executesql N'
CREATE FUNCTION dbo.fn_RazonSocialPrincipal() RETURNS INT
AS
BEGIN
    -- La razón social que recibe lo que no dice de quién es. NUNCA se altera: un DEFAULT que la lee la amarra (3729).
    RETURN (SELECT TOP 1 IdRazonSocial FROM dbo.RazonesSociales ORDER BY EsPrincipal DESC, IdRazonSocial);
END';

IF OBJECT_ID(N'dbo.fn_RazonSocialPrincipal') IS NOT NULL
BEGIN
    IF OBJECT_ID(N'dbo.Polizas','U') IS NOT NULL AND COL_LENGTH('dbo.Polizas','IdRazonSocial') IS NULL
        EXEC sp_executesql N'ALTER TABLE dbo.Polizas ADD IdRazonSocial INT NOT NULL
            CONSTRAINT DF_Polizas_IdRazonSocial DEFAULT (dbo.fn_RazonSocialPrincipal());';
    IF OBJECT_ID(N'dbo.SaldosInicialesCuenta','U') IS NOT NULL AND COL_LENGTH('dbo.SaldosInicialesCuenta','IdRazonSocial') IS NULL
        EXEC sp_executesql N'ALTER TABLE dbo.SaldosInicialesCuenta ADD IdRazonSocial INT NOT NULL
            CONSTRAINT DF_SaldosIni_IdRazonSocial DEFAULT (dbo.fn_RazonSocialPrincipal());';
    IF OBJECT_ID(N'dbo.ActivosFijos','U') IS NOT NULL AND COL_LENGTH('dbo.ActivosFijos','IdRazonSocial') IS NULL
        EXEC sp_executesql N'ALTER TABLE dbo.ActivosFijos ADD IdRazonSocial INT NOT NULL
            CONSTRAINT DF_ActivosFijos_IdRazonSocial DEFAULT (dbo.fn_RazonSocialPrincipal());';
END

IF COL_LENGTH('dbo.Polizas','IdRazonSocial') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_Polizas_RazonSocial')
    EXEC sp_executesql N'ALTER TABLE dbo.Polizas WITH CHECK ADD CONSTRAINT FK_Polizas_RazonSocial
        FOREIGN KEY (IdRazonSocial) REFERENCES dbo.RazonesSociales (IdRazonSocial);';
IF COL_LENGTH('dbo.SaldosInicialesCuenta','IdRazonSocial') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_SaldosIni_RazonSocial')
    EXEC sp_executesql N'ALTER TABLE dbo.SaldosInicialesCuenta WITH CHECK ADD CONSTRAINT FK_SaldosIni_RazonSocial
        FOREIGN KEY (IdRazonSocial) REFERENCES dbo.RazonesSociales (IdRazonSocial);';
IF COL_LENGTH('dbo.ActivosFijos','IdRazonSocial') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_ActivosFijos_RazonSocial')
    EXEC sp_executesql N'ALTER TABLE dbo.ActivosFijos WITH CHECK ADD CONSTRAINT FK_ActivosFijos_RazonSocial
        FOREIGN KEY (IdRazonSocial) REFERENCES dbo.RazonesSociales (IdRazonSocial);';

-- Los índices únicos, por razón social y con el filtro que YA tienen en esta base.
DECLARE @tabla SYSNAME, @indice SYSNAME, @columnas NVARCHAR(400), @filtro NVARCHAR(MAX), @s NVARCHAR(MAX);
DECLARE c CURSOR LOCAL FAST_FORWARD FOR
    SELECT v.Tabla, v.Indice, v.Columnas
      FROM (VALUES (N'Polizas',               N'UX_Polizas_Consecutivo',             N'IdRazonSocial, MesContable, TipoPoliza, NumeroPoliza'),
                   (N'Polizas',               N'UX_Polizas_Documento',               N'Modulo, Origen, IdDocumento, IdRazonSocial'),
                   (N'SaldosInicialesCuenta', N'UX_SaldosIniciales_EjercicioCuenta', N'IdRazonSocial, Ejercicio, Cuenta')) v (Tabla, Indice, Columnas);
OPEN c;
FETCH NEXT FROM c INTO @tabla, @indice, @columnas;
WHILE @@FETCH_STATUS = 0
BEGIN
    IF COL_LENGTH(N'dbo.' + @tabla, 'IdRazonSocial') IS NOT NULL
       AND EXISTS (SELECT 1 FROM sys.indexes WHERE name = @indice AND object_id = OBJECT_ID(N'dbo.' + @tabla) AND is_unique = 1)
       AND NOT EXISTS (SELECT 1 FROM sys.indexes i
                         JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
                         JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id
                        WHERE i.name = @indice AND i.object_id = OBJECT_ID(N'dbo.' + @tabla) AND col.name = N'IdRazonSocial')
    BEGIN
        SET @filtro = (SELECT filter_definition FROM sys.indexes WHERE name = @indice AND object_id = OBJECT_ID(N'dbo.' + @tabla));
        SET @s = N'DROP INDEX ' + QUOTENAME(@indice) + N' ON dbo.' + QUOTENAME(@tabla) + N'; '
               + N'CREATE UNIQUE INDEX ' + QUOTENAME(@indice) + N' ON dbo.' + QUOTENAME(@tabla) + N' (' + @columnas + N')'
               + CASE WHEN @filtro IS NULL THEN N'' ELSE N' WHERE ' + @filtro END + N';';
        EXEC sp_executesql @s;
    END
    FETCH NEXT FROM c INTO @tabla, @indice, @columnas;
END
CLOSE c;
DEALLOCATE c;";

    internal const string VersionListaPrecioMesa = "1.9.320.140";
    internal const string VersionListaPreciosCostoPermiso = "1.9.320.202";
    internal const string VersionListaPrecioServicio = "1.9.320.141";
    internal const string VersionMenuEncabezados = "1.9.320.226";
    internal const string VersionMenuListaPreciosCosto = "1.9.320.199";
    internal const string VersionMenuOrdenesCompraPorTienda = "1.9.320.118";
    internal const string VersionMenuPolizasComprasPagos = "1.9.320.130";
    internal const string VersionMetasVigencia = "1.9.320.157";

    internal const string SqlMetasVigencia = @"
IF OBJECT_ID(N'dbo.MetasVentas','U') IS NOT NULL AND COL_LENGTH('dbo.MetasVentas','FechaBaja') IS NULL
    ALTER TABLE dbo.MetasVentas ADD FechaBaja DATETIME NULL;

IF OBJECT_ID(N'dbo.MetasVentas','U') IS NOT NULL AND COL_LENGTH('dbo.MetasVentas','IdUsuarioBaja') IS NULL
    ALTER TABLE dbo.MetasVentas ADD IdUsuarioBaja INT NULL;";

    internal const string VersionMonedaProveedor = "1.9.320.182";

    internal const string SqlMonedaProveedor = @"
IF OBJECT_ID(N'dbo.TiposCambio','U') IS NULL
BEGIN
    CREATE TABLE dbo.TiposCambio (
        IdTipoCambio    INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Moneda          NCHAR(3)      NOT NULL,
        Fecha           DATE          NOT NULL,
        ValorCambio     DECIMAL(18,6) NOT NULL,
        Fuente          NVARCHAR(50)  NOT NULL DEFAULT 'MANUAL',
        Usuario         NVARCHAR(60)  NULL,
        CONSTRAINT UQ_TiposCambio UNIQUE (Moneda, Fecha)
    );
END;

IF OBJECT_ID(N'dbo.Compras','U') IS NOT NULL AND COL_LENGTH('dbo.Compras','Moneda') IS NULL
    ALTER TABLE dbo.Compras ADD Moneda NCHAR(3) NULL;
IF OBJECT_ID(N'dbo.Compras','U') IS NOT NULL AND COL_LENGTH('dbo.Compras','TipoCambio') IS NULL
    ALTER TABLE dbo.Compras ADD TipoCambio DECIMAL(18,6) NULL;
IF OBJECT_ID(N'dbo.Compras','U') IS NOT NULL AND COL_LENGTH('dbo.Compras','TotalMoneda') IS NULL
    ALTER TABLE dbo.Compras ADD TotalMoneda DECIMAL(18,2) NULL;
IF OBJECT_ID(N'dbo.Compras','U') IS NOT NULL AND COL_LENGTH('dbo.Compras','FuenteTipoCambio') IS NULL
    ALTER TABLE dbo.Compras ADD FuenteTipoCambio NVARCHAR(20) NULL;

IF OBJECT_ID(N'dbo.MovimientosProveedores','U') IS NOT NULL AND COL_LENGTH('dbo.MovimientosProveedores','Moneda') IS NULL
    ALTER TABLE dbo.MovimientosProveedores ADD Moneda NCHAR(3) NULL;
IF OBJECT_ID(N'dbo.MovimientosProveedores','U') IS NOT NULL AND COL_LENGTH('dbo.MovimientosProveedores','TipoCambio') IS NULL
    ALTER TABLE dbo.MovimientosProveedores ADD TipoCambio DECIMAL(18,6) NULL;
IF OBJECT_ID(N'dbo.MovimientosProveedores','U') IS NOT NULL AND COL_LENGTH('dbo.MovimientosProveedores','ImporteMoneda') IS NULL
    ALTER TABLE dbo.MovimientosProveedores ADD ImporteMoneda DECIMAL(18,2) NULL;

IF OBJECT_ID(N'dbo.PagosProveedoresAplicaciones','U') IS NOT NULL AND COL_LENGTH('dbo.PagosProveedoresAplicaciones','ImporteAplicadoMoneda') IS NULL
    ALTER TABLE dbo.PagosProveedoresAplicaciones ADD ImporteAplicadoMoneda DECIMAL(18,2) NULL;
IF OBJECT_ID(N'dbo.PagosProveedoresAplicaciones','U') IS NOT NULL AND COL_LENGTH('dbo.PagosProveedoresAplicaciones','ImportePagadoMxn') IS NULL
    ALTER TABLE dbo.PagosProveedoresAplicaciones ADD ImportePagadoMxn DECIMAL(18,2) NULL;

IF OBJECT_ID(N'dbo.NotasCreditoProveedor','U') IS NOT NULL AND COL_LENGTH('dbo.NotasCreditoProveedor','Moneda') IS NULL
    ALTER TABLE dbo.NotasCreditoProveedor ADD Moneda NCHAR(3) NULL;
IF OBJECT_ID(N'dbo.NotasCreditoProveedor','U') IS NOT NULL AND COL_LENGTH('dbo.NotasCreditoProveedor','TipoCambio') IS NULL
    ALTER TABLE dbo.NotasCreditoProveedor ADD TipoCambio DECIMAL(18,6) NULL;
IF OBJECT_ID(N'dbo.NotasCreditoProveedor','U') IS NOT NULL AND COL_LENGTH('dbo.NotasCreditoProveedor','ImporteMoneda') IS NULL
    ALTER TABLE dbo.NotasCreditoProveedor ADD ImporteMoneda DECIMAL(18,2) NULL;";

    internal const string VersionNetPayDevolucion = "1.9.320.241";
    internal const string VersionNetPayPromocion = "1.9.320.240";
    internal const string VersionNetPayRespuestas = "1.9.320.238";
    internal const string VersionNominaPatronal = "1.9.320.165";
    internal const string VersionNotasGasto = "1.9.320.189";

    /// <summary>
    /// The note total must be positive, with IVA between 0 and the total.
    /// </summary>
    internal const string SqlNotasGasto = @"
IF OBJECT_ID(N'dbo.Gastos', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.GastosNotasCredito', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.GastosNotasCredito (
        IdNotaGasto       INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_GastosNotasCredito PRIMARY KEY,
        IdGasto           INT            NOT NULL,
        Folio             NVARCHAR(20)   NOT NULL,
        Fecha             DATETIME       NOT NULL CONSTRAINT DF_GastosNotasCredito_Fecha DEFAULT (dbo.fn_HoraLocal()),
        IdTienda          INT            NULL,
        IdCaja            INT            NULL,
        IdUsuario         INT            NULL,
        Subtotal          DECIMAL(18,2)  NOT NULL,
        Iva               DECIMAL(18,2)  NOT NULL,
        Total             DECIMAL(18,2)  NOT NULL,
        Destino           NVARCHAR(10)   NOT NULL,
        IdFormaPago       INT            NULL,
        IdMovimientoCaja  INT            NULL,
        Uuid              NVARCHAR(50)   NULL,
        Motivo            NVARCHAR(300)  NOT NULL,
        Activo            BIT            NOT NULL CONSTRAINT DF_GastosNotasCredito_Activo DEFAULT (1),
        FechaCancelacion  DATETIME       NULL,
        UsuarioCancela    INT            NULL,
        MotivoCancelacion NVARCHAR(300)  NULL,
        CONSTRAINT FK_GastosNotasCredito_Gastos FOREIGN KEY (IdGasto) REFERENCES dbo.Gastos (IdGasto),
        CONSTRAINT CK_GastosNotasCredito_Destino CHECK (Destino IN (N'Caja', N'Banco', N'Deuda', N'Saldo')),
        CONSTRAINT CK_GastosNotasCredito_Importe CHECK (Total > 0 AND Iva >= 0 AND Iva <= Total)
    );
    CREATE INDEX IX_GastosNotasCredito_Gasto ON dbo.GastosNotasCredito (IdGasto, Activo);
END";

    internal const string VersionObservacionPartidaCotizacionPedido = "1.9.320.119";

    internal const string SqlV597 = @"
IF OBJECT_ID(N'dbo.PagosProveedores', N'U') IS NOT NULL AND COL_LENGTH('dbo.PagosProveedores','CapturadoConCompra') IS NULL
    ALTER TABLE dbo.PagosProveedores ADD CapturadoConCompra BIT NOT NULL
        CONSTRAINT DF_PagosProveedores_CapturadoConCompra DEFAULT (0);";

    internal const string VersionPaisMexicoEscapado = "1.9.320.120";
    internal const string VersionPaquetes = "1.9.320.218";
    internal const string VersionPartidasQuitadas = "1.9.320.208";
    internal const string VersionPedimentoCompra = "1.9.320.173";

    internal const string DdlPedimentoCompraNumero = @"
IF OBJECT_ID(N'dbo.Compras', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Compras', 'Pedimento') IS NULL
    ALTER TABLE dbo.Compras ADD Pedimento NVARCHAR(21) NULL;";

    internal const string DdlPedimentoCompraIva = @"
IF OBJECT_ID(N'dbo.Compras', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Compras', 'IvaImportacion') IS NULL
    ALTER TABLE dbo.Compras ADD IvaImportacion DECIMAL(18,2) NULL;";

    internal const string DdlPedimentoCompraImpuestos = @"
IF OBJECT_ID(N'dbo.Compras', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Compras', 'ImpuestosImportacion') IS NULL
    ALTER TABLE dbo.Compras ADD ImpuestosImportacion DECIMAL(18,2) NULL;";

    internal const string VersionPeriodosPorRazonSocial = "1.9.320.156";

    /// <summary>
    /// Existing periods get the principal company through the function default. The Ejercicio/Mes
    /// unique index is then rebuilt to include IdRazonSocial, so each company has its own periods.
    /// It is rebuilt only when the column is not already in it.
    /// </summary>
    internal const string SqlPeriodosPorRazonSocial = @"
IF OBJECT_ID(N'dbo.PeriodosContables','U') IS NOT NULL AND OBJECT_ID(N'dbo.fn_RazonSocialPrincipal') IS NOT NULL
   AND COL_LENGTH('dbo.PeriodosContables','IdRazonSocial') IS NULL
    EXEC sp_executesql N'ALTER TABLE dbo.PeriodosContables ADD IdRazonSocial INT NOT NULL
        CONSTRAINT DF_PeriodosContables_IdRazonSocial DEFAULT (dbo.fn_RazonSocialPrincipal());';

IF COL_LENGTH('dbo.PeriodosContables','IdRazonSocial') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_PeriodosContables_RazonSocial')
    EXEC sp_executesql N'ALTER TABLE dbo.PeriodosContables WITH CHECK ADD CONSTRAINT FK_PeriodosContables_RazonSocial
        FOREIGN KEY (IdRazonSocial) REFERENCES dbo.RazonesSociales (IdRazonSocial);';

IF COL_LENGTH('dbo.PeriodosContables','IdRazonSocial') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes i
                     JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
                     JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id
                    WHERE i.name = N'UX_PeriodosContables_EjercicioMes' AND i.object_id = OBJECT_ID(N'dbo.PeriodosContables')
                      AND col.name = N'IdRazonSocial')
BEGIN
    IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_PeriodosContables_EjercicioMes'
                                           AND object_id = OBJECT_ID(N'dbo.PeriodosContables'))
        EXEC sp_executesql N'DROP INDEX UX_PeriodosContables_EjercicioMes ON dbo.PeriodosContables;';
    EXEC sp_executesql N'CREATE UNIQUE INDEX UX_PeriodosContables_EjercicioMes
        ON dbo.PeriodosContables (IdRazonSocial, Ejercicio, Mes);';
END";

    internal const string VersionPermisosAccionContabilidad = "1.9.320.163";
    internal const string VersionPiezasVendidas = "1.9.320.145";
    internal const string VersionFuncionesPiezasVendidas = "1.9.320.146";
    internal const string VersionPolizaBorrador = "1.9.320.131";
    internal const string VersionPrecioUnitarioCompra = "1.9.320.183";

    /// <summary>
    /// Widens PrecioUnitario to 6 decimals while keeping its integer digits: precision - scale + 6,
    /// capped at 38. For example, DECIMAL(18,2) keeps 16 integer digits and becomes DECIMAL(22,6).
    /// The step is skipped when an index, user statistics, a computed column, a check or a
    /// schema-bound module depends on the column, since ALTER COLUMN would fail there. The current
    /// NULL or NOT NULL setting is carried over, because ALTER COLUMN would otherwise make the
    /// column nullable.
    /// </summary>
    internal const string SqlPrecioUnitarioCompra = @"
IF OBJECT_ID(N'dbo.DetalleCompras','U') IS NOT NULL
   AND EXISTS (SELECT 1 FROM sys.columns c
                WHERE c.object_id = OBJECT_ID(N'dbo.DetalleCompras') AND c.name = N'PrecioUnitario'
                  AND c.system_type_id = TYPE_ID(N'decimal') AND c.scale < 6)
   AND NOT EXISTS (SELECT 1 FROM sys.index_columns ic
                     JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
                    WHERE ic.object_id = OBJECT_ID(N'dbo.DetalleCompras') AND c.name = N'PrecioUnitario')
   AND NOT EXISTS (SELECT 1 FROM sys.stats_columns sc
                     JOIN sys.stats s ON s.object_id = sc.object_id AND s.stats_id = sc.stats_id
                     JOIN sys.columns c ON c.object_id = sc.object_id AND c.column_id = sc.column_id
                    WHERE sc.object_id = OBJECT_ID(N'dbo.DetalleCompras') AND c.name = N'PrecioUnitario' AND s.user_created = 1)
   AND NOT EXISTS (SELECT 1 FROM sys.computed_columns cc
                    WHERE cc.object_id = OBJECT_ID(N'dbo.DetalleCompras') AND cc.definition LIKE N'%PrecioUnitario%')
   AND NOT EXISTS (SELECT 1 FROM sys.check_constraints ck
                    WHERE ck.parent_object_id = OBJECT_ID(N'dbo.DetalleCompras') AND ck.definition LIKE N'%PrecioUnitario%')
   AND NOT EXISTS (SELECT 1 FROM sys.sql_expression_dependencies d
                     JOIN sys.sql_modules m ON m.object_id = d.referencing_id
                    WHERE d.referenced_id = OBJECT_ID(N'dbo.DetalleCompras') AND m.is_schema_bound = 1
                      AND d.referenced_minor_id = COLUMNPROPERTY(OBJECT_ID(N'dbo.DetalleCompras'), N'PrecioUnitario', 'ColumnId'))
BEGIN
    DECLARE @precision INT, @nulo BIT;
    SELECT @precision = c.precision - c.scale + 6, @nulo = c.is_nullable
      FROM sys.columns c
     WHERE c.object_id = OBJECT_ID(N'dbo.DetalleCompras') AND c.name = N'PrecioUnitario';
    IF @precision > 38 SET @precision = 38;
    DECLARE @alter NVARCHAR(300) = N'ALTER TABLE dbo.DetalleCompras ALTER COLUMN PrecioUnitario DECIMAL('
        + CAST(@precision AS NVARCHAR(4)) + N',6) ' + CASE WHEN @nulo = 1 THEN N'NULL' ELSE N'NOT NULL' END + N';';
    EXEC sys.sp_executesql @alter;
END";

    internal const string VersionPreguntaAlImprimir = "1.9.320.77";

    internal const string SqlV602Tabla = @"
IF OBJECT_ID(N'dbo.PromocionesConsumo', N'U') IS NULL
    CREATE TABLE dbo.PromocionesConsumo (
        IdConsumo   INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PromocionesConsumo PRIMARY KEY,
        IdVenta     INT           NOT NULL,
        Tipo        CHAR(1)       NOT NULL CONSTRAINT CK_PromocionesConsumo_Tipo CHECK (Tipo IN ('O','A')),
        IdPromocion INT           NOT NULL,
        IdArticulo  INT           NOT NULL,
        Unidades    DECIMAL(18,4) NOT NULL,
        Fecha       DATETIME      NOT NULL CONSTRAINT DF_PromocionesConsumo_Fecha DEFAULT (dbo.fn_HoraLocal()),
        Referencia  NVARCHAR(60)  NULL,
        IdUsuario   INT           NULL
    );";

    internal const string SqlV602Indices = @"
IF OBJECT_ID(N'dbo.PromocionesConsumo', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_PromocionesConsumo_Venta' AND object_id = OBJECT_ID(N'dbo.PromocionesConsumo'))
    CREATE INDEX IX_PromocionesConsumo_Venta ON dbo.PromocionesConsumo (IdVenta) INCLUDE (Tipo, IdPromocion, IdArticulo, Unidades);
IF OBJECT_ID(N'dbo.PromocionesConsumo', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_PromocionesConsumo_Promocion' AND object_id = OBJECT_ID(N'dbo.PromocionesConsumo'))
    CREATE INDEX IX_PromocionesConsumo_Promocion ON dbo.PromocionesConsumo (Tipo, IdPromocion) INCLUDE (Unidades);";

    internal const string VersionPropinaPorForma = "1.9.320.139";
    internal const string VersionProporcionDocumento = "1.9.320.188";

    internal const string SqlProporcionDocumento = @"
IF OBJECT_ID(N'dbo.Compras', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Compras', 'ProporcionIva') IS NULL
    ALTER TABLE dbo.Compras ADD ProporcionIva DECIMAL(9,4) NULL;
IF OBJECT_ID(N'dbo.Gastos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Gastos', 'ProporcionIva') IS NULL
    ALTER TABLE dbo.Gastos ADD ProporcionIva DECIMAL(9,4) NULL;";

    internal const string VersionProveedorExtranjero = "1.9.320.172";

    internal const string DdlProveedorExtranjeroPais = @"
IF OBJECT_ID(N'dbo.Proveedores', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Proveedores', 'PaisResidenciaFiscal') IS NULL
    ALTER TABLE dbo.Proveedores ADD PaisResidenciaFiscal NVARCHAR(3) NULL;";

    internal const string DdlProveedorExtranjeroNif = @"
IF OBJECT_ID(N'dbo.Proveedores', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Proveedores', 'NumRegIdTrib') IS NULL
    ALTER TABLE dbo.Proveedores ADD NumRegIdTrib NVARCHAR(40) NULL;";

    /// <summary>
    /// Reactivates point rows of a sale that has an active reversal whose Referencia is 'REV-' plus
    /// the sale id. For example, sale 42 needs 'REV-42'. The detail update is nested one level
    /// deeper, hence the doubled quotes.
    /// </summary>
    internal const string SqlV601 = @"
IF OBJECT_ID(N'dbo.PuntosClientes', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.PuntosClientes','Activo') IS NOT NULL
   AND COL_LENGTH('dbo.PuntosClientes','IdVenta') IS NOT NULL
   AND COL_LENGTH('dbo.PuntosClientes','Referencia') IS NOT NULL
BEGIN
    EXEC sp_executesql N'
    UPDATE p SET p.Activo = 1
    FROM dbo.PuntosClientes p
    WHERE p.Activo = 0
      AND p.IdVenta IS NOT NULL
      AND p.Concepto IN (N''Acumulacion'', N''Canje'', N''Reversa'')
      AND EXISTS (SELECT 1 FROM dbo.PuntosClientes r
                  WHERE r.IdVenta = p.IdVenta
                    AND r.Concepto = N''Reversa''
                    AND ISNULL(r.Activo, 1) = 1
                    AND r.Referencia = N''REV-'' + CAST(p.IdVenta AS NVARCHAR(20)));

    IF OBJECT_ID(N''dbo.PuntosVentaDetalle'', N''U'') IS NOT NULL
       AND COL_LENGTH(''dbo.PuntosVentaDetalle'',''Activo'') IS NOT NULL
        EXEC sp_executesql N''
        UPDATE d SET d.Activo = 1
        FROM dbo.PuntosVentaDetalle d
        JOIN dbo.PuntosClientes p ON p.IdPuntoCliente = d.IdPuntoCliente
        WHERE d.Activo = 0 AND ISNULL(p.Activo, 1) = 1
          AND EXISTS (SELECT 1 FROM dbo.PuntosClientes r
                      WHERE r.IdVenta = d.IdVenta AND r.Concepto = N''''Reversa'''' AND ISNULL(r.Activo,1) = 1
                        AND r.Referencia = N''''REV-'''' + CAST(d.IdVenta AS NVARCHAR(20)));'';';
END";

    internal const string VersionRazonesSociales = "1.9.320.154";

    /// <summary>
    /// The first company is seeded only when the table is empty. Its RFC and name come from
    /// configuracion_sistema: the EMISOR_ keys win over the plain ones, and module CFDI wins over
    /// SISTEMA. Spaces and hyphens are stripped from the RFC and it is upper-cased. Anything not 12
    /// or 13 characters long, and the two generic RFCs, become NULL. A missing name becomes 'Razón
    /// social principal'. The filtered unique indexes allow many NULL RFCs but only one row with
    /// EsPrincipal = 1.
    /// </summary>
    internal const string SqlRazonesSociales = @"
IF OBJECT_ID(N'dbo.RazonesSociales','U') IS NULL
    CREATE TABLE dbo.RazonesSociales (
        IdRazonSocial INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RazonesSociales PRIMARY KEY,
        Rfc           NVARCHAR(13)  NULL,
        Nombre        NVARCHAR(250) NOT NULL,
        EsPrincipal   BIT NOT NULL CONSTRAINT DF_RazonesSociales_EsPrincipal DEFAULT (0),
        Orden         INT NOT NULL CONSTRAINT DF_RazonesSociales_Orden DEFAULT (0),
        Activo        BIT NOT NULL CONSTRAINT DF_RazonesSociales_Activo DEFAULT (1),
        FechaCreacion DATETIME NOT NULL CONSTRAINT DF_RazonesSociales_FechaCreacion DEFAULT (dbo.fn_HoraLocal())
    );

IF OBJECT_ID(N'dbo.RazonesSociales','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_RazonesSociales_Rfc' AND object_id = OBJECT_ID(N'dbo.RazonesSociales'))
    EXEC sp_executesql N'CREATE UNIQUE INDEX UX_RazonesSociales_Rfc ON dbo.RazonesSociales (Rfc) WHERE Rfc IS NOT NULL;';

IF OBJECT_ID(N'dbo.RazonesSociales','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_RazonesSociales_Principal' AND object_id = OBJECT_ID(N'dbo.RazonesSociales'))
    EXEC sp_executesql N'CREATE UNIQUE INDEX UX_RazonesSociales_Principal ON dbo.RazonesSociales (EsPrincipal) WHERE EsPrincipal = 1;';

IF OBJECT_ID(N'dbo.RazonesSociales','U') IS NOT NULL
    EXEC sp_executesql N'
IF NOT EXISTS (SELECT 1 FROM dbo.RazonesSociales)
BEGIN
    DECLARE @rfc NVARCHAR(400) = NULL, @nombre NVARCHAR(400) = NULL;
    IF OBJECT_ID(N''dbo.configuracion_sistema'',''U'') IS NOT NULL
    BEGIN
        SELECT TOP 1 @rfc = LTRIM(RTRIM(CAST(valor AS NVARCHAR(400))))
          FROM dbo.configuracion_sistema
         WHERE modulo IN (N''CFDI'', N''SISTEMA'') AND clave IN (N''EMISOR_RFC'', N''RFC'')
           AND LTRIM(RTRIM(ISNULL(CAST(valor AS NVARCHAR(400)), N''''))) <> N''''
         ORDER BY CASE clave WHEN N''EMISOR_RFC'' THEN 0 ELSE 1 END, CASE modulo WHEN N''CFDI'' THEN 0 ELSE 1 END;
        SELECT TOP 1 @nombre = LTRIM(RTRIM(CAST(valor AS NVARCHAR(400))))
          FROM dbo.configuracion_sistema
         WHERE modulo IN (N''CFDI'', N''SISTEMA'') AND clave IN (N''EMISOR_RAZON_SOCIAL'', N''RAZON_SOCIAL'')
           AND LTRIM(RTRIM(ISNULL(CAST(valor AS NVARCHAR(400)), N''''))) <> N''''
         ORDER BY CASE clave WHEN N''EMISOR_RAZON_SOCIAL'' THEN 0 ELSE 1 END, CASE modulo WHEN N''CFDI'' THEN 0 ELSE 1 END;
    END
    SET @rfc = UPPER(REPLACE(REPLACE(@rfc, N'' '', N''''), N''-'', N''''));
    IF @rfc IS NOT NULL AND (LEN(@rfc) NOT IN (12, 13) OR @rfc IN (N''XAXX010101000'', N''XEXX010101000''))
        SET @rfc = NULL;
    INSERT INTO dbo.RazonesSociales (Rfc, Nombre, EsPrincipal, Orden, Activo)
    VALUES (@rfc, ISNULL(NULLIF(LEFT(@nombre, 250), N''''), N''Razón social principal''), 1, 10, 1);
END';";

    internal const string VersionRecargaAclaracion = "1.9.320.236";

    internal const string SqlV609 = @"
IF OBJECT_ID(N'dbo.DetalleComandas', N'U') IS NOT NULL AND COL_LENGTH('dbo.DetalleComandas','RecargoDomicilioPct') IS NULL
    ALTER TABLE dbo.DetalleComandas ADD RecargoDomicilioPct DECIMAL(9,4) NULL;";

    internal const string VersionReportePorDocumento = "1.9.320.224";
    internal const string FormularioReportesRestaurante = "Restaurante.ReportesRestauranteFrm";
    internal const string VersionRetencionesGasto = "1.9.320.186";

    /// <summary>
    /// A NaturalezaIvaDiot check that lacks 'UE' is dropped and recreated with the wider list NO,
    /// IS, UE, UN. A check that already lists UE is left alone.
    /// </summary>
    internal const string SqlRetencionesGasto = @"
IF OBJECT_ID(N'dbo.Gastos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Gastos', 'IsrRetenido') IS NULL
    ALTER TABLE dbo.Gastos ADD IsrRetenido DECIMAL(18,2) NULL;
IF EXISTS (SELECT 1 FROM sys.check_constraints
            WHERE name = N'CK_CategoriasGastos_NaturalezaIvaDiot' AND definition NOT LIKE N'%''UE''%')
    ALTER TABLE dbo.CategoriasGastos DROP CONSTRAINT CK_CategoriasGastos_NaturalezaIvaDiot;
IF OBJECT_ID(N'dbo.CategoriasGastos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.CategoriasGastos', 'NaturalezaIvaDiot') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.check_constraints WHERE name = N'CK_CategoriasGastos_NaturalezaIvaDiot')
    EXEC sp_executesql N'ALTER TABLE dbo.CategoriasGastos WITH CHECK ADD CONSTRAINT CK_CategoriasGastos_NaturalezaIvaDiot
        CHECK (NaturalezaIvaDiot IS NULL OR NaturalezaIvaDiot IN (N''NO'', N''IS'', N''UE'', N''UN''));';
IF OBJECT_ID(N'dbo.DiotProporciones', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.DiotProporciones', 'IdPolizaBorrador') IS NULL
    ALTER TABLE dbo.DiotProporciones ADD IdPolizaBorrador INT NULL;";

    internal const string VersionRetencionesNotaGasto = "1.9.320.192";

    internal const string SqlRetencionesNotaGasto = @"
IF OBJECT_ID(N'dbo.GastosNotasCredito', N'U') IS NOT NULL AND COL_LENGTH('dbo.GastosNotasCredito', 'IvaRetenido') IS NULL
    ALTER TABLE dbo.GastosNotasCredito ADD IvaRetenido DECIMAL(18,2) NOT NULL CONSTRAINT DF_GastosNotasCredito_IvaRetenido DEFAULT (0);
IF OBJECT_ID(N'dbo.GastosNotasCredito', N'U') IS NOT NULL AND COL_LENGTH('dbo.GastosNotasCredito', 'IsrRetenido') IS NULL
    ALTER TABLE dbo.GastosNotasCredito ADD IsrRetenido DECIMAL(18,2) NOT NULL CONSTRAINT DF_GastosNotasCredito_IsrRetenido DEFAULT (0);
IF OBJECT_ID(N'dbo.GastosNotasCredito', N'U') IS NOT NULL AND COL_LENGTH('dbo.GastosNotasCredito', 'LocalRetenido') IS NULL
    ALTER TABLE dbo.GastosNotasCredito ADD LocalRetenido DECIMAL(18,2) NOT NULL CONSTRAINT DF_GastosNotasCredito_LocalRetenido DEFAULT (0);";

    internal const string VersionRetencionIvaGasto = "1.9.320.171";

    internal const string DdlRetencionIvaGasto = @"
IF OBJECT_ID(N'dbo.Gastos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Gastos', 'IvaRetenido') IS NULL
    ALTER TABLE dbo.Gastos ADD IvaRetenido DECIMAL(18,2) NULL;";

    internal const string VersionRetencionLocalGasto = "1.9.320.187";

    internal const string SqlRetencionLocalGasto = @"
IF OBJECT_ID(N'dbo.Gastos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Gastos', 'LocalRetenido') IS NULL
    ALTER TABLE dbo.Gastos ADD LocalRetenido DECIMAL(18,2) NULL;";

    internal const string VersionRetiroClavesSinCompuerta = "1.9.320.115";
    internal const string VersionRevisionLibro = "1.9.320.166";
    internal const string VersionSerieAjustePoliza = "1.9.320.152";

    /// <summary>
    /// Accounting month as a computed column: YEAR(Fecha) * 100 + month, or + 13 when the policy is
    /// in the adjustment series. For example, a policy dated 2024-12-31 with EnAjuste = 1 gets
    /// 202413, and one without the flag gets 202412. Both indexes on the column are dropped before
    /// the column itself, because SQL Server refuses to drop a column that an index still uses. The
    /// unique index is built only when there are no duplicates. Otherwise a plain index is left and
    /// the duplicate count is logged once in EsquemaHuerfanosReparados.
    /// </summary>
    internal const string SqlSerieAjustePoliza = @"
IF OBJECT_ID(N'dbo.Polizas','U') IS NOT NULL
   AND COL_LENGTH('dbo.Polizas','Fecha')        IS NOT NULL
   AND COL_LENGTH('dbo.Polizas','TipoPoliza')   IS NOT NULL
   AND COL_LENGTH('dbo.Polizas','NumeroPoliza') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Polizas','EnAjuste') IS NULL
        ALTER TABLE dbo.Polizas ADD EnAjuste BIT NOT NULL
            CONSTRAINT DF_Polizas_EnAjuste DEFAULT (0);

    IF COL_LENGTH('dbo.Polizas','IdPeriodo') IS NOT NULL
       AND OBJECT_ID(N'dbo.PeriodosContables','U') IS NOT NULL
       AND COL_LENGTH('dbo.PeriodosContables','IdPeriodo') IS NOT NULL
       AND COL_LENGTH('dbo.PeriodosContables','Mes') IS NOT NULL
        EXEC sp_executesql N'
UPDATE p SET EnAjuste = 1
  FROM dbo.Polizas p
  JOIN dbo.PeriodosContables pc ON pc.IdPeriodo = p.IdPeriodo
 WHERE pc.Mes >= 13 AND p.EnAjuste = 0;';

    DECLARE @defMes NVARCHAR(MAX) = (SELECT cc.definition FROM sys.computed_columns cc
                                      WHERE cc.object_id = OBJECT_ID(N'dbo.Polizas') AND cc.name = N'MesContable');
    IF @defMes IS NULL OR @defMes NOT LIKE N'%EnAjuste%'
    BEGIN
        IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_Polizas_Consecutivo' AND object_id = OBJECT_ID(N'dbo.Polizas'))
            DROP INDEX UX_Polizas_Consecutivo ON dbo.Polizas;
        IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Polizas_Consecutivo' AND object_id = OBJECT_ID(N'dbo.Polizas'))
            DROP INDEX IX_Polizas_Consecutivo ON dbo.Polizas;
        IF COL_LENGTH('dbo.Polizas','MesContable') IS NOT NULL
            ALTER TABLE dbo.Polizas DROP COLUMN MesContable;
        EXEC sp_executesql N'
ALTER TABLE dbo.Polizas
    ADD MesContable AS (YEAR(Fecha) * 100 + CASE WHEN EnAjuste = 1 THEN 13 ELSE MONTH(Fecha) END);';
    END

    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_Polizas_Consecutivo' AND object_id = OBJECT_ID(N'dbo.Polizas'))
        EXEC sp_executesql N'
DECLARE @dups INT = (
    SELECT COUNT(*) FROM (
        SELECT MesContable, TipoPoliza, NumeroPoliza
          FROM dbo.Polizas
         WHERE NumeroPoliza IS NOT NULL
         GROUP BY MesContable, TipoPoliza, NumeroPoliza
        HAVING COUNT(*) > 1) q);

IF @dups = 0
BEGIN
    IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N''IX_Polizas_Consecutivo'' AND object_id = OBJECT_ID(N''dbo.Polizas''))
        DROP INDEX IX_Polizas_Consecutivo ON dbo.Polizas;
    CREATE UNIQUE INDEX UX_Polizas_Consecutivo
        ON dbo.Polizas (MesContable, TipoPoliza, NumeroPoliza)
     WHERE NumeroPoliza IS NOT NULL;
END
ELSE
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N''IX_Polizas_Consecutivo'' AND object_id = OBJECT_ID(N''dbo.Polizas''))
        CREATE INDEX IX_Polizas_Consecutivo
            ON dbo.Polizas (MesContable, TipoPoliza, NumeroPoliza)
         WHERE NumeroPoliza IS NOT NULL;

    IF OBJECT_ID(N''dbo.EsquemaHuerfanosReparados'',''U'') IS NOT NULL
       AND NOT EXISTS (SELECT 1 FROM dbo.EsquemaHuerfanosReparados
                        WHERE Tabla = N''Polizas'' AND Columna = N''NumeroPoliza''
                          AND Padre = N''UX_Polizas_Consecutivo'' AND Filas = @dups AND Accion = N''INDICE OMITIDO'')
        INSERT INTO dbo.EsquemaHuerfanosReparados (Tabla, Columna, Padre, ValorHuerfano, Filas, Accion)
        VALUES (N''Polizas'', N''NumeroPoliza'', N''UX_Polizas_Consecutivo'', NULL, @dups, N''INDICE OMITIDO'');
END';
END";

    internal const string VersionTesoreria = "1.9.320.161";

    /// <summary>
    /// Deposit and balance-purchase folios are unique. Amounts must be positive. Cancellation is a
    /// flag, so the rows remain.
    /// </summary>
    internal const string SqlTesoreria = @"
IF OBJECT_ID(N'dbo.DepositosBanco', N'U') IS NULL AND OBJECT_ID(N'dbo.CuentasBancarias', N'U') IS NOT NULL
CREATE TABLE dbo.DepositosBanco (
    IdDeposito        INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DepositosBanco PRIMARY KEY,
    Folio             NVARCHAR(20)  NOT NULL,
    Fecha             DATE          NOT NULL,
    IdCuentaBancaria  INT           NOT NULL CONSTRAINT FK_DepositosBanco_CuentaBancaria REFERENCES dbo.CuentasBancarias (IdCuentaBancaria),
    Importe           DECIMAL(18,2) NOT NULL CONSTRAINT CK_DepositosBanco_Importe CHECK (Importe > 0),
    Referencia        NVARCHAR(60)  NULL,
    Observaciones     NVARCHAR(250) NULL,
    IdTienda          INT           NULL,
    IdCaja            INT           NULL,
    IdUsuario         INT           NULL,
    FechaRegistro     DATETIME      NOT NULL CONSTRAINT DF_DepositosBanco_FechaRegistro DEFAULT (dbo.fn_HoraLocal()),
    Cancelado         BIT           NOT NULL CONSTRAINT DF_DepositosBanco_Cancelado DEFAULT (0),
    FechaCancelacion  DATETIME      NULL,
    IdUsuarioCancela  INT           NULL,
    MotivoCancelacion NVARCHAR(250) NULL
);

IF OBJECT_ID(N'dbo.DepositosBanco', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.DepositosBanco') AND name = N'UX_DepositosBanco_Folio')
    EXEC sp_executesql N'CREATE UNIQUE INDEX UX_DepositosBanco_Folio ON dbo.DepositosBanco (Folio)';

IF OBJECT_ID(N'dbo.DepositosBanco', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.DepositosBanco') AND name = N'IX_DepositosBanco_Fecha')
    EXEC sp_executesql N'CREATE INDEX IX_DepositosBanco_Fecha ON dbo.DepositosBanco (Fecha, IdCuentaBancaria)';

IF OBJECT_ID(N'dbo.ComprasSaldoRecargas', N'U') IS NULL AND OBJECT_ID(N'dbo.CuentasBancarias', N'U') IS NOT NULL
CREATE TABLE dbo.ComprasSaldoRecargas (
    IdCompraSaldo     INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ComprasSaldoRecargas PRIMARY KEY,
    Folio             NVARCHAR(20)  NOT NULL,
    Fecha             DATE          NOT NULL,
    IdCuentaBancaria  INT           NULL CONSTRAINT FK_ComprasSaldoRecargas_CuentaBancaria REFERENCES dbo.CuentasBancarias (IdCuentaBancaria),
    Importe           DECIMAL(18,2) NOT NULL CONSTRAINT CK_ComprasSaldoRecargas_Importe CHECK (Importe > 0),
    Referencia        NVARCHAR(60)  NULL,
    Observaciones     NVARCHAR(250) NULL,
    IdTienda          INT           NULL,
    IdCaja            INT           NULL,
    IdUsuario         INT           NULL,
    FechaRegistro     DATETIME      NOT NULL CONSTRAINT DF_ComprasSaldoRecargas_FechaRegistro DEFAULT (dbo.fn_HoraLocal()),
    Cancelado         BIT           NOT NULL CONSTRAINT DF_ComprasSaldoRecargas_Cancelado DEFAULT (0),
    FechaCancelacion  DATETIME      NULL,
    IdUsuarioCancela  INT           NULL,
    MotivoCancelacion NVARCHAR(250) NULL
);

IF OBJECT_ID(N'dbo.ComprasSaldoRecargas', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ComprasSaldoRecargas') AND name = N'UX_ComprasSaldoRecargas_Folio')
    EXEC sp_executesql N'CREATE UNIQUE INDEX UX_ComprasSaldoRecargas_Folio ON dbo.ComprasSaldoRecargas (Folio)';

IF OBJECT_ID(N'dbo.ComprasSaldoRecargas', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ComprasSaldoRecargas') AND name = N'IX_ComprasSaldoRecargas_Fecha')
    EXEC sp_executesql N'CREATE INDEX IX_ComprasSaldoRecargas_Fecha ON dbo.ComprasSaldoRecargas (Fecha)';";

    internal const string VersionTicketEnGlobal = "1.9.320.210";
    internal const string VersionTimbradoNominaPendiente = "1.9.320.177";

    internal const string DdlTimbradoNominaPendiente = @"
IF OBJECT_ID(N'dbo.NominaRecibos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.NominaRecibos', 'XmlPendientePac') IS NULL
    ALTER TABLE dbo.NominaRecibos ADD XmlPendientePac NVARCHAR(MAX) NULL;";

    internal const string VersionTraspasosCaja = "1.9.320.197";
    internal const string VersionTraspasosCajaLlaves = "1.9.320.198";

    /// <summary>
    /// Business rules are held by the table itself. The origin and destination boxes must differ.
    /// Pendiente has no resolution date and every other status has one. Rechazado and Cancelado
    /// need a non-blank reason. IdOperacion is unique, so a resent operation cannot be stored
    /// twice. The filtered indexes cover only pending transfers.
    /// </summary>
    internal const string SqlTraspasosCaja = @"
IF OBJECT_ID(N'dbo.TraspasosCaja', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.TraspasosCaja (
        IdTraspasoCaja      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_TraspasosCaja PRIMARY KEY,
        Folio               NVARCHAR(20)     NOT NULL,
        IdOperacion         UNIQUEIDENTIFIER NOT NULL,
        IdCajaOrigen        INT              NOT NULL,
        IdTiendaOrigen      INT              NOT NULL,
        IdTurnoOrigen       INT              NOT NULL,
        IdCajaDestino       INT              NOT NULL,
        IdTiendaDestino     INT              NOT NULL,
        IdTurnoDestino      INT              NULL,
        IdFormaPago         INT              NOT NULL,
        Monto               DECIMAL(18,2)    NOT NULL CONSTRAINT CK_TraspasosCaja_Monto CHECK (Monto > 0),
        Estatus             NVARCHAR(12)     NOT NULL CONSTRAINT DF_TraspasosCaja_Estatus DEFAULT (N'Pendiente')
                            CONSTRAINT CK_TraspasosCaja_Estatus CHECK (Estatus IN (N'Pendiente', N'Aceptado', N'Rechazado', N'Cancelado')),
        Motivo              NVARCHAR(300)    NULL,
        MotivoResolucion    NVARCHAR(300)    NULL,
        IdUsuarioEnvia      INT              NOT NULL,
        IdUsuarioResuelve   INT              NULL,
        FechaEnvio          DATETIME         NOT NULL,
        FechaRegistro       DATETIME         NOT NULL CONSTRAINT DF_TraspasosCaja_FechaRegistro DEFAULT (dbo.fn_HoraLocal()),
        FechaResolucion     DATETIME         NULL,
        Canal               NVARCHAR(10)     NOT NULL CONSTRAINT CK_TraspasosCaja_Canal CHECK (Canal IN (N'Escritorio', N'Ruta')),
        Dispositivo         NVARCHAR(100)    NOT NULL,
        EnviadoSinConexion  BIT              NOT NULL CONSTRAINT DF_TraspasosCaja_SinConexion DEFAULT (0),
        IdMovimientoRetiro  INT              NULL,
        IdMovimientoIngreso INT              NULL,
        CONSTRAINT CK_TraspasosCaja_Cajas CHECK (IdCajaOrigen <> IdCajaDestino),
        CONSTRAINT CK_TraspasosCaja_Resolucion CHECK ((Estatus = N'Pendiente' AND FechaResolucion IS NULL)
                                                   OR (Estatus <> N'Pendiente' AND FechaResolucion IS NOT NULL)),
        CONSTRAINT CK_TraspasosCaja_MotivoResolucion CHECK (Estatus NOT IN (N'Rechazado', N'Cancelado')
                                                         OR LEN(LTRIM(RTRIM(ISNULL(MotivoResolucion, N'')))) > 0),
        CONSTRAINT UX_TraspasosCaja_Folio UNIQUE (Folio),
        CONSTRAINT UX_TraspasosCaja_IdOperacion UNIQUE (IdOperacion)
    );
    CREATE INDEX IX_TraspasosCaja_PendientesDestino ON dbo.TraspasosCaja (IdCajaDestino)
        INCLUDE (Monto, IdFormaPago, FechaRegistro) WHERE Estatus = N'Pendiente';
    CREATE INDEX IX_TraspasosCaja_ApartadosTurno ON dbo.TraspasosCaja (IdTurnoOrigen, IdFormaPago)
        INCLUDE (Monto) WHERE Estatus = N'Pendiente';
    CREATE INDEX IX_TraspasosCaja_TurnoOrigen ON dbo.TraspasosCaja (IdTurnoOrigen);
    CREATE INDEX IX_TraspasosCaja_TurnoDestino ON dbo.TraspasosCaja (IdTurnoDestino) WHERE IdTurnoDestino IS NOT NULL;
    CREATE INDEX IX_TraspasosCaja_FechaRegistro ON dbo.TraspasosCaja (FechaRegistro);
END;

IF OBJECT_ID(N'dbo.FormasPago', N'U') IS NOT NULL AND COL_LENGTH('dbo.FormasPago', 'PermiteRetiroTraspaso') IS NULL
BEGIN
    ALTER TABLE dbo.FormasPago ADD PermiteRetiroTraspaso BIT NOT NULL
        CONSTRAINT DF_FormasPago_PermiteRetiroTraspaso DEFAULT (0);
    IF COL_LENGTH('dbo.FormasPago', 'EsEfectivo') IS NOT NULL
        EXEC sp_executesql N'UPDATE dbo.FormasPago SET PermiteRetiroTraspaso = 1 WHERE ISNULL(EsEfectivo, 0) = 1;';
END;

IF OBJECT_ID(N'dbo.FormasPago', N'U') IS NOT NULL AND COL_LENGTH('dbo.FormasPago', 'PermiteIngresoTraspaso') IS NULL
BEGIN
    ALTER TABLE dbo.FormasPago ADD PermiteIngresoTraspaso BIT NOT NULL
        CONSTRAINT DF_FormasPago_PermiteIngresoTraspaso DEFAULT (0);
    IF COL_LENGTH('dbo.FormasPago', 'EsEfectivo') IS NOT NULL
        EXEC sp_executesql N'UPDATE dbo.FormasPago SET PermiteIngresoTraspaso = 1 WHERE ISNULL(EsEfectivo, 0) = 1;';
END;";

    /// <summary>
    /// Each foreign key is added only under four conditions. The parent must have an enabled,
    /// unfiltered, single-column primary or unique index on the key. The column types must match.
    /// No TraspasosCaja row may point to a missing parent. The key must not exist already. A parent
    /// table that is absent or different in this database is simply skipped, with no error.
    /// </summary>
    internal const string SqlTraspasosCajaLlaves = @"
DECLARE @fks TABLE (Nombre SYSNAME, Columna SYSNAME, Tabla SYSNAME, Llave SYSNAME);
INSERT INTO @fks VALUES
    (N'FK_TraspasosCaja_CajaOrigen',   N'IdCajaOrigen',        N'Cajas',            N'IdCaja'),
    (N'FK_TraspasosCaja_CajaDestino',  N'IdCajaDestino',       N'Cajas',            N'IdCaja'),
    (N'FK_TraspasosCaja_TurnoOrigen',  N'IdTurnoOrigen',       N'CorteCaja',        N'IdCorteCaja'),
    (N'FK_TraspasosCaja_TurnoDestino', N'IdTurnoDestino',      N'CorteCaja',        N'IdCorteCaja'),
    (N'FK_TraspasosCaja_FormasPago',   N'IdFormaPago',         N'FormasPago',       N'IdFormaPago'),
    (N'FK_TraspasosCaja_MovRetiro',    N'IdMovimientoRetiro',  N'movimientos_caja', N'id'),
    (N'FK_TraspasosCaja_MovIngreso',   N'IdMovimientoIngreso', N'movimientos_caja', N'id');
DECLARE @fk SYSNAME, @col SYSNAME, @tab SYSNAME, @llave SYSNAME, @sql NVARCHAR(MAX);
DECLARE cfk CURSOR LOCAL FAST_FORWARD FOR SELECT Nombre, Columna, Tabla, Llave FROM @fks;
OPEN cfk;
FETCH NEXT FROM cfk INTO @fk, @col, @tab, @llave;
WHILE @@FETCH_STATUS = 0
BEGIN
    IF OBJECT_ID(N'dbo.TraspasosCaja', N'U') IS NOT NULL
       AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = @fk)
       AND EXISTS (SELECT 1 FROM sys.indexes i
                    JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
                   WHERE i.object_id = OBJECT_ID(N'dbo.' + @tab) AND (i.is_primary_key = 1 OR i.is_unique = 1)
                     AND i.has_filter = 0 AND i.is_disabled = 0
                     AND COL_NAME(ic.object_id, ic.column_id) = @llave
                     AND (SELECT COUNT(*) FROM sys.index_columns x WHERE x.object_id = i.object_id AND x.index_id = i.index_id) = 1)
       AND EXISTS (SELECT 1 FROM sys.columns a
                    JOIN sys.columns b ON b.object_id = OBJECT_ID(N'dbo.' + @tab) AND b.name = @llave
                   WHERE a.object_id = OBJECT_ID(N'dbo.TraspasosCaja') AND a.name = @col
                     AND a.user_type_id = b.user_type_id)
    BEGIN
        SET @sql = N'IF NOT EXISTS (SELECT 1 FROM dbo.TraspasosCaja t WHERE t.' + QUOTENAME(@col) + N' IS NOT NULL'
                 + N' AND NOT EXISTS (SELECT 1 FROM dbo.' + QUOTENAME(@tab) + N' p WHERE p.' + QUOTENAME(@llave) + N' = t.' + QUOTENAME(@col) + N'))'
                 + N' ALTER TABLE dbo.TraspasosCaja WITH CHECK ADD CONSTRAINT ' + QUOTENAME(@fk)
                 + N' FOREIGN KEY (' + QUOTENAME(@col) + N') REFERENCES dbo.' + QUOTENAME(@tab) + N' (' + QUOTENAME(@llave) + N');';
        EXEC sp_executesql @sql;
    END;
    FETCH NEXT FROM cfk INTO @fk, @col, @tab, @llave;
END;
CLOSE cfk;
DEALLOCATE cfk;

IF OBJECT_ID(N'dbo.TraspasosCaja', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.CK_TraspasosCaja_Resolucion', N'C') IS NULL
    EXEC sp_executesql N'IF NOT EXISTS (SELECT 1 FROM dbo.TraspasosCaja
                                         WHERE NOT ((Estatus = N''Pendiente'' AND FechaResolucion IS NULL)
                                                 OR (Estatus <> N''Pendiente'' AND FechaResolucion IS NOT NULL)))
        ALTER TABLE dbo.TraspasosCaja WITH CHECK ADD CONSTRAINT CK_TraspasosCaja_Resolucion
            CHECK ((Estatus = N''Pendiente'' AND FechaResolucion IS NULL) OR (Estatus <> N''Pendiente'' AND FechaResolucion IS NOT NULL));';

IF OBJECT_ID(N'dbo.TraspasosCaja', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.CK_TraspasosCaja_MotivoResolucion', N'C') IS NULL
    EXEC sp_executesql N'IF NOT EXISTS (SELECT 1 FROM dbo.TraspasosCaja
                                         WHERE Estatus IN (N''Rechazado'', N''Cancelado'')
                                           AND LEN(LTRIM(RTRIM(ISNULL(MotivoResolucion, N'''')))) = 0)
        ALTER TABLE dbo.TraspasosCaja WITH CHECK ADD CONSTRAINT CK_TraspasosCaja_MotivoResolucion
            CHECK (Estatus NOT IN (N''Rechazado'', N''Cancelado'') OR LEN(LTRIM(RTRIM(ISNULL(MotivoResolucion, N'''')))) > 0);';";

    internal const string VersionTraspasosCajaMenu = "1.9.320.201";
    internal const string VersionVentasEnProcesoHeredadas = "1.9.320.211";
    internal const string VersionVentasEnProcesoVarias = "1.9.320.230";
    internal const string VersionVistasPrecioNetoCascada = "1.9.320.144";
    internal const string VersionVistasPrecioNetoRedondeo = "1.9.320.200";
}
