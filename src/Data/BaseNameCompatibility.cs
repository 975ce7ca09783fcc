using System;
using System.Collections.Generic;
using Nop.Data.Mapping;
using MelveVo.Plugin.Misc.MailChimp.Domain;

namespace MelveVo.Plugin.Misc.MailChimp.Data;

/// <summary>
/// Name compatibility mapping for the MailChimp plugin
/// </summary>
public class BaseNameCompatibility : INameCompatibility
{
    #region Properties

    public Dictionary<Type, string> TableNames => new()
    {
        [typeof(MailChimpSynchronizationRecord)] = "ZENDATRA_MailChimpSynchronizationRecord"
    };

    public Dictionary<(Type, string), string> ColumnName => new();

    #endregion
}
