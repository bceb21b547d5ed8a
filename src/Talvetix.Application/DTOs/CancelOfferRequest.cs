/*
 * Carries only the reason given when an offer is cancelled.
 */
namespace Talvetix.Application.DTOs;
public record CancelOfferRequest(string Reason);
