/*
 * Exposes HTTP create, read, update and delete endpoints for reference data, passing each request
 * straight to an injected service and returning its result. A generic abstract base supplies the
 * list, get, create, update and delete actions, and each small derived class fixes only the entity
 * type and the URL prefix. Parts, bills of material and lookups have their own controllers because
 * they exchange DTOs instead of entities. Reads carry no policy attribute, while every create,
 * update and delete in this file requires the CanApprove policy.
 */
using Talvetix.Application.DTOs;
using Talvetix.Domain.Entities;
using Talvetix.Infrastructure.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Talvetix.Api.Controllers;

/// <summary>
/// The [ApiController] attribute on the base is inherited, so derived controllers get body binding
/// for T and automatic model-state responses without repeating it.
/// </summary>
[ApiController]
public abstract class SimpleMasterController<T> : ControllerBase where T : MasterEntity, new()
{
    private readonly SimpleMasterService<T> _service;

    /// <summary>
    /// A SimpleMasterService&lt;T&gt; must be registered for each T the derived controllers use, or
    /// those controllers cannot be constructed.
    /// </summary>
    protected SimpleMasterController(SimpleMasterService<T> service) => _service = service;

    /// <summary>
    /// includeInactive defaults to true, so a caller must add includeInactive=false to pass false
    /// on to the service; an absent search arrives as null.
    /// </summary>
    [HttpGet]
    public Task<List<T>> List([FromQuery] string? search, [FromQuery] bool includeInactive = true, CancellationToken ct = default)
        => _service.ListAsync(search, includeInactive, ct);

    /// <summary>
    /// The int constraint means a path like api/masters/customers/abc never matches this action.
    /// </summary>
    [HttpGet("{id:int}")]
    public Task<T> Get(int id, CancellationToken ct) => _service.GetAsync(id, ct);

    /// <summary>
    /// Create and Update share one SaveAsync call and differ only in the id argument: null for
    /// Create, the route value for Update.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = Policies.CanApprove)]
    public Task<T> Create(T input, CancellationToken ct) => _service.SaveAsync(null, input, ct);

    [HttpPut("{id:int}")]
    [Authorize(Policy = Policies.CanApprove)]
    public Task<T> Update(int id, T input, CancellationToken ct) => _service.SaveAsync(id, input, ct);

    [HttpDelete("{id:int}")]
    [Authorize(Policy = Policies.CanApprove)]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        await _service.DeleteAsync(id, ct);
        // A successful delete answers 204 with no body instead of returning the removed record.
        return NoContent();
    }
}

/// <summary>
/// Each derived controller needs only a route and a constructor, because every action comes from
/// the base; customers are served at api/masters/customers, api/masters/customers/5 and so on.
/// </summary>
[Route("api/masters/customers")]
public class CustomersController : SimpleMasterController<Customer>
{
    public CustomersController(SimpleMasterService<Customer> s) : base(s) { }
}

[Route("api/masters/suppliers")]
public class SuppliersController : SimpleMasterController<Supplier>
{
    public SuppliersController(SimpleMasterService<Supplier> s) : base(s) { }
}

[Route("api/masters/material-grades")]
public class MaterialGradesController : SimpleMasterController<MaterialGrade>
{
    public MaterialGradesController(SimpleMasterService<MaterialGrade> s) : base(s) { }
}

[Route("api/masters/sizes")]
public class SizesController : SimpleMasterController<ValveSize>
{
    public SizesController(SimpleMasterService<ValveSize> s) : base(s) { }
}

[Route("api/masters/classes")]
public class ClassesController : SimpleMasterController<PressureClass>
{
    public ClassesController(SimpleMasterService<PressureClass> s) : base(s) { }
}

[Route("api/masters/quality-engineers")]
public class QualityEngineersController : SimpleMasterController<QualityEngineer>
{
    public QualityEngineersController(SimpleMasterService<QualityEngineer> s) : base(s) { }
}

[Route("api/masters/tpi-members")]
public class TpiMembersController : SimpleMasterController<TpiMember>
{
    public TpiMembersController(SimpleMasterService<TpiMember> s) : base(s) { }
}

[Route("api/masters/instruments")]
public class InstrumentsController : SimpleMasterController<Instrument>
{
    public InstrumentsController(SimpleMasterService<Instrument> s) : base(s) { }
}

[Route("api/masters/remark-templates")]
public class RemarkTemplatesController : SimpleMasterController<RemarkTemplate>
{
    public RemarkTemplatesController(SimpleMasterService<RemarkTemplate> s) : base(s) { }
}

/// <summary>
/// Parts take a SavePartRequest and return PartDto rather than the entity, and offer neither a
/// single-item GET nor a search filter.
/// </summary>
[ApiController]
[Route("api/masters/parts")]
public class PartsController : ControllerBase
{
    private readonly PartService _parts;
    public PartsController(PartService parts) => _parts = parts;

    [HttpGet]
    public Task<List<PartDto>> List([FromQuery] bool includeInactive = true, CancellationToken ct = default)
        => _parts.ListAsync(includeInactive, ct);

    [HttpPost]
    [Authorize(Policy = Policies.CanApprove)]
    public Task<PartDto> Create(SavePartRequest req, CancellationToken ct) => _parts.SaveAsync(null, req, ct);

    [HttpPut("{id:int}")]
    [Authorize(Policy = Policies.CanApprove)]
    public Task<PartDto> Update(int id, SavePartRequest req, CancellationToken ct) => _parts.SaveAsync(id, req, ct);

    [HttpDelete("{id:int}")]
    [Authorize(Policy = Policies.CanApprove)]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        await _parts.DeleteAsync(id, ct);
        return NoContent();
    }
}

/// <summary>
/// Bills of material follow the same shape as parts and add a GET by id.
/// </summary>
[ApiController]
[Route("api/masters/boms")]
public class BomsController : ControllerBase
{
    private readonly BomService _boms;
    public BomsController(BomService boms) => _boms = boms;

    [HttpGet]
    public Task<List<BomDto>> List([FromQuery] bool includeInactive = true, CancellationToken ct = default)
        => _boms.ListAsync(includeInactive, ct);

    [HttpGet("{id:int}")]
    public Task<BomDto> Get(int id, CancellationToken ct) => _boms.GetAsync(id, ct);

    [HttpPost]
    [Authorize(Policy = Policies.CanApprove)]
    public Task<BomDto> Create(SaveBomRequest req, CancellationToken ct) => _boms.SaveAsync(null, req, ct);

    [HttpPut("{id:int}")]
    [Authorize(Policy = Policies.CanApprove)]
    public Task<BomDto> Update(int id, SaveBomRequest req, CancellationToken ct) => _boms.SaveAsync(id, req, ct);

    [HttpDelete("{id:int}")]
    [Authorize(Policy = Policies.CanApprove)]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        await _boms.DeleteAsync(id, ct);
        return NoContent();
    }
}

/// <summary>
/// A single unfiltered GET returns everything in one LookupsDto.
/// </summary>
[ApiController]
[Route("api/lookups")]
public class LookupsController : ControllerBase
{
    private readonly LookupService _lookups;
    public LookupsController(LookupService lookups) => _lookups = lookups;

    [HttpGet]
    public Task<LookupsDto> Get(CancellationToken ct) => _lookups.GetAsync(ct);
}
