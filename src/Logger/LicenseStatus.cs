namespace MelveVo.Plugin.Misc.MailChimp.Logger
{
    /// <summary>
    /// Represents a state of the plugin licence
    /// </summary>
    public enum LicenseStatus
    {
        Trial,
        TrialExpired,
        Licensed,
        Expired
    }
}
