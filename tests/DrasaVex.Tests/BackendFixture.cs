using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using DrasaVex.Helpers;
using DrasaVex.Models;
using DrasaVex.Options;
using DrasaVex.Services;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrasaVex.Tests;

/// <summary>
/// Runs the backend stand-in (stubs/Backend) on a free loopback port for the tests of one collection.
/// </summary>
public sealed class BackendFixture : IAsyncLifetime
{
    /// <summary>
    /// The child process is owned here and killed with its whole tree in DisposeAsync.
    /// </summary>
    private Process? _process;

    public string BaseUrl { get; private set; } = string.Empty;

    /// <summary>
    /// A bare client without the app's handlers, used only for the stub's control endpoints.
    /// </summary>
    public HttpClient Raw { get; } = new();

    public async Task InitializeAsync()
    {
        // For a base directory like …/bin/Debug/net10.0/ the parent's name is "Debug". The trim
        // stops Parent from landing on the net10.0 folder itself.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
        // Five levels up from tests/DrasaVex.Tests/bin/<configuration>/net10.0 is the repository
        // root.
        var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));
        var dll = Path.Combine(root, "stubs", "Backend", "bin", configuration, "net10.0", "Backend.dll");
        BaseUrl = $"http://127.0.0.1:{FreePort()}/";
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", BaseUrl.TrimEnd('/') },
            WorkingDirectory = Path.GetDirectoryName(dll)!,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // The empty handlers together with BeginOutputReadLine and BeginErrorReadLine keep
        // draining the redirected pipes, so the child never blocks on a full output buffer.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // Polls every 200 ms. The catch filter retries only while the deadline has not passed and
        // the process is alive, so a crash or a 30-second timeout fails InitializeAsync. A
        // non-success status also retries, since EnsureSuccessStatusCode throws
        // HttpRequestException.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                (await Raw.GetAsync(BaseUrl + "_stub/node")).EnsureSuccessStatusCode();
                return;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
                await Task.Delay(200);
            }
        }
    }

    public Task DisposeAsync()
    {
        // Waits at most 5 seconds for the killed process before releasing it.
        _process?.Kill(entireProcessTree: true);
        _process?.WaitForExit(5000);
        _process?.Dispose();
        Raw.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The app's API client and services, registered as App.xaml.cs registers them, against the stand-in.
    /// </summary>
    public ServiceProvider CreateServices(Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        // BaseUrl keeps its trailing slash, so relative request paths resolve beneath it.
        services.Configure<ApiOptions>(options => options.BaseUrl = BaseUrl);
        services.AddTransient<ApiRequestHeadersDelegatingHandler>();
        services.AddTransient<AuthorizationDelegatingHandler>();
        services.AddTransient<HttpLoggingDelegatingHandler>();
        // Handlers wrap in the order added: the authorization handler sees each request first, and
        // the logging handler sits nearest the wire.
        services.AddHttpClient<UserService>((serviceProvider, client) =>
            {
                var options = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ApiOptions>>().Value;
                client.BaseAddress = new Uri(options.BaseUrl);
                client.Timeout = TimeSpan.FromSeconds(options.TimeoutSeconds);
                client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            })
            .AddHttpMessageHandler<AuthorizationDelegatingHandler>()
            .AddHttpMessageHandler<ApiRequestHeadersDelegatingHandler>()
            .AddHttpMessageHandler<HttpLoggingDelegatingHandler>();
        // Runs after the defaults, so a test can add to or override these registrations.
        configure?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Signs up a fresh account and logs it in through UserService, so the session is stored.
    /// </summary>
    public async Task<string> SignUpAndLogInAsync(UserService userService, string password = "secret-pass")
    {
        // Ten hex digits of a new Guid make each account name unique across runs.
        var name = "u" + Guid.NewGuid().ToString("N")[..10];
        var signup = await userService.RegisterAsync(new RegisterRequest { UserName = name, Email = name + "@test.example", Password = password });
        Assert.True(signup.IsSuccess, signup.Message);
        var login = await userService.LoginAsync(new LoginRequest { UserName = name, Password = password });
        Assert.True(login.IsSuccess, login.Message);
        return name;
    }

    /// <summary>
    /// Plays the browser: asks for the authorize address and follows it to the protocol link it redirects to.
    /// </summary>
    public async Task<string> AuthorizeInBrowserAsync(UserService userService, string org)
    {
        var authorize = await userService.SsoAuthorizeAsync(new SsoAuthorizeRequest(org, "drasavex://sso/callback", "state-1"));
        Assert.True(authorize.IsSuccess, authorize.Message);
        // Redirects are not followed, so the 302's Location, the protocol link, can be read and
        // returned.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var consent = await browser.GetAsync(authorize.Data!.RedirectUri);
        Assert.Equal(HttpStatusCode.Redirect, consent.StatusCode);
        return consent.Headers.Location!.ToString();
    }

    public async Task<StubNodeState> NodeStateAsync() => (await Raw.GetFromJsonAsync<StubNodeState>(BaseUrl + "_stub/node"))!;

    public async Task KickNodeSessionsAsync() => (await Raw.PostAsync(BaseUrl + "_stub/node/kick", null)).EnsureSuccessStatusCode();

    /// <summary>
    /// Resets the three session fields of the shared settings to null, the logged-out state these
    /// tests start from.
    /// </summary>
    public static void ClearSession()
    {
        SettingsHelper.Current.CurrentUser = null;
        SettingsHelper.Current.CurrentToken = null;
        SettingsHelper.Current.CurrentOrganization = null;
    }

    private static int FreePort()
    {
        // Port 0 makes the OS pick a free port. The listener is disposed on return, so the backend
        // can bind that port.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

/// <summary>
/// The JSON shape of _stub/node: a session count and a list of client strings.
/// </summary>
public sealed record StubNodeState(int Sessions, string[] Clients);

/// <summary>
/// Binds the fixture to the collection, so every class marked "backend" shares one backend process.
/// </summary>
[CollectionDefinition("backend")]
public sealed class BackendCollection : ICollectionFixture<BackendFixture>;
