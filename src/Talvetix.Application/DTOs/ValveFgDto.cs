/*
 * Declares a positional record for one finished valve's data, importing the domain namespace for
 * the HeatStatus type of Status.
 */
using Talvetix.Domain;

namespace Talvetix.Application.DTOs;

/// <summary>
/// Body, cover, stem and plug each pair a nullable heat entry id with a heat number, and either can
/// be null; record equality compares every field.
/// </summary>
public record ValveFgDto(
    int Id, int SalesOrderLineId, int LineSlNo,
    int? PoSlNo, string? Description, string? ValveSerialNo, string? ValveTagNo,
    int? BodyHeatEntryId, string? BodyHeatNo, string? BodyMpiNo, string? BodyRtNo,
    int? CoverHeatEntryId, string? CoverHeatNo, string? CoverMpiNo,
    int? StemHeatEntryId, string? StemHeatNo,
    int? PlugHeatEntryId, string? PlugHeatNo, string? PlugMpiNo,
    string? PaintProcedureNo, string? PaintSystem, string? PackingProcedure, string? PackingListNo,
    decimal Qty, HeatStatus Status, DateOnly? ProcessDate, string? Remarks,
    string? OfferNo, int? OfferId, string? SoNumber);
