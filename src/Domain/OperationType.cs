namespace MelveVo.Plugin.Misc.MailChimp.Domain
{
    /// <summary>
    /// Represents a type of the synchronization operation
    /// </summary>
    public enum OperationType
    {
        Create = 1,
        Update = 2,
        Delete = 3,
        Read = 4
    }
}
