using System.Net.Http.Headers;
using System.Text;
using LinqToDB.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Configuration;
using Nop.Core.Infrastructure;
using Nop.Data;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>The host with the plug-in and both stand-ins, each on a free loopback port, over a new data folder</summary>
public sealed class Shop : IAsyncDisposable
{
    private static readonly string _root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// A new GUID per Shop gives each test its own database and plugins file.
    /// </summary>
    private readonly string _dataFolder = Path.Combine(Path.GetTempPath(), "mailchimp-tests-" + Guid.NewGuid().ToString("N"));

    public const string ApiKey = "standin-us1";
    public const string TaskType = "MelveVo.Plugin.Misc.MailChimp.Services.SynchronizationTask";
    public WebApplication Api { get; private set; }
    public WebApplication Licence { get; private set; }
    public WebApplication Host { get; private set; }
    public HttpClient Client { get; private set; }
    public HttpClient ApiClient { get; private set; }
    public string PluginsFile => Path.Combine(_dataFolder, "plugins.json");

    /// <summary>
    /// Climbs one parent at a time until the solution file appears. Trimming a trailing slash makes
    /// GetDirectoryName return the parent rather than the same folder.
    /// </summary>
    private static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "MelveVo.MailChimp.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));

    private static async Task<WebApplication> StartAsync(Func<string[], WebApplication> build, string folder, params string[] args)
    {
        // Port 0 lets the system choose a free port, which is read back from Urls after
        // StartAsync. The caller's arguments come last, so a repeated key takes their value.
        var app = build([$"--contentRoot={Path.Combine(_root, folder)}", "--urls=http://127.0.0.1:0", .. args]);
        await app.StartAsync();
        return app;
    }

    public static async Task<Shop> StartAsync(params string[] hostArgs)
    {
        var shop = new Shop();
        shop.Api = await StartAsync(MailChimpApiStandIn.Build, "stubs/MailChimpApi", "--BatchDelaySeconds=0.2");
        shop.Licence = await StartAsync(LicenceStandIn.Build, "stubs/Licence");
        shop.ApiClient = new HttpClient { BaseAddress = new Uri(shop.Api.Urls.First() + "/3.0/") };
        // Basic authentication with any user name and the key as the password, the form the
        // MailChimp API accepts.
        shop.ApiClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("any:" + ApiKey)));
        await shop.StartHostAsync(hostArgs);
        return shop;
    }

    /// <summary>Starts the host, or starts it again over the same data</summary>
    public async Task StartHostAsync(params string[] args)
    {
        // The old host is disposed before a new one is built over the same data folder.
        if (Host != null)
            await Host.DisposeAsync();
        Host = await StartAsync(HostProgram.Build, "stubs/Host", [$"--DataFolder={_dataFolder}",
            $"--Settings:MailChimpConnectorSettings.ApiUrl={Api.Urls.First()}/3.0/",
            $"--Settings:MailChimpConnectorSettings.LicenceServerUrl={Licence.Urls.First()}/", .. args]);
        // A new Client replaces the old one, because a restarted host listens on a new port.
        Client = new HttpClient { BaseAddress = new Uri(Host.Urls.First()) };
    }

    public List<T> Rows<T>() where T : BaseEntity
    {
        using var scope = Host.Services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<IRepository<T>>().Table.ToList();
    }

    public string Setting(string name) =>
        Rows<Setting>().FirstOrDefault(setting => setting.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;

    public async Task SetSettingAsync(string name, string value)
    {
        using var scope = Host.Services.CreateScope();
        // EngineContext's scope is set to this scope's provider, so anything the call resolves
        // through EngineContext comes from the same scope.
        EngineContext.Current.Scope = scope.ServiceProvider;
        await scope.ServiceProvider.GetRequiredService<Nop.Services.Configuration.ISettingService>().SetSettingAsync(name, value);
    }

    public List<T> Sql<T>(string sql)
    {
        using var scope = Host.Services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<DataConnection>().Query<T>(sql).ToList();
    }

    public async Task<JObject> ApiAsync(HttpMethod method, string path, object body = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body == null ? null : new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json") };
        using var response = await ApiClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();
        // An empty body gives null. Error bodies are parsed too, so tests can read their status
        // field.
        return content.Length > 0 ? JObject.Parse(content) : null;
    }

    public async Task<string> PostAsync(string path, Dictionary<string, string> form)
    {
        using var response = await Client.PostAsync(path, new FormUrlEncodedContent(form));
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>Creates a list at the stand-in and saves the settings page with it</summary>
    public async Task<string> ConfigureAsync(params (string Key, string Value)[] fields)
    {
        var list = await ApiAsync(HttpMethod.Post, "lists", new { name = "Newsletter" });
        // 'save' is the submit button name the settings action selects on. The fields replace
        // these defaults or add keys.
        var form = new Dictionary<string, string> { ["save"] = "", ["ApiKey"] = ApiKey, ["ListId"] = (string)list["id"], ["SynchronizationPeriod"] = "12", ["BatchOperationNumber"] = "500" };
        foreach (var (key, value) in fields)
            form[key] = value;
        await PostAsync("Admin/MailChimpSettings/Configure", form);
        return (string)list["id"];
    }

    public static async Task WaitForAsync(Func<Task<bool>> condition)
    {
        for (var attempt = 0; !await condition(); attempt++)
        {
            // Allows at most 100 failed polls 100 ms apart, about ten seconds in all.
            Assert.True(attempt < 100, "timed out");
            await Task.Delay(100);
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var app in new[] { Host, Api, Licence })
            await app.DisposeAsync();
        Directory.Delete(_dataFolder, true);
    }
}
