/*
 * Serves sales orders under api/sales-orders and passes each call to the sales-order service. It
 * offers a paged, filtered list, a single order, per-part progress for one order, and create,
 * update and delete.
 */
using Talvetix.Application.DTOs;
using Talvetix.Domain;
using Talvetix.Infrastructure.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Talvetix.Api.Controllers;

[ApiController]
[Route("api/sales-orders")]
public class SalesOrdersController : ControllerBase
{
    private readonly SalesOrderService _orders;
    public SalesOrdersController(SalesOrderService orders) => _orders = orders;

    /// <summary>
    /// Every filter is optional and is passed as null when absent; page defaults to 0 and pageSize
    /// to 20.
    /// </summary>
    [HttpGet]
    public Task<Application.Abstractions.PagedResult<SalesOrderListItem>> List(
        [FromQuery] string? search, [FromQuery] SalesOrderStatus? status, [FromQuery] int? customerId,
        [FromQuery] int page = 0, [FromQuery] int pageSize = 20, CancellationToken ct = default)
        => _orders.ListAsync(search, status, customerId, page, pageSize, ct);

    [HttpGet("{id:int}")]
    public Task<SalesOrderDto> Get(int id, CancellationToken ct) => _orders.GetAsync(id, ct);

    /// <summary>
    /// Progress is returned as a list with one entry per part of the order.
    /// </summary>
    [HttpGet("{id:int}/progress")]
    public Task<List<PartProgressDto>> Progress(int id, CancellationToken ct) => _orders.PartProgressAsync(id, ct);

    /// <summary>
    /// Creating and editing require CanEdit.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = Policies.CanEdit)]
    public Task<SalesOrderDto> Create(SaveSalesOrderRequest req, CancellationToken ct) => _orders.SaveAsync(null, req, ct);

    [HttpPut("{id:int}")]
    [Authorize(Policy = Policies.CanEdit)]
    public Task<SalesOrderDto> Update(int id, SaveSalesOrderRequest req, CancellationToken ct)
        => _orders.SaveAsync(id, req, ct);

    /// <summary>
    /// Deleting requires CanApprove rather than CanEdit.
    /// </summary>
    [HttpDelete("{id:int}")]
    [Authorize(Policy = Policies.CanApprove)]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        await _orders.DeleteAsync(id, ct);
        return NoContent();
    }
}
