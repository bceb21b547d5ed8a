/*
 * Immutable positional records carry dashboard data: inspection offer register rows, labelled
 * chart values, per-part status counts and sales-order progress summaries, with no logic beyond
 * record value equality.
 */
using Talvetix.Domain;

namespace Talvetix.Application.DTOs;

public record OfferRegisterRow(
    int Id,
    string OfferNo,
    int Revision,
    OfferType Type,
    DateOnly OfferDate,
    string SoNumber,
    int LineSlNo,
    string PartName,
    string CustomerName,
    decimal OfferingQty,
    int Approved,
    int Rejected,
    int Pending,
    OfferStatus Status,
    string QualityEngineerName,
    string TpiMemberName,
    string Heats);

/// <summary>
/// Value2 defaults to 0, so a single-series point needs only a label and value.
/// </summary>
public record ChartPoint(string Label, decimal Value, decimal Value2 = 0);
public record PartStatusPoint(string Part, decimal NotStarted, decimal InProcess, decimal Completed, decimal Rejected);
public record SoProgressItem(int Id, string SoNumber, string CustomerName, int ProgressPct, decimal TotalQty, int Lines);
