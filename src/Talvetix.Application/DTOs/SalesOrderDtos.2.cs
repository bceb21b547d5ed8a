/*
 * Two immutable records that hand computed dashboard figures and company settings out of the
 * application layer. Neither holds any logic, so every value arrives already worked out by
 * whatever builds it.
 */
namespace Talvetix.Application.DTOs;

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

public record CompanySettingDto(
    string CompanyName, string ShortName, string Address, string Phone, string Email,
    string QaSignatureCaption, string CustomerSignatureCaption, string DefaultEndClient,
    int FyStartMonth, string RmoPrefix, string HydroPrefix, int SerialDigits,
    string DefaultTestOrientation);
