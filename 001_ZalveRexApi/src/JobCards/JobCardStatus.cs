namespace ZalveRex.Api.JobCards;

public enum JobCardStatus
{
    /// <summary>
    /// Stored as numbers, so never renumber a state.
    /// </summary>
    Draft = 0,       // being written - parts and labour added, not yet asked for
    Sent = 1,        // out to the customer for approval
    Approved = 2,    // the customer said yes - finished work, waiting on the bill
    Invoiced = 3,    // rung up as a Sale - terminal
    Cancelled = 4,   // the car did not come in, or the work did not happen - terminal
}
