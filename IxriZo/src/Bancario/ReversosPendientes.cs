using System.Text.Json;
using IxriZo.Helpers;

namespace IxriZo.Bancario;

/// <summary>
/// Cola local de reversos PENDIENTES: persiste en disco el `OrderId` de los reversos emitidos tras
/// un cobro fallido para poder consultar después el estatus del cobro.</summary>
public static class ReversosPendientes
{
    private static readonly object _candado = new();

    /// <summary>Pendiente registrado: el `OrderId` del reverso y el contexto del fallo de cobro que lo originó.</summary>
    public sealed record Pendiente(string OrderId, bool EsNetPay, decimal Monto, string Contexto, DateTime RegistradoLocal);

    /// <summary>Ruta alterna del archivo para pruebas; si es null se usa
    /// %LOCALAPPDATA%\IxriZo\reversos-pendientes.json.</summary>
    internal static string? RutaDePrueba { get; set; }

    private static string Ruta => RutaDePrueba ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxriZo", "reversos-pendientes.json");

    /// <summary>Anota pendientes. Idempotente por `OrderId`: repetir el mismo id no duplica.
    /// Nunca lanza hacia quien lo invoca.</summary>
    public static void Registrar(IEnumerable<Pendiente> pendientes)
    {
        try
        {
            // Entries with an empty or whitespace OrderId are discarded, and a null sequence is
            // treated as empty.
            var nuevos = pendientes?.Where(p => !string.IsNullOrWhiteSpace(p.OrderId)).ToList();
            if (nuevos is null || nuevos.Count == 0) return;
            lock (_candado)
            {
                var todos = LeerInterno();
                foreach (var p in nuevos)
                    if (!todos.Any(x => string.Equals(x.OrderId, p.OrderId, StringComparison.OrdinalIgnoreCase)))
                        todos.Add(p);
                GuardarInterno(todos);
            }
            // The log lists every valid request, including ids that were already on file and were
            // not added again.
            foreach (var p in nuevos)
                AppLogger.Warn($"[ReversosPendientes] anotado reverso PENDIENTE orden={p.OrderId} monto={p.Monto:0.00} "
                    + $"ruta={(p.EsNetPay ? "NetPay" : "terminal")} contexto={p.Contexto}");
        }
        catch (Exception ex) { AppLogger.Error("[ReversosPendientes] no se pudo anotar el pendiente", ex); }
    }

    /// <summary>Marca resuelto (sale de la cola) un reverso. Silencioso: que no esté en la cola
    /// o que el archivo no exista no es error.</summary>
    public static void MarcarResuelto(string orderId)
    {
        if (string.IsNullOrWhiteSpace(orderId)) return;
        try
        {
            lock (_candado)
            {
                var todos = LeerInterno();
                int antes = todos.Count;
                todos.RemoveAll(p => string.Equals(p.OrderId, orderId, StringComparison.OrdinalIgnoreCase));
                // The file is rewritten only if something was removed, so a missing id neither
                // creates nor touches the file.
                if (todos.Count != antes) GuardarInterno(todos);
            }
        }
        catch (Exception ex) { AppLogger.Error("[ReversosPendientes] no se pudo marcar resuelto " + orderId, ex); }
    }

    /// <summary>Pendientes actuales, leídos del archivo.</summary>
    public static IReadOnlyList<Pendiente> Listar()
    {
        try
        {
            lock (_candado)
            {
                return LeerInterno();
            }
        }
        catch { return Array.Empty<Pendiente>(); }
    }

    private static List<Pendiente> LeerInterno()
    {
        if (!File.Exists(Ruta)) return new List<Pendiente>();
        try
        {
            // A file that is empty, corrupt or holds the literal null results in an empty list,
            // and the next save overwrites it, losing what it held.
            return JsonSerializer.Deserialize<List<Pendiente>>(File.ReadAllText(Ruta)) ?? new List<Pendiente>();
        }
        catch
        {
            AppLogger.Warn("[ReversosPendientes] archivo ilegible; se empieza uno nuevo");
            return new List<Pendiente>();
        }
    }

    private static void GuardarInterno(List<Pendiente> todos)
    {
        // The folder is created on first save, and GetDirectoryName is not null because the path
        // always includes a folder.
        Directory.CreateDirectory(Path.GetDirectoryName(Ruta)!);
        File.WriteAllText(Ruta, JsonSerializer.Serialize(todos, new JsonSerializerOptions { WriteIndented = true }));
    }
}
