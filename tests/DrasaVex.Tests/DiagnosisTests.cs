/*
 * Tests the network diagnosis pieces against the shared stub backend: a TCP probe and a subnet
 * scan on loopback, and the four-step diagnosis run, whose node and conflict steps depend on data
 * written into the stub. Tests that change stub data read that section first and write it back in
 * a finally block, so later tests in the same collection see the original data. CreateDiagnosis
 * builds a provider where latency answers only for loopback and every request from the default
 * HTTP client fails. The run therefore behaves as on a machine with no internet.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using DrasaVex.Models;
using DrasaVex.Services;
using DrasaVex.Services.Network;
using Microsoft.Extensions.DependencyInjection;

namespace DrasaVex.Tests;

/// <summary>
/// xUnit never runs tests of one collection in parallel, so tests that share and change the backend
/// fixture's data run one after another.
/// </summary>
[Collection("backend")]
public class DiagnosisTests(BackendFixture backend)
{
    [Fact]
    public async Task ProbeTellsAListeningPortFromAClosedOne()
    {
        var probe = new TunnelProbeService();
        // Port 0 asks the OS for a free port. The listener is stopped and a second one is bound to
        // that same number, so the probe targets a port that accepts connections.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var open = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var listening = new TcpListener(IPAddress.Loopback, open);
        listening.Start();
        // The closed port is chosen the same way but left unbound after Stop, so a connection to
        // it is refused.
        using var closedListener = new TcpListener(IPAddress.Loopback, 0);
        closedListener.Start();
        var closed = ((IPEndPoint)closedListener.LocalEndpoint).Port;
        closedListener.Stop();

        Assert.True((await probe.ProbeAsync("127.0.0.1", open)).Connected);
        Assert.False((await probe.ProbeAsync("127.0.0.1", closed)).Connected);
    }

    [Fact]
    public async Task ScanListsTheHostsOfTheRangeWithoutNetworkAndBroadcast()
    {
        // The second entry is not a CIDR, and the assertions show it adds no hosts instead of
        // failing the scan. A /30 holds four addresses; dropping the network and broadcast
        // addresses leaves exactly two.
        var hosts = await new TunnelProbeService().ScanHostsAsync("127.0.0.0/30, bad-cidr");

        Assert.Equal(["127.0.0.1", "127.0.0.2"], hosts.Select(host => host.Address));
        Assert.Contains(hosts, host => host.Address == "127.0.0.1" && host.Alive);
    }

    [Fact]
    public async Task DiagnosisRunsFourStepsAndNamesAConflictingSite()
    {
        // One of this machine's own subnets is registered as a site's range, so the conflict step
        // is bound to find an overlap.
        var local = CidrHelper.GetLocalIPv4Subnets().First().Subnet;
        // The current edges are saved so the finally block can restore them.
        var edges = await backend.Raw.GetFromJsonAsync<JsonNode>(backend.BaseUrl + "_stub/data/edges");
        await Put("edges", new JsonArray(new JsonObject { ["id"] = 5, ["name"] = "冲突站点", ["cidrs"] = local.Cidr, ["internal_ip"] = "198.18.0.250" }));
        try
        {
            var reported = new List<string>();
            // SynchronousProgress records each report at once on the reporting thread. Progress<T>
            // would post to a captured context or the thread pool, and its reports could arrive
            // after RunAsync returns.
            var results = await CreateDiagnosis().RunAsync(new SynchronousProgress(step => reported.Add(step.Name)));

            Assert.Equal(["互联网检测", "节点连通性检测", "站点网段冲突检测", "其它组网软件检测"], results.Select(step => step.Name));
            // Distinct folds any repeated report of one step, so this only checks that steps were
            // reported in the same order as the results.
            Assert.Equal(reported.Distinct(), results.Select(step => step.Name));
            // Index 1 is the node step and index 2 is the site conflict step, whose detail must
            // name the site and the overlapping range.
            Assert.Equal(NetworkDiagnosisStepStatus.Passed, results[1].Status);
            Assert.Equal(NetworkDiagnosisStepStatus.Failed, results[2].Status);
            Assert.Contains("站点名称：冲突站点", results[2].Detail);
            Assert.Contains(local.Cidr, results[2].Detail);
        }
        finally
        {
            await Put("edges", edges!);
        }
    }

    [Fact]
    public async Task NodeStepIsSkippedWhenNoNodeHasAnAddress()
    {
        var nodes = await backend.Raw.GetFromJsonAsync<JsonNode>(backend.BaseUrl + "_stub/data/nodes");
        // The only node has an empty ip, which leaves nothing to measure, so the node step is
        // skipped with its message instead of failing.
        await Put("nodes", new JsonArray(new JsonObject { ["id"] = 3, ["name"] = "无地址节点", ["ip"] = "", ["public_key"] = "node-demo-secret" }));
        try
        {
            var results = await CreateDiagnosis().RunAsync();

            Assert.Equal(NetworkDiagnosisStepStatus.Skipped, results[1].Status);
            Assert.Equal("没有可用节点，无法检测。", results[1].Detail);
        }
        finally
        {
            await Put("nodes", nodes!);
        }
    }

    /// <summary>
    /// The diagnosis with a signed-in session. Pings and the public-address lookup stay on this machine:
    /// only loopback answers, as on a machine without internet.
    /// </summary>
    private INetworkDiagnosisService CreateDiagnosis()
    {
        // Extra registrations are layered onto the fixture's provider for this test only.
        var services = backend.CreateServices(services =>
        {
            services.AddSingleton<INodeLatencyService, LoopbackOnlyLatency>();
            services.AddSingleton<IThirdPartyNetworkSoftwareDetector, ThirdPartyNetworkSoftwareDetector>();
            services.AddSingleton<INetworkDiagnosisService, NetworkDiagnosisService>();
            // The client with the empty name is IHttpClientFactory's default client. Giving it
            // OfflineHandler makes each of its requests throw HttpRequestException.
            services.AddHttpClient(string.Empty).ConfigurePrimaryHttpMessageHandler(() => new OfflineHandler());
        });
        // This helper is synchronous, so it blocks on the async sign-in. The diagnosis is then
        // resolved and runs with a signed-in session.
        backend.SignUpAndLogInAsync(services.GetRequiredService<UserService>()).GetAwaiter().GetResult();
        return services.GetRequiredService<INetworkDiagnosisService>();
    }

    private async Task Put(string section, JsonNode value) =>
        (await backend.Raw.PutAsJsonAsync(backend.BaseUrl + "_stub/data/" + section, value)).EnsureSuccessStatusCode();

    private sealed class LoopbackOnlyLatency : INodeLatencyService
    {
        /// <summary>
        /// Returns 1 ms for loopback and null, meaning no answer, for every other host.
        /// </summary>
        public Task<long?> MeasureLatencyAsync(string host, CancellationToken cancellationToken = default) =>
            Task.FromResult<long?>(host == "127.0.0.1" ? 1 : null);
    }

    private sealed class OfflineHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            throw new HttpRequestException("offline");
    }

    /// <summary>
    /// Calls the callback inline on whichever thread reports, without switching to another context.
    /// </summary>
    private sealed class SynchronousProgress(Action<NetworkDiagnosisStepResult> report) : IProgress<NetworkDiagnosisStepResult>
    {
        public void Report(NetworkDiagnosisStepResult value) => report(value);
    }
}
