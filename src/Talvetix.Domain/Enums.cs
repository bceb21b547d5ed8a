/*
 * The domain's enumerations. A heat entry and a Valve FG unit share HeatStatus: NotStarted until
 * offered, Offered while the offer waits for its result, then Completed (approved) or Rejected.
 */
namespace Talvetix.Domain;

public enum HeatStatus { NotStarted, Offered, Completed, Rejected }
public enum OfferType { RawMaterial, Valve }
public enum OfferStatus { Open, Closed, Cancelled }
public enum OfferLineResult { Pending, Approved, Rejected }
public enum SalesOrderStatus { InProgress, Closed }
public enum SalesOrderSource { Manual, DataSheet }
public enum UserRole { Admin, QaEngineer, DataEntry }
public enum PartCategory { RawMaterial, ValveFg }
/// <summary>Which Valve FG column a part feeds; None for parts that feed none.</summary>
public enum FgRole { None, Body, Cover, Stem, Plug }
public enum InstrumentKind { PressureGauge, Timer }
public enum RemarkCategory { Rmo, Hydro }
