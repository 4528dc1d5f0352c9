/*
 * Pairs a success flag with an error message, which Ok leaves null and Fail sets.
 */
namespace RalmeRio.Services;

public readonly record struct InstallOperationResult(bool Success, string? ErrorMessage)
{
    public static InstallOperationResult Ok() => new(true, null);

    public static InstallOperationResult Fail(string errorMessage) => new(false, errorMessage);
}
