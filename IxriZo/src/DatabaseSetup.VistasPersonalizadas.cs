using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using OfficeOpenXml;

namespace IxriZo
{
    public partial class DatabaseSetup
    {
        // Copia repetida: RutaVistasPerRelativa ya está en DatabaseSetup.cs (mismo valor).
#if COPIA_REPETIDA
        private const string RutaVistasPerRelativa = @"Resources\Excel\VistasPer.xlsx";
#endif

        /// <summary>
        /// Each column is added only if missing, so this can run on every start without error.
        /// </summary>
        private static void AsegurarColumnasVistasPersonalizadas()
        {
            if (!ColumnaExists("VistasPersonalizadas", "formulario_consulta"))
                ExecuteNonQuery("ALTER TABLE dbo.VistasPersonalizadas ADD formulario_consulta NVARCHAR(200) NULL");

            if (!ColumnaExists("VistasPersonalizadas", "formulario_edicion"))
                ExecuteNonQuery("ALTER TABLE dbo.VistasPersonalizadas ADD formulario_edicion NVARCHAR(200) NULL");

            if (!ColumnaExists("VistasPersonalizadas", "orden_modulo"))
                ExecuteNonQuery("ALTER TABLE dbo.VistasPersonalizadas ADD orden_modulo INT NULL");

            if (!ColumnaExists("VistasPersonalizadas", "orden_item"))
                ExecuteNonQuery("ALTER TABLE dbo.VistasPersonalizadas ADD orden_item INT NULL");

            if (!ColumnaExists("VistasPersonalizadas", "permiso"))
                ExecuteNonQuery("ALTER TABLE dbo.VistasPersonalizadas ADD permiso NVARCHAR(150) NULL");

            if (!ColumnaExists("VistasPersonalizadas", "filtra_tienda"))
                ExecuteNonQuery("ALTER TABLE dbo.VistasPersonalizadas ADD filtra_tienda BIT NOT NULL CONSTRAINT DF_VistasPersonalizadas_filtra_tienda DEFAULT(0)");

            if (!ColumnaExists("VistasPersonalizadas", "es_libre"))
                ExecuteNonQuery("ALTER TABLE dbo.VistasPersonalizadas ADD es_libre BIT NOT NULL CONSTRAINT DF_VistasPersonalizadas_es_libre DEFAULT(0)");

            if (!ColumnaExists("VistasPersonalizadas", "creada_por"))
                ExecuteNonQuery("ALTER TABLE dbo.VistasPersonalizadas ADD creada_por INT NULL");

            if (!ColumnaExists("VistasPersonalizadas", "consulta_sql"))
                ExecuteNonQuery("ALTER TABLE dbo.VistasPersonalizadas ADD consulta_sql NVARCHAR(MAX) NULL");

            if (!ColumnaExists("VistasPersonalizadas", "clave"))
                ExecuteNonQuery("ALTER TABLE dbo.VistasPersonalizadas ADD clave NVARCHAR(60) NULL");

            // Gives vista_estandar a default of 0 only if that column exists and has no default
            // yet, so rerunning setup does not fail on a duplicate constraint.
            ExecuteNonQuery(@"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','vista_estandar') IS NOT NULL
   AND NOT EXISTS (
       SELECT 1
       FROM sys.default_constraints dc
       INNER JOIN sys.columns c ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id
       WHERE dc.parent_object_id = OBJECT_ID('dbo.VistasPersonalizadas')
         AND c.name = 'vista_estandar'
   )
BEGIN
    ALTER TABLE dbo.VistasPersonalizadas ADD CONSTRAINT DF_VistasPersonalizadas_vista_estandar DEFAULT(0) FOR vista_estandar;
END");
        }

        private static void ImportarVistasPersonalizadasDesdeExcel() => ImportarVistasPersonalizadasDesdeExcel(null, null);

        internal static void ImportarVistasPersonalizadasDesdeExcel(SqlConnection cnnExterna, SqlTransaction txExterna)
        {
            // When the spreadsheet is absent, the import is skipped silently instead of failing
            // setup.
            var ruta = ResolveVistasPerPath();
            if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta))
                return;

            ExcelPackage.LicenseContext = LicenseContext.Commercial;
            using var package = new ExcelPackage(new FileInfo(ruta));
            var ws = package.Workbook.Worksheets.FirstOrDefault();
            if (ws?.Dimension == null)
                return;

            int rowStart = ws.Dimension.Start.Row;
            int rowEnd = ws.Dimension.End.Row;
            int colStart = ws.Dimension.Start.Column;
            int colEnd = ws.Dimension.End.Column;

            // Header keys go through the same normalization as the searched names, so "Módulo",
            // "modulo" and "MODULO" all map to one key; on duplicate headers the leftmost column
            // wins.
            var headers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int c = colStart; c <= colEnd; c++)
            {
                var key = NormalizarCabecera(ws.Cells[rowStart, c].Text);
                if (!string.IsNullOrWhiteSpace(key) && !headers.ContainsKey(key))
                    headers[key] = c;
            }

            int? moduloCol = BuscarColumnaExcel(headers, "modulo", "módulo");
            int? itemCol = BuscarColumnaExcel(headers, "nombre_item", "nombre item", "item");
            int? vistaCol = BuscarColumnaExcel(headers, "nombre_vista", "nombre vista", "vista");
            int? tablaCol = BuscarColumnaExcel(headers, "tabla_origen", "tabla origen");
            int? tipoCol = BuscarColumnaExcel(headers, "tipo_consulta", "tipo consulta", "tipo");
            int? activoCol = BuscarColumnaExcel(headers, "activo");
            int? ordenModuloCol = BuscarColumnaExcel(headers, "orden_modulo", "orden modulo");
            int? ordenItemCol = BuscarColumnaExcel(headers, "orden_item", "orden item");
            int? formConsultaCol = BuscarColumnaExcel(headers, "formulario_consulta", "formulario consulta", "formulario");
            int? formEdicionCol = BuscarColumnaExcel(headers, "formulario_edicion", "formulario edicion", "formulario edición");

            // Module, item and view name are required; without any of those columns nothing is
            // imported.
            if (moduloCol == null || itemCol == null || vistaCol == null)
                return;

            var registros = new List<(string modulo, string item, string vista, string tabla, string tipo, bool activo, int? ordenModulo, int? ordenItem, string formConsulta, string formEdicion)>();
            // The first used row is taken as the header, so data starts one row below it.
            for (int r = rowStart + 1; r <= rowEnd; r++)
            {
                var modulo = (ws.Cells[r, moduloCol.Value].Text ?? string.Empty).Trim();
                var item = (ws.Cells[r, itemCol.Value].Text ?? string.Empty).Trim();
                var vista = (ws.Cells[r, vistaCol.Value].Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(modulo) || string.IsNullOrWhiteSpace(item) || string.IsNullOrWhiteSpace(vista))
                    continue;
                // Rows whose module name starts with "Estad" are never imported, whatever the rest
                // of the row says.
                if (modulo.StartsWith("Estad", StringComparison.OrdinalIgnoreCase))
                    continue;
                var tabla = tablaCol == null ? null : ws.Cells[r, tablaCol.Value].Text?.Trim();
                var tipo = tipoCol == null ? string.Empty : (ws.Cells[r, tipoCol.Value].Text ?? string.Empty).Trim();
                var formConsulta = formConsultaCol == null ? null : ws.Cells[r, formConsultaCol.Value].Text?.Trim();
                var formEdicion = formEdicionCol == null ? null : ws.Cells[r, formEdicionCol.Value].Text?.Trim();
                // A row naming a retired form in either form column is dropped, so retired screens
                // are not brought back by the spreadsheet.
                if (Migrations.NombraFormularioRetiradoPorUsuariosPermisos(formConsulta) ||
                    Migrations.NombraFormularioRetiradoPorUsuariosPermisos(formEdicion))
                    continue;
                // A missing or unreadable "activo" value counts as active.
                var activo = activoCol == null ? true : ParseBool(ws.Cells[r, activoCol.Value].Text, true);
                var ordenModulo = ordenModuloCol == null ? (int?)null : ParseNullableInt(ws.Cells[r, ordenModuloCol.Value].Text);
                var ordenItem = ordenItemCol == null ? (int?)null : ParseNullableInt(ws.Cells[r, ordenItemCol.Value].Text);

                registros.Add((modulo, item, vista, tabla, tipo, activo, ordenModulo, ordenItem, formConsulta, formEdicion));
            }

            if (registros.Count == 0)
                return;

            // Opens its own connection only when the caller passes none; a borrowed connection is
            // never disposed here, and the caller's transaction is passed to every command so the
            // import commits or rolls back with the caller's work.
            SqlConnection cnn = cnnExterna == null ? SqlConnectionFactory.OpenNew("ImportarVistasPersonalizadasDesdeExcel", @"C:\ixrizo-inst\IxriZo\DatabaseSetup.cs") : null;
            try
            {
                var cnnEfectivo = cnnExterna ?? cnn;

                var existentes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Builds the dedupe set from every row already in the table, active or not, so a
                // row the user deleted in the database is re-imported but one they deactivated or
                // edited in place is left alone.
                using (var cmdExist = new SqlCommand("SELECT modulo, nombre_item, nombre_vista FROM dbo.VistasPersonalizadas", cnnEfectivo, txExterna))
                using (var rExist = cmdExist.ExecuteReader())
                    while (rExist.Read())
                        existentes.Add(ClaveVista(rExist.GetString(0), rExist.GetString(1), rExist.GetString(2)));

                var nuevas = new List<(string modulo, string item, string vista, string tabla, string tipo, bool activo, int? ordenModulo, int? ordenItem, string formConsulta, string formEdicion)>();
                foreach (var reg in registros)
                    if (!existentes.Contains(ClaveVista(reg.modulo, reg.item, reg.vista)))
                        nuevas.Add(reg);

                if (nuevas.Count == 0)
                    return;

                // 100 rows times 10 parameters gives 1000 parameters per INSERT, well under the
                // SQL Server limit of 2100; raising the batch past 209 would exceed it.
                const int batch = 100;
                for (int offset = 0; offset < nuevas.Count; offset += batch)
                {
                    var lote = nuevas.Skip(offset).Take(batch).ToList();
                    var valores = new List<string>(lote.Count);
                    using var cmdIns = new SqlCommand { Connection = cnnEfectivo, Transaction = txExterna };
                    for (int i = 0; i < lote.Count; i++)
                    {
                        var r = lote[i];
                        valores.Add($"(@modulo{i}, @nombre_item{i}, @nombre_vista{i}, @tabla_origen{i}, @tipo_consulta{i}, @activo{i}, @orden_modulo{i}, @orden_item{i}, @formulario_consulta{i}, @formulario_edicion{i})");
                        AgregarParametroTipado(cmdIns, $"@modulo{i}", SqlDbType.NVarChar, 120, r.modulo);
                        AgregarParametroTipado(cmdIns, $"@nombre_item{i}", SqlDbType.NVarChar, 200, r.item);
                        AgregarParametroTipado(cmdIns, $"@nombre_vista{i}", SqlDbType.NVarChar, 200, r.vista);
                        AgregarParametroTipado(cmdIns, $"@tabla_origen{i}", SqlDbType.NVarChar, 200, string.IsNullOrWhiteSpace(r.tabla) ? null : r.tabla);
                        // An empty query type is stored as "CONSULTA".
                        AgregarParametroTipado(cmdIns, $"@tipo_consulta{i}", SqlDbType.NVarChar, 20, string.IsNullOrWhiteSpace(r.tipo) ? "CONSULTA" : r.tipo);
                        AgregarParametroTipado(cmdIns, $"@activo{i}", SqlDbType.Bit, 0, r.activo);
                        AgregarParametroTipado(cmdIns, $"@orden_modulo{i}", SqlDbType.Int, 0, r.ordenModulo);
                        AgregarParametroTipado(cmdIns, $"@orden_item{i}", SqlDbType.Int, 0, r.ordenItem);
                        AgregarParametroTipado(cmdIns, $"@formulario_consulta{i}", SqlDbType.NVarChar, 200, string.IsNullOrWhiteSpace(r.formConsulta) ? null : r.formConsulta);
                        AgregarParametroTipado(cmdIns, $"@formulario_edicion{i}", SqlDbType.NVarChar, 200, string.IsNullOrWhiteSpace(r.formEdicion) ? null : r.formEdicion);
                    }

                    cmdIns.CommandText = @"
INSERT INTO dbo.VistasPersonalizadas
    (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta, formulario_edicion)
VALUES " + string.Join(", ", valores) + ";";
                    cmdIns.ExecuteNonQuery();
                }
            }
            finally
            {
                cnn?.Dispose();
            }
        }

        private static string ClaveVista(string modulo, string nombreItem, string nombreVista) => $"{modulo}\u0001{nombreItem}\u0001{nombreVista}";

        private static void AgregarParametroTipado(SqlCommand cmd, string nombre, SqlDbType tipo, int tamano, object valor)
        {
            var p = tamano > 0 ? cmd.Parameters.Add(nombre, tipo, tamano) : cmd.Parameters.Add(nombre, tipo);
            p.Value = valor ?? DBNull.Value;
        }

        private static void AsegurarTablaVistasUsuario()
        {
            ExecuteNonQuery(@"
IF OBJECT_ID('dbo.VistasUsuario','U') IS NULL
BEGIN
    CREATE TABLE dbo.VistasUsuario
    (
        IdVistaUsuario INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        UsuarioId INT NOT NULL,
        Nombre NVARCHAR(150) NOT NULL,
        Formulario NVARCHAR(200) NOT NULL,
        LayoutXML NVARCHAR(MAX) NOT NULL,
        EsDefault BIT NOT NULL CONSTRAINT DF_VistasUsuario_EsDefault DEFAULT 0,
        FechaCreacion DATETIME NOT NULL CONSTRAINT DF_VistasUsuario_FechaCreacion DEFAULT GETDATE(),
        FechaActualizacion DATETIME NULL
    );
END");
        }

        private static void InsertarVistasUsuarioDefaultAdmin()
        {
            if (!TableExists("VistasUsuario") || !TableExists("VistasPersonalizadas") || !TableExists("Usuarios"))
                return;

            using var conn = SqlConnectionFactory.OpenNew("InsertarVistasUsuarioDefaultAdmin", @"C:\ixrizo-inst\IxriZo\DatabaseSetup.cs");
            // Without a user named 'admin', no default layouts are created.
            using var cmdAdmin = new SqlCommand("SELECT TOP 1 IdUsuario FROM dbo.Usuarios WHERE Usuario = 'admin'", conn);
            var adminIdObj = cmdAdmin.ExecuteScalar();
            if (adminIdObj == null || adminIdObj == DBNull.Value)
                return;

            var adminId = Convert.ToInt32(adminIdObj);
            var forms = new List<string>();
            // One entry per distinct query form among active views; inactive views and blank form
            // names get no layout.
            using (var cmdForms = new SqlCommand(@"
SELECT DISTINCT formulario_consulta
FROM dbo.VistasPersonalizadas
WHERE ISNULL(activo, 0) = 1
  AND LTRIM(RTRIM(ISNULL(formulario_consulta, ''))) <> ''", conn))
            using (var rForms = cmdForms.ExecuteReader())
                while (rForms.Read())
                {
                    var form = rForms[0]?.ToString();
                    if (!string.IsNullOrWhiteSpace(form))
                        forms.Add(form.Trim());
                }

            foreach (var form in forms)
            {
                // The existence check makes reruns idempotent: the admin keeps at most one
                // 'Default' layout per form, and layouts already edited are not overwritten.
                using var cmdIns = new SqlCommand(@"
IF NOT EXISTS (
    SELECT 1 FROM dbo.VistasUsuario
    WHERE UsuarioId = @UsuarioId AND Formulario = @Formulario AND Nombre = N'Default'
)
BEGIN
    INSERT INTO dbo.VistasUsuario (UsuarioId, Nombre, Formulario, LayoutXML, EsDefault)
    VALUES (@UsuarioId, N'Default', @Formulario, N'<Layout/>', 1)
END", conn);
                cmdIns.Parameters.AddWithValue("@UsuarioId", adminId);
                cmdIns.Parameters.AddWithValue("@Formulario", form);
                cmdIns.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Looks first next to the executable, then walks up to 8 parent folders, so the file is
        /// also found when running from a build output folder inside the source tree.
        /// </summary>
        private static string ResolveVistasPerPath()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var candidates = new[]
            {
                Path.Combine(baseDir, RutaVistasPerRelativa),
                Path.Combine(baseDir, "IxriZo", RutaVistasPerRelativa)
            };

            foreach (var candidate in candidates)
                if (File.Exists(candidate))
                    return candidate;

            var dir = new DirectoryInfo(baseDir);
            for (int i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
            {
                var p1 = Path.Combine(dir.FullName, RutaVistasPerRelativa);
                if (File.Exists(p1)) return p1;

                var p2 = Path.Combine(dir.FullName, "IxriZo", RutaVistasPerRelativa);
                if (File.Exists(p2)) return p2;
            }

            return null;
        }

        private static string NormalizarCabecera(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            // Only lowercase acute vowels are folded because the text is lowercased first; spaces
            // become underscores, so "orden modulo" and "orden_modulo" are the same key.
            var raw = value.Trim().ToLowerInvariant()
                .Replace("á", "a").Replace("é", "e").Replace("í", "i").Replace("ó", "o").Replace("ú", "u")
                .Replace(" ", "_");
            return raw;
        }

        /// <summary>
        /// Returns the first of the given names present, so the order of names sets the priority.
        /// </summary>
        private static int? BuscarColumnaExcel(Dictionary<string, int> headers, params string[] nombres)
        {
            foreach (var original in nombres)
            {
                var key = NormalizarCabecera(original);
                if (headers.TryGetValue(key, out var col))
                    return col;
            }

            return null;
        }

        private static bool ParseBool(string value, bool defaultValue)
        {
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;

            var v = value.Trim();
            // Accepts 1/true/si/sí as true and 0/false/no as false; any other text falls back to
            // the default.
            if (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("si", StringComparison.OrdinalIgnoreCase) || v.Equals("sí", StringComparison.OrdinalIgnoreCase))
                return true;
            if (v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase) || v.Equals("no", StringComparison.OrdinalIgnoreCase))
                return false;

            return defaultValue;
        }

        private static int? ParseNullableInt(string value)
        {
            // Uses the current culture; blank or non-numeric text gives null.
            if (int.TryParse(value, out var n))
                return n;
            return null;
        }
    }
}
