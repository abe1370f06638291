/*
 * Checks whether the large SAT catalog tables look incomplete, downloads any that are, and imports
 * them. Each catalog is fetched into a temporary file, first as .csv.gz and then as plain .csv,
 * and handed to a SatCatalogoImporter method that replaces the table's contents. The background
 * entry point counts the tables first, then lets only one download run at a time through an
 * interlocked flag. All five catalogs are processed one after another. A catalog that cannot be
 * fetched counts as zero rows and does not stop the others.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.CFDI;

/// <summary>
/// Descarga los catálogos grandes del SAT desde la fuente (archivos .csv.gz, con respaldo .csv)
/// y los carga con SqlBulkCopy.
/// La URL base se lee de la configuración (clave SAT_CATALOGOS_URL) con un valor por defecto.
/// </summary>
public static class SatCatalogoDownloader
{
    private const string BaseUrlDefault = "https://updates.example/sat/";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };
    /// <summary>
    /// Set to 1 while a background download runs and back to 0 when it ends. It is changed only
    /// through Interlocked.
    /// </summary>
    private static int _enProgreso;

    /// <summary>True si algún catálogo grande tiene menos registros de los esperados; false si alguna tabla no existe o hay error.</summary>
    public static bool FaltanCatalogosGrandes()
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(FaltanCatalogosGrandes));
            int prod = Contar(cnn, "sat_claves_prod_serv");
            int cp   = Contar(cnn, "sat_codigo_postal");
            int uni  = Contar(cnn, "sat_unidades");
            int pais = Contar(cnn, "sat_paises");
            int mon  = Contar(cnn, "sat_monedas");
            // Contar returns -1 for a missing table or a query error. In either case this reports
            // "nothing missing", so no download is started.
            if (prod < 0 || cp < 0 || uni < 0 || pais < 0 || mon < 0) return false;
            // For example, with 52000 product keys but only 150 countries, the check pais < 200
            // makes the result true.
            return prod < 1000 || cp < 1000 || uni < 500 || pais < 200 || mon < 100;
        }
        catch { return false; }
    }

    private static int Contar(Microsoft.Data.SqlClient.SqlConnection cnn, string tabla)
    {
        try
        {
            using var chk = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN OBJECT_ID('dbo." + tabla + "','U') IS NULL THEN 0 ELSE 1 END", cnn);
            // The table does not exist. Returning -1 keeps it distinct from an existing table with
            // zero rows.
            if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 0) return -1;
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT COUNT(*) FROM dbo." + tabla, cnn) { CommandTimeout = 120 };
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        catch { return -1; }
    }

    private static string BaseUrl()
    {
        try
        {
            string v = new ConfigService().Get("SAT_CATALOGOS_URL");
            // Trailing slashes are collapsed to exactly one so that catalog names can be appended
            // directly. For example, "a/b//" becomes "a/b/". A blank value or a config error falls
            // back to the default.
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim().TrimEnd('/') + "/";
        }
        catch { }
        return BaseUrlDefault;
    }

    /// <summary>Dispara la descarga en segundo plano si faltan los catálogos grandes. No bloquea.</summary>
    public static void DescargarSiFaltaEnSegundoPlano()
    {
        if (!FaltanCatalogosGrandes()) return;
        // Only the caller that changes the flag from 0 to 1 starts the task. Concurrent callers
        // return immediately.
        if (Interlocked.CompareExchange(ref _enProgreso, 1, 0) != 0) return;   // ya en curso
        _ = Task.Run(async () =>
        {
            try { await DescargarYCargarAsync(); }
            catch (Exception ex) { AppLogger.Debug("[SatCatalogoDownloader.bg] " + ex.Message); }
            finally { Interlocked.Exchange(ref _enProgreso, 0); }
        });
    }

    /// <summary>Descarga los CSVs grandes y los importa. Devuelve un resumen.</summary>
    public static async Task<Resultado> DescargarYCargarAsync(Action<string>? progreso = null)
    {
        var r = new Resultado();
        string baseUrl = BaseUrl();
        try
        {
            progreso?.Invoke("Descargando claves de unidad (c_ClaveUnidad)…");
            // Catalogs are awaited one at a time. A missing catalog yields a ResultadoImport whose
            // Filas defaults to 0, so the sequence continues.
            r.ClaveUnidad = (await DescargarYCargarUnoAsync(baseUrl, "c_ClaveUnidad", SatCatalogoImporter.ImportarClaveUnidad)).Filas;

            progreso?.Invoke("Descargando claves de producto/servicio (~52k)…");
            r.ClaveProdServ = (await DescargarYCargarUnoAsync(baseUrl, "c_ClaveProdServ", SatCatalogoImporter.ImportarClaveProdServ)).Filas;

            progreso?.Invoke("Descargando códigos postales (~96k)…");
            r.CodigoPostal = (await DescargarYCargarUnoAsync(baseUrl, "c_CodigoPostal", SatCatalogoImporter.ImportarCodigoPostal)).Filas;

            progreso?.Invoke("Descargando países (c_Pais completo)…");
            r.Paises = (await DescargarYCargarUnoAsync(baseUrl, "c_Pais", SatCatalogoImporter.ImportarPais)).Filas;

            progreso?.Invoke("Descargando monedas (c_Moneda completo)…");
            r.Monedas = (await DescargarYCargarUnoAsync(baseUrl, "c_Moneda", SatCatalogoImporter.ImportarMoneda)).Filas;

            // Ok is true if at least one catalog imported rows. For example, units 0, products
            // 52000 and the rest 0 still gives Ok = true.
            r.Ok = r.ClaveProdServ > 0 || r.ClaveUnidad > 0 || r.CodigoPostal > 0 || r.Paises > 0 || r.Monedas > 0;
            r.Mensaje = r.Ok
                ? $"Catálogos SAT actualizados: {r.ClaveProdServ} prod/serv, {r.ClaveUnidad} unidades, {r.CodigoPostal} CP, {r.Paises} países, {r.Monedas} monedas."
                : "No se descargó ningún catálogo (verifique la fuente: " + baseUrl + ").";
        }
        catch (Exception ex)
        {
            AppLogger.Error("SatCatalogoDownloader.DescargarYCargar", ex);
            r.Ok = false; r.Mensaje = "No se pudieron descargar los catálogos SAT: " + ex.Message;
        }
        return r;
    }

    private static async Task<SatCatalogoImporter.ResultadoImport> DescargarYCargarUnoAsync(
        string baseUrl, string nombre, Func<string, SatCatalogoImporter.ResultadoImport> importar)
    {
        // A GUID in the name keeps concurrent or repeated runs from sharing a temporary file.
        string tmp = Path.Combine(Path.GetTempPath(), nombre + "_" + Guid.NewGuid().ToString("N") + ".csv");
        try
        {
            // If the .gz attempt fails, the plain .csv is written to the same path. File.Create
            // truncates it first, so partial decompressed output is overwritten.
            if (!await DescargarAArchivoAsync(baseUrl + nombre + ".csv.gz", tmp, gz: true))
            {
                // fallback al CSV plano si el .gz no está disponible
                if (!await DescargarAArchivoAsync(baseUrl + nombre + ".csv", tmp, gz: false))
                    return new SatCatalogoImporter.ResultadoImport { Ok = false, Mensaje = "No disponible: " + nombre };
            }
            // The importer runs only after DescargarAArchivoAsync has returned, so the file stream
            // is already disposed and the file is complete.
            return importar(tmp);
        }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
    }

    /// <summary>Descarga a archivo; si gz==true descomprime en streaming al guardar.</summary>
    private static async Task<bool> DescargarAArchivoAsync(string url, string destino, bool gz)
    {
        try
        {
            // ResponseHeadersRead lets the body be streamed to disk without buffering it all in
            // memory first.
            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode) return false;
            using var neto = await resp.Content.ReadAsStreamAsync();
            using var fs = File.Create(destino);
            if (gz)
            {
                using var dz = new GZipStream(neto, CompressionMode.Decompress);
                await dz.CopyToAsync(fs);
            }
            else
            {
                await neto.CopyToAsync(fs);
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Row counts per catalog plus a message. Ok and Mensaje are set by DescargarYCargarAsync.
    /// </summary>
    public sealed class Resultado
    {
        public bool Ok { get; set; }
        public string Mensaje { get; set; } = string.Empty;
        public int ClaveProdServ { get; set; }
        public int ClaveUnidad   { get; set; }
        public int CodigoPostal  { get; set; }
        public int Paises        { get; set; }
        public int Monedas       { get; set; }
    }
}
