namespace ZalveRex.Api.Users;

/// <summary>
/// The role a user may hold.
///
/// The explicit values are the stored contract - they must stay exactly as they are, or
/// every existing user row changes meaning.
/// </summary>
public enum UserRole
{
    /// <summary>
    /// Admin is 0, so a row with no role set reads as Admin.
    /// </summary>
    Admin = 0,
    Cashier = 1,
    Manager = 2,
    Waiter = 3,
    Worker = 4,
    Staff = 5,
}
