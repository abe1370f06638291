/*
 * Reads the slots of a kit article from dbo.KitSlots on the caller's connection and transaction,
 * probing the schema first so the query only names columns that exist. One probe gives a level: -1
 * with no table, 0 with no IdArticuloFijo column, 1 with both. A second probe decides whether to
 * filter on Activo. The chosen query is then mapped row by row into HuecoKit records ordered by
 * Orden, then IdKitSlot.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Lee los huecos de un kit hermético.
    ///
    /// <para>Degrada solo. Si <c>KitSlots</c> no existe (aún sin migrar) o no trae
    /// <c>IdArticuloFijo</c>, la respuesta es simplemente vacía o sin artículo fijo.</para>
    /// </summary>
    internal static class KitHuecosRepo
    {
        /// <summary>
        /// Every command gets tx, since SqlClient rejects a command on a connection with a pending
        /// transaction unless the command carries it.
        /// </summary>
        internal static List<IxriZo.Core.Ventas.HuecoKit> Leer(SqlConnection cnn, SqlTransaction tx, int idArticuloKit)
        {
            var huecos = new List<IxriZo.Core.Ventas.HuecoKit>();
            int nivel;
            using (var cmdNivel = new SqlCommand(
                @"SELECT CASE WHEN OBJECT_ID(N'dbo.KitSlots', N'U') IS NULL THEN -1
            WHEN COL_LENGTH('dbo.KitSlots','IdArticuloFijo') IS NULL THEN 0
            ELSE 1 END", cnn, tx))
                nivel = Convert.ToInt32(cmdNivel.ExecuteScalar() ?? -1);
            // A missing table gives an empty list instead of a SQL error.
            if (nivel < 0) return huecos;
            // Un hueco con Activo = 0 está bloqueado: si la columna existe, no se lee.

            bool hayActivo;
            using (var cmdAct = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.KitSlots','Activo') IS NULL THEN 0 ELSE 1 END", cnn, tx))
                hayActivo = Convert.ToInt32(cmdAct.ExecuteScalar() ?? 0) == 1;
            // The filter is appended only when the column exists; otherwise every slot of the kit
            // is returned.
            string filActivo = hayActivo ? " AND ks.Activo = 1" : string.Empty;

            // The level 0 query returns the same column set with constants (null fixed article,
            // FijoActivo 1, the other flags 0), so one mapping loop serves both levels.
            using var cmd = new SqlCommand(nivel == 1
                ? @"
SELECT ks.IdKitSlot, ks.Orden, ks.IdCategoria, ks.Etiqueta, ks.Cantidad, ks.Obligatorio,
       ks.IdArticuloFijo,
       af.Nombre AS NombreFijo,
       CASE WHEN af.IdArticulo IS NULL THEN 0 ELSE 1 END AS FijoExiste,
       CASE WHEN ISNULL(af.Activo, 1) = 1 THEN 1 ELSE 0 END AS FijoActivo,
       CASE WHEN ISNULL(af.EsKit, 0) = 1 THEN 1 ELSE 0 END AS FijoEsKit
FROM   dbo.KitSlots ks
LEFT   JOIN dbo.Articulos af ON af.IdArticulo = ks.IdArticuloFijo
WHERE  ks.IdArticuloKit = @id" + filActivo + @"
ORDER  BY ks.Orden, ks.IdKitSlot"
                : @"
SELECT ks.IdKitSlot, ks.Orden, ks.IdCategoria, ks.Etiqueta, ks.Cantidad, ks.Obligatorio,
       CAST(NULL AS INT) AS IdArticuloFijo, CAST(NULL AS NVARCHAR(1)) AS NombreFijo,
       0 AS FijoExiste, 1 AS FijoActivo, 0 AS FijoEsKit
FROM   dbo.KitSlots ks
WHERE  ks.IdArticuloKit = @id" + filActivo + @"
ORDER  BY ks.Orden, ks.IdKitSlot", cnn, tx);
            cmd.Parameters.AddWithValue("@id", idArticuloKit);
            // Null Orden and IdCategoria become 0, null Cantidad becomes 1 and null Obligatorio
            // becomes false; at level 1 a slot with no joined article still gets FijoActivo true
            // through ISNULL.
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    huecos.Add(new IxriZo.Core.Ventas.HuecoKit(
                        IdKitSlot: Convert.ToInt32(r["IdKitSlot"]),
                        Orden: r["Orden"] == DBNull.Value ? 0 : Convert.ToInt32(r["Orden"]),
                        IdCategoria: r["IdCategoria"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdCategoria"]),
                        Etiqueta: r["Etiqueta"]?.ToString() ?? string.Empty,
                        Cantidad: r["Cantidad"] == DBNull.Value ? 1 : Convert.ToInt32(r["Cantidad"]),
                        Obligatorio: r["Obligatorio"] != DBNull.Value && Convert.ToBoolean(r["Obligatorio"]),
                        IdArticuloFijo: r["IdArticuloFijo"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["IdArticuloFijo"]),
                        NombreFijo: r["NombreFijo"] == DBNull.Value ? string.Empty : (r["NombreFijo"]?.ToString() ?? string.Empty).Trim(),
                        FijoExiste: Convert.ToInt32(r["FijoExiste"]) == 1,
                        FijoActivo: Convert.ToInt32(r["FijoActivo"]) == 1,
                        FijoEsKit: Convert.ToInt32(r["FijoEsKit"]) == 1));
            return huecos;
        }
    }
}
