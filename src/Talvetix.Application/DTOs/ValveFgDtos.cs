/*
 * Positional records carry finished-valve data: a save request with optional heat-entry links, a
 * batch generation request, and heat choices grouped by body, cover, stem and plug.
 */
namespace Talvetix.Application.DTOs;

public record SaveValveFgRequest(
    int SalesOrderLineId,
    string ValveSerialNo,
    string ValveTagNo,
    int? BodyHeatEntryId,
    int? CoverHeatEntryId,
    int? StemHeatEntryId,
    int? PlugHeatEntryId,
    string? PlugHeatNo,
    string? PlugMpiNo,
    string? PaintProcedureNo,
    string? PaintSystem,
    string? PackingProcedure,
    string? PackingListNo,
    decimal Qty,
    string? Remarks);

/// <summary>
/// StartTag is nullable while StartSerial is not, so a batch may omit a tag starting number.
/// </summary>
public record GenerateValveFgRequest(
    int SalesOrderLineId,
    string SerialPrefix,
    int StartSerial,
    int Count,
    string TagPrefix,
    int? StartTag);

public record ValveFgOptions(
    List<HeatOption> Body,
    List<HeatOption> Cover,
    List<HeatOption> Stem,
    List<HeatOption> Plug);

public record HeatOption(
    int Id,
    string HeatNo,
    string MpiNo,
    string RtNo,
    string PartName,
    decimal Qty);
