// Stand-in for the product's hidden string table, which is not in this project: it hands back the id itself as the text.
using System.Globalization;

namespace App.DynamicCompilation
{
    internal static class ResourceStrings
    {
        public static string GetString(int id) => id.ToString(CultureInfo.InvariantCulture);
    }
}
