namespace MelveVo.Plugin.Misc.MailChimp.Domain
{
    /// <summary>
    /// Represents a type of the synchronized entity
    /// </summary>
    public enum EntityType
    {
        Subscription = 1,
        Store = 2,
        Customer = 3,
        Product = 4,
        Order = 5,
        Cart = 6,
        Batch = 7
    }
}
