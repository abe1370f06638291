/*
 * Brings a SQL Server database up to the schema the program expects by running guarded DDL. Each
 * block checks OBJECT_ID, COL_LENGTH, ExisteTabla or ExisteVista before it creates a table, adds a
 * column or chooses between CREATE and ALTER for a view, so a rerun only adds what is missing and
 * rewrites views. Most public methods catch their own exceptions and write them to the console
 * instead of throwing, so callers keep going after a failed step. SincronizarEsquemaBD walks
 * CatalogoTablas and CatalogoVistas, and builds vw_usuarios from the live columns of dbo.Usuarios
 * minus credential columns. InsertarVistasPersonalizadasIniciales runs a fixed, ordered chain of
 * setup steps inside a scope from EscrituraDeEsquema.Abrir.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Data;
using IxriZo.Core;


namespace IxriZo
{
    
    public partial class DatabaseSetup
    {
        /// <summary>
        /// Adds a nullable Clave NVARCHAR(50) to each of seven catalog tables that exists, then
        /// adds fiscal and balance columns to Clientes and backfills them. The Clientes UPDATEs go
        /// through EXEC because SQL Server compiles a batch before it runs it, and a plain
        /// reference to a column added earlier in the same batch would fail to compile. The postal
        /// code and tax regime pairs are mirrored into each other: a row with CP = '12345' and an
        /// empty CodigoPostalFiscal gets CodigoPostalFiscal = '12345', and CP stays unchanged. Rows
        /// where both columns are empty, or both are filled, are left alone.
        /// </summary>
        public static void AsegurarCamposClaveYCFDI()
        {
            // Both batches share this try, so if the catalog batch throws, the Clientes batch
            // never runs on that call.
            try
            {
                // BLOQUE AÑADIDO: columnas Clave en catálogos
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Clientes','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Clientes','Clave') IS NULL
        ALTER TABLE dbo.Clientes ADD Clave NVARCHAR(50) NULL;
END

IF OBJECT_ID('dbo.Proveedores','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Proveedores','Clave') IS NULL
        ALTER TABLE dbo.Proveedores ADD Clave NVARCHAR(50) NULL;
END

IF OBJECT_ID('dbo.Familias','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Familias','Clave') IS NULL
        ALTER TABLE dbo.Familias ADD Clave NVARCHAR(50) NULL;
END

IF OBJECT_ID('dbo.SubFamilias','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.SubFamilias','Clave') IS NULL
        ALTER TABLE dbo.SubFamilias ADD Clave NVARCHAR(50) NULL;
END

IF OBJECT_ID('dbo.Categorias','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Categorias','Clave') IS NULL
        ALTER TABLE dbo.Categorias ADD Clave NVARCHAR(50) NULL;
END

IF OBJECT_ID('dbo.Unidades','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Unidades','Clave') IS NULL
        ALTER TABLE dbo.Unidades ADD Clave NVARCHAR(50) NULL;
END

IF OBJECT_ID('dbo.Tiendas','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Tiendas','Clave') IS NULL
        ALTER TABLE dbo.Tiendas ADD Clave NVARCHAR(50) NULL;
END
");

                // BLOQUE AÑADIDO: columnas fiscales y financieras en Clientes
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Clientes','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Clientes','RazonSocial') IS NULL
        ALTER TABLE dbo.Clientes ADD RazonSocial NVARCHAR(250) NULL;

    IF COL_LENGTH('dbo.Clientes','RFC') IS NULL
        ALTER TABLE dbo.Clientes ADD RFC NVARCHAR(13) NULL;

    IF COL_LENGTH('dbo.Clientes','Email') IS NULL
        ALTER TABLE dbo.Clientes ADD Email NVARCHAR(150) NULL;

    IF COL_LENGTH('dbo.Clientes','CP') IS NULL
        ALTER TABLE dbo.Clientes ADD CP NVARCHAR(10) NULL;

    IF COL_LENGTH('dbo.Clientes','RegimenFiscal') IS NULL
        ALTER TABLE dbo.Clientes ADD RegimenFiscal NVARCHAR(10) NULL;

    IF COL_LENGTH('dbo.Clientes','UsoCFDI') IS NULL
        ALTER TABLE dbo.Clientes ADD UsoCFDI NVARCHAR(10) NULL;

    IF COL_LENGTH('dbo.Clientes','CodigoPostalFiscal') IS NULL
        ALTER TABLE dbo.Clientes ADD CodigoPostalFiscal NVARCHAR(10) NULL;

    IF COL_LENGTH('dbo.Clientes','RegimenFiscalReceptor') IS NULL
        ALTER TABLE dbo.Clientes ADD RegimenFiscalReceptor NVARCHAR(10) NULL;

    IF COL_LENGTH('dbo.Clientes','Direccion') IS NULL
        ALTER TABLE dbo.Clientes ADD Direccion NVARCHAR(500) NULL;

    IF COL_LENGTH('dbo.Clientes','SaldoInicial') IS NULL
        ALTER TABLE dbo.Clientes ADD SaldoInicial DECIMAL(18,2) NOT NULL CONSTRAINT DF_Clientes_SaldoInicial DEFAULT(0);

    IF COL_LENGTH('dbo.Clientes','SaldoActual') IS NULL
        ALTER TABLE dbo.Clientes ADD SaldoActual DECIMAL(18,2) NOT NULL CONSTRAINT DF_Clientes_SaldoActual DEFAULT(0);

    EXEC(N'UPDATE dbo.Clientes
           SET SaldoInicial = ISNULL(SaldoInicial, 0),
               SaldoActual = ISNULL(SaldoActual, ISNULL(SaldoInicial, 0));');

    EXEC(N'UPDATE dbo.Clientes
           SET CodigoPostalFiscal = ISNULL(NULLIF(CodigoPostalFiscal, ''''), NULLIF(CP, '''')),
               CP = ISNULL(NULLIF(CP, ''''), NULLIF(CodigoPostalFiscal, ''''))
           WHERE (ISNULL(CodigoPostalFiscal, '''') = '''' AND ISNULL(CP, '''') <> '''')
              OR (ISNULL(CP, '''') = '''' AND ISNULL(CodigoPostalFiscal, '''') <> '''');');

    EXEC(N'UPDATE dbo.Clientes
           SET RegimenFiscalReceptor = ISNULL(NULLIF(RegimenFiscalReceptor, ''''), NULLIF(RegimenFiscal, '''')),
               RegimenFiscal = ISNULL(NULLIF(RegimenFiscal, ''''), NULLIF(RegimenFiscalReceptor, ''''))
           WHERE (ISNULL(RegimenFiscalReceptor, '''') = '''' AND ISNULL(RegimenFiscal, '''') <> '''')
              OR (ISNULL(RegimenFiscal, '''') = '''' AND ISNULL(RegimenFiscalReceptor, '''') <> '''');');
END
");
            }
            catch (Exception ex)
            {
                // The error is only printed, so the caller cannot tell the columns are missing.
                Console.WriteLine("Error al asegurar campos Clave/CFDI: " + ex.Message);
            }
        }

        // ====================================================================
        // ESQUEMA PARA TODOS LOS MODULOS ADICIONALES
        // ====================================================================
        public static void AsegurarEsquemaModulosAdicionales()
        {
            // 1) Tabla Imagenes bajo demanda
            try
            {
                // Every step below has its own try, so a helper that throws is logged under its
                // tag and the later helpers still run. The steps run in the numbered order shown.
                IxriZo.Articulos.ArticulosSchemaHelper.AsegurarTablaImagenes();
            }
            catch (Exception ex) { Console.WriteLine("[ModulosAdicionales] ArticulosSchemaHelper.Imagenes: " + ex.Message); }

            // 2) Columnas avanzadas de Articulos
            try
            {
                // Runs after the image table step whether or not that step succeeded.
                IxriZo.Articulos.ArticulosSchemaHelper.AsegurarEsquemaAvanzado();
            }
            catch (Exception ex) { Console.WriteLine("[ModulosAdicionales] ArticulosSchemaHelper.Avanzado: " + ex.Message); }

            // 3) Tipos de movimiento de caja NOT NULL
            try
            {
                // A failure here is logged with the MovimientosCajaSchemaHelper tag only.
                IxriZo.Cajas.MovimientosCajaSchemaHelper.AsegurarTipoMovimientoNoNulo();
            }
            catch (Exception ex) { Console.WriteLine("[ModulosAdicionales] MovimientosCajaSchemaHelper: " + ex.Message); }

            // 4) Tablas de conteo de inventario
            try
            {
                // The inventory count tables are handled separately from the stock alerts step
                // that follows.
                IxriZo.Inventario.ConteoInventarioSchemaHelper.AsegurarTablas();
            }
            catch (Exception ex) { Console.WriteLine("[ModulosAdicionales] ConteoInventarioSchemaHelper: " + ex.Message); }

            // 5) Alertas de stock
            try
            {
                // Independent of the count tables step; each is caught on its own.
                IxriZo.Inventario.AlertasStockSchemaHelper.AsegurarEsquema();
            }
            catch (Exception ex) { Console.WriteLine("[ModulosAdicionales] AlertasStockSchemaHelper: " + ex.Message); }

            // 6) Listas de precios
            try
            {
                // The same helper is also called at the end of CrearTablasListasPrecios, so the
                // price columns are ensured from either entry point.
                IxriZo.Precios.PreciosSchemaHelper.AsegurarEsquema();
            }
            catch (Exception ex) { Console.WriteLine("[ModulosAdicionales] PreciosSchemaHelper: " + ex.Message); }

            // 7) Ofertas
            try
            {
                // OfertasSchemaHelper.AsegurarTablas is called again from
                // InsertarVistasPersonalizadasIniciales, before the offer views are ensured there.
                IxriZo.Precios.OfertasSchemaHelper.AsegurarTablas();
            }
            catch (Exception ex) { Console.WriteLine("[ModulosAdicionales] OfertasSchemaHelper: " + ex.Message); }

            // 8) Promociones AxB
            try
            {
                // Also called again from InsertarVistasPersonalizadasIniciales, right after the
                // offers call.
                IxriZo.Precios.PromocionesAxBSchemaHelper.AsegurarTablas();
            }
            catch (Exception ex) { Console.WriteLine("[ModulosAdicionales] PromocionesAxBSchemaHelper: " + ex.Message); }

            // 9) Ordenes de compra
            try
            {
                // Purchase orders are handled in their own step, apart from the supplier CFDI step
                // that follows.
                IxriZo.Compras.OrdenCompraSchemaHelper.AsegurarEsquema();
            }
            catch (Exception ex) { Console.WriteLine("[ModulosAdicionales] OrdenCompraSchemaHelper: " + ex.Message); }

            // 10) CFDI de proveedores
            try
            {
                // The supplier CFDI helper sits in a nested namespace under Compras.
                IxriZo.Compras.CfdiXml.CfdiXmlSchemaHelper.AsegurarEsquema();
            }
            catch (Exception ex) { Console.WriteLine("[ModulosAdicionales] CfdiXmlSchemaHelper: " + ex.Message); }

            // 11) Cobranza
            try
            {
                // Collections and payables (next step) are ensured separately, each with its own
                // catch.
                IxriZo.Cobranza.CobranzaSchemaHelper.AsegurarEsquema();
            }
            catch (Exception ex) { Console.WriteLine("[ModulosAdicionales] CobranzaSchemaHelper: " + ex.Message); }

            // 12) Cuentas por pagar
            try
            {
                // A failure is logged under the CxPSchemaHelper tag.
                IxriZo.CuentasPorPagar.CxPSchemaHelper.AsegurarEsquema();
            }
            catch (Exception ex) { Console.WriteLine("[ModulosAdicionales] CxPSchemaHelper: " + ex.Message); }

            // 13) Recetas farmacia
            try
            {
                // The pharmacy prescriptions step runs even when earlier modules failed.
                IxriZo.Farmacia.RecetasSchemaHelper.AsegurarEsquema();
            }
            catch (Exception ex) { Console.WriteLine("[ModulosAdicionales] RecetasSchemaHelper: " + ex.Message); }

            // 14) Configuracion extendida
            try
            {
                // This is the last step, so the extended configuration tables are ensured after
                // all the module schemas above.
                IxriZo.Configuracion.ConfiguracionSchemaHelper.AsegurarTablas();
            }
            catch (Exception ex) { Console.WriteLine("[ModulosAdicionales] ConfiguracionSchemaHelper: " + ex.Message); }

            // This line prints even when steps above failed, so the console log has to be read to
            // find errors.
            Console.WriteLine("[OK] AsegurarEsquemaModulosAdicionales completado.");
        }

        /// <summary>
        /// Adds DocumentoOrigenId INT and TipoDocumentoOrigen NVARCHAR(30) to each document table
        /// that exists, then rebuilds vw_trazabilidad as a UNION ALL of one SELECT per existing
        /// table. Each SELECT maps its rows to the same seven columns.
        /// </summary>
        public static void AsegurarEsquemaTrazabilidad()
        {
            // Column additions and the view rebuild are one batch inside this try, so any error
            // aborts both and is only printed.
            try
            {
                // @sep starts empty, so the first table found adds no leading UNION ALL. Each
                // present table then sets @sep so the next one is joined. With only Ventas and
                // Pagos present, the view is the Ventas SELECT UNION ALL the Pagos SELECT. Pagos
                // takes Total from Monto if that column exists, otherwise from Importe. If no
                // table exists, @sep stays empty and a typed SELECT with WHERE 1 = 0 keeps the
                // view valid with zero rows. CREATE and ALTER VIEW must start their own batch,
                // which is why the text runs through sp_executesql.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Cotizaciones','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Cotizaciones','DocumentoOrigenId') IS NULL
        ALTER TABLE dbo.Cotizaciones ADD DocumentoOrigenId INT NULL;
    IF COL_LENGTH('dbo.Cotizaciones','TipoDocumentoOrigen') IS NULL
        ALTER TABLE dbo.Cotizaciones ADD TipoDocumentoOrigen NVARCHAR(30) NULL;
END

IF OBJECT_ID('dbo.Pedidos','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Pedidos','DocumentoOrigenId') IS NULL
        ALTER TABLE dbo.Pedidos ADD DocumentoOrigenId INT NULL;
    IF COL_LENGTH('dbo.Pedidos','TipoDocumentoOrigen') IS NULL
        ALTER TABLE dbo.Pedidos ADD TipoDocumentoOrigen NVARCHAR(30) NULL;
END

IF OBJECT_ID('dbo.Ventas','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Ventas','DocumentoOrigenId') IS NULL
        ALTER TABLE dbo.Ventas ADD DocumentoOrigenId INT NULL;
    IF COL_LENGTH('dbo.Ventas','TipoDocumentoOrigen') IS NULL
        ALTER TABLE dbo.Ventas ADD TipoDocumentoOrigen NVARCHAR(30) NULL;
END

IF OBJECT_ID('dbo.Facturas','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Facturas','DocumentoOrigenId') IS NULL
        ALTER TABLE dbo.Facturas ADD DocumentoOrigenId INT NULL;
    IF COL_LENGTH('dbo.Facturas','TipoDocumentoOrigen') IS NULL
        ALTER TABLE dbo.Facturas ADD TipoDocumentoOrigen NVARCHAR(30) NULL;
END

IF OBJECT_ID('dbo.Pagos','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Pagos','DocumentoOrigenId') IS NULL
        ALTER TABLE dbo.Pagos ADD DocumentoOrigenId INT NULL;
    IF COL_LENGTH('dbo.Pagos','TipoDocumentoOrigen') IS NULL
        ALTER TABLE dbo.Pagos ADD TipoDocumentoOrigen NVARCHAR(30) NULL;
END

DECLARE @sql NVARCHAR(MAX) = N'';
IF OBJECT_ID('dbo.vw_trazabilidad','V') IS NULL
    SET @sql = N'CREATE VIEW dbo.vw_trazabilidad AS ';
ELSE
    SET @sql = N'ALTER VIEW dbo.vw_trazabilidad AS ';
DECLARE @sep NVARCHAR(20) = N'';

IF OBJECT_ID('dbo.Cotizaciones','U') IS NOT NULL
BEGIN
    SET @sql += @sep + N'
    SELECT
        N''COTIZACION'' AS TipoDocumento,
        c.IdCotizacion AS IdDocumento,
        c.Folio,
        CAST(c.Fecha AS DATETIME) AS Fecha,
        ISNULL(c.Total, 0) AS Total,
        c.DocumentoOrigenId,
        c.TipoDocumentoOrigen
    FROM dbo.Cotizaciones c';
    SET @sep = N' UNION ALL ';
END

IF OBJECT_ID('dbo.Pedidos','U') IS NOT NULL
BEGIN
    SET @sql += @sep + N'
    SELECT
        N''PEDIDO'' AS TipoDocumento,
        p.IdPedido AS IdDocumento,
        p.Folio,
        CAST(p.Fecha AS DATETIME) AS Fecha,
        ISNULL(p.Total, 0) AS Total,
        p.DocumentoOrigenId,
        p.TipoDocumentoOrigen
    FROM dbo.Pedidos p';
    SET @sep = N' UNION ALL ';
END

IF OBJECT_ID('dbo.Ventas','U') IS NOT NULL
BEGIN
    SET @sql += @sep + N'
    SELECT
        N''VENTA'' AS TipoDocumento,
        v.IdVenta AS IdDocumento,
        v.Folio,
        CAST(v.Fecha AS DATETIME) AS Fecha,
        ISNULL(v.Total, 0) AS Total,
        v.DocumentoOrigenId,
        v.TipoDocumentoOrigen
    FROM dbo.Ventas v';
    SET @sep = N' UNION ALL ';
END

IF OBJECT_ID('dbo.Facturas','U') IS NOT NULL
BEGIN
    SET @sql += @sep + N'
    SELECT
        N''FACTURA'' AS TipoDocumento,
        f.IdFactura AS IdDocumento,
        CAST(CASE WHEN TRY_CONVERT(NVARCHAR(50), f.Folio) IS NULL THEN '''' ELSE TRY_CONVERT(NVARCHAR(50), f.Folio) END AS NVARCHAR(50)) AS Folio,
        CAST(f.Fecha AS DATETIME) AS Fecha,
        ISNULL(f.Total, 0) AS Total,
        f.DocumentoOrigenId,
        f.TipoDocumentoOrigen
    FROM dbo.Facturas f';
    SET @sep = N' UNION ALL ';
END

IF OBJECT_ID('dbo.Pagos','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Pagos', 'Monto') IS NOT NULL
        SET @sql += @sep + N'
    SELECT
        N''PAGO'' AS TipoDocumento,
        p.IdPago AS IdDocumento,
        CAST(p.IdPago AS NVARCHAR(50)) AS Folio,
        CAST(p.Fecha AS DATETIME) AS Fecha,
        ISNULL(p.Monto, 0) AS Total,
        p.DocumentoOrigenId,
        p.TipoDocumentoOrigen
    FROM dbo.Pagos p';
    ELSE
        SET @sql += @sep + N'
    SELECT
        N''PAGO'' AS TipoDocumento,
        p.IdPago AS IdDocumento,
        CAST(p.IdPago AS NVARCHAR(50)) AS Folio,
        CAST(p.Fecha AS DATETIME) AS Fecha,
        ISNULL(p.Importe, 0) AS Total,
        p.DocumentoOrigenId,
        p.TipoDocumentoOrigen
    FROM dbo.Pagos p';
END

IF @sep = N''
    SET @sql += N'SELECT CAST(N'''' AS NVARCHAR(30)) AS TipoDocumento, CAST(0 AS INT) AS IdDocumento, CAST(N'''' AS NVARCHAR(50)) AS Folio, CAST(dbo.fn_HoraLocal() AS DATETIME) AS Fecha, CAST(0 AS DECIMAL(18,2)) AS Total, CAST(NULL AS INT) AS DocumentoOrigenId, CAST(NULL AS NVARCHAR(30)) AS TipoDocumentoOrigen WHERE 1 = 0';

EXEC sp_executesql @sql;
");
            }
            catch (Exception ex)
            {
                // The view may keep its previous definition when this path is hit.
                Console.WriteLine("Error al asegurar trazabilidad documental: " + ex.Message);
            }
        }

        // ====================================================================
        // INICIO - Agregar tablas de Listas de Precios
        // ====================================================================
        public static void CrearTablasListasPrecios()
        {
            // Creates ListasPrecios, Precios and AsignacionListaCaja if they are absent, links
            // Clientes to a price list, then calls the helper for the extra price columns. One try
            // covers every batch, so the first failure skips the rest.
            try
            {
                // Crear tabla ListasPrecios si no existe
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[ListasPrecios]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[ListasPrecios](
        [IdListaPrecio] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [Nombre] NVARCHAR(200) NOT NULL,
        [Descripcion] NVARCHAR(500) NULL,
        [Activo] BIT NOT NULL DEFAULT 1,
        [FechaCreacion] DATETIME NOT NULL DEFAULT GETDATE()
    )
END");

                // BLOQUE AÑADIDO: asegurar que la tabla Precios existe siempre.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[Precios]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[Precios](
        [Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [ArticuloId] INT NULL,
        [ListaPrecioId] INT NULL,
        [CantidadMinima] DECIMAL(18,4) NOT NULL DEFAULT 1,
        [Precio] DECIMAL(18,2) NOT NULL,
        [FechaUltimaModificacion] DATETIME NOT NULL DEFAULT GETDATE(),
        [Activo] BIT NOT NULL DEFAULT 1
    )
END");

                // BLOQUE AÑADIDO: tabla para asignar explícitamente la lista de precios de cada caja.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[AsignacionListaCaja]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[AsignacionListaCaja](
        [IdAsignacionListaCaja] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [IdCaja] INT NOT NULL,
        [IdListaPrecio] INT NOT NULL,
        [Activo] BIT NOT NULL DEFAULT 1,
        [FechaAsignacion] DATETIME NOT NULL DEFAULT GETDATE()
    )
END");

                // Clientes is never created here. The IdListaPrecio column is added only when that
                // table already exists.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[Clientes]', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Clientes', 'IdListaPrecio') IS NULL
        ALTER TABLE [dbo].[Clientes] ADD [IdListaPrecio] INT NULL;
END");

                // Columnas extra (idempotente)
                IxriZo.Precios.PreciosSchemaHelper.AsegurarEsquema();
            }
            catch (Exception ex)
            {
                // The error is swallowed, so VerificarYCrearListasDePrecios also returns normally
                // after a failure.
                Console.WriteLine("Error al crear tablas de listas de precios: " + ex.Message);
            }
        }
        // ====================================================================
        // FIN - Tablas de Listas de Precios
        // ====================================================================

        // Alias de CrearTablasListasPrecios.
        public static void VerificarYCrearListasDePrecios()
        {
            // Same behaviour as CrearTablasListasPrecios, including catching and printing errors.
            CrearTablasListasPrecios();
        }

        // ===============================================================
        // SINCRONIZACIÓN DE ESQUEMA COMPLETO
        // Garantiza que todas las tablas y vistas necesarias existan
        // ===============================================================
        public static void SincronizarEsquemaBD()
        {
            // A single try covers both loops. The first failing CREATE TABLE, or any view other
            // than vw_usuarios that fails, stops every remaining table and view.
            try
            {
                // Tables are only created when missing. An existing table is not compared with its
                // catalog columns, so columns added to the catalog later are not added to it here.
                foreach (TablaSchema tabla in CatalogoTablas)
                {
                    // ExisteTabla also counts a view with this name, because
                    // INFORMATION_SCHEMA.TABLES lists views. In that case no table is created.
                    if (!ExisteTabla(tabla.Nombre))
                    {
                        // Builds the column list from the catalog entry. Columns Id "INT" and
                        // Nombre "NVARCHAR(50)" give "[Id] INT, [Nombre] NVARCHAR(50)".
                        string columnasSql = string.Join(", ",
                            tabla.Columnas.ConvertAll(c => $"[{c.Nombre}] {c.TipoSQL}"));

                        // The table name is placed inside brackets in the DDL text, not passed as
                        // a parameter.
                        ExecuteNonQuery($"CREATE TABLE [dbo].[{tabla.Nombre}] ({columnasSql})");
                    }
                }

                // Views run after all tables, so a view script can refer to tables created in the
                // loop above.
                foreach (VistaSchema vista in CatalogoVistas)
                {
                    // The match is case-insensitive. For vw_usuarios the catalog ScriptSQL is
                    // ignored: the SELECT is built from the live columns, and SelectUsuariosMinimo
                    // is used only when that builder returns null.
                    bool esUsuarios = vista.Nombre.Equals("vw_usuarios", StringComparison.OrdinalIgnoreCase);
                    // SEGURIDAD: la vista de usuarios nunca expone columnas de credenciales.
                    // Se genera a partir de la estructura real de dbo.Usuarios, excluyendo columnas sensibles.
                    string guion = esUsuarios
                        ? (ConstruirSelectUsuariosSinCredenciales() ?? SelectUsuariosMinimo)
                        : vista.ScriptSQL;

                    // ALTER keeps the view object and swaps its definition, while CREATE is used
                    // only when ExisteVista finds nothing in dbo.
                    string accion = ExisteVista(vista.Nombre) ? "ALTER" : "CREATE";
                    // Only vw_usuarios gets its own catch, so the loop continues past it.
                    if (esUsuarios)
                    {
                        // On failure the view is left as it was: absent after a failed CREATE, or
                        // with its previous definition after a failed ALTER.
                        try { ExecuteNonQuery($"{accion} VIEW [dbo].[{vista.Nombre}] AS {guion}"); }
                        catch (Exception exVista)
                        {
                            // Nunca se cae a SELECT *.
                            Console.WriteLine("vw_usuarios no se pudo crear (" + exVista.Message + "). Se deja SIN crear a proposito: nunca se cae a SELECT *.");
                        }
                    }
                    else
                    {
                        // Exceptions here reach the outer catch and end the whole sync.
                        ExecuteNonQuery($"{accion} VIEW [dbo].[{vista.Nombre}] AS {guion}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Tables and views processed before the error stay in place, and the rest are
                // skipped.
                Console.WriteLine($"Error en SincronizarEsquemaBD: {ex.Message}");
            }
        }

        // SELECT construido dinamicamente a partir de la estructura real de dbo.Usuarios,
        // excluyendo columnas sensibles.
        private static string ConstruirSelectUsuariosSinCredenciales()
        {
            // Returns null when dbo.Usuarios is absent (OBJECT_ID gives NULL, so no rows match),
            // when every column is filtered out, or on any exception.
            try
            {
                List<string> columnas = new List<string>();
                // Opens its own connection, separate from the one ExecuteNonQuery uses.
                using (SqlConnection cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("ConstruirSelectUsuariosSinCredenciales"))
                using (SqlCommand cmd = new SqlCommand(
                    "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID('dbo.Usuarios') ORDER BY column_id", cn))
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // Rows come in column_id order, so the view lists columns in table order.
                    while (dr.Read())
                    {
                        string col = dr.GetString(0);
                        // Any column for which ColumnasCredenciales.Es returns true is left out of
                        // the view.
                        if (IxriZo.Core.Seguridad.ColumnasCredenciales.Es(col)) continue;
                        // Brackets keep names that contain spaces or reserved words valid in the
                        // SELECT.
                        columnas.Add("[" + col + "]");
                    }
                }
                // If Es flags Password among IdUsuario, Usuario and Password, the result is
                // "SELECT [IdUsuario], [Usuario] FROM dbo.Usuarios".
                return columnas.Count == 0 ? null : "SELECT " + string.Join(", ", columnas) + " FROM dbo.Usuarios";
            }
            catch { return null; }
        }

        /// <summary>
        /// Checks only the dbo schema. Because INFORMATION_SCHEMA.TABLES includes views, a view
        /// with this name also returns true.
        /// </summary>
        private static bool ExisteTabla(string nombreTabla)
        {
            using (SqlConnection conn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("ExisteTabla"))
            using (SqlCommand cmd = new SqlCommand(@"
SELECT COUNT(1)
FROM INFORMATION_SCHEMA.TABLES
WHERE TABLE_SCHEMA = 'dbo'
  AND TABLE_NAME = @nombreTabla", conn))
            {
                // The name is passed as a parameter, not put into the query text.
                cmd.Parameters.AddWithValue("@nombreTabla", nombreTabla);
                // COUNT(1) is never NULL, so the conversion always gets a number.
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Looks only at sys.views joined to the dbo schema, so a table with this name does not
        /// count.
        /// </summary>
        private static bool ExisteVista(string nombreVista)
        {
            using (SqlConnection conn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("ExisteVista"))
            using (SqlCommand cmd = new SqlCommand(@"
SELECT COUNT(1)
FROM sys.views v
INNER JOIN sys.schemas s ON s.schema_id = v.schema_id
WHERE s.name = 'dbo'
  AND v.name = @nombreVista", conn))
            {
                cmd.Parameters.AddWithValue("@nombreVista", nombreVista);
                // Any positive count means the view exists, and SincronizarEsquemaBD then chooses
                // ALTER.
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }
        /// <summary>
        /// Creates Usuarios with a plain Password column if it is missing, then adds the hash,
        /// salt, algorithm and reset columns to tables that lack them.
        /// </summary>
        public static void AsegurarTablaUsuarios()
        {
            // If step 1 throws, step 2 is skipped. Because PasswordResetRequired is NOT NULL with
            // DEFAULT(1), existing rows get 1 when the column is added.
            try
            {
                // 1) Crear tabla si no existe
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[Usuarios]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[Usuarios](
        [IdUsuario] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [Usuario] NVARCHAR(50) NOT NULL UNIQUE,
        [Nombre] NVARCHAR(200) NOT NULL,
        [Password] NVARCHAR(200) NOT NULL,
        [Email] NVARCHAR(100) NULL,
        [Activo] BIT NOT NULL DEFAULT 1,
        [IdTienda] INT NULL,
        [FechaCreacion] DATETIME NOT NULL DEFAULT GETDATE()
    )
END");

                // 2) Asegurar columnas en tablas ya existentes
                ExecuteNonQuery(@"
IF OBJECT_ID(N'dbo.Usuarios', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Usuarios','IdTienda')              IS NULL ALTER TABLE dbo.Usuarios ADD IdTienda INT NULL;
    IF COL_LENGTH('dbo.Usuarios','PasswordHash')          IS NULL ALTER TABLE dbo.Usuarios ADD PasswordHash VARBINARY(256) NULL;
    IF COL_LENGTH('dbo.Usuarios','PasswordSalt')          IS NULL ALTER TABLE dbo.Usuarios ADD PasswordSalt VARBINARY(128) NULL;
    IF COL_LENGTH('dbo.Usuarios','PasswordAlgo')          IS NULL ALTER TABLE dbo.Usuarios ADD PasswordAlgo NVARCHAR(50) NULL;
    IF COL_LENGTH('dbo.Usuarios','PasswordUpdatedAt')     IS NULL ALTER TABLE dbo.Usuarios ADD PasswordUpdatedAt DATETIME NULL;
    IF COL_LENGTH('dbo.Usuarios','PasswordResetRequired') IS NULL ALTER TABLE dbo.Usuarios ADD PasswordResetRequired BIT NOT NULL CONSTRAINT DF_Usuarios_PwdReset DEFAULT(1);
END");
            }
            catch (Exception ex)
            {
                // The error is only printed, so the caller continues without the columns.
                Console.WriteLine("Error al asegurar tabla Usuarios: " + ex.Message);
            }
        }

        // ===============================================================
        // TABLA VistasPersonalizadas
        // ===============================================================
        public static void AsegurarTablaVistasPersonalizadas()
        {
            try
            {
                // Creates the table only when it is absent. AsegurarColumnasVistasPersonalizadas,
                // called right after this in InsertarVistasPersonalizadasIniciales, handles later
                // columns.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[VistasPersonalizadas]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[VistasPersonalizadas](
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [modulo] NVARCHAR(120) NOT NULL,
        [nombre_item] NVARCHAR(200) NOT NULL,
        [nombre_vista] NVARCHAR(200) NOT NULL,
        [tabla_origen] NVARCHAR(200) NULL,
        [tipo_consulta] NVARCHAR(20) NOT NULL,
        [activo] BIT NOT NULL DEFAULT 1
    )
END");
            }
            catch (Exception ex)
            {
                // Printed only, so InsertarVistasPersonalizadasIniciales goes on to the column
                // step.
                Console.WriteLine("Error al asegurar tabla VistasPersonalizadas: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the setup chain in a fixed order. The table and its columns come first so the Excel
        /// import can write to them, and the offer and promotion tables are ensured before their
        /// views.
        /// </summary>
        public static void InsertarVistasPersonalizadasIniciales()
        {
            // The using statement covers the whole try/catch, so the scope is disposed after the
            // catch has run as well.
            using (IxriZo.Sincronizacion.EscrituraDeEsquema.Abrir())
            try
            {
                AsegurarTablaVistasPersonalizadas();
                // Runs after the table exists, since it adds columns to VistasPersonalizadas.
                AsegurarColumnasVistasPersonalizadas();

                // Columna CostoUnitario en DetalleVentas.
                try
                {
                    // Has its own try and logs through AppLogger.Debug, so a failure here does not
                    // stop the import and the steps after it.
                    ExecuteNonQuery(@"IF OBJECT_ID('dbo.DetalleVentas','U') IS NOT NULL AND COL_LENGTH('dbo.DetalleVentas','CostoUnitario') IS NULL
    ALTER TABLE dbo.DetalleVentas ADD CostoUnitario DECIMAL(18,4) NULL;");
                }
                catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[DatabaseSetup] CostoUnitario: " + ex.Message); }

                // BLOQUE AÑADIDO: importar las vistas personalizadas desde Excel.
                ImportarVistasPersonalizadasDesdeExcel();

                // Tabla VistasUsuario + vista guardada por defecto del administrador.
                AsegurarTablaVistasUsuario();
                // From here on every call shares the outer try, so the first one that throws skips
                // all the later ones.
                InsertarVistasUsuarioDefaultAdmin();
                AsegurarConsultaCompuestosInventario();
                AsegurarVistaCobranzaClientes();
                AsegurarVistaComisionesVendedores();
                // Ensured again here, right before the offer and promotion views below.
                IxriZo.Precios.OfertasSchemaHelper.AsegurarTablas();
                IxriZo.Precios.PromocionesAxBSchemaHelper.AsegurarTablas();
                // Runs only after both table helpers above have returned without throwing.
                AsegurarVistaArticulosEnOferta();
                AsegurarVistaArticulosEnPromocion();

                // BLOQUE AÑADIDO: vistas simples de catálogos base.
                AsegurarVistasCatalogosBase();
                // Seeding runs after all views above have been ensured.
                SembrarModulosCodigoEnVistas();
                // Runs after seeding, so duplicates created by the earlier steps are also
                // considered.
                EliminarVistasDuplicadas();
                // Last step, so it sees the final set of views left after seeding and
                // deduplication.
                ReconsolidarMenuAcordeon();
            }
            catch (Exception ex)
            {
                // Steps completed before the error remain, and the later ones are skipped until
                // the next call.
                Console.WriteLine("Error al insertar vistas iniciales: " + ex.Message);
            }
        }
    }
}
