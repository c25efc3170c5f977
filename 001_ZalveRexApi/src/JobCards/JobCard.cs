/*
 * Defines the job card (workshop work order) and its lines as Entity Framework Core entities, plus
 * the request records used to save one. JobCardModel.Configure maps job cards, their lines and
 * customer vehicles to tables. A job card owns its lines, so deleting a card deletes its lines. A
 * card cannot be deleted out from under its customer, shop, sale or line products, because those
 * links are restricted. DepositOpen, IsOpen and VehicleText are computed on each read and are
 * never stored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZalveRex.Api.Customers;
using ZalveRex.Api.Data;
using ZalveRex.Api.Sales;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Vehicles;

namespace ZalveRex.Api.JobCards;

// A work order for a workshop customer.
public sealed class JobCard
{
	/// <summary>
	/// The mapping below writes 200 and 50 as literals for CustomerName and CustomerPhone, so a
	/// change to these two constants must also be made there.
	/// </summary>
	public const int NameMaxLength = 200;
	public const int PhoneMaxLength = 50;
	public const int NoteMaxLength = 1000;
	public const int ReferenceMaxLength = 100;
	public const int MaxLines = 100;

	public Guid Id { get; set; }
	/// <summary>
	/// The database fills this on insert from an always-generated identity column that is also
	/// unique, so it is never set by application code.
	/// </summary>
	public long Number { get; set; }
	public Guid? ShopId { get; set; }
	public JobCardStatus Status { get; set; }
	// Walk-in work carries the free-text name only; an account customer adds
	// the link.
	public Guid? CustomerId { get; set; }
	public Customer? Customer { get; set; }
	public string CustomerName { get; set; } = "";
	public string? CustomerPhone { get; set; }
	public string? Plate { get; set; }
	public string? VehicleMake { get; set; }
	public string? VehicleModel { get; set; }
	public int? VehicleYear { get; set; }
	public int? Mileage { get; set; }
	public string? Note { get; set; }
	// Upfront customer deposit; DepositSaleId is set once it has been applied.
	public decimal Deposit { get; set; }
	public PaymentMethod? DepositMethod { get; set; }
	public string? DepositReference { get; set; }
	public DateTimeOffset? DepositReceivedAt { get; set; }
	public Guid? DepositReceivedByUserId { get; set; }
	public Guid? DepositSaleId { get; set; }
	public Guid? SaleId { get; set; }
	public DateTimeOffset CreatedAt { get; set; }
	public DateTimeOffset UpdatedAt { get; set; }
	public Guid? UserId { get; set; }
	// The deposit has been received and not yet applied.
	public bool DepositOpen
	{
		// A card with Deposit 50 and no DepositSaleId gives true. Setting DepositSaleId, or a
		// deposit of zero, gives false.
		get { return Deposit > 0 && DepositSaleId == null; }
	}
	public List<JobCardLine> Lines { get; set; } = new List<JobCardLine>();
	public bool IsOpen
	{
		get
		{
			JobCardStatus status = Status;
			// Any status other than Invoiced or Cancelled counts as open, so a newly added status
			// is treated as open unless it is listed here.
			return status != JobCardStatus.Invoiced && status != JobCardStatus.Cancelled;
		}
	}
	public string VehicleText
	{
		get
		{
			// Blank parts are dropped before joining. For example, Make "A", Model null and Year
			// 2015 give "A 2015", and all-blank parts give "".
			string[] array = new string[3] { VehicleMake, VehicleModel, VehicleYear?.ToString() };
			return string.Join(" ", array.Where(delegate (string? s)
			{
				return !string.IsNullOrWhiteSpace(s);
			}));
		}
	}
}
public sealed class JobCardLine
{
	public const int DescriptionMaxLength = 200;
	public const int MechanicMaxLength = 100;

	public Guid Id { get; set; }
	public Guid JobCardId { get; set; }
	public JobLineKind Kind { get; set; }
	public int SortOrder { get; set; }
	public Guid ProductId { get; set; }
	public string Sku { get; set; } = "";
	public string Description { get; set; } = "";
	public string? Mechanic { get; set; }
	public decimal Quantity { get; set; }
	public decimal UnitPrice { get; set; }
	/// <summary>
	/// The total is stored as given and is not derived from Quantity and UnitPrice in this class.
	/// </summary>
	public decimal LineTotal { get; set; }
}
public static class JobCardModel
{
	public static void Configure(ModelBuilder modelBuilder)
	{
		modelBuilder.Entity<JobCard>(delegate (EntityTypeBuilder<JobCard> job)
		{
			job.ToTable("job_cards");
			job.HasKey((JobCard j) => j.Id);
			// Under an always-identity column the database rejects explicit values, so inserts
			// must leave Number unset.
			job.Property((JobCard j) => j.Number).UseIdentityAlwaysColumn();
			job.HasIndex((JobCard j) => j.Number).IsUnique();
			// Enums are stored as their member names, so renaming a JobCardStatus or PaymentMethod
			// member breaks rows that already hold the old name.
			job.Property((JobCard j) => j.Status).HasConversion<string>().HasMaxLength(16);
			job.Property((JobCard j) => j.CustomerName).HasMaxLength(200).IsRequired();
			job.Property((JobCard j) => j.CustomerPhone).HasMaxLength(50);
			job.Property((JobCard j) => j.Plate).HasMaxLength(20);
			job.Property((JobCard j) => j.VehicleMake).HasMaxLength(100);
			job.Property((JobCard j) => j.VehicleModel).HasMaxLength(100);
			job.Property((JobCard j) => j.Note).HasMaxLength(JobCard.NoteMaxLength);
			job.Property((JobCard j) => j.Deposit).HasPrecision(18, 2);
			job.Property((JobCard j) => j.DepositMethod).HasConversion<string>().HasMaxLength(20);
			job.Property((JobCard j) => j.DepositReference).HasMaxLength(100);
			// These are computed properties; ignoring them keeps them out of the table.
			job.Ignore((JobCard j) => j.DepositOpen);
			job.Ignore((JobCard j) => j.IsOpen);
			job.Ignore((JobCard j) => j.VehicleText);
			// A composite index on shop then status, for lookups filtered by shop and status
			// together.
			job.HasIndex((JobCard j) => new
			{
				ShopId = j.ShopId,
				Status = j.Status
			});
			job.HasIndex((JobCard j) => j.Plate);
			// With Restrict, deleting a customer, shop or sale that a card still references is
			// refused rather than cascaded.
			job.HasOne((JobCard j) => j.Customer).WithMany().HasForeignKey((JobCard j) => j.CustomerId)
				.OnDelete(DeleteBehavior.Restrict);
			job.HasOne<ZalveRex.Api.Shops.Shop>().WithMany().HasForeignKey((JobCard j) => j.ShopId)
				.OnDelete(DeleteBehavior.Restrict);
			job.HasOne<ZalveRex.Api.Sales.Sale>().WithMany().HasForeignKey((JobCard j) => j.SaleId)
				.OnDelete(DeleteBehavior.Restrict);
			// Lines have no navigation back to the card; the JobCardId key alone ties them to it,
			// and they are deleted with the card.
			job.HasMany((JobCard j) => j.Lines).WithOne().HasForeignKey((JobCardLine l) => l.JobCardId)
				.OnDelete(DeleteBehavior.Cascade);
		});
		modelBuilder.Entity<JobCardLine>(delegate (EntityTypeBuilder<JobCardLine> line)
		{
			line.ToTable("job_card_lines");
			line.HasKey((JobCardLine l) => l.Id);
			line.Property((JobCardLine l) => l.Kind).HasConversion<string>().HasMaxLength(16);
			line.Property((JobCardLine l) => l.Sku).HasMaxLength(64);
			line.Property((JobCardLine l) => l.Description).HasMaxLength(JobCardLine.DescriptionMaxLength).IsRequired();
			line.Property((JobCardLine l) => l.Mechanic).HasMaxLength(JobCardLine.MechanicMaxLength);
			// Quantity keeps three decimal places so that fractional amounts fit, while prices and
			// totals keep two.
			line.Property((JobCardLine l) => l.Quantity).HasPrecision(18, 3);
			line.Property((JobCardLine l) => l.UnitPrice).HasPrecision(18, 2);
			line.Property((JobCardLine l) => l.LineTotal).HasPrecision(18, 2);
			line.HasOne<ZalveRex.Api.Catalog.Product>().WithMany().HasForeignKey((JobCardLine l) => l.ProductId)
				.OnDelete(DeleteBehavior.Restrict);
		});
		modelBuilder.Entity<CustomerVehicle>(delegate (EntityTypeBuilder<CustomerVehicle> car)
		{
			car.ToTable("customer_vehicles");
			car.HasKey((CustomerVehicle c) => c.Id);
			car.Property((CustomerVehicle c) => c.Plate).HasMaxLength(CustomerVehicle.PlateMaxLength).IsRequired();
			car.HasIndex((CustomerVehicle c) => c.Plate).IsUnique();
			car.Property((CustomerVehicle c) => c.PlateText).HasMaxLength(20).IsRequired();
			car.Property((CustomerVehicle c) => c.Make).HasMaxLength(100).IsRequired();
			car.Property((CustomerVehicle c) => c.Model).HasMaxLength(100);
			car.Property((CustomerVehicle c) => c.Note).HasMaxLength(CustomerVehicle.NoteMaxLength);
			// Deleting a customer clears the vehicle's CustomerId instead of deleting the vehicle.
			car.HasOne((CustomerVehicle c) => c.Customer).WithMany().HasForeignKey((CustomerVehicle c) => c.CustomerId)
				.OnDelete(DeleteBehavior.SetNull);
		});
	}
}
/// <summary>
/// Kind arrives as a string. Quantity and UnitPrice are nullable, so the request may omit them.
/// </summary>
public sealed record JobLineRequest(string Kind, Guid? ProductId, string Description, string? Mechanic, decimal? Quantity, decimal? UnitPrice);
public sealed record SaveJobCardRequest(Guid? CustomerId, string? CustomerName, string? CustomerPhone, string? Plate, string? Make, string? Model, int? Year, int? Mileage, string? Note, IReadOnlyList<JobLineRequest> Lines);
