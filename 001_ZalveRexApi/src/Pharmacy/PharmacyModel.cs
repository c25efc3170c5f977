/*
 * Maps the pharmacy entities to database tables with Entity Framework Core. Drug details link
 * one-to-one to products, batches track expiring stock per product and shop, and prescriptions
 * link one-to-one to sales. Configure also narrows a column on purchase lines. It only adds
 * configuration to the given ModelBuilder, so it takes effect only while that model is being
 * built.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Purchases;
using ZalveRex.Api.Sales;

namespace ZalveRex.Api.Pharmacy;

public static class PharmacyModel
{
    public static void Configure(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<PharmacyDetails>(d =>
        {
            d.ToTable("pharmacy_details");
            // Keying on ProductId means the details row shares its product's identity, so each
            // product has at most one.
            d.HasKey(x => x.ProductId);
            d.Property(x => x.GenericName).HasMaxLength(PharmacyDetails.TextMaxLength);
            d.Property(x => x.Strength).HasMaxLength(PharmacyDetails.TextMaxLength);
            d.Property(x => x.Form).HasMaxLength(PharmacyDetails.TextMaxLength);
            d.HasIndex(x => x.GenericName);
        });
        // Deleting a product also removes its details row. Only the Product side has a navigation
        // property.
        modelBuilder.Entity<Product>()
            .HasOne<PharmacyDetails>(p => p.Pharmacy)
            .WithOne()
            .HasForeignKey<PharmacyDetails>(d => d.ProductId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<ProductBatch>(b =>
        {
            // The database rejects any write that would push a batch's remaining Quantity below
            // zero, so an over-deduction fails instead of going negative.
            b.ToTable("product_batches", t => t.HasCheckConstraint(
                "ck_product_batches_quantity", "\"Quantity\" >= 0"));
            b.HasKey(x => x.Id);
            b.Property(x => x.BatchNumber).HasMaxLength(ProductBatch.NumberMaxLength);
            // Six decimal places allow fractional quantities to be stored.
            b.Property(x => x.ReceivedQuantity).HasPrecision(18, 6);
            b.Property(x => x.Quantity).HasPrecision(18, 6);
            // This index serves lookups of one product's batches in one shop, ordered by expiry.
            b.HasIndex(x => new { x.ProductId, x.ShopId, x.ExpiryDate });
            b.HasIndex(x => x.ExpiryDate);
            b.HasIndex(x => x.PurchaseId);
            // Restrict blocks deleting a product that still has batches.
            b.HasOne<Product>().WithMany()
                .HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<SalePrescription>(p =>
        {
            p.ToTable("sale_prescriptions");
            // SaleId is both the key and the foreign key, so each sale has at most one
            // prescription, and it is removed with the sale.
            p.HasKey(x => x.SaleId);
            p.Property(x => x.PatientName).HasMaxLength(SalePrescription.TextMaxLength).IsRequired();
            p.Property(x => x.PrescriberName).HasMaxLength(SalePrescription.TextMaxLength).IsRequired();
            p.Property(x => x.Reference).HasMaxLength(SalePrescription.TextMaxLength);
            p.Property(x => x.Note).HasMaxLength(500);
            p.HasOne<Sale>().WithOne().HasForeignKey<SalePrescription>(x => x.SaleId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<PurchaseLine>(line =>
        {
            // 100 / 2 gives 50, the same cap as ProductBatch.NumberMaxLength.
            line.Property(l => l.BatchNumber).HasMaxLength(PharmacyDetails.TextMaxLength / 2);
        });
    }
}
