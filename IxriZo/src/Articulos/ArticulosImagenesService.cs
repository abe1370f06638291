/*
 * Stores, resizes and reads up to five ordered images per article in dbo.ArticulosImagenes,
 * keeping one row flagged Principal. Each slot holds two JPEG-resized copies: a full copy bounded
 * to 1600 px and a thumbnail bounded to 200 px, both made by Redimensionar before the MERGE.
 * Public write methods open their own connection and transaction, while the internal overloads
 * that take a SqlTransaction run on the caller's transaction and leave commit or rollback to the
 * caller. The SQL for saving and deleting re-marks the lowest Orden as principal when no principal
 * remains. Readers fall back to the lowest Orden when no row is flagged.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using IxriZo.Configuracion;

namespace IxriZo.Articulos;

/// <summary>
/// Imágenes multi-slot por artículo. Galería de hasta <see cref="MAX_SLOTS"/> imágenes ordenadas;
/// exactamente una marcada como Principal. Tabla: dbo.ArticulosImagenes.
/// </summary>
internal static class ArticulosImagenesService
{
    // Full: alta calidad / Mini: grilla POS.
    private const int MAX_DIM_FULL = 1600;
    /// <summary>
    /// MAX_DIM values bound the longer side in pixels; CALIDAD values are passed as the JPEG
    /// encoder Quality parameter.
    /// </summary>
    private const long CALIDAD_FULL = 90L;
    private const int MAX_DIM_MINI = 200;
    private const long CALIDAD_MINI = 82L;
    // Calidad original en usos legacy (no tocar, para no alterar comportamiento existente).
    private const long CALIDAD_LEGACY = 85L;

    /// <summary>
    /// Slot numbers map directly to the Orden column; every slot-taking overload silently ignores
    /// slots outside 1..MAX_SLOTS.
    /// </summary>
    public const int MAX_SLOTS = 5;

    /// <summary>
    /// Reescribe la imagen principal actual (o crea la 1ra si no existe) manteniendo compat con callers legacy.
    /// Si el artículo ya tiene principal, la reemplaza; si no, crea la 1ra.
    /// </summary>
    public static void Guardar(int idArticulo, byte[] imagenBytes)
    {
        // Invalid input is ignored without error, so callers get no signal that nothing was
        // written.
        if (idArticulo <= 0 || imagenBytes == null || imagenBytes.Length == 0) return;
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        try
        {
            // SlotPrincipalCore gives the flagged slot, or the lowest Orden when none is flagged;
            // only an article with no rows yields null, and then slot 1 is created.
            int slot = SlotPrincipalCore(cnn, trx, idArticulo) ?? 1;
            GuardarSlotCore(cnn, trx, idArticulo, slot, imagenBytes);
            // Marking runs after the save so the overwritten or newly created slot ends up as the
            // only principal.
            MarcarPrincipalCore(cnn, trx, idArticulo, slot);
            trx.Commit();
        }
        catch
        {
            // A failed rollback is swallowed so the original exception is the one rethrown.
            try { trx.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Runs on the caller's transaction without committing, so the caller decides whether the
    /// replace and re-mark persist.
    /// </summary>
    internal static void Guardar(int idArticulo, byte[] imagenBytes, SqlTransaction trx)
    {
        if (idArticulo <= 0 || imagenBytes == null || imagenBytes.Length == 0) return;
        int slot = SlotPrincipalCore(trx.Connection, trx, idArticulo) ?? 1;
        GuardarSlotCore(trx.Connection, trx, idArticulo, slot, imagenBytes);
        MarcarPrincipalCore(trx.Connection, trx, idArticulo, slot);
    }

    /// <summary>Guarda/actualiza un slot de la galería (1..5). MERGE vía (IdArticulo,Orden) UQ.</summary>
    public static void Guardar(int idArticulo, int slot, byte[] imagenBytes)
    {
        if (idArticulo <= 0 || slot < 1 || slot > MAX_SLOTS || imagenBytes == null || imagenBytes.Length == 0) return;
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        try
        {
            // No explicit marking here; the safety-net UPDATE in GuardarSlotCore flags this slot
            // only if the article had no principal.
            GuardarSlotCore(cnn, trx, idArticulo, slot, imagenBytes);
            trx.Commit();
        }
        catch
        {
            try { trx.Rollback(); } catch { }
            throw;
        }
    }

    internal static void Guardar(int idArticulo, int slot, byte[] imagenBytes, SqlTransaction trx)
    {
        if (idArticulo <= 0 || slot < 1 || slot > MAX_SLOTS || imagenBytes == null || imagenBytes.Length == 0) return;
        GuardarSlotCore(trx.Connection, trx, idArticulo, slot, imagenBytes);
    }

    /// <summary>
    /// Resizes once per size, then in one batch upserts the (IdArticulo, Orden) row, keeping
    /// Principal on update and inserting with 0. For example, saving slot 3 on an article with no
    /// images inserts it unflagged, then the second statement flags it because it is the lowest
    /// Orden and no principal exists.
    /// </summary>
    private static void GuardarSlotCore(SqlConnection cnn, SqlTransaction trx, int idArticulo, int slot, byte[] imagenBytes)
    {
        byte[] full = Redimensionar(imagenBytes, MAX_DIM_FULL, CALIDAD_FULL);
        byte[] mini = Redimensionar(imagenBytes, MAX_DIM_MINI, CALIDAD_MINI);
        using var cmd = new SqlCommand(@"
MERGE dbo.ArticulosImagenes AS t
USING (SELECT @Id AS IdArticulo, @Slot AS Orden) AS s
    ON t.IdArticulo = s.IdArticulo AND t.Orden = s.Orden
WHEN MATCHED THEN
    UPDATE SET Imagen = @Img, Miniatura = @Min, FechaUpdate = " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + @"
WHEN NOT MATCHED THEN
    INSERT (IdArticulo, Orden, Principal, Imagen, Miniatura) VALUES (@Id, @Slot, 0, @Img, @Min);

-- Si el artículo no tiene ninguna principal, marca la de menor Orden (red de seguridad).
UPDATE dbo.ArticulosImagenes
   SET Principal = 1
 WHERE IdImagen = (SELECT TOP 1 IdImagen FROM dbo.ArticulosImagenes WHERE IdArticulo = @Id ORDER BY Orden)
   AND NOT EXISTS (SELECT 1 FROM dbo.ArticulosImagenes WHERE IdArticulo = @Id AND Principal = 1);", cnn, trx);
        cmd.Parameters.AddWithValue("@Id", idArticulo);
        cmd.Parameters.AddWithValue("@Slot", slot);
        // Size -1 declares varbinary(max), so large image arrays are not truncated.
        cmd.Parameters.Add("@Img", System.Data.SqlDbType.VarBinary, -1).Value = (object)full;
        cmd.Parameters.Add("@Min", System.Data.SqlDbType.VarBinary, -1).Value = (object)mini;
        cmd.ExecuteNonQuery();
    }

    /// <summary>Marca (o desmarca todas y marca) la principal. Exactamente una por artículo.</summary>
    public static void MarcarPrincipal(int idArticulo, int slot)
    {
        if (idArticulo <= 0 || slot < 1 || slot > MAX_SLOTS) return;
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        try
        {
            MarcarPrincipalCore(cnn, trx, idArticulo, slot);
            trx.Commit();
        }
        catch
        {
            try { trx.Rollback(); } catch { }
            throw;
        }
    }

    internal static void MarcarPrincipal(int idArticulo, int slot, SqlTransaction trx)
    {
        if (idArticulo <= 0 || slot < 1 || slot > MAX_SLOTS) return;
        MarcarPrincipalCore(trx.Connection, trx, idArticulo, slot);
    }

    /// <summary>
    /// Sets Principal to 1 on the row whose Orden equals the slot and 0 on all other rows of the
    /// article in one statement, so no moment exists with two flagged rows.
    /// </summary>
    private static void MarcarPrincipalCore(SqlConnection cnn, SqlTransaction trx, int idArticulo, int slot)
    {
        using var cmd = new SqlCommand(@"
UPDATE dbo.ArticulosImagenes
   SET Principal = CASE WHEN Orden = @Slot THEN 1 ELSE 0 END
 WHERE IdArticulo = @Id;", cnn, trx);
        cmd.Parameters.AddWithValue("@Id", idArticulo);
        cmd.Parameters.AddWithValue("@Slot", slot);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Unlike the public overload, exceptions here propagate so the caller's transaction can roll
    /// back.
    /// </summary>
    internal static void Eliminar(int idArticulo, SqlTransaction trx)
    {
        if (idArticulo <= 0) return;
        using var cmd = new SqlCommand("DELETE FROM dbo.ArticulosImagenes WHERE IdArticulo = @Id", trx.Connection, trx);
        cmd.Parameters.AddWithValue("@Id", idArticulo);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Elimina todas las imágenes de un artículo (llamar SOLO antes de borrarlo).</summary>
    public static void Eliminar(int idArticulo)
    {
        if (idArticulo <= 0) return;
        // Failures are only logged at debug level; the caller cannot tell whether the rows were
        // removed.
        try
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand("DELETE FROM dbo.ArticulosImagenes WHERE IdArticulo = @Id", cnn);
            cmd.Parameters.AddWithValue("@Id", idArticulo);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[ArticulosImagenesService] {ex.Message}"); }
    }

    public static void EliminarSlot(int idArticulo, int slot)
    {
        if (idArticulo <= 0 || slot < 1 || slot > MAX_SLOTS) return;
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        try
        {
            EliminarSlotCore(cnn, trx, idArticulo, slot);
            trx.Commit();
        }
        catch
        {
            try { trx.Rollback(); } catch { }
            throw;
        }
    }

    internal static void EliminarSlot(int idArticulo, int slot, SqlTransaction trx)
    {
        if (idArticulo <= 0 || slot < 1 || slot > MAX_SLOTS) return;
        EliminarSlotCore(trx.Connection, trx, idArticulo, slot);
    }

    private static void EliminarSlotCore(SqlConnection cnn, SqlTransaction trx, int idArticulo, int slot)
    {
        // Red de seguridad combinada: si borró una principal, la nueva principal pasa a ser la de menor Orden.
        using var cmd = new SqlCommand(@"
DECLARE @eraPrincipal BIT = 0;
SELECT @eraPrincipal = Principal FROM dbo.ArticulosImagenes WHERE IdArticulo = @Id AND Orden = @Slot;
DELETE FROM dbo.ArticulosImagenes WHERE IdArticulo = @Id AND Orden = @Slot;
IF @eraPrincipal = 1
    UPDATE dbo.ArticulosImagenes
       SET Principal = 1
     WHERE IdImagen = (SELECT TOP 1 IdImagen FROM dbo.ArticulosImagenes WHERE IdArticulo = @Id ORDER BY Orden);", cnn, trx);
        cmd.Parameters.AddWithValue("@Id", idArticulo);
        cmd.Parameters.AddWithValue("@Slot", slot);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Bytes FULL de la imagen principal (comportamiento legacy). Columna en BD sigue llamándose Imagen.</summary>
    public static byte[]? Obtener(int idArticulo)
    {
        if (idArticulo <= 0) return null;
        try
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            // Ordering by Principal DESC then Orden returns the flagged image, or the lowest slot
            // if none is flagged.
            using var cmd = new SqlCommand(
                "SELECT TOP 1 Imagen FROM dbo.ArticulosImagenes WHERE IdArticulo = @Id ORDER BY Principal DESC, Orden", cnn);
            cmd.Parameters.AddWithValue("@Id", idArticulo);
            object val = cmd.ExecuteScalar();
            // Null covers no rows, a NULL column and any database error alike.
            return (val != null && val != DBNull.Value) ? (byte[])val : null;
        }
        catch { return null; }
    }

    /// <summary>Bytes MINIATURA de la imagen principal (si existe ≥1 imagen). Null si no hay.</summary>
    public static byte[]? ObtenerMiniaturaPrincipal(int idArticulo)
    {
        if (idArticulo <= 0) return null;
        try
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            // Fallback a Imagen si todavía no hubo backfill de Miniatura.
            using var cmd = new SqlCommand(
                @"SELECT TOP 1 IdImagen, Miniatura, Imagen FROM dbo.ArticulosImagenes
                                     WHERE IdArticulo = @Id ORDER BY Principal DESC, Orden", cnn);
            cmd.Parameters.AddWithValue("@Id", idArticulo);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            // The row id is kept so the backfill updates exactly this row.
            int idImg = r.GetInt32(0);
            byte[]? mini = r.IsDBNull(1) ? null : (byte[])r[1];
            byte[]? full = r.IsDBNull(2) ? null : (byte[])r[2];
            // The reader is closed before the UPDATE because the same connection cannot run
            // another command while a reader is open on it.
            r.Close();
            if (mini != null && mini.Length > 0) return mini;
            if (full == null || full.Length == 0) return null;
            // If the full image is already at most 200 px on both sides or fails to decode,
            // Redimensionar returns it unchanged, so the full bytes become the cached thumbnail.
            byte[]? generada = Redimensionar(full, MAX_DIM_MINI, CALIDAD_MINI);
            // Backfill: cachea el resultado para no recalcular en la próxima lectura.
            try
            {
                using var upd = new SqlCommand(
                    "UPDATE dbo.ArticulosImagenes SET Miniatura = @Min WHERE IdImagen = @Iid", cnn);
                upd.Parameters.Add("@Min", System.Data.SqlDbType.VarBinary, -1).Value = (object)generada;
                upd.Parameters.AddWithValue("@Iid", idImg);
                upd.ExecuteNonQuery();
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[ArticulosImagenesService] backfill mini: {ex.Message}"); }
            // The generated thumbnail is returned even when the backfill write failed.
            return generada;
        }
        catch { return null; }
    }

    /// <summary>Imagen principal en bytes. miniatura=true → contenido de Miniatura (generada desde Imagen si Miniatura es NULL).</summary>
    public static byte[]? ObtenerPrincipal(int idArticulo, bool miniatura = false)
    {
        // Dispatches to the full-image or thumbnail reader, so both paths share the same
        // principal-then-lowest-Orden choice.
        if (!miniatura) return Obtener(idArticulo);
        return ObtenerMiniaturaPrincipal(idArticulo);
    }

    /// <summary>Lista de slots: (slot, principal, full bytes, miniatura bytes). Orden ordenado por Orden ascendente.</summary>
    public static List<ImagenSlot> ListarDeArticulo(int idArticulo)
    {
        var list = new List<ImagenSlot>();
        if (idArticulo <= 0) return list;
        try
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(
                @"SELECT Orden, Principal, Imagen, Miniatura FROM dbo.ArticulosImagenes
                                     WHERE IdArticulo = @Id ORDER BY Orden", cnn);
            cmd.Parameters.AddWithValue("@Id", idArticulo);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Convert.ToBoolean handles the bit column; Full becomes an empty array rather
                // than null, while Mini stays null when the column is NULL.
                list.Add(new ImagenSlot
                {
                    Slot = r.GetInt32(0),
                    Principal = !r.IsDBNull(1) && Convert.ToBoolean(r[1]),
                    Full = r.IsDBNull(2) ? System.Array.Empty<byte>() : (byte[])r[2],
                    Mini = r.IsDBNull(3) ? null : (byte[])r[3]
                });
            }
        }
        catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[ArticulosImagenesService] Listar: {ex.Message}"); }
        // On a database error the rows read so far are returned and the error is only logged.
        return list;
    }

    /// <summary>
    /// One row of the gallery as returned by ListarDeArticulo; Full is never null, Mini may be.
    /// </summary>
    public sealed class ImagenSlot
    {
        public int Slot;
        public bool Principal;
        public byte[]? Mini;
        public byte[] Full = System.Array.Empty<byte>();
    }

    /// <summary>Convierte bytes a Image. El caller debe dispose.</summary>
    public static System.Drawing.Image? AImage(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0) return null;
        try
        {
            // The MemoryStream is left undisposed because Image.FromStream requires the stream to
            // stay open for the image's lifetime.
            return System.Drawing.Image.FromStream(new System.IO.MemoryStream(bytes));
        }
        catch { return null; }
    }

    /// <summary>Redimensiona la imagen manteniendo proporción.</summary>
    public static byte[] Redimensionar(byte[] src, int maxDim)
        => Redimensionar(src, maxDim, CALIDAD_LEGACY);

    /// <summary>Variante con calidad JPEG explícita. Si ya cabe en maxDim devuelve src intacto.</summary>
    public static byte[] Redimensionar(byte[] src, int maxDim, long calidad)
    {
        // Any decode or encode failure returns the input bytes unchanged, so callers always
        // receive a non-null array.
        try
        {
            using var ms = new System.IO.MemoryStream(src);
            using var img = System.Drawing.Image.FromStream(ms);
            // Images that already fit are returned as the original bytes in their original format,
            // not re-encoded as JPEG.
            if (img.Width <= maxDim && img.Height <= maxDim) return src;

            // The smaller ratio keeps the aspect within the box: 3200x1600 at 1600 gives min(0.5,
            // 1.0) = 0.5, so 1600x800; at 200 it gives 0.0625, so 200x100.
            float ratio = Math.Min((float)maxDim / img.Width, (float)maxDim / img.Height);
            // Math.Max keeps extreme aspects valid: 10000x10 at 200 gives ratio 0.02, height 0.2
            // truncates to 0 and is raised to 1.
            int w = Math.Max(1, (int)(img.Width * ratio));
            int h = Math.Max(1, (int)(img.Height * ratio));

            using var bmp = new System.Drawing.Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(img, 0, 0, w, h);
            }

            using var outMs = new System.IO.MemoryStream();
            using var ep = new System.Drawing.Imaging.EncoderParameters(1);
            ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, calidad);
            // Without a JPEG encoder the Quality parameter cannot be applied, so the save uses the
            // default JPEG settings.
            var codec = ObtenerJpegCodec();
            if (codec != null)
                bmp.Save(outMs, codec, ep);
            else
                bmp.Save(outMs, System.Drawing.Imaging.ImageFormat.Jpeg);
            return outMs.ToArray();
        }
        catch { return src; }
    }

    private static System.Drawing.Imaging.ImageCodecInfo? ObtenerJpegCodec()
    {
        // Scans the installed encoders on every call and matches by MIME type.
        foreach (var c in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders())
            if (c.MimeType == "image/jpeg") return c;
        return null;
    }

    // Helper interno que reutiliza la conexión/transacción del caller.
    private static int? SlotPrincipalCore(SqlConnection cnn, SqlTransaction trx, int idArticulo)
    {
        // Same ordering as Obtener, run inside the caller's transaction so it sees that
        // transaction's uncommitted changes.
        using var cmd = new SqlCommand("SELECT TOP 1 Orden FROM dbo.ArticulosImagenes WHERE IdArticulo = @Id ORDER BY Principal DESC, Orden", cnn, trx);
        cmd.Parameters.AddWithValue("@Id", idArticulo);
        object v = cmd.ExecuteScalar();
        return (v == null || v == DBNull.Value) ? null : Convert.ToInt32(v);
    }
}
