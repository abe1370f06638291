using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion;

internal static partial class Migrations
{
    /// <summary>Migración V637: Activos fijos y su depreciación.</summary>
    internal static void V637_ActivosFijos(SqlConnection c, SqlTransaction tx)
    {
        // El CATÁLOGO del bien, con lo que ya sabe ANTES de haber depreciado uno: la tasa fiscal y
        // las cuentas que lo alojan. Las cuentas van por tipo de bien, no en la configuración global.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.TiposBienActivo','U') IS NULL
CREATE TABLE dbo.TiposBienActivo (
    IdTipo                      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_TiposBienActivo PRIMARY KEY,
    Nombre                      NVARCHAR(120)  NOT NULL,
    -- El por ciento MAXIMO de deduccion anual de la Ley del ISR (arts. 33 a 35). Es para la
    -- DECLARACION, no para el libro.
    TasaFiscalAnual             DECIMAL(9,4)   NOT NULL CONSTRAINT DF_TiposBienActivo_Tasa DEFAULT(0),
    -- La vida util que la EMPRESA le reconoce al bien, en meses. Es la del LIBRO, y casi nunca
    -- coincide con la tasa fiscal.
    MesesVidaUtil               INT            NOT NULL CONSTRAINT DF_TiposBienActivo_Vida DEFAULT(0),
    CuentaActivo                NVARCHAR(150)  NOT NULL CONSTRAINT DF_TiposBienActivo_CtaA DEFAULT(N''),
    CuentaDepreciacionAcumulada NVARCHAR(150)  NOT NULL CONSTRAINT DF_TiposBienActivo_CtaD DEFAULT(N''),
    CuentaGasto                 NVARCHAR(150)  NOT NULL CONSTRAINT DF_TiposBienActivo_CtaG DEFAULT(N''),
    -- Falso para lo que NO se deprecia. El caso que importa es el TERRENO: no es activo fijo
    -- depreciable, asi que depreciarlo genera un gasto que la autoridad no reconoce — y el asiento
    -- esta bien formado, asi que la balanza cuadra igual.
    Deprecia                    BIT            NOT NULL CONSTRAINT DF_TiposBienActivo_Dep DEFAULT(1),
    Orden                       INT            NOT NULL CONSTRAINT DF_TiposBienActivo_Orden DEFAULT(0),
    Activo                      BIT            NOT NULL CONSTRAINT DF_TiposBienActivo_Act DEFAULT(1)
);");

        // Has to be created after TiposBienActivo, because FK_ActivosFijos_Tipo points to it. The
        // IF OBJECT_ID guard leaves an existing table exactly as it is, even if it lacks columns
        // added later to this definition.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ActivosFijos','U') IS NULL
CREATE TABLE dbo.ActivosFijos (
    IdActivo               INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ActivosFijos PRIMARY KEY,
    Descripcion            NVARCHAR(250) NOT NULL,
    IdTipo                 INT           NOT NULL,
    -- El Monto Original de la Inversion, SIN IVA (el IVA es acreditable y no es costo del bien) y
    -- sin actualizar JAMAS: la contabilidad lleva costo historico.
    Moi                    DECIMAL(18,4) NOT NULL CONSTRAINT DF_ActivosFijos_Moi DEFAULT(0),
    FechaAdquisicion       DATE          NOT NULL,
    -- 0 = en uso, 1 = vendido, 2 = baja. Un activo que ya no esta deja de depreciar DESDE el mes
    -- de la baja: lo que ya no esta no se gasta.
    Estado                 TINYINT       NOT NULL CONSTRAINT DF_ActivosFijos_Estado DEFAULT(0),
    FechaBaja              DATE          NULL,
    MotivoBaja             NVARCHAR(300) NULL,
    -- CACHEADA desde dbo.DepreciacionActivo, con el servicio como UNICO escritor. Se puede
    -- reconstruir sumando los renglones, que es lo que la hace auditable.
    DepreciacionAcumulada  DECIMAL(18,4) NOT NULL CONSTRAINT DF_ActivosFijos_Acum DEFAULT(0),
    -- De donde salio el bien, para poder reconstruirlo frente a quien pregunta.
    Referencia             NVARCHAR(100) NULL,
    NumeroSerie            NVARCHAR(100) NULL,
    Ubicacion              NVARCHAR(200) NULL,
    IdTienda               INT           NULL,
    Activo                 BIT           NOT NULL CONSTRAINT DF_ActivosFijos_Act DEFAULT(1),
    FechaCreacion          DATETIME      NOT NULL CONSTRAINT DF_ActivosFijos_FCrea DEFAULT dbo.fn_HoraLocal(),
    CONSTRAINT FK_ActivosFijos_Tipo FOREIGN KEY (IdTipo) REFERENCES dbo.TiposBienActivo(IdTipo)
);");

        // El renglon de la cedula mensual: uno por activo y mes. Cargo a Depreciacion/Amortizacion del
        // Ejercicio; abono a Depreciacion Acumulada / Amortizacion Acumulada.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.DepreciacionActivo','U') IS NULL
CREATE TABLE dbo.DepreciacionActivo (
    IdDepreciacion INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DepreciacionActivo PRIMARY KEY,
    IdActivo       INT           NOT NULL,
    Ejercicio      INT           NOT NULL,
    Mes            INT           NOT NULL,
    Importe        DECIMAL(18,4) NOT NULL CONSTRAINT DF_DepreciacionActivo_Imp DEFAULT(0),
    -- El acumulado AL CIERRE de ese mes. Se guarda aunque sea derivable, por lo mismo que el kardex
    -- guarda su existencia: reconstruirlo sumando desde el principio es lo que nadie hace al
    -- atender una llamada.
    AcumuladaAlCierre DECIMAL(18,4) NOT NULL CONSTRAINT DF_DepreciacionActivo_Acum DEFAULT(0),
    -- La poliza del libro unico que lo asento. NULL mientras no se haya contabilizado.
    IdPoliza       INT           NULL,
    FechaCreacion  DATETIME      NOT NULL CONSTRAINT DF_DepreciacionActivo_FCrea DEFAULT dbo.fn_HoraLocal(),
    CONSTRAINT FK_DepreciacionActivo_Activo FOREIGN KEY (IdActivo)
        REFERENCES dbo.ActivosFijos(IdActivo)
);");

        // UN SOLO RENGLON por activo y mes de calendario: no corre dos veces el mismo mes.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.DepreciacionActivo','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_DepreciacionActivo_Mes'
                                               AND object_id = OBJECT_ID(N'dbo.DepreciacionActivo'))
    CREATE UNIQUE INDEX UX_DepreciacionActivo_Mes
        ON dbo.DepreciacionActivo (IdActivo, Ejercicio, Mes);");

        // Covers lookups by period (year and month) without reading the base table. This is the
        // access the monthly depreciation run uses. The unique index above is ordered by asset
        // first and does not help here.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.DepreciacionActivo','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_DepreciacionActivo_Periodo'
                                               AND object_id = OBJECT_ID(N'dbo.DepreciacionActivo'))
    CREATE NONCLUSTERED INDEX IX_DepreciacionActivo_Periodo
        ON dbo.DepreciacionActivo (Ejercicio, Mes) INCLUDE (IdActivo, Importe, IdPoliza);");

        // La tabla del INPC para las Cedulas Anuales de Ajuste por Inflacion.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Inpc','U') IS NULL
CREATE TABLE dbo.Inpc (
    Ejercicio INT            NOT NULL,
    Mes       INT            NOT NULL,
    Valor     DECIMAL(18,6)  NOT NULL,
    CONSTRAINT PK_Inpc PRIMARY KEY (Ejercicio, Mes)
);");

        // Los siete tipos de ejemplo, con su tasa de la LISR; solo si el catálogo está vacío.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.TiposBienActivo','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.TiposBienActivo)
INSERT INTO dbo.TiposBienActivo (Nombre, TasaFiscalAnual, MesesVidaUtil, Deprecia, Orden)
VALUES (N'Terrenos',                              0, 0,   0, 10),
       (N'Construcciones',                        5, 480, 1, 20),
       (N'Mobiliario y equipo de oficina',       10, 120, 1, 30),
       (N'Equipo de cómputo',                    30, 72,  1, 40),
       (N'Equipo de transporte',                 25, 60,  1, 50),
       (N'Maquinaria y equipo',                  10, 120, 1, 60),
       (N'Dados, troqueles, moldes y herramental', 35, 48, 1, 70);");
    }

    /// <summary>Migración V639: Pantallas en el menú para los activos fijos.</summary>
    internal static void V639_ActivosFijosMenu(SqlConnection c, SqlTransaction tx)
    {
        // (Nombre en el menú, clase de la pantalla, grupo, orden)
        foreach ((string Item, string Form, string Grupo, int Orden) in new[]
        {
            ("Depreciación de activos fijos", "Contabilidad.FrmDepreciacion",     "Pólizas",   170),
            ("Tipos de bien de activo fijo",  "Contabilidad.FrmTiposBienActivo", "Catálogos", 240),
            ("Activos fijos",                 "Contabilidad.FrmActivosFijos",    "Catálogos", 250),
        })
        {
            // The screen is not inserted if the Contabilidad module already has that menu name or
            // that form, even if the other value differs. orden_modulo copies the lowest one the
            // module already uses, so the new screen falls under the same module heading. With no
            // Contabilidad rows yet, it uses 5.
            using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                    WHERE modulo = N'Contabilidad'
                      AND (nombre_item = @item OR formulario_consulta = @form))
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    SELECT N'Contabilidad', @item, N'', NULL, N'CONSULTA', 1,
           ISNULL((SELECT MIN(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = N'Contabilidad'), 5),
           @orden, @form, NULL;", c, tx);
            // The values go in as parameters. That way screen names with accents or quotes don't
            // touch the SQL text, unlike the later UPDATEs, which put the form into the string.
            cmd.Parameters.AddWithValue("@item",  Item);
            cmd.Parameters.AddWithValue("@form",  Form);
            cmd.Parameters.AddWithValue("@orden", Orden);
            cmd.ExecuteNonQuery();

            // El candado: solo si la pantalla aún no tiene permiso.
            var f = Form.Replace("'", "''");
            // Only fills a permission that is NULL or blank. A permission assigned by hand is
            // kept, and a rerun changes nothing. The SQL is written with doubled quotes because
            // EjecutarSiColumna receives it as text.
            EjecutarSiColumna(c, tx, "VistasPersonalizadas", "permiso", $@"
UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_CONT_ACTIVOS_FIJOS''
 WHERE modulo = N''Contabilidad'' AND formulario_consulta = N''{f}''
   AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'''');");

            // Cada pantalla bajo su grupo, si aún no tiene uno.
            var grupo = Grupo.Replace("'", "''");
            // Same rule as the permission. Only screens with no group get one, so a screen moved
            // by hand stays in its group.
            EjecutarSiColumna(c, tx, "VistasPersonalizadas", "subgrupo", $@"
UPDATE dbo.VistasPersonalizadas SET subgrupo = N''{grupo}''
 WHERE modulo = N''Contabilidad'' AND formulario_consulta = N''{f}''
   AND (subgrupo IS NULL OR LTRIM(RTRIM(subgrupo)) = N'''');");
        }

        // La fila CONCEDE: un permiso sin fila no se ve en el árbol de pantallas. Se alinea a los
        // roles que ya capturan (FUNC_CONT_CAPTURA).
        foreach ((string Col, string Tabla) r in new[] { ("IdRol", "RolPermisos"), ("Rol", "RolPermisos") })
            Exec(c, tx, $@"
IF OBJECT_ID('dbo.{r.Tabla}','U') IS NOT NULL
   AND COL_LENGTH('dbo.{r.Tabla}','{r.Col}')   IS NOT NULL
   AND COL_LENGTH('dbo.{r.Tabla}','Permiso') IS NOT NULL
    EXEC(N'
        INSERT INTO dbo.{r.Tabla} ({r.Col}, Permiso)
        SELECT DISTINCT rc.{r.Col}, N''FUNC_CONT_ACTIVOS_FIJOS''
          FROM dbo.{r.Tabla} rc
         WHERE rc.Permiso = N''FUNC_CONT_CAPTURA''
           AND NOT EXISTS (SELECT 1 FROM dbo.{r.Tabla} ry
                            WHERE ry.{r.Col} = rc.{r.Col}
                              AND ry.Permiso = N''FUNC_CONT_ACTIVOS_FIJOS'')');");
    }

    /// <summary>
    /// Migración V668: el catálogo SAT de la cuenta 403-01-000 (<b>Sobrantes</b>)
    /// declaraba el 700.01 — la cuenta del <b>costo</b> — y los ingresos de este
    /// catálogo salían en el Código Agrupador como un gasto.
    /// </summary>
    /// <remarks>
    /// Se identifica por el <b>par</b> código + agrupador actual: un cliente que ya
    /// reclasificó su cuenta no se vuelve a tocar.
    /// </remarks>
    internal static void V668_AgrupadoresYSobrantes(SqlConnection c, SqlTransaction tx)
    {
        // Checks the table first and then the column. Without CodigoAgrupador there is nothing to
        // correct, but the menu screen below is still registered.
        if (Existe(c, tx, "dbo.CuentasContables", null) && Existe(c, tx, "dbo.CuentasContables", "CodigoAgrupador"))
        {
            // Each tuple holds (account, expected name, grouping code the update expects, grouping
            // code it writes). Subaccounts like 106-01-000 are listed on their own, because the
            // update only matches the exact code.
            var cambios = new (string Codigo, string Nombre, string Viejo, string Nuevo)[]
            {
                ("106-01",     "Deudores diversos",                       "107.01", "107.05"),
                ("106-01-000", "Deudores por terminal bancaria (TPV)",    "107.01", "107.05"),
                ("106-02",     "Plataformas externas",                    "107.01", "107.05"),
                ("106-02-000", "Plataforma externa por cobrar",           "107.01", "107.05"),
                ("106-03",     "Otros deudores",                          "107.01", "107.05"),
                ("106-03-000", "Otros cargos a clientes y proveedores",   "107.01", "107.05"),
                ("106-04",     "Deudores por venta de activo fijo",       "107.01", "107.05"),
                ("106-04-000", "Deudores por venta de activo fijo",       "107.01", "107.05"),
                ("205-01",     "Acreedores diversos",                     "205.01", "205.06"),
                ("205-01-000", "Otros abonos a clientes y proveedores",   "205.01", "205.06"),

                // Sobrantes de caja, redondeo, puntos de lealtad y venta o baja de ACTIVO FIJO:
                // estaban declarados bajo el agrupador del costo.
                ("403",        "Otros ingresos",                      "700",    "704"),
                ("403-01",     "Otros ingresos",                      "700.01", "704.23"),
                ("403-01-000", "Sobrantes de caja por aclarar",       "700.01", "704.23"),
                ("403-02",     "Ajustes por redondeo",                "700.01", "704.23"),
                ("403-02-000", "Ajuste por redondeo",                 "700.01", "704.23"),
                ("403-03",     "Puntos de lealtad caducados",         "700.01", "401.01"),
                ("403-03-000", "Puntos de lealtad caducados",         "700.01", "401.01"),
                ("403-04",     "Utilidad en venta de activo fijo",    "700.01", "704.09"),
                ("403-04-000", "Utilidad en venta de activo fijo",    "700.01", "704.09"),
                ("404",        "Otros gastos",                        "700",    "703"),
                ("404-01",     "Pérdida en venta o baja de activo fijo", "700.01", "703.09"),
                ("404-01-000", "Pérdida en venta o baja de activo fijo", "700.01", "703.09"),
            };
            // La clasificación (`Tipo`) de una cuenta que pasa de un agrupador 7xx a uno 4xx
            // se corrige a Ingresos cuando estaba en 'Otros resultados'.
            bool conTipo = Existe(c, tx, "dbo.CuentasContables", "Tipo");
            // The change is identified by code, trimmed name and current grouping code together.
            // Once a row has been moved to Nuevo, Viejo no longer matches, so a rerun does
            // nothing. An account the customer renamed or reclassified is not touched.
            foreach ((string Codigo, string Nombre, string Viejo, string Nuevo) in cambios)
            {
                // Solo cuando el agrupador pasa del costo (7) a ingresos (4).
                string tipo = conTipo && Nuevo.StartsWith('4') && Viejo.StartsWith('7')
                    ? ", Tipo = CASE WHEN Tipo = N'Otros resultados' THEN N'Ingresos' ELSE Tipo END" : "";
                // The Tipo correction only goes into the SET when the old code starts with 7 and
                // the new one with 4. In this list that is only 403-03 and 403-03-000 (700.01 →
                // 401.01). 704.23 and the other 70x codes do not qualify. Tipo only changes when
                // it said 'Otros resultados'.
                using var cmd = new SqlCommand($@"
UPDATE dbo.CuentasContables
   SET CodigoAgrupador = @nuevo{tipo}
 WHERE Codigo = @cod
   AND LTRIM(RTRIM(ISNULL(Nombre, N''))) = @nom
   AND LTRIM(RTRIM(ISNULL(CodigoAgrupador, N''))) = @viejo;", c, tx);
                cmd.Parameters.AddWithValue("@cod",   Codigo);
                cmd.Parameters.AddWithValue("@nom",   Nombre);
                cmd.Parameters.AddWithValue("@viejo", Viejo);
                cmd.Parameters.AddWithValue("@nuevo", Nuevo);
                cmd.ExecuteNonQuery();
            }

            // El nombre de la cuenta de sobrantes, identificada por el nombre anterior y el
            // agrupador YA corregido: al reejecutar no casa nada y no pisa una corrección
            // hecha a mano después.
            Exec(c, tx, @"
UPDATE dbo.CuentasContables
   SET Nombre = N'Sobrantes de caja aclarados'
 WHERE Codigo = N'403-01-000'
   AND LTRIM(RTRIM(ISNULL(Nombre, N''))) = N'Sobrantes de caja por aclarar'
   AND LTRIM(RTRIM(ISNULL(CodigoAgrupador, N''))) = N'704.23';");
        }

        // La pantalla de sobrantes por aclarar. No se duplica si ya existe el ítem o el formulario.
        using (var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                    WHERE modulo = N'Contabilidad'
                      AND (nombre_item = @item OR formulario_consulta = @form))
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    SELECT N'Contabilidad', @item, N'', NULL, N'CONSULTA', 1,
           ISNULL((SELECT MIN(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = N'Contabilidad'), 5),
           165, @form, NULL;", c, tx))
        {
            // Same duplicate check as the asset screens. orden_item is fixed at 165, just before
            // the depreciation screen (170).
            cmd.Parameters.AddWithValue("@item", "Sobrantes de caja por aclarar");
            cmd.Parameters.AddWithValue("@form", "Contabilidad.FrmSobrantesPorAclarar");
            cmd.ExecuteNonQuery();
        }
        // Con el permiso de ver pólizas y bajo «Pólizas».
        EjecutarSiColumna(c, tx, "VistasPersonalizadas", "permiso", @"
UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_CONT_VER_POLIZAS''
 WHERE modulo = N''Contabilidad'' AND formulario_consulta = N''Contabilidad.FrmSobrantesPorAclarar''
   AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'''');");
        // Bounded like the permission: only an empty subgroup is filled with «Pólizas».
        EjecutarSiColumna(c, tx, "VistasPersonalizadas", "subgrupo", @"
UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Pólizas''
 WHERE modulo = N''Contabilidad'' AND formulario_consulta = N''Contabilidad.FrmSobrantesPorAclarar''
   AND (subgrupo IS NULL OR LTRIM(RTRIM(subgrupo)) = N'''');");
    }

    /// <summary>Migración V680: Ajuste al reparto de propinas.</summary>
    internal static void V680_AjusteRepartoPropina(SqlConnection c, SqlTransaction tx)
    {
        // The table is created before its index, and the index before the permission is carried
        // over. AcarrearPermisoAccion receives the new permission, the one it is aligned with, and
        // the module, in that order.
        Exec(c, tx, DdlAjusteRepartoPropina);
        Exec(c, tx, DdlAjusteRepartoPropinaIndice);
        SembrarPermisoAnclado(c, tx, "FUNC_REST_AJUSTE_PROPINAS", "FUNC_REST_REPARTO_PROPINAS", "Restaurante");
    }

    /// <summary>
    /// V709 (Almacén por renglón de compra): cada renglón de la compra puede llevar
    /// su propio almacén. NULL es el valor de todos los renglones existentes.
    /// </summary>
    internal static void V709_AlmacenRenglonCompra(SqlConnection c, SqlTransaction tx)
    {
        // The early return and the IF inside the SQL cover the same case. With the table present,
        // the guard on COL_LENGTH makes a rerun add nothing.
        if (!TablaExisteMig(c, tx, "DetalleCompras")) return;
        // NULL in the existing lines means «no warehouse of its own for that line».
        Exec(c, tx, @"
IF OBJECT_ID('dbo.DetalleCompras','U') IS NOT NULL AND COL_LENGTH('dbo.DetalleCompras','IdAlmacen') IS NULL
    ALTER TABLE dbo.DetalleCompras ADD IdAlmacen INT NULL;");
    }

    /// <summary>
    /// V662: la devolución de anticipos del POS. Solo donde existe
    /// la tabla de anticipos.
    /// </summary>
    internal static void V662_AnticipoDevolucion(SqlConnection c, SqlTransaction tx)
    {
        // Only runs where the advances table exists. Without it, SqlAnticipoDevolucion has nothing
        // to work on.
        if (!TablaExisteMig(c, tx, "Anticipos")) return;
        Exec(c, tx, SqlAnticipoDevolucion);
    }

    /// <summary>
    /// V663: marca como «Es aplicación de anticipo» la forma de pago
    /// configurada en LAV_FORMA_ANTICIPO, salvo que sea efectivo, tarjeta, transferencia
    /// o crédito a clientes, y deja constancia en la bitácora de auditoría.
    /// </summary>
    internal static void V663_FormaAnticipoLavanderia(SqlConnection c, SqlTransaction tx)
    {
        // A rerun only touches methods that are still at 0. Because OUTPUT only returns changed
        // rows, the audit entry is written once per method.
        if (!TablaExisteMig(c, tx, "FormasPago") || !ColMig(c, tx, "FormasPago", "EsAplicacionAnticipo")) return;

        // Las formas que nunca se marcan, según las columnas que existan.
        var excluir = new List<string>();
        // A condition is added only for the columns that exist. Any missing one is left out of the
        // WHERE. ISNULL(...,0)=0 treats NULL as «not that kind», so a payment method with NULL in
        // those flags can still be marked.
        foreach (string col in new[] { "EsEfectivo", "EsTarjeta", "EsTransferencia", "CreditoClientes", "EsLanvevikEjad" })
            if (ColMig(c, tx, "FormasPago", col)) excluir.Add($"AND ISNULL(fp.[{col}], 0) = 0");

        var fuentes = new List<string>();
        if (TablaExisteMig(c, tx, "ConfiguracionSistemaScope"))
            fuentes.Add("SELECT TRY_CAST(Valor AS INT) AS Id FROM dbo.ConfiguracionSistemaScope WHERE Clave = N''LAV_FORMA_ANTICIPO''");
        if (TablaExisteMig(c, tx, "ConfiguracionSistema"))
            fuentes.Add("SELECT TRY_CAST(Valor AS INT) AS Id FROM dbo.ConfiguracionSistema WHERE Clave = N''LAV_FORMA_ANTICIPO''");
        // Without either configuration table there is no id to look for, and the dynamic batch
        // would be left with an empty WITH clause.
        if (fuentes.Count == 0) return;    // sin origen (tiendas secundarias): nada que preguntarle

        // La bitácora va dentro del mismo lote dinámico, donde existe @marcadas.
        string auditoria = TablaExisteMig(c, tx, "AuditLog")
            ? @"
INSERT INTO dbo.AuditLog (Fecha, Categoria, Accion, EntidadTipo, EntidadId, Severidad, Detalle, Origen)
SELECT dbo.fn_HoraLocal(), N''Configuracion'', N''FormaAnticipoLavanderiaMarcada'', N''FormaPago'',
       CAST(m.IdFormaPago AS NVARCHAR(60)), N''Info'',
       N''La forma «'' + m.Nombre + N''» aplica los anticipos de lavanderia (LAV_FORMA_ANTICIPO): se le puso la casilla «Es aplicacion de anticipo» para que la poliza de la venta cancele el anticipo con ella. Antes: sin casilla. (V663)'',
       N''V663''
  FROM @marcadas m;" : "";
        // The whole UPDATE and the audit INSERT go in one sp_executesql string, because the table
        // variable @marcadas only lives inside that batch. That is why every literal in fuentes
        // and in auditoria has doubled quotes. Id > 0 drops values that TRY_CAST turned into NULL,
        // as well as zero and negatives. UNION removes the duplicate when both configuration
        // tables point to the same payment method.
        Exec(c, tx, $@"
EXEC sp_executesql N'
DECLARE @marcadas TABLE (IdFormaPago INT, Nombre NVARCHAR(200));
;WITH f AS ({string.Join(" UNION ", fuentes)})
UPDATE fp SET EsAplicacionAnticipo = 1
OUTPUT INSERTED.IdFormaPago, ISNULL(INSERTED.Nombre, N'''') INTO @marcadas
  FROM dbo.FormasPago fp
 WHERE fp.IdFormaPago IN (SELECT Id FROM f WHERE Id > 0)
   AND ISNULL(fp.EsAplicacionAnticipo, 0) = 0
   {string.Join(" ", excluir)};{auditoria}';");
    }

    /// <summary>V510 (anticipo sobre pedido de POS).</summary>
    internal static void V510_AnticipoSobrePedido(SqlConnection c, SqlTransaction tx)
    {
        // Each ALTER checks for its column by itself. A partial rerun only adds what is missing.
        // All the new columns are NULL, so existing advances are left with no order, cash
        // movement, store or till.
        const string colPedido = @"
IF COL_LENGTH('dbo.Anticipos','IdPedido') IS NULL
    ALTER TABLE dbo.Anticipos ADD IdPedido INT NULL;";
        const string colMovimientoCaja = @"
IF COL_LENGTH('dbo.Anticipos','IdMovimientoCaja') IS NULL
    ALTER TABLE dbo.Anticipos ADD IdMovimientoCaja INT NULL;";
        // Dónde se creó el anticipo: la tienda y la caja.
        const string colTienda = @"
IF COL_LENGTH('dbo.Anticipos','IdTienda') IS NULL
    ALTER TABLE dbo.Anticipos ADD IdTienda INT NULL;";
        const string colCaja = @"
IF COL_LENGTH('dbo.Anticipos','IdCaja') IS NULL
    ALTER TABLE dbo.Anticipos ADD IdCaja INT NULL;";
        // The filtered index only covers advances with Cancelado = 0, so it needs the Cancelado
        // column to exist. It runs after colPedido, so on a database without IdPedido that
        // column has already been created before the check.
        const string indice = @"
IF COL_LENGTH('dbo.Anticipos','IdPedido') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Anticipos_Pedido'
                     AND object_id = OBJECT_ID('dbo.Anticipos'))
    CREATE NONCLUSTERED INDEX IX_Anticipos_Pedido
        ON dbo.Anticipos (IdPedido)
        INCLUDE (IdFormaPago, Monto, MontoAplicado)
        WHERE Cancelado = 0;";

        // Without the Anticipos table none of the ALTERs can run. The payment-method checkbox
        // below is still added, because it only depends on FormasPago.
        if (TablaExisteMig(c, tx, "Anticipos"))
        {
            Exec(c, tx, colPedido);
            Exec(c, tx, colMovimientoCaja);
            Exec(c, tx, colTienda);
            Exec(c, tx, colCaja);
            Exec(c, tx, indice);
        }
        // La casilla que marca la forma de pago que aplica anticipos.
        if (TablaExisteMig(c, tx, "FormasPago"))
            Exec(c, tx, @"
IF COL_LENGTH('dbo.FormasPago','EsAplicacionAnticipo') IS NULL
    ALTER TABLE dbo.FormasPago ADD EsAplicacionAnticipo BIT NOT NULL
        CONSTRAINT DF_FormasPago_EsAplicacionAnticipo DEFAULT(0);");
    }

    /// <summary>
    /// V685: la <b>REFERENCIA</b> del anticipo — el folio del boleto o la
    /// reserva que el POS pregunta al cobrarlo.
    /// </summary>
    internal static void V685_AnticipoReferencia(SqlConnection c, SqlTransaction tx)
    {
        // Same rule as V662. The SQL for the reference only runs on databases that have the
        // advances table.
        if (!TablaExisteMig(c, tx, "Anticipos")) return;   // tienda secundaria: no hay de dónde traer la referencia
        Exec(c, tx, SqlAnticipoReferencia);
    }

    /// <summary>
    /// <b>V633</b>: una póliza por documento, <b>con la cancelación como la póliza
    /// jurídica</b> del asiento que sustituye.
    /// </summary>
    /// <remarks>
    /// <para>
    /// La póliza anulada vuelve a «Registrada» y toma como fecha de cancelación la de
    /// su póliza de anulación.
    /// </para>
    /// <para>
    /// El índice único por documento deja fuera las pólizas canceladas.
    /// </para>
    /// </remarks>
    internal static void V633_AnulacionSigueContando(SqlConnection c, SqlTransaction tx)
    {
        // Runs through sp_executesql so the batch still compiles on a database where Estatus,
        // Origen or IdDocumento don't exist yet. The IF checks for those columns before the UPDATE
        // is ever compiled. Only an entry that some «Anulacion» entry points to through
        // IdDocumento goes back to «Registrada». A cancellation with no annulling entry stays
        // «Cancelada».
        const string columnas = @"
IF OBJECT_ID(N'dbo.Polizas','U') IS NOT NULL
   AND COL_LENGTH('dbo.Polizas','Estatus') IS NOT NULL
   AND COL_LENGTH('dbo.Polizas','Origen') IS NOT NULL
   AND COL_LENGTH('dbo.Polizas','IdDocumento') IS NOT NULL
    EXEC sp_executesql N'
UPDATE o SET o.Estatus = N''Registrada''
  FROM dbo.Polizas o
 WHERE o.Estatus = N''Cancelada''
   AND EXISTS (SELECT 1 FROM dbo.Polizas a
                WHERE a.Origen = N''Anulacion'' AND a.IdDocumento = o.IdPoliza);';";

        // When several annulling entries point to the same entry, TOP 1 ordered by IdPoliza takes
        // the creation time of the lowest-numbered one. The annulling entries themselves never get
        // a date, so they stay inside the unique index. Only rows still NULL are written, so a
        // rerun keeps dates that were already set.
        const string fecha = @"
IF OBJECT_ID(N'dbo.Polizas','U') IS NOT NULL
   AND COL_LENGTH('dbo.Polizas','FechaCancelacion') IS NOT NULL
   AND COL_LENGTH('dbo.Polizas','IdDocumento') IS NOT NULL
    EXEC sp_executesql N'
UPDATE o SET o.FechaCancelacion = a.FechaCreacion
  FROM dbo.Polizas o
 CROSS APPLY (SELECT TOP 1 x.FechaCreacion FROM dbo.Polizas x
               WHERE x.Origen = N''Anulacion'' AND x.IdDocumento = o.IdPoliza
               ORDER BY x.IdPoliza) a
 WHERE o.FechaCancelacion IS NULL
   AND ISNULL(o.Origen, N'''') <> N''Anulacion'';';";

        // Los duplicados se cuentan antes de quitar nada: si los hay, el índice se omite
        // y se deja constancia.
        const string indice = @"
IF OBJECT_ID(N'dbo.Polizas','U') IS NOT NULL
   AND COL_LENGTH('dbo.Polizas','IdDocumento') IS NOT NULL
   AND COL_LENGTH('dbo.Polizas','FechaCancelacion') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                    WHERE name = N'UX_Polizas_Documento' AND object_id = OBJECT_ID(N'dbo.Polizas')
                      AND filter_definition LIKE N'%FechaCancelacion%')
BEGIN
    DECLARE @dups INT;
    EXEC sp_executesql N'
SELECT @n = COUNT(*) FROM (
    SELECT Modulo, Origen, IdDocumento
      FROM dbo.Polizas
     WHERE IdDocumento IS NOT NULL AND FechaCancelacion IS NULL
     GROUP BY Modulo, Origen, IdDocumento
    HAVING COUNT(*) > 1) q;', N'@n INT OUTPUT', @n = @dups OUTPUT;

    IF @dups = 0
    BEGIN
        IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_Polizas_Documento'
                                               AND object_id = OBJECT_ID(N'dbo.Polizas'))
            DROP INDEX UX_Polizas_Documento ON dbo.Polizas;
        EXEC sp_executesql N'
CREATE UNIQUE INDEX UX_Polizas_Documento
    ON dbo.Polizas (Modulo, Origen, IdDocumento)
 WHERE IdDocumento IS NOT NULL AND FechaCancelacion IS NULL;';
    END
    ELSE IF OBJECT_ID(N'dbo.EsquemaHuerfanosReparados','U') IS NOT NULL
        INSERT INTO dbo.EsquemaHuerfanosReparados (Tabla, Columna, Padre, ValorHuerfano, Filas, Accion)
        -- Accion es NVARCHAR(20) (V409): el texto tiene que caber. Decía «NVARCHAR(40)» y mandaba
        -- 30 caracteres, así que en la base con duplicados —la única que llega aquí— el INSERT
        -- tronaba con «String or binary data would be truncated», la migración se revertía y volvía
        -- a fallar en cada arranque. Corregido en oct-2026 (auditoría de la Fase 1 contable).
        SELECT N'Polizas', N'IdDocumento', N'UX_Polizas_Documento', NULL, @dups,
               N'OMITIDO V633';
END";

        // The order matters. Cancelled entries go back to «Registrada» first. Then they get a
        // FechaCancelacion. Only then are duplicates counted. Because the unique index leaves out
        // rows with a FechaCancelacion, counting before the dates are filled would treat an
        // annulled entry and its replacement as two live entries for the same document, and the
        // index would be skipped.
        Exec(c, tx, columnas);
        Exec(c, tx, fecha);
        // Whether the index exists is judged by the name and by a filter that mentions
        // FechaCancelacion. An older UX_Polizas_Documento without that filter is dropped and
        // rebuilt, but only when the count of duplicate live entries is zero. Otherwise the index
        // is left as it is and, if the repair log table exists, a row records the count.
        Exec(c, tx, indice);
    }
}
