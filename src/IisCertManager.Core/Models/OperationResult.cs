/*
 * Outcome of an action: a success flag, a short message, and optional details such as an exception
 * message.
 */
namespace IisCertManager.Core.Models;

public sealed record OperationResult(bool Success, string Message, string? Details)
{
    public static OperationResult Ok(string message, string? details) => new(true, message, details);

    public static OperationResult Fail(string message, string? details) => new(false, message, details);
}
