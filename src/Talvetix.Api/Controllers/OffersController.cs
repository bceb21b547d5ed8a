/*
 * Serves inspection offers under api/offers through the offer service. Creating an offer requires
 * CanEdit, while correcting, cancelling and recording results are POSTs to sub-paths of an
 * existing offer and require CanApprove. The read endpoints give a filtered paged list, one offer,
 * the context for a new offer on a line, and pending results.
 */
using Talvetix.Application.DTOs;
using Talvetix.Domain;
using Talvetix.Infrastructure.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Talvetix.Api.Controllers;

[ApiController]
[Route("api/offers")]
public class OffersController : ControllerBase
{
    private readonly OfferService _offers;
    public OffersController(OfferService offers) => _offers = offers;

    /// <summary>
    /// includeCancelled defaults to false, page to 0 and pageSize to 20; every other filter is null
    /// when absent.
    /// </summary>
    [HttpGet]
    public Task<Application.Abstractions.PagedResult<OfferListItem>> List(
        [FromQuery] OfferType? type, [FromQuery] OfferStatus? status, [FromQuery] int? salesOrderId,
        [FromQuery] DateOnly? from, [FromQuery] DateOnly? to, [FromQuery] string? search,
        [FromQuery] bool includeCancelled = false, [FromQuery] int page = 0, [FromQuery] int pageSize = 20,
        CancellationToken ct = default)
        => _offers.ListAsync(type, status, salesOrderId, from, to, search, includeCancelled, page, pageSize, ct);

    [HttpGet("{id:int}")]
    public Task<OfferDto> Get(int id, CancellationToken ct) => _offers.GetAsync(id, ct);

    /// <summary>
    /// The int constraint on {id:int} keeps api/offers/context from reaching Get. type and lineId
    /// are non-nullable and take their default values when omitted, while partId and excludeOfferId
    /// stay null unless given.
    /// </summary>
    [HttpGet("context")]
    public Task<OfferContextDto> Context(
        [FromQuery] OfferType type, [FromQuery] int lineId, [FromQuery] int? partId,
        [FromQuery] int? excludeOfferId, CancellationToken ct)
        => _offers.ContextAsync(type, lineId, partId, excludeOfferId, ct);

    [HttpGet("pending-results")]
    public Task<List<PendingResultDto>> PendingResults(CancellationToken ct) => _offers.PendingResultsAsync(ct);

    [HttpPost]
    [Authorize(Policy = Policies.CanEdit)]
    public Task<OfferDto> Create(CreateOfferRequest req, CancellationToken ct) => _offers.CreateAsync(req, ct);

    [HttpPost("{id:int}/correct")]
    [Authorize(Policy = Policies.CanApprove)]
    public Task<OfferDto> Correct(int id, CorrectOfferRequest req, CancellationToken ct) => _offers.CorrectAsync(id, req, ct);

    [HttpPost("{id:int}/cancel")]
    [Authorize(Policy = Policies.CanApprove)]
    public Task<OfferDto> Cancel(int id, CancelOfferRequest req, CancellationToken ct) => _offers.CancelAsync(id, req, ct);

    [HttpPost("{id:int}/results")]
    [Authorize(Policy = Policies.CanApprove)]
    public Task<OfferDto> Results(int id, RecordResultsRequest req, CancellationToken ct) => _offers.RecordResultsAsync(id, req, ct);

    /// <summary>
    /// Print is a POST and returns the offer DTO that PrintAsync produces.
    /// </summary>
    [HttpPost("{id:int}/print")]
    public Task<OfferDto> Print(int id, CancellationToken ct) => _offers.PrintAsync(id, ct);
}
