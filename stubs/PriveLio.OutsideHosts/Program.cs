// Stands in for the outside hosts PriveLio talks to that can't be had here. The first argument picks which one:
// cloud (PriveLio Cloud), fbr (FBR's fiscal component / PRAL), sendpk (SendPK SMS), jazzcash (JazzCash Mobile
// Account API). Everything it is sent is kept in memory while it runs.
using PriveLio.Contracts;

namespace PriveLio.OutsideHosts;

public static class OutsideHost
{
    public static int Main(string[] args)
    {
        if (Build(args.FirstOrDefault() ?? string.Empty, args.Skip(1).ToArray()) is not { } app)
        {
            Console.Error.WriteLine("Say which host to stand in for: cloud, fbr, sendpk or jazzcash.");
            return 2;
        }
        app.Run();
        return 0;
    }

    /// <summary>The stand-in for <paramref name="host"/>, built but not started; null for an unknown name.</summary>
    public static WebApplication? Build(string host, string[] args)
    {
        if (host is not ("cloud" or "fbr" or "sendpk" or "jazzcash")) return null;
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            foreach (var converter in ApiJson.Options.Converters) o.SerializerOptions.Converters.Add(converter);
        });
        if (host == "jazzcash") JazzCashHost.UseSelfSignedHttps(builder);
        var app = builder.Build();
        switch (host)
        {
            case "cloud": CloudHost.Map(app); break;
            case "fbr": FbrHost.Map(app); break;
            case "sendpk": SendPkHost.Map(app); break;
            default: JazzCashHost.Map(app); break;
        }
        return app;
    }
}
