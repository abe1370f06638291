/*
 * Builds a hardware fingerprint for the machine and collects descriptive machine data for
 * activation records. Generar hashes the disk and baseboard serials, or the machine UUID when
 * neither is usable, and caches the hash for the process lifetime. Componentes queries the same
 * sources again, plus OS, CPU, RAM and maker data, and returns them with a JSON copy. Every WMI
 * read goes through ConsultarWmi, which returns either a value that passes EsValido or an empty
 * string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace RenraVan.Licenciamiento;

/// <summary>Huella de hardware del equipo y datos descriptivos para la administración.</summary>
public static class Fingerprint
{
    // Valores de relleno que las BIOS devuelven cuando no hay un serial real
    private static readonly HashSet<string> NoValidos = new(StringComparer.OrdinalIgnoreCase)
    {
        "", "0", "NONE", "DEFAULT STRING", "TO BE FILLED BY O.E.M.", "SYSTEM SERIAL NUMBER",
        "NOT SPECIFIED", "INVALID", "FILLED BY OEM", "BASE BOARD SERIAL NUMBER", "...",
    };

    /// <summary>
    /// Holds the hex hash once it is computed. A failed attempt throws before this is set, so the
    /// next call tries again.
    /// </summary>
    private static string? _cacheGenerar;
    private static readonly object _lockGenerar = new();

    /// <summary>Huella estable del equipo: discoSerie + boardSerie, o el UUID si ninguno de los dos es válido.</summary>
    public static string Generar()
    {
        // Once the hash exists this returns without taking the lock. The second check inside the
        // lock stops a caller that waited on the lock from querying WMI again.
        if (_cacheGenerar != null) return _cacheGenerar;
        lock (_lockGenerar)
        {
            if (_cacheGenerar != null) return _cacheGenerar;

            string disco = SerialDisco();
            string board = SerialBoard();

            // Si disco+board no están disponibles, se prueba el UUID como último recurso
            string fuente = EsValido(disco) || EsValido(board)
                ? $"{disco}|{board}"
                : UuidEquipo();

            // Empty here only when neither serial is valid and the UUID lookup also came back
            // empty.
            if (string.IsNullOrWhiteSpace(fuente) || fuente == "|")
                throw new InvalidOperationException("No se pudo identificar el equipo (hardware).");

            // The source is upper-cased before hashing, so differences in letter case in the
            // reported serials do not change the result. For example, disk "wd-123" with no board
            // gives "WD-123|", which SHA-256 turns into 64 uppercase hex characters.
            _cacheGenerar = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fuente.ToUpperInvariant())));
            return _cacheGenerar;
        }
    }

    public static string NombreEquipo()
        => Environment.MachineName;

    /// <summary>IP local IPv4 (informativa; no forma parte de la huella).</summary>
    public static string IpLocal()
    {
        try
        {
            // Returns the first IPv4 address of the host. A resolution error, or a host with only
            // IPv6 addresses, yields an empty string.
            foreach (var ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                    return ip.ToString();
        }
        catch { }
        return string.Empty;
    }

    /// <summary>Componentes del equipo como JSON para la tabla de activaciones.</summary>
    public static ComponentesEquipo Componentes()
    {
        // These values are queried again rather than taken from Generar's cache.
        string disco = SerialDisco();
        string board = SerialBoard();
        string uuid = UuidEquipo();
        string so = VersionSO();
        string cpu = ConsultarWmi("SELECT Name FROM Win32_Processor", "Name");
        int? ramMb = RamTotalMb();

        // A null RAM value is written as JSON null. The "o" format keeps the UTC marker on the
        // capture time.
        var json = new Dictionary<string, object?>
        {
            ["nombreEquipo"] = NombreEquipo(),
            ["discoSerie"] = disco,
            ["discoModelo"] = ConsultarWmi("SELECT Model FROM Win32_DiskDrive", "Model", "DeviceID"),
            ["boardSerie"] = board,
            ["equipoUuid"] = uuid,
            ["so"] = so,
            ["cpu"] = cpu,
            ["ramMb"] = ramMb,
            ["fabricante"] = ConsultarWmi("SELECT Manufacturer FROM Win32_ComputerSystem", "Manufacturer"),
            ["modelo"] = ConsultarWmi("SELECT Model FROM Win32_ComputerSystem", "Model"),
            ["capturadoUtc"] = DateTime.UtcNow.ToString("o"),
        };

        return new ComponentesEquipo
        {
            DiscoSerie = disco,
            BoardSerie = board,
            EquipoUuid = uuid,
            SoVersion = so,
            Cpu = cpu,
            RamMb = ramMb,
            Json = JsonSerializer.Serialize(json),
        };
    }

    private static string VersionSO()
    {
        try
        {
            // Uses the first instance whose caption plus version is not blank. If WMI throws or
            // every instance is blank, the runtime's OSVersion string is returned.
            using var searcher = new ManagementObjectSearcher("SELECT Caption, Version FROM Win32_OperatingSystem");
            foreach (var obj in searcher.Get().Cast<ManagementObject>())
            {
                string caption = obj["Caption"]?.ToString()?.Trim() ?? "";
                string version = obj["Version"]?.ToString()?.Trim() ?? "";
                string texto = $"{caption} {version}".Trim();
                if (!string.IsNullOrWhiteSpace(texto)) return texto;
            }
        }
        catch { }
        return Environment.OSVersion.VersionString;
    }

    private static int? RamTotalMb()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
            foreach (var obj in searcher.Get().Cast<ManagementObject>())
            {
                // Converts to whole megabytes by integer division, e.g. 17179869184 / 1048576 =
                // 16384.
                if (obj["TotalPhysicalMemory"] != null && ulong.TryParse(obj["TotalPhysicalMemory"].ToString(), out var bytes))
                    return (int)(bytes / (1024 * 1024));
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Trims the value and compares it case-insensitively, so " To Be Filled By O.E.M. " counts as
    /// a placeholder.
    /// </summary>
    private static bool EsValido(string? valor)
        => !string.IsNullOrWhiteSpace(valor) && !NoValidos.Contains(valor.Trim());

    /// <summary>
    /// Sorting by DeviceID takes the first valid serial in device order rather than in WMI
    /// enumeration order, which keeps the result the same on machines with several drives.
    /// </summary>
    private static string SerialDisco()
        => ConsultarWmi("SELECT DeviceID, SerialNumber FROM Win32_DiskDrive", "SerialNumber", "DeviceID");

    private static string SerialBoard()
        => ConsultarWmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");

    private static string UuidEquipo()
    {
        // The Unix file is read only when WMI gives no valid UUID. Its content is trimmed but not
        // checked against the placeholder list.
        string uuid = ConsultarWmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
        // Sin WMI (Mono en Linux) el identificador estable de la máquina es /etc/machine-id.
        if (!EsValido(uuid) && Environment.OSVersion.Platform == PlatformID.Unix)
            try { uuid = System.IO.File.ReadAllText("/etc/machine-id").Trim(); } catch { }
        return uuid;
    }

    /// <summary>Ejecuta una consulta WMI, opcionalmente ordenada por la propiedad indicada, y devuelve el primer valor válido.</summary>
    private static string ConsultarWmi(string consulta, string propiedad, string? ordenarPor = null)
    {
        string resultado = string.Empty;
        try
        {
            // La consulta WMI se ejecuta en un hilo aparte con timeout para que un driver que no responde no trabe el arranque
            var tarea = Task.Run(() =>
            {
                try
                {
                    using var searcher = new ManagementObjectSearcher(consulta);
                    var datos = (IEnumerable)searcher.Get();
                    var lista = datos.Cast<ManagementObject>();
                    if (ordenarPor != null)
                        lista = lista.OrderBy(o => o[ordenarPor]?.ToString() ?? string.Empty);

                    foreach (var obj in lista)
                    {
                        var valor = obj[propiedad]?.ToString()?.Trim();
                        if (EsValido(valor)) { resultado = valor!; break; }
                    }
                }
                catch { }
            });
            // After ten seconds the method gives up waiting and returns empty.
            if (!tarea.Wait(TimeSpan.FromSeconds(10))) return string.Empty;
        }
        catch { return string.Empty; }
        return resultado;
    }
}

/// <summary>Datos de los componentes que arman la huella del equipo.</summary>
public sealed class ComponentesEquipo
{
    public string DiscoSerie { get; set; } = string.Empty;
    public string BoardSerie { get; set; } = string.Empty;
    public string EquipoUuid { get; set; } = string.Empty;
    public string SoVersion { get; set; } = string.Empty;
    public string Cpu { get; set; } = string.Empty;
    public int? RamMb { get; set; }
    public string Json { get; set; } = string.Empty;
}
