/*
 * Hands out the next invoice number for a terminal's catalog requests, keeping it in an
 * InvoiceManager under the key "<terminal>_cat". Siguiente passes InvoiceManager a callback that
 * reads an older per-terminal text file counter. Any problem reading that file yields null rather
 * than an error.
 */
using System;
using System.Globalization;
using System.IO;
using IxriZo.Helpers;

namespace IxriZo.Recargas;

internal static class EmidaCatalogoInvoice
{
    internal const string Sufijo = "_cat";

    /// <summary>
    /// Null becomes empty and the id is trimmed, so " 1234 " gives "1234_cat"; the file path in
    /// RutaArchivoViejo uses the id untrimmed.
    /// </summary>
    internal static string Llave(string terminalId) => (terminalId ?? string.Empty).Trim() + Sufijo;

    internal static string RutaArchivoViejo(string terminalId, string? carpetaBase = null)
    {
        string carpeta = carpetaBase ?? AppDomain.CurrentDomain.BaseDirectory;
        return Path.Combine(carpeta, "data", "emida_invoice_" + terminalId + ".txt");
    }

    internal static int? LeerArchivoViejo(string ruta)
    {
        try
        {
            if (!File.Exists(ruta))
                return null;
            // A missing file, text that is not an integer, or a negative number all give null, as
            // does any exception below.
            if (!int.TryParse(File.ReadAllText(ruta).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int valor) || valor < 0)
                return null;
            return valor;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"[EmidaCatalogoInvoice] no se pudo leer el contador viejo del catálogo ({ex.Message}); se parte del valor de la base.");
            return null;
        }
    }

    internal static int Siguiente(string terminalId, string? carpetaBase = null)
    {
        string ruta = RutaArchivoViejo(terminalId, carpetaBase);
        InvoiceManager gestor = new InvoiceManager(Llave(terminalId));
        return gestor.GetNextInvoice(() => LeerArchivoViejo(ruta));
    }
}
