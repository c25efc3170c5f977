/*
 * Declares fiscal document kinds, fiscal modes and signing statuses, each numbered explicitly from
 * zero.
 */
namespace ZalveRex.Api.Fiscal;

public enum FiscalDocumentKind
{
    Sale = 0,
    CreditNote = 1,
}

public enum FiscalMode
{
    Off = 0,
    Test = 1,
    Live = 2,
}

public enum FiscalStatus
{
    Pending = 0,
    Signed = 1,
    Failed = 2,
}
