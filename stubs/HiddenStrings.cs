// Stand-in for the program's hidden-string tables (StringTable, StringDecoder, FatturaPA.Core.Localization and the
// Cfg alias FatturaPA.App.CommandLine.AppConfiguration). The real tables hide the program's own texts
// and are not part of the source; this stand-in decodes nothing. Every numeric id gives the same
// placeholder "s" + id in every helper, so keys, comparisons and XML names stay consistent; a hidden
// Base64 argument gives "s" + a stable hash of its characters (a valid XML and file name), and a
// Localization key comes back as given.
namespace FatturaPA.App
{
    public static class StringTable
    {
        public static string aph(int id) => "s" + id;
        public static string Get(int id) => aph(id);
        public static string Get(string hidden) => "s" + (uint)hidden.Aggregate(17, (hash, c) => unchecked(hash * 31 + c));
    }

    public static class StringDecoder
    {
        public static string aph(int id) => StringTable.aph(id);
        public static string Get(int id) => StringTable.aph(id);
        public static string Decode(int id) => StringTable.aph(id);
        public static string Format(int id) => StringTable.aph(id);
    }

}

namespace FatturaPA.Core
{
    public static class Localization
    {
        public static string Text(string key) => key;
    }
}

namespace FatturaPA.App.CommandLine
{
    public static class AppConfiguration
    {
        public const string SS_s622128113 = "s622128113";
        public const string SS_s647037158 = "s647037158";
        public static string __N(int id) => StringTable.aph(id);
        public static string __S(int id) => StringTable.aph(id);
    }
}
