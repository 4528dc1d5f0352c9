/*
 * Queries and toggles startup registration; IsSupported says whether it is available.
 */
namespace RalmeRio.Services;

public interface IStartupRegistrationService
{
    bool IsSupported { get; }
    bool IsRegistered();
    void SetRegistered(bool registered);
}
