/*
 * Snapshot bundling sales settings, phones, today's count and total, and sales awaiting checks.
 */
namespace ZalveRex.Services;

public sealed record PhoneSalesOverviewDto(
    PhoneSalesSettingsDto Settings, IReadOnlyList<SalesPhoneDto> Phones,
    int SalesToday, decimal TotalToday,
    IReadOnlyList<PhoneSaleToCheckDto> ToCheck);
