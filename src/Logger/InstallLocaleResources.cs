using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Nop.Core.Domain.Localization;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.MailChimp.Logger
{
    public class InstallLocaleResources
    {
        #region Nested classes

        private class LocaleValue
        {
            public string Culture { get; set; }
            public string Text { get; set; }
        }

        #endregion

        #region Methods

        private static async Task ExecuteInstallAsync(bool isUpdateIfFound)
        {
            string folderPath = $@"{PluginLog.Folder}/Localisation";
            var languageService = EngineContext.Current.Resolve<ILanguageService>();
            var repository = EngineContext.Current.Resolve<IRepository<LocaleStringResource>>();
            var nopFileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            var languages = await languageService.GetAllLanguagesAsync(true);
            if (!languages.Any())
                return;

            var resource = new Dictionary<string, List<LocaleValue>>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in nopFileProvider.EnumerateFiles(nopFileProvider.MapPath(folderPath), "resources.*.xml", searchSubDirectories: true))
            {
                var fileName = Path.GetFileName(file);
                if (!fileName.StartsWith("resources.", StringComparison.InvariantCultureIgnoreCase)
                    || fileName.Length < 10 + 5 + 4)
                    continue;

                var culture = fileName.Substring(10, 5);
                var key = "";

                using var xmlDoc = new XmlTextReader(file);
                while (xmlDoc.Read())
                {
                    switch (xmlDoc.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (xmlDoc.Name != "LocaleResource")
                                continue;
                            var keyAttribute = xmlDoc.GetAttribute("Name");
                            if (string.IsNullOrWhiteSpace(keyAttribute))
                                continue;
                            key = keyAttribute.Trim();
                            break;
                        case XmlNodeType.Text:
                        case XmlNodeType.CDATA:
                            if (!string.IsNullOrWhiteSpace(xmlDoc.Value) && !string.IsNullOrWhiteSpace(key))
                            {
                                var text = new LocaleValue { Culture = culture, Text = xmlDoc.Value.Trim() };
                                if (resource.TryGetValue(key, out var values))
                                {
                                    values.Add(text);
                                }
                                else
                                {
                                    resource[key] = new List<LocaleValue> { text };
                                }
                            }
                            key = "";
                            break;
                        case XmlNodeType.EndElement:
                            key = "";
                            break;
                    }
                }
            }

            if (resource.Count == 0)
                return;

            List<string> resourceNames = resource.Keys.ToList();
            var resources = repository.Table
                .Where(r => resourceNames.Contains(r.ResourceName))
                .ToList()
                .ToLookup(r => (r.ResourceName.ToLowerInvariant(), r.LanguageId));

            var insertList = new List<LocaleStringResource>();
            var updateList = new List<LocaleStringResource>();
            foreach (var (key, values) in resource)
            {
                foreach (var lang in languages)
                {
                    var value = values.FirstOrDefault(l => l.Culture.Equals(lang.LanguageCulture, StringComparison.InvariantCultureIgnoreCase))?.Text;
                    value ??= values.FirstOrDefault()?.Text;
                    if (string.IsNullOrWhiteSpace(value))
                        continue;

                    var entity = resources[(key.ToLowerInvariant(), lang.Id)].FirstOrDefault();
                    if (entity == null)
                    {
                        insertList.Add(new LocaleStringResource
                        {
                            LanguageId = lang.Id,
                            ResourceName = key,
                            ResourceValue = value
                        });
                    }
                    else if (isUpdateIfFound)
                    {
                        entity.ResourceValue = value;
                        updateList.Add(entity);
                    }
                }
            }

            if (insertList.Any())
            {
                await repository.InsertAsync(insertList, true);
            }
            if (updateList.Any())
            {
                await repository.UpdateAsync(updateList, true);
            }
        }


        public static async Task InstallAsync()
        {
            await ExecuteInstallAsync(true);
        }

        public static async Task UpdateAsync()
        {
            await ExecuteInstallAsync(false);
        }

        public static async Task UnInstallAsync(string languageResourceMask)
        {
            if (string.IsNullOrWhiteSpace(languageResourceMask))
            {
                return;
            }

            var repository = EngineContext.Current.Resolve<IRepository<LocaleStringResource>>();
            List<LocaleStringResource> resources = repository.Table
                .Where(r => r.ResourceName.Contains(languageResourceMask))
                .ToList();

            foreach (var resource in resources)
            {
                await repository.DeleteAsync(resource, true);
            }
        }
        #endregion
    }
}
