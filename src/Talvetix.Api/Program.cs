/*
 * Starts the API: the infrastructure services, controllers, JWT bearer sign-in with the three
 * policies of Policies.cs, AppException answered as JSON, and the database seeded once at start.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.IdentityModel.Tokens;
using Talvetix.Application.Abstractions;
using Talvetix.Domain;
using Talvetix.Infrastructure;
using Talvetix.Infrastructure.Persistence;
using Talvetix.Infrastructure.Persistence.Seed;
using Talvetix.Infrastructure.Security;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddInfrastructure(builder.Configuration);
// The services treat null text as empty or absent (settings Phone and Email, a user's Mobile), so
// a non-nullable string in a DTO is not made required.
builder.Services.AddControllers(o => o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);

var jwt = builder.Configuration.GetSection(JwtOptions.SectionName).Get<JwtOptions>() ?? new JwtOptions();
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(o =>
{
    o.MapInboundClaims = false;
    o.TokenValidationParameters = new TokenValidationParameters
    {
        ValidIssuer = jwt.Issuer,
        ValidAudience = jwt.Audience,
        IssuerSigningKey = JwtTokenService.SigningKey(jwt),
        NameClaimType = System.Security.Claims.ClaimTypes.Name,
        RoleClaimType = System.Security.Claims.ClaimTypes.Role,
    };
});
builder.Services.AddAuthorizationBuilder()
    .SetFallbackPolicy(new AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build())
    .AddPolicy(Policies.CanEdit, p => p.RequireRole(nameof(UserRole.Admin), nameof(UserRole.QaEngineer), nameof(UserRole.DataEntry)))
    .AddPolicy(Policies.CanApprove, p => p.RequireRole(nameof(UserRole.Admin), nameof(UserRole.QaEngineer)))
    .AddPolicy(Policies.Admin, p => p.RequireRole(nameof(UserRole.Admin)));

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    var seeder = scope.ServiceProvider.GetRequiredService<DbSeeder>();
    await seeder.SeedAsync();
    if (app.Configuration["Database:ServiceAccount"] is { Length: > 0 } account)
        await seeder.GrantServiceAccountAsync(account);
    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
    app.Logger.LogInformation("Database seeded: {Users} users, {Suppliers} suppliers, {Parts} parts, {Boms} BOMs, {Orders} sales orders",
        db.Users.Count(), db.Suppliers.Count(), db.Parts.Count(), db.Boms.Count(), db.SalesOrders.Count());
}

app.Use(async (context, next) =>
{
    try { await next(); }
    catch (AppException ex) when (!context.Response.HasStarted)
    {
        context.Response.StatusCode = ex.StatusCode;
        await context.Response.WriteAsJsonAsync(new { error = ex.Message, code = ex.Code });
    }
});
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program { }
