using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Configuracion
{
    internal static partial class Migrations
    {
        // V626 · La póliza de AJUSTE.
        //
        // Cuatro columnas en Polizas: IdPolizaAnulada, MotivoCancelacion, FechaCancelacion
        // e IdUsuarioCancela, para saber qué póliza se anuló, por qué, cuándo y quién lo hizo.
        //
        // Por qué NULL sin DEFAULT:
        //   Una columna NOT NULL sin DEFAULT fallaría en cada INSERT que no la menciona.
        //   Una póliza original tiene NULL en las cuatro, que es exactamente la
        //   informacion que falta: no hubo motivo que capturar porque nadie canceló nada.
        internal static void V626_AnularPoliza(SqlConnection c, SqlTransaction tx)
        {
            // Each column has its own COL_LENGTH guard, so a rerun, or a database that already has
            // some of the four, adds only the missing ones. If Polizas does not exist, nothing is
            // added.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Polizas','U') IS NOT NULL AND COL_LENGTH('dbo.Polizas','IdPolizaAnulada') IS NULL
    ALTER TABLE dbo.Polizas ADD IdPolizaAnulada INT NULL;");
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Polizas','U') IS NOT NULL AND COL_LENGTH('dbo.Polizas','MotivoCancelacion') IS NULL
    ALTER TABLE dbo.Polizas ADD MotivoCancelacion NVARCHAR(300) NULL;");
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Polizas','U') IS NOT NULL AND COL_LENGTH('dbo.Polizas','FechaCancelacion') IS NULL
    ALTER TABLE dbo.Polizas ADD FechaCancelacion DATETIME NULL;");
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Polizas','U') IS NOT NULL AND COL_LENGTH('dbo.Polizas','IdUsuarioCancela') IS NULL
    ALTER TABLE dbo.Polizas ADD IdUsuarioCancela INT NULL;");

            // Índice filtrado: solo entran las pólizas que anulan a otra. La inmensa
            // mayoría de las pólizas tiene NULL y no aparece en él.
            EjecutarSiColumna(c, tx, "Polizas", "IdPolizaAnulada", @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N''IX_Polizas_Anulada''
                                           AND object_id = OBJECT_ID(N''dbo.Polizas''))
    CREATE INDEX IX_Polizas_Anulada ON dbo.Polizas (IdPolizaAnulada)
     WHERE IdPolizaAnulada IS NOT NULL;");
        }


        /// <summary>
        /// The drop in step 1 is not guarded, so on every run it removes any FK from these two
        /// apertura_id columns to aperturas_caja. Step 2 then adds the CorteCaja FKs by fixed name.
        /// Their NOT EXISTS guards make later runs skip them.
        /// </summary>
        internal static void V450_AperturaIdApuntaACorteCaja(SqlConnection c, SqlTransaction tx)
        {
            // ------------------------------------------------------------------
            // PASO 1 — quitar la FK equivocada. INCONDICIONAL.
            //
            // Solo se quitan las FK que apuntan a aperturas_caja Y que nacen de la
            // columna apertura_id en movimientos_caja o cierres_caja. Casar por nombre
            // del HIJO Y COLUMNA es lo que hace seguro este cursor.
            // dinámico por diseño: el nombre de la FK no se conoce.
            Exec(c, tx, @"
DECLARE @nombre SYSNAME, @hijo SYSNAME, @sql NVARCHAR(500);
DECLARE cur CURSOR LOCAL FAST_FORWARD FOR
    SELECT fk.name, OBJECT_NAME(fk.parent_object_id)
    FROM sys.foreign_keys fk
    JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id
    JOIN sys.columns cp ON cp.object_id = fkc.parent_object_id AND cp.column_id = fkc.parent_column_id
    WHERE fk.referenced_object_id = OBJECT_ID(N'dbo.aperturas_caja')
      AND cp.name = 'apertura_id'
      AND OBJECT_NAME(fk.parent_object_id) IN (N'movimientos_caja', N'cierres_caja');
OPEN cur;
FETCH NEXT FROM cur INTO @nombre, @hijo;
WHILE @@FETCH_STATUS = 0
BEGIN
    SET @sql = N'ALTER TABLE dbo.' + QUOTENAME(@hijo) + N' DROP CONSTRAINT ' + QUOTENAME(@nombre) + N';';
    EXEC sp_executesql @sql;
    FETCH NEXT FROM cur INTO @nombre, @hijo;
END
CLOSE cur; DEALLOCATE cur;");

            // ------------------------------------------------------------------
            // PASO 2 — FK a CorteCaja. Y la regla que distingue una FK de veras
            // de una que no aguanta:
            //
            //      huérfanos = 0   →  se crea la restricción.
            //      huérfanos > 0   →  NO se crea, se deja constancia en EsquemaFkOmitida.
            //
            // Los huérfanos se cuentan antes, así que WITH NOCHECK no deja pasar
            // ninguna fila que no tenga su corte.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.movimientos_caja', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.CorteCaja', N'U')    IS NOT NULL
   AND COL_LENGTH('dbo.movimientos_caja','apertura_id') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys
                   WHERE name = N'FK_movimientos_caja_apertura_corte'
                     AND parent_object_id = OBJECT_ID(N'dbo.movimientos_caja'))
EXEC sp_executesql N'
    DECLARE @huerfanos INT;
    SELECT @huerfanos = COUNT(*)
      FROM dbo.movimientos_caja m
     WHERE m.apertura_id IS NOT NULL
       AND NOT EXISTS (SELECT 1 FROM dbo.CorteCaja cc WHERE cc.IdCorteCaja = m.apertura_id);

    IF @huerfanos = 0
        ALTER TABLE dbo.movimientos_caja WITH NOCHECK
            ADD CONSTRAINT FK_movimientos_caja_apertura_corte
            FOREIGN KEY (apertura_id) REFERENCES dbo.CorteCaja (IdCorteCaja);
    ELSE IF OBJECT_ID(N''dbo.EsquemaFkOmitida'', N''U'') IS NOT NULL
        INSERT INTO dbo.EsquemaFkOmitida (Hijo, Columna, Padre, Huerfanos, Motivo)
        VALUES (N''movimientos_caja'', N''apertura_id'', N''CorteCaja'', @huerfanos,
                N''V450: movimientos con apertura_id de un corte que ya no existe. La FK equivocada a aperturas_caja SI se retiro.'');';");

        // This is the same rule as for movimientos_caja. If there are orphans and EsquemaFkOmitida
        // does not exist, the FK is skipped with no record left anywhere.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.cierres_caja', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.CorteCaja', N'U')  IS NOT NULL
   AND COL_LENGTH('dbo.cierres_caja','apertura_id') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys
                   WHERE name = N'FK_cierres_caja_apertura_corte'
                     AND parent_object_id = OBJECT_ID(N'dbo.cierres_caja'))
EXEC sp_executesql N'
    DECLARE @huerfanosC INT;
    SELECT @huerfanosC = COUNT(*)
      FROM dbo.cierres_caja x
     WHERE x.apertura_id IS NOT NULL
       AND NOT EXISTS (SELECT 1 FROM dbo.CorteCaja cc WHERE cc.IdCorteCaja = x.apertura_id);

    IF @huerfanosC = 0
        ALTER TABLE dbo.cierres_caja WITH NOCHECK
            ADD CONSTRAINT FK_cierres_caja_apertura_corte
            FOREIGN KEY (apertura_id) REFERENCES dbo.CorteCaja (IdCorteCaja);
    ELSE IF OBJECT_ID(N''dbo.EsquemaFkOmitida'', N''U'') IS NOT NULL
        INSERT INTO dbo.EsquemaFkOmitida (Hijo, Columna, Padre, Huerfanos, Motivo)
        VALUES (N''cierres_caja'', N''apertura_id'', N''CorteCaja'', @huerfanosC,
                N''V450: cierres con apertura_id de un corte que ya no existe. La FK equivocada a aperturas_caja SI se retiro.'');';");
        }


        // V707 · Asistencia: ejecuta en orden cada lote de LotesAsistencia.
        internal static void V707_Asistencia(SqlConnection c, SqlTransaction tx)
        {
            // Each batch runs inside the caller's transaction. The first one that throws stops the
            // rest, and the exception reaches the caller.
            foreach (string sql in LotesAsistencia)
            {
                Exec(c, tx, sql);
            }
        }
        internal static void V596_AutorizacionesRemotas(SqlConnection c, SqlTransaction tx)
        {
            // These batches go straight to SqlCommand on the caller's connection and transaction.
            // Any guard against rerunning has to be inside each batch.
            foreach (string sql in LotesAutorizacionesRemotas)
            {
                using var cmd = new SqlCommand(sql, c, tx);
                cmd.ExecuteNonQuery();
            }
        }


        // V604 · PRECIO POR VOLUMEN, SUMANDO POR GRUPO.
        //
        // Las tablas del acumulado y el renglón de menú que abre el formulario, en una
        // sola migración.
        internal static void V604_AxBAgrupadoVolumen(SqlConnection c, SqlTransaction tx)
        {
            // 1 · Las tablas, sus llaves y el detalle.
            foreach (string sql in new[] { SqlV604Tablas, SqlV604Llaves, SqlV604Detalle })
            {
                // The tables are created before the VistasPersonalizadas check. A database without
                // that table still gets them and only misses the menu row.
                using var cmd = new SqlCommand(sql, c, tx);
                cmd.ExecuteNonQuery();
            }

            // Without the menu table there is nowhere to seed the row. The migration ends here
            // with the tables already created.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
            {
                return;
            }

            // 2 · Sembrar el renglón por una sola vez.
            //
            // Si otro renglón ya abre el formulario (con o sin espacio de nombres), o la
            // tabla no tiene formulario_consulta, no se siembra nada.
            bool yaHayPrecioSuelto;
            using (var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.VistasPersonalizadas','formulario_consulta') IS NULL
    SELECT 1;
ELSE
    EXEC('SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                                    WHERE LTRIM(RTRIM(formulario_consulta)) IN
                                          (N''FrmGruposVolumen'', N''Precios.FrmGruposVolumen'', N''IxriZo.Precios.FrmGruposVolumen'')
                                      AND NOT (modulo = N''Precios'' AND nombre_item = N''Precio por volumen, sumando por grupo''))
                      THEN 1 ELSE 0 END');", c, tx))
            {
                // A NULL scalar counts as "already there" (the 1), so no row is seeded when the
                // answer is unknown. The plain SELECT 1 branch does the same when
                // formulario_consulta is missing. The seed runs only on an explicit 0.
                yaHayPrecioSuelto = Convert.ToInt32(cmd.ExecuteScalar() ?? 1) == 1;
            }

            if (yaHayPrecioSuelto)
            {
                return;
            }

            // The row is seeded only after the check above found no other row opening the form.
            // Rerunning is left to SembrarRenglon.
            SembrarRenglon(c, tx, "Precios", ItemGruposVolumen,
                "",
                "Precios", FormularioGruposVolumen, "Precios",
                230, "dx:svgimages/icon builder/business_calculator.svg", "FUNC_CFG_PRECIOS");
        }


        // V636 · Cuentas bancarias, cheques y las columnas que los enlazan con los pagos
        // a proveedores y las formas de pago.
        internal static void V636_BancosCheques(SqlConnection c, SqlTransaction tx)
        {
            // ---- 1. Cuentas bancarias ---------------------------------------------
            Exec(c, tx, SqlV636CuentasBancarias);

            // Each FK is added only when the table it points to exists, so a database without
            // accounting or print templates still gets the bank accounts.
            if (TablaExisteMig(c, tx, "CuentasContables"))
            {
                Exec(c, tx, SqlV636FkCuentaContable);
            }
            if (TablaExisteMig(c, tx, "plantillas_impresion"))
            {
                Exec(c, tx, SqlV636FkPlantilla);
            }

            // ---- 2. Cheques -------------------------------------------------------
            Exec(c, tx, SqlV636Cheques);
            // The indexes follow right after the table batch, which they depend on.
            Exec(c, tx, SqlV636ChequesIndices);
            if (TablaExisteMig(c, tx, "PagosProveedores"))
            {
                // This FK runs before step 3 because it only needs Cheques and PagosProveedores.
                Exec(c, tx, SqlV636FkChequePago);
            }

            // ---- 3. Enganche de la cuenta bancaria en pagos y formas de pago ------
            if (TablaExisteMig(c, tx, "PagosProveedores"))
            {
                // The column is added before its FK, and the FK batch assumes the column is
                // already there.
                Exec(c, tx, SqlV636PagoCuenta);
                Exec(c, tx, SqlV636PagoCuentaFk);
            }
            if (TablaExisteMig(c, tx, "FormasPago"))
            {
                // The same order as for payments: column first, then FK.
                Exec(c, tx, SqlV636FormaCuenta);
                Exec(c, tx, SqlV636FormaCuentaFk);
                // EsCheque solo se siembra cuando esta migración crea la columna.
                bool yaExistia = DetectarCol(c, tx, "FormasPago", "EsCheque") is not null;
                Exec(c, tx, SqlV636FormaEsCheque);
                if (!yaExistia)
                {
                    SembrarEsChequeUnaVez(c, tx);
                }
            }
        }


        // SIEMBRA DE EsCheque, UNA SOLA VEZ.
        //
        // Se marcan las formas que dicen «cheque» en el nombre o llevan la clave "02"
        // (c_FormaPago o ClaveSAT, la que exista). Las de efectivo, crédito y aplicación
        // de anticipo NO se marcan aunque coincidan.
        private static void SembrarEsChequeUnaVez(SqlConnection c, SqlTransaction tx)
        {
            var signos = new List<string>
            {
                "UPPER(ISNULL(Nombre, N'''')) LIKE N''%CHEQUE%''",
            };
            foreach (string col in new[] { "c_FormaPago", "ClaveSAT" })
            {
                if (DetectarCol(c, tx, "FormasPago", col) is not null)
                {
                    signos.Add($"LTRIM(RTRIM(ISNULL({col}, N''''))) = N''02''");
                }
            }

            var excluidas = new List<string>();
            foreach (string col in new[] { "EsEfectivo", "CreditoProveedores", "CreditoClientes", "EsAplicacionAnticipo" })
            {
                if (DetectarCol(c, tx, "FormasPago", col) is not null)
                {
                    excluidas.Add($"ISNULL({col}, 0) = 0");
                }
            }

            // Example with c_FormaPago and EsEfectivo present: (UPPER(ISNULL(Nombre,'')) LIKE
            // '%CHEQUE%' OR LTRIM(RTRIM(ISNULL(c_FormaPago,''))) = '02') AND ISNULL(EsEfectivo,0)
            // = 0. The name test is always there, so the OR group is never empty. With no
            // exclusion columns, only the OR group remains.
            string donde = "(" + string.Join(" OR ", signos) + ")"
                + (excluidas.Count > 0 ? " AND " + string.Join(" AND ", excluidas) : string.Empty);

            // It is sent through EXEC so the UPDATE compiles only when it runs. By then it names
            // only columns that DetectarCol found, plus EsCheque, which was added in an earlier
            // batch.
            Exec(
                c,
                tx,
                "EXEC(N'UPDATE dbo.FormasPago SET EsCheque = 1 WHERE " + donde + ";');");
        }


        // V638 · MENÚ DE BANCOS
        internal static void V638_MenuBancos(SqlConnection c, SqlTransaction tx)
        {
            // Without the menu table there is nothing to seed, and no permissions are touched
            // either.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
            {
                return;
            }

            // Cheques, sin subgrupo ni icono.
            SembrarRenglonBancos(c, tx, "Bancos", "Cheques",
                form: "Bancos.FrmCheques", tipo: "CONSULTA", ordenItem: 100, subgrupo: null,
                permiso: "FUNC_BANCOS_CHEQUE_EMITIR", icono: null);

            // This seeds the catalog row with subgrupo and icono. orden_item 255 applies only when
            // the row is inserted.
            SembrarRenglonBancos(c, tx, "Catálogos", "Cuentas bancarias",
                form: "Bancos.FrmCuentasBancarias", tipo: "EDICION", ordenItem: 255, subgrupo: "Del negocio",
                permiso: "FUNC_BANCOS_CUENTAS", icono: "dx:svgimages/icon builder/business_bank.svg");
        }


        /// <summary>
        /// The insert is skipped when the module already has a row with this item name or this
        /// form. The later updates match by module and formulario_consulta only. If a row was
        /// matched by name with a different form, it gets no permiso, subgrupo or icono.
        /// orden_modulo is taken from the module's lowest value, or 5 when the module has no rows.
        /// formulario_edicion is set only for EDICION; for CONSULTA the CASE leaves it NULL.
        /// </summary>
        private static void SembrarRenglonBancos(SqlConnection c, SqlTransaction tx,
            string modulo, string item, string form, string tipo, int ordenItem, string? subgrupo,
            string permiso, string? icono)
        {
            using (var cmd = new SqlCommand(@"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                WHERE modulo = @modulo AND (nombre_item = @item OR formulario_consulta = @form))
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    SELECT @modulo, @item, N'', NULL, @tipo, 1,
           ISNULL((SELECT MIN(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = @modulo), 5),
           @orden, @form, CASE WHEN @tipo = N'EDICION' THEN @form END;", c, tx))
            {
                cmd.Parameters.AddWithValue("@modulo", modulo);
                cmd.Parameters.AddWithValue("@item", item);
                cmd.Parameters.AddWithValue("@form", form);
                cmd.Parameters.AddWithValue("@tipo", tipo);
                cmd.Parameters.AddWithValue("@orden", ordenItem);
                cmd.ExecuteNonQuery();
            }

            // The quotes are doubled twice because these values sit inside a literal that is
            // itself inside a SQL literal (note the N''…'' below). A single ' in the module or
            // form name becomes '''' here and reaches the final UPDATE as ''.
            string escModulo = modulo.Replace("'", "''''");
            string escForm = form.Replace("'", "''''");

            // El permiso, solo si el renglón todavía no tiene uno.
            EjecutarSiColumna(c, tx, "VistasPersonalizadas", "permiso",
                $@"
UPDATE dbo.VistasPersonalizadas SET permiso = N''{permiso}''
 WHERE modulo = N''{escModulo}'' AND formulario_consulta = N''{escForm}''
   AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'''');");

            // A null subgrupo means "leave as is": no UPDATE is sent at all.
            if (subgrupo is not null)
            {
                EjecutarSiColumna(c, tx, "VistasPersonalizadas", "subgrupo",
                    $@"
UPDATE dbo.VistasPersonalizadas SET subgrupo = N''{subgrupo}''
 WHERE modulo = N''{escModulo}'' AND formulario_consulta = N''{escForm}''
   AND subgrupo IS NULL;");
            }

            // As with subgrupo, a null icono leaves the column untouched. An existing icon is
            // never replaced.
            if (icono is not null)
            {
                EjecutarSiColumna(c, tx, "VistasPersonalizadas", "icono",
                    $@"
UPDATE dbo.VistasPersonalizadas SET icono = N''{icono}''
 WHERE modulo = N''{escModulo}'' AND formulario_consulta = N''{escForm}''
   AND (icono IS NULL OR LTRIM(RTRIM(icono)) = N'''');");
            }
        }


        // V436 · BITÁCORA DE IMPRESIÓN.
        //
        // La tabla, sus dos índices, el permiso y el renglón de menú en Administración.
        internal static void V436_BitacoraImpresion(SqlConnection c, SqlTransaction tx)
        {
            // The table is created once. A rerun does not alter an existing BitacoraImpresion, so
            // changing these columns later needs its own ALTER.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.BitacoraImpresion', N'U') IS NULL
CREATE TABLE dbo.BitacoraImpresion (
    -- BIGINT y no INT: crece con CADA impresión del negocio. Una tienda de 400 tickets al día con
    -- sus copias, cotizaciones, cortes y acuses topa los 2,147 millones de INT en unos años, y el
    -- día que topa deja de poder imprimir con un error que nadie va a saber leer.
    IdBitacoraImpresion BIGINT IDENTITY(1,1) NOT NULL
        CONSTRAINT PK_BitacoraImpresion PRIMARY KEY,
    -- Id del catálogo DocumentosImpresion (TICKET_VENTA, FACTURA, PAGARE…). VARCHAR y no NVARCHAR
    -- porque las claves son ASCII: la mitad de bytes en la tabla más grande del sistema.
    IdDocumento  VARCHAR(30)  NOT NULL,
    -- Folio con el que una PERSONA reconoce ese documento. NULL = la ruta no lo supo: el renglón
    -- vale igual para saber quién imprimió qué y cuándo, pero no puede contarse como copia.
    Folio        NVARCHAR(60) NULL,
    -- 1 = original, 2 o más = REIMPRESIÓN. Lo calcula el motor dentro del INSERT.
    NumeroCopia  INT NOT NULL CONSTRAINT DF_BitImpr_NumCopia DEFAULT (1),
    -- Hojas que produjo ESTE evento (el «número de copias» configurado). 0 = vista previa.
    Copias       INT NOT NULL CONSTRAINT DF_BitImpr_Copias   DEFAULT (1),
    -- 1 = se mostró en pantalla y no salió papel. Se guarda porque TICKET_PREVIEW viene ENCENDIDA
    -- cuando nadie la capturó —o sea que en una caja sin configurar la previa es el camino normal—
    -- y desde la previa se puede imprimir sin que el sistema lo vea. Marcarlo distingue el papel de
    -- la pantalla en vez de hacer pasar por reimpresión a quien solo volvió a mirar.
    EsPrevia     BIT NOT NULL CONSTRAINT DF_BitImpr_Previa   DEFAULT (0),
    Fecha        DATETIME NOT NULL CONSTRAINT DF_BitImpr_Fecha DEFAULT (GETDATE()),
    IdUsuario    INT NULL,
    IdTienda     INT NULL,
    IdCaja       INT NULL,
    Impresora    NVARCHAR(150) NULL
);");

            // This index serves the lookup by document and folio that NumeroCopia relies on. Rows
            // with a NULL Folio still enter the index.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.BitacoraImpresion', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_BitacoraImpresion_doc_folio'
                     AND object_id = OBJECT_ID(N'dbo.BitacoraImpresion'))
    CREATE INDEX IX_BitacoraImpresion_doc_folio
        ON dbo.BitacoraImpresion (IdDocumento, Folio);");

            // Por fecha, que es como la va a consultar un administrador («todo lo que salió hoy»).
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.BitacoraImpresion', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_BitacoraImpresion_fecha'
                     AND object_id = OBJECT_ID(N'dbo.BitacoraImpresion'))
    CREATE INDEX IX_BitacoraImpresion_fecha
        ON dbo.BitacoraImpresion (Fecha);");

            // ------------------------------------------------------------------
            // EL PERMISO, ANCLADO AL DE USUARIOS Y PERMISOS, EN CONFIG.
            SembrarPermisoAnclado(c, tx, "FUNC_BITACORA_IMPRESION",
                PermisoMenuUsuariosPermisos, "Config");


            // The permission above has already been seeded by the time this returns. A database
            // without menus still gets FUNC_BITACORA_IMPRESION.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
            {
                return;
            }

            // The insert is keyed by module and item name only. Renaming the item in code would
            // add a second row. orden_modulo 14 and orden_item 135 apply only on insert.
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
               WHERE modulo = N'Administración' AND nombre_item = N'Qué se imprimió y quién lo reimprimió')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Administración',N'Qué se imprimió y quién lo reimprimió',N'BitacoraImpresion',N'BitacoraImpresion',N'CONSULTA',1,14,135,
            N'FrmReporteBitacoraImpresion',NULL);");

            // This only fills an empty permission, so one set by hand survives reruns.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_BITACORA_IMPRESION'
     WHERE modulo = N'Administración' AND nombre_item = N'Qué se imprimió y quién lo reimprimió'
       AND ISNULL(permiso, N'') = N'';");


            // subgrupo is checked with IS NULL only. An empty string counts as already assigned.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET subgrupo = N'Usuarios y permisos'
     WHERE modulo = N'Administración' AND nombre_item = N'Qué se imprimió y quién lo reimprimió'
       AND subgrupo IS NULL;");

            // Icono del renglón, solo si aún no tiene uno.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET icono = N'dx:svgimages/icon builder/actions_print.svg'
     WHERE modulo = N'Administración' AND nombre_item = N'Qué se imprimió y quién lo reimprimió'
       AND ISNULL(icono, N'') = N'';");
        }

        // V628 · La bitácora de autorizaciones guarda el usuario afectado.
        internal static void V628_BitacoraUsuarioAfectado(SqlConnection c, SqlTransaction tx)
        {
            Exec(c, tx, @"
IF COL_LENGTH('dbo.BitacoraAutorizaciones', 'IdUsuarioAfectado') IS NULL
   AND OBJECT_ID(N'dbo.BitacoraAutorizaciones', N'U') IS NOT NULL
    ALTER TABLE dbo.BitacoraAutorizaciones ADD IdUsuarioAfectado INT NULL;");
        }

        // V534 · BUSCAR UNA REFERENCIA entra al menú de «Análisis y Estadísticas».
        //
        // El permiso FUNC_CONSULTA_REFERENCIAS lo reciben los roles que ya ven los estados
        // de cuentas por cobrar Y los de cuentas por pagar.
        internal static void V534_MenuBuscarReferencia(SqlConnection c, SqlTransaction tx)
        {
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
            {
                return;
            }

            // Unlike the others, this row is keyed by nombre_vista. orden_modulo takes the
            // module's highest value, or 8 when the module has no rows yet.
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista = N'BuscarReferencia')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Análisis y Estadísticas',N'Buscar una referencia (depósito, cheque, factura)',
            N'BuscarReferencia',N'Pagos',N'CONSULTA',1,
            ISNULL((SELECT MAX(orden_modulo) FROM dbo.VistasPersonalizadas
                    WHERE modulo = N'Análisis y Estadísticas'), 8),
            103,N'FrmBuscarReferencia',NULL);");

            // The UPDATE goes through EXEC because the permiso column may not exist when the batch
            // is compiled.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_CONSULTA_REFERENCIAS''
           WHERE nombre_vista = N''BuscarReferencia'' AND ISNULL(permiso, N'''') = N''''');");

            // El icono se toma de otro renglón del mismo módulo.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC(N'UPDATE dbo.VistasPersonalizadas
              SET icono = (SELECT TOP 1 icono FROM dbo.VistasPersonalizadas
                           WHERE modulo = N''Análisis y Estadísticas''
                             AND ISNULL(icono, N'''') <> N'''')
           WHERE nombre_vista = N''BuscarReferencia'' AND ISNULL(icono, N'''') = N''''');");

            // Without RolPermisos the menu row stays, but no role gets the permission.
            if (!TablaExisteMig(c, tx, "RolPermisos"))
            {
                return;
            }

            // DISTINCT gives one row per role even if FUNC_CXC_VER_ESTADOS appears more than once.
            // NOT EXISTS makes a rerun insert nothing for roles that already have it.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.RolPermisos','Rol') IS NOT NULL AND COL_LENGTH('dbo.RolPermisos','Permiso') IS NOT NULL
    EXEC(N'
        INSERT INTO dbo.RolPermisos (Rol, Permiso)
        SELECT DISTINCT rc.Rol, N''FUNC_CONSULTA_REFERENCIAS''
        FROM dbo.RolPermisos rc
        WHERE rc.Permiso = N''FUNC_CXC_VER_ESTADOS''
          AND EXISTS (SELECT 1 FROM dbo.RolPermisos rp
                      WHERE rp.Rol = rc.Rol AND rp.Permiso = N''FUNC_CXP_VER_ESTADOS'')
          AND NOT EXISTS (SELECT 1 FROM dbo.RolPermisos ry
                          WHERE ry.Rol = rc.Rol AND ry.Permiso = N''FUNC_CONSULTA_REFERENCIAS'')');");
        }

        // V514 · EL TRASPASO SABE DE QUÉ ORDEN DE RESURTIDO NACIÓ.
        //
        // NULL es un traspaso sin propuesta, la norma.
        //
        // El índice filtrado solo lleva los traspasos que sí tienen orden, que es
        // exactamente lo que se consulta para ver qué orden ya tiene salida.
        internal static void V514_TraspasoSabeSuOrden(SqlConnection c, SqlTransaction tx)
        {
            // NULL stays as "no order", so existing transfers need no backfill.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Transferencias','U') IS NOT NULL
   AND COL_LENGTH('dbo.Transferencias','IdOrdenResurtido') IS NULL
    ALTER TABLE dbo.Transferencias ADD IdOrdenResurtido INT NULL;");

            // The COL_LENGTH check lets the index be created even when the previous batch did
            // nothing because the column already existed.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Transferencias','U') IS NOT NULL
   AND COL_LENGTH('dbo.Transferencias','IdOrdenResurtido') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_Transferencias_OrdenResurtido'
                     AND object_id = OBJECT_ID('dbo.Transferencias'))
    CREATE INDEX IX_Transferencias_OrdenResurtido
        ON dbo.Transferencias(IdOrdenResurtido)
        WHERE IdOrdenResurtido IS NOT NULL;");
        }

        // V554 · El detalle de la comanda guarda la caja que lo envió.
        internal static void V554_CajaEnvioComanda(SqlConnection c, SqlTransaction tx)
        {
            if (!TablaExisteMig(c, tx, "DetalleComandas"))
            {
                return;
            }

            // If DetalleComandas exists but the column does too, this does nothing. Existing
            // details keep NULL.
            using var cmdCols = new SqlCommand(@"
IF COL_LENGTH('dbo.DetalleComandas','IdCajaEnvio') IS NULL
    ALTER TABLE dbo.DetalleComandas ADD IdCajaEnvio INT NULL;", c, tx);
            cmdCols.ExecuteNonQuery();
        }

        // V457 · La vista vw_cajeros: cada usuario con su primer rol por nombre.
        internal static void V457_VistaCajerosParaElRibbon(SqlConnection c, SqlTransaction tx)
        {
            // The view reads from Usuarios, UsuariosRoles and Roles. If any one is missing, it is
            // not created.
            if (!TablaExisteMig(c, tx, "Usuarios"))
            {
                return;
            }

            if (!TablaExisteMig(c, tx, "UsuariosRoles"))
            {
                return;
            }

            if (!TablaExisteMig(c, tx, "Roles"))
            {
                return;
            }

            // It is created only when absent, and an existing vw_cajeros is never altered. CREATE
            // VIEW has to be alone in its batch, hence the EXEC. A NULL Activo shows as 1. A user
            // with no roles gets Rol NULL. With several roles, the first by name wins.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.vw_cajeros', N'V') IS NULL
    EXEC(N'
CREATE VIEW dbo.vw_cajeros AS
SELECT u.IdUsuario,
       u.Usuario,
       u.Nombre,
       ISNULL(u.Activo, 1) AS Activo,
       (SELECT TOP 1 r.Nombre
          FROM dbo.UsuariosRoles ur
          INNER JOIN dbo.Roles r ON r.IdRol = ur.IdRol
         WHERE ur.IdUsuario = u.IdUsuario
         ORDER BY r.Nombre) AS Rol
FROM dbo.Usuarios u;');");
        }

        // V697 · EL CÁLCULO ANUAL DEL ISR
        //
        // El lote de SqlCalculoAnualIsr y los dos reportes del grupo Cierre.
        internal static void V697_CalculoAnualIsr(SqlConnection c, SqlTransaction tx)
        {
            // The batch runs before the reports, so the forms they open have their objects when
            // the rows appear.
            Exec(c, tx, SqlCalculoAnualIsr);

            // Los reportes, en el grupo Cierre con el permiso contable del SAT.
            SembrarReporteContable(c, tx, "Ajuste anual por inflación",
                "Contabilidad.FrmAjusteInflacion", 430,
                "Cierre", "FUNC_CONT_SAT");

            // 430 and 431 set the order of the two reports inside Cierre.
            SembrarReporteContable(c, tx, "Cálculo anual del ISR",
                "Contabilidad.FrmCalculoAnualIsr", 431,
                "Cierre", "FUNC_CONT_SAT");
        }
    }
}
