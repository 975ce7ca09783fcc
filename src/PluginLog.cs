using System;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.MailChimp
{
    public static class PluginLog
    {
        /// <summary>
        /// Версия плагина
        /// </summary>
        public const int ReleaseVersion = 101;

        /// <summary>
        /// системное имя плагина
        /// </summary>
        public static string SystemName => @"MelveVo.MailChimp";

        /// <summary>
        /// системное имя плагина без точки
        /// </summary>
        public static string SystemName2 => @"MelveVoMailChimp";

        /// <summary>
        /// системное имя плагина без точки и без тире
        /// </summary>
        public static string SystemName2All => @"MelveVoMailChimp";

        /// <summary>
        /// системное имя плагина
        /// </summary>
        public static string SystemName3 => @"MelveVoMailChimpController";

        /// <summary>
        /// Имя папки в плагине
        /// </summary>
        public static string Folder => @"MelveVoMailChimp";

        /// <summary>
        /// дата релиза версии NopCommerce для этого плагина
        /// </summary>
        public static DateTime NopCommerceReleaseDate { get => new DateTime(2022, 1, 5); }
    }
}
