/*
 * Request and response shapes for the pharmacy routes: nullable request fields let the handlers
 * report each missing value as a validation error, and BatchResponse carries computed days-left
 * and stock value per batch.
 */
namespace ZalveRex.Api.Pharmacy;

public sealed record PrescriptionRequest(string? PatientName, string? PrescriberName, string? Reference, string? Note);
public sealed record BatchResponse(Guid Id, Guid ProductId, long ProductNumber, string ProductName, string? BatchNumber, DateOnly ExpiryDate, int DaysLeft, decimal Quantity, decimal ReceivedQuantity, decimal Value, string ShopName, DateTimeOffset ReceivedAt);
public sealed record OpeningBatchRequest(Guid? ProductId, string? BatchNumber, DateOnly? ExpiryDate, decimal? Quantity);
public sealed record LooseUnitRequest(string? UnitName, decimal? UnitsPerPack, decimal? Price);
public sealed record PrescriptionCheckRequest(IReadOnlyList<Guid> ProductIds);
