/*
 * Sign-in, users, company settings, dashboard, the seed data of a fresh database and the policies
 * that guard the endpoints.
 */
using System.Net;
using System.Net.Http.Json;
using Talvetix.Application.DTOs;
using Talvetix.Domain;
using static Talvetix.Tests.ApiFixture;

namespace Talvetix.Tests;

[Collection("api")]
public class AccountTests(ApiFixture api)
{
    private async Task<UserDto> NewUser(string password) =>
        await Read<UserDto>(await (await api.As(Admin)).PostAsJsonAsync("/api/users", new SaveUserRequest(
            "Test User", api.Unique("user") + "@test.example", "", UserRole.DataEntry, null, true, password)));

    [Fact]
    public async Task Sign_in_refresh_profile_password_and_sign_out()
    {
        var user = await NewUser("First@123");
        var anonymous = api.CreateClient();
        var first = await Read<AuthResponse>(await anonymous.PostAsJsonAsync("/api/auth/login", new LoginRequest(user.Email.ToUpper(), "First@123")));
        Assert.Equal(user.Id, first.User.Id);

        var second = await Read<AuthResponse>(await anonymous.PostAsJsonAsync("/api/auth/refresh", new RefreshRequest(first.RefreshToken)));
        await Fails(await anonymous.PostAsJsonAsync("/api/auth/refresh", new RefreshRequest(first.RefreshToken)), HttpStatusCode.Unauthorized, "invalid_refresh");

        var client = await api.As(user.Email, "First@123");
        Assert.Equal(user.Email, (await Read<CurrentUserDto>(await client.GetAsync("/api/auth/me"))).Email);
        var profile = await Read<CurrentUserDto>(await client.PutAsJsonAsync("/api/auth/profile", new UpdateProfileRequest("Renamed User", "555", "Inspector")));
        Assert.Equal(("Renamed User", "Inspector"), (profile.FullName, profile.Designation));

        await Fails(await client.PostAsJsonAsync("/api/auth/change-password", new ChangePasswordRequest("wrong", "Second@123")), HttpStatusCode.BadRequest);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("/api/auth/change-password", new ChangePasswordRequest("First@123", "Second@123"))).StatusCode);
        await Fails(await anonymous.PostAsJsonAsync("/api/auth/login", new LoginRequest(user.Email, "First@123")), HttpStatusCode.Unauthorized, "invalid_credentials");
        await api.As(user.Email, "Second@123");

        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("/api/auth/logout", new RefreshRequest(second.RefreshToken))).StatusCode);
        await Fails(await anonymous.PostAsJsonAsync("/api/auth/refresh", new RefreshRequest(second.RefreshToken)), HttpStatusCode.Unauthorized);
    }

    [Fact]
    public async Task Admin_adds_edits_disables_and_deletes_users()
    {
        var admin = await api.As(Admin);
        var user = await NewUser("Start@123");
        await Fails(await admin.PostAsJsonAsync("/api/users", new SaveUserRequest("Twin", user.Email, "", UserRole.DataEntry, null, true, "Start@123")), HttpStatusCode.Conflict);

        var edited = await Read<UserDto>(await admin.PutAsJsonAsync($"/api/users/{user.Id}",
            new SaveUserRequest("Edited", user.Email, "", UserRole.QaEngineer, null, false, null)));
        Assert.Equal((UserRole.QaEngineer, false), (edited.Role, edited.IsActive));
        await Fails(await api.CreateClient().PostAsJsonAsync("/api/auth/login", new LoginRequest(user.Email, "Start@123")), HttpStatusCode.Unauthorized, "user_inactive");

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/users/{user.Id}")).StatusCode);
        Assert.DoesNotContain(await Read<List<UserDto>>(await admin.GetAsync("/api/users")), u => u.Id == user.Id);
        var me = await Read<CurrentUserDto>(await admin.GetAsync("/api/auth/me"));
        await Fails(await admin.DeleteAsync($"/api/users/{me.Id}"), HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task Company_settings_are_read_and_saved_and_checked()
    {
        var admin = await api.As(Admin);
        var settings = await Read<CompanySettingDto>(await admin.GetAsync("/api/settings"));
        var saved = await Read<CompanySettingDto>(await admin.PutAsJsonAsync("/api/settings", settings with { Address = "Plot 7, Test Road" }));
        Assert.Equal("Plot 7, Test Road", (await Read<CompanySettingDto>(await (await api.As(Entry)).GetAsync("/api/settings"))).Address);
        Assert.Equal(settings.RmoPrefix, saved.RmoPrefix);

        await Fails(await admin.PutAsJsonAsync("/api/settings", settings with { SerialDigits = 9 }), HttpStatusCode.BadRequest);
        await Fails(await admin.PutAsJsonAsync("/api/settings", settings with { HydroPrefix = settings.RmoPrefix }), HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task Dashboard_counts_the_seeded_work()
    {
        var dashboard = await Read<DashboardDto>(await (await api.As(Entry)).GetAsync("/api/dashboard"));
        Assert.True(dashboard.OpenSalesOrders >= 2 && dashboard.HeatEntries >= 24, $"{dashboard.OpenSalesOrders} / {dashboard.HeatEntries}");
        Assert.True(dashboard.PendingResults >= 2);
        Assert.NotEmpty(dashboard.RecentOffers);
    }

    [Fact]
    public async Task Start_seeds_users_masters_parts_boms_and_demo_orders()
    {
        var admin = await api.As(Admin);
        var users = await Read<List<UserDto>>(await admin.GetAsync("/api/users"));
        Assert.Contains(users, u => u.Email == Admin && u.Role == UserRole.Admin);
        Assert.Contains(users, u => u.Email == Qa && u.Role == UserRole.QaEngineer);

        var lookups = await api.Lookups();
        Assert.Equal(["S01", "S02", "S03", "S04"], lookups.Suppliers.Select(s => s.Code!).Order().Take(4));
        Assert.Contains(lookups.RemarkTemplates, t => t.Title == "HYDRO TEST" && t.Category == RemarkCategory.Hydro);
        Assert.Contains(lookups.Sizes, s => s.Name == "8\"");
        Assert.Equal(10, lookups.Parts.Count(p => p.Code is "BODY-BW" or "BODY-AW" or "PLUG-BW" or "PLUG-AW" or "COVER" or "STEM"
            or "EQ-RING" or "DIAPHRAGM" or "STUD-NUT" or "VALVE-FG"));

        var boms = await Read<List<BomDto>>(await admin.GetAsync("/api/masters/boms"));
        Assert.Equal(9, boms.Single(b => b.Code == "PLUG-STD" && b.IsDefault).Items.Count);
        Assert.Equal(7, boms.Single(b => b.Code == "PLUG-NOWELD").Items.Count);

        var orders = await Read<Talvetix.Application.Abstractions.PagedResult<SalesOrderListItem>>(await admin.GetAsync("/api/sales-orders?search=62"));
        Assert.Equal(["626125", "627187"], orders.Items.Select(o => o.SoNumber).Order());
    }

    [Theory]
    [InlineData(null, "GET", "/api/dashboard", HttpStatusCode.Unauthorized)]
    [InlineData(Entry, "GET", "/api/users", HttpStatusCode.Forbidden)]
    [InlineData(Qa, "PUT", "/api/settings", HttpStatusCode.Forbidden)]
    [InlineData(Entry, "POST", "/api/masters/suppliers", HttpStatusCode.Forbidden)]
    public async Task Policies_refuse_missing_sign_in_and_missing_rights(string? user, string method, string url, HttpStatusCode status)
    {
        var client = user is null ? api.CreateClient() : await api.As(user);
        var response = await client.SendAsync(new HttpRequestMessage(new HttpMethod(method), url) { Content = JsonContent.Create(new { }) });
        Assert.Equal(status, response.StatusCode);
    }
}
