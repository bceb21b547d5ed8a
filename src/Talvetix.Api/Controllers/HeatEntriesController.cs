/*
 * Serves heat-number entries under api/heat-entries and passes each call to the heat-entry
 * service. Besides a paged list and single-row create, update and delete, it offers a sheet view
 * for one sales order and part, plus a bulk copy from another sales order. Every write requires
 * CanEdit, including delete.
 */
using Talvetix.Application.DTOs;
using Talvetix.Domain;
using Talvetix.Infrastructure.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Talvetix.Api.Controllers;

[ApiController]
[Route("api/heat-entries")]
public class HeatEntriesController : ControllerBase
{
    private readonly HeatEntryService _heat;
    public HeatEntriesController(HeatEntryService heat) => _heat = heat;

    /// <summary>
    /// pageSize defaults to 50 here, compared with 20 for sales orders.
    /// </summary>
    [HttpGet]
    public Task<Application.Abstractions.PagedResult<HeatEntryDto>> List(
        [FromQuery] int? salesOrderId, [FromQuery] int? partId, [FromQuery] HeatStatus? status,
        [FromQuery] string? search, [FromQuery] int page = 0, [FromQuery] int pageSize = 50, CancellationToken ct = default)
        => _heat.ListAsync(salesOrderId, partId, status, search, page, pageSize, ct);

    /// <summary>Heat rows for the sales-order + part "sheet" view.</summary>
    [HttpGet("sheet")]
    public Task<HeatSheetDto> Sheet([FromQuery] int salesOrderId, [FromQuery] int partId, CancellationToken ct)
        => _heat.SheetAsync(salesOrderId, partId, ct);

    /// <summary>Add a single heat row.</summary>
    [HttpPost]
    [Authorize(Policy = Policies.CanEdit)]
    public Task<SaveHeatEntryResult> Create(SaveHeatEntryRequest req, CancellationToken ct) => _heat.SaveAsync(null, req, ct);

    /// <summary>
    /// Create and this Update share SaveAsync, told apart by a null id versus the route id, and
    /// both return a SaveHeatEntryResult rather than the plain row.
    /// </summary>
    [HttpPut("{id:int}")]
    [Authorize(Policy = Policies.CanEdit)]
    public Task<SaveHeatEntryResult> Update(int id, SaveHeatEntryRequest req, CancellationToken ct) => _heat.SaveAsync(id, req, ct);

    [HttpDelete("{id:int}")]
    [Authorize(Policy = Policies.CanEdit)]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        await _heat.DeleteAsync(id, ct);
        return NoContent();
    }

    /// <summary>Copy heat entries from another sales order; returns how many were copied.</summary>
    [HttpPost("copy-from-source")]
    [Authorize(Policy = Policies.CanEdit)]
    public async Task<object> CopyFromSource(CopyFromSourceRequest req, CancellationToken ct)
    {
        // The count is wrapped in an anonymous object, so the response body is JSON such as
        // {"copied": 12}.
        var copied = await _heat.CopyFromSourceAsync(req, ct);
        return new { copied };
    }
}
