using System.Globalization;
using System.Net;
using TimeZoneConverter;

// The few .NET 6–8 members that the Polyfill package does not bring to net48, each reduced to
// what the Publisher calls.

namespace System
{
    /// <summary>A calendar date without a time of day.</summary>
    internal readonly struct DateOnly : IEquatable<DateOnly>
    {
        private readonly DateTime value;

        private DateOnly(DateTime value) => this.value = value.Date;

        public int Year => value.Year;

        public int Month => value.Month;

        public DateOnly AddYears(int years) => new(value.AddYears(years));

        public static bool TryParseExact(string? text, string format, out DateOnly result)
            => TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out result);

        public static bool TryParseExact(string? text, string format, IFormatProvider? provider,
            DateTimeStyles style, out DateOnly result)
        {
            var parsed = DateTime.TryParseExact(text, format, provider, style, out var date);
            result = new(date);
            return parsed;
        }

        public static DateOnly ParseExact(string text, string format, IFormatProvider? provider)
            => new(DateTime.ParseExact(text, format, provider));

        public string ToString(string format, IFormatProvider? provider) => value.ToString(format, provider);

        public bool Equals(DateOnly other) => value == other.value;

        public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);

        public override int GetHashCode() => value.GetHashCode();

        public static bool operator ==(DateOnly left, DateOnly right) => left.Equals(right);

        public static bool operator !=(DateOnly left, DateOnly right) => !left.Equals(right);

        public static bool operator >(DateOnly left, DateOnly right) => left.value > right.value;

        public static bool operator <(DateOnly left, DateOnly right) => left.value < right.value;
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>The compiler calls GetSubArray for an array range such as body[..split].</summary>
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}

namespace PelneNo.Publisher
{
    /// <summary>What .NET 6 generates for a Windows Forms program, written for net48.</summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    /// <summary>An HttpRequestException that keeps the answer's status code, as .NET 5 and later do.</summary>
    internal sealed class HttpStatusRequestException(string message, Exception? inner, HttpStatusCode statusCode)
        : HttpRequestException(message, inner)
    {
        public HttpStatusCode StatusCode { get; } = statusCode;
    }

    internal static class CompatibilityExtensions
    {
        extension(HttpRequestException exception)
        {
            /// <summary>Null for a failure that got no answer: network, DNS or a refused connection.</summary>
            public HttpStatusCode? StatusCode => (exception as HttpStatusRequestException)?.StatusCode;
        }

        extension(TimeZoneInfo)
        {
            public static bool TryConvertWindowsIdToIanaId(string windowsId, out string ianaId)
                => TZConvert.TryWindowsToIana(windowsId, out ianaId);
        }
    }
}
