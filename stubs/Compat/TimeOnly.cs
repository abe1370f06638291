// Compat: stand-in for the .NET 6+ System.TimeOnly, which net48 lacks. Only the members the project calls.
namespace System;

/// <summary>Una hora del día sin fecha, como el <c>TimeOnly</c> de .NET 6.</summary>
public readonly struct TimeOnly : IComparable<TimeOnly>, IEquatable<TimeOnly>, IComparable, IFormattable
{
    private readonly long _ticks;

    public TimeOnly(long ticks)
    {
        if ((ulong)ticks >= TimeSpan.TicksPerDay) throw new ArgumentOutOfRangeException(nameof(ticks));
        _ticks = ticks;
    }

    public TimeOnly(int hour, int minute) : this(hour, minute, 0) { }
    /// <summary>
    /// Out-of-range parts roll over here through TimeSpan, so (0, 90, 0) gives 01:30, while .NET's
    /// TimeOnly throws ArgumentOutOfRangeException for any hour, minute or second outside its
    /// range.
    /// </summary>
    public TimeOnly(int hour, int minute, int second) : this(new TimeSpan(hour, minute, second).Ticks) { }

    public static TimeOnly MinValue => new(0);

    public long Ticks => _ticks;
    public int Hour => (int)(_ticks / TimeSpan.TicksPerHour);
    public int Minute => (int)(_ticks / TimeSpan.TicksPerMinute % 60);

    public int CompareTo(TimeOnly value) => _ticks.CompareTo(value._ticks);
    public int CompareTo(object? value) => value is null ? 1
        : value is TimeOnly t ? CompareTo(t) : throw new ArgumentException("Se esperaba TimeOnly.", nameof(value));
    public bool Equals(TimeOnly value) => _ticks == value._ticks;
    public override bool Equals(object? value) => value is TimeOnly t && Equals(t);
    public override int GetHashCode() => _ticks.GetHashCode();

    public static bool operator ==(TimeOnly left, TimeOnly right) => left._ticks == right._ticks;
    public static bool operator !=(TimeOnly left, TimeOnly right) => left._ticks != right._ticks;
    public static bool operator <(TimeOnly left, TimeOnly right) => left._ticks < right._ticks;
    public static bool operator <=(TimeOnly left, TimeOnly right) => left._ticks <= right._ticks;
    public static bool operator >(TimeOnly left, TimeOnly right) => left._ticks > right._ticks;
    public static bool operator >=(TimeOnly left, TimeOnly right) => left._ticks >= right._ticks;

    /// <summary>Sin formato, la hora corta de la cultura ("t"), como en .NET 6.</summary>
    public override string ToString() => ToString("t", null);
    public string ToString(string? format) => ToString(format, null);
    public string ToString(string? format, IFormatProvider? provider) =>
        new DateTime(_ticks).ToString(string.IsNullOrEmpty(format) ? "t" : format, provider);
}
