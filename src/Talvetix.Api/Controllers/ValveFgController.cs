/*
 * Serves finished-valve tags under api/valve-fg through the valve FG service. It provides an
 * unpaged filtered list, editor dropdown options for one line, single-tag create, update and
 * delete, bulk generation, and reading and saving the hydro-test spec of a line. The options and
 * hydro-test calls are keyed by line id rather than by tag id. All writes require CanEdit.
 */
using Talvetix.Application.DTOs;
using Talvetix.Domain;
using Talvetix.Infrastructure.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Talvetix.Api.Controllers;

[ApiController]
[Route("api/valve-fg")]
public class ValveFgController : ControllerBase
{
    private readonly ValveFgService _fg;
    public ValveFgController(ValveFgService fg) => _fg = fg;

    /// <summary>
    /// Unlike the heat-entry list this one is not paged, and every filter is optional.
    /// </summary>
    [HttpGet]
    public Task<List<ValveFgDto>> List([FromQuery] int? salesOrderId, [FromQuery] int? lineId,
        [FromQuery] HeatStatus? status, [FromQuery] string? search, CancellationToken ct)
        => _fg.ListAsync(salesOrderId, lineId, status, search, ct);

    /// <summary>Dropdown options for the editor grid of one line.</summary>
    [HttpGet("options")]
    public Task<ValveFgOptions> Options([FromQuery] int lineId, CancellationToken ct)
        => _fg.OptionsAsync(lineId, ct);

    /// <summary>
    /// Create and Update share SaveAsync, told apart by a null id versus the route id.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = Policies.CanEdit)]
    public Task<ValveFgDto> Create(SaveValveFgRequest req, CancellationToken ct) => _fg.SaveAsync(null, req, ct);

    [HttpPut("{id:int}")]
    [Authorize(Policy = Policies.CanEdit)]
    public Task<ValveFgDto> Update(int id, SaveValveFgRequest req, CancellationToken ct) => _fg.SaveAsync(id, req, ct);

    [HttpDelete("{id:int}")]
    [Authorize(Policy = Policies.CanEdit)]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        await _fg.DeleteAsync(id, ct);
        return NoContent();
    }

    /// <summary>"Auto Generate": create FG tags; returns how many were created.</summary>
    [HttpPost("generate")]
    [Authorize(Policy = Policies.CanEdit)]
    public async Task<object> Generate(GenerateValveFgRequest req, CancellationToken ct)
    {
        // The count is returned as {"created": n} rather than the new tags themselves.
        var created = await _fg.GenerateAsync(req, ct);
        return new { created };
    }

    /// <summary>Read the hydro-test spec of a line.</summary>
    [HttpGet("hydro-test/{lineId:int}")]
    public Task<HydroTestSpecDto> GetHydro(int lineId, CancellationToken ct) => _fg.GetHydroAsync(lineId, ct);

    /// <summary>Save the hydro-test spec of a line.</summary>
    [HttpPut("hydro-test/{lineId:int}")]
    [Authorize(Policy = Policies.CanEdit)]
    public Task<HydroTestSpecDto> SaveHydro(int lineId, HydroTestSpecDto dto, CancellationToken ct)
        => _fg.SaveHydroAsync(lineId, dto, ct);
}
