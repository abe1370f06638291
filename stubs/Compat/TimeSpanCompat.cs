// Compat: stands in for the .NET Core TimeSpan * double operator, which net48 lacks.
namespace System;

/// <summary>Multiplicación de un <see cref="TimeSpan"/> por un número, como en .NET Core.</summary>
public static class TimeSpanCompat
{
    extension(TimeSpan)
    {
        /// <summary>El intervalo multiplicado, redondeado al tick más cercano.</summary>
        public static TimeSpan operator *(TimeSpan timeSpan, double factor) =>
            TimeSpan.FromTicks(checked((long)Math.Round(timeSpan.Ticks * factor)));
    }
}
