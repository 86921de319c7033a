/*
 * Reports licensing state through an async contract; the free implementation answers at once, with
 * no lookup.
 */
namespace Lornelix.Core;

public sealed record LicenseState(bool IsLicensed, string Edition);

public interface ILicenseService
{
    Task<LicenseState> GetStateAsync(CancellationToken ct);
}

/// <summary>
/// Concede todos os recursos.
/// </summary>
public sealed class FreeLicenseService : ILicenseService
{
    public Task<LicenseState> GetStateAsync(CancellationToken ct)
    {
        // Cancellation is still checked, so a cancelled caller gets an exception rather than a
        // result.
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(new LicenseState(true, "Gratuita"));
    }
}
