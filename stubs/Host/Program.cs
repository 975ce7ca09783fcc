// Stand-in for the web shop host program: it loads the real plug-in over SQLite, installs or updates it, runs its
// scheduled tasks and routes, and offers the host's own small endpoints. Sign-in is a stand-in: the admin is always allowed.
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Runner;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using MelveVo.Plugin.Misc.MailChimp;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Routing;

await HostProgram.Build(args).RunAsync();

public static class HostProgram
{
    public static Assembly Plugin { get; } = typeof(MailChimpPlugin).Assembly;

    private static IEnumerable<T> Create<T>() =>
        Plugin.GetTypes().Where(type => type.IsClass && !type.IsAbstract && type.IsAssignableTo(typeof(T))).Select(type => (T)Activator.CreateInstance(type));

    private static object LoadSettings(IServiceProvider services, Type type)
    {
        var task = (Task)typeof(ISettingService).GetMethod(nameof(ISettingService.LoadSettingAsync)).MakeGenericMethod(type)
            .Invoke(services.GetRequiredService<ISettingService>(), [0]);
        task.GetAwaiter().GetResult();
        return task.GetType().GetProperty("Result").GetValue(task);
    }

    public static void CreateTable<T>(DataConnection dataConnection) where T : BaseEntity =>
        dataConnection.CreateTable<T>(tableOptions: TableOptions.CreateIfNotExists);

    private static IMigrationRunner Migrator(string connectionString) => new ServiceCollection()
        .AddFluentMigratorCore().ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(connectionString))
        .BuildServiceProvider().GetRequiredService<IMigrationRunner>();

    private static IPlugin CreatePlugin(IServiceProvider services) =>
        (IPlugin)ActivatorUtilities.CreateInstance(services, Plugin.GetTypes().First(type => type.IsAssignableTo(typeof(IPlugin))));

    /// <summary>
    /// Only LastStartUtc is written here, and an exception from the task reaches the caller;
    /// nopCommerce's own task runner also records LastEndUtc and LastSuccessUtc and logs a failure,
    /// disabling the task when StopOnError is set.
    /// </summary>
    public static async Task RunTaskAsync(IServiceProvider services, ScheduleTask task)
    {
        EngineContext.Current.Scope = services;
        task.LastStartUtc = DateTime.UtcNow;
        await services.GetRequiredService<IScheduleTaskService>().UpdateTaskAsync(task);
        await ((IScheduleTask)ActivatorUtilities.CreateInstance(services, Plugin.GetType(task.Type, true))).ExecuteAsync();
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ApplicationName = typeof(HostProgram).Assembly.GetName().Name });
        var configuration = builder.Configuration;
        var dataFolder = Directory.CreateDirectory(configuration["DataFolder"] ?? "App_Data").FullName;
        var connectionString = $"Data Source={Path.Combine(dataFolder, "shop.db")}";
        PluginService.InstalledPluginsFilePath = Path.Combine(dataFolder, "plugins.json");

        var services = builder.Services;
        services.AddControllersWithViews();
        services.AddHttpContextAccessor();
        services.AddScoped(_ => new DataConnection(new DataOptions().UseSQLite(connectionString, SQLiteProvider.Microsoft).UseMappingSchema(NopData.MappingSchema)));
        services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
        services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
        services.AddSingleton<INopFileProvider, NopFileProvider>();
        services.AddScoped<IWebHelper, WebHelper>();
        services.AddScoped<IStoreContext, StoreContext>();
        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<IPluginService, PluginService>();
        services.AddScoped<Nop.Services.Logging.ILogger, Nop.Services.Logging.Logger>();
        services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IPermissionService, PermissionService>();
        services.AddScoped<IStoreService, StoreService>();

        //what the plug-in brings: table names, settings, event consumers, its own services
        foreach (var (type, name) in Create<INameCompatibility>().SelectMany(names => names.TableNames))
            NopData.TableNames[type] = name;
        foreach (var type in typeof(BaseEntity).Assembly.GetTypes().Concat(Plugin.GetTypes()).Where(type => type.IsSubclassOf(typeof(BaseEntity))))
            typeof(NopData).GetMethod(nameof(NopData.Map)).MakeGenericMethod(type).Invoke(null, null);
        foreach (var type in Plugin.GetTypes().Where(type => type.IsClass && !type.IsAbstract))
        {
            if (type.IsAssignableTo(typeof(ISettings)))
                services.AddScoped(type, provider => LoadSettings(provider, type));
            foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, type);
        }
        foreach (var startup in Create<INopStartup>().OrderBy(startup => startup.Order))
            startup.ConfigureServices(services, configuration);

        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            EngineContext.Current.Scope = context.RequestServices;
            await next();
        });
        foreach (var routeProvider in Create<IRouteProvider>().OrderBy(provider => provider.Priority))
            routeProvider.RegisterRoutes(app);
        app.MapAreaControllerRoute("admin", AreaNames.Admin, "Admin/{controller}/{action=Index}");

        using (var scope = app.Services.CreateScope())
            StartAsync(scope.ServiceProvider, configuration, connectionString).GetAwaiter().GetResult();

        // Uninstalling happens at once within this request, the plug-in's method first and then
        // each migration's Down; nopCommerce instead marks the plug-in for uninstalling and
        // applies that on the next restart.
        app.MapPost("/host/uninstall", async (HttpContext context) =>
        {
            await CreatePlugin(context.RequestServices).UninstallAsync();
            foreach (var migration in Plugin.GetTypes().Where(type => type.IsSubclassOf(typeof(Migration))))
                Migrator(connectionString).Down((IMigration)Activator.CreateInstance(migration));
            var installed = PluginService.InstalledVersions;
            installed.Remove(PluginService.Descriptor.SystemName);
            PluginService.InstalledVersions = installed;
            return Results.Ok();
        });
        app.MapPost("/host/tasks/run", async (HttpContext context, string type) =>
        {
            var task = await context.RequestServices.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(type);
            if (task == null)
                return Results.NotFound();
            try
            {
                await RunTaskAsync(context.RequestServices, task);
                return Results.Ok();
            }
            catch (Exception exception)
            {
                return Results.Problem(exception.Message);
            }
        });
        app.MapGet("/host/warnings", async (HttpContext context) =>
        {
            var warningEvent = new SystemWarningCreatedEvent();
            foreach (var consumer in context.RequestServices.GetServices<IConsumer<SystemWarningCreatedEvent>>())
                await consumer.HandleEventAsync(warningEvent);
            return warningEvent.SystemWarnings;
        });
        app.MapPost("/host/seed", SeedShopAsync);

        //due schedule tasks, checked each minute
        app.Lifetime.ApplicationStarted.Register(() => Task.Run(async () =>
        {
            while (!app.Lifetime.ApplicationStopping.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromMinutes(1), app.Lifetime.ApplicationStopping).ContinueWith(_ => { });
                using var scope = app.Services.CreateScope();
                foreach (var task in await scope.ServiceProvider.GetRequiredService<IScheduleTaskService>().GetAllTasksAsync())
                {
                    try
                    {
                        if (task.Enabled && (task.LastStartUtc ?? DateTime.MinValue).AddSeconds(task.Seconds) <= DateTime.UtcNow)
                            await RunTaskAsync(scope.ServiceProvider, task);
                    }
                    catch (Exception exception)
                    {
                        app.Logger.LogWarning(exception, "Task {Name}", task.Name);
                    }
                }
            }
        }));

        return app;
    }

    /// <summary>Creates the database and its first rows, binds the settings of appsettings.json, installs or updates the plug-in</summary>
    private static async Task StartAsync(IServiceProvider services, IConfiguration configuration, string connectionString)
    {
        EngineContext.Current.Scope = services;
        var dataConnection = services.GetRequiredService<DataConnection>();
        foreach (var type in typeof(BaseEntity).Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(BaseEntity))))
            typeof(HostProgram).GetMethod(nameof(CreateTable)).MakeGenericMethod(type).Invoke(null, [dataConnection]);

        var stores = services.GetRequiredService<IRepository<Store>>();
        if (!stores.Table.Any())
        {
            await stores.InsertAsync(new Store { Name = "Shop", Url = configuration["StoreUrl"] });
            var language = new Language { Name = "English", LanguageCulture = "en-US", Published = true };
            await services.GetRequiredService<IRepository<Language>>().InsertAsync(language);
            await services.GetRequiredService<IRepository<LocaleStringResource>>().InsertAsync(new LocaleStringResource { LanguageId = language.Id, ResourceName = "Admin.Plugins.Saved", ResourceValue = "The plugin settings are saved." });
            await services.GetRequiredService<IRepository<CustomerRole>>().InsertAsync(new CustomerRole { Name = "Registered", SystemName = NopCustomerDefaults.RegisteredRoleName });
        }

        var settingService = services.GetRequiredService<ISettingService>();
        foreach (var setting in configuration.GetSection("Settings").GetChildren())
            await settingService.SetSettingAsync(setting.Key, setting.Value);

        var descriptor = PluginService.Descriptor;
        var installed = PluginService.InstalledVersions;
        // A plug-in not yet recorded is installed at start-up, with each migration's Up run before
        // InstallAsync, and a lower recorded version triggers UpdateAsync; nopCommerce installs a
        // plug-in only when an admin asks for it.
        if (!installed.TryGetValue(descriptor.SystemName, out var version))
        {
            foreach (var migration in Plugin.GetTypes().Where(type => type.IsSubclassOf(typeof(Migration))))
                Migrator(connectionString).Up((IMigration)Activator.CreateInstance(migration));
            await CreatePlugin(services).InstallAsync();
        }
        else if (Version.Parse(version) < Version.Parse(descriptor.Version))
            await CreatePlugin(services).UpdateAsync(version, descriptor.Version);

        installed[descriptor.SystemName] = descriptor.Version;
        PluginService.InstalledVersions = installed;
    }

    /// <summary>A few shop rows to synchronize: a registered customer with a subscription, an unsubscribed address, a product with a combination, an order and a cart</summary>
    private static async Task SeedShopAsync(HttpContext context)
    {
        T Repository<T>() => context.RequestServices.GetRequiredService<T>();
        var storeId = (await Repository<IStoreContext>().GetCurrentStoreAsync()).Id;
        var customer = new Customer { Email = "jane@example.com" };
        await Repository<IRepository<Customer>>().InsertAsync(customer);
        var role = await Repository<ICustomerService>().GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.RegisteredRoleName);
        await Repository<IRepository<CustomerCustomerRoleMapping>>().InsertAsync(new CustomerCustomerRoleMapping { CustomerId = customer.Id, CustomerRoleId = role.Id });
        await Repository<IRepository<GenericAttribute>>().InsertAsync([
            new GenericAttribute { EntityId = customer.Id, KeyGroup = nameof(Customer), Key = NopCustomerDefaults.FirstNameAttribute, Value = "Jane" },
            new GenericAttribute { EntityId = customer.Id, KeyGroup = nameof(Customer), Key = NopCustomerDefaults.LastNameAttribute, Value = "Doe" }]);
        await Repository<IRepository<NewsLetterSubscription>>().InsertAsync([
            new NewsLetterSubscription { Email = customer.Email, Active = true, StoreId = storeId },
            new NewsLetterSubscription { Email = "joe@example.com", Active = false, StoreId = storeId }]);
        var product = new Product { Name = "Mug", Sku = "MUG", Price = 10 };
        await Repository<IRepository<Product>>().InsertAsync(product);
        await Repository<IRepository<ProductAttributeCombination>>().InsertAsync(new ProductAttributeCombination { ProductId = product.Id, Sku = "MUG-RED", OverriddenPrice = 12 });
        var order = new Order { CustomerId = customer.Id, StoreId = storeId, OrderTotal = 20 };
        await Repository<IRepository<Order>>().InsertAsync(order);
        await Repository<IRepository<OrderItem>>().InsertAsync(new OrderItem { OrderId = order.Id, ProductId = product.Id, Quantity = 2, UnitPriceInclTax = 10 });
        await Repository<IRepository<ShoppingCartItem>>().InsertAsync(new ShoppingCartItem { CustomerId = customer.Id, StoreId = storeId, ProductId = product.Id, Quantity = 1, ShoppingCartTypeId = (int)ShoppingCartType.ShoppingCart });
    }
}
