/*
 * Registers the data layer and the back-end services with dependency injection. AddInfrastructure
 * reads the Default connection string and uses IsSqlServer to pick SQL Server or PostgreSQL for
 * AppDbContext. It then binds the Jwt section to JwtOptions and adds the sign-in pieces and
 * business services, most of them scoped to one request.
 */
using Talvetix.Application.Abstractions;
using Talvetix.Infrastructure.Persistence;
using Talvetix.Infrastructure.Persistence.Seed;
using Talvetix.Infrastructure.Security;
using Talvetix.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Talvetix.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration config)
    {
        // This process-wide switch is set before any Npgsql connection opens, so Npgsql keeps its
        // older DateTime-to-timestamp mapping; it is set even when SQL Server is chosen.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

        // Startup fails right away if the connection string is absent.
        var cs = config.GetConnectionString("Default")
                 ?? throw new InvalidOperationException("ConnectionStrings:Default is missing.");

        // Any Database:Provider value other than SqlServer, in any letter case or missing, selects
        // PostgreSQL; both providers load included collections in separate SQL statements.
        if (IsSqlServer(config))
            services.AddDbContext<AppDbContext>(o => o.UseSqlServer(cs, sql => sql.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery)), ServiceLifetime.Scoped);
        else
            services.AddDbContext<AppDbContext>(o => o.UseNpgsql(cs, pg => pg.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery)), ServiceLifetime.Scoped);

        services.Configure<JwtOptions>(config.GetSection("Jwt"));
        services.AddHttpContextAccessor();
        services.AddScoped<ICurrentUser, CurrentUser>();
        // One instance serves every request and every scoped AuthService.
        services.AddSingleton<JwtTokenService>();

        services.AddScoped<AuthService>();
        services.AddScoped<UserService>();
        services.AddScoped<SettingsService>();
        services.AddScoped<LookupService>();
        services.AddScoped<PartService>();
        services.AddScoped<BomService>();
        // With this open generic registration, each requested SimpleMasterService<T> resolves as
        // its own scoped instance.
        services.AddScoped(typeof(SimpleMasterService<>));
        services.AddScoped<SalesOrderService>();
        services.AddScoped<DataSheetService>();
        services.AddScoped<HeatEntryService>();
        services.AddScoped<ValveFgService>();
        services.AddScoped<OfferService>();
        services.AddScoped<ReportService>();
        services.AddScoped<DashboardService>();
        services.AddScoped<DbSeeder>();
        return services;
    }

    /// <summary>Which relational provider the app uses (switchable via Database:Provider; default Postgres).</summary>
    public static bool IsSqlServer(IConfiguration config) =>
        string.Equals(config["Database:Provider"], "SqlServer", StringComparison.OrdinalIgnoreCase);
}
