/*
 * Immutable positional records carry dashboard data: the computed dashboard figures, inspection
 * offer register rows, labelled chart values, per-part status counts and sales-order progress
 * summaries, with no logic beyond record value equality.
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

/// <summary>
/// Counts are ints while ValvesOrdered is decimal, so ordered valve quantities need not be whole
/// numbers.
/// </summary>
public record DashboardDto(
    int OpenSalesOrders, int TotalLines, decimal ValvesOrdered, int HeatEntries,
    int NotStarted, int InProcess, int Completed, int Rejected,
    int OffersThisMonth, int RmoOffersThisMonth, int HydroOffersThisMonth,
    int PendingResults, int ValvesReadyForHydro, int ValvesTested,
    List<ChartPoint> MonthlyOffers, List<PartStatusPoint> PartStatus,
    List<OfferListItem> RecentOffers, List<SoProgressItem> SoProgress,
    List<PendingResultDto> OldestPending);
