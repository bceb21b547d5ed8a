/*
 * Two positional records form a parent-and-children shape: one test specification per order line,
 * holding a list of instrument records tagged by kind.
 */
using System;
using System.Collections.Generic;
using Talvetix.Domain;                       // InstrumentKind

namespace Talvetix.Application.DTOs;

/// <summary>
/// Pressures and durations are plain strings, so no unit or range is checked here; record equality
/// compares Instruments by list reference, not contents.
/// </summary>
public record HydroTestSpecDto(
    int SalesOrderLineId,

    string ShellCycle1Pressure,
    string ShellCycle1Duration,
    string ShellCycle2Pressure,
    string ShellCycle2Duration,

    string SeatPressure,
    string SeatDuration,
    string ActuatorPressure,
    string ActuatorDuration,

    string LpSeatAirPressure,
    string LpSeatAirDuration,

    string HpGasShellPressure,
    string HpGasShellDuration,
    string HpGasSeatPressure,
    string HpGasSeatDuration,

    string TestOrientationVds,
    string ActualTestOrientation,

    List<HydroInstrumentDto> Instruments   // child lines
);

/// <summary>
/// Everything after Kind is nullable, so an instrument line may carry only its kind.
/// </summary>
public record HydroInstrumentDto(
    InstrumentKind Kind,
    int? InstrumentId,
    string? SerialNo,
    string? Range,
    DateOnly? DueDate
);
