using System.Data;
using System.Globalization;
using IxriZo.Helpers;

namespace IxriZo.Ventas;

/// <summary>
/// Spec 433 — borrador de venta (autoguarda + restaurar).
///
/// Guarda en disco las partidas (XML) + fecha + datos de la caja. Vigencia 24h (jamás
/// restaura una venta vieja).
///
/// Se serializa con el writer nativo de ADO.NET (WriteXml) y no con System.Xml.Serialization:
/// DataTable tiene columnas ReadOnly y no sería deserializable.
/// </summary>
public sealed class BorradorVenta
{
    public DataTable Partidas { get; init; } = new DataTable();
    public DateTime Guardado { get; init; }
    public string Cajero { get; init; } = string.Empty;
    public int IdCaja { get; init; }
    public int IdTienda { get; init; }

    public int Renglones => Partidas.Rows.Count;
}

public static class BorradorVentaService
{
    /// <summary>Vigencia máxima de un borrador restaurable.</summary>
    public const int HorasVigencia = 24;

    /// <summary>ClaveConfig — toggle global del autoguardado.</summary>
    public const string ClaveConfig = "POS_AUTOGUARDA_BORRADOR";

    private const string TablaMeta = "Meta";

    private static string Carpeta
    {
        get
        {
            string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(baseDir, "IxriZo", "borradores");
        }
    }

    /// <summary>Ruta del archivo para una clave.</summary>
    public static string RutaArchivo(string clave) =>
        Path.Combine(Carpeta, "venta-" + Sanear(clave) + ".xml");

    /// <summary>Guarda el DataTable de partidas + meta. Si el DataTable está vacío, borra el archivo.</summary>
    public static void Guardar(DataTable copiaPartidas, string clave, int idCaja, int idTienda, string cajero)
    {
        if (copiaPartidas == null) return;
        // An empty sale removes any stored draft instead of saving an empty one.
        if (copiaPartidas.Rows.Count == 0) { Borrar(clave); return; }

        try
        {
            Directory.CreateDirectory(Carpeta);

            var meta = new DataTable(TablaMeta);
            meta.Columns.Add("Guardado", typeof(string)); // round-trip ISO 8601
            meta.Columns.Add("Cajero", typeof(string));
            meta.Columns.Add("IdCaja", typeof(int));
            meta.Columns.Add("IdTienda", typeof(int));
            // Stored as round-trip "o" text so Leer gets back the same local time, e.g.
            // "2024-05-01T10:30:00.0000000-06:00".
            meta.Rows.Add(DateTime.Now.ToString("o", CultureInfo.InvariantCulture),
                          cajero ?? string.Empty, idCaja, idTienda);

            var ds = new DataSet("BorradorVenta");
            // The copy is renamed and added to the DataSet, so the caller's table keeps its name
            // and is never attached to this DataSet.
            var partidas = copiaPartidas.Copy();
            partidas.TableName = "Partidas";
            ds.Tables.Add(partidas);
            ds.Tables.Add(meta);

            string ruta = RutaArchivo(clave);
            string tmp = ruta + ".tmp";
            // Writing to a .tmp file and then moving it over the real one keeps a crash mid-write
            // from leaving a half-written draft under the real name.
            ds.WriteXml(tmp, XmlWriteMode.WriteSchema);
            // overwrite: true replaces the previous draft of the same key in one step.
            File.Move(tmp, ruta, overwrite: true);
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[BorradorVenta.Guardar] " + ex.Message);
        }
    }

    /// <summary>Lee el borrador para una clave. Null si no existe, está corrupto o venció (>24h).</summary>
    public static BorradorVenta Leer(string clave)
    {
        string ruta = RutaArchivo(clave);
        try
        {
            if (!File.Exists(ruta)) return null;

            var ds = new DataSet();
            ds.ReadXml(ruta, XmlReadMode.ReadSchema);

            var meta = ds.Tables.Contains(TablaMeta) ? ds.Tables[TablaMeta] : null;
            DataTable partidas = null;
            // The first table that is not Meta is taken as the items, whatever it is named.
            foreach (DataTable t in ds.Tables)
                if (!ReferenceEquals(t, meta)) { partidas = t; break; }

            // A draft with no item rows is deleted and treated as absent.
            if (partidas == null || partidas.Rows.Count == 0)
            {
                Borrar(clave);
                return null;
            }

            DateTime guardado = DateTime.MinValue;
            string cajero = string.Empty;
            int idCaja = 0, idTienda = 0;
            if (meta != null && meta.Rows.Count > 0)
            {
                var m = meta.Rows[0];
                // An unparsable or missing date leaves MinValue, which the age check below treats
                // as expired.
                _ = DateTime.TryParse(m["Guardado"]?.ToString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out guardado);
                cajero = m["Cajero"]?.ToString() ?? string.Empty;
                idCaja = m["IdCaja"] == DBNull.Value ? 0 : Convert.ToInt32(m["IdCaja"]);
                idTienda = m["IdTienda"] == DBNull.Value ? 0 : Convert.ToInt32(m["IdTienda"]);
            }

            // Vigencia: más de 24h → venció, jamás se restaura.
            if (guardado == DateTime.MinValue || (DateTime.Now - guardado).TotalHours > HorasVigencia)
            {
                Borrar(clave);
                return null;
            }

            return new BorradorVenta
            {
                Partidas = partidas,
                Guardado = guardado,
                Cajero = cajero,
                IdCaja = idCaja,
                IdTienda = idTienda
            };
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[BorradorVenta.Leer] " + ex.Message);
            // Any read error deletes the file, so a broken draft is never offered twice.
            Borrar(clave); // corrupto → se borra para no volver a encontrarlo
            return null;
        }
    }

    /// <summary>Borra el archivo de la clave (no falla si no existe).</summary>
    public static void Borrar(string clave)
    {
        try
        {
            string ruta = RutaArchivo(clave);
            if (File.Exists(ruta)) File.Delete(ruta);
            // Also removes a leftover .tmp from an interrupted Guardar.
            if (File.Exists(ruta + ".tmp")) File.Delete(ruta + ".tmp");
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[BorradorVenta.Borrar] " + ex.Message);
        }
    }

    /// <summary>
    /// Vuelca las partidas del borrador dentro del DataTable vivo, columna por columna según
    /// el nombre y convirtiendo cada valor al tipo de la columna destino. Devuelve cuántas
    /// filas se agregaron.
    /// </summary>
    public static int Restaurar(BorradorVenta borrador, DataTable destino)
    {
        if (borrador == null || destino == null) return 0;

        int n = 0;
        foreach (DataRow src in borrador.Partidas.Rows)
        {
            // Rows marked Deleted cannot be read by column and are skipped.
            if (src.RowState == DataRowState.Deleted) continue;
            var nueva = destino.NewRow();
            bool algoCopiado = false;
            foreach (DataColumn col in destino.Columns)
            {
                // Columns are matched by name; destination columns missing from the draft keep the
                // NewRow default.
                if (!borrador.Partidas.Columns.Contains(col.ColumnName)) continue;
                object v = src[col.ColumnName];
                if (v == DBNull.Value) continue;
                // Conversion uses invariant culture to match how the values were written.
                try { nueva[col.ColumnName] = Convert.ChangeType(v, col.DataType, CultureInfo.InvariantCulture); algoCopiado = true; }
                catch { /* columna no mapeable → se queda el default del NewRow */ }
            }
            // A row is added only if at least one value was copied, so rows that map to nothing
            // are dropped and not counted.
            if (algoCopiado)
            {
                destino.Rows.Add(nueva);
                n++;
            }
        }
        return n;
    }

    private static string Sanear(string clave)
    {
        string s = (clave ?? string.Empty).Trim();
        // Invalid file-name characters become '_', and a null or blank key maps to "default", so
        // every key yields a usable file name.
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return string.IsNullOrWhiteSpace(s) ? "default" : s;
    }
}
