// Stand-in for the host program's entities that the plug-in reads and writes; not the host's own code.
namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    /// <summary>
    /// Only these columns exist in this stub's table, while the host's Store has more, such as its
    /// host names.
    /// </summary>
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public bool Published { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    public class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public DateTime? LastStartUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public string Email { get; set; }
        public bool Deleted { get; set; }
    }

    public class CustomerRole : BaseEntity
    {
        public string Name { get; set; }
        public string SystemName { get; set; }
    }

    public class CustomerCustomerRoleMapping : BaseEntity
    {
        public int CustomerId { get; set; }
        public int CustomerRoleId { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public static string RegisteredRoleName => "Registered";
        public static string FirstNameAttribute => "FirstName";
        public static string LastNameAttribute => "LastName";
        public static string CompanyAttribute => "Company";
        public static string StreetAddressAttribute => "StreetAddress";
        public static string StreetAddress2Attribute => "StreetAddress2";
        public static string CityAttribute => "City";
        public static string ZipPostalCodeAttribute => "ZipPostalCode";
        public static string CountryIdAttribute => "CountryId";
        public static string StateProvinceIdAttribute => "StateProvinceId";
        public static string LanguageIdAttribute => "LanguageId";
    }
}

namespace Nop.Core.Domain.Common
{
    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Messages
{
    public class NewsLetterSubscription : BaseEntity
    {
        public string Email { get; set; }
        public bool Active { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Catalog
{
    /// <summary>
    /// The host's Product has many more properties, but here its table has just these columns.
    /// </summary>
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public decimal Price { get; set; }
        public bool Deleted { get; set; }
    }

    public class ProductAttributeCombination : BaseEntity
    {
        public int ProductId { get; set; }
        public string Sku { get; set; }
        public decimal? OverriddenPrice { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    public enum ShoppingCartType
    {
        ShoppingCart = 1,
        Wishlist = 2
    }

    public class Order : BaseEntity
    {
        public int CustomerId { get; set; }
        public int StoreId { get; set; }
        public decimal OrderTotal { get; set; }
        public bool Deleted { get; set; }
    }

    public class OrderItem : BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPriceInclTax { get; set; }
    }

    /// <summary>
    /// The host's item also exposes ShoppingCartType, an enum read from and written to
    /// ShoppingCartTypeId, while here only the number is kept.
    /// </summary>
    public class ShoppingCartItem : BaseEntity
    {
        public int CustomerId { get; set; }
        public int StoreId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public int ShoppingCartTypeId { get; set; }
    }
}
