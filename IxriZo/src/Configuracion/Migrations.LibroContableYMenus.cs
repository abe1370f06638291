/*
 * Schema and data migration steps for SQL Server, each taking an open connection and its
 * transaction and guarded so that it can run again on a database that already has the change. Most
 * steps first use TablaExisteMig, COL_LENGTH, OBJECT_ID or the sys catalog to check that a table,
 * column, constraint or index is present or absent, and only then alter it, so a partly migrated
 * database can still be completed. The ledger step links PolizaPartidas to CuentasContables by
 * key, replaces GETDATE defaults on Polizas with dbo.fn_HoraLocal, and adds a per-document unique
 * index unless duplicates exist. The price-list steps add columns and log tables. The menu steps
 * edit VistasPersonalizadas: they seed entries only when no matching row exists, and when they
 * move or rename a system row they leave an inactive copy under the old name.
 */
namespace IxriZo.Configuracion;

using System;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Cobranza;
using IxriZo.Helpers;

/// <summary>
/// MIGRACIONES INCREMENTALES de esquema sobre una BD existente.
/// Cada paso debe ser idempotente: repetirlo sobre la misma BD no debe romper nada.
/// </summary>
internal static partial class Migrations {

    // ════════════════════════════════════════════════════════════════════════════════════════════
    // PASOS
    // ════════════════════════════════════════════════════════════════════════════════════════════

    internal static void V625_LibroContablePorClave(SqlConnection c, SqlTransaction tx) {
        // Both tables are needed because the backfill joins them and the foreign key references
        // CuentasContables. If either is missing, the whole step is skipped, including the Polizas
        // defaults and the unique index below. The column is added first so that the
        // EjecutarSiColumna calls that follow find it. Backfill example: a partida with Cuenta
        // '1105' gets the IdCuenta of the catalog row whose Codigo is '1105', while a code with no
        // catalog row keeps NULL.
        if (!TablaExisteMig(c, tx, "PolizaPartidas") || !TablaExisteMig(c, tx, "CuentasContables"))
            return;

        // ── Columna nueva: apunta a la CLAVE de la cuenta ──────────────────────────────────────
        Exec(c, tx, @"
IF COL_LENGTH('dbo.PolizaPartidas','IdCuenta') IS NULL
    ALTER TABLE dbo.PolizaPartidas ADD IdCuenta INT NULL;");

        // ── Relleno: las partidas cuyo código coincide con una cuenta del catálogo.
        EjecutarSiColumna(c, tx, "PolizaPartidas", "IdCuenta", @"
UPDATE pp
   SET pp.IdCuenta = c.IdCuenta
  FROM dbo.PolizaPartidas pp
 INNER JOIN dbo.CuentasContables c ON c.Codigo = pp.Cuenta
 WHERE pp.IdCuenta IS NULL;");

        // ── Candado. WITH NOCHECK a propósito: la columna clave acaba de llenarse parcialmente.
        EjecutarSiColumna(c, tx, "PolizaPartidas", "IdCuenta", @"
IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N''FK_PolizaPartidas_Cuenta'')
    ALTER TABLE dbo.PolizaPartidas WITH NOCHECK
        ADD CONSTRAINT FK_PolizaPartidas_Cuenta FOREIGN KEY (IdCuenta)
            REFERENCES dbo.CuentasContables(IdCuenta);");

        // ── Índice de libro: reúne partidas y saldos de una cuenta sin recorrer la tabla entera.
        EjecutarSiColumna(c, tx, "PolizaPartidas", "IdCuenta", @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N''IX_PolizaPartidas_IdCuenta''
                                            AND object_id = OBJECT_ID(N''dbo.PolizaPartidas''))
    CREATE INDEX IX_PolizaPartidas_IdCuenta
        ON dbo.PolizaPartidas (IdCuenta) INCLUDE (IdPoliza, Cargo, Abono);");

        // ── DEFAULT de las pólizas: los que usan `GETDATE()` pasan a `dbo.fn_HoraLocal()`.
        // El nombre del default a borrar se lee del catálogo, no se supone.
        foreach (var (col, def) in new[]{
            ("Fecha",         "DF_Polizas_Fecha"),
            ("FechaCreacion", "DF_Polizas_FCrea") }) {
            // Each column gets its own try, so a SqlException on Fecha is logged as a warning and
            // FechaCreacion is still attempted, without failing the step.
            try {
                // The batch acts only when the table and column exist and the current default's
                // definition contains getdate. Once the default is dbo.fn_HoraLocal, a second run
                // does nothing. The existing constraint name is read into a variable and dropped
                // through dynamic EXEC, because DROP CONSTRAINT needs a literal name rather than a
                // variable. The default is then recreated under the fixed name from the tuple,
                // e.g. DF_Polizas_FCrea for FechaCreacion.
                Exec(c, tx, $@"
IF OBJECT_ID(N'dbo.Polizas','U') IS NOT NULL
   AND COL_LENGTH('dbo.Polizas','{col}') IS NOT NULL
   AND EXISTS (SELECT 1 FROM sys.default_constraints d
                INNER JOIN sys.columns col ON col.object_id = d.parent_object_id
                                          AND col.column_id = d.parent_column_id
                WHERE d.parent_object_id = OBJECT_ID(N'dbo.Polizas')
                  AND col.name = N'{col}'
                  AND d.definition LIKE N'%getdate%')
BEGIN
    DECLARE @df_{col} SYSNAME =
        (SELECT TOP 1 d.name FROM sys.default_constraints d
          INNER JOIN sys.columns col ON col.object_id = d.parent_object_id
                                    AND col.column_id = d.parent_column_id
          WHERE d.parent_object_id = OBJECT_ID(N'dbo.Polizas') AND col.name = N'{col}');
    EXEC(N'ALTER TABLE dbo.Polizas DROP CONSTRAINT [' + @df_{col} + N']');
    ALTER TABLE dbo.Polizas ADD CONSTRAINT {def} DEFAULT dbo.fn_HoraLocal() FOR {col};
END");
            } catch (SqlException ex) {
                // Se registra y el paso sigue.
                AppLogger.Warn($"[V625] no se pudo pasar Polizas.{col} a fn_HoraLocal: {ex.Message}");
            }
        }
        
        // ── UNIQUE (Modulo, Origen, IdDocumento): candado contra la segunda póliza de un mismo
        // documento. Si ya hay duplicados, el índice se omite y queda asentado en la bitácora
        // de reparaciones.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Polizas','U') IS NOT NULL
   AND COL_LENGTH('dbo.Polizas','IdDocumento') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_Polizas_Documento'
                                               AND object_id = OBJECT_ID(N'dbo.Polizas'))
BEGIN
    DECLARE @dups INT = (
        SELECT COUNT(*) FROM (
            SELECT Modulo, Origen, IdDocumento
              FROM dbo.Polizas
             WHERE IdDocumento IS NOT NULL
             GROUP BY Modulo, Origen, IdDocumento
            HAVING COUNT(*) > 1) q);

    IF @dups = 0
        CREATE UNIQUE INDEX UX_Polizas_Documento
            ON dbo.Polizas (Modulo, Origen, IdDocumento)
         WHERE IdDocumento IS NOT NULL;
    ELSE IF OBJECT_ID(N'dbo.EsquemaHuerfanosReparados','U') IS NOT NULL
        -- El censo queda en la BITACORA de reparaciones, con las columnas que esa tabla tiene de
        -- verdad (Tabla, Columna, Padre, ValorHuerfano, Filas, Accion): no hay columna de texto
        -- libre, asi que el «por que» va al nombre del indice omitido y el detalle a la bitacora
        -- de la aplicacion. Una reparacion sin rastro es indistinguible de una perdida de datos.
        INSERT INTO dbo.EsquemaHuerfanosReparados (Tabla, Columna, Padre, ValorHuerfano, Filas, Accion)
        SELECT N'Polizas', N'IdDocumento', N'UX_Polizas_Documento', NULL, @dups, N'INDICE OMITIDO';
END");
    }

    // La póliza aparta la contabilidad por razón social.
    internal static void V659_LibroPorRazonSocial(SqlConnection c, SqlTransaction tx) {
        // Runs only where RazonesSociales exists; the SQL text itself is kept in
        // SqlLibroPorRazonSocial.
        if(!TablaExisteMig(c, tx, "RazonesSociales")) return;
        Exec(c, tx, SqlLibroPorRazonSocial);
    }

    // Los límites de crédito sin cliente existente.
    internal static void V598_LimitesCreditoDesdeLibro(SqlConnection c, SqlTransaction tx) {
        // No table check is made on the C# side, so SqlV598 runs on every call, through a command
        // disposed when the method returns.
        using var cmd = new SqlCommand(SqlV598, c, tx);
        cmd.ExecuteNonQuery();
    }

    // Expresión SQL del saldo del cliente con el alias fijo `c`; las comillas se duplican porque
    // el texto va dentro de otra cadena SQL.
    private static string SaldoLibroParaVista() {
        // All three schema flags are set to true, so the expression is built as if Existe,
        // Concepto and Referencia all hold, without probing the database.
        var esquema = new LibroClientesSql.Esquema { Existe = true, Concepto = true, Referencia = true };
        // The client key, the opening balance with NULL read as 0, and a typed decimal zero are
        // passed as SQL fragments bound to alias c. Replace then doubles every quote, so N'x'
        // becomes N''x''.
        return LibroClientesSql.ExpresionSaldoDelCliente(esquema, "c.IdCliente", "ISNULL(c.SaldoInicial, 0)",
                                                         "CAST(0 AS DECIMAL(18,2))").Replace("'", "''");
    }

    // ListaPrecioMesa: lista y nivel de precio por renglón de comanda, más la bitácora de cambios.
    internal static void V644_ListaPrecioMesa(SqlConnection c, SqlTransaction tx) {
        // Each column is added in its own guarded statement, so a table that already has one of
        // them still gets the other. Both are nullable, so existing rows are left with NULL.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.DetalleComandas', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.DetalleComandas', 'IdListaPrecio') IS NULL
    ALTER TABLE dbo.DetalleComandas ADD IdListaPrecio INT NULL;");

        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.DetalleComandas', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.DetalleComandas', 'NivelPrecio') IS NULL
    ALTER TABLE dbo.DetalleComandas ADD NivelPrecio INT NULL;");

        // Created only if absent. Fecha is filled by dbo.fn_HoraLocal() when an insert omits it,
        // and every other column except IdMesa may be NULL.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.BitacoraListaPrecioMesa', N'U') IS NULL
CREATE TABLE dbo.BitacoraListaPrecioMesa (
    IdBitacora      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_BitacoraListaPrecioMesa PRIMARY KEY,
    Fecha           DATETIME          NOT NULL CONSTRAINT DF_BitacoraListaPrecioMesa_Fecha DEFAULT (dbo.fn_HoraLocal()),
    IdMesa          INT               NOT NULL,
    Mesa            NVARCHAR(50)      NULL,
    IdTienda        INT               NULL,
    IdListaAnterior INT               NULL,
    ListaAnterior   NVARCHAR(200)     NULL,
    IdListaNueva    INT               NULL,
    ListaNueva      NVARCHAR(200)     NULL,
    IdUsuario       INT               NULL,
    IdAutoriza      INT               NULL,
    IdCaja          INT               NULL,
    Equipo          NVARCHAR(120)     NULL
);");

        // Guarded apart from the table, so a log table created without this index still gets it.
        // Keyed on IdMesa and then Fecha descending, it returns one IdMesa's rows newest first.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.BitacoraListaPrecioMesa', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_BitacoraListaPrecioMesa_Mesa'
                     AND object_id = OBJECT_ID(N'dbo.BitacoraListaPrecioMesa'))
    CREATE INDEX IX_BitacoraListaPrecioMesa_Mesa ON dbo.BitacoraListaPrecioMesa (IdMesa, Fecha DESC);");
    }

    // La lista de precios con costo pasa al permiso de configuración de precios.
    internal static void V706_ListaPreciosCostoPermiso(SqlConnection c, SqlTransaction tx) {
        // Without VistasPersonalizadas there is nothing to reassign, so the step ends.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        // The UPDATE runs through sp_executesql because a statement naming a missing permiso
        // column would fail when the batch is compiled, even behind the IF. Only rows still
        // carrying FUNC_ART_EDITAR_COSTO are changed, so a permission set by hand is kept and a
        // second run finds nothing to update.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_CFG_PRECIOS''
                          WHERE (nombre_vista = N''ListaPreciosConCosto''
                                 OR formulario_consulta IN (N''Consultas.Precios.ListaPreciosConCostoFrm'', N''ListaPreciosConCostoFrm'')
                                 OR formulario_consulta LIKE N''%.ListaPreciosConCostoFrm'')
                            AND permiso = N''FUNC_ART_EDITAR_COSTO''';");
    }

    // Lista de precio por tipo de servicio y bitácora de cambios por canal.
    internal static void V645_ListaPrecioServicio(SqlConnection c, SqlTransaction tx) {
        // TipoServicio is the primary key and the CHECK allows only 2 and 3, so the table holds at
        // most two rows, one list per service type. IdListaPrecio may be NULL.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ListasPrecioServicio', N'U') IS NULL
CREATE TABLE dbo.ListasPrecioServicio (
    TipoServicio  INT NOT NULL CONSTRAINT PK_ListasPrecioServicio PRIMARY KEY
                  CONSTRAINT CK_ListasPrecioServicio_Tipo CHECK (TipoServicio IN (2, 3)),
    IdListaPrecio INT NULL
);");

        // Same shape as BitacoraListaPrecioMesa, but with TipoServicio, IdPlataforma and Canal
        // instead of mesa columns; no index is created for it in this step.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.BitacoraListaPrecioCanal', N'U') IS NULL
CREATE TABLE dbo.BitacoraListaPrecioCanal (
    IdBitacora      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_BitacoraListaPrecioCanal PRIMARY KEY,
    Fecha           DATETIME          NOT NULL CONSTRAINT DF_BitacoraListaPrecioCanal_Fecha DEFAULT (dbo.fn_HoraLocal()),
    TipoServicio    INT               NOT NULL,
    IdPlataforma    INT               NULL,
    Canal           NVARCHAR(80)      NULL,
    IdListaAnterior INT               NULL,
    ListaAnterior   NVARCHAR(200)     NULL,
    IdListaNueva    INT               NULL,
    ListaNueva      NVARCHAR(200)     NULL,
    IdUsuario       INT               NULL,
    IdAutoriza      INT               NULL,
    IdCaja          INT               NULL,
    IdTienda        INT               NULL,
    Equipo          NVARCHAR(120)     NULL
);");
    }

    internal static void V723_MensajesEmida(SqlConnection c, SqlTransaction tx) {
        // The table script lives in SqlTablaEmidaMensajes and runs with no check on the C# side.
        Exec(c, tx, SqlTablaEmidaMensajes);
    }

    internal static void V620_MenuAdministracion(SqlConnection c, SqlTransaction tx) {
        // All the work is done by AsentarMenuAdministracion, called with the same connection and
        // transaction.
        AsentarMenuAdministracion(c, tx);
    }

    // Reacomoda los renglones del menú de Administración. Cuando un renglón se mueve o se
    // renombra, deja una copia inactiva con el nombre anterior.
    internal static void AsentarMenuAdministracion(SqlConnection c, SqlTransaction tx) {
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        // Case- and accent-insensitive collation on both sides, so 'Administración',
        // 'ADMINISTRACION' and 'administracion' all match.
        const string filtroAdministracion =
            "v.modulo COLLATE Latin1_General_CI_AI = N'Administracion' COLLATE Latin1_General_CI_AI";

        // Each optional column is probed once. These flags decide which column names go into the
        // SQL text below, so no statement names a column that is absent.
        bool haySubgrupo  = EscalarBool(c, tx, "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NULL THEN 0 ELSE 1 END;");
        bool hayCreadaPor = EscalarBool(c, tx, "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','creada_por') IS NULL THEN 0 ELSE 1 END;");
        bool hayPermiso   = EscalarBool(c, tx, "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NULL THEN 0 ELSE 1 END;");
        bool hayIcono     = EscalarBool(c, tx, "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NULL THEN 0 ELSE 1 END;");

        // lapida builds an INSERT … SELECT that copies row idVar with activo forced to 0. Module,
        // name and subgroup come from the given expressions, and permiso and icono are copied when
        // present. For example, lapida("@id", "@modulo", "@item", "@cajonViejo") selects @modulo,
        // @item, …, 0, …, @cajonViejo from the row whose id = @id.
        string lapida(string idVar, string moduloExpr, string nombreExpr, string subgrupoExpr) {
            string columnas = "modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta, formulario_edicion";
            string valores = moduloExpr + ", " + nombreExpr + ", nombre_vista, tabla_origen, tipo_consulta, 0, orden_modulo, orden_item, formulario_consulta, formulario_edicion";
            // Columns and values are appended in the same order, which keeps the two lists aligned
            // position by position.
            if (haySubgrupo) { columnas += ", subgrupo"; valores += ", " + subgrupoExpr; }
            if (hayPermiso)  { columnas += ", permiso";  valores += ", permiso"; }
            if (hayIcono)    { columnas += ", icono";    valores += ", icono"; }
            return $"INSERT INTO dbo.VistasPersonalizadas ({columnas}) SELECT {valores} FROM dbo.VistasPersonalizadas WHERE id = {idVar};";
        }

        // Sólo los renglones del sistema, no los que creó un usuario.
        string soloSistema = hayCreadaPor ? " AND v.creada_por IS NULL" : string.Empty;

        // Active system PermisosRol rows are hidden only while an active RolesPermisos row is in
        // the table; a NULL activo counts as active.
        Exec(c, tx, $@"
IF EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
            WHERE formulario_consulta = N'ACCION:RolesPermisos' AND ISNULL(activo, 1) = 1)
    UPDATE v SET activo = 0
      FROM dbo.VistasPersonalizadas v
     WHERE v.formulario_consulta = N'ACCION:PermisosRol' AND ISNULL(v.activo, 1) = 1{soloSistema};");

        // No module filter here: every active system row for FrmConsultaAutorizaciones is hidden,
        // whether its form name is stored bare or with a namespace prefix ending in
        // '.FrmConsultaAutorizaciones'.
        Exec(c, tx, $@"
UPDATE v SET activo = 0
  FROM dbo.VistasPersonalizadas v
 WHERE (v.formulario_consulta = N'FrmConsultaAutorizaciones' OR v.formulario_consulta LIKE N'%.FrmConsultaAutorizaciones')
   AND ISNULL(v.activo, 1) = 1{soloSistema};");

        // Renames the print-log entry from NombreBitacoraImpresionAnterior to
        // NombreBitacoraImpresion and leaves an inactive row under the old name.
        RenombrarRenglonConLapida(c, tx, "FrmReporteBitacoraImpresion", NombreBitacoraImpresionAnterior,
                                  NombreBitacoraImpresion, haySubgrupo, hayPermiso, hayIcono, soloSistema);

        // Vendedores pasa de Administración a Catálogos.
        string setSubgrupo = haySubgrupo ? ", subgrupo = N'Del negocio'" : string.Empty;
        // The subgroup is read in its DECLARE before the UPDATE below rewrites it to 'Del
        // negocio', so the inactive copy keeps the old subgroup. Without the column, the value is
        // simply NULL.
        string cajonViejo = haySubgrupo ? "(SELECT subgrupo FROM dbo.VistasPersonalizadas WHERE id = @id)" : "NULL";
        // The copy takes module, name and subgroup from variables captured before the move. By the
        // time the insert runs, the source row already belongs to the destination module.
        string insertaLapida = lapida("@id", "@modulo", "@item", "@cajonViejo");
        // Picks the lowest-id active system Vendedores row in Administración. @destino reuses
        // whichever spelling of Catalogos already exists, preferring 'Catálogos', and falls back
        // to 'Catálogos'. If the destination already shows Vendedores, the source is only
        // deactivated. Otherwise, when no destination row has the same name, the row is moved and
        // an inactive copy is left behind unless one with that name remains. A same-name row in
        // the destination blocks the move entirely.
        Exec(c, tx, $@"
DECLARE @id INT = (SELECT TOP 1 v.id FROM dbo.VistasPersonalizadas v
                    WHERE {filtroAdministracion} AND ISNULL(v.activo, 1) = 1
                      AND (v.formulario_consulta = N'FrmConsultaVendedores' OR v.formulario_consulta LIKE N'%.FrmConsultaVendedores'){soloSistema}
                    ORDER BY v.id);
IF @id IS NOT NULL
BEGIN
    DECLARE @modulo NVARCHAR(200) = (SELECT modulo FROM dbo.VistasPersonalizadas WHERE id = @id);
    DECLARE @item NVARCHAR(400) = (SELECT nombre_item FROM dbo.VistasPersonalizadas WHERE id = @id);
    DECLARE @cajonViejo NVARCHAR(200) = {cajonViejo};
    DECLARE @destino NVARCHAR(200) = ISNULL((SELECT TOP 1 modulo FROM dbo.VistasPersonalizadas
                                              WHERE modulo COLLATE Latin1_General_CI_AI = N'Catalogos' COLLATE Latin1_General_CI_AI
                                              ORDER BY CASE WHEN modulo = N'Catálogos' THEN 0 ELSE 1 END), N'Catálogos');
    IF EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                WHERE modulo = @destino AND ISNULL(activo, 1) = 1
                  AND (formulario_consulta = N'FrmConsultaVendedores' OR formulario_consulta LIKE N'%.FrmConsultaVendedores'))
        UPDATE dbo.VistasPersonalizadas SET activo = 0 WHERE id = @id;
    ELSE IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo = @destino AND nombre_item = @item)
    BEGIN
        UPDATE dbo.VistasPersonalizadas SET modulo = @destino{setSubgrupo} WHERE id = @id;
        IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo = @modulo AND nombre_item = @item)
        BEGIN {insertaLapida} END
    END
END");

        // Subgroups live in the subgrupo column, so without it only the steps above apply.
        if (!haySubgrupo) return;

        // Cajones (subgrupos) del menú de Administración.
        foreach (var (formulario, desde, cajon, orden) in PlanCajonesAdministracion) {
            // For each plan entry, only system rows in Administración whose subgroup is NULL,
            // blank or equal to desde are touched. A row already placed elsewhere keeps its place:
            // with desde 'X', rows in 'X' or with NULL move to cajon, while a row in 'Y' stays.
            using var cmd = new SqlCommand($@"
UPDATE v
   SET subgrupo = @cajon, orden_item = ISNULL(@orden, v.orden_item)
  FROM dbo.VistasPersonalizadas v
 WHERE {filtroAdministracion}
   AND (v.subgrupo IS NULL OR LTRIM(RTRIM(v.subgrupo)) = N'' OR v.subgrupo = @desde)
   AND (v.formulario_consulta = @f OR v.formulario_consulta LIKE N'%.' + @f){soloSistema};", c, tx);
            cmd.Parameters.AddWithValue("@cajon", cajon);
            cmd.Parameters.AddWithValue("@desde", desde);
            cmd.Parameters.AddWithValue("@f", formulario);
            // orden may be null. It is sent as a typed Int NULL so that ISNULL(@orden,
            // v.orden_item) keeps the current order.
            cmd.Parameters.Add("@orden", SqlDbType.Int).Value = (object)orden ?? DBNull.Value;
            cmd.ExecuteNonQuery();
        }
    }

    // Renombra un renglón de Administración y deja una copia inactiva con el nombre anterior.
    private static void RenombrarRenglonConLapida(SqlConnection c, SqlTransaction tx, string formulario, string viejo,
                                                  string nuevo, bool haySubgrupo, bool hayPermiso, bool hayIcono,
                                                  string soloSistema) {
        // Same column list as lapida, but the copy keeps the row's own module and subgroup and
        // takes its name from @viejo.
        string columnas = "modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta, formulario_edicion";
        string valores = "modulo, @viejo, nombre_vista, tabla_origen, tipo_consulta, 0, orden_modulo, orden_item, formulario_consulta, formulario_edicion";
        if (haySubgrupo) { columnas += ", subgrupo"; valores += ", subgrupo"; }
        if (hayPermiso)  { columnas += ", permiso";  valores += ", permiso"; }
        if (hayIcono)    { columnas += ", icono";    valores += ", icono"; }

        // The old name is compared case- and accent-sensitively, so only the exact spelling in
        // viejo matches. The rename happens only if no other row in the module already has the new
        // name. The inactive copy is inserted after the UPDATE, yet still gets @viejo and activo
        // 0, and is skipped if a row with the old name remains. A second run finds no active row
        // named viejo and does nothing.
        using var cmd = new SqlCommand($@"
DECLARE @id INT = (SELECT TOP 1 v.id FROM dbo.VistasPersonalizadas v
                    WHERE v.modulo COLLATE Latin1_General_CI_AI = N'Administracion' COLLATE Latin1_General_CI_AI
                      AND v.nombre_item COLLATE Latin1_General_CS_AS = @viejo COLLATE Latin1_General_CS_AS
                      AND ISNULL(v.activo, 1) = 1
                      AND (v.formulario_consulta = @f OR v.formulario_consulta LIKE N'%.' + @f){soloSistema}
                    ORDER BY v.id);
IF @id IS NOT NULL
BEGIN
    DECLARE @modulo NVARCHAR(200) = (SELECT modulo FROM dbo.VistasPersonalizadas WHERE id = @id);
    IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo = @modulo AND nombre_item = @nuevo AND id <> @id)
    BEGIN
        UPDATE dbo.VistasPersonalizadas SET nombre_item = @nuevo WHERE id = @id;
        IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo = @modulo AND nombre_item = @viejo)
            INSERT INTO dbo.VistasPersonalizadas ({columnas}) SELECT {valores} FROM dbo.VistasPersonalizadas WHERE id = @id;
    END
END", c, tx);
        cmd.Parameters.AddWithValue("@f", formulario);
        cmd.Parameters.AddWithValue("@viejo", viejo);
        cmd.Parameters.AddWithValue("@nuevo", nuevo);
        cmd.ExecuteNonQuery();
    }

    // «Roles y Permisos» pasa a llamarse «Puestos y permisos».
    internal static void V627_MenuPuestos(SqlConnection c, SqlTransaction tx) {
        // Probes one column per call. It is defined before the table check but is only called
        // after it.
        bool hay(string col) =>
            EscalarBool(c, tx, "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','" + col + "') IS NULL THEN 0 ELSE 1 END;");

        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        string soloSistema = hay("creada_por") ? " AND v.creada_por IS NULL" : string.Empty;
        // The row must still sit in Administración and be named exactly 'Roles y Permisos' to be
        // renamed. The column flags are probed afresh here rather than shared with
        // AsentarMenuAdministracion.
        RenombrarRenglonConLapida(c, tx, "ACCION:RolesPermisos", "Roles y Permisos", "Puestos y permisos",
                                  hay("subgrupo"), hay("permiso"), hay("icono"), soloSistema);
    }

    // Renglones de Carta Porte en el menú de Ventas.
    internal static void V617_MenuCartaPorte(SqlConnection c, SqlTransaction tx) {
        // A row counts as present if its view name matches in any module, or if Ventas already
        // holds the form. vista and formulario are placed straight into the SQL text, so both come
        // from the literals passed below.
        void Sembrar(string item, string vista, string formulario, int orden, string icono) {
            using (var cmd = new SqlCommand($@"
SELECT TOP 1 1 FROM dbo.VistasPersonalizadas
 WHERE nombre_vista = N'{vista}'
    OR (modulo = N'Ventas' AND formulario_consulta = N'{formulario}')", c, tx)) {
                object existe = cmd.ExecuteScalar();
                // ExecuteScalar yields null when no row matches; only then is the row seeded.
                if (existe != null && existe != DBNull.Value) return;
            }
            // Both seeded rows share Ventas, 'CartaPorte', 'Facturas' and
            // FUNC_CARTA_PORTE_GENERAR; the role of each position is set by SembrarRenglon.
            SembrarRenglon(c, tx, "Ventas", item, vista, "CartaPorte", formulario, "Facturas", orden, icono,
                           "FUNC_CARTA_PORTE_GENERAR");
        }

        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        Sembrar("Carta Porte: capturar y timbrar", "CartaPorteGenerar", "CartaPorte.FrmGenerarCartaPorte", 150,
                "dx:svgimages/icon builder/shopping_delivery.svg");
        Sembrar("Cartas Porte emitidas", "CartaPorteConsulta", "CartaPorte.FrmConsultaCartaPorte", 395,
                "dx:svgimages/icon builder/business_report.svg");
    }

    // Renglón «Encabezados de las pantallas» en el menú de Vistas.
    internal static void V730_MenuEncabezados(SqlConnection c, SqlTransaction tx) {
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        // The filter matches the entry by view name, by either stored form spelling or any
        // namespace suffix, or by module and title. An entry that matches on any one of these is
        // not seeded again.
        string filtro = @"(nombre_vista = N'EncabezadosVista'
                   OR formulario_consulta IN (N'FrmEncabezadosPantallas', N'Consultas.FrmEncabezadosPantallas')
                   OR formulario_consulta LIKE N'%.FrmEncabezadosPantallas'
                   OR (modulo = N'Vistas' AND nombre_item = N'Encabezados de las pantallas'))";

        // orden_modulo copies the highest value among active Vistas rows and falls back to 900
        // when there are none; for example, active rows with 12 and 15 give 15. orden_item is
        // fixed at 20, and tabla_origen repeats the view name.
        Exec(c, tx, $@"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE {filtro})
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    SELECT N'Vistas', N'Encabezados de las pantallas', N'EncabezadosVista', N'EncabezadosVista', N'CONSULTA', 1,
           ISNULL((SELECT MAX(orden_modulo) FROM dbo.VistasPersonalizadas
                    WHERE modulo = N'Vistas' AND activo = 1), 900),
           20, N'Consultas.FrmEncabezadosPantallas', NULL;");

        // The filter is embedded inside an sp_executesql string literal, so its quotes are
        // doubled: N'Vistas' becomes N''Vistas''.
        string filtroEscapado = filtro.Replace("'", "''");
        // Sets FUNC_CFG_VISTAS only on matching Vistas rows whose permission is NULL or blank
        // after trimming, so a permission already chosen is kept.
        Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_CFG_VISTAS''
                          WHERE modulo = N''Vistas'' AND {filtroEscapado}
                            AND LTRIM(RTRIM(ISNULL(permiso, N''''))) = N''''';");
    }

    // Renglón «Lista de precios con costo» en el menú de Precios.
    internal static void V703_MenuListaPreciosCosto(SqlConnection c, SqlTransaction tx) {
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        // Seeds the entry unless one already matches by view, form or module and title.
        // orden_modulo falls back to 4 when Precios has no active rows, and tabla_origen is left
        // NULL.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                WHERE nombre_vista = N'ListaPreciosConCosto'
                   OR formulario_consulta IN (N'Consultas.Precios.ListaPreciosConCostoFrm', N'ListaPreciosConCostoFrm')
                   OR formulario_consulta LIKE N'%.ListaPreciosConCostoFrm'
                   OR (modulo = N'Precios' AND nombre_item = N'Lista de precios con costo'))
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    SELECT N'Precios', N'Lista de precios con costo', N'ListaPreciosConCosto', NULL, N'CONSULTA', 1,
           ISNULL((SELECT MAX(orden_modulo) FROM dbo.VistasPersonalizadas
                    WHERE modulo = N'Precios' AND activo = 1), 4),
           340, N'Consultas.Precios.ListaPreciosConCostoFrm', NULL;");

        // Fills the permission only when it is NULL or empty. V706_ListaPreciosCostoPermiso turns
        // this value into FUNC_CFG_PRECIOS wherever it is still FUNC_ART_EDITAR_COSTO.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_ART_EDITAR_COSTO''
                          WHERE nombre_vista = N''ListaPreciosConCosto'' AND ISNULL(permiso, N'''') = N''''';");

        // Like the permission fill, this touches its column only when the column exists and the
        // row has no value. It runs through sp_executesql so the batch compiles even without the
        // column.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Precios''
                          WHERE nombre_vista = N''ListaPreciosConCosto'' AND subgrupo IS NULL';");

        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET icono = N''dx:svgimages/icon builder/business_money.svg''
                          WHERE nombre_vista = N''ListaPreciosConCosto'' AND ISNULL(icono, N'''') = N''''';");
    }

    // Renglón «Órdenes de compra por tienda y proveedor» en el menú de Compras.
    internal static void V622_MenuOrdenesCompraPorTienda(SqlConnection c, SqlTransaction tx) {
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        // Unlike V617 and V730, this check has no LIKE suffix: only the view name or the two
        // listed form spellings count as present.
        using (var cmd = new SqlCommand(@"
SELECT TOP 1 1 FROM dbo.VistasPersonalizadas
 WHERE nombre_vista = N'OrdenesCompraPorTiendaProveedor'
    OR formulario_consulta IN (N'Consultas.Compras.OrdenesCompraPorTiendaProveedorFrm', N'OrdenesCompraPorTiendaProveedorFrm')", c, tx)) {
            object existe = cmd.ExecuteScalar();
            if (existe != null && existe != DBNull.Value) return;
        }

        // Seeded under 'Compras y Proveedores' with FUNC_RPT_COMPRAS, through the same helper the
        // Carta Porte rows use.
        SembrarRenglon(c, tx, "Compras y Proveedores", "Órdenes de compra por tienda y proveedor",
                       "OrdenesCompraPorTiendaProveedor", "OrdenesCompra",
                       "Consultas.Compras.OrdenesCompraPorTiendaProveedorFrm", "Órdenes de compra", 310,
                       "dx:svgimages/icon builder/shopping_store.svg", "FUNC_RPT_COMPRAS");
    }
}
