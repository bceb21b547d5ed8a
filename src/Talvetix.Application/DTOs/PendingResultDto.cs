/*
 * Positional record for one offer line awaiting results; two instances are equal when all their
 * fields match.
 */
using Talvetix.Domain;

namespace Talvetix.Application.DTOs;

public record PendingResultDto(
    int OfferId,
    string OfferNo,
    OfferType Type,
    DateOnly OfferDate,
    string SoNumber,
    int LineSlNo,
    string PartName,
    int LineId,
    string HeatNo,
    string MpiNo,
    string ValveSerialNo,
    decimal Qty,
    int DaysOpen);
