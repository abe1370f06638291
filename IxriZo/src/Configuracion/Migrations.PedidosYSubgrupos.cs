using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion;

internal static partial class Migrations
{
    /// <summary>
    /// v1.4.14 — Pedidos a domicilio con repartidor: columnas de entrega en el pedido,
    /// catálogo de estatus, motivos de no-entrega, asignación al repartidor, bitácora de
    /// estatus, bandera de repartidor en el usuario y las entradas del menú con su permiso.
    ///
    /// Es seguro re-correrla: cada bloque pregunta antes de hacer nada.
    /// </summary>
    internal static void V414_PedidosConRepartidor(SqlConnection c, SqlTransaction tx)
    {
        // Si la tabla no existe no hay nada que reparar.
        if (!TablaExisteMig(c, tx, "Pedidos")) return;
        // Vendida is NOT NULL with a default of 0, so existing orders are filled with 0 when the
        // column is added. The other columns are nullable and stay NULL on existing rows.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Pedidos','Vendida') IS NULL
    ALTER TABLE dbo.Pedidos ADD Vendida BIT NOT NULL CONSTRAINT DF_Pedidos_Vendida DEFAULT(0);
IF COL_LENGTH('dbo.Pedidos','IdVendedor') IS NULL
    ALTER TABLE dbo.Pedidos ADD IdVendedor INT NULL;
IF COL_LENGTH('dbo.Pedidos','IdCaja') IS NULL
    ALTER TABLE dbo.Pedidos ADD IdCaja INT NULL;
IF COL_LENGTH('dbo.Pedidos','DescuentoGeneralPct') IS NULL
    ALTER TABLE dbo.Pedidos ADD DescuentoGeneralPct DECIMAL(7,4) NULL;
IF COL_LENGTH('dbo.Pedidos','DescuentoGeneralPctOtorgado') IS NULL
    ALTER TABLE dbo.Pedidos ADD DescuentoGeneralPctOtorgado DECIMAL(7,4) NULL;");

        // Documento del que sale el pedido.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Pedidos','DocumentoOrigenId') IS NULL
    ALTER TABLE dbo.Pedidos ADD DocumentoOrigenId INT NULL;
IF COL_LENGTH('dbo.Pedidos','TipoDocumentoOrigen') IS NULL
    ALTER TABLE dbo.Pedidos ADD TipoDocumentoOrigen NVARCHAR(30) NULL;");

        // Datos de entrega del pedido domiciliario.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Pedidos','EntregaContacto') IS NULL
    ALTER TABLE dbo.Pedidos ADD EntregaContacto NVARCHAR(150) NULL;
IF COL_LENGTH('dbo.Pedidos','EntregaTelefono') IS NULL
    ALTER TABLE dbo.Pedidos ADD EntregaTelefono NVARCHAR(30) NULL;
IF COL_LENGTH('dbo.Pedidos','EntregaDireccion') IS NULL
    ALTER TABLE dbo.Pedidos ADD EntregaDireccion NVARCHAR(400) NULL;
IF COL_LENGTH('dbo.Pedidos','EntregaReferencia') IS NULL
    ALTER TABLE dbo.Pedidos ADD EntregaReferencia NVARCHAR(200) NULL;
IF COL_LENGTH('dbo.Pedidos','FechaEntregaPrometida') IS NULL
    ALTER TABLE dbo.Pedidos ADD FechaEntregaPrometida DATETIME NULL;
IF COL_LENGTH('dbo.Pedidos','IdEstatusPedido') IS NULL
    ALTER TABLE dbo.Pedidos ADD IdEstatusPedido INT NULL;");

        // La partida lleva descuento propio y la cantidad que SE ENTREGÓ.
        // Se revisan los tres nombres con los que puede existir la tabla de partidas.
        //
        // CantidadEntregada NO tiene default: NULL es "todavía no se entrega", que no es lo
        // mismo que "se entregaron cero" — y un default de 0 habría dado por rechazado todo
        // el pedido en el instante en que se capturaba.
        //
        // DescuentoPropio es nullable A PROPÓSITO y sin DEFAULT: 0 es un descuento real
        // (descuento cero), distinto de no tener descuento propio.
        foreach (string t in new[]{"DetailPedidos","DetallePedidos","PedidosDetalle"})
            Exec(c, tx, $@"
IF OBJECT_ID('dbo.{t}','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.{t}','DescuentoPropio') IS NULL
        ALTER TABLE dbo.{t} ADD DescuentoPropio DECIMAL(18,2) NULL;
    -- NULL = todavía no se entrega. Distinto de 0, que es 'fui y no se llevó ninguna':
    -- tratar el NULL como cero daría por rechazado todo pedido recién capturado.
    IF COL_LENGTH('dbo.{t}','CantidadEntregada') IS NULL
        ALTER TABLE dbo.{t} ADD CantidadEntregada DECIMAL(18,4) NULL;
END");

        // Catálogo de estatus. El Id se FIJA porque el seguimiento del POS y el de la
        // app tienen que leer lo mismo aunque el nombre se traduzca o se renombre.
        // Las banderas de abajo mandan más que el nombre.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.EstatusPedido','U') IS NULL
    CREATE TABLE dbo.EstatusPedido(
        IdEstatusPedido INT           NOT NULL CONSTRAINT PK_EstatusPedido PRIMARY KEY,
        Nombre          NVARCHAR(40)  NOT NULL,
        Orden           INT           NOT NULL CONSTRAINT DF_EstatusPedido_Orden   DEFAULT(0),
        -- El pedido ya no se mueve: ni se reasigna ni se vuelve a cobrar.
        EsFinal         BIT           NOT NULL CONSTRAINT DF_EstatusPedido_Final   DEFAULT(0),
        -- Cuenta como entregado en el reporte de productividad.
        EsEntregado     BIT           NOT NULL CONSTRAINT DF_EstatusPedido_Entr    DEFAULT(0),
        -- El cliente no lo recibió. NO implica final: vuelve a la bolsa para reasignarse.
        EsRechazado     BIT           NOT NULL CONSTRAINT DF_EstatusPedido_Rech    DEFAULT(0),
        -- Se entregó una parte. Va con EsEntregado: entregar 8 de 10 es una entrega.
        EsParcial       BIT           NOT NULL CONSTRAINT DF_EstatusPedido_Parc    DEFAULT(0),
        -- El repartidor puede llevarlo a este estatus desde la app (los demás son del POS).
        DesdeRuta       BIT           NOT NULL CONSTRAINT DF_EstatusPedido_Ruta    DEFAULT(0),
        Activo          BIT           NOT NULL CONSTRAINT DF_EstatusPedido_Activo  DEFAULT(1));");

        // Seeded only when the table is empty, so rerunning never adds a missing status or
        // overwrites an edited one. The Ids are written explicitly because other code reads them
        // as fixed values. For example, 1 is the default for existing orders below and 2 is the
        // default in PedidoRepartidor. Behaviour comes from the flags, not from Nombre. Partial
        // delivery (5) is both EsFinal and EsEntregado. Rechazado and No entregado (6, 7) are not
        // final.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.EstatusPedido)
    INSERT INTO dbo.EstatusPedido
        (IdEstatusPedido, Nombre, Orden, EsFinal, EsEntregado, EsRechazado, EsParcial, DesdeRuta, Activo)
    VALUES
        (1, N'Pendiente',         10, 0, 0, 0, 0, 0, 1),
        (2, N'Asignado',          20, 0, 0, 0, 0, 0, 1),
        (3, N'En camino',         30, 0, 0, 0, 0, 1, 1),
        (4, N'Entregado',         40, 1, 1, 0, 0, 1, 1),
        (5, N'Entregado parcial', 50, 1, 1, 0, 1, 1, 1),
        (6, N'Rechazado',         60, 0, 0, 1, 0, 1, 1),
        (7, N'No entregado',      70, 0, 0, 1, 0, 1, 1),
        (8, N'Cancelado',         80, 1, 0, 0, 0, 0, 1);");

        // This must run after the seed above so that status 1 exists. It puts every order that has
        // no status yet into Pendiente. Orders that already have a status are left alone, so
        // rerunning is harmless.
        Exec(c, tx, @"
UPDATE dbo.Pedidos SET IdEstatusPedido = 1 WHERE IdEstatusPedido IS NULL;");

        // Motivos de no-entrega para que el reporte pueda decir POR QUÉ se fallaron.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.MotivosNoEntrega','U') IS NULL
    CREATE TABLE dbo.MotivosNoEntrega(
        IdMotivoNoEntrega INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_MotivosNoEntrega PRIMARY KEY,
        Nombre            NVARCHAR(80) NOT NULL,
        Orden             INT          NOT NULL CONSTRAINT DF_MotivosNoEntrega_Orden  DEFAULT(0),
        Activo            BIT          NOT NULL CONSTRAINT DF_MotivosNoEntrega_Activo DEFAULT(1));");

        // This is seeded only when the table is empty. Unlike EstatusPedido, these Ids come from
        // IDENTITY, so code should select motives by row rather than by a fixed number. Orden
        // leaves gaps of 10 so new motives can be inserted between existing ones.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.MotivosNoEntrega)
    INSERT INTO dbo.MotivosNoEntrega (Nombre, Orden) VALUES
        (N'Cliente ausente',              10),
        (N'Cliente rechazó la mercancía', 20),
        (N'Domicilio incorrecto',         30),
        (N'Cliente sin dinero',           40),
        (N'Llegué fuera de horario',      50),
        (N'Mercancía dañada',             60),
        (N'No se pudo localizar',         70),
        (N'Otro',                         80);");

        // Asignación. Vigente = Activo: al reasignar NO se borra la anterior (se desactiva),
        // para no perder quién lo traía si el segundo intento falla.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.PedidoRepartidor','U') IS NULL
    CREATE TABLE dbo.PedidoRepartidor(
        IdPedidoRepartidor INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PedidoRepartidor PRIMARY KEY,
        IdPedido           INT      NOT NULL,
        -- El repartidor es un USUARIO del sistema (Usuarios.EsRepartidor), no un catálogo aparte:
        -- tiene que poder iniciar sesión en la app, cobrar con su caja y salir en su corte. Un
        -- catálogo suelto —como RepartidoresRest del restaurante— no puede hacer nada de eso.
        IdUsuario          INT      NOT NULL,
        IdEstatusPedido    INT      NOT NULL CONSTRAINT DF_PedidoRepartidor_Est DEFAULT(2),
        FechaAsignacion    DATETIME NOT NULL CONSTRAINT DF_PedidoRepartidor_FAsig DEFAULT(GETDATE()),
        -- Quién lo asignó, que no es quién lo lleva.
        IdUsuarioAsigna    INT      NULL,
        -- Cuándo salió y cuándo cerró: de la resta sale el tiempo de entrega del reporte.
        FechaSalida        DATETIME NULL,
        FechaCierre        DATETIME NULL,
        IdMotivoNoEntrega  INT      NULL,
        -- La venta que resultó al cobrar. Es el puente que permite sumar CUÁNTO cobró cada
        -- repartidor sin volver a adivinarlo desde el folio.
        IdVenta            INT      NULL,
        Nota               NVARCHAR(300) NULL,
        -- La asignación VIGENTE. Reasignar desactiva la anterior en vez de pisarla, para no
        -- borrar quién traía el pedido cuando falló el intento previo.
        Activo             BIT      NOT NULL CONSTRAINT DF_PedidoRepartidor_Activo DEFAULT(1));");

        // This filtered unique index allows at most one row with Activo = 1 per order. Any number
        // of inactive rows may remain as history. A reassignment must therefore deactivate the
        // current row before inserting the new one, or the insert fails on this index.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.PedidoRepartidor','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='UX_PedidoRepartidor_vigente' AND object_id=OBJECT_ID('dbo.PedidoRepartidor'))
    CREATE UNIQUE INDEX UX_PedidoRepartidor_vigente
        ON dbo.PedidoRepartidor(IdPedido) WHERE Activo = 1;");

        // This index serves the per-courier list with the newest assignment first. The included
        // columns let that list be read without going back to the table.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.PedidoRepartidor','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_PedidoRepartidor_usuario' AND object_id=OBJECT_ID('dbo.PedidoRepartidor'))
    CREATE INDEX IX_PedidoRepartidor_usuario
        ON dbo.PedidoRepartidor(IdUsuario, FechaAsignacion DESC) INCLUDE (IdPedido, IdEstatusPedido, FechaCierre);");
        Exec(c, tx, @"
IF OBJECT_ID('dbo.PedidoRepartidor','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_PedidoRepartidor_pedido' AND object_id=OBJECT_ID('dbo.PedidoRepartidor'))
    CREATE INDEX IX_PedidoRepartidor_pedido ON dbo.PedidoRepartidor(IdPedido);");

        // Bitácora de estatus: parte del pedido, no del repartidor.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.PedidoEstatusHist','U') IS NULL
    CREATE TABLE dbo.PedidoEstatusHist(
        Id                INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PedidoEstatusHist PRIMARY KEY,
        IdPedido          INT      NOT NULL,
        IdEstatusPedido   INT      NOT NULL,
        Fecha             DATETIME NOT NULL CONSTRAINT DF_PedidoEstatusHist_Fecha DEFAULT(GETDATE()),
        IdUsuario         INT      NULL,
        IdMotivoNoEntrega INT      NULL,
        Nota              NVARCHAR(300) NULL);");

        // This index keeps each order's history in date order for reading the status timeline.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.PedidoEstatusHist','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_PedidoEstatusHist_pedido' AND object_id=OBJECT_ID('dbo.PedidoEstatusHist'))
    CREATE INDEX IX_PedidoEstatusHist_pedido ON dbo.PedidoEstatusHist(IdPedido, Fecha);");

        // Pedidos: bandeja y reporte por estatus y fecha.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Pedidos','IdEstatusPedido') IS NOT NULL
   AND COL_LENGTH('dbo.Pedidos','Fecha')       IS NOT NULL
   AND COL_LENGTH('dbo.Pedidos','Folio')       IS NOT NULL
   AND COL_LENGTH('dbo.Pedidos','IdCliente')   IS NOT NULL
   AND COL_LENGTH('dbo.Pedidos','Total')       IS NOT NULL
   AND COL_LENGTH('dbo.Pedidos','Vendida')     IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_Pedidos_estatus_fecha' AND object_id=OBJECT_ID('dbo.Pedidos'))
    EXEC('CREATE INDEX IX_Pedidos_estatus_fecha ON dbo.Pedidos(IdEstatusPedido, Fecha DESC) INCLUDE (Folio, IdCliente, Total, Vendida)');");
        // Bandera de repartidor en el usuario.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Usuarios','EsRepartidor') IS NULL
    ALTER TABLE dbo.Usuarios ADD EsRepartidor BIT NOT NULL CONSTRAINT DF_Usuarios_EsRepartidor DEFAULT(0);");

        // Se marcan como repartidores los usuarios que ya tienen un rol de repartidor.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Usuarios','EsRepartidor') IS NOT NULL
   AND OBJECT_ID('dbo.UsuariosRoles','U') IS NOT NULL AND OBJECT_ID('dbo.Roles','U') IS NOT NULL
    UPDATE u SET u.EsRepartidor = 1
      FROM dbo.Usuarios u
     WHERE u.EsRepartidor = 0
       AND EXISTS (SELECT 1 FROM dbo.UsuariosRoles ur
                    JOIN dbo.Roles r ON r.IdRol = ur.IdRol
                   WHERE ur.IdUsuario = u.IdUsuario
                     AND (r.Nombre LIKE N'%Repartidor%' OR r.Nombre LIKE N'%Reparto%'));");

        // Vista y ficha sembradas con permiso explícito.
        SembrarPermisoAnclado(c, tx,
            clave:     "FUNC_PEDIDO_ADMINISTRAR",
            origen:    "FUNC_VENTA_PEDIDO",
            modulo:    "Ventas");
        SembrarPermisoAnclado(c, tx,
            clave:     "FUNC_RPT_REPARTOS",
            origen:    "FUNC_RPT_VENTAS",
            modulo:    "Reportes");

        // Existence is checked by modulo plus nombre_item. If the item is renamed, a rerun inserts
        // a second entry. orden_item 140 places it among the Ventas entries. Only the columns
        // listed here are written. subgrupo and permiso are filled by later steps.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                   WHERE modulo = N'Ventas' AND nombre_item = N'Pedidos a domicilio')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Ventas',N'Pedidos a domicilio',N'vw_pedidos_domicilio',N'Pedidos',N'CONSULTA',1,2,140,
            N'FrmPedidosDomicilio',NULL);");

        // This uses the same existence check by name as the entry above. orden_item 340 places
        // this report after the sales-by-customer entry (310) inserted in V418.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                   WHERE modulo = N'Ventas' AND nombre_item = N'Repartos por repartidor')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Ventas',N'Repartos por repartidor',N'vw_repartos_repartidor',N'PedidoRepartidor',N'CONSULTA',1,2,340,
            N'FrmReporteRepartos',NULL);");

        // Backfill de la columna `permiso` si existe y se quedó vacía.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
BEGIN
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_PEDIDO_ADMINISTRAR'
     WHERE modulo = N'Ventas' AND nombre_item = N'Pedidos a domicilio'
       AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'');
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_RPT_REPARTOS'
     WHERE modulo = N'Ventas' AND nombre_item = N'Repartos por repartidor'
       AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'');
END");
    }

    /// <summary>
    /// v1.4.16 — Completa el esquema de Pedidos en instalaciones preexistentes o parciales.
    ///
    /// Añade a `Pedidos` y a su tabla de partidas las columnas de totales `Descuento` /
    /// `Subtotal` / `IVA` cuando faltan, y crea el índice `IX_Pedidos_estatus_fecha` si ya
    /// están todas sus columnas. Todo es `ADD COLUMN ... NOT NULL CONSTRAINT DF DEFAULT(0)`,
    /// aditivo: los pedidos viejos quedan en 0/0/0.
    /// </summary>
    internal static void V416_CompletarEsquemaPedidosLegado(SqlConnection c, SqlTransaction tx)
    {
        // Without Pedidos there is nothing to complete, and the detail tables are then not touched
        // either.
        if (!TablaExisteMig(c, tx, "Pedidos")) return;

        // NOT NULL with a default of 0 fills existing orders with 0, so old orders read Descuento
        // 0 instead of NULL.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Pedidos','Descuento') IS NULL
    ALTER TABLE dbo.Pedidos ADD Descuento DECIMAL(18,2) NOT NULL
        CONSTRAINT DF_Pedidos_Descuento DEFAULT(0);");

        Exec(c, tx, @"
IF COL_LENGTH('dbo.Pedidos','Subtotal') IS NULL
    ALTER TABLE dbo.Pedidos ADD Subtotal DECIMAL(18,2) NOT NULL
        CONSTRAINT DF_Pedidos_Subtotal DEFAULT(0);
IF COL_LENGTH('dbo.Pedidos','IVA') IS NULL
    ALTER TABLE dbo.Pedidos ADD IVA DECIMAL(18,2) NOT NULL
        CONSTRAINT DF_Pedidos_IVA DEFAULT(0);");

        // Los mismos totales en la partida, con cualquiera de sus tres nombres.
        foreach (string t in new[]{"DetailPedidos","DetallePedidos","PedidosDetalle"})
            Exec(c, tx, $@"
IF OBJECT_ID('dbo.{t}','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.{t}','Descuento') IS NULL
        ALTER TABLE dbo.{t} ADD Descuento DECIMAL(18,2) NOT NULL CONSTRAINT DF_{t}_Descuento DEFAULT(0);
    IF COL_LENGTH('dbo.{t}','Subtotal') IS NULL
        ALTER TABLE dbo.{t} ADD Subtotal DECIMAL(18,2) NOT NULL CONSTRAINT DF_{t}_Subtotal DEFAULT(0);
    IF COL_LENGTH('dbo.{t}','IVA') IS NULL
        ALTER TABLE dbo.{t} ADD IVA DECIMAL(18,2) NOT NULL CONSTRAINT DF_{t}_IVA DEFAULT(0);
END");

        // This is the same index as in V414, under the same name, so whichever step runs first
        // creates it and the other skips it. The CREATE goes through EXEC so that it is compiled
        // only after the column checks pass. Written inline, the batch would be compiled against
        // columns that may not exist. On installations where one of the six columns is still
        // missing, the index is simply not created.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Pedidos','IdEstatusPedido') IS NOT NULL
   AND COL_LENGTH('dbo.Pedidos','Fecha')       IS NOT NULL
   AND COL_LENGTH('dbo.Pedidos','Folio')       IS NOT NULL
   AND COL_LENGTH('dbo.Pedidos','IdCliente')   IS NOT NULL
   AND COL_LENGTH('dbo.Pedidos','Total')       IS NOT NULL
   AND COL_LENGTH('dbo.Pedidos','Vendida')     IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_Pedidos_estatus_fecha' AND object_id=OBJECT_ID('dbo.Pedidos'))
    EXEC('CREATE INDEX IX_Pedidos_estatus_fecha ON dbo.Pedidos(IdEstatusPedido, Fecha DESC) INCLUDE (Folio, IdCliente, Total, Vendida)');");
    }

    /// <summary>
    /// v1.4.15 — Retira el apartado de cajeros del menú y, si ya nadie la usa, su vista.
    /// </summary>
    internal static void V415_RetirarApartadoCajeros(SqlConnection c, SqlTransaction tx)
    {
        // The entry is deactivated rather than deleted. It is matched either by view or by form,
        // so it is caught even if one of the two was changed.
        if (TablaExisteMig(c, tx, "VistasPersonalizadas"))
            Exec(c, tx, @"
UPDATE dbo.VistasPersonalizadas
   SET activo = 0
 WHERE activo = 1
   AND (nombre_vista = N'vw_cajeros' OR formulario_consulta = N'FrmConsultaCajeros');");

        // The view is dropped only when no active menu entry still names it. After the update
        // above, that is normally the case.
        if (TablaExisteMig(c, tx, "VistasPersonalizadas"))
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.vw_cajeros', N'V') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                    WHERE activo = 1 AND nombre_vista = N'vw_cajeros')
    DROP VIEW dbo.vw_cajeros;");
    }

    /// <summary>
    /// v1.4.17 — Acomoda en subgrupos las entradas del módulo Ventas del menú.
    /// Solo toca las entradas sin subgrupo.
    /// </summary>
    internal static void V417_SubgruposDelAcordeon(SqlConnection c, SqlTransaction tx)
    {
        // The rest of this step writes only to VistasPersonalizadas, so it stops here when that
        // table does not exist.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        // The column is nullable, and NULL means "no subgroup yet". The update loop below only
        // fills rows where it is still NULL.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NULL
    ALTER TABLE dbo.VistasPersonalizadas ADD subgrupo NVARCHAR(120) NULL;");

        // Si existe creada_por, las vistas creadas por un usuario no se tocan.
        string filtroSistema = EscalarBool(c, tx,
            "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','creada_por') IS NULL THEN 0 ELSE 1 END;")
            ? " AND v.creada_por IS NULL"
            : string.Empty;

        // Entries are matched by formulario_consulta, not by nombre_item, so renaming a menu item
        // does not stop the assignment. Renaming its form does.
        var asignaciones = new (string Subgrupo, string Formulario)[]
        {
            ("Notas de venta", "FrmConsultaNotasVenta"),
            ("Notas de venta", "FrmReporteVentas"),
            ("Notas de venta", "FrmReporteVentasArticulo"),
            ("Notas de venta", "FrmVentasDevoluciones"),
            ("Notas de venta", "FrmVentasArticuloLibre"),
            ("Notas de venta", "FrmReporteCancelaciones"),
            ("Facturas",       "FrmConsultaFacturas"),
            ("Facturas",       "FrmNotasNoFacturadas"),
            ("Facturas",       "FrmReporteFacturado"),
            ("Facturas",       "FrmReporteImpuestos"),
            ("Facturas",       "FrmGenerarCartaPorte"),
            ("Facturas",       "FrmConsultaCartaPorte"),
            ("Cotizaciones",   "FrmConsultaCotizaciones"),
            ("Pedidos",        "FrmConsultaPedidos"),
            ("Pedidos",        "FrmPedidosDomicilio"),
            ("Pedidos",        "FrmReporteRepartos"),
        };

        foreach (var (subgrupo, formulario) in asignaciones)
        {
            // The collation makes the comparison ignore case and accents on both sides. The LIKE
            // N'%.' + @f branch also matches a form name stored with a namespace prefix. For
            // example, 'X.Y.FrmConsultaPedidos' matches @f = 'FrmConsultaPedidos'. The branch
            // never matches a name that only ends in the same letters without the dot. The
            // "subgrupo IS NULL" condition keeps any subgroup already set, so rerunning does not
            // move entries an administrator has regrouped. filtroSistema is one of two fixed
            // strings, never user input.
            using var cmd = new SqlCommand(@"
UPDATE v
   SET subgrupo = @s
  FROM dbo.VistasPersonalizadas v
 WHERE v.modulo COLLATE Latin1_General_CI_AI = N'Ventas' COLLATE Latin1_General_CI_AI
   AND v.subgrupo IS NULL
   AND (v.formulario_consulta COLLATE Latin1_General_CI_AI = @f COLLATE Latin1_General_CI_AI
     OR v.formulario_consulta COLLATE Latin1_General_CI_AI LIKE N'%.' + @f COLLATE Latin1_General_CI_AI)
" + filtroSistema + ";", c, tx);
            // The subgroup is passed as a parameter, and so is the form name on the next line, so
            // neither is spliced into the SQL text.
            cmd.Parameters.AddWithValue("@s", subgrupo);
            cmd.Parameters.AddWithValue("@f", formulario);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// v1.4.18 — Entrada del menú "Ventas por cliente y sus documentos" con su permiso.
    /// </summary>
    internal static void V418_MenuVentasPorCliente(SqlConnection c, SqlTransaction tx)
    {
        // The insert is guarded only by item name within Ventas, so rerunning this step adds
        // nothing once the entry exists.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                   WHERE modulo = N'Ventas' AND nombre_item = N'Ventas por cliente y sus documentos')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Ventas',N'Ventas por cliente y sus documentos',N'vw_ventas_cliente_documentos',N'Ventas',
            N'CONSULTA',1,2,310,N'FrmReporteVentasCliente',NULL);");

        // Only an empty or whitespace-only permission is filled, so a permission an administrator
        // has already set is kept.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_RPT_VENTAS'
     WHERE modulo = N'Ventas' AND nombre_item = N'Ventas por cliente y sus documentos'
       AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'');");
    }

    /// <summary>
    /// v1.4.19 — Termina de acomodar en subgrupos las entradas de Ventas que quedaron sueltas.
    /// </summary>
    internal static void V419_VentasEnteroEnSubgrupos(SqlConnection c, SqlTransaction tx)
    {
        // This only subgroups entries that V417 left without a subgroup, so it needs the same
        // table.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
        // This step does not create the subgrupo column. It relies on V417 having added it, and
        // does nothing at all when the column is missing.
        if (!EscalarBool(c, tx,
            "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NULL THEN 0 ELSE 1 END;"))
            return;

        // Si existe creada_por, las vistas creadas por un usuario no se tocan.
        string filtroSistema = EscalarBool(c, tx,
            "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','creada_por') IS NULL THEN 0 ELSE 1 END;")
            ? " AND v.creada_por IS NULL"
            : string.Empty;

        // Each form name appears only once in this list and in V417's list. Because of the IS NULL
        // condition, if a name were ever repeated, the first subgroup assigned to it would win.
        var asignaciones = new (string Subgrupo, string Formulario)[]
        {
            ("Notas de venta", "FrmVentasPorFormaPago"),
            ("Notas de venta", "FrmReporteFormasPago"),
            ("Notas de venta", "FrmReporteTopVentas"),
            ("Notas de venta", "FrmReporteVentasCliente"),
            ("Comisiones",     "FrmComisionReglas"),
            ("Comisiones",     "FrmComisionReporte"),
            ("Comisiones",     "ComisionesVendedoresFrm"),
            ("Comisiones",     "ProductividadVendedoresFrm"),
            ("Otras ventas",   "FrmPortalWeb"),
            ("Otras ventas",   "ACCION:ModoKiosko"),
            ("Otras ventas",   "FrmReportRecargas"),
            ("Otras ventas",   "FrmAsistente"),
        };

        foreach (var (subgrupo, formulario) in asignaciones)
        {
            // This uses the same matching rules as V417: case- and accent-insensitive, accepting a
            // namespace-qualified form name, and only filling entries that have no subgroup yet.
            // An entry whose formulario_consulta matches none of the names in the list stays
            // without a subgroup.
            using var cmd = new SqlCommand(@"
UPDATE v
   SET subgrupo = @s
  FROM dbo.VistasPersonalizadas v
 WHERE v.modulo COLLATE Latin1_General_CI_AI = N'Ventas' COLLATE Latin1_General_CI_AI
   AND v.subgrupo IS NULL
   AND (v.formulario_consulta COLLATE Latin1_General_CI_AI = @f COLLATE Latin1_General_CI_AI
     OR v.formulario_consulta COLLATE Latin1_General_CI_AI LIKE N'%.' + @f COLLATE Latin1_General_CI_AI)
" + filtroSistema + ";", c, tx);
            cmd.Parameters.AddWithValue("@s", subgrupo);
            cmd.Parameters.AddWithValue("@f", formulario);
            // Each form name is its own UPDATE. A name that matches no row changes nothing and
            // raises no error.
            cmd.ExecuteNonQuery();
        }
    }
}
