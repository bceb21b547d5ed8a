/*
 * Serves the dashboard figures under api/dashboard through DashboardService.
 */
using Talvetix.Application.DTOs;
using Talvetix.Infrastructure.Services;
using Microsoft.AspNetCore.Mvc;

namespace Talvetix.Api.Controllers;

[ApiController]
[Route("api/dashboard")]
public class DashboardController : ControllerBase
{
    private readonly DashboardService _dashboard;
    public DashboardController(DashboardService dashboard) => _dashboard = dashboard;

    [HttpGet]
    public Task<DashboardDto> Get(CancellationToken ct) => _dashboard.GetAsync(ct);
}
