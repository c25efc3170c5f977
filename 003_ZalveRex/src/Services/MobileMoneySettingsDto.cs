/*
 * Mobile-money settings as the settings calls return them; TestMode and IsPractice default to
 * false.
 */
namespace ZalveRex.Services;

public sealed record MobileMoneySettingsDto
(
    bool Enabled,
    string Provider,
    string? Email,
    bool HasKey,
    string? KeyHint,
    bool IsTestMode,
    bool TestMode = false,
    bool IsPractice = false
);
