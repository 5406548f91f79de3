public partial class Clone
{
    /// <summary>
    /// Removes one order's rows from the detail tables and the master table, then its custom data
    /// for the submodule given by SubMod.
    /// </summary>
    private static void cleanClone(string orderuid, string mTable, string tTable, string sTable, string dTable, string taxTable, string master, int SubMod)
    {
        dbRoutines.execQuery("delete from " + mTable + " where orderuid = @p1", orderuid);
        dbRoutines.execQuery("delete from " + tTable + " where orderuid = @p1", orderuid);
        dbRoutines.execQuery("delete from " + sTable + "  where orderuid = @p1", orderuid);
        dbRoutines.execQuery("delete from " + dTable + "  where orderuid = @p1", orderuid);
        // An empty taxTable skips the tax delete.
        if (taxTable != "") dbRoutines.execQuery("delete from " + taxTable + " where orderuid = @p1", orderuid);
        // The master row is matched on uid, not orderuid, and is deleted after its child rows.
        dbRoutines.execQuery("delete from " + master + " where uid = @p1", orderuid);
        dbglobals.DeleteCustoms((globals.tSubModule)SubMod, orderuid);
    }
}
