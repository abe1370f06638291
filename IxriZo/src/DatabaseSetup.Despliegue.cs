using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using System;
using System.Collections.Generic;

namespace IxriZo
{
    /// <summary>
    /// Motor de base de datos: despliega el esquema completo de IxriZo en una
    /// base NUEVA tomando como referencia el BASE SCRIPT de la tienda
    /// (embebido en el proyecto IxriZo.Core).
    ///
    /// El despliegue se ejecuta íntegro dentro de <see cref="CrearTodasLasTablas"/>:
    ///   1) Crear la BD desde el esquema del BASE SCRIPT (tablas + datos + objetos).
    ///   2) Aplicar toda la evolución al esquema (migraciones + columnas dinámicas +
    ///      objetos: procedures, triggers, funciones, vistas).
    ///   3) Asegurar la semilla mínima (catálogos vacíos / almacenes / cajas / usuario admin).
    ///
    /// Cada operación es IDEMPOTENTE por naturaleza (crea solo si falta), así que
    /// ejecutar la aplicación o el instalador sobre una base existente solo rellena
    /// lo que le falte.
    /// </summary>
    public partial class DatabaseSetup
    {
        private static void EnsureViewFromAnyTable(string viewName, params string[] tableCandidates)
        {
            var existingTable = ResolveExistingTable(tableCandidates);

            // When no candidate table exists, the view is neither created nor changed, so an old
            // definition stays in place.
            if (string.IsNullOrWhiteSpace(existingTable))
            {
                Console.WriteLine($"[SKIP] {viewName} (sin tabla base)");
                return;
            }

            // Names come from the caller's fixed literals; the view is rebuilt as SELECT * on
            // every call so that new table columns show up.
            ExecuteNonQuery(
                $@"
IF OBJECT_ID('dbo.{viewName}','V') IS NULL
    EXEC('CREATE VIEW dbo.{viewName} AS SELECT * FROM [{existingTable}]')
ELSE
    EXEC('ALTER VIEW dbo.{viewName} AS SELECT * FROM [{existingTable}]')");

            Console.WriteLine($"[OK] {viewName} -> [{existingTable}]");
        }

        private static string? ResolveExistingTable(params string[] tableCandidates)
        {
            // Candidates are tried in order, and the first existing table wins.
            foreach (var tableName in tableCandidates)
            {
                if (TableExists(tableName))
                    return tableName;
            }

            return null;
        }

        private static bool TableExists(string tableName)
        {
            // Each check opens a fresh connection, so a long candidate list costs one round trip
            // per name.
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();

            using var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(@objName, 'U') IS NULL THEN 0 ELSE 1 END", cnn);

            // OBJECT_ID with type 'U' matches user tables only, so a view with the same name
            // counts as missing.
            cmd.Parameters.AddWithValue("@objName", $"dbo.{tableName}");

            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        private static bool ColumnaExists(string tableName, string columnName)
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();

            using var cmd = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH(@fullTableName, @columnName) IS NULL THEN 0 ELSE 1 END", cnn);

            // COL_LENGTH returns NULL both for a missing table and for a missing column, so either
            // case reports false.
            cmd.Parameters.AddWithValue("@fullTableName", $"dbo.{tableName}");
            cmd.Parameters.AddWithValue("@columnName", columnName);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        /// <summary>
        /// Tabla de vendedores con su porcentaje de comisión y la vista
        /// <c>vw_comisiones_vendedores</c> con la comisión calculada por venta no cancelada.
        /// </summary>
        public static void AsegurarComisionesVendedores()
        {
            try
            {
                // Creating the table and adding the column are separate branches, so older tables
                // without the column get it with a default of 0.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[Vendedores]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[Vendedores](
        [IdVendedor] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [Nombre] NVARCHAR(200) NOT NULL,
        [IdUsuario] INT NULL,
        [PorcentajeComision] DECIMAL(5,2) NOT NULL DEFAULT(0),
        [Activo] BIT NOT NULL DEFAULT 1
    )
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.Vendedores','PorcentajeComision') IS NULL
        ALTER TABLE [dbo].[Vendedores] ADD [PorcentajeComision] DECIMAL(5,2) NOT NULL DEFAULT(0);

    IF COL_LENGTH('dbo.Vendedores','PorcentajeComision') IS NOT NULL
        EXEC(N'UPDATE dbo.Vendedores
              SET PorcentajeComision = 0
              WHERE PorcentajeComision IS NULL;');
END

IF OBJECT_ID('dbo.Ventas','U') IS NOT NULL
   AND OBJECT_ID('dbo.Vendedores','U') IS NOT NULL
   AND OBJECT_ID('dbo.Usuarios','U') IS NOT NULL
BEGIN
    DECLARE @ExprComision NVARCHAR(200) = CASE
        WHEN COL_LENGTH('dbo.Vendedores','PorcentajeComision') IS NOT NULL THEN N'ISNULL(ven.PorcentajeComision, 0)'
        ELSE N'CAST(0 AS DECIMAL(5,2))'
    END;

    DECLARE @SqlView NVARCHAR(MAX) = N'';
    IF OBJECT_ID('dbo.vw_comisiones_vendedores','V') IS NULL
        SET @SqlView = N'CREATE VIEW dbo.vw_comisiones_vendedores AS
              SELECT
                  ven.IdVendedor,
                  u.Nombre AS Vendedor,
                  CAST(' + @ExprComision + N' AS DECIMAL(5,2)) AS PorcentajeComision,
                  v.IdVenta,
                  v.Folio,
                  CAST(v.Fecha AS DATETIME) AS Fecha,
                  CAST(ISNULL(v.Total, 0) AS DECIMAL(18,2)) AS TotalVenta,
                  CAST(ROUND(ISNULL(v.Total, 0) * ' + @ExprComision + N' / 100.0, 2) AS DECIMAL(18,2)) AS Comision
              FROM dbo.Ventas v
              INNER JOIN dbo.Vendedores ven ON ven.IdUsuario = v.IdUsuario
              INNER JOIN dbo.Usuarios u ON u.IdUsuario = ven.IdUsuario
              WHERE ISNULL(v.Cancelada, 0) = 0
                AND ISNULL(ven.Activo, 1) = 1';
    ELSE
        SET @SqlView = N'ALTER VIEW dbo.vw_comisiones_vendedores AS
              SELECT
                  ven.IdVendedor,
                  u.Nombre AS Vendedor,
                  CAST(' + @ExprComision + N' AS DECIMAL(5,2)) AS PorcentajeComision,
                  v.IdVenta,
                  v.Folio,
                  CAST(v.Fecha AS DATETIME) AS Fecha,
                  CAST(ISNULL(v.Total, 0) AS DECIMAL(18,2)) AS TotalVenta,
                  CAST(ROUND(ISNULL(v.Total, 0) * ' + @ExprComision + N' / 100.0, 2) AS DECIMAL(18,2)) AS Comision
              FROM dbo.Ventas v
              INNER JOIN dbo.Vendedores ven ON ven.IdUsuario = v.IdUsuario
              INNER JOIN dbo.Usuarios u ON u.IdUsuario = ven.IdUsuario
              WHERE ISNULL(v.Cancelada, 0) = 0
                AND ISNULL(ven.Activo, 1) = 1';

    EXEC sp_executesql @SqlView;
END");
            }
            catch (Exception ex)
            {
                // Errors are only printed, so setup continues without this view.
                Console.WriteLine("Error al asegurar comisiones de vendedores: " + ex.Message);
            }
        }

        /// <summary>
        /// Deja la BD lista antes de intentar la autenticación. Si el esquema del login
        /// está incompleto, delega en <see cref="CrearTodasLasTablas"/> y asegura el
        /// usuario administrador.
        /// </summary>
        public static void AsegurarEsquemaAntesDeLogin()
        {
            // Conexión dedicada a DDL: el esquema se aplica de una vez y en serie.
            using var _ = IxriZo.Sincronizacion.EscrituraDeEsquema.Abrir();

            // Lectura rápida del sentinela con resiliencia: si la BD no responde, no es un
            // "falso": NUNCA se reconstruye por un fallo de conexión; solo se construye si
            // la BD respondió y genuinamente le faltan objetos.
            bool? enUso = EsquemaLoginListo();

            // Null means the database never answered, not that objects are missing; rebuilding
            // here could run DDL against a live database during an outage.
            if (enUso == null)
            {
                Console.WriteLine("[WARN] La BD no respondió al verificar el esquema del login; NO se reconstruye nada. Si la base sigue inaccesible, el login lo reportará.");
                IxriZo.Helpers.AppLogger.Warn("[DatabaseSetup] EsquemaLoginListo sin respuesta tras los reintentos; se OMITE construir el esquema para no reconstruir una base viva por un fallo de conexión.");
                return;
            }

            // True means every login column exists, so nothing is created and the admin user is
            // not rechecked.
            if (enUso == true)
            {
                return;
            }

            Console.WriteLine("[INFO] Esquema incompleto para el login; construyendo esquema base + semilla...");
            // This runs only when the database answered and some login column is missing.
            CrearTodasLasTablas();

            // Siempre debe quedar un usuario administrador para poder entrar.
            AsegurarUsuarioAdmin();
        }

        /// <summary>
        /// true = el esquema del login ya está completo.
        /// false = esquema incompleto → hay que reconstruirlo.
        /// null = la BD NO respondió tras los reintentos: el llamador NO debe reconstruir.
        /// </summary>
        private static bool? EsquemaLoginListo()
        {
            // La lectura de control se hace con conexión NUEVA y reintentos. El sentinela
            // usa COL_LENGTH sobre las columnas de Usuarios que requiere el login.
            const string sql = @"
                    SELECT CASE WHEN
                           COL_LENGTH('dbo.Usuarios','IdTienda')              IS NOT NULL AND
                           COL_LENGTH('dbo.Usuarios','PasswordHash')          IS NOT NULL AND
                           COL_LENGTH('dbo.Usuarios','PasswordSalt')          IS NOT NULL AND
                           COL_LENGTH('dbo.Usuarios','PasswordAlgo')          IS NOT NULL AND
                           COL_LENGTH('dbo.Usuarios','PasswordResetRequired') IS NOT NULL
                      THEN 1 ELSE 0 END";

            // Three tries with a one-second pause between them means a short outage costs about
            // two seconds before returning null.
            const int intentos = 3;
            for (int i = 1; i <= intentos; i++)
            {
                try
                {
                    using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                    using var cmd = new SqlCommand(sql, cnn);
                    // A null scalar counts as 0, so it reads as "incomplete", not "no answer".
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
                catch (Exception exVer)
                {
                    IxriZo.Helpers.AppLogger.Debug($"[DatabaseSetup] EsquemaLoginListo intento {i}/{intentos}: {exVer.Message}");
                    // There is no pause after the last try, so the method returns straight away.
                    if (i < intentos)
                        System.Threading.Thread.Sleep(1000);
                }
            }

            // Sin respuesta tras reintentar: no es un "falso", no sabemos aún.
            return null;
        }

        /// <summary>
        /// PUNTO ÚNICO DE DESPLIEGUE DEL ESQUEMA.
        ///
        /// <para><b>FASE 1 – CREACIÓN DESDE EL BASE SCRIPT.</b> Vía
        /// <see cref="EstandarizarBaseDesdeMainScript"/> se crea el esquema embebido en
        /// IxriZo.Core (tablas, columnas, datos, procedures, triggers, funciones, índices).</para>
        ///
        /// <para><b>FASE 2 – APLICAR EVOLUCIÓN AL ESQUEMA.</b> Sobre ese esquema se aplican
        /// los esquemas por módulo, migraciones incrementales y helpers
        /// (<see cref="AplicarMigracionesYHelpersDeModulos"/>). Idempotentes por naturaleza.</para>
        ///
        /// <para><b>FASE 3 – SEMILLA MÍNIMA OPERATIVA.</b> <see cref="AsegurarFormasPagoComunes"/>,
        /// datos iniciales de ventas, Cliente Público General, etc.</para>
        ///
        /// <para>Ejecutarlo donde ya corra el sistema es inocuo: cada objeto solo se crea si
        /// falta.</para>
        /// </summary>
        public static void CrearTodasLasTablas()
        {
            // Evidencia ANTES/DESPUÉS de columnas críticas.
            var reporteAntes = CapturarEstadoColumnasCriticas();

            // Phase 1 has to run first: the steps after it add columns, keys and views to tables
            // this step creates.
            EstandarizarBaseDesdeMainScript();          // Fase 1 – Del BASE SCRIPT
            // Fase 2: núcleo operativo por módulo (service idempotente propio de cada tabla).
            SincronizarEsquemaBD();                     // tabla Productos + historia
            // This is placed before the module steps, which can rely on dbo.fn_TZ_ahora.
            IxriZo.Configuracion.HorarioSqlHelper.AsegurarFuncionSiFalta();  // dbo.fn_TZ_ahora
            AsegurarEsquemaCajasAlmacen();              // Cajas.IdAlmacen + FK
            AsegurarEsquemaCorteCaja();
            CierreCajaService.AsegurarEsquema();
            CrearTablasArticulos();                     // Articulos + Categorias/Familias/Subfamilias + EstatusArticulo
            CrearTablaArticulosProveedor();             // ArticulosProveedor
            CrearTablasVentas();                        // FormasDePago + FormasPagoVenta + Ventas + DetalleVenta (+ indices y catalogo base)
            CrearTablasCompras();                       // Compras + DetalleCompra (+ indices FK)
            AsegurarTablasMovimientosCxcCxp();          // Pagos CxC/CxP + detalles + estados_cuenta_movimiento
            CrearTablasListasPrecios();                 // ListasPrecios + Precios
            // This must come after CrearTablasListasPrecios, because it copies into the Precios
            // tables that step creates.
            MigrarPreciosLegacyAUnificado();            // copia los precios del Articulo a la nueva tabla
            CrearTablasArqueoCaja();                    // ArqueosCaja + ArqueoCajaDetalle
            CrearTablaMovimientosCaja();                // MovimientosCaja + TiposMovimientoCaja (gastos/retiros/entradas)
            CrearTablasCotizacionesPedidos();           // Cotizaciones + DetalleCotizacion + Pedidos + DetallePedido
            AsegurarEsquemaTrazabilidad();
            Trazabilidad.TrazabilidadSchemaHelper.AsegurarEsquema();
            AsegurarEsquemaModulosAdicionales();
            // The login tables are checked here, again after the base script, so columns the
            // sentinel looks for exist by the end of the run.
            AsegurarTablaUsuarios();
            AsegurarTablaUsuarioCajas();
            CrearTablaPlantillasImpresion();
            CrearTablaSeriesFolios();
            CrearTablaActivacion();
            Recargas.RecargaRepository.AsegurarTablaRecargasEmida();
            Recargas.RecargaRepository.AsegurarTablasEmidaCatalogoYConfiguracion();
            Configuracion.ConfiguracionSchemaHelper.AsegurarTablas();
            // This runs after the Ventas and Usuarios tables are created; the view part is skipped
            // when any of its three tables is missing.
            AsegurarComisionesVendedores();
            CrearVistasConsultas();
            AsegurarCamposClaveYCFDI();
            AsegurarCamposCFDI40();
            AsegurarProcedimientoCamposObservacionesDocumento();
            AsegurarTablaVistasPersonalizadas();
            InsertarVistasPersonalizadasIniciales();
            AsegurarConsultaCompuestosInventario();
            // This runs last among the schema steps so the "after" snapshot below shows its
            // effect.
            EstandarizarColumnasCriticas();

            // Reporte ANTES/DESPUÉS de columnas críticas.
            var reporteDespues = CapturarEstadoColumnasCriticas();
            ImprimirReporteEstandarizacion(reporteAntes, reporteDespues);
            // Seed data is inserted only after the whole schema exists.
            AsegurarFormasPagoComunes();
            AsegurarDatosInicialesVentas();
            // This runs last, so the price view is rebuilt after every list-creating step. It
            // opens its own schema-writing scope even when called from
            // AsegurarEsquemaAntesDeLogin, which already holds one.
            AplicarMigracionesYHelpersDeModulos();      // migraciones + helpers de módulos
        }

        /// <summary>
        /// Aplica migraciones versionadas y los esquemas de cada módulo. Cada paso queda
        /// aislado en <see cref="EjecutarHelper"/>: si uno falla, los demás siguen
        /// aplicándose y se reporta cuál falló. Todos son idempotentes y seguros de
        /// re-ejecutar.
        /// </summary>
        public static void AplicarMigracionesYHelpersDeModulos()
        {
            // Conexión dedicada a DDL: los helpers idempotentes terminan de una vez.
            using var _escrituraDeEsquema = IxriZo.Sincronizacion.EscrituraDeEsquema.Abrir();

            try
            {
                Console.WriteLine();
                Console.WriteLine("=== Aplicando migraciones versionadas (idempotente) ===");
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                // Failures inside the migration runner that throw are caught below as a single
                // message; the module helpers still run afterward.
                foreach (var linea in IxriZo.Configuracion.MigrationRunner.AplicarTodasIdempotente(cnn))
                {
                    Console.WriteLine(linea);
                }
            }
            catch (Exception exMig)
            {
                Console.WriteLine("Migraciones versionadas: " + exMig.Message);
            }

            Console.WriteLine();
            Console.WriteLine("=== Esquemas por módulo ===");

            // Each helper is isolated, so one failure does not stop the rest. The order still
            // matters where a later helper reads objects an earlier one creates.
            EjecutarHelper("Articulos (avanzado)", () => Articulos.ArticulosSchemaHelper.AsegurarEsquemaAvanzado());
            EjecutarHelper("Precios",            () => Precios.PreciosSchemaHelper.AsegurarEsquema());
            EjecutarHelper("Configuración",      () => Configuracion.ConfiguracionSchemaHelper.AsegurarTablas());
            EjecutarHelper("CFDI XML compras",   () => Compras.CfdiXml.CfdiXmlSchemaHelper.AsegurarEsquema());
            EjecutarHelper("Orden de compra",    () => Compras.OrdenCompraSchemaHelper.AsegurarEsquema());
            EjecutarHelper("Trazabilidad",       () => Trazabilidad.TrazabilidadSchemaHelper.AsegurarEsquema());
            EjecutarHelper("Farmacia/Recetas",   () => Farmacia.RecetasSchemaHelper.AsegurarEsquema());
            EjecutarHelper("Cobranza",           () => Cobranza.CobranzaSchemaHelper.AsegurarEsquema());
            EjecutarHelper("Cuentas por Pagar",  () => CuentasPorPagar.CxPSchemaHelper.AsegurarEsquema());
            EjecutarHelper("Alertas de stock",   () => Inventario.AlertasStockSchemaHelper.AsegurarEsquema());
            EjecutarHelper("Conteo de inventario", () => Inventario.ConteoInventarioSchemaHelper.AsegurarTablas());
            EjecutarHelper("Movimientos de caja", () => Cajas.MovimientosCajaSchemaHelper.AsegurarTipoMovimientoNoNulo());
            EjecutarHelper("CFDI: XML y PDF timbrados", () => Fiscal.CFDIService.AsegurarEsquemaAlmacenamiento());
            EjecutarHelper("Vistas guardadas por usuario", () => Consultas.VistasService.AsegurarEsquema());
            EjecutarHelper("Plantillas de impresión", () => new Impresion.PlantillaImpresionService().ReasegurarEsquemaYSemilla());
            EjecutarHelper("Permisos (catálogo)", () => Security.PermisosSeeder.Sincronizar());
            EjecutarHelper("Catálogos SAT (CFDI)", () => CFDI.SatCatalogosSchemaHelper.AsegurarEsquema());
            EjecutarHelper("Cliente Público General", () =>
            {
                using var cnnPub = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                Configuracion.DatabaseInstallerService.SeedClientePublicoGeneral(cnnPub);
            });
            EjecutarHelper("Hora local (zona horaria)", () =>
            {
                var rHorario = Configuracion.HorarioSqlHelper.Aplicar(
                    explicito: false,
                    segundosRecorrido: SegundosPorLoteMainScript);
                if (!rHorario.SinFallas)
                {
                    // Throwing turns partial failures into a "FALLO" line through EjecutarHelper,
                    // instead of the generic "OK".
                    throw new InvalidOperationException(rHorario.Resumen());
                }

                Console.WriteLine("       " + rHorario.Resumen());
            });

            // La vista de Artículos->Lista de Precios es DINÁMICA CON LAS LISTAS:
            // una columna por cada lista de precios activa. Para que las listas creadas
            // desde la app aparezcan, se recrea la vista al cierre.
            EjecutarHelper("Vista Lista de Precios (dinámica)", AsegurarVistaPreciosArticulos);
        }

        private static void EjecutarHelper(string nombre, Action accion)
        {
            try
            {
                accion();
                Console.WriteLine($"  OK   {nombre}");
            }
            catch (Exception ex)
            {
                // Only the message is printed; the stack trace and inner exceptions are lost, and
                // the caller never learns that a step failed.
                Console.WriteLine($"  FALLO {nombre}: {ex.Message}");
            }
        }

        /// <summary>
        /// Recrea <c>vw_precios_articulos</c> para que sea dinámica con las listas de precios:
        /// una columna por cada lista activa, con su precio tomado de <c>Precios</c>
        /// (menor cantidad mínima).
        /// </summary>
        /// <remarks>
        /// <para>
        /// La vista se genera desde el catálogo; no se edita a mano. Se aplica con
        /// <c>CREATE OR ALTER</c>. Solo toca la vista, no datos.
        /// </para>
        /// <para>
        /// Usa los nombres fijos del esquema del POS: tablas <c>ListasPrecios</c>, <c>Precios</c>,
        /// <c>Articulos</c>, <c>Categorias</c>, <c>Familias</c>, <c>Subfamilias</c>, con
        /// <c>Nombre</c>, <c>Clave</c>, <c>ArticuloId</c>, <c>ListaPrecioId</c>, <c>Precio</c>,
        /// <c>CantidadMinima</c>, <c>Activo</c>. Las PK (<c>IdListaPrecio</c>, <c>IdCategoria</c>…)
        /// no aparecen porque son internas.
        /// </para>
        /// </remarks>
        private static void AsegurarVistaPreciosArticulos()
        {
            // Conexión dedicada y cerrada aquí mismo.
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();

            // This reuses the method's single open connection instead of opening one per check
            // like TableExists.
            bool Existe(string tabla)
            {
                using var c = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cnn);
                c.Parameters.AddWithValue("@t", "dbo." + tabla);
                return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
            }

            // Las tablas base son obligatorias para que la vista pueda referenciarlas;
            // si falta alguna, salimos sin tocar la vista.
            if (!Existe("Articulos") || !Existe("Precios") || !Existe("ListasPrecios"))
                return;

            // Universo de listas (respetando Activo) en el orden del catálogo.
            var listas = new List<(int Id, string Nombre)>();
            // Inactive lists are left out, so they get no column; the view only changes when this
            // method runs again, not when a list is added.
            using (var lista = new SqlCommand(
                "SELECT IdListaPrecio, ISNULL(NULLIF(LTRIM(RTRIM(Nombre)),''),CONCAT('Lista ',IdListaPrecio)) AS Nombre " +
                "FROM dbo.ListasPrecios WHERE ISNULL(Activo,1)=1 ORDER BY IdListaPrecio", cnn))
            using (var reader = lista.ExecuteReader())
            {
                while (reader.Read())
                {
                    // The name is already non-empty from the SQL fallback; the empty-string
                    // default only guards the null case on the .NET side.
                    listas.Add((Convert.ToInt32(reader["IdListaPrecio"]), reader["Nombre"]?.ToString() ?? ""));
                }
            }

            // Nombres de columna seguros y únicos. Evitamos colisionar con las columnas
            // fijas del SELECT (Clave, Nombre, PrecioVenta, Costo, ListasPrecios, etc.).
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Clave", "Nombre", "Descripcion", "PrecioVenta", "Costo",
                "CategoriaNombre", "FamiliaNombre", "SubfamiliaNombre", "ListasPrecios"
            };

            var columnas = new System.Text.StringBuilder();
            foreach (var lp in listas)
            {
                // The used-names set is shared across all lists, so two lists with the same name
                // get distinct columns, and a list named like a fixed column (for example "Costo")
                // becomes "Costo (2)".
                string nombreCol = NombreColumnaSeguro(lp.Nombre, lp.Id, usados);

                // Precio de la lista: la fila de la cantidad mínima más baja,
                // como subconsulta escalar.
                columnas.Append($@",
    (SELECT TOP 1 p.Precio FROM dbo.Precios p WHERE p.ArticuloId = a.IdArticulo AND p.ListaPrecioId = {lp.Id} AND ISNULL(p.Activo,1)=1 ORDER BY p.CantidadMinima) AS [{nombreCol.Replace("]", "]]")}]");
            }

            // Agregado STRING_AGG con una tabla derivada correlacionada con el artículo externo.
            string combinadas = ",\r\n    (SELECT STRING_AGG(CONCAT(lp.Nombre, N'=', CONVERT(NVARCHAR(20), CAST(x.Precio AS DECIMAL(18,2)))), N' | ')\r\n     FROM (SELECT pr.ListaPrecioId, pr.Precio,\r\n                  ROW_NUMBER() OVER (PARTITION BY pr.ListaPrecioId ORDER BY pr.CantidadMinima) AS rn\r\n           FROM dbo.Precios pr WHERE pr.ArticuloId = a.IdArticulo AND ISNULL(pr.Activo,1)=1) x\r\n     JOIN dbo.ListasPrecios lp ON lp.IdListaPrecio = x.ListaPrecioId\r\n     WHERE x.rn = 1) AS ListasPrecios";

            // CREATE OR ALTER replaces the whole column set each run, so a removed or deactivated
            // list drops its column; anything that reads this view by column position breaks when
            // lists change.
            using var cmd = new SqlCommand($@"CREATE OR ALTER VIEW dbo.vw_precios_articulos AS
SELECT
    a.Clave,
    a.Nombre,
    ISNULL(a.Descripcion, N'') AS Descripcion,
    a.PrecioVenta,
    a.Costo,
    ISNULL(c.Nombre,  N'') AS CategoriaNombre,
    ISNULL(f.Nombre,  N'') AS FamiliaNombre,
    ISNULL(sf.Nombre, N'') AS SubfamiliaNombre{columnas}{combinadas}
FROM dbo.Articulos a
LEFT JOIN dbo.Categorias  c  ON c.IdCategoria   = a.IdCategoria
LEFT JOIN dbo.Familias    f  ON f.IdFamilia     = a.IdFamilia
LEFT JOIN dbo.Subfamilias sf ON sf.IdSubfamilia = a.IdSubfamilia", cnn);

            cmd.ExecuteNonQuery();
            Console.WriteLine($"[OK] vw_precios_articulos ({listas.Count} listas de precios)");
        }

        /// <summary>
        /// Prepara un nombre de lista de precios como nombre de columna seguro (sin "[" "]"),
        /// recortado y único dentro del SELECT.
        /// </summary>
        private static string NombreColumnaSeguro(string nombre, int id, HashSet<string> usados)
        {
            // Brackets are stripped here even though the caller also escapes "]"; the name also
            // goes through the used-names set, and a bracket-free name compares the same way there
            // as it is written in the view.
            string seguro = (nombre ?? string.Empty).Replace("[", "").Replace("]", "").Trim();
            // A name that is empty after trimming falls back to "Lista <id>", which matches the
            // fallback the catalog query already applies, e.g. id 7 gives "Lista 7".
            if (seguro.Length == 0) seguro = "Lista " + id;
            // Cutting to 100 characters keeps the name well under the 128-character limit SQL
            // Server sets on identifiers.
            if (seguro.Length > 100) seguro = seguro.Substring(0, 100);

            // The untouched base name is kept so each retry builds its suffix from it.
            string baseName = seguro;
            int n = 2;
            while (!usados.Add(seguro)) seguro = $"{baseName} ({n++})";
            return seguro;
        }

        // Respaldo idempotente que agrega la columna Observaciones a los documentos que no la tengan.
        public static void AsegurarProcedimientoCamposObservacionesDocumento()
        {
            try
            {
                // The procedure checks for each table, so missing document tables are skipped
                // without error.
                ExecuteNonQuery(@"
CREATE OR ALTER PROCEDURE [dbo].[spAsegurarCamposObservacionesDocumento]
AS
BEGIN
    SET NOCOUNT ON;

    IF OBJECT_ID('dbo.Ventas', 'U') IS NOT NULL
       AND COL_LENGTH('dbo.Ventas', 'Observaciones') IS NULL
        ALTER TABLE [dbo].[Ventas] ADD [Observaciones] NVARCHAR(1000) NULL;

    IF OBJECT_ID('dbo.Facturas', 'U') IS NOT NULL
       AND COL_LENGTH('dbo.Facturas', 'Observaciones') IS NULL
        ALTER TABLE [dbo].[Facturas] ADD [Observaciones] NVARCHAR(1000) NULL;

    IF OBJECT_ID('dbo.Cotizaciones', 'U') IS NOT NULL
       AND COL_LENGTH('dbo.Cotizaciones', 'Observaciones') IS NULL
        ALTER TABLE [dbo].[Cotizaciones] ADD [Observaciones] NVARCHAR(1000) NULL;

    IF OBJECT_ID('dbo.Pedidos', 'U') IS NOT NULL
       AND COL_LENGTH('dbo.Pedidos', 'Observaciones') IS NULL
        ALTER TABLE [dbo].[Pedidos] ADD [Observaciones] NVARCHAR(1000) NULL;
END");

                // It runs right after creation, so the columns get added even if nothing else
                // calls the procedure.
                ExecuteNonQuery("EXEC [dbo].[spAsegurarCamposObservacionesDocumento]");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al asegurar procedimiento/campos de observaciones: " + ex.Message);
            }
        }

        public static void AsegurarEsquemaCajasAlmacen()
        {
            try
            {
                // Inside a batch, RETURN ends the whole statement without error, so a missing
                // Cajas or warehouses table just leaves things as they are.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Cajas', 'U') IS NULL
    RETURN;

IF COL_LENGTH('dbo.Cajas', 'IdAlmacen') IS NULL
    ALTER TABLE dbo.Cajas ADD IdAlmacen INT NULL;

DECLARE @TablaAlmacenes SYSNAME = NULL;
IF OBJECT_ID('dbo.Almacenes', 'U') IS NOT NULL SET @TablaAlmacenes = 'Almacenes';
ELSE IF OBJECT_ID('dbo.almacenes', 'U') IS NOT NULL SET @TablaAlmacenes = 'almacenes';

IF @TablaAlmacenes IS NULL
    RETURN;

DECLARE @ColumnaId SYSNAME = NULL;
SELECT TOP 1 @ColumnaId = c.name
FROM sys.columns c
WHERE c.object_id = OBJECT_ID('dbo.' + @TablaAlmacenes)
  AND c.name IN ('IdAlmacen', 'id', 'Id', 'id_almacen')
ORDER BY CASE c.name
    WHEN 'IdAlmacen' THEN 0
    WHEN 'id' THEN 1
    WHEN 'Id' THEN 2
    WHEN 'id_almacen' THEN 3
    ELSE 4
END;

IF @ColumnaId IS NULL
    RETURN;

IF NOT EXISTS (
    SELECT 1
    FROM sys.foreign_keys
    WHERE name = 'FK_Cajas_Almacenes_IdAlmacen'
      AND parent_object_id = OBJECT_ID('dbo.Cajas'))
BEGIN
    DECLARE @sql NVARCHAR(MAX) = N'
ALTER TABLE dbo.Cajas WITH NOCHECK
ADD CONSTRAINT FK_Cajas_Almacenes_IdAlmacen
FOREIGN KEY (IdAlmacen) REFERENCES dbo.' + QUOTENAME(@TablaAlmacenes) + N'(' + QUOTENAME(@ColumnaId) + N')';
    EXEC sp_executesql @sql;
END");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al asegurar IdAlmacen en Cajas: " + ex.Message);
            }
        }

        /// <summary>
        /// Tabla de formatos/layouts para Impresiones y Reportes.
        /// Guarda el diseño (template) del ticket o reporte en la columna
        /// plantilla_layout (VARBINARY(MAX)).
        /// </summary>
        public static void CrearTablaPlantillasImpresion()
        {
            try
            {
                // The CREATE TABLE already has id_caja; the later ALTER only covers tables created
                // before that column existed.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[plantillas_impresion]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[plantillas_impresion](
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [id_caja] INT NULL,
        [nombre] NVARCHAR(150) NOT NULL,
        [tipo_documento] NVARCHAR(50) NOT NULL,
        [plantilla_layout] VARBINARY(MAX) NOT NULL,
        [activo] BIT NOT NULL DEFAULT 1,
        [fecha_creacion] DATETIME NOT NULL DEFAULT GETDATE()
    )
END");

                // Migración: id_caja (asociación de plantilla a caja específica). NULL = plantilla general.
                ExecuteNonQuery(@"
IF COL_LENGTH('dbo.plantillas_impresion', 'id_caja') IS NULL
BEGIN
    ALTER TABLE [dbo].[plantillas_impresion] ADD [id_caja] INT NULL;
END

IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_plantillas_impresion_tipo_caja_activo'
      AND object_id = OBJECT_ID(N'[dbo].[plantillas_impresion]'))
BEGIN
    CREATE INDEX [IX_plantillas_impresion_tipo_caja_activo]
    ON [dbo].[plantillas_impresion]([tipo_documento], [id_caja], [activo]);
END");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al crear plantillas_impresion: " + ex.Message);
            }
        }

        /// <summary>
        /// Tabla de control de consecutivos por tipo de documento y número de caja.
        /// </summary>
        public static void CrearTablaSeriesFolios()
        {
            try
            {
                // The unique pair means each document type and register has exactly one counter
                // row.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[series_folios]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[series_folios](
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [tipo_documento] NVARCHAR(10) NOT NULL,
        [numero_caja] INT NOT NULL,
        [ultimo_consecutivo] INT NOT NULL DEFAULT 0,
        [fecha_actualizacion] DATETIME NOT NULL DEFAULT GETDATE(),
        CONSTRAINT [UQ_series_folios_tipo_caja] UNIQUE ([tipo_documento], [numero_caja])
    )
END");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al crear series_folios: " + ex.Message);
            }
        }
    }
}
