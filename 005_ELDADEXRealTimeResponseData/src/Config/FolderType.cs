namespace ELDADEXRealTimeResponseData.Config
{
    /// <summary>
    /// Where a rule's target folder lies: a well-known folder, a subfolder of one, or a path below
    /// the mailbox root.
    /// </summary>
    public enum FolderType
    {
        None = 0,
        WellKnownFolder = 1,
        SubFolder = 2,
        RootFolder = 3,
    }
}
