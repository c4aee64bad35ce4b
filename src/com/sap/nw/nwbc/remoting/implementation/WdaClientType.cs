namespace com.sap.nw.nwbc.remoting.implementation
{
    /// <summary>
    /// Client type of a WDA target, as given by ";client_type=" in a 'sap-nwbc:' URL.
    /// </summary>
    public enum WdaClientType
    {
        Auto,
        Html
    }
}
