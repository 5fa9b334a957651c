// Example host for the IxtaVik library: it does the program's part and nothing else.
// Usage: IxtaVik.Example <install folder> <shared folder> <language id> [--localize] [string id ...]
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IxtaVik;

namespace IxtaVik.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: IxtaVik.Example <install folder> <shared folder> <language id> [--localize] [string id ...]");
                return 2;
            }
            // The library logs through Trace; the host decides where that goes.
            Trace.Listeners.Add(new ConsoleTraceListener(true));
            // The settings must be in place before LocLanguage is first touched.
            TzTypesSettings.LocalizationPath = Path.GetFullPath(args[0]);
            TzTypesSettings.CommonLocalizationPath = Path.GetFullPath(args[1]);
            TzTypesSettings.ProductLanguageFID = int.Parse(args[2]);
            string[] ids = args.Skip(3).Where(a => a != "--localize").ToArray();
            if (args.Contains("--localize"))
            {
                LocLanguage.Localize(true);
            }

            ObbenixLocalizer localizer = new ObbenixLocalizer();
            foreach (var id in ids)
            {
                LocalizationString s = localizer.LocalizeWithTooltip(id, null);
                Console.WriteLine(id + ": " + s.text + " | " + s.tooltip);
            }
            TzLocalization.Refreshed += (sender, e) =>
            {
                Console.WriteLine("refreshed: " + string.Join(", ", ids.Select(id => id + ": " + localizer.Localize(id))));
            };

            // The delayed save and the file watching run while the program waits.
            Console.WriteLine("Press Enter to quit.");
            Console.ReadLine();
            return 0;
        }
    }
}
