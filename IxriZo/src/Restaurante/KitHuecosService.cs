/*
 * Adds, changes and removes kit slots and their change charges, always on a connection and
 * transaction supplied by the caller, so the reads, writes and audit entries commit or roll back
 * together. Schema checks through HayColumna let the queries still run on databases that lack
 * optional columns such as Activo or IdArticuloFijo. The slot and charge write paths capture a
 * text description before the write, run it, describe the row again, and pass both texts through
 * AntesAhora to Bitacora. QuitarHueco deletes a slot only when no order or sale line points to it;
 * otherwise it only deactivates the slot.
 */
using System;
using System.Globalization;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Altas, bajas y cambios de los huecos de un kit y de sus cargos por
    /// cambio, dejando cada movimiento en la bitácora con el antes y el ahora.
    /// </summary>
    internal static class KitHuecosService
    {
        /// <summary>
        /// Origin label attached to every audit entry that Bitacora writes.
        /// </summary>
        internal const string Origen = "Paquetes y kits";

        /// <summary>
        /// Result of QuitarHueco, telling the caller whether the row was deleted or only
        /// deactivated.
        /// </summary>
        internal enum ResultadoQuitar
        {
            Borrado = 0,
            Desactivado = 1,
        }

        /// <summary>
        /// COL_LENGTH returns NULL when either the table or the column is missing, so this is true
        /// only when the column exists. It runs on the caller's transaction so it can be used
        /// inside one.
        /// </summary>
        internal static bool HayColumna(SqlConnection cn, SqlTransaction tx, string tabla, string columna)
        {
            using (var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cn, tx))
            {
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                // A null scalar becomes 0 and therefore false.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
        }

        /// <summary>Partidas de comandas y ventas que ya apuntan a este hueco.</summary>
        internal static int VecesUsado(SqlConnection cn, SqlTransaction tx, int idSlot)
        {
            int total = 0;
            // A table is counted only if it has an IdKitSlot column. If neither table has it, the
            // total is 0 and QuitarHueco will delete the slot.
            foreach (string tabla in new[] { "DetalleComandaKitItems", "DetalleVentasKitItems" })
            {
                if (!HayColumna(cn, tx, tabla, "IdKitSlot")) continue;
                using (var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo." + tabla + " WHERE IdKitSlot = @id", cn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", idSlot);
                    total += Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
            }
            return total;
        }

        /// <summary>
        /// Returns null when the id is not found, and callers read that as "the slot is gone".
        /// Missing optional columns are replaced by a NULL fixed article and a constant active flag
        /// of 1, so reader ordinals 0–9 are the same on every schema.
        /// </summary>
        internal static string DescribirHueco(SqlConnection cn, SqlTransaction tx, int idSlot)
        {
            bool hayFijo = HayColumna(cn, tx, "KitSlots", "IdArticuloFijo");
            bool hayActivo = HayColumna(cn, tx, "KitSlots", "Activo");
            using (var cmd = new SqlCommand($@"
SELECT ks.IdArticuloKit, ISNULL(ak.Nombre, N''), ks.IdCategoria, ISNULL(c.Nombre, N''), ISNULL(ks.Etiqueta, N''),
       ISNULL(ks.Cantidad, 1), CAST(ISNULL(ks.Obligatorio, 1) AS BIT),
       {(hayFijo ? "ks.IdArticuloFijo" : "CAST(NULL AS INT)")}, {(hayFijo ? "ISNULL(af.Nombre, N'')" : "N''")},
       {(hayActivo ? "CAST(ks.Activo AS BIT)" : "CAST(1 AS BIT)")}
FROM   dbo.KitSlots ks
LEFT   JOIN dbo.Articulos ak ON ak.IdArticulo = ks.IdArticuloKit
LEFT   JOIN dbo.Categorias c ON c.IdCategoria = ks.IdCategoria
{(hayFijo ? "LEFT   JOIN dbo.Articulos af ON af.IdArticulo = ks.IdArticuloFijo" : string.Empty)}
WHERE  ks.IdKitSlot = @id", cn, tx))
            {
                cmd.Parameters.AddWithValue("@id", idSlot);
                using (var rs = cmd.ExecuteReader())
                {
                    if (!rs.Read()) return null;
                    string kit = rs.GetString(1).Trim();
                    // A null fixed article means the slot is filled from its category, so the text
                    // names the category; otherwise it names the fixed article.
                    string origen = rs.IsDBNull(7)
                        ? $"se elige de la categoría «{rs.GetString(3).Trim()}» (#{rs.GetInt32(2)})"
                        : $"fijo «{rs.GetString(8).Trim()}» (#{rs.GetInt32(7)})";
                    // Produces a line such as: Kit «Combo» (#12) · hueco «Bebida»: se elige de la
                    // categoría «Refrescos» (#3), cantidad 1, obligatorio, activo.
                    return $"Kit «{kit}» (#{rs.GetInt32(0)}) · hueco «{rs.GetString(4).Trim()}»: {origen}, " +
                           $"cantidad {Convert.ToInt32(rs.GetValue(5))}, " +
                           $"{(rs.GetBoolean(6) ? "obligatorio" : "opcional")}, " +
                           $"{(rs.GetBoolean(9) ? "activo" : "desactivado")}";
                }
            }
        }

        internal static string DescribirCambio(SqlConnection cn, SqlTransaction tx, int idCambio)
        {
            using (var cmd = new SqlCommand(@"
SELECT k.IdKitSlot, ISNULL(ks.Etiqueta, N''), k.IdCategoriaDestino, ISNULL(c.Nombre, N''), ISNULL(k.ImporteExtra, 0),
       CAST(ISNULL(k.Activo, 1) AS BIT)
FROM   dbo.KitSlotCambios k
LEFT   JOIN dbo.KitSlots ks ON ks.IdKitSlot = k.IdKitSlot
LEFT   JOIN dbo.Categorias c ON c.IdCategoria = k.IdCategoriaDestino
WHERE  k.IdKitSlotCambio = @id", cn, tx))
            {
                cmd.Parameters.AddWithValue("@id", idCambio);
                using (var rs = cmd.ExecuteReader())
                {
                    if (!rs.Read()) return null;
                    // The charge is always formatted with the es-MX culture, whatever the
                    // machine's culture is. For example, 15.5 becomes "$15.50".
                    var mx = CultureInfo.GetCultureInfo("es-MX");
                    return $"Hueco «{rs.GetString(1).Trim()}» (#{rs.GetInt32(0)}) · cambio a «{rs.GetString(3).Trim()}» (#{rs.GetInt32(2)}) " +
                           $"con cargo de {Convert.ToDecimal(rs.GetValue(4)).ToString("C2", mx)}, " +
                           $"{(rs.GetBoolean(5) ? "activo" : "desactivado")}";
                }
            }
        }

        internal static void Bitacora(SqlConnection cn, SqlTransaction tx, string accion, string entidad, int id, string detalle)
        {
            // Details longer than 3900 characters are cut to 3899 and an ellipsis is added, so the
            // stored text is at most 3900 characters.
            string texto = detalle.Length > 3900 ? detalle.Substring(0, 3899) + "…" : detalle;
            AuditLogService.LogEnTrx(cn, tx, "Config", accion, texto, entidad,
                id.ToString(CultureInfo.InvariantCulture), "Info", Origen);
        }

        /// <summary>
        /// A null "before" marks a creation and a null "after" marks a removal, so only the side
        /// that exists is written.
        /// </summary>
        internal static string AntesAhora(string antes, string ahora)
        {
            if (antes == null) return "Ahora: " + (ahora ?? "(nada)");
            if (ahora == null) return "Antes: " + antes;
            return "Antes: " + antes + " · Ahora: " + ahora;
        }

        /// <summary>
        /// Borra el hueco si nunca se usó; si ya se vendió, solo lo desactiva
        /// para que las partidas conserven su referencia.
        /// </summary>
        internal static ResultadoQuitar QuitarHueco(SqlConnection cn, SqlTransaction tx, int idSlot)
        {
            // The description is read before any write. If it is null, another register already
            // removed the slot, and the exception lets the caller's transaction roll back.
            string antes = DescribirHueco(cn, tx, idSlot)
                ?? throw new InvalidOperationException(
                    "Ese hueco ya no existe: otra caja pudo haberlo quitado. Vuelva a abrir la lista.");

            int usos = VecesUsado(cn, tx, idSlot);
            if (usos > 0)
            {
                // Without an Activo column a used slot can be neither deleted nor deactivated, so
                // the operation stops and asks for the migrations.
                if (!HayColumna(cn, tx, "KitSlots", "Activo"))
                    throw new InvalidOperationException(
                        $"Ese hueco ya se usó en {usos} partida(s) y esta base todavía no puede desactivarlo. Aplique las migraciones " +
                        "(Herramientas → Verificar/Reparar tablas) y vuelva a intentarlo.");

                using (var cmd = new SqlCommand("UPDATE dbo.KitSlots SET Activo = 0 WHERE IdKitSlot = @id", cn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", idSlot);
                    cmd.ExecuteNonQuery();
                }
                // The slot is described again after the update so the "after" text shows it as
                // deactivated.
                Bitacora(cn, tx, "Hueco de kit desactivado", "KitSlot", idSlot,
                    $"Se usó en {usos} partida(s), así que no se borra. " + AntesAhora(antes, DescribirHueco(cn, tx, idSlot)));
                return ResultadoQuitar.Desactivado;
            }

            using (var cmd = new SqlCommand("DELETE FROM dbo.KitSlots WHERE IdKitSlot = @id", cn, tx))
            {
                cmd.Parameters.AddWithValue("@id", idSlot);
                cmd.ExecuteNonQuery();
            }
            Bitacora(cn, tx, "Hueco de kit borrado", "KitSlot", idSlot, "Nunca se usó. " + AntesAhora(antes, null));
            return ResultadoQuitar.Borrado;
        }

        internal static int GuardarCambio(SqlConnection cn, SqlTransaction tx, int idSlot, int? idCambio,
            int idCategoriaDestino, decimal importe, bool activo)
        {
            string antes = idCambio.HasValue ? DescribirCambio(cn, tx, idCambio.Value) : null;
            using (var cmd = idCambio.HasValue
                ? new SqlCommand(@"UPDATE dbo.KitSlotCambios SET IdCategoriaDestino = @c, ImporteExtra = @v, Activo = @a
                                   WHERE IdKitSlotCambio = @id; SELECT @id;", cn, tx)
                : new SqlCommand(@"INSERT INTO dbo.KitSlotCambios (IdKitSlot, IdCategoriaDestino, ImporteExtra, Activo)
                                   OUTPUT INSERTED.IdKitSlotCambio VALUES (@s, @c, @v, @a);", cn, tx))
            {
                cmd.Parameters.AddWithValue("@s", idSlot);
                cmd.Parameters.AddWithValue("@c", idCategoriaDestino);
                cmd.Parameters.AddWithValue("@v", importe);
                cmd.Parameters.AddWithValue("@a", activo);
                if (idCambio.HasValue) cmd.Parameters.AddWithValue("@id", idCambio.Value);

                int id = Convert.ToInt32(cmd.ExecuteScalar());
                string ahora = DescribirCambio(cn, tx, id);
                // An entry is logged only when the description text changed, so saving without
                // edits leaves no trace in the log.
                if (antes != ahora)
                    Bitacora(cn, tx, idCambio.HasValue ? "Cargo por cambio modificado" : "Cargo por cambio agregado",
                        "KitSlotCambio", id, AntesAhora(antes, ahora));
                return id;
            }
        }

        /// <summary>
        /// The description is read before the delete. If the charge no longer exists, the delete
        /// affects no rows and nothing is logged.
        /// </summary>
        internal static void QuitarCambio(SqlConnection cn, SqlTransaction tx, int idCambio)
        {
            string antes = DescribirCambio(cn, tx, idCambio);
            using (var cmd = new SqlCommand("DELETE dbo.KitSlotCambios WHERE IdKitSlotCambio = @id", cn, tx))
            {
                cmd.Parameters.AddWithValue("@id", idCambio);
                cmd.ExecuteNonQuery();
            }
            if (antes != null)
                Bitacora(cn, tx, "Cargo por cambio quitado", "KitSlotCambio", idCambio, AntesAhora(antes, null));
        }
    }
}
