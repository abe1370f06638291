using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Esquema y mantenimiento de <c>vw_PiezasVendidas</c>.
    ///
    /// <para>La vista se arma con lo que trae cada base: el renglón del ticket siempre, y los
    /// componentes de kit de mostrador y de comanda de restaurante solo si sus tablas y columnas
    /// existen.</para>
    /// </summary>
    internal static class PiezasVendidasEsquema
    {
        internal const string Vista = "dbo.vw_PiezasVendidas";

        private static readonly string[] TablasConsultadas =
        {
            "DetalleVentas", "DetalleVentasKitItems", "MaestroComandas",
            "DetalleComandas", "DetalleComandaKitItems",
        };

        /// <summary>Lee las columnas de las tablas que usa <c>vw_PiezasVendidas</c>.</summary>
        private static HashSet<string> LeerColumnas(SqlConnection c, SqlTransaction tx)
        {
            // The comparison ignores case so that Tabla() matches table and column names
            // regardless of how sys.columns spells them.
            var hay = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Se arma con las tablas de arriba para que un nombre nuevo entre solo.
            var tablasSql = string.Join(", ", TablasConsultadas
                .Select(t => "N'" + t + "'"));
            // Names are inlined as N'…' literals from the fixed array, never from input; only dbo
            // tables are read.
            using var cmd = new SqlCommand(@"
SELECT t.name + N'.' + col.name
  FROM sys.columns col
  JOIN sys.tables t ON t.object_id = col.object_id
 WHERE t.schema_id = SCHEMA_ID(N'dbo')
   AND t.name IN (" + tablasSql + @")", c, tx);
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) hay.Add(rd.GetString(0));
            return hay;
        }

        /// <summary>
        /// El vínculo renglón-componente que conoce cada base: puede ser uno, los dos o ninguno.
        /// Los renglones de comanda con <c>Status = 5</c> no cuentan.
        /// </summary>
        private static string Armar(bool mostrador, bool restaurante, bool ligaComanda)
        {
            // Each link is added only when its tables were confirmed, so the view never references
            // a missing table.
            var vinculo = new List<string>();
            if (mostrador)
                vinculo.Add("EXISTS (SELECT 1 FROM dbo.DetalleVentasKitItems km " +
                            "WHERE km.IdVenta = dv.IdVenta AND km.Linea = dv.Linea)");
            if (restaurante)
                vinculo.Add("EXISTS (SELECT 1 FROM dbo.MaestroComandas mc " +
                            "JOIN dbo.DetalleComandas dc ON dc.IdComanda = mc.IdComanda AND dc.Linea = dv.Linea AND dc.Status <> 5 " +
                            "JOIN dbo.DetalleComandaKitItems ki ON ki.IdDetalleComanda = dc.IdDetalleComanda " +
                            "WHERE mc.IdVenta = dv.IdVenta)");
            // EsCombo marks the ticket line whose components appear below; with no known link it
            // is always 0.
            var enCombo = vinculo.Count == 0
                ? "CAST(0 AS BIT)"
                : "CAST(CASE WHEN " + string.Join("\n                OR ", vinculo) +
                  "\n            THEN 1 ELSE 0 END AS BIT)";

            // Origen only needs MaestroComandas.IdVenta, so a base without restaurant kit tables
            // can still label restaurant sales.
            var origen = ligaComanda
                ? "CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.MaestroComandas mo WHERE mo.IdVenta = dv.IdVenta)\n" +
                  "            THEN N'Restaurante' ELSE N'Mostrador' END AS NVARCHAR(12))"
                : "CAST(N'Mostrador' AS NVARCHAR(12))";

            // The first SELECT fixes column names and types for the whole UNION ALL; the later
            // parts must list the same nine columns in the same order.
            var partes = new List<string>
            {
                $@"SELECT dv.IdVenta,
       dv.Linea,
       dv.IdArticulo,
       CAST(dv.Cantidad AS DECIMAL(18,4)) AS Piezas,
       CAST(0 AS BIT) AS EnCombo,
       CAST(NULL AS INT) AS IdArticuloCombo,
       CAST(N'' AS NVARCHAR(80)) AS Hueco,
       {enCombo} AS EsCombo,
       {origen} AS Origen
  FROM dbo.DetalleVentas dv"
            };
            // Las piezas del componente se multiplican por la cantidad del renglón.
            if (mostrador)
                partes.Add(@"SELECT ki.IdVenta,
       ki.Linea,
       ki.IdArticulo,
       CAST(dv.Cantidad * ki.Cantidad AS DECIMAL(18,4)),
       CAST(1 AS BIT),
       dv.IdArticulo,
       CAST(ki.EtiquetaSlot AS NVARCHAR(80)),
       CAST(0 AS BIT),
       CAST(N'Mostrador' AS NVARCHAR(12))
  FROM dbo.DetalleVentasKitItems ki
  JOIN dbo.DetalleVentas dv ON dv.IdVenta = ki.IdVenta AND dv.Linea = ki.Linea");
            if (restaurante)
                partes.Add(@"SELECT dv.IdVenta,
       dv.Linea,
       ki.IdArticulo,
       CAST(dv.Cantidad * ki.Cantidad AS DECIMAL(18,4)),
       CAST(1 AS BIT),
       dv.IdArticulo,
       CAST(ki.EtiquetaSlot AS NVARCHAR(80)),
       CAST(0 AS BIT),
       CAST(N'Restaurante' AS NVARCHAR(12))
  FROM dbo.DetalleVentas dv
  JOIN dbo.MaestroComandas mc ON mc.IdVenta = dv.IdVenta
  JOIN dbo.DetalleComandas dc ON dc.IdComanda = mc.IdComanda AND dc.Linea = dv.Linea AND dc.Status <> 5
  JOIN dbo.DetalleComandaKitItems ki ON ki.IdDetalleComanda = dc.IdDetalleComanda");

            // Newlines are normalized so the text is stable across platforms, and CREATE OR ALTER
            // makes rerunning it idempotent.
            return ("CREATE OR ALTER VIEW dbo.vw_PiezasVendidas AS\n" +
                    string.Join("\nUNION ALL\n", partes)).Replace("\r\n", "\n");
        }

        /// <summary>Definición que dejaría la vista en esta base, o null si falta una pieza.</summary>
        internal static string Definicion(SqlConnection c, SqlTransaction tx)
        {
            var hay = LeerColumnas(c, tx);
            bool Tabla(string tabla, params string[] columnas) =>
                columnas.All(col => hay.Contains(tabla + "." + col));

            // Returning null here is what Asegurar treats as "leave the view out"; the kit parts
            // are optional.
            if (!Tabla("DetalleVentas", "IdVenta", "Linea", "IdArticulo", "Cantidad")) return null;

            var mostrador   = Tabla("DetalleVentasKitItems", "IdVenta", "Linea", "IdArticulo", "Cantidad", "EtiquetaSlot");
            var restaurante = Tabla("MaestroComandas", "IdComanda", "IdVenta")
                           && Tabla("DetalleComandas", "IdDetalleComanda", "IdComanda", "Linea", "Status")
                           && Tabla("DetalleComandaKitItems", "IdDetalleComanda", "IdArticulo", "Cantidad", "EtiquetaSlot");
            var ligaComanda = Tabla("MaestroComandas", "IdVenta");

            return Armar(mostrador, restaurante, ligaComanda);
        }

        /// <summary>
        /// Crea la vista con lo que esta base trae. Si no alcanza, se queda fuera y los reportes
        /// siguen con su cálculo de siempre.
        /// </summary>
        internal static bool Asegurar(SqlConnection c, SqlTransaction tx)
        {
            var definicion = Definicion(c, tx);
            if (definicion == null)
            {
                IxriZo.Helpers.AppLogger.Warn(
                    "[PiezasVendidas] Esta base no tiene DetalleVentas.Linea (o alguna columna del " +
                    "renglón del ticket): la vista dbo.vw_PiezasVendidas no se crea y los reportes " +
                    "usan el respaldo —cuentan el renglón del combo, como antes—.");
                return false;
            }

            using var cmd = new SqlCommand(definicion, c, tx);
            // View creation can exceed a short connection timeout; at least 120 s is used.
            cmd.CommandTimeout = Math.Max(120, c.CommandTimeout);
            // A failure throws out of Asegurar inside the caller's transaction; the cache is not
            // invalidated in that case.
            cmd.ExecuteNonQuery();

            // Lo medido antes de crear la vista ya no vale.
            PiezasVendidasSql.InvalidarCache();

            // The check runs in the same transaction, so it sees the uncommitted view.
            using var chk = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(@v, N'V') IS NULL THEN 0 ELSE 1 END", c, tx);
            chk.Parameters.AddWithValue("@v", Vista);
            return Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 1;
        }
    }
}
