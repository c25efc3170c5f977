namespace ZalveRex.Api.Vehicles;

// One car the shop has seen, as looked up and saved by plate.
public sealed record CustomerVehicleResponse(
    string Plate,
    string Make,
    string? Model,
    int? Year,
    Guid? CustomerId,
    string? CustomerName,
    string? CustomerPhone,
    string? Note);

/// <summary>
/// The plate comes from the route, not the body, and is the only thing that picks the car.
/// </summary>
public sealed record SaveCustomerVehicleRequest(
    string Make,
    string? Model,
    int? Year,
    Guid? CustomerId,
    string? Note);
