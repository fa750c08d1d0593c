/*
 * EF Core context that maps the point-of-sale domain types onto one PostgreSQL schema, with the
 * database itself enforcing most business rules. OnModelCreating configures one entity per block
 * with column sizes, numeric types, defaults, indexes, foreign keys and delete rules, plus CHECK
 * constraints written as raw SQL. Those SQL strings use the snake_case column names that
 * SnakeCase.Apply sets up, after every block has run. Enum properties go through the shared
 * LowerEnum converter, so their stored text matches the lower-case lists in the checks. Products
 * and suppliers carry a concurrency token, so concurrent edits to the same row are detected at
 * save time.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Pos.Core.Audit;
using Pos.Core.Catalog;
using Pos.Core.Inventory;
using Pos.Core.Labels;
using Pos.Core.Sales;
using Pos.Core.Settings;
using Pos.Core.Staff;
using Pos.Core.Suppliers;

namespace Pos.Infrastructure.Persistence;

/// <summary>
/// The one EF-Core context over the whole POS schema; snake_case via the <see cref="SnakeCase"/>
/// extension in <c>OnModelCreating</c>. DB-side defaults for the <c>created_at</c> columns use
/// <c>clock_timestamp()</c> — a per-statement <c>now()</c> would hand every row of a multi-row
/// SaleLine/StockMovement insert one identical timestamp.
/// Optimistic concurrency is mapped explicitly on Product and Supplier.
/// </summary>
public sealed class PosDbContext(DbContextOptions<PosDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Holds at most one row. The id = 1 check and ValueGeneratedNever together mean callers must
    /// set Id = 1 themselves; the database will not generate it.
    /// </summary>
    public DbSet<StoreSettings> Store => Set<StoreSettings>();

    /// <summary>
    /// Each counter row carries its own next-sequence columns for bills, returns, goods receipts
    /// and supplier returns, so numbering runs per counter rather than store-wide.
    /// </summary>
    public DbSet<Counter> Counters => Set<Counter>();

    public DbSet<Category> Categories => Set<Category>();

    public DbSet<Rack> Racks => Set<Rack>();

    /// <summary>
    /// Products are mapped with the edit_version concurrency token below, so EF adds a WHERE on the
    /// original edit_version to every UPDATE and DELETE and throws DbUpdateConcurrencyException
    /// when no row matches.
    /// </summary>
    public DbSet<Product> Products => Set<Product>();

    public DbSet<ProductPack> ProductPacks => Set<ProductPack>();

    /// <summary>
    /// Maps the single seeded row of the store_barcode_sequence table. NextValue is kept within 1
    /// to 99999999 by its check, which is at most eight digits.
    /// </summary>
    public DbSet<StoreBarcodeSequence> StoreBarcodeSequence => Set<StoreBarcodeSequence>();

    /// <summary>
    /// Each movement row records the quantity before and after plus the change, and the checks
    /// below tie those three together and bind each kind to the document that caused it.
    /// </summary>
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();

    public DbSet<Sale> Sales => Set<Sale>();

    public DbSet<SaleLine> SaleLines => Set<SaleLine>();

    public DbSet<SalePayment> SalePayments => Set<SalePayment>();

    public DbSet<LabelJob> LabelJobs => Set<LabelJob>();

    /// <summary>
    /// Rows carry an entity name, a key and a jsonb payload. No unique index is declared here, so
    /// the same entity and key can appear in many rows.
    /// </summary>
    public DbSet<SyncOutboxRow> SyncOutbox => Set<SyncOutboxRow>();

    public DbSet<Cashier> Cashiers => Set<Cashier>();

    public DbSet<SaleReturn> Returns => Set<SaleReturn>();

    public DbSet<ReturnLine> ReturnLines => Set<ReturnLine>();

    public DbSet<Supplier> Suppliers => Set<Supplier>();

    public DbSet<AuditEvent> AuditEvents => Set<AuditEvent>();

    public DbSet<GoodsReceipt> GoodsReceipts => Set<GoodsReceipt>();

    public DbSet<GoodsReceiptLine> GoodsReceiptLines => Set<GoodsReceiptLine>();

    /// <summary>
    /// The batches the expiry report lays stock over: every line of a posted goods receipt that
    /// carries an expiry date and added stock, with its receipt number, supplier and posting time.
    /// A query over the tables above, not a table of its own; reversed receipts and drafts drop out.
    /// </summary>
    public IQueryable<ExpiryBatch> FefoBatches =>
        from l in GoodsReceiptLines.AsNoTracking()
        join r in GoodsReceipts on l.ReceiptId equals r.Id
        join s in Suppliers on r.SupplierId equals s.Id
        where r.Status == ReceiptStatus.Posted && l.ExpiryDate != null && l.StockQty > 0
        select new ExpiryBatch(l.Id, l.ProductId, l.BatchNo!, l.ExpiryDate!.Value, l.StockQty,
            r.ReceiptNo!, s.Name, r.PostedAtUtc!.Value, r.SupplierId);

    public DbSet<SupplierProduct> SupplierProducts => Set<SupplierProduct>();

    public DbSet<SupplierReturn> SupplierReturns => Set<SupplierReturn>();

    public DbSet<SupplierReturnLine> SupplierReturnLines => Set<SupplierReturnLine>();

    /// <summary>
    /// Signed amounts per supplier: bills and openings add, payments and credits subtract, and
    /// reversals point at the entry they undo. The sign and link checks below enforce this.
    /// </summary>
    public DbSet<SupplierLedgerEntry> SupplierLedger => Set<SupplierLedgerEntry>();

    // Constraint and index names referenced outside the model.
    public const string UxProductsBarcode = "ux_products_barcode";
    /// <summary>
    /// Kept as constants so that the mapping and any code reading a PostgreSQL error's constraint
    /// name use the same spelling, for example to tell a duplicate bill number apart from other
    /// failures.
    /// </summary>
    public const string UxSalesBillNo = "ux_sales_bill_no";
    public const string UxCategoriesName = "ux_categories_name";
    public const string UxRacksName = "ux_racks_name";
    public const string UxCashiersName = "ux_cashiers_name";
    /// <summary>
    /// The same name reaches both HasCheckConstraint and code outside the model, so a price of 0 or
    /// less fails with this exact constraint name.
    /// </summary>
    public const string CkProductsPricePositive = "ck_products_price_positive";
    public const string CkProductsCostNonNegative = "ck_products_cost_non_negative";

    /// <summary>
    /// numeric(12,2) allows 12 digits, 2 of them after the point, so the largest value is
    /// 9999999999.99. A price of 149.995 is rounded to two decimals by PostgreSQL on store.
    /// </summary>
    private const string Money = "numeric(12,2)";
    /// <summary>
    /// numeric(12,3) keeps three decimals for loose goods, so 0.750 kg or 1.5 litres fit. The
    /// largest value is 999999999.999.
    /// </summary>
    private const string Quantity = "numeric(12,3)";

    /// <summary>
    /// Each block configures one entity. The CHECK and filter strings are plain SQL and are not
    /// checked against the model, so renaming a property or column means editing those strings by
    /// hand.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<StoreSettings>(e =>
        {
            // SQL BETWEEN and comparisons in these checks are inclusive, so the ranges below
            // include both ends.
            e.ToTable("store", t => t.HasCheckConstraint("ck_store_single_row", "id = 1"));
            e.Property(x => x.Id).ValueGeneratedNever(); // single row, id = 1
            e.Property(x => x.Name).HasMaxLength(120);
            e.Property(x => x.Address).HasMaxLength(250);
            e.Property(x => x.Phone).HasMaxLength(40);
            e.Property(x => x.ReceiptHeader1).HasMaxLength(64);
            e.Property(x => x.ReceiptHeader2).HasMaxLength(64);
            e.Property(x => x.ReceiptHeader3).HasMaxLength(64);
            e.Property(x => x.ReceiptFooter).HasMaxLength(200);
            e.Property(x => x.Currency).HasMaxLength(3);
            // One to five receipt copies inclusive. A value of 0 or 6 is rejected on insert or
            // update.
            e.ToTable(t => t.HasCheckConstraint(
                "ck_store_receipt_copies", "receipt_copies between 1 and 5"));
            // Accepts -1 and every value above it. Only -2 and lower fail. Category.return_days
            // uses the same floor but also allows null.
            e.ToTable(t => t.HasCheckConstraint(
                "ck_store_default_return_days", "default_return_days >= -1"));
            e.ToTable(t => t.HasCheckConstraint(
                "ck_store_expiry_warn_days", "expiry_warn_days between 1 and 365"));
            // EF leaves a property with a configured default out of the INSERT when it holds the
            // CLR default, so a new row with ExpiryWarnDays still 0 gets 30. The check would
            // reject 0 anyway.
            e.Property(x => x.ExpiryWarnDays).HasDefaultValue(30);
            // LowerEnum is the converter defined at the bottom of this class. It writes
            // ToString().ToLowerInvariant(), so RefundDiscountMode.Share is stored as "share". It
            // reads back with Enum.Parse ignoring case, which means "SHARE" in the column still
            // loads.
            e.Property(x => x.RefundDiscountMode).HasConversion(LowerEnum<RefundDiscountMode>())
                .HasMaxLength(8).HasDefaultValue(RefundDiscountMode.Share);
            e.Property(x => x.DefaultReturnDays).HasDefaultValue(7);
            // Business type is free text up to 30 characters. Only the default "general" is fixed
            // here, and no check limits its values.
            e.Property(x => x.BusinessType).HasMaxLength(30).HasDefaultValue("general");
            e.Property(x => x.BusinessFeatures).HasMaxLength(2000);
            e.Property(x => x.PaymentModes).HasMaxLength(60).HasDefaultValue(string.Empty);
            e.Property(x => x.ReceiptBorders).HasDefaultValue(true);
        });

        // Pack names are plain strings, not an enum, so the check compares the exact capitalised
        // words. A "box" in lower case fails ck_product_packs_name, and the longest listed name
        // fits the 10-character limit.
        b.Entity<ProductPack>(e =>
        {
            e.ToTable("product_packs", t =>
            {
                t.HasCheckConstraint("ck_product_packs_name",
                    "name in ('Box', 'Strip', 'Tablet', 'Capsule', 'Sachet', 'Ampoule', 'Vial', 'Piece')");
                // Counts the tablets in a pack, from 1 to 10000 inclusive. A pack of 0 or a
                // negative count is rejected.
                t.HasCheckConstraint("ck_product_packs_tablets", "tablets between 1 and 10000");
                t.HasCheckConstraint("ck_product_packs_price", "price > 0");
                // NULL passes, but a barcode of only spaces fails, because trim("   ") has length
                // 0. A real code with spaces around it still passes.
                t.HasCheckConstraint("ck_product_packs_barcode_not_blank",
                    "barcode is null or length(trim(barcode)) > 0");
            });
            e.Property(x => x.Name).HasMaxLength(10);
            e.Property(x => x.Price).HasColumnType(Money);
            e.Property(x => x.Barcode).HasMaxLength(32);
            // Each product has at most one pack per name. A product can have a Box and a Strip,
            // but a second Strip row for the same ProductId violates this index.
            e.HasIndex(x => new { x.ProductId, x.Name }).IsUnique().HasDatabaseName("ux_product_packs_product_name");
            // PostgreSQL may store many NULLs, so this remains optional-barcode safe.
            e.HasIndex(x => x.Barcode).IsUnique().HasDatabaseName("ux_product_packs_barcode");
        });

        b.Entity<Counter>(e =>
        {
            e.ToTable("counters", t =>
            {
                // Receipt paper width is limited to the two listed sizes, so 57 or 110 is
                // rejected.
                t.HasCheckConstraint("ck_counters_paper_mm", "paper_mm in (58, 80)");
                t.HasCheckConstraint("ck_counters_number", "number between 1 and 99");
                // Sequence columns start at 1 through the defaults below and may not pass 1000000.
                // Whatever advances them must stay inside this range or the update fails.
                t.HasCheckConstraint("ck_counters_next_bill_seq", "next_bill_seq between 1 and 1000000");
                t.HasCheckConstraint("ck_counters_next_return_seq", "next_return_seq between 1 and 1000000");
                t.HasCheckConstraint("ck_counters_next_receipt_seq", "next_receipt_seq between 1 and 1000000");
                t.HasCheckConstraint("ck_counters_next_supplier_return_seq",
                    "next_supplier_return_seq between 1 and 1000000");
                t.HasCheckConstraint("ck_counters_receipt_print_method",
                    "receipt_print_method in ('escpos', 'windowsdriver')");
                t.HasCheckConstraint("ck_counters_label_language",
                    "label_language in ('tspl', 'zpl')");
                // Both label offsets are stored as numeric(3,1), which alone would allow ±99.9.
                // This check narrows them to -3.0 through 3.0, so 2.5 passes and 3.5 fails.
                t.HasCheckConstraint("ck_counters_label_offsets",
                    "label_offset_x_mm between -3 and 3 and label_offset_y_mm between -3 and 3");
            });
            e.Property(x => x.Name).HasMaxLength(60);
            e.Property(x => x.ReceiptPrinter).HasMaxLength(200);
            e.Property(x => x.LabelPrinter).HasMaxLength(200);
            e.Property(x => x.LabelSize).HasMaxLength(40);
            e.HasIndex(x => x.Name).IsUnique().HasDatabaseName("ux_counters_name");
            // Counter names and counter numbers are each unique on their own. Two counters cannot
            // share number 1 even if their names differ.
            e.HasIndex(x => x.Number).IsUnique().HasDatabaseName("ux_counters_number");
            e.Property(x => x.NextBillSeq).HasDefaultValue(1L);
            e.Property(x => x.NextReturnSeq).HasDefaultValue(1L);
            e.Property(x => x.NextReceiptSeq).HasDefaultValue(1L);
            e.Property(x => x.NextSupplierReturnSeq).HasDefaultValue(1L);
            // ReceiptPrintMethod.EscPos is stored as "escpos", which matches the check list. Any
            // enum member whose lower-case name is not in that list would be rejected by the
            // database on insert.
            e.Property(x => x.ReceiptPrintMethod)
                .HasConversion(LowerEnum<ReceiptPrintMethod>())
                .HasMaxLength(16)
                .HasDefaultValue(ReceiptPrintMethod.EscPos);
            // LabelLanguage.Tspl is written as "tspl". The length cap of 8 and the check list
            // 'tspl'/'zpl' bound what the column can hold.
            e.Property(x => x.LabelLanguage)
                .HasConversion(LowerEnum<LabelLanguage>())
                .HasMaxLength(8)
                .HasDefaultValue(LabelLanguage.Tspl);
            e.Property(x => x.LabelOffsetXMm).HasPrecision(3, 1).HasDefaultValue(0m);
            e.Property(x => x.LabelOffsetYMm).HasPrecision(3, 1).HasDefaultValue(0m);
        });

        b.Entity<Cashier>(e =>
        {
            e.ToTable("cashiers", t =>
            {
                // Rejects empty and all-space names. Together with the unique index below, each
                // cashier name is a distinct non-blank string.
                t.HasCheckConstraint("ck_cashiers_name_not_blank", "length(trim(name)) > 0");
                t.HasCheckConstraint("ck_cashiers_language", "language in ('english', 'urdu')");
            });
            e.Property(x => x.Name).HasMaxLength(40);
            e.Property(x => x.PinHash).HasMaxLength(200);
            e.Property(x => x.CreatedAtUtc).HasDefaultValueSql("clock_timestamp()");
            // The index compares exact text, so names differing only in letter case count as
            // different names under PostgreSQL's default collation.
            e.HasIndex(x => x.Name).IsUnique().HasDatabaseName(UxCashiersName);
            e.Property(x => x.IsOwner).HasDefaultValue(false);
            // UiLanguage.English is stored as "english", matching the check list. That list admits
            // only 'english' and 'urdu'.
            e.Property(x => x.Language)
                .HasConversion(LowerEnum<Pos.Core.Localization.UiLanguage>())
                .HasMaxLength(8)
                .HasDefaultValue(Pos.Core.Localization.UiLanguage.English);
        });

        b.Entity<Category>(e =>
        {
            e.ToTable("categories");
            e.Property(x => x.Name).HasMaxLength(60);
            // Category names are unique. A duplicate insert fails under UxCategoriesName, the same
            // constant exposed at the top of the class.
            e.HasIndex(x => x.Name).IsUnique().HasDatabaseName(UxCategoriesName);
            e.Property(x => x.Tile).HasMaxLength(20);
            // Return days may be null or any value from -1 upward. Under a SQL CHECK, null yields
            // unknown and so passes.
            e.ToTable(t => t.HasCheckConstraint("ck_categories_return_days", "return_days is null or return_days >= -1"));
        });

        b.Entity<Rack>(e =>
        {
            e.ToTable("racks");
            e.Property(x => x.Name).HasMaxLength(20);
            // Rack names are unique and capped at 20 characters, the same cap used for
            // Product.RackLocation.
            e.HasIndex(x => x.Name).IsUnique().HasDatabaseName(UxRacksName);
        });

        b.Entity<Product>(e =>
        {
            e.ToTable("products", t =>
            {
                // Price must be strictly positive while cost may be 0 or null. A product priced 0
                // fails, but a free-cost item does not.
                t.HasCheckConstraint(CkProductsPricePositive, "price > 0");
                t.HasCheckConstraint(CkProductsCostNonNegative, "cost is null or cost >= 0");
                // Both sides are booleans, so a barcode and its kind must be set or cleared
                // together. For example, barcode "123" with a null kind fails, as does a kind with
                // no barcode.
                t.HasCheckConstraint("ck_products_barcode_kind", "(barcode is null) = (barcode_kind is null)");
                t.HasCheckConstraint("ck_products_barcode_not_blank",
                    "barcode is null or length(trim(barcode)) > 0");
                t.HasCheckConstraint(
                    "ck_products_barcode_kind_values", "barcode_kind in ('maker', 'store')");
                t.HasCheckConstraint("ck_products_unit_values",
                    "unit in ('piece', 'pack', 'dozen', 'kg', 'litre')");
                // Null means no low-stock threshold. Zero is allowed, and any negative level is
                // rejected.
                t.HasCheckConstraint("ck_products_low_stock_level",
                    "low_stock_level is null or low_stock_level >= 0");
            });
            e.Property(x => x.Name).HasMaxLength(120);
            e.Property(x => x.Barcode).HasMaxLength(32);
            // BarcodeKind goes through LowerEnum, so its stored names must be the lower-case words
            // 'maker' and 'store' that the check above lists.
            e.Property(x => x.BarcodeKind).HasConversion(LowerEnum<BarcodeKind>()).HasMaxLength(10);
            e.Property(x => x.Unit).HasConversion(LowerEnum<ProductUnit>()).HasMaxLength(10);
            e.Property(x => x.Price).HasColumnType(Money);
            e.Property(x => x.Cost).HasColumnType(Money);
            // Stock is numeric(12,3), so fractional quantities such as 2.500 are kept exactly. No
            // check here stops it going negative.
            e.Property(x => x.StockQty).HasColumnType(Quantity);
            e.Property(x => x.LowStockLevel).HasColumnType(Quantity);
            // Per-product opt-in; the default adds no expiry alerts for existing rows.
            e.Property(x => x.TrackExpiry).HasDefaultValue(false);
            e.Property(x => x.GenericName).HasMaxLength(80);
            e.Property(x => x.RackLocation).HasMaxLength(20);
            // A plain, non-unique index. Many products can share a generic name.
            e.HasIndex(x => x.GenericName).HasDatabaseName("ix_products_generic_name");
            // The column is named `edit_version`; EF persists Product.RowVersion (a uint) there
            // as a long and uses it as the concurrency token.
            e.Property(x => x.RowVersion).HasColumnName("edit_version")
                .HasConversion<long>()
                .HasDefaultValue(0u)
                .IsConcurrencyToken();
            // Scanned codes get a unique index (exact case; no LOWER); NULL codes coexist.
            e.HasIndex(x => x.Barcode).IsUnique().HasDatabaseName(UxProductsBarcode);
            // A non-unique name index. Two products may carry the same name as long as their
            // barcodes differ.
            e.HasIndex(x => x.Name).HasDatabaseName("ix_products_name");
            // Deleting a product removes its packs. The product row itself is still blocked by the
            // Restrict keys from movements, sale lines and others.
            e.HasMany(x => x.Packs).WithOne().HasForeignKey(k => k.ProductId)
                .OnDelete(DeleteBehavior.Cascade);
            // PackSizes has no column. It is not loaded or saved by EF.
            e.Ignore(x => x.PackSizes);
            // CategoryId is required, so every product belongs to a category.
            e.HasOne(x => x.Category).WithMany()
                .HasForeignKey(x => x.CategoryId).IsRequired()
                .OnDelete(DeleteBehavior.Restrict) // a category holding products cannot be deleted
                .HasConstraintName("fk_products_category");
        });

        b.Entity<StoreBarcodeSequence>(e =>
        {
            e.ToTable("store_barcode_sequence", t =>
            {
                // Like the store table, only id 1 may exist. The range check keeps next_value
                // between 1 and 99999999.
                t.HasCheckConstraint("ck_store_barcode_sequence_single_row", "id = 1");
                t.HasCheckConstraint("ck_store_barcode_sequence_range",
                    "next_value between 1 and 99999999");
            });
            e.Property(x => x.Id).ValueGeneratedNever();
            // HasData seeds the single row through migrations, so it exists before first use.
            // Changing these seed values produces a migration that updates the row.
            e.HasData(new StoreBarcodeSequence { Id = 1, NextValue = 1 });
        });

        b.Entity<StockMovement>(e =>
        {
            e.ToTable("stock_movements", t =>
            {
                // A movement that changes nothing is refused. Every row must add or remove some
                // quantity.
                t.HasCheckConstraint("ck_stock_movements_delta_not_zero", "delta <> 0");
                // Enforces the running balance per row. For example, qty_before 10 and delta -2.5
                // requires qty_after 7.5, and any other stored value fails the check.
                t.HasCheckConstraint("ck_stock_movements_balance", "qty_after = qty_before + delta");
                // 'sale' and 'return' rows always bind to a Sale; 'return' rows are positive
                // (stock back in).
                t.HasCheckConstraint("ck_stock_movements_kind_values",
                    "kind in ('in', 'out', 'sale', 'return', 'purchase', 'tosupplier')");
                // Both sides are booleans. A 'sale' or 'return' row needs sale_id, and any other
                // kind must leave it null.
                t.HasCheckConstraint("ck_stock_movements_sale_link",
                    "(kind in ('sale', 'return')) = (sale_id is not null)");
                // Return movements must add stock. A 'return' with delta -1 is rejected, while
                // other kinds may be positive or negative.
                t.HasCheckConstraint("ck_stock_movements_return_positive", "kind <> 'return' or delta > 0");
                // The 'purchase' rows alone carry goods_receipt_id, and 'tosupplier' rows alone
                // carry supplier_return_id. Each movement links to at most one source document.
                t.HasCheckConstraint("ck_stock_movements_receipt_link",
                    "(kind = 'purchase') = (goods_receipt_id is not null)");
                t.HasCheckConstraint("ck_stock_movements_supplier_return_link",
                    "(kind = 'tosupplier') = (supplier_return_id is not null)");
            });
            // The longest allowed kind, 'tosupplier', is exactly 10 characters and just fits
            // HasMaxLength(10).
            e.Property(x => x.Kind).HasConversion(LowerEnum<MovementKind>()).HasMaxLength(10);
            e.Property(x => x.Delta).HasColumnType(Quantity);
            e.Property(x => x.QtyBefore).HasColumnType(Quantity);
            e.Property(x => x.QtyAfter).HasColumnType(Quantity);
            e.Property(x => x.Reason).HasMaxLength(60);
            e.Property(x => x.Note).HasMaxLength(250);
            e.Property(x => x.UserName).HasMaxLength(80);
            e.Property(x => x.CreatedAtUtc).HasDefaultValueSql("clock_timestamp()");
            // Serves per-product history ordered by time. The single-column index below serves
            // store-wide time ranges.
            e.HasIndex(x => new { x.ProductId, x.CreatedAtUtc }).HasDatabaseName("ix_stock_movements_product_time");
            e.HasIndex(x => x.CreatedAtUtc).HasDatabaseName("ix_stock_movements_time");
            // Restrict means a product with any movement cannot be deleted, even though its packs
            // would cascade.
            e.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_stock_movements_product");
            // This relation has no navigation property, only the foreign key. The same pattern is
            // used for goods receipts and supplier returns below.
            e.HasOne<Sale>().WithMany().HasForeignKey(x => x.SaleId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_stock_movements_sale");
            e.HasOne<GoodsReceipt>().WithMany().HasForeignKey(x => x.GoodsReceiptId)
                .OnDelete(DeleteBehavior.Restrict)
                .HasConstraintName("fk_stock_movements_goods_receipt");
            e.HasOne<SupplierReturn>().WithMany().HasForeignKey(x => x.SupplierReturnId)
                .OnDelete(DeleteBehavior.Restrict)
                .HasConstraintName("fk_stock_movements_supplier_return");
            e.HasOne(x => x.Counter).WithMany()
                .HasForeignKey(x => x.CounterId)
                .OnDelete(DeleteBehavior.Restrict) // a counter with movements cannot be deleted
                .HasConstraintName("fk_stock_movements_counter");
        });

        b.Entity<Sale>(e =>
        {
            e.ToTable("sales", t =>
            {
                // Every money column on a sale is 0 or more. Combined with the two equations
                // below, this rules out underpayment and over-discounting.
                t.HasCheckConstraint("ck_sales_amounts_non_negative",
                    "subtotal >= 0 and discount >= 0 and total >= 0 and cash_received >= 0 and change >= 0 and return_credit >= 0 and other_paid >= 0");
                // Worked example: subtotal 500 and discount 50 require total 450. A discount of
                // 600 would give -100, which fails this check and the non-negative one.
                t.HasCheckConstraint("ck_sales_total", "total = subtotal - discount");
                // Worked example: total 450, cash 500, other 0 and credit 0 give change 50. With
                // cash 400 the change would be -50, which the non-negative check rejects, so a
                // saved sale is always fully covered.
                t.HasCheckConstraint("ck_sales_change", "change = cash_received + other_paid + return_credit - total");
            });
            e.Property(x => x.BillNo).HasMaxLength(20);
            // The cashier is stored as plain text, not a foreign key to cashiers, so renaming or
            // removing a cashier does not touch past sales.
            e.Property(x => x.Cashier).HasMaxLength(80);
            e.Property(x => x.Subtotal).HasColumnType(Money);
            e.Property(x => x.Discount).HasColumnType(Money);
            e.Property(x => x.Total).HasColumnType(Money);
            e.Property(x => x.CashReceived).HasColumnType(Money);
            e.Property(x => x.Change).HasColumnType(Money);
            // Return credit and other payments default to 0 in the database. EF omits them from
            // the INSERT when they hold 0m, so the stored value is 0 either way.
            e.Property(x => x.ReturnCredit).HasColumnType(Money).HasDefaultValue(0m);
            e.Property(x => x.OtherPaid).HasColumnType(Money).HasDefaultValue(0m);
            e.Property(x => x.CreatedAtUtc).HasDefaultValueSql("clock_timestamp()");
            // Bill numbers are globally unique across counters.
            e.HasIndex(x => x.BillNo).IsUnique().HasDatabaseName(UxSalesBillNo); // never reused
            e.HasIndex(x => x.CreatedAtUtc).HasDatabaseName("ix_sales_time");
            // Supports per-counter listings over a time range, alongside the store-wide time index
            // above.
            e.HasIndex(x => new { x.CounterId, x.CreatedAtUtc }).HasDatabaseName("ix_sales_counter_time");
            e.HasOne(x => x.Counter).WithMany()
                .HasForeignKey(x => x.CounterId)
                .OnDelete(DeleteBehavior.Restrict) // a counter with sales cannot be deleted
                .HasConstraintName("fk_sales_counter");
            // Lines and payments are deleted with their sale. The sale itself is still held by
            // Restrict keys from stock movements and returns.
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.SaleId)
                .OnDelete(DeleteBehavior.Cascade).HasConstraintName("fk_sale_lines_sale");
            e.HasMany(x => x.Payments).WithOne().HasForeignKey(x => x.SaleId)
                .OnDelete(DeleteBehavior.Cascade).HasConstraintName("fk_sale_payments_sale");
        });

        b.Entity<SalePayment>(e =>
        {
            // bank/jazzcash/easypaisa reuse the supplier payment casing (lower InvariantCulture).
            e.ToTable("sale_payments", t =>
            {
                // Same PaymentMethod enum as the supplier ledger, but sale payments exclude
                // 'cheque', which the ledger accepts. Each payment amount must be above 0.
                t.HasCheckConstraint("ck_sale_payments_method_values",
                    "method in ('cash', 'bank', 'jazzcash', 'easypaisa')");
                t.HasCheckConstraint("ck_sale_payments_amount_positive", "amount > 0");
            });
            e.Property(x => x.Method).HasConversion(LowerEnum<Pos.Core.Suppliers.PaymentMethod>())
                .HasMaxLength(10);
            e.Property(x => x.Amount).HasColumnType(Money);
            e.Property(x => x.Reference).HasMaxLength(40);
            // LineNo orders the payments inside one sale and may not repeat within that sale.
            e.HasIndex(x => new { x.SaleId, x.LineNo }).IsUnique().HasDatabaseName("ux_sale_payments_line");
        });

        b.Entity<SaleLine>(e =>
        {
            e.ToTable("sale_lines", t =>
            {
                // Quantity is strictly positive. Returns are recorded in return_lines rather than
                // as negative sale lines.
                t.HasCheckConstraint("ck_sale_lines_qty_positive", "qty > 0");
                t.HasCheckConstraint("ck_sale_lines_price_non_negative", "unit_price >= 0 and amount >= 0");
            });
            // NameSnapshot keeps the product name as it was at sale time, so later renames do not
            // change old bills.
            e.Property(x => x.NameSnapshot).HasMaxLength(120);
            e.Property(x => x.UnitPrice).HasColumnType(Money);
            e.Property(x => x.Qty).HasColumnType(Quantity);
            e.Property(x => x.Amount).HasColumnType(Money);
            e.Property(x => x.PackText).HasMaxLength(80);
            e.Property(x => x.PackRows).HasMaxLength(200);
            // A product with any sale line cannot be deleted.
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_sale_lines_product");
            e.HasIndex(x => x.ProductId).HasDatabaseName("ix_sale_lines_product");
        });

        b.Entity<LabelJob>(e =>
        {
            e.ToTable("label_jobs", t =>
            {
                // A job asks for 1 to 10000 labels. confirmed_printed cannot exceed requested, so
                // requested 50 with 51 confirmed fails.
                t.HasCheckConstraint("ck_label_jobs_requested", "requested between 1 and 10000");
                t.HasCheckConstraint("ck_label_jobs_confirmed", "confirmed_printed between 0 and requested");
                t.HasCheckConstraint("ck_label_jobs_status_values",
                    "status in ('queued', 'printing', 'paused', 'done', 'cancelled')");
            });
            e.Property(x => x.Barcode).HasMaxLength(32);
            e.Property(x => x.Printer).HasMaxLength(200);
            e.Property(x => x.LabelSize).HasMaxLength(40);
            // LabelJobStatus is stored through LowerEnum. The check accepts only the five
            // lower-case names listed, the longest being 'cancelled'.
            e.Property(x => x.Status).HasConversion(LowerEnum<LabelJobStatus>()).HasMaxLength(10);
            e.Property(x => x.CreatedAtUtc).HasDefaultValueSql("clock_timestamp()");
            e.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_label_jobs_product");
            // label_jobs.counter_id onDelete restrict — a counter with jobs can't go.
            e.HasOne(x => x.Counter).WithMany()
                .HasForeignKey(x => x.CounterId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_label_jobs_counter");
        });

        b.Entity<SaleReturn>(e =>
        {
            // The refund total may be 0 but never negative.
            e.ToTable("returns", t => t.HasCheckConstraint("ck_returns_refund_non_negative", "refund_total >= 0"));
            e.Property(x => x.ReturnNo).HasMaxLength(20);
            e.Property(x => x.BillNo).HasMaxLength(20);
            e.Property(x => x.Cashier).HasMaxLength(80);
            e.Property(x => x.Reason).HasMaxLength(200);
            e.Property(x => x.RefundTotal).HasColumnType(Money);
            e.Property(x => x.CreatedAtUtc).HasDefaultValueSql("clock_timestamp()");
            // Return numbers are unique. The same bill number may appear on many returns, since
            // BillNo is not indexed as unique here.
            e.HasIndex(x => x.ReturnNo).IsUnique().HasDatabaseName("ux_returns_return_no");
            e.HasIndex(x => x.SaleId).HasDatabaseName("ix_returns_sale");
            e.HasIndex(x => x.CreatedAtUtc).HasDatabaseName("ix_returns_time");
            // Two separate keys to sales: the original sale being returned and an optional
            // exchange sale. Neither sale can be deleted while a return points to it.
            e.HasOne<Sale>().WithMany().HasForeignKey(x => x.SaleId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_returns_sale");
            e.HasOne<Sale>().WithMany().HasForeignKey(x => x.ExchangeSaleId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_returns_exchange_sale");
            e.HasOne<Counter>().WithMany()
                .HasForeignKey(x => x.CounterId)
                .OnDelete(DeleteBehavior.Restrict) // a counter with returns cannot be deleted
                .HasConstraintName("fk_returns_counter");
            // Return lines are deleted with their return.
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.ReturnId)
                .OnDelete(DeleteBehavior.Cascade).HasConstraintName("fk_return_lines_return");
        });

        b.Entity<ReturnLine>(e =>
        {
            e.ToTable("return_lines", t =>
            {
                t.HasCheckConstraint("ck_return_lines_qty_positive", "qty > 0");
                // Per-line refund values may be 0 but never negative.
                t.HasCheckConstraint("ck_return_lines_amounts_non_negative",
                    "unit_refund >= 0 and amount >= 0");
            });
            e.Property(x => x.NameSnapshot).HasMaxLength(120);
            e.Property(x => x.Qty).HasColumnType(Quantity);
            e.Property(x => x.UnitRefund).HasColumnType(Money);
            e.Property(x => x.Amount).HasColumnType(Money);
            // Each return line points at the exact sale line it reverses. The index below supports
            // summing earlier returns against that line.
            e.HasOne<SaleLine>().WithMany().HasForeignKey(x => x.SaleLineId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_return_lines_sale_line");
            e.HasIndex(x => x.SaleLineId).HasDatabaseName("ix_return_lines_sale_line");
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_return_lines_product");
        });

        b.Entity<Supplier>(e =>
        {
            e.ToTable("suppliers", t =>
            {
                t.HasCheckConstraint("ck_suppliers_name_not_blank", "length(trim(name)) > 0");
                t.HasCheckConstraint("ck_suppliers_terms_values", "terms in ('cash', 'credit')");
                // Worked examples: terms 'cash' with credit_days 30 fails, 'credit' with null
                // fails, and 'credit' with 400 fails the range. Only 'credit' with 1 to 365, or
                // 'cash' with null, passes.
                t.HasCheckConstraint("ck_suppliers_credit_days",
                    "(terms = 'credit') = (credit_days is not null) and (credit_days is null or credit_days between 1 and 365)");
            });
            e.Property(x => x.Code).HasMaxLength(12);
            e.Property(x => x.Name).HasMaxLength(120);
            e.Property(x => x.ContactPerson).HasMaxLength(80);
            e.Property(x => x.Mobile).HasMaxLength(20);
            e.Property(x => x.OtherPhone).HasMaxLength(20);
            e.Property(x => x.Email).HasMaxLength(120);
            e.Property(x => x.Address).HasMaxLength(200);
            e.Property(x => x.City).HasMaxLength(60);
            e.Property(x => x.Ntn).HasMaxLength(20);
            e.Property(x => x.Strn).HasMaxLength(20);
            // PaymentTerms stored lower-case must be exactly 'cash' or 'credit'.
            e.Property(x => x.Terms).HasConversion(LowerEnum<PaymentTerms>()).HasMaxLength(8);
            e.Property(x => x.Notes).HasMaxLength(500);
            e.Property(x => x.CreatedBy).HasMaxLength(80);
            e.Property(x => x.UpdatedBy).HasMaxLength(80);
            e.Property(x => x.CreatedAtUtc).HasDefaultValueSql("clock_timestamp()");
            // Column name stays `edit_version`, as on products.
            e.Property(x => x.RowVersion).HasColumnName("edit_version")
                .HasConversion<long>().HasDefaultValue(0u).IsConcurrencyToken();
            // Supplier codes are unique, but supplier names are only indexed, so two suppliers may
            // share a name.
            e.HasIndex(x => x.Code).IsUnique().HasDatabaseName("ux_suppliers_code");
            e.HasIndex(x => x.Name).HasDatabaseName("ix_suppliers_name");
        });

        b.Entity<AuditEvent>(e =>
        {
            // Entity, id and action must each contain something other than spaces.
            e.ToTable("audit_events", t => t.HasCheckConstraint("ck_audit_events_not_blank",
                "length(trim(entity)) > 0 and length(trim(entity_id)) > 0 and length(trim(action)) > 0"));
            e.Property(x => x.Entity).HasMaxLength(40);
            e.Property(x => x.EntityId).HasMaxLength(40);
            e.Property(x => x.Action).HasMaxLength(20);
            e.Property(x => x.Summary).HasMaxLength(1000);
            e.Property(x => x.UserName).HasMaxLength(80);
            e.Property(x => x.CreatedAtUtc).HasDefaultValueSql("clock_timestamp()");
            e.HasOne<Counter>().WithMany()
                .HasForeignKey(x => x.CounterId)
                .OnDelete(DeleteBehavior.Restrict) // a counter with audit history cannot be deleted
                .HasConstraintName("fk_audit_events_counter");
            // Serves the history of one record in time order. Entity and EntityId are strings, so
            // ids of any type fit.
            e.HasIndex(x => new { x.Entity, x.EntityId, x.CreatedAtUtc })
                .HasDatabaseName("ix_audit_events_entity");
        });

        b.Entity<GoodsReceipt>(e =>
        {
            e.ToTable("goods_receipts", t =>
            {
                // A receipt is 'draft', 'posted' or 'reversed'.
                t.HasCheckConstraint("ck_goods_receipts_status_values",
                    "status in ('draft', 'posted', 'reversed')");
                // A draft has no receipt number, and any other status must have one. The unique
                // index on receipt_no therefore lets many drafts coexist, because NULLs do not
                // collide.
                t.HasCheckConstraint("ck_goods_receipts_number",
                    "(status = 'draft') = (receipt_no is null)");
                // A draft has neither posted_at nor posted_by, and a posted or reversed receipt
                // must have both. Having only one of the two is rejected.
                t.HasCheckConstraint("ck_goods_receipts_posted",
                    "(status = 'draft') = (posted_at is null and posted_by is null)");
                // Reversal needs its time, its user and a reason all present. Those three fields
                // must be null on any receipt that is not reversed.
                t.HasCheckConstraint("ck_goods_receipts_reversed",
                    "(status = 'reversed') = (reversed_at is not null and reversed_by is not null and reverse_reason is not null)");
                t.HasCheckConstraint("ck_goods_receipts_total", "total >= 0");
            });
            e.Property(x => x.ReceiptNo).HasMaxLength(20);
            e.Property(x => x.Status).HasConversion(LowerEnum<ReceiptStatus>()).HasMaxLength(10);
            e.Property(x => x.InvoiceNo).HasMaxLength(40);
            e.Property(x => x.Notes).HasMaxLength(500);
            e.Property(x => x.Total).HasColumnType(Money);
            e.Property(x => x.CreatedBy).HasMaxLength(80);
            e.Property(x => x.PostedBy).HasMaxLength(80);
            e.Property(x => x.ReversedBy).HasMaxLength(80);
            e.Property(x => x.ReverseReason).HasMaxLength(200);
            e.Property(x => x.CreatedAtUtc).HasDefaultValueSql("clock_timestamp()");
            // A second receipt with the same ClientKey is rejected by this index, so repeating an
            // insert with one key cannot create two receipts.
            e.HasIndex(x => x.ClientKey).IsUnique().HasDatabaseName("ux_goods_receipts_client_key");
            e.HasIndex(x => x.ReceiptNo).IsUnique().HasDatabaseName("ux_goods_receipts_receipt_no");
            // Non-unique on purpose here: the same supplier invoice number is not blocked from
            // being entered twice.
            e.HasIndex(x => new { x.SupplierId, x.InvoiceNo }).HasDatabaseName("ix_goods_receipts_supplier_invoice");
            e.HasIndex(x => x.CreatedAtUtc).HasDatabaseName("ix_goods_receipts_time");
            e.HasOne<Supplier>().WithMany().HasForeignKey(x => x.SupplierId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_goods_receipts_supplier");
            e.HasOne<Counter>().WithMany().HasForeignKey(x => x.CounterId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_goods_receipts_counter");
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.ReceiptId)
                .OnDelete(DeleteBehavior.Cascade).HasConstraintName("fk_goods_receipt_lines_receipt");
            // Optional link to a supplier return that this receipt replaces. The return cannot be
            // deleted while linked.
            e.HasOne<SupplierReturn>().WithMany().HasForeignKey(x => x.ReplacesReturnId)
                .OnDelete(DeleteBehavior.Restrict)
                .HasConstraintName("fk_goods_receipts_replaces_return");
        });

        b.Entity<GoodsReceiptLine>(e =>
        {
            e.ToTable("goods_receipt_lines", t =>
            {
                // Quantity is counted in supplier packs of 1 to 10000 units.
                t.HasCheckConstraint("ck_goods_receipt_lines_qty",
                    "qty > 0 and pack_size between 1 and 10000");
                t.HasCheckConstraint("ck_goods_receipt_lines_amounts",
                    "cost >= 0 and amount >= 0 and bonus >= 0 and rejected >= 0");
                // Worked example: 5 packs of 10 with 2 bonus and 3 rejected require stock_qty 49.
                // If rejected were larger than the total, the result would go below 0 and fail.
                t.HasCheckConstraint("ck_goods_receipt_lines_stock",
                    "stock_qty = qty * pack_size + bonus - rejected and stock_qty >= 0");
            });
            e.Property(x => x.NameSnapshot).HasMaxLength(120);
            e.Property(x => x.SupplierItemCode).HasMaxLength(40);
            e.Property(x => x.BatchNo).HasMaxLength(40);
            // Indexed for expiry lookups across all receipt lines.
            e.HasIndex(x => x.ExpiryDate).HasDatabaseName("ix_goods_receipt_lines_expiry");
            e.Property(x => x.Cost).HasColumnType(Money);
            e.Property(x => x.Amount).HasColumnType(Money);
            // LineNo is unique within a receipt.
            e.HasIndex(x => new { x.ReceiptId, x.LineNo }).IsUnique()
                .HasDatabaseName("ux_goods_receipt_lines_line");
            e.HasIndex(x => x.ProductId).HasDatabaseName("ix_goods_receipt_lines_product");
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_goods_receipt_lines_product");
        });

        b.Entity<SupplierReturnLine>(e =>
        {
            e.ToTable("supplier_return_lines", t =>
            {
                // Quantity must be above 0, and unit value and amount may be 0 but not negative.
                t.HasCheckConstraint("ck_supplier_return_lines_values",
                    "qty > 0 and unit_value >= 0 and amount >= 0");
                // Reasons are lower-case enum names. The longest, 'nearexpiry', fits the
                // 12-character column.
                t.HasCheckConstraint("ck_supplier_return_lines_reason_values",
                    "reason in ('expired', 'nearexpiry', 'damaged', 'defective', 'wrongitem', 'recall', 'other')");
            });
            e.Property(x => x.NameSnapshot).HasMaxLength(120);
            e.Property(x => x.Reason).HasConversion(LowerEnum<ReturnReason>()).HasMaxLength(12);
            e.Property(x => x.UnitValue).HasColumnType(Money);
            e.Property(x => x.Amount).HasColumnType(Money);
            e.Property(x => x.BatchNo).HasMaxLength(40);
            e.HasIndex(x => new { x.ReturnId, x.LineNo }).IsUnique()
                .HasDatabaseName("ux_supplier_return_lines_line");
            // Links an optional source receipt line so a return can be traced to the batch it came
            // from. That receipt line cannot be deleted while linked.
            e.HasIndex(x => x.ReceiptLineId).HasDatabaseName("ix_supplier_return_lines_receipt_line");
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_supplier_return_lines_product");
            e.HasOne<GoodsReceiptLine>().WithMany().HasForeignKey(x => x.ReceiptLineId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_supplier_return_lines_receipt_line");
        });

        b.Entity<SupplierLedgerEntry>(e =>
        {
            e.ToTable("supplier_ledger", t =>
            {
                // Kinds 'opening' and 'bill' raise the balance, 'payment' and 'credit' lower it,
                // and 'reversal' undoes one earlier entry.
                t.HasCheckConstraint("ck_supplier_ledger_kind_values",
                    "kind in ('opening', 'bill', 'payment', 'credit', 'reversal')");
                // Null passes. When set, the method is one of five values, and 'cheque' is allowed
                // here though not on sale payments.
                t.HasCheckConstraint("ck_supplier_ledger_method_values",
                    "method is null or method in ('cash', 'bank', 'jazzcash', 'easypaisa', 'cheque')");
                // bill/opening are positive, payment/credit negative, reversal only non-zero.
                t.HasCheckConstraint("ck_supplier_ledger_sign",
                    "(kind in ('bill', 'opening') and amount > 0) or (kind in ('payment', 'credit') and amount < 0) or (kind = 'reversal' and amount <> 0)");
                // Each kind owns exactly one link. A bill must reference a goods receipt, a credit
                // a supplier return, a reversal an earlier entry, and a payment a method. An
                // 'opening' row must leave all four empty, and a payment without a method fails.
                t.HasCheckConstraint("ck_supplier_ledger_links",
                    "(kind = 'bill') = (goods_receipt_id is not null) and (kind = 'credit') = (supplier_return_id is not null) and (kind = 'reversal') = (reverses_entry_id is not null) and (kind = 'payment') = (method is not null)");
            });
            e.Property(x => x.Kind).HasConversion(LowerEnum<LedgerKind>()).HasMaxLength(10);
            e.Property(x => x.Method).HasConversion(LowerEnum<PaymentMethod>()).HasMaxLength(10);
            e.Property(x => x.Amount).HasColumnType(Money);
            e.Property(x => x.Reference).HasMaxLength(60);
            e.Property(x => x.Note).HasMaxLength(200);
            e.Property(x => x.CreatedBy).HasMaxLength(80);
            e.Property(x => x.CreatedAtUtc).HasDefaultValueSql("clock_timestamp()");
            // ClientKey is unique, so the same ledger write sent twice is rejected the second
            // time.
            e.HasIndex(x => x.ClientKey).IsUnique().HasDatabaseName("ux_supplier_ledger_client_key");
            // Supports a supplier's statement ordered by entry date.
            e.HasIndex(x => new { x.SupplierId, x.EntryDate })
                .HasDatabaseName("ix_supplier_ledger_supplier_date");
            // A receipt's bill and a return's credit are each written exactly once.
            e.HasIndex(x => x.GoodsReceiptId).IsUnique().HasFilter("kind = 'bill'")
                .HasDatabaseName("ux_supplier_ledger_bill");
            // The filter counts only 'credit' rows. A second credit for the same return is
            // rejected, while the same index ignores other kinds.
            e.HasIndex(x => x.SupplierReturnId).IsUnique().HasFilter("kind = 'credit'")
                .HasDatabaseName("ux_supplier_ledger_credit");
            // An entry can be reversed at most once. Rows without ReversesEntryId are NULL and do
            // not collide.
            e.HasIndex(x => x.ReversesEntryId).IsUnique().HasDatabaseName("ux_supplier_ledger_reverses");
            e.HasOne<Supplier>().WithMany().HasForeignKey(x => x.SupplierId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_supplier_ledger_supplier");
            e.HasOne<GoodsReceipt>().WithMany().HasForeignKey(x => x.GoodsReceiptId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_supplier_ledger_goods_receipt");
            e.HasOne<SupplierReturn>().WithMany().HasForeignKey(x => x.SupplierReturnId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_supplier_ledger_supplier_return");
            // Self-reference: a reversal points to another ledger row, and that row cannot be
            // deleted while reversed.
            e.HasOne<SupplierLedgerEntry>().WithMany().HasForeignKey(x => x.ReversesEntryId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_supplier_ledger_reverses");
            e.HasOne<Counter>().WithMany()
                .HasForeignKey(x => x.CounterId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_supplier_ledger_counter");
        });

        b.Entity<SupplierReturn>(e =>
        {
            e.ToTable("supplier_returns", t =>
            {
                // Status and decision are separate axes: status tracks the goods, decision tracks
                // the supplier's answer.
                t.HasCheckConstraint("ck_supplier_returns_status_values",
                    "status in ('draft', 'held', 'handedover', 'closed', 'cancelled')");
                t.HasCheckConstraint("ck_supplier_returns_decision_values",
                    "decision in ('pending', 'credit', 'refund', 'replacement', 'rejected')");
                // As with goods receipts, drafts have no number and every later status must have
                // one.
                t.HasCheckConstraint("ck_supplier_returns_number",
                    "(status = 'draft') = (return_no is null)");
                // An outcome is set only when the decision is 'rejected', and then it is
                // 'backonsale' or 'writtenoff'. A rejected return with a null outcome fails.
                t.HasCheckConstraint("ck_supplier_returns_outcome",
                    "(outcome is not null) = (decision = 'rejected') and (outcome is null or outcome in ('backonsale', 'writtenoff'))");
                // The claim may be 0, but an agreed amount, when present, must be above 0.
                t.HasCheckConstraint("ck_supplier_returns_amounts",
                    "claim_total >= 0 and (agreed_amount is null or agreed_amount > 0)");
                // An agreed amount appears exactly when the decision is 'credit' or 'refund'. For
                // example, 'replacement' with an agreed amount of 100 fails, and 'credit' with
                // none fails.
                t.HasCheckConstraint("ck_supplier_returns_agreed",
                    "(agreed_amount is not null) = (decision in ('credit', 'refund'))");
                // cancelled_at is set exactly on cancelled returns.
                t.HasCheckConstraint("ck_supplier_returns_cancelled",
                    "(status = 'cancelled') = (cancelled_at is not null)");
            });
            e.Property(x => x.ReturnNo).HasMaxLength(20);
            // Status, decision and outcome all use LowerEnum with 12-character columns, so their
            // lower-case names must match the check lists above.
            e.Property(x => x.Status).HasConversion(LowerEnum<SupplierReturnStatus>()).HasMaxLength(12);
            e.Property(x => x.Decision).HasConversion(LowerEnum<SupplierDecision>()).HasMaxLength(12);
            e.Property(x => x.Outcome).HasConversion(LowerEnum<RejectedOutcome>()).HasMaxLength(12);
            e.Property(x => x.ClaimTotal).HasColumnType(Money);
            e.Property(x => x.AgreedAmount).HasColumnType(Money);
            e.Property(x => x.DecisionNote).HasMaxLength(200);
            e.Property(x => x.Notes).HasMaxLength(500);
            e.Property(x => x.CreatedBy).HasMaxLength(80);
            e.Property(x => x.SetAsideBy).HasMaxLength(80);
            e.Property(x => x.HandedOverBy).HasMaxLength(80);
            e.Property(x => x.CollectedBy).HasMaxLength(80);
            e.Property(x => x.SupplierRef).HasMaxLength(60);
            e.Property(x => x.DecidedBy).HasMaxLength(80);
            e.Property(x => x.CancelledBy).HasMaxLength(80);
            e.Property(x => x.CancelReason).HasMaxLength(200);
            e.Property(x => x.CreatedAtUtc).HasDefaultValueSql("clock_timestamp()");
            e.HasIndex(x => x.ClientKey).IsUnique().HasDatabaseName("ux_supplier_returns_client_key");
            e.HasIndex(x => x.ReturnNo).IsUnique().HasDatabaseName("ux_supplier_returns_return_no");
            e.HasIndex(x => x.SupplierId).HasDatabaseName("ix_supplier_returns_supplier");
            e.HasOne<Supplier>().WithMany().HasForeignKey(x => x.SupplierId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_supplier_returns_supplier");
            e.HasOne<Counter>().WithMany().HasForeignKey(x => x.CounterId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_supplier_returns_counter");
            // Lines are deleted with their supplier return. The return itself is held by Restrict
            // keys from stock movements, receipts and the ledger.
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.ReturnId)
                .OnDelete(DeleteBehavior.Cascade)
                .HasConstraintName("fk_supplier_return_lines_return");
        });

        b.Entity<SupplierProduct>(e =>
        {
            // Pack size is 1 to 10000, matching goods_receipt_lines, and the last cost may not be
            // negative.
            e.ToTable("supplier_products", t => t.HasCheckConstraint("ck_supplier_products_values",
                "pack_size between 1 and 10000 and last_cost >= 0"));
            e.Property(x => x.SupplierItemCode).HasMaxLength(40);
            e.Property(x => x.LastCost).HasColumnType(Money);
            // A supplier and product pair appears once, so last cost and item code are kept per
            // pair.
            e.HasIndex(x => new { x.SupplierId, x.ProductId }).IsUnique().HasDatabaseName("ux_supplier_products_pair");
            e.HasOne<Supplier>().WithMany().HasForeignKey(x => x.SupplierId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_supplier_products_supplier");
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId)
                .OnDelete(DeleteBehavior.Restrict).HasConstraintName("fk_supplier_products_product");
        });

        b.Entity<SyncOutboxRow>(e =>
        {
            e.ToTable("sync_outbox");
            e.Property(x => x.Entity).HasMaxLength(40);
            e.Property(x => x.Key).HasMaxLength(80);
            // jsonb stores the payload as parsed JSON, so text that is not valid JSON is rejected
            // on insert.
            e.Property(x => x.Data).HasColumnType("jsonb"); // Postgres-shaped wire payload
            e.Property(x => x.ChangedAtUtc).HasDefaultValueSql("clock_timestamp()");
            // Non-unique on purpose: many changes to the same entity and key can queue up in order
            // of changed_at_utc.
            e.HasIndex(x => new { x.Entity, x.Key }).HasDatabaseName("ix_sync_outbox_entity_key");
        });

        // entity/property snake_case naming, applied in one place.
        SnakeCase.Apply(b);
    }

    /// <summary>
    /// Closed sets are stored as *lower-case* values, but EF's built-in enum converter writes
    /// names verbatim ("Cash"). This writes the InvariantCulture lower-case name and parses it
    /// back case-insensitively.
    /// </summary>
    private static ValueConverter<T, string> LowerEnum<T>() where T : struct, Enum =>
        new(v => v.ToString().ToLowerInvariant(),
            s => Enum.Parse<T>(s, ignoreCase: true));
}
