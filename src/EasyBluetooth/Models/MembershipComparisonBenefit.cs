/*
 * Pairs a benefit key with flags for the membership tiers that include it.
 */
namespace EasyBluetooth.Models;

public sealed record MembershipComparisonBenefit(
    string Key,
    bool IncludedInFree,
    bool IncludedInVip,
    bool IncludedInAddon24G);
