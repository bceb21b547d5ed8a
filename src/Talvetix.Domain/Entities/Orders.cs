/*
 * Sales orders and what is recorded against their lines: heat entries, Valve FG units, hydro-test
 * settings and inspection offer lists.
 */
namespace Talvetix.Domain.Entities;

public class SalesOrder : BaseEntity
{
    public string SoNumber { get; set; } = "";
    public int CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;
    public string? CustomerPoNo { get; set; }
    public DateOnly? DocDate { get; set; }
    public string? InspectionLotNo { get; set; }
    public string? SaDummyPoNo { get; set; }
    public string? ProjectTitle { get; set; }
    public string? ItpNo { get; set; }
    public string? ItpClause { get; set; }
    public string? EndClient { get; set; }
    public string? Remarks { get; set; }
    public SalesOrderStatus Status { get; set; }
    public SalesOrderSource Source { get; set; }
    public int? DataSheetUploadId { get; set; }
    public List<SalesOrderLine> Lines { get; set; } = new();
}

public class SalesOrderLine : BaseEntity
{
    public int SalesOrderId { get; set; }
    public SalesOrder SalesOrder { get; set; } = null!;
    public int SlNo { get; set; }
    public int? PoSlNo { get; set; }
    public string Description { get; set; } = "";
    public string? GadRefNo { get; set; }
    public string? DataSheetNo { get; set; }
    public string? TagNo { get; set; }
    public string? Size { get; set; }
    public string? PressureClass { get; set; }
    public string? MaterialGrade { get; set; }
    public decimal OrderQty { get; set; }
    public int? BomId { get; set; }
    public Bom? Bom { get; set; }
    public HydroTestSpec? HydroTest { get; set; }
}

public class HeatEntry : BaseEntity
{
    public int SalesOrderLineId { get; set; }
    public SalesOrderLine SalesOrderLine { get; set; } = null!;
    public int PartId { get; set; }
    public Part Part { get; set; } = null!;
    public string HeatNo { get; set; } = "";
    public string? MpiNo { get; set; }
    public string? RtNo { get; set; }
    public string? HtbNo { get; set; }
    public string? ItpClass { get; set; }
    public decimal Qty { get; set; }
    public string? MaterialGrade { get; set; }
    public int? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public HeatStatus Status { get; set; }
    public DateOnly? ProcessDate { get; set; }
    public int? SourceHeatEntryId { get; set; }
    public HeatEntry? SourceHeatEntry { get; set; }
    public string FinancialYear { get; set; } = "";
    public string? Remarks { get; set; }
}

public class ValveFgEntry : BaseEntity
{
    public int SalesOrderLineId { get; set; }
    public SalesOrderLine SalesOrderLine { get; set; } = null!;
    public string ValveSerialNo { get; set; } = "";
    public string? ValveTagNo { get; set; }
    public int? BodyHeatEntryId { get; set; }
    public HeatEntry? BodyHeatEntry { get; set; }
    public int? CoverHeatEntryId { get; set; }
    public HeatEntry? CoverHeatEntry { get; set; }
    public int? StemHeatEntryId { get; set; }
    public HeatEntry? StemHeatEntry { get; set; }
    public int? PlugHeatEntryId { get; set; }
    public HeatEntry? PlugHeatEntry { get; set; }
    public string? PlugHeatNo { get; set; }
    public string? PlugMpiNo { get; set; }
    public string? PaintProcedureNo { get; set; }
    public string? PaintSystem { get; set; }
    public string? PackingProcedure { get; set; }
    public string? PackingListNo { get; set; }
    public decimal Qty { get; set; }
    public HeatStatus Status { get; set; }
    public DateOnly? ProcessDate { get; set; }
    public string? Remarks { get; set; }
}

public class HydroTestSpec : BaseEntity
{
    public int SalesOrderLineId { get; set; }
    public string? ShellCycle1Pressure { get; set; }
    public string? ShellCycle1Duration { get; set; }
    public string? ShellCycle2Pressure { get; set; }
    public string? ShellCycle2Duration { get; set; }
    public string? SeatPressure { get; set; }
    public string? SeatDuration { get; set; }
    public string? ActuatorPressure { get; set; }
    public string? ActuatorDuration { get; set; }
    public string? LpSeatAirPressure { get; set; }
    public string? LpSeatAirDuration { get; set; }
    public string? HpGasShellPressure { get; set; }
    public string? HpGasShellDuration { get; set; }
    public string? HpGasSeatPressure { get; set; }
    public string? HpGasSeatDuration { get; set; }
    public string? TestOrientationVds { get; set; }
    public string? ActualTestOrientation { get; set; }
    public List<HydroTestInstrument> Instruments { get; set; } = new();
}

public class HydroTestInstrument : BaseEntity
{
    public int HydroTestSpecId { get; set; }
    public InstrumentKind Kind { get; set; }
    public int? InstrumentId { get; set; }
    public string SerialNo { get; set; } = "";
    public string? Range { get; set; }
    public DateOnly? DueDate { get; set; }
}

public class OfferList : BaseEntity
{
    public OfferType Type { get; set; }
    public string OfferNo { get; set; } = "";
    public int SequenceNo { get; set; }
    public int Revision { get; set; }
    public int SalesOrderId { get; set; }
    public SalesOrder SalesOrder { get; set; } = null!;
    public int SalesOrderLineId { get; set; }
    public SalesOrderLine SalesOrderLine { get; set; } = null!;
    public int? PartId { get; set; }
    public Part? Part { get; set; }
    public DateOnly OfferDate { get; set; }
    public bool WithAnnexure { get; set; }
    public int? RemarkTemplateId { get; set; }
    public string? RemarksText { get; set; }
    public int? QualityEngineerId { get; set; }
    public QualityEngineer? QualityEngineer { get; set; }
    public int? TpiMemberId { get; set; }
    public TpiMember? TpiMember { get; set; }
    public OfferStatus Status { get; set; }
    public decimal OrderQty { get; set; }
    public decimal AlreadyOfferedQty { get; set; }
    public decimal OfferingQty { get; set; }
    public decimal PendingQty { get; set; }
    public string? CancelReason { get; set; }
    public DateTime? CancelledAt { get; set; }
    public int PrintCount { get; set; }
    public DateTime? LastPrintedAt { get; set; }
    public List<OfferListLine> Lines { get; set; } = new();
}

public class OfferListLine : BaseEntity
{
    public int OfferListId { get; set; }
    public OfferList OfferList { get; set; } = null!;
    public int SlNo { get; set; }
    public int? HeatEntryId { get; set; }
    public HeatEntry? HeatEntry { get; set; }
    public int? ValveFgEntryId { get; set; }
    public ValveFgEntry? ValveFgEntry { get; set; }
    public string? HeatNo { get; set; }
    public string? MpiNo { get; set; }
    public string? RtNo { get; set; }
    public string? HtbNo { get; set; }
    public string? SupplierName { get; set; }
    public string? ValveSerialNo { get; set; }
    public string? ValveTagNo { get; set; }
    public string? CoverHeatNo { get; set; }
    public string? CoverMpiNo { get; set; }
    public string? StemHeatNo { get; set; }
    public decimal Qty { get; set; }
    public OfferLineResult Result { get; set; }
    public DateOnly? ResultDate { get; set; }
    public string? ResultRemarks { get; set; }
}
