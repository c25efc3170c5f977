/*
 * Serves a read-only GET /vehicles route listing each vehicle make with its model names, makes and
 * models both sorted by name.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Vehicles;

public static class VehicleEndpoints
{
    public static IEndpointRouteBuilder MapVehicleEndpoints(this IEndpointRouteBuilder app)
    {
        // No-tracking suits this read-only query, and the projection keeps loaded data to names
        // only.
        app.MapGet("/vehicles", async (DaltanoDbContext db, CancellationToken cancellationToken) =>
            Results.Ok(await db.VehicleMakes
                .AsNoTracking()
                .OrderBy(m => m.Name)
                .Select(m => new VehicleMakeResponse(
                    m.Name,
                    m.Models
                        .OrderBy(model => model.Name)
                        .Select(model => model.Name)
                        .ToList()))
                .ToListAsync(cancellationToken)));

        // Returning the builder lets callers chain more mappings.
        return app;
    }
}
