/*
 * Business errors carry a status code, which is 400 unless another is given, and an optional short
 * code beside the message.
 */
namespace Talvetix.Application.Abstractions;

/// <summary>Business/validation error carrying a status code.</summary>
public class AppException : Exception
{
    public int StatusCode { get; }
    public string? Code { get; }

    public AppException(string message, int statusCode = 400, string? code = null) : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }

    /// <summary>
    /// NotFound("Offer") gives "Offer not found." with 404, and Conflict uses 409 with the code
    /// conflict when none is passed.
    /// </summary>
    public static AppException NotFound(string what) => new($"{what} not found.", 404, "not_found");
    public static AppException Conflict(string message, string? code = null) => new(message, 409, code ?? "conflict");
}
