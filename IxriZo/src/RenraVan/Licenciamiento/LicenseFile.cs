/*
 * Turns license data into a signed envelope and back. Crear serializes a LicenciaArchivo to UTF-8
 * JSON, signs those exact bytes, and stores them base64-encoded next to the signature.
 * LeerYVerificar checks the signature over the decoded bytes before deserializing them. Guardar
 * and Leer move the envelope text to and from disk.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace RenraVan.Licenciamiento;

/// <summary>
/// Datos del archivo de licencia del cliente, firmado con RSA + SHA256.
/// </summary>
public sealed class LicenciaArchivo
{
    public string LicenseKey { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
    public string NombreEquipo { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;            // PRUEBA | ANUAL | PERMANENTE
    public DateTime FechaEmision { get; set; }
    public DateTime? FechaVencimiento { get; set; }              // null = permanente
    public int MaxActivaciones { get; set; }

    /// <summary>
    /// A null expiry never lapses; otherwise the stored date is compared with the current UTC time.
    /// </summary>
    public bool Vigente() => FechaVencimiento == null || FechaVencimiento > DateTime.UtcNow;
}

public static class LicenseFile
{
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = false };

    private sealed class Sobre
    {
        /// <summary>
        /// The lowercase property names serve directly as the envelope's JSON keys, which both
        /// Crear and LeerYVerificar rely on.
        /// </summary>
        public string payload { get; set; } = string.Empty;
        public string firma { get; set; } = string.Empty;
    }

    public static string Crear(LicenciaArchivo datos, string privadaPem)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(datos, Opts);
        var sobre = new Sobre
        {
            payload = Convert.ToBase64String(bytes),
            firma = LicenseSigning.Firmar(bytes, privadaPem),
        };
        return JsonSerializer.Serialize(sobre, Opts);
    }

    /// <summary>Verifica contenido .lic contra la llave pública provista.</summary>
    public static LicenciaArchivo? LeerYVerificar(string contenido, string publicaPem)
    {
        // Malformed JSON, bad base64 or a failed deserialization all land in the catch and return
        // null, the same as a bad signature.
        try
        {
            var sobre = JsonSerializer.Deserialize<Sobre>(contenido);
            if (sobre == null || string.IsNullOrEmpty(sobre.payload)) return null;

            byte[] bytes = Convert.FromBase64String(sobre.payload);
            if (!LicenseSigning.Verificar(bytes, sobre.firma, publicaPem)) return null;

            return JsonSerializer.Deserialize<LicenciaArchivo>(bytes);
        }
        catch { return null; }
    }

    public static void Guardar(string ruta, string contenido)
    {
        string? dir = Path.GetDirectoryName(ruta);
        // A bare file name has no directory part, so nothing is created and the file is written
        // relative to the current directory.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(ruta, contenido, Encoding.UTF8);
    }

    public static string Leer(string ruta)
        => File.Exists(ruta) ? File.ReadAllText(ruta, Encoding.UTF8) : string.Empty;
}
