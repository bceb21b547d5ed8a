/*
 * One page of a list with the total count of rows that matched before paging.
 */
namespace Talvetix.Application.Abstractions;

public record PagedResult<T>(List<T> Items, int Total);
