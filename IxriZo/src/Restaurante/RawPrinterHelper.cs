using System.Runtime.InteropServices;

namespace IxriZo.Restaurante;

/// <summary>
/// Envía bytes crudos a una impresora instalada y reporta errores reales de Windows.
/// </summary>
internal static class RawPrinterHelper
{
    /// <summary>
    /// Driver names are cached per resolved printer name, case-insensitively, for the life of the
    /// process, so a failed lookup that returned "" also stays cached until restart.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _drivers =
        new(StringComparer.OrdinalIgnoreCase);

    // ---------- winspool.drv (Windows) ----------
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DOCINFOW
    {
        /// <summary>
        /// Sequential layout with three Unicode string pointers matches DOC_INFO_1W, which is why
        /// StartDocPrinter is always called with level 1.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDocName;
        /// <summary>
        /// Left null here so the job goes to the printer's port rather than to a file.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;   // ruta de archivo → la "impresora" escribe a disco
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDataType;
    }

    /// <summary>
    /// OpenPrinterW takes the queue name exactly; SetLastError lets the callers read the real Win32
    /// code through GetLastWin32Error.
    /// </summary>
    [DllImport("winspool.Drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

    [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    /// <summary>
    /// Returns the job id, where 0 means failure; the id is otherwise only compared against zero.
    /// </summary>
    [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFOW di);

    [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    /// <summary>
    /// The caller must pin or copy the data to unmanaged memory first, because pBytes is a raw
    /// pointer.
    /// </summary>
    [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

    [DllImport("winspool.Drv", EntryPoint = "GetPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool GetPrinter(IntPtr hPrinter, int level, IntPtr pPrinter, int cbBuf, out int pcbNeeded);

    /// <summary>
    /// Nombre del driver/modelo de la cola de impresión de Windows, leyendo
    /// <c>PRINTER_INFO_2.pDriverName</c> con GetPrinterW (level 2). Devuelve
    /// "" si no se puede abrir/leer la impresora. Resultado cacheado por nombre.
    /// </summary>
    public static string NombreDriver(string? impresora)
    {
        if (string.IsNullOrWhiteSpace(impresora)) return string.Empty;
        // The cache key is the resolved name, so aliases that resolve to the same queue share one
        // entry.
        var nombre = Helpers.PrinterResolver.ResolverImpresora(impresora);
        return _drivers.GetOrAdd(nombre, static n =>
        {
            // Opening with null defaults is enough here because only read access is needed for
            // level 2.
            if (!OpenPrinter(n.Normalize(), out var hPrinter, IntPtr.Zero)) return string.Empty;
            var buffer = IntPtr.Zero;
            try
            {
                // This first call is only a size query: it is expected to fail and report the
                // needed byte count in needed.
                GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out int needed);
                // Zero means the size query failed outright, for example when access is denied, so
                // there is nothing to read.
                if (needed <= 0) return string.Empty;
                buffer = Marshal.AllocHGlobal(needed);
                if (!GetPrinter(hPrinter, 2, buffer, needed, out _)) return string.Empty;
                // PRINTER_INFO_2: pServerName, pPrinterName, pShareName, pPortName, pDriverName.
                var pName = Marshal.ReadIntPtr(buffer, IntPtr.Size * 4); // offset de pDriverName
                // The string lives inside buffer, so it must be copied to a managed string before
                // the finally block frees the buffer.
                return pName != IntPtr.Zero ? (Marshal.PtrToStringUni(pName) ?? string.Empty) : string.Empty;
            }
            catch { return string.Empty; }
            finally
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                // Runs on every path after a successful open, including the early returns inside
                // try.
                ClosePrinter(hPrinter);
            }
        });
    }

    /// <summary>
    /// True si el driver es de <b>texto plano</b> ("Generic / Text Only"): acepta
    /// datos crudos pero ignora ESC/POS (corte, cajón, negritas, tamaños).
    /// </summary>
    public static bool EsDriverSoloTexto(string? impresora)
    {
        // This returns "" for an empty name or an unreadable driver, so the length test below
        // reports false rather than true.
        var drv = NombreDriver(impresora).ToLowerInvariant();
        // The substrings cover English and Spanish driver names, with and without the accent.
        return drv.Length > 0 &&
               (drv.Contains("text only") || drv.Contains("solo texto") ||
                drv.Contains("sólo texto") || drv.Contains("generic / text"));
    }

    /// <summary>
    /// Impresoras instaladas en el equipo (<c>PrinterSettings.InstalledPrinters</c>).
    /// </summary>
    public static List<string> ListarImpresoras()
    {
        var list = new List<string>();
        try
        {
            // Enumerating the printers can throw when the spooler is down; in that case an empty
            // list is returned instead of propagating the error.
            foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                list.Add(p);
        }
        catch (Exception ex)
        {
            Helpers.AppLogger.Debug($"[RawPrinterHelper] {ex.Message}");
        }
        return list;
    }

    /// <summary>
    /// True si la impresora está instalada en ESTE equipo (comparando sin distinguir
    /// mayúsculas contra la lista de impresoras instaladas).
    /// </summary>
    public static bool ImpresoraExiste(string? printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName)) return false;
        printerName = Helpers.PrinterResolver.ResolverImpresora(printerName);
        // An empty list, for example when the spooler is unavailable, makes every printer count as
        // missing.
        return ListarImpresoras().Any(p => string.Equals(p, printerName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only the listed winspool and RPC codes get a friendly text; any other code keeps its number
    /// in the message.
    /// </summary>
    private static string DescribirErrorWin32(int code) => code switch
    {
        0    => "OK",
        2    => "El sistema no encuentra el archivo/impresora (2).",
        5    => "Acceso denegado al spooler de impresión (5). Ejecute como administrador o revise los permisos.",
        1722 => "El servicio de Cola de impresión (Spooler) no está disponible (1722).",
        1801 => "El nombre de la impresora no es válido (1801). Verifique que coincida EXACTAMENTE con el de Windows.",
        _    => $"Error de Windows {code}.",
    };

    /// <summary>
    /// Envía <paramref name="bytes"/> a la impresora. Devuelve false y pone la
    /// causa real en <paramref name="error"/> (no un mensaje genérico).
    /// </summary>
    public static bool SendBytesToPrinter(string? printerName, byte[] bytes, string docName, out string error)
    {
        error = "";
        if (string.IsNullOrWhiteSpace(printerName)) { error = "No hay impresora configurada para este punto."; return false; }
        printerName = Helpers.PrinterResolver.ResolverImpresora(printerName);
        // This check comes after name resolution, so both failure reasons are reported
        // independently of the printer state.
        if (bytes is null || bytes.Length == 0)    { error = "El documento a imprimir está vacío.";          return false; }

        if (!OpenPrinter(printerName, out var hPrinter, IntPtr.Zero))
        {
            // The error must be read right after the failing call, before any other P/Invoke
            // overwrites it.
            int openErr = Marshal.GetLastWin32Error();
            error = $"No se pudo abrir la impresora '{printerName}'. {DescribirErrorWin32(openErr)}";
            return false;
        }

        bool bSuccess = false;
        try
        {
            // DOC_INFO crudo (RAW). Si el driver rechaza el tipo de datos
            // lo reintentamos con XPS_PASS.
            var di = new DOCINFOW { pDocName = docName, pDataType = "RAW" };
            int jobId = StartDocPrinter(hPrinter, 1, di);
            if (jobId == 0)
            {
                int docErr = Marshal.GetLastWin32Error();
                // 1804 = "tipo de datos no válido": probamos XPS_PASS antes de rendirnos.
                const int ERROR_INVALID_DATATYPE = 1804;
                // Only an invalid data type triggers the XPS_PASS retry; any other StartDoc
                // failure is final.
                if (docErr == ERROR_INVALID_DATATYPE)
                {
                    var di2 = new DOCINFOW { pDocName = docName, pDataType = "XPS_PASS" };
                    jobId = StartDocPrinter(hPrinter, 1, di2);
                    if (jobId == 0)
                    {
                        int docErr2 = Marshal.GetLastWin32Error();
                        error = $"StartDocPrinter falló con RAW (1804) y con XPS_PASS. {DescribirErrorWin32(docErr2)}";
                        return false;
                    }
                }
                else
                {
                    error = $"StartDocPrinter falló. {DescribirErrorWin32(docErr)}";
                    return false;
                }
            }

            // From here on a document is open, so EndDocPrinter must run on every path, including
            // the StartPage failure.
            try
            {
                // StartPage/EndPage se esperan también con datos RAW (ESC/POS).
                if (!StartPagePrinter(hPrinter))
                {
                    error = $"StartPagePrinter falló. {DescribirErrorWin32(Marshal.GetLastWin32Error())}";
                    return false;
                }

                // The managed array is copied to unmanaged memory because WritePrinter takes a raw
                // pointer, and the GC could move a managed array.
                var pUnmanagedBytes = Marshal.AllocCoTaskMem(bytes.Length);
                try
                {
                    Marshal.Copy(bytes, 0, pUnmanagedBytes, bytes.Length);
                    // A short write still leaves bSuccess true; only the error text reports the
                    // partial count.
                    bSuccess = WritePrinter(hPrinter, pUnmanagedBytes, bytes.Length, out int written);
                    if (!bSuccess)
                        error = $"WritePrinter falló. {DescribirErrorWin32(Marshal.GetLastWin32Error())}";
                    else if (written != bytes.Length)
                        error = $"Se enviaron {written} de {bytes.Length} bytes.";
                }
                finally { Marshal.FreeCoTaskMem(pUnmanagedBytes); }

                // EndPagePrinter runs only when StartPagePrinter succeeded; its result is ignored.
                EndPagePrinter(hPrinter);
            }
            finally { EndDocPrinter(hPrinter); }
        }
        catch (Exception ex)
        {
            error = $"Excepción al imprimir: {ex.Message}";
            bSuccess = false;
        }
        finally { ClosePrinter(hPrinter); }

        return bSuccess;
    }

    /// <summary>
    /// Imprime texto. Codificado a CP437 (la página de código de las térmicas con ESC/POS) para
    /// que los caracteres acentuados salgan bien; si CP437 no está disponible se usa ASCII.
    /// </summary>
    public static bool SendStringToPrinter(string? printerName, string? text, string docName, out string error)
    {
        // CP437 (OEM US): encoding de código de página para enviar a las térmicas con
        // datos CRUDOS.
        System.Text.Encoding enc;
        try
        {
            // Registering the provider more than once is harmless, and it is required on .NET
            // before code page 437 can be resolved.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            enc = System.Text.Encoding.GetEncoding(437);
        }
        catch { enc = System.Text.Encoding.ASCII; }   // último recurso — peor pero NO revienta
        // With ASCII as the fallback, accented letters become '?' instead of failing.
        var data = enc.GetBytes(IxriZo.Core.Impresion.TicketEscPos.ParaTabla(text ?? ""));
        return SendBytesToPrinter(printerName, data, docName, out error);
    }

    public static bool SendStringToPrinter(string? printerName, string? text, string docName)
        => SendStringToPrinter(printerName, text, docName, out _);

    /// <summary>
    /// Imprime TEXTO usando el stack de impresión de Windows (GDI / PrintDocument).
    /// A diferencia de <see cref="SendStringToPrinter(string?, string?, string)"/>, que envía bytes crudos
    /// por el spooler en modo RAW, esto funciona para impresoras <b>virtuales</b> como "Microsoft Print
    /// to PDF", que no entienden datos crudos.
    /// </summary>
    /// <param name="printerName">
    /// Impresora destino. Si viene vacía se usa la impresora predeterminada.
    /// </param>
    /// <param name="texto">
    /// Texto del reporte. Se imprime con fuente de ancho fijo (Consolas) y los tabuladores
    /// se expanden, para que las columnas del reporte se alineen. Los códigos ESC/POS
    /// embebidos (ESC, GS) se limpian y se imprime solo el texto.
    /// </param>
    /// <param name="error">Descripción del error si devuelve false.</param>
    /// <param name="renglonesFinales">
    /// Líneas en blanco de relleno al final (tras recortar las líneas vacías finales), de modo que el texto
    /// no caiga pegado al borde de corte. Por defecto 0.
    /// </param>
    public static bool ImprimirTextoGdi(string? printerName, string? texto, out string error, int renglonesFinales = 0)
    {
        error = "";
        try
        {
            // This runs first so the line-length measurement below sees only printable text.
            var contenido = LimpiarEscPos(texto);

            using var pd = new System.Drawing.Printing.PrintDocument();
            if (!string.IsNullOrWhiteSpace(printerName))
                pd.PrinterSettings.PrinterName = Helpers.PrinterResolver.ResolverImpresora(printerName);

            // An invalid name does not throw here; IsValid is the only signal that the printer is
            // missing.
            if (!pd.PrinterSettings.IsValid)
            {
                error = $"La impresora '{pd.PrinterSettings.PrinterName}' no está instalada en esta computadora.";
                return false;
            }

            pd.OriginAtMargins = false;                                   // origen 0,0 real de la hoja
            pd.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);

            // Líneas:
            //  - convertir tabuladores en cuatro espacios,
            //  - recortar el padding derecho de cada línea (TrimEnd),
            //  - quitar las líneas vacías finales y re-añadir SÓLO los "renglonesFinales" pedidos.
            var raw = (contenido ?? "").Replace("\r\n", "\n").Split('\n');
            string[] limpias = raw.Select(l => l.Replace("\t", "    ").TrimEnd()).ToArray();
            int finPrevios = limpias.Length;
            while (finPrevios > 0 && limpias[finPrevios - 1].Length == 0) finPrevios--;
            string[] lineas = (limpias.Take(finPrevios)
                                      .Concat(Enumerable.Repeat(string.Empty, Math.Max(0, renglonesFinales))))
                                      .ToArray();
            // This is at least 1 so the font choice never divides against zero characters.
            int maxLen = Math.Max(1, lineas.Length == 0 ? 1 : lineas.Max(l => l.Length));

            // ---- Ancho de página ----
            // Si la impresora ofrece un papel continuo sin salto lo usamos directo.
            var pageSettings = pd.DefaultPageSettings;
            System.Drawing.Printing.PaperSize? continuo = null;
            try
            {
                continuo = pd.PrinterSettings.PaperSizes.Cast<System.Drawing.Printing.PaperSize>()
                             .FirstOrDefault(p => EsPapelContinuoSinSalto(p.PaperName));
                if (continuo != null) pageSettings.PaperSize = continuo;
            }
            catch (Exception ex) { Helpers.AppLogger.Debug($"[RawPrinterHelper] papel continuo: {ex.Message}"); }

            var area = pageSettings.PrintableArea;
            // In landscape the printable width lies along the area's height.
            float anchoDisponible = pageSettings.Landscape ? area.Height : area.Width;
            if (anchoDisponible <= 0f) anchoDisponible = pageSettings.Landscape
                ? pageSettings.PaperSize.Height : pageSettings.PaperSize.Width;

            System.Drawing.Font? font = null;
            try
            {
                List<string> renglones;
                // ---- Medición (con un Graphics de medición del MISMO pageSettings) ----
                using (var gMed = pd.PrinterSettings.CreateMeasurementGraphics(pageSettings))
                {
                    font = ElegirLetra(gMed, anchoDisponible, maxLen);

                    float anchoChar = AnchoCaracter(gMed, font);
                    // Eight columns is the minimum. For example, a width of 280 hundredths of an
                    // inch with a 7.0-wide character gives 40 columns.
                    int spacesPorRowKnown = Math.Max(8, (int)Math.Floor(anchoDisponible / anchoChar));

                    // Los renglones que caben pasan enteros; los que sobran se parten en varios.
                    renglones = PartirEnColumnas(lineas, spacesPorRowKnown);

                    // Sin papel continuo y en vertical, el alto del papel se ajusta al contenido real.
                    float alturaLinea = font.GetHeight(gMed);
                    // One extra line of height acts as slack. For example, 10 rows at 14 plus
                    // margins of 2×5 gives 164.
                    int altoRequeridoPx = (int)Math.Ceiling(
                        pageSettings.HardMarginY * 2f + (renglones.Count + 1) * alturaLinea);
                    int anchoPuntos = pageSettings.Landscape
                        ? pageSettings.PaperSize.Width
                        : pageSettings.PaperSize.Height;
                    // The page is only shrunk, never enlarged; note that anchoPuntos holds the
                    // paper height when in portrait.
                    if (continuo == null && !pageSettings.Landscape
                        && altoRequeridoPx > 0 && altoRequeridoPx < anchoPuntos)
                    {
                        try
                        {
                            pageSettings.PaperSize = new System.Drawing.Printing.PaperSize(
                                "IxriZo rollo", pageSettings.PaperSize.Width, altoRequeridoPx);
                        }
                        catch (Exception ex)
                        {
                            Helpers.AppLogger.Debug($"[RawPrinterHelper] tamaño de hoja: {ex.Message}");
                        }
                    }
                }
                int idx = 0;

                // idx lives outside the handler so each PrintPage call resumes where the previous
                // page stopped.
                pd.PrintPage += (_, e) =>
                {
                    var g = e.Graphics!;
                    // En Landscape el alto imprimible queda en la dirección del ancho de la hoja.
                    var alto = e.PageSettings.PrintableArea;
                    float altoPagina = e.PageSettings.Landscape ? alto.Width : alto.Height;
                    if (altoPagina <= 0f) altoPagina = e.PageBounds.Height;

                    float altoLinea = font!.GetHeight(g);
                    float y = 0f;
                    // Imprimir renglón por renglón sin partir nada; GenericTypographic evita
                    // el padding lateral para que coincida con la medición.
                    while (idx < renglones.Count &&
                           (y + altoLinea <= altoPagina + 1f || y == 0f))
                    {
                        g.DrawString(renglones[idx], font, System.Drawing.Brushes.Black,
                                     0f, y, System.Drawing.StringFormat.GenericTypographic);
                        y += altoLinea;
                        idx++;
                    }

                    // Si quedaron líneas por imprimir y no cupo toda esta hoja, pedimos otra.
                    e.HasMorePages = idx < renglones.Count;
                };

                pd.Print();
            }
            finally
            {
                // The font is disposed only after Print returns, because PrintPage uses it during
                // the Print call.
                font?.Dispose();
            }
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Typical: Access denied / printer unavailable. Surface a clean message.
            error = $"Error de impresión GDI: {ex.Message}";
            return false;
        }
        catch (Exception ex)
        {
            error = $"Error de impresión GDI: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// True para papel de rollo "sin salto" (no page break), reconocido por su nombre.
    /// </summary>
    internal static bool EsPapelContinuoSinSalto(string? nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre)) return false;
        var n = nombre.ToLowerInvariant();
        // && binds tighter than ||, so the rule is "no page break" or (contin and sin salto).
        return n.Contains("no page break") || n.Contains("contin") && n.Contains("sin salto");
    }

    /// <summary>
    /// Elige la letra Consolas más grande (de 9 pt hacia abajo, mínimo 6.5 pt) con la que
    /// el renglón más largo cabe en el ancho disponible, midiendo con el Graphics del dispositivo.
    /// </summary>
    private static System.Drawing.Font ElegirLetra(System.Drawing.Graphics g, float ancho, int masLargo)
    {
        System.Drawing.Font? f = null;
        float size = 9f;
        while (true)
        {
            f?.Dispose();
            f = new System.Drawing.Font("Consolas", size);
            // 6.5 pt is the floor, and it is returned even when the text still does not fit, so
            // the loop always ends.
            if (AnchoCaracter(g, f) * masLargo <= ancho || size <= 6.5f) return f;
            size -= 0.5f;
        }
    }

    /// <summary>
    /// Ancho de UN carácter en la fuente, medido con formato TYPOGRAPHIC (sin padding lateral)
    /// sobre una muestra de 20 caracteres.
    /// </summary>
    private static float AnchoCaracter(System.Drawing.Graphics g, System.Drawing.Font font)
    {
        // Measuring 20 characters averages out rounding. Consolas is monospaced, so 'M' stands for
        // every character.
        var muestra = new string('M', 20);
        return g.MeasureString(muestra, font, System.Drawing.PointF.Empty,
                               System.Drawing.StringFormat.GenericTypographic).Width / 20f;
    }

    /// <summary>
    /// Reparte los renglones en columnas de longitud fija (<paramref name="columnas"/>). Los renglones
    /// que caben pasan enteros; los más largos se parten en varios renglones de ancho fijo, a los que
    /// se les quita el padding derecho. Internal para poder probarlo sin imprimir.
    /// </summary>
    internal static List<string> PartirEnColumnas(IEnumerable<string> lineas, int columnas)
    {
        columnas = Math.Max(1, columnas);
        var salida = new List<string>();
        foreach (var l in lineas)
        {
            // Lines of exactly the column count pass unchanged, with no trimming.
            if (l.Length <= columnas) { salida.Add(l); continue; }
            for (int i = 0; i < l.Length; i += columnas)
                salida.Add(l.Substring(i, Math.Min(columnas, l.Length - i)).TrimEnd());
        }
        return salida;
    }

    /// <summary>
    /// Elimina los códigos de control ESC/POS embebidos en el texto para que la impresión
    /// por driver (GDI) imprima solo el reporte.
    /// Se borran ESC @ y GS con su comando (consumiendo el parámetro de ESC x / GS ! / GS V),
    /// y se omiten los caracteres de control por debajo del espacio salvo salto de línea,
    /// retorno de carro y tabulador.
    /// </summary>
    private static string LimpiarEscPos(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return "";
        var sb = new System.Text.StringBuilder(texto.Length);
        for (int i = 0; i < texto.Length; i++)
        {
            char c = texto[i];
            if (c == (char)27)                       // ESC
            {
                // A trailing ESC with nothing after it is dropped by itself.
                if (i + 1 < texto.Length)
                {
                    char n = texto[i + 1];
                    if (n == '@') { i++; }           // ESC @  → 2 bytes
                    else          { i += 2; }        // ESC + comando(1)+parámetro(1) → 3 bytes
                }
            }
            else if (c == (char)29)                  // GS
            {
                if (i + 1 < texto.Length)
                {
                    char n = texto[i + 1];
                    // GS ! and GS V each skip the command byte and one parameter byte; other GS
                    // commands drop only their command byte.
                    if (n == '!') { i += 2; }        // GS !
                    else if (n == 'V') { i += 2; }   // GS V → 3 bytes
                    else          { i++; }
                }
            }
            else if (c >= 32 || c == '\n' || c == '\r' || c == '\t')
            {
                sb.Append(c);
            }
            // Cualquier otro caracter de control se omite del todo.
        }
        return sb.ToString();
    }
}
