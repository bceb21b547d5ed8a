/*
 * Serves user accounts under api/users for admins only, passing each call to UserService.
 */
using Talvetix.Application.DTOs;
using Talvetix.Infrastructure.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Talvetix.Api.Controllers;

[ApiController]
[Route("api/users")]
[Authorize(Policy = Policies.Admin)]
public class UsersController : ControllerBase
{
    private readonly UserService _users;
    public UsersController(UserService users) => _users = users;

    [HttpGet]
    public Task<List<UserDto>> List(CancellationToken ct) => _users.ListAsync(ct);

    [HttpPost]
    public Task<UserDto> Create(SaveUserRequest req, CancellationToken ct) => _users.SaveAsync(null, req, ct);

    [HttpPut("{id:int}")]
    public Task<UserDto> Update(int id, SaveUserRequest req, CancellationToken ct) => _users.SaveAsync(id, req, ct);

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        await _users.DeleteAsync(id, ct);
        return NoContent();
    }
}
