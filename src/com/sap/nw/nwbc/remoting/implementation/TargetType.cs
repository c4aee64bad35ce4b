namespace com.sap.nw.nwbc.remoting.implementation
{
    /// <summary>
    /// Target type of the path after the canvas of a 'sap-nwbc:' URL.
    /// </summary>
    public enum TargetType
    {
        WDA,
        Transaction,
        URL,
        RoleEntry,
        OBN,
        ApplicationAlias
    }
}
