namespace ZalveRex.Api.Users;

/// <summary>An error body the client reads as {"error": ...}.</summary>
public sealed record ApiProblem<T>(T Error);
