using IxriZo.Core.Recargas;
using IxriZo.Helpers;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;

namespace IxriZo.Recargas;

/// <summary>
/// Descarga la imagen de apoyo de un producto y la guarda en memoria y en disco, para no volver a bajarla
/// cada vez que la pantalla la pide.
///
/// Antes de descargar se revisa que la dirección sea aceptable. El tamaño se revisa en la cabecera
/// Content-Length y otra vez mientras se lee, con un tope fijo. Lo que se lee, del origen o de la caché en
/// disco, tiene que ser una imagen; si no, se descarta.
///
/// La caché en disco vive en la carpeta que resuelve <see cref="RutaDiagnostico"/>. Una dirección que falló
/// no se vuelve a intentar durante <see cref="MinutosSinInsistir"/> minutos.
/// </summary>
public sealed class ImagenApoyoService
{
    /// <summary>
    /// Window during which a failed address returns null without a new attempt; a success clears
    /// the mark right away.
    /// </summary>
    public const int MinutosSinInsistir = 10;

    public ImagenApoyoService(HttpMessageHandler? handler = null, string? carpeta = null, IRecargaLogger? logger = null,
        TimeSpan? espera = null)
    {
        // A supplied handler is not disposed with the client, so whoever passed it keeps ownership
        // and can reuse it.
        _http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // The client timeout is switched off because each download sets its own limit in
        // DescargarAsync, linked to the caller's token.
        _http.Timeout = Timeout.InfiniteTimeSpan;
        _carpetaFija = string.IsNullOrWhiteSpace(carpeta) ? null : carpeta;
        _logger = logger;
        // A missing, zero or negative wait falls back to 5 seconds, so a download always has a
        // time limit.
        _espera = espera is { } e && e > TimeSpan.Zero ? e : TimeSpan.FromSeconds(5);
    }

    public static ImagenApoyoService Compartido => _compartido.Value;

    private static readonly Lazy<ImagenApoyoService> _compartido =
        new(() => new ImagenApoyoService(null, null, new RecargaLoggerAdapter(new Logger())));
    private readonly HttpClient _http;
    private const string SubcarpetaCache = "imagenes-recargas";
    /// <summary>
    /// 2,097,152 bytes is 2 MiB; the same limit applies to the Content-Length header, to the bytes
    /// read and to the file on disk.
    /// </summary>
    private const int TopeBytes = 2_097_152;
    private readonly string? _carpetaFija;
    private readonly IRecargaLogger? _logger;
    private readonly TimeSpan _espera;
    private readonly ConcurrentDictionary<string, byte[]> _enMemoria =
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, DateTime> _fallidas =
        new(StringComparer.Ordinal);

    public async Task<byte[]?> ObtenerAsync(string? url, CancellationToken ct = default)
    {
        // A null address is treated as empty and the spaces are trimmed, so " x " and "x" share
        // one cache entry.
        var u = (url ?? string.Empty).Trim();
        if (!IxriZo.Core.Recargas.ImagenApoyo.DireccionAceptable(u))
        {
            return null;
        }

        // Memory is checked first; everything stored in it already passed EsImagen.
        if (_enMemoria.TryGetValue(u, out var en)) return en;

        try
        {
            var disco = LeerDeDisco(u);
            if (disco != null)
            {
                _enMemoria[u] = disco;
                return disco;
            }

            // The failure mark is checked after the disk, so a valid file on disk is still served
            // while the address is marked as failed.
            if (_fallidas.TryGetValue(u, out var cuando) &&
                DateTime.UtcNow - cuando < TimeSpan.FromMinutes(MinutosSinInsistir))
            {
                return null;
            }

            var datos = await DescargarAsync(u, ct).ConfigureAwait(false);
            if (datos == null)
            {
                if (ct.IsCancellationRequested) return null;
                // Every other null result, whether from a status code, size, non-image content or
                // timeout, marks the address and blocks retries for MinutosSinInsistir minutes.
                _fallidas[u] = DateTime.UtcNow;
                return null;
            }

            _fallidas.TryRemove(u, out _);
            _enMemoria[u] = datos;
            // Memory is filled before the disk; if saving fails, the image is still served from
            // memory until the process ends.
            GuardarEnDisco(u, datos);
            return datos;
        }
        catch (Exception ex)
        {
            // Any unexpected exception also marks the address, so a repeating fault does not retry
            // on every request.
            _fallidas[u] = DateTime.UtcNow;
            Anotar($"no se pudo obtener ({ex.GetType().Name}: {ex.Message})", u);
            return null;
        }
    }

    /// <summary>
    /// Baja la imagen sin que un servidor mudo amarre la caja: se le da una espera corta propia, enlazada a
    /// la cancelación de quien la pide.
    /// </summary>
    private async Task<byte[]?> DescargarAsync(string url, CancellationToken ct)
    {
        using var tope = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The time limit covers the headers and the whole body read, because the same token is
        // passed to both.
        tope.CancelAfter(_espera);

        try
        {
            using var peticion = new HttpRequestMessage(HttpMethod.Get, url);
            // ResponseHeadersRead lets the size be checked before the body is read into memory.
            using var respuesta = await _http
                .SendAsync(peticion, HttpCompletionOption.ResponseHeadersRead, tope.Token)
                .ConfigureAwait(false);

            if (!respuesta.IsSuccessStatusCode)
            {
                Anotar($"el servidor contestó {(int)respuesta.StatusCode}", url);
                return null;
            }

            if (!IxriZo.Core.Recargas.ImagenApoyo.TamanoAceptable(respuesta.Content.Headers.ContentLength))
            {
                Anotar($"pesa {respuesta.Content.Headers.ContentLength} bytes y el tope es {TopeBytes}", url);
                return null;
            }

            using var entrada = await respuesta.Content.ReadAsStreamAsync(tope.Token).ConfigureAwait(false);
            using var salida = new MemoryStream();
            var buffer = new byte[81920];
            int leidos;
            while ((leidos = await entrada.ReadAsync(buffer.AsMemory(0, buffer.Length), tope.Token).ConfigureAwait(false)) > 0)
            {
                salida.Write(buffer, 0, leidos);
                // El Content-Length no se puede creer: hay servidores que no lo mandan, y eso no puede volver
                // a dejar descargar un archivo sin fondo.
                if (salida.Length > TopeBytes)
                {
                    Anotar($"pasa del tope de {TopeBytes} bytes", url);
                    return null;
                }
            }

            var datos = salida.ToArray();
            if (!IxriZo.Core.Recargas.ImagenApoyo.EsImagen(datos))
            {
                Anotar("lo que contestó el servidor no es una imagen", url);
                return null;
            }

            return datos;
        }
        catch (OperationCanceledException)
        {
            // A cancellation from the caller is reported apart from the time limit, which also
            // throws OperationCanceledException.
            Anotar(ct.IsCancellationRequested
                ? "se canceló"
                : $"el servidor no contestó en {_espera.TotalSeconds:0.#} s", url);
            return null;
        }
        catch (HttpRequestException ex)
        {
            Anotar("no se pudo conectar: " + ex.Message, url);
            return null;
        }
    }

    /// <summary>
    /// La carpeta de la caché en disco. Sin ruta de escritura el servicio sigue funcionando: la imagen se
    /// descarga cada vez.
    /// </summary>
    private string? Carpeta()
    {
        if (_carpetaFija != null) return _carpetaFija;
        // Any failure to resolve the folder counts as having no disk cache.
        try { return RutaDiagnostico.Resolver(SubcarpetaCache, out _); }
        catch { return null; }
    }

    private byte[]? LeerDeDisco(string url)
    {
        try
        {
            var carpeta = Carpeta();
            if (carpeta == null) return null;
            var ruta = Path.Combine(carpeta, IxriZo.Core.Recargas.ImagenApoyo.NombreEnCache(url));
            if (!File.Exists(ruta)) return null;

            // El disco también se revisa: un archivo enorme no se carga en memoria solo para descubrirlo.
            var tamano = new FileInfo(ruta);
            // A zero-length file is also rejected, so an empty file is downloaded again.
            if (tamano.Length <= 0 || tamano.Length > TopeBytes) return null;

            var datos = File.ReadAllBytes(ruta);
            // Mismo criterio que el origen: lo que está en disco también tiene que ser una imagen.
            return IxriZo.Core.Recargas.ImagenApoyo.EsImagen(datos) ? datos : null;
        }
        catch
        {
            // Archivo a medias, antivirus tomando el archivo... No es pérdida de la imagen: se vuelve a
            // descargar. Anotarlo por cada lectura llenaría la bitácora sin aportar nada.
            return null;
        }
    }

    /// <summary>Escribe a un archivo temporal con nombre único y lo renombra, para que una lectura simultánea no vea el archivo a medias.</summary>
    private void GuardarEnDisco(string url, byte[] datos)
    {
        try
        {
            var carpeta = Carpeta();
            if (carpeta == null) return;

            Directory.CreateDirectory(carpeta);
            var destino = Path.Combine(carpeta, IxriZo.Core.Recargas.ImagenApoyo.NombreEnCache(url));
            // A random suffix keeps two simultaneous saves of the same address from writing to the
            // same temporary file.
            var temporal = destino + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporal, datos);
            // overwrite replaces an older copy; the last download to finish wins.
            File.Move(temporal, destino, overwrite: true);
        }
        catch (Exception ex)
        {
            Anotar("se descargó pero no se pudo guardar: " + ex.Message, url);
        }
    }

    private void Anotar(string que, string url)
    {
        try
        {
            // Only the host and file name are logged, never the query or the full path.
            var donde = Uri.TryCreate(url, UriKind.Absolute, out var u)
                ? u.Host + "/…/" + Path.GetFileName(Uri.UnescapeDataString(u.AbsolutePath))
                : "(dirección ilegible)";
            _logger?.Info($"[Imagen de apoyo] {donde}: {que}. La pantalla sigue sin imagen.");
        }
        catch
        {
        }
    }
}
