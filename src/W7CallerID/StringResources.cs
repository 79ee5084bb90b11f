// Stand-in for the string table that Settings.cs reads its hidden strings from. The hidden strings
// are not decoded and none is written out here: each offset comes back as its own decimal text.
namespace StringResources
{
    public static class StringTable
    {
        public static string GetString(int offset)
        {
            return offset.ToString();
        }
    }
}
