// Stand-in for the licence server on loopback: it always refuses, saying why.
await LicenceStandIn.Build(args).RunAsync();

public static class LicenceStandIn
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        app.MapPost("/{action}", (string action, HttpRequest request) => Results.Json(new
        {
            success = false,
            message = $"Refused: this licence server stand-in grants nothing ({action} for {request.Form["storeUrl"]}, serial number '{request.Form["serialNumber"]}')."
        }, statusCode: 403));
        return app;
    }
}
