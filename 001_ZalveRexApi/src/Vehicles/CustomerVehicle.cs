namespace ZalveRex.Api.Vehicles;

using ZalveRex.Api.Customers;

// A car the shop has seen, kept under its normalized plate.
public sealed class CustomerVehicle
{
    /// <summary>
    /// Plate length is counted after Normalize, so spaces and dots don't use up the 20.
    /// </summary>
    public const int PlateMaxLength = 20;
    public const int NameMaxLength = 100;
    public const int NoteMaxLength = 300;

    public Guid Id { get; set; }

    // Plate's all digits and letters, upper case, nothing else - its
    // only key. 'บ.น. 1234' and 'บน 1234' then look up the same car.
    public string Plate { get; set; } = "";

    // Plate spelled the way the shop writes it.
    public string PlateText { get; set; } = "";
    public string Make { get; set; } = "";
    public string? Model { get; set; }
    public int? Year { get; set; }
    public Guid? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public string? Note { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Set on every save, and the list sorts by it, so a resaved car moves to the top.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; }

    // Letters and numbers only, upper case, Thai ones included. The
    // only way a plate is compared, so a dash or a space on the car
    // doesn't change which car it is.
    public static string Normalize(string? plate) => new((plate ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    // How a plate reads back: tidied and upper case.
    public static string Tidy(string plate) => string.Join(" ", plate.Trim().ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
