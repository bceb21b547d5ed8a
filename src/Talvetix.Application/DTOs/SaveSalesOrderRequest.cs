/*
 * Carries a request to save a sales order's header details, status and lines.
 */
using Talvetix.Domain;

namespace Talvetix.Application.DTOs;

/// <summary>
/// Only SoNumber, CustomerId, Status and Lines are non-nullable.
/// </summary>
public record SaveSalesOrderRequest(string SoNumber, int CustomerId, string? CustomerPoNo, DateOnly? DocDate, string? InspectionLotNo, string? SaDummyPoNo, string? ProjectTitle, string? ItpNo, string? ItpClause, string? EndClient, string? Remarks, SalesOrderStatus Status, List<SaveSalesOrderLine> Lines);
