using System;
using System.Collections.Generic;

namespace IxriZo.Security;

/// <summary>
/// V822: bloqueo de la pantalla de login por intentos fallidos.
/// Contador en memoria por usuario; se limpia al reiniciar. El bloqueo expira solo: no hace
/// falta desbloqueo manual.
/// </summary>
internal static class BloqueoIntentosLogin
{
    internal const int MaxIntentos = 5;
    internal const int MinutosBloqueo = 15;

    private static readonly object _sync = new();
    /// <summary>
    /// User names are compared ignoring case, so "Ana" and "ANA" share a single counter.
    /// </summary>
    private static readonly Dictionary<string, (int Fallos, DateTime? HastaUtc)> _intentos =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reloj sustituible, para probar el ciclo del bloqueo.</summary>
    internal static Func<DateTime> RelojUtc = () => DateTime.UtcNow;

    /// <summary>Si la cuenta está bloqueada devuelve los minutos que faltan (mínimo 1).</summary>
    internal static bool EstaBloqueado(string usuario, out int minutosRestantes)
    {
        minutosRestantes = 0;
        if (string.IsNullOrWhiteSpace(usuario)) return false;

        lock (_sync)
        {
            // An entry with failures but no end time is not locked yet.
            if (!_intentos.TryGetValue(usuario.Trim(), out var e) || e.HastaUtc is null)
                return false;

            DateTime ahora = RelojUtc();
            // Once the time has passed the account unlocks, but its counter stays at the limit, so
            // the next failure locks it again straight away until Limpiar is called.
            if (ahora >= e.HastaUtc.Value) return false;

            // Rounded up with a floor of 1, e.g. 30 seconds left is shown as 1 minute.
            minutosRestantes = Math.Max(1, (int)Math.Ceiling((e.HastaUtc.Value - ahora).TotalMinutes));
            return true;
        }
    }

    /// <summary>
    /// Cuenta un fallo. Devuelve (fallos acumulados, ¿quedó bloqueada?, intentos restantes).
    /// </summary>
    internal static (int Fallos, bool Bloqueado, int Restantes) RegistrarFallo(string usuario)
    {
        // A null name is counted under the empty key, unlike EstaBloqueado and Limpiar, which
        // ignore blank names.
        string clave = (usuario ?? string.Empty).Trim();
        lock (_sync)
        {
            _intentos.TryGetValue(clave, out var e);
            int fallos = e.Fallos + 1;
            bool bloqueado = fallos >= MaxIntentos;
            // Each failure at or past the limit starts a fresh 15-minute period from now.
            _intentos[clave] = (fallos,
                bloqueado ? RelojUtc().AddMinutes(MinutosBloqueo) : (DateTime?)null);
            return (fallos, bloqueado, Math.Max(0, MaxIntentos - fallos));
        }
    }

    /// <summary>Entró bien: se olvidan los fallos de ese usuario.</summary>
    internal static void Limpiar(string usuario)
    {
        if (string.IsNullOrWhiteSpace(usuario)) return;
        lock (_sync)
        {
            _intentos.Remove(usuario.Trim());
        }
    }
}
