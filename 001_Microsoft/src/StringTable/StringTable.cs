// Stand-in for the project's string table, which is not part of this repository. It decodes
// nothing and holds no text: each id maps to a stable token ("s" + id) that is a valid XML name,
// file name and identifier, so that a writer and a reader of the same id agree.
namespace StringTable
{
    public static class StringTable
    {
        public static string Lookup(int id)
        {
            return "s" + id;
        }
    }
}
