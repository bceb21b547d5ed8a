/*
 * Hosts the real Program against a fresh PostgreSQL database for the run (dropped at the end) and
 * signs in the seeded users. All test classes join the one "api" collection, so they run in turn
 * on the shared seeded database; a test that changes data works on rows it made itself.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Talvetix.Application.DTOs;
using Talvetix.Infrastructure.Persistence;

namespace Talvetix.Tests;

[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiFixture> { }

public class ApiFixture : WebApplicationFactory<Program>, IAsyncLifetime
{
    public const string Admin = "admin@demo.example", Qa = "qa@demo.example", Entry = "entry@demo.example";
    private static readonly Dictionary<string, string> SeedPasswords = new()
    { [Admin] = "Admin@1234", [Qa] = "Qa@12345", [Entry] = "Entry@123" };

    private readonly Dictionary<string, HttpClient> _signedIn = new();
    private int _next;

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseSetting("ConnectionStrings:Default",
        $"Host=localhost;Port=5432;Database=talvetix_test_{Guid.NewGuid():N};Username=talvetix;Password=talvetix");

    /// <summary>A number not used before in this run, for codes and sales order numbers.</summary>
    public string Unique(string prefix) => prefix + Interlocked.Increment(ref _next);

    /// <summary>A client signed in as the given user (a seeded one when no password is given).</summary>
    public async Task<HttpClient> As(string email, string? password = null)
    {
        if (password is null && _signedIn.TryGetValue(email, out var known)) return known;
        var client = CreateClient();
        var auth = await Read<AuthResponse>(await client.PostAsJsonAsync("/api/auth/login",
            new LoginRequest(email, password ?? SeedPasswords[email])));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
        if (password is null) _signedIn[email] = client;
        return client;
    }

    public async Task<LookupsDto> Lookups() => await Read<LookupsDto>(await (await As(Admin)).GetAsync("/api/lookups"));

    public async Task<int> PartId(string code) => (await Lookups()).Parts.Single(p => p.Code == code).Id;

    /// <summary>A new sales order of the first customer, one line per quantity, on the default BOM.</summary>
    public async Task<SalesOrderDto> NewOrder(params decimal[] qty)
    {
        var lookups = await Lookups();
        var bom = (await Read<List<BomDto>>(await (await As(Admin)).GetAsync("/api/masters/boms"))).Single(b => b.IsDefault);
        var lines = qty.Select((q, i) => new SaveSalesOrderLine(null, (i + 1) * 10, null, "Test valve " + (i + 1),
            null, null, "TAG-" + (i + 1), null, null, null, q, bom.Id)).ToList();
        return await Read<SalesOrderDto>(await (await As(Qa)).PostAsJsonAsync("/api/sales-orders", new SaveSalesOrderRequest(
            Unique("9100"), lookups.Customers[0].Id, null, null, null, null, null, null, null, null, null,
            Talvetix.Domain.SalesOrderStatus.InProgress, lines)));
    }

    /// <summary>The body of a successful answer; fails the test with the error body otherwise.</summary>
    public static async Task<T> Read<T>(HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>Asserts an AppException answer: its status and, when given, its code.</summary>
    public static async Task Fails(HttpResponseMessage response, HttpStatusCode status, string? code = null)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(status == response.StatusCode, $"expected {(int)status}, got {(int)response.StatusCode}: {body}");
        if (code is not null) Assert.Equal(code, JsonDocument.Parse(body).RootElement.GetProperty("code").GetString());
    }

    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;

    async Task IAsyncLifetime.DisposeAsync()
    {
        using (var scope = Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureDeletedAsync();
        await DisposeAsync();
    }
}
