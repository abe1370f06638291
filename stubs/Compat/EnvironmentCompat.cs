// Compat: stand-in for the .NET Core Environment.TickCount64, which net48 lacks.
using System.Diagnostics;

namespace System;

/// <summary>Miembros de <see cref="Environment"/> de .NET Core.</summary>
public static class EnvironmentCompat
{
    extension(Environment)
    {
        /// <summary>Milisegundos desde el arranque del equipo; no se reinicia a los 49 días ni cambia con el reloj.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }
}
