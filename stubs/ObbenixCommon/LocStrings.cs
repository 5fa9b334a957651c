// Stand-in for the maker's common library ("OBBENIX Common.dll"), which cannot be had. Like the
// real one, it holds strings of its own and hands each to the localizer that localizing mode
// passes in, keeping what comes back.
using System;

namespace Obbenix.Core.Common.Localization
{
    public static class LocStrings
    {
        public static string Yes = "Yes";
        public static string No = "No";

        public static void Localize(Func<string, string, string> localize)
        {
            Yes = localize(nameof(Yes), Yes);
            No = localize(nameof(No), No);
        }
    }
}
