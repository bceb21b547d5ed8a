/*
 * Builds one dashboard snapshot by running a series of awaited queries on a single database
 * context: headline counts, grouped chart data and short top lists. The queries run one after
 * another because an EF Core context does not allow overlapping operations. Monthly offer counts
 * and per-part quantities come back grouped from the database and are pivoted in memory into fixed
 * chart shapes. SalesOrderService supplies progress percentages for the newest open orders, and
 * OfferService supplies the recent-offer projection and the pending results, so the final DTO
 * combines both.
 */
using Talvetix.Application.DTOs;
using Talvetix.Domain;
using Talvetix.Domain.Entities;
using Talvetix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Talvetix.Infrastructure.Services;

public class DashboardService(AppDbContext db, SalesOrderService salesOrders, OfferService offers)
{
    public async Task<DashboardDto> GetAsync(CancellationToken ct)
    {
        // Uses the server's local clock, so the month boundary follows the machine's time zone;
        // day 17 of any month gives monthStart as day 1 of that month.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var monthStart = new DateOnly(today.Year, today.Month, 1);

        // ---- scalars ----
        var openSoCount = await db.SalesOrders.CountAsync(s => s.Status == SalesOrderStatus.InProgress, ct);
        // Grouping on a constant puts all open-order lines into one group, so the count and
        // quantity sum come from one query; with no open lines there is no group, the result is
        // null, and the assembly below falls back to 0.
        var orderAgg = await db.SalesOrderLines
            .Where(l => l.SalesOrder.Status == SalesOrderStatus.InProgress)
            .GroupBy(_ => 1)
            .Select(g => new { Count = g.Count(), Qty = g.Sum(l => l.OrderQty) })
            .FirstOrDefaultAsync(ct);

        // Covers heat entries of every order status, unlike partRows below; statuses with no
        // entries are missing from the dictionary and read as 0 later.
        var heatByStatus = await db.HeatEntries
            .GroupBy(h => h.Status)
            .Select(g => new { g.Key, C = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.C, ct);

        var offerByType = await db.OfferLists
            .Where(o => o.OfferDate >= monthStart && o.Status != OfferStatus.Cancelled)
            .GroupBy(o => o.Type)
            .Select(g => new { g.Key, C = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.C, ct);

        // Counts only lines still marked pending on offers that are still open.
        var pendLines = await db.OfferListLines
            .CountAsync(l => l.Result == OfferLineResult.Pending && l.OfferList.Status == OfferStatus.Open, ct);

        var valveTodo = await db.ValveFgEntries.CountAsync(v => v.Status == HeatStatus.NotStarted, ct);
        var valveDone = await db.ValveFgEntries.CountAsync(v => v.Status == HeatStatus.Completed, ct);

        // ---- charts ----
        var sixStart = monthStart.AddMonths(-5);
        // Five months before monthStart plus the current month gives six buckets, so a monthStart
        // in month 7 plots months 2 through 7.
        var perMonth = await db.OfferLists
            .Where(o => o.OfferDate >= sixStart && o.Status != OfferStatus.Cancelled)
            .GroupBy(o => new { o.OfferDate.Year, o.OfferDate.Month, o.Type })
            .Select(g => new { g.Key.Year, g.Key.Month, g.Key.Type, C = g.Count() })
            .ToListAsync(ct);

        // Emits a point for every month even when it has no rows, with zero counts; the label is
        // formatted with the current culture.
        var offersByMonth = Enumerable.Range(0, 6)
            .Select(i => sixStart.AddMonths(i))
            .Select(m => new ChartPoint(
                m.ToString("MMM yy"),
                perMonth.Where(x => x.Year == m.Year && x.Month == m.Month && x.Type == OfferType.RawMaterial).Sum(x => x.C),
                perMonth.Where(x => x.Year == m.Year && x.Month == m.Month && x.Type == OfferType.Valve).Sum(x => x.C)))
            .ToList();

        // Quantities are summed per part and status, limited to heat entries whose order is still
        // open.
        var partRows = await db.HeatEntries
            .Where(h => h.SalesOrderLine.SalesOrder.Status == SalesOrderStatus.InProgress)
            .GroupBy(h => new { h.Part.ShortName, h.Part.SortOrder, h.Status })
            .Select(g => new { g.Key.ShortName, g.Key.SortOrder, g.Key.Status, Q = g.Sum(h => h.Qty) })
            .ToListAsync(ct);

        // Orders parts by SortOrder and spreads the four listed statuses into columns; rows with
        // any other status are not counted.
        var partBars = partRows
            .GroupBy(p => new { p.ShortName, p.SortOrder })
            .OrderBy(g => g.Key.SortOrder)
            .Select(g => new PartStatusPoint(g.Key.ShortName,
                g.Where(x => x.Status == HeatStatus.NotStarted).Sum(x => x.Q),
                g.Where(x => x.Status == HeatStatus.Offered).Sum(x => x.Q),
                g.Where(x => x.Status == HeatStatus.Completed).Sum(x => x.Q),
                g.Where(x => x.Status == HeatStatus.Rejected).Sum(x => x.Q)))
            .ToList();

        // ---- top lists ----
        var recentOffers = await OfferService.Project(
            db.OfferLists.AsNoTracking().OrderByDescending(o => o.CreatedAt).Take(8)).ToListAsync(ct);

        // The cast to nullable lets Sum yield null for an order without lines, which then becomes
        // 0 instead of failing.
        var openSos = await db.SalesOrders.AsNoTracking()
            .Where(s => s.Status == SalesOrderStatus.InProgress)
            .OrderByDescending(s => s.CreatedAt)
            .Take(6)
            .Select(s => new
            {
                s.Id,
                s.SoNumber,
                Customer = s.Customer.Name,
                Qty = s.Lines.Sum(l => (decimal?)l.OrderQty) ?? 0m,
                Lines = s.Lines.Count
            })
            .ToListAsync(ct);

        var pct = await salesOrders.ProgressPctAsync(openSos.Select(s => s.Id).ToList(), ct);
        // Orders missing from the progress result get the default value of zero.
        var soProgress = openSos.Select(s => new SoProgressItem(
            s.Id, s.SoNumber, s.Customer, pct.GetValueOrDefault(s.Id), s.Qty, s.Lines)).ToList();

        // Sorting and the limit of six are applied in memory to whatever the service returns.
        var pending = (await offers.PendingResultsAsync(ct)).OrderByDescending(p => p.DaysOpen).Take(6).ToList();

        // ---- assemble (null-safe, against nullable aggregate) ----
        return new DashboardDto(
            openSoCount,
            orderAgg?.Count ?? 0,
            orderAgg?.Qty ?? 0m,
            heatByStatus.Values.Sum(),
            heatByStatus.GetValueOrDefault(HeatStatus.NotStarted),
            heatByStatus.GetValueOrDefault(HeatStatus.Offered),
            heatByStatus.GetValueOrDefault(HeatStatus.Completed),
            heatByStatus.GetValueOrDefault(HeatStatus.Rejected),
            offerByType.Values.Sum(),
            offerByType.GetValueOrDefault(OfferType.RawMaterial),
            offerByType.GetValueOrDefault(OfferType.Valve),
            pendLines,
            valveTodo,
            valveDone,
            offersByMonth,
            partBars,
            recentOffers,
            soProgress,
            pending);
    }
}
