using Nop.Core.Domain.Customers;
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.MailChimp.Domain
{
    public class CustomerProfile
    {
        private readonly Dictionary<int, int> _languageIds = new();

        public static readonly CustomerProfile Empty = new();

        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Company { get; set; }
        public string StreetAddress { get; set; }
        public string StreetAddress2 { get; set; }
        public string City { get; set; }
        public string ZipPostalCode { get; set; }
        public int CountryId { get; set; }
        public int StateProvinceId { get; set; }

        public Dictionary<int, int> LanguageIds => _languageIds;

        public int GetLanguageId(int storeId)
        {
            if (LanguageIds.TryGetValue(storeId, out var languageId) && languageId > 0)
            {
                return languageId;
            }

            if (LanguageIds.TryGetValue(0, out languageId) && languageId > 0)
            {
                return languageId;
            }

            return 0;
        }

        public void Apply(string key, string value, int storeId)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            if (key.Equals(NopCustomerDefaults.FirstNameAttribute, System.StringComparison.OrdinalIgnoreCase))
            {
                FirstName = value;
                return;
            }

            if (key.Equals(NopCustomerDefaults.LastNameAttribute, System.StringComparison.OrdinalIgnoreCase))
            {
                LastName = value;
                return;
            }

            if (key.Equals(NopCustomerDefaults.CompanyAttribute, System.StringComparison.OrdinalIgnoreCase))
            {
                Company = value;
                return;
            }

            if (key.Equals(NopCustomerDefaults.StreetAddressAttribute, System.StringComparison.OrdinalIgnoreCase))
            {
                StreetAddress = value;
                return;
            }

            if (key.Equals(NopCustomerDefaults.StreetAddress2Attribute, System.StringComparison.OrdinalIgnoreCase))
            {
                StreetAddress2 = value;
                return;
            }

            if (key.Equals(NopCustomerDefaults.CityAttribute, System.StringComparison.OrdinalIgnoreCase))
            {
                City = value;
                return;
            }

            if (key.Equals(NopCustomerDefaults.ZipPostalCodeAttribute, System.StringComparison.OrdinalIgnoreCase))
            {
                ZipPostalCode = value;
                return;
            }

            if (key.Equals(NopCustomerDefaults.CountryIdAttribute, System.StringComparison.OrdinalIgnoreCase)
                && int.TryParse(value, out var countryId))
            {
                CountryId = countryId;
                return;
            }

            if (key.Equals(NopCustomerDefaults.StateProvinceIdAttribute, System.StringComparison.OrdinalIgnoreCase)
                && int.TryParse(value, out var stateProvinceId))
            {
                StateProvinceId = stateProvinceId;
                return;
            }

            if (key.Equals(NopCustomerDefaults.LanguageIdAttribute, System.StringComparison.OrdinalIgnoreCase)
                && int.TryParse(value, out var languageId))
            {
                LanguageIds[storeId] = languageId;
            }
        }
    }
}
