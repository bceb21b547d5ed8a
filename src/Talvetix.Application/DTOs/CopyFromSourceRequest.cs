/*
 * Immutable positional record; SalesOrderLineId is null when no source order line is named.
 */
namespace Talvetix.Application.DTOs
{
    public record CopyFromSourceRequest(
        int SalesOrderId,
        int PartId,
        int? SalesOrderLineId);
}
