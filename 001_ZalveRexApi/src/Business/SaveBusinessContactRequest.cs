/*
 * Carries a business contact phone and town, plus an optional business name.
 */
namespace ZalveRex.Api.Business;

public sealed record SaveBusinessContactRequest(string Phone, string Town, string? BusinessName = null);
