// Part of the stand-in for the AI-assistant backend (a stand-in, not the real server): its entry point.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Zenvivia.StubServer;

/// <summary>
/// Builds the stand-in: one <see cref="StubState"/> for every area, and each area's endpoints mapped by
/// its own <c>XxxEndpoints.Map(app, state)</c>.
/// </summary>
public static class StubServer
{
    public static WebApplication Build(string[] args, string? dataFile = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Beside the address asked for, an https one on a free port, with a certificate made here for localhost:
        // sign-in pages of others (Google's) open only at https addresses (Customization.cs serves one).
        builder.WebHost.UseUrls([.. (builder.Configuration["urls"] ?? "http://localhost:5000").Split(';'), "https://127.0.0.1:0"]);
        var certificate = LocalCertificate();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        var state = new StubState(dataFile ?? Path.Combine(AppContext.BaseDirectory, "data.json"))
        {
            TokenLifetime = TimeSpan.FromSeconds(builder.Configuration.GetValue("TokenSeconds", 300)),
        };
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        app.UseWebSockets();
        AuthEndpoints.Map(app, state);
        AccountEndpoints.Map(app, state);
        FilesEndpoints.Map(app, state);
        ChatEndpoints.Map(app, state);
        DeviceEndpoints.Map(app, state);
        KnowledgeEndpoints.Map(app, state);
        TranscriberEndpoints.Map(app, state);
        CustomizationEndpoints.Map(app, state);
        AgentsEndpoints.Map(app, state);
        ProjectsEndpoints.Map(app, state);
        return app;
    }

    /// <summary>The https address the stand-in serves, as <c>https://localhost:PORT/</c>.</summary>
    public static string SecureAddress(WebApplication app) =>
        new UriBuilder(app.Urls.First(url => url.StartsWith("https:", StringComparison.Ordinal))) { Host = "localhost" }.Uri.ToString();

    private static X509Certificate2 LocalCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }
}

internal static class Program
{
    private static void Main(string[] args) => StubServer.Build(args).Run();
}
