/*
 * Immutable license snapshot; DaysRemaining is int.MaxValue for lifetime licenses.
 */
namespace LanveZa.BridaLio.Services;

public sealed record LicenseStatus(
    bool Active,
    string Plan,
    bool Lifetime,
    DateTimeOffset? ExpiresAtUtc,
    int DaysRemaining);
