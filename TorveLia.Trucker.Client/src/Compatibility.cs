// .NET Framework 4.8 lacks the record init marker and string.Contains with a comparison; these
// two supply them for this project.
namespace System.Runtime.CompilerServices { internal static class IsExternalInit; }

namespace TorveLia.Trucker.Client
{
    internal static class StringCompatibility
    {
        public static bool Contains(this string text, string value, StringComparison comparison) =>
            text.IndexOf(value, comparison) >= 0;
    }
}
