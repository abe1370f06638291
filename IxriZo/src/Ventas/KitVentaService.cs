using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Inventario;

namespace IxriZo.Ventas;

/// <summary>
/// Adaptador de las reglas de kits (<see cref="Core.Ventas.KitVenta"/>) a la BD y al POS: guardar la
/// composición al vender, descontar los componentes del inventario y leerlo todo de vuelta para el
/// ticket, el corte y los reportes.
/// </summary>
public static class KitVentaService
{
    private static readonly object _lock = new();
    private static DateTime _esquemaLeido = DateTime.MinValue;

    // Quién es kit y quién no. Fallar cerrado a "no es kit" si no se puede descubrir.
    private static readonly ConcurrentDictionary<int, (bool kit, DateTime cuando)> _esKit = new();
    private static readonly TimeSpan Ventana = TimeSpan.FromSeconds(60);

    private static bool? _habilitado;

    /// <summary>
    /// La bandera POS_KITS_HABILITADO. Se lee una vez y se recuerda hasta <see cref="Invalidar"/>.
    /// </summary>
    public static bool Habilitado
    {
        get
        {
            lock (_lock)
            {
                if (_habilitado.HasValue) return _habilitado.Value;
                try { _habilitado = KitVenta.Habilitado(new ConfigService().Get("POS_KITS_HABILITADO")); }
                catch (Exception ex) { AppLogger.Debug("[KitVentaService] POS_KITS_HABILITADO: " + ex.Message); _habilitado = false; }
                return _habilitado.Value;
            }
        }
    }

    /// <summary>Para que un cambio en la configuración se note sin reabrir la caja.</summary>
    public static void Invalidar()
    {
        // The schema time is left as is; with _esquema null the next probe runs anyway.
        lock (_lock) { _habilitado = null; _esquema = null; }
        _esKit.Clear();
    }

    // La base puede ser más vieja que el código y faltar KitSlots o la columna EsKit. La respuesta se
    // recuerda durante la ventana; si la sonda no respondió, se vuelve a preguntar.
    private static bool? _esquema;

    internal static ResultadoSonda SondearEsquema()
    {
        lock (_lock)
        {
            // The cached answer lives only for the 60 second window; after that the database is
            // probed again.
            if (_esquema.HasValue && DateTime.UtcNow - _esquemaLeido < Ventana)
                return _esquema.Value ? ResultadoSonda.Si : ResultadoSonda.No;

            var r = SondaEsquema.Preguntar("KitVentaService",
                "SELECT CASE WHEN OBJECT_ID(N'dbo.KitSlots', N'U') IS NOT NULL AND COL_LENGTH('dbo.Articulos', 'EsKit') IS NOT NULL THEN 1 ELSE 0 END");
            // A probe with no answer is not cached, so the next call asks again instead of
            // remembering a false negative.
            if (r.Estado != EstadoEsquema.SinRespuesta)
            {
                _esquema = r.Disponible;
                _esquemaLeido = DateTime.UtcNow;
            }
            return r;
        }
    }

    /// <summary>
    /// False both when the schema is missing and when the probe got no answer.
    /// </summary>
    public static bool EsquemaDisponible() => SondearEsquema() is { Disponible: var v } r ? v : false;

    public static bool EsKit(int idArticulo)
    {
        // Cheap checks go first so a disabled feature or old schema never reaches the database.
        if (idArticulo <= 0 || !Habilitado || !EsquemaDisponible()) return false;

        // Entries older than 60 seconds are ignored and re-read, so a change to EsKit is seen
        // within a minute even without Invalidar.
        if (_esKit.TryGetValue(idArticulo, out var hit) && DateTime.UtcNow - hit.cuando < Ventana)
            return hit.kit;

        bool kit = false;
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew("EsKit");
            using var cmd = new SqlCommand("SELECT ISNULL(EsKit, 0) FROM dbo.Articulos WHERE IdArticulo = @id", cnn);
            cmd.Parameters.AddWithValue("@id", idArticulo);
            var v = cmd.ExecuteScalar();
            // A missing article returns null and a NULL column is mapped to 0, so both read as not
            // a kit.
            kit = v != null && v != DBNull.Value && Convert.ToBoolean(v);
        }
        catch (Exception ex)
        {
            // On a query failure kit stays false and that false is still cached for the window.
            AppLogger.Debug($"[KitVentaService] EsKit({idArticulo}): {ex.Message}");
        }
        // Se cachea también el negativo: un código normal pregunta por cada línea que se cobra.
        _esKit[idArticulo] = (kit, DateTime.UtcNow);
        return kit;
    }

    /// <summary>
    /// Los componentes que el POS guardó en la línea. <c>null</c> si no es kit.
    /// </summary>
    public static List<ComponenteKit>? ComponentesDeFila(DataRow row)
    {
        if (row == null || !row.Table.Columns.Contains("KitComponentes")
            || row["KitComponentes"] == DBNull.Value)
            return null;
        return KitVenta.Deserializar(Convert.ToString(row["KitComponentes"]));
    }

    /// <summary>
    /// Guarda la receta que se usó en una línea de la venta. Se llama dentro de la misma transacción
    /// de venta.
    /// </summary>
    public static void GuardarComponentes(SqlTransaction trx, int idVenta, int linea, IReadOnlyList<ComponenteKit>? componentes)
    {
        if (trx == null) throw new ArgumentNullException(nameof(trx));
        // Null or empty list is a no-op, which is the normal case for non-kit lines.
        if (componentes == null || componentes.Count == 0) return;

        // Una base que no tiene V530 no tiene dónde guardar el desglose por hueco. Se vende igual,
        // pero hay que decirlo, no omitirlo en silencio.
        if (!TablaExiste(trx, "dbo.DetalleVentasKitItems"))
        {
            AppLogger.Warn($"[KitVentaService] la venta {idVenta} línea {linea} llevó {componentes.Count} componente(s) de kit y esta base no tiene dbo.DetalleVentasKitItems (V530): el desglose por hueco no se guardó.");
            return;
        }

        foreach (var c in componentes)
        {
            // Invalid components are skipped one by one instead of aborting the sale.
            if (c == null || c.IdArticulo <= 0 || c.Cantidad <= 0) continue;
            using var cmd = new SqlCommand(@"
INSERT INTO dbo.DetalleVentasKitItems (IdVenta, Linea, IdKitSlot, IdArticulo, Cantidad, EtiquetaSlot, NombreSnapshot, PrecioReferencia)
VALUES (@v, @l, @slot, @art, @cant, @eti, @nom, @ref);", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@v", idVenta);
            cmd.Parameters.AddWithValue("@l", linea);
            // A slot id of 0 or less is stored as NULL.
            cmd.Parameters.AddWithValue("@slot", c.IdKitSlot > 0 ? (object)c.IdKitSlot : DBNull.Value);
            cmd.Parameters.AddWithValue("@art", c.IdArticulo);
            // Quantity rounded to 4 decimals away from zero, e.g. 0.33335 becomes 0.3334.
            cmd.Parameters.AddWithValue("@cant", Math.Round(c.Cantidad, 4, MidpointRounding.AwayFromZero));
            // Trimmed and cut to 80 and 200 characters; a null text is saved as an empty string.
            cmd.Parameters.AddWithValue("@eti", Recortar(c.EtiquetaSlot, 80));
            cmd.Parameters.AddWithValue("@nom", Recortar(c.Nombre, 200));
            // NULL significa que no se capturó precio de referencia.
            cmd.Parameters.AddWithValue("@ref", c.PrecioReferencia > 0 ? (object)Math.Round(c.PrecioReferencia, 2, MidpointRounding.AwayFromZero) : DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Descuenta del inventario cada componente, no el kit, con el mismo método de movimiento que el
    /// resto del sistema.
    /// </summary>
    public static IReadOnlyList<SalidaComponente> DescontarComponentes(
        SqlTransaction trx, int idAlmacen, IReadOnlyList<ComponenteKit> componentes, decimal cantidadKit,
        int idVenta, int idUsuario, int? idArticuloKit = null)
    {
        if (trx == null) throw new ArgumentNullException(nameof(trx));
        // Quantities per component come from KitVenta.Salidas scaled by cantidadKit; the same list
        // is returned so the caller knows what was deducted.
        var salidas = KitVenta.Salidas(componentes, cantidadKit);
        foreach (var s in salidas)
        {
            // idArticuloKit: en el historial queda grabado qué kit se vendió.
            InventarioService.RegistrarMovimiento(
                'T', s.IdArticulo, idAlmacen, s.Cantidad,
                idVenta, "NotaVenta", idUsuario, "Componente de kit", trx,
                idArticuloCompuesto: idArticuloKit);
        }
        return salidas;
    }

    /// <summary>
    /// Lectura de los componentes de UNA línea, con o sin transacción. <c>null</c> si la base no
    /// tiene la tabla o la línea no llevó componentes.
    /// </summary>
    public static List<ComponenteKit>? LeerComponentes(SqlConnection cnn, SqlTransaction? trx, int idVenta, int linea)
    {
        if (cnn == null) throw new ArgumentNullException(nameof(cnn));
        // Unlike TextosPorLinea, errors here propagate to the caller.
        using (var chk = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.DetalleVentasKitItems', N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx))
            if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 0) return null;   // base sin V530: reposición plana

        var lista = new List<ComponenteKit>();
        using var cmd = new SqlCommand(@"
SELECT ISNULL(IdKitSlot, 0), IdArticulo, NombreSnapshot, Cantidad, EtiquetaSlot, ISNULL(PrecioReferencia, 0)
FROM dbo.DetalleVentasKitItems WHERE IdVenta = @v AND Linea = @l ORDER BY IdDetalleVentaKitItem", cnn, trx);
        cmd.Parameters.AddWithValue("@v", idVenta);
        cmd.Parameters.AddWithValue("@l", linea);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            lista.Add(new ComponenteKit(rd.GetInt32(0), rd.GetInt32(1), rd.GetString(2),
                                        rd.GetDecimal(3), rd.GetString(4), rd.GetDecimal(5)));
        // An empty result is returned as null so callers can treat no rows like no table.
        return lista.Count > 0 ? lista : null;
    }

    /// <summary>
    /// Los componentes de TODAS las líneas de una venta en una sola lectura, ya armados como texto
    /// del ticket, indexados por línea.
    /// Vacío cuando la base es de antes de la V530 o la venta no llevó ningún kit.
    /// </summary>
    public static Dictionary<int, string> TextosPorLinea(SqlConnection cnn, SqlTransaction? trx, int idVenta)
    {
        var salida = new Dictionary<int, string>();
        try
        {
            // The table check and the read use the caller's transaction, so they see rows inserted
            // in an uncommitted sale.
            using (var chk = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.DetalleVentasKitItems', N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 0) return salida;

            var lineas = new Dictionary<int, List<ComponenteKit>>();
            using var cmd = new SqlCommand(@"
SELECT Linea, ISNULL(IdKitSlot, 0), IdArticulo, NombreSnapshot, Cantidad, EtiquetaSlot, ISNULL(PrecioReferencia, 0)
FROM dbo.DetalleVentasKitItems WHERE IdVenta = @v ORDER BY Linea, IdDetalleVentaKitItem", cnn, trx);
            cmd.Parameters.AddWithValue("@v", idVenta);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                int linea = rd.GetInt32(0);
                if (!lineas.TryGetValue(linea, out var l)) lineas[linea] = l = new List<ComponenteKit>();
                l.Add(new ComponenteKit(rd.GetInt32(1), rd.GetInt32(2), rd.GetString(3),
                                        rd.GetDecimal(4), rd.GetString(5), rd.GetDecimal(6)));
            }

            // Each line's text is built only after all its rows were read, in insertion order.
            foreach (var kv in lineas)
                salida[kv.Key] = KitVenta.TextoTicket(kv.Value, true);
        }
        catch (Exception ex)
        {
            // Los reportes no deben morir por la lectura de un kit. La fila se muestra sin sus
            // componentes y listo.
            AppLogger.Debug($"[KitVentaService] componentes de la venta {idVenta}: {ex.Message}");
        }
        return salida;
    }

    /// <summary>
    /// Le pone <c>KitComponentesTexto</c> a las filas de un detalle de venta para el corte y los
    /// reportes, con el mismo texto que <see cref="TextosPorLinea"/>.
    /// </summary>
    // Conexión abierta y transacción opcional: la lectura va por la sesión del llamador.
    public static void AgregarComponentesAlDetalle(SqlConnection cnn, SqlTransaction? trx, int idVenta, DataTable? detalle)
    {
        if (detalle == null) return;
        try
        {
            // The column is added before any early return so reports can always bind to it, even
            // if it stays empty.
            if (!detalle.Columns.Contains("KitComponentesTexto")) detalle.Columns.Add("KitComponentesTexto", typeof(string));
            // Sin columna Linea no se puede empatar: nunca se inventa un texto.
            if (!detalle.Columns.Contains("Linea")) return;

            var porLinea = TextosPorLinea(cnn, trx, idVenta);
            // Nothing matched or the read failed inside TextosPorLinea; rows keep a null text.
            if (porLinea.Count == 0) return;
            foreach (DataRow d in detalle.Rows)
                if (d["Linea"] != DBNull.Value && porLinea.TryGetValue(Convert.ToInt32(d["Linea"]), out var texto))
                    d["KitComponentesTexto"] = texto;
        }
        catch (Exception ex)
        {
            // Nunca debe tumbar el corte ni el recibo — la fila se muestra sin su texto y listo.
            AppLogger.Debug($"[KitVentaService] detalle de la venta {idVenta}: {ex.Message}");
        }
    }

    /// <summary>Para los llamadores sin conexión: abre una propia.</summary>
    public static void AgregarComponentesAlDetalle(int idVenta, DataTable? detalle)
    {
        // The connection is disposed when this call ends; a failure to open only logs.
        try { using var cnn = SqlConnectionFactory.OpenNew("AgregarComponentesAlDetalle"); AgregarComponentesAlDetalle(cnn, null, idVenta, detalle); }
        catch (Exception ex) { AppLogger.Debug($"[KitVentaService] detalle de la venta {idVenta}: {ex.Message}"); }
    }

    private static bool TablaExiste(SqlTransaction trx, string tabla)
    {
        using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
        cmd.Parameters.AddWithValue("@t", tabla);
        // Runs on the sale transaction's connection so the check does not need a second
        // connection.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    private static string Recortar(string? s, int max)
    {
        var t = (s ?? string.Empty).Trim();
        // Trims first, then cuts; a 90-character label keeps its first 80 characters.
        return t.Length > max ? t[..max] : t;
    }
}
