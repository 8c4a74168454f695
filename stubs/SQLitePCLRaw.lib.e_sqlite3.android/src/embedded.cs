// Stand-in for SQLitePCLRaw 1.x's SQLitePCL.lib.embedded (the Android package's loader of the bundled
// e_sqlite3 library). Off Android the served SQLitePCLRaw 3.x provider loads e_sqlite3 (from
// SourceGear.sqlite3) on first use, so there is nothing left for Init to load.
namespace SQLitePCL.lib
{
    public static class embedded
    {
        public static void Init()
        {
        }
    }
}
