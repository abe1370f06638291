// Compat: stand-in for the .NET 6+ System.DateOnly, which net48 lacks. Only the members the project calls.
using System.Globalization;

namespace System;

/// <summary>Una fecha sin hora (día, mes y año), como el <c>DateOnly</c> de .NET 6.</summary>
public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>, IComparable, IFormattable
{
    private readonly int _dayNumber;

    private DateOnly(int dayNumber) => _dayNumber = dayNumber;

    public DateOnly(int year, int month, int day) => _dayNumber = DayNumberOf(new DateTime(year, month, day));

    private static int DayNumberOf(DateTime dt) => (int)(dt.Ticks / TimeSpan.TicksPerDay);

    private DateTime Fecha => new DateTime(_dayNumber * TimeSpan.TicksPerDay);

    /// <summary>Días transcurridos desde el 1/1/0001.</summary>
    public int DayNumber => _dayNumber;
    public int Year => Fecha.Year;
    public int Month => Fecha.Month;
    public int Day => Fecha.Day;
    public DayOfWeek DayOfWeek => (DayOfWeek)((_dayNumber + 1) % 7);

    public static DateOnly FromDateTime(DateTime dateTime) => new(DayNumberOf(dateTime));

    public DateTime ToDateTime(TimeOnly time) => new(Fecha.Ticks + time.Ticks);

    /// <summary>
    /// Unlike .NET, which throws ArgumentOutOfRangeException for a result outside years 1 to 9999,
    /// this stub checks only int overflow; such a day fails later, when Fecha builds its DateTime.
    /// </summary>
    public DateOnly AddDays(int value) => new(checked(_dayNumber + value));

    public static bool TryParse(string? s, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
    {
        result = default;
        // Text with an explicit midnight time parses here, while .NET's DateOnly.TryParse fails on
        // any time part.
        if (!DateTime.TryParse(s, provider, style, out var dt) || dt.TimeOfDay != TimeSpan.Zero) return false;
        result = FromDateTime(dt);
        return true;
    }

    public int CompareTo(DateOnly value) => _dayNumber.CompareTo(value._dayNumber);
    public int CompareTo(object? value) => value is null ? 1
        : value is DateOnly d ? CompareTo(d) : throw new ArgumentException("Se esperaba DateOnly.", nameof(value));
    public bool Equals(DateOnly value) => _dayNumber == value._dayNumber;
    public override bool Equals(object? value) => value is DateOnly d && Equals(d);
    public override int GetHashCode() => _dayNumber;

    public static bool operator ==(DateOnly left, DateOnly right) => left._dayNumber == right._dayNumber;
    public static bool operator !=(DateOnly left, DateOnly right) => left._dayNumber != right._dayNumber;
    public static bool operator <(DateOnly left, DateOnly right) => left._dayNumber < right._dayNumber;
    public static bool operator <=(DateOnly left, DateOnly right) => left._dayNumber <= right._dayNumber;
    public static bool operator >(DateOnly left, DateOnly right) => left._dayNumber > right._dayNumber;
    public static bool operator >=(DateOnly left, DateOnly right) => left._dayNumber >= right._dayNumber;

    /// <summary>Sin formato, la fecha corta de la cultura ("d"), como en .NET 6.</summary>
    public override string ToString() => ToString("d", null);
    public string ToString(string? format) => ToString(format, null);
    public string ToString(string? format, IFormatProvider? provider) =>
        Fecha.ToString(string.IsNullOrEmpty(format) ? "d" : format, provider);
}
