/*
 * Exposes five GET endpoints under api/reports that bind optional query filters and pass them,
 * with the request's cancellation token, straight to the injected ReportService, returning its
 * task so ASP.NET Core serializes the awaited result.
 */
using Talvetix.Application.DTOs;
using Talvetix.Domain;
using Talvetix.Infrastructure.Services;
using Microsoft.AspNetCore.Mvc;

namespace Talvetix.Api.Controllers;

/// <summary>
/// ApiController makes an invalid query value, such as an unknown enum name for status, return 400
/// before any action runs.
/// </summary>
[ApiController]
[Route("api/reports")]
public class ReportsController : ControllerBase
{
    private readonly ReportService reports;

    public ReportsController(ReportService reports)
    {
        this.reports = reports;
    }

    /// <summary>
    /// An omitted query parameter arrives as null and is forwarded unchanged, and ct is the token
    /// that fires when the client aborts the request.
    /// </summary>
    [HttpGet("rmo-status")]
    public Task<RmoStatusReport> RmoStatus(
        [FromQuery] int? salesOrderId, [FromQuery] int? customerId, CancellationToken ct)
        => reports.RmoStatusAsync(salesOrderId, customerId, ct);

    [HttpGet("heat-detail")]
    public Task<List<HeatDetailRow>> HeatDetail(
        [FromQuery] int? salesOrderId,
        [FromQuery] int? partId,
        [FromQuery] HeatStatus? status,
        [FromQuery] string? search,
        CancellationToken ct)
        => reports.HeatDetailAsync(salesOrderId, partId, status, search, ct);

    [HttpGet("part-summary")]
    public Task<List<PartSummaryRow>> PartSummary([FromQuery] int? salesOrderId, CancellationToken ct)
        => reports.PartSummaryAsync(salesOrderId, ct);

    [HttpGet("valve-fg")]
    public Task<List<ValveFgDto>> ValveFg(
        [FromQuery] int? salesOrderId, [FromQuery] HeatStatus? status, CancellationToken ct)
        => reports.ValveFgAsync(salesOrderId, status, ct);

    /// <summary>
    /// from and to bind as DateOnly, so a value that cannot be parsed as a date fails binding.
    /// </summary>
    [HttpGet("offer-register")]
    public Task<List<OfferRegisterRow>> OfferRegister(
        [FromQuery] DateOnly? from,
        [FromQuery] DateOnly? to,
        [FromQuery] OfferType? type,
        [FromQuery] OfferStatus? status,
        [FromQuery] int? salesOrderId,
        CancellationToken ct)
        => reports.OfferRegisterAsync(from, to, type, status, salesOrderId, ct);
}
