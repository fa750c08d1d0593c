/*
 * Widens the check constraint on product_packs.name so a row named 'Capsule' is accepted, and
 * narrows it back when the migration is reverted. Each direction drops ck_product_packs_name and
 * then re-adds it under the same name with a different list of values. BuildTargetModel describes,
 * by entity type name, every table, column, index, check constraint and foreign key the database
 * should have once Up has run. EF Core reads that description as this migration's target model. It
 * repeats the widened constraint, so the model and the database agree. Only Up and Down issue SQL.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Pos.Infrastructure.Persistence.Migrations;

/// <summary>
/// Migration for the "Capsule" pack value: widens only the <c>ck_product_packs_name</c>
/// check constraint so a capsule-pack row can be stored. No column type or data change:
/// the pack name stays plain <c>character varying(10)</c>.
/// </summary>
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PosDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20261115110747_CapsuleUnit")]
public class CapsuleUnit : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <summary>
    /// Drops the old <c>ck_product_packs_name</c> ('Box', 'Strip', 'Tablet') constraint and
    /// adds one extended with 'Capsule'. No data change is needed: every existing row
    /// already satisfies the wider constraint. <c>Down()</c> exactly mirrors <c>Up()</c>
    /// back to the original three-value constraint.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The drop comes first because a table cannot hold two constraints with the same name, and
        // the replacement reuses that name. Adding before dropping would fail on the name clash.
        migrationBuilder.DropCheckConstraint(
            name: "ck_product_packs_name",
            table: "product_packs");

        // When PostgreSQL adds a check constraint, it tests every row already in the table. The
        // statement fails if any stored name is outside the list. 'Capsule' has seven characters,
        // so it fits the varchar(10) name column with no type change.
        migrationBuilder.AddCheckConstraint(
            name: "ck_product_packs_name",
            table: "product_packs",
            sql: "name in ('Box', 'Strip', 'Tablet', 'Capsule')");
    }

    /// <summary>
    /// Reverts <c>Up()</c> exactly — drops the 'Capsule'-inclusive constraint and restores
    /// the original three-value constraint.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Uses the same drop-then-add order as Up, so the restored constraint can reuse the name.
        migrationBuilder.DropCheckConstraint(
            name: "ck_product_packs_name",
            table: "product_packs");

        // A precondition for Down is that no product_packs row still has the name 'Capsule'.
        // PostgreSQL checks the existing rows against the three-value list, so one such row makes
        // this statement fail, and the revert stops.
        migrationBuilder.AddCheckConstraint(
            name: "ck_product_packs_name",
            table: "product_packs",
            sql: "name in ('Box', 'Strip', 'Tablet')");
    }

#pragma warning disable 612, 618
    /// <summary>
    /// Describes the full model as it stands once Up has run, with entities referred to by
    /// type-name strings rather than by CLR types. Editing this method changes nothing in the
    /// database; only Up and Down issue SQL. The obsolete-member warnings 612 and 618 are silenced
    /// around it.
    /// </summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        // PostgreSQL limits identifiers to 63 bytes. EF Core uses this value to shorten any
        // generated constraint or index name that would be longer.
        modelBuilder
            .HasAnnotation("ProductVersion", "10.0.15")
            .HasAnnotation("Relational:MaxIdentifierLength", 63);

        // Makes identity columns of the by-default kind the model-wide key strategy. The database
        // supplies the next number when an insert leaves the column out, but it still accepts an
        // explicit value.
        NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

        // Audit trail rows. Each row names the entity it concerns (entity and entity_id), the
        // action, the user name and the counter it came from.
        modelBuilder.Entity("Pos.Core.Audit.AuditEvent", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasColumnName("id");

            // Maps the bigint id to a by-default identity column. New audit rows get their id from
            // the database sequence.
            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

            b.Property<string>("Action")
                .IsRequired()
                .HasMaxLength(20)
                .HasColumnType("character varying(20)")
                .HasColumnName("action");

            b.Property<int>("CounterId")
                .HasColumnType("integer")
                .HasColumnName("counter_id");

            // clock_timestamp() returns the actual wall-clock time when the row is written. now()
            // would return the transaction start, so rows inserted in one long transaction would
            // all share one time. With ValueGeneratedOnAdd, EF Core leaves the column to the
            // database when no value is set.
            b.Property<DateTime>("CreatedAtUtc")
                .ValueGeneratedOnAdd()
                .HasColumnType("timestamp with time zone")
                .HasDefaultValueSql("clock_timestamp()")
                .HasColumnName("created_at");

            b.Property<string>("Entity")
                .IsRequired()
                .HasMaxLength(40)
                .HasColumnType("character varying(40)")
                .HasColumnName("entity");

            b.Property<string>("EntityId")
                .IsRequired()
                .HasMaxLength(40)
                .HasColumnType("character varying(40)")
                .HasColumnName("entity_id");

            b.Property<string>("Summary")
                .IsRequired()
                .HasMaxLength(1000)
                .HasColumnType("character varying(1000)")
                .HasColumnName("summary");

            b.Property<string>("UserName")
                .IsRequired()
                .HasMaxLength(80)
                .HasColumnType("character varying(80)")
                .HasColumnName("user_name");

            // The primary key gets an explicit name so that constraint names in the database stay
            // predictable.
            b.HasKey("Id")
                .HasName("pk_audit_events");

            // The index on counter_id supports the foreign key to counters and lookups of one
            // counter's events.
            b.HasIndex("CounterId")
                .HasDatabaseName("ix_audit_events_counter_id");

            // The three-column order supports fetching the events of one entity instance in time
            // order. A query on entity alone can also use it, but a query on entity_id alone
            // cannot.
            b.HasIndex("Entity", "EntityId", "CreatedAtUtc")
                .HasDatabaseName("ix_audit_events_entity");

            b.ToTable("audit_events", t =>
                {
                    // trim removes surrounding spaces before the length test. A value of three
                    // spaces becomes an empty string of length 0 and is rejected, while ' x '
                    // passes. Summary and user_name are not part of this check.
                    t.HasCheckConstraint("ck_audit_events_not_blank", "length(trim(entity)) > 0 and length(trim(entity_id)) > 0 and length(trim(action)) > 0");
                });
        });

        // Product categories. A category has a unique name, a sort position, an optional tile
        // value and an optional return-day setting.
        modelBuilder.Entity("Pos.Core.Catalog.Category", b =>
        {
            b.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

            b.Property<string>("Name")
                .IsRequired()
                .HasMaxLength(60)
                .HasColumnType("character varying(60)")
                .HasColumnName("name");

            // Nullable. The check below accepts null or any integer from -1 upwards.
            b.Property<int?>("ReturnDays")
                .HasColumnType("integer")
                .HasColumnName("return_days");

            b.Property<int>("SortOrder")
                .HasColumnType("integer")
                .HasColumnName("sort_order");

            b.Property<string>("Tile")
                .HasMaxLength(20)
                .HasColumnType("character varying(20)")
                .HasColumnName("tile");

            b.HasKey("Id")
                .HasName("pk_categories");

            // The unique index stops two categories with the same name. The comparison is
            // case-sensitive, so 'Tea' and 'tea' can both exist.
            b.HasIndex("Name")
                .IsUnique()
                .HasDatabaseName("ux_categories_name");

            b.ToTable("categories", t =>
                {
                    // In SQL, a check passes when its expression is null. The explicit 'is null'
                    // arm makes the intent plain. The check rejects -2 and accepts -1, 0 and 30.
                    t.HasCheckConstraint("ck_categories_return_days", "return_days is null or return_days >= -1");
                });
        });

        // Catalog items. A product has its price, optional cost, stock on hand, unit, optional
        // barcode and category.
        modelBuilder.Entity("Pos.Core.Catalog.Product", b =>
        {
            b.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

            // An optional barcode of up to 32 characters. The checks below tie it to barcode_kind
            // and reject a blank barcode.
            b.Property<string>("Barcode")
                .HasMaxLength(32)
                .HasColumnType("character varying(32)")
                .HasColumnName("barcode");

            b.Property<string>("BarcodeKind")
                .HasMaxLength(10)
                .HasColumnType("character varying(10)")
                .HasColumnName("barcode_kind");

            b.Property<int>("CategoryId")
                .HasColumnType("integer")
                .HasColumnName("category_id");

            // numeric(12,2) holds up to ten digits before the point and two after, so the largest
            // value is 9999999999.99. Cost is nullable; the check below allows null or zero and
            // up.
            b.Property<decimal?>("Cost")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("cost");

            b.Property<string>("GenericName")
                .HasMaxLength(80)
                .HasColumnType("character varying(80)")
                .HasColumnName("generic_name");

            b.Property<bool>("IsActive")
                .HasColumnType("boolean")
                .HasColumnName("is_active");

            // The low-stock threshold is nullable and has three decimal places, like stock_qty, so
            // fractional units such as 0.5 kg compare directly.
            b.Property<decimal?>("LowStockLevel")
                .HasColumnType("numeric(12,3)")
                .HasColumnName("low_stock_level");

            b.Property<string>("Name")
                .IsRequired()
                .HasMaxLength(120)
                .HasColumnType("character varying(120)")
                .HasColumnName("name");

            b.Property<decimal>("Price")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("price");

            b.Property<string>("RackLocation")
                .HasMaxLength(20)
                .HasColumnType("character varying(20)")
                .HasColumnName("rack_location");

            // Maps the RowVersion property to the edit_version column. As a concurrency token, its
            // loaded value goes into the WHERE clause of EF Core's UPDATE and DELETE statements.
            // If another writer has changed it, no row matches and EF Core raises a concurrency
            // exception. New rows start at 0.
            b.Property<long>("RowVersion")
                .IsConcurrencyToken()
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasDefaultValue(0L)
                .HasColumnName("edit_version");

            // Stock on hand uses numeric(12,3), so weighed or measured units keep three decimal
            // places, for example 1.250 kg. No check here limits its sign.
            b.Property<decimal>("StockQty")
                .HasColumnType("numeric(12,3)")
                .HasColumnName("stock_qty");

            // Defaults to false in the database. Because false is also the CLR default, EF Core
            // omits the column on insert when the property is unset, and the row still reads
            // false.
            b.Property<bool>("TrackExpiry")
                .ValueGeneratedOnAdd()
                .HasColumnType("boolean")
                .HasDefaultValue(false)
                .HasColumnName("track_expiry");

            b.Property<string>("Unit")
                .IsRequired()
                .HasMaxLength(10)
                .HasColumnType("character varying(10)")
                .HasColumnName("unit");

            b.HasKey("Id")
                .HasName("pk_products");

            // The barcode is unique across products. PostgreSQL unique indexes treat nulls as
            // distinct, so any number of products may have no barcode.
            b.HasIndex("Barcode")
                .IsUnique()
                .HasDatabaseName("ux_products_barcode");

            b.HasIndex("CategoryId")
                .HasDatabaseName("ix_products_category_id");

            b.HasIndex("GenericName")
                .HasDatabaseName("ix_products_generic_name");

            b.HasIndex("Name")
                .HasDatabaseName("ix_products_name");

            b.ToTable("products", t =>
                {
                    // Compares two booleans, so barcode and barcode_kind are either both null or
                    // both set. A row with a barcode but no kind fails, and so does a row with a
                    // kind but no barcode.
                    t.HasCheckConstraint("ck_products_barcode_kind", "(barcode is null) = (barcode_kind is null)");

                    // When barcode_kind is null, the IN test yields null, and a check passes on
                    // null. Rows without a barcode therefore get past this check, and the pairing
                    // check above still covers them.
                    t.HasCheckConstraint("ck_products_barcode_kind_values", "barcode_kind in ('maker', 'store')");

                    // Rejects a barcode of only spaces while still allowing null.
                    t.HasCheckConstraint("ck_products_barcode_not_blank", "barcode is null or length(trim(barcode)) > 0");

                    t.HasCheckConstraint("ck_products_cost_non_negative", "cost is null or cost >= 0");

                    t.HasCheckConstraint("ck_products_low_stock_level", "low_stock_level is null or low_stock_level >= 0");

                    // Strictly greater than zero, so a product cannot be priced at 0.00, while
                    // cost may be 0.
                    t.HasCheckConstraint("ck_products_price_positive", "price > 0");

                    // Unit is required and must be one of five lower-case strings. 'Piece' with a
                    // capital P fails, because IN compares exactly.
                    t.HasCheckConstraint("ck_products_unit_values", "unit in ('piece', 'pack', 'dozen', 'kg', 'litre')");
                });
        });

        // Sellable packs of a product. Each pack has its own name from a fixed list, a price, a
        // count held in the tablets column and an optional barcode of its own.
        modelBuilder.Entity("Pos.Core.Catalog.ProductPack", b =>
        {
            b.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

            b.Property<string>("Barcode")
                .HasMaxLength(32)
                .HasColumnType("character varying(32)")
                .HasColumnName("barcode");

            // The pack name is a required varchar(10). Its allowed values come only from the check
            // constraint, which is why adding 'Capsule' needed no column change.
            b.Property<string>("Name")
                .IsRequired()
                .HasMaxLength(10)
                .HasColumnType("character varying(10)")
                .HasColumnName("name");

            b.Property<decimal>("Price")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("price");

            // A required flag stored alongside the price. Nothing in this model ties it to any
            // other column.
            b.Property<bool>("PriceTyped")
                .HasColumnType("boolean")
                .HasColumnName("price_typed");

            b.Property<int>("ProductId")
                .HasColumnType("integer")
                .HasColumnName("product_id");

            // A required integer. The check below keeps it between 1 and 10000.
            b.Property<int>("Tablets")
                .HasColumnType("integer")
                .HasColumnName("tablets");

            b.HasKey("Id")
                .HasName("pk_product_packs");

            // Pack barcodes are unique among packs. Uniqueness does not reach across to
            // products.barcode, so nothing here stops a pack and a product from sharing a code.
            // Null barcodes may repeat.
            b.HasIndex("Barcode")
                .IsUnique()
                .HasDatabaseName("ux_product_packs_barcode");

            // One pack of each name per product. Product 5 can have one 'Strip' and one 'Capsule'
            // pack, but a second 'Strip' row for product 5 fails.
            b.HasIndex("ProductId", "Name")
                .IsUnique()
                .HasDatabaseName("ux_product_packs_product_name");

            b.ToTable("product_packs", t =>
                {
                    t.HasCheckConstraint("ck_product_packs_barcode_not_blank", "barcode is null or length(trim(barcode)) > 0");

                    // Matches the list that Up installs, so the model and the database agree after
                    // Up.
                    t.HasCheckConstraint("ck_product_packs_name", "name in ('Box', 'Strip', 'Tablet', 'Capsule')");

                    t.HasCheckConstraint("ck_product_packs_price", "price > 0");

                    // 'between' includes both ends, so 1 and 10000 pass and 0 or 10001 fail.
                    t.HasCheckConstraint("ck_product_packs_tablets", "tablets between 1 and 10000");
                });
        });

        // A single-row counter table for store barcodes. Its id is a plain integer rather than an
        // identity column, because the only allowed id is 1.
        modelBuilder.Entity("Pos.Core.Catalog.StoreBarcodeSequence", b =>
        {
            b.Property<int>("Id")
                .HasColumnType("integer")
                .HasColumnName("id");

            // Holds the value the next store barcode draws on. The check below limits it to eight
            // digits.
            b.Property<long>("NextValue")
                .HasColumnType("bigint")
                .HasColumnName("next_value");

            b.HasKey("Id")
                .HasName("pk_store_barcode_sequence");

            b.ToTable("store_barcode_sequence", t =>
                {
                    // Keeps next_value between 1 and 99999999. Storing 100000000 fails, so the
                    // sequence cannot grow past eight digits.
                    t.HasCheckConstraint("ck_store_barcode_sequence_range", "next_value between 1 and 99999999");

                    // Only id 1 is allowed, and id is the primary key, so the table can never hold
                    // more than one row.
                    t.HasCheckConstraint("ck_store_barcode_sequence_single_row", "id = 1");
                });

            // Seeds that single row with id 1 and next value 1, which satisfies both checks above.
            b.HasData(
                new
                {
                    Id = 1,
                    NextValue = 1L
                });
        });

        // Stock ledger. Each row records one change to a product's stock: the quantity before, the
        // signed change, the quantity after, and links to the sale, goods receipt or supplier
        // return that caused it.
        modelBuilder.Entity("Pos.Core.Inventory.StockMovement", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

            b.Property<int>("CounterId")
                .HasColumnType("integer")
                .HasColumnName("counter_id");

            b.Property<DateTime>("CreatedAtUtc")
                .ValueGeneratedOnAdd()
                .HasColumnType("timestamp with time zone")
                .HasDefaultValueSql("clock_timestamp()")
                .HasColumnName("created_at");

            // The signed change in stock, with three decimal places. A check below forbids 0, so
            // every row records a real change.
            b.Property<decimal>("Delta")
                .HasColumnType("numeric(12,3)")
                .HasColumnName("delta");

            // Set only on rows linked to a goods receipt; the receipt-link check below ties it to
            // kind 'purchase'.
            b.Property<long?>("GoodsReceiptId")
                .HasColumnType("bigint")
                .HasColumnName("goods_receipt_id");

            b.Property<string>("Kind")
                .IsRequired()
                .HasMaxLength(10)
                .HasColumnType("character varying(10)")
                .HasColumnName("kind");

            b.Property<string>("Note")
                .HasMaxLength(250)
                .HasColumnType("character varying(250)")
                .HasColumnName("note");

            b.Property<int>("ProductId")
                .HasColumnType("integer")
                .HasColumnName("product_id");

            // qty_before and qty_after are stored together with delta, and the balance check below
            // makes all three agree.
            b.Property<decimal>("QtyAfter")
                .HasColumnType("numeric(12,3)")
                .HasColumnName("qty_after");

            b.Property<decimal>("QtyBefore")
                .HasColumnType("numeric(12,3)")
                .HasColumnName("qty_before");

            b.Property<string>("Reason")
                .HasMaxLength(60)
                .HasColumnType("character varying(60)")
                .HasColumnName("reason");

            b.Property<long?>("SaleId")
                .HasColumnType("bigint")
                .HasColumnName("sale_id");

            b.Property<long?>("SupplierReturnId")
                .HasColumnType("bigint")
                .HasColumnName("supplier_return_id");

            b.Property<string>("UserName")
                .IsRequired()
                .HasMaxLength(80)
                .HasColumnType("character varying(80)")
                .HasColumnName("user_name");

            b.HasKey("Id")
                .HasName("pk_stock_movements");

            b.HasIndex("CounterId")
                .HasDatabaseName("ix_stock_movements_counter_id");

            b.HasIndex("CreatedAtUtc")
                .HasDatabaseName("ix_stock_movements_time");

            b.HasIndex("GoodsReceiptId")
                .HasDatabaseName("ix_stock_movements_goods_receipt_id");

            b.HasIndex("SaleId")
                .HasDatabaseName("ix_stock_movements_sale_id");

            b.HasIndex("SupplierReturnId")
                .HasDatabaseName("ix_stock_movements_supplier_return_id");

            // Product first, then time, so one product's stock history can be read in time order
            // from the index.
            b.HasIndex("ProductId", "CreatedAtUtc")
                .HasDatabaseName("ix_stock_movements_product_time");

            b.ToTable("stock_movements", t =>
                {
                    // The after quantity must equal before plus delta. Example: before 10.000,
                    // delta -2.500, after 7.500 passes; after 8 would fail.
                    t.HasCheckConstraint("ck_stock_movements_balance", "qty_after = qty_before + delta");

                    // A zero change is rejected, so no movement row can be a no-op.
                    t.HasCheckConstraint("ck_stock_movements_delta_not_zero", "delta <> 0");

                    // Kind must be one of six exact lower-case values. Checks below add more rules
                    // per kind.
                    t.HasCheckConstraint("ck_stock_movements_kind_values", "kind in ('in', 'out', 'sale', 'return', 'purchase', 'tosupplier')");

                    // Compares two booleans, so kind 'purchase' requires goods_receipt_id, and
                    // every other kind requires it to be null.
                    t.HasCheckConstraint("ck_stock_movements_receipt_link", "(kind = 'purchase') = (goods_receipt_id is not null)");

                    // A 'return' movement must add stock. A return with delta -1 fails. Other
                    // kinds may go either way, apart from zero.
                    t.HasCheckConstraint("ck_stock_movements_return_positive", "kind <> 'return' or delta > 0");

                    // Both 'sale' and 'return' rows must carry sale_id, and no other kind may
                    // carry it.
                    t.HasCheckConstraint("ck_stock_movements_sale_link", "(kind in ('sale', 'return')) = (sale_id is not null)");

                    // Only 'tosupplier' rows carry supplier_return_id; that kind requires it and
                    // every other kind must leave it null.
                    t.HasCheckConstraint("ck_stock_movements_supplier_return_link", "(kind = 'tosupplier') = (supplier_return_id is not null)");
                });
        });

        // Label print jobs. Each job names a product, barcode, printer, label size and counter,
        // with how many labels were requested and how many were confirmed printed.
        modelBuilder.Entity("Pos.Core.Labels.LabelJob", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

            b.Property<string>("Barcode")
                .IsRequired()
                .HasMaxLength(32)
                .HasColumnType("character varying(32)")
                .HasColumnName("barcode");

            // Counts labels confirmed as printed. The check below keeps it at or below requested.
            b.Property<int>("ConfirmedPrinted")
                .HasColumnType("integer")
                .HasColumnName("confirmed_printed");

            b.Property<int>("CounterId")
                .HasColumnType("integer")
                .HasColumnName("counter_id");

            b.Property<DateTime>("CreatedAtUtc")
                .ValueGeneratedOnAdd()
                .HasColumnType("timestamp with time zone")
                .HasDefaultValueSql("clock_timestamp()")
                .HasColumnName("created_at");

            b.Property<string>("LabelSize")
                .IsRequired()
                .HasMaxLength(40)
                .HasColumnType("character varying(40)")
                .HasColumnName("label_size");

            b.Property<string>("Printer")
                .IsRequired()
                .HasMaxLength(200)
                .HasColumnType("character varying(200)")
                .HasColumnName("printer");

            b.Property<int>("ProductId")
                .HasColumnType("integer")
                .HasColumnName("product_id");

            b.Property<int>("Requested")
                .HasColumnType("integer")
                .HasColumnName("requested");

            b.Property<string>("Status")
                .IsRequired()
                .HasMaxLength(10)
                .HasColumnType("character varying(10)")
                .HasColumnName("status");

            b.HasKey("Id")
                .HasName("pk_label_jobs");

            b.HasIndex("CounterId")
                .HasDatabaseName("ix_label_jobs_counter_id");

            b.HasIndex("ProductId")
                .HasDatabaseName("ix_label_jobs_product_id");

            b.ToTable("label_jobs", t =>
                {
                    // The upper bound is the same row's requested value. With requested 20,
                    // confirmed_printed 0 to 20 passes and 21 fails.
                    t.HasCheckConstraint("ck_label_jobs_confirmed", "confirmed_printed between 0 and requested");

                    // A job asks for at least one label and at most 10000.
                    t.HasCheckConstraint("ck_label_jobs_requested", "requested between 1 and 10000");

                    // Status must be one of five lower-case values. This check does not enforce
                    // any order of moves between them.
                    t.HasCheckConstraint("ck_label_jobs_status_values", "status in ('queued', 'printing', 'paused', 'done', 'cancelled')");
                });
        });

        // Lines of a customer return. Each line points at the return it belongs to, the sale line
        // being returned and the product, with quantity, unit refund, amount and whether the stock
        // went back on the shelf.
        modelBuilder.Entity("Pos.Core.Sales.ReturnLine", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

            // amount and unit_refund are stored separately, and no check here ties amount to qty ×
            // unit_refund.
            b.Property<decimal>("Amount")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("amount");

            b.Property<string>("NameSnapshot")
                .IsRequired()
                .HasMaxLength(120)
                .HasColumnType("character varying(120)")
                .HasColumnName("name_snapshot");

            b.Property<int>("ProductId")
                .HasColumnType("integer")
                .HasColumnName("product_id");

            b.Property<decimal>("Qty")
                .HasColumnType("numeric(12,3)")
                .HasColumnName("qty");

            b.Property<bool>("Restocked")
                .HasColumnType("boolean")
                .HasColumnName("restocked");

            b.Property<long>("ReturnId")
                .HasColumnType("bigint")
                .HasColumnName("return_id");

            // Links back to the exact sale line being returned. The foreign key below stops that
            // sale line from being deleted while the return line exists.
            b.Property<long>("SaleLineId")
                .HasColumnType("bigint")
                .HasColumnName("sale_line_id");

            b.Property<decimal>("UnitRefund")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("unit_refund");

            b.HasKey("Id")
                .HasName("pk_return_lines");

            b.HasIndex("ProductId")
                .HasDatabaseName("ix_return_lines_product_id");

            b.HasIndex("ReturnId")
                .HasDatabaseName("ix_return_lines_return_id");

            // Supports finding all return lines against one sale line. Nothing here limits how
            // many there can be.
            b.HasIndex("SaleLineId")
                .HasDatabaseName("ix_return_lines_sale_line");

            b.ToTable("return_lines", t =>
                {
                    // Both money columns may be zero but not negative.
                    t.HasCheckConstraint("ck_return_lines_amounts_non_negative", "unit_refund >= 0 and amount >= 0");

                    // Quantity must be above zero; fractional values such as 0.5 pass because the
                    // column is numeric(12,3).
                    t.HasCheckConstraint("ck_return_lines_qty_positive", "qty > 0");
                });
        });

        // Completed sales. Each sale has a bill number, counter, cashier, money totals and an
        // optional time when its receipt was printed.
        modelBuilder.Entity("Pos.Core.Sales.Sale", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

            // Required, with up to 20 characters; the unique index below stops two sales sharing a
            // number.
            b.Property<string>("BillNo")
                .IsRequired()
                .HasMaxLength(20)
                .HasColumnType("character varying(20)")
                .HasColumnName("bill_no");

            b.Property<decimal>("CashReceived")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("cash_received");

            b.Property<string>("Cashier")
                .IsRequired()
                .HasMaxLength(80)
                .HasColumnType("character varying(80)")
                .HasColumnName("cashier");

            b.Property<decimal>("Change")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("change");

            b.Property<int>("CounterId")
                .HasColumnType("integer")
                .HasColumnName("counter_id");

            b.Property<DateTime>("CreatedAtUtc")
                .ValueGeneratedOnAdd()
                .HasColumnType("timestamp with time zone")
                .HasDefaultValueSql("clock_timestamp()")
                .HasColumnName("created_at");

            b.Property<decimal>("Discount")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("discount");

            b.Property<DateTime?>("ReceiptPrintedAtUtc")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("receipt_printed_at");

            // Defaults to 0 in the database and joins the change check below. When it is unset and
            // equal to the CLR default of 0, EF Core leaves it to that default.
            b.Property<decimal>("ReturnCredit")
                .ValueGeneratedOnAdd()
                .HasColumnType("numeric(12,2)")
                .HasDefaultValue(decimal.Zero)
                .HasColumnName("return_credit");

            b.Property<decimal>("Subtotal")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("subtotal");

            b.Property<decimal>("Total")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("total");

            b.HasKey("Id")
                .HasName("pk_sales");

            // A duplicate bill number fails this index at insert time, across all counters.
            b.HasIndex("BillNo")
                .IsUnique()
                .HasDatabaseName("ux_sales_bill_no");

            b.HasIndex("CreatedAtUtc")
                .HasDatabaseName("ix_sales_time");

            // Counter first, then time, which suits listing one counter's sales in date order.
            b.HasIndex("CounterId", "CreatedAtUtc")
                .HasDatabaseName("ix_sales_counter_time");

            b.ToTable("sales", t =>
                {
                    // Every money column on a sale, including return_credit, must be zero or
                    // above, so a sale can never record negative change.
                    t.HasCheckConstraint("ck_sales_amounts_non_negative", "subtotal >= 0 and discount >= 0 and total >= 0 and cash_received >= 0 and change >= 0 and return_credit >= 0");

                    // Change equals cash received plus return credit minus total. Example: cash
                    // 1000.00, credit 0, total 850.00 gives change 150.00. Cash 800.00 with total
                    // 850.00 would need -50.00, which the non-negative check rejects.
                    t.HasCheckConstraint("ck_sales_change", "change = cash_received + return_credit - total");

                    // Total is the subtotal less the discount: subtotal 900.00 with discount 50.00
                    // requires total 850.00. Together with total ≥ 0, the discount can never
                    // exceed the subtotal.
                    t.HasCheckConstraint("ck_sales_total", "total = subtotal - discount");
                });
        });

        // Sale lines. Each line holds the product, quantity, unit price and amount, along with the
        // product name and an optional pack text as they were at the time of sale.
        modelBuilder.Entity("Pos.Core.Sales.SaleLine", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

            b.Property<decimal>("Amount")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("amount");

            // The product name is stored on the line, so renaming the product later does not
            // change past receipts.
            b.Property<string>("NameSnapshot")
                .IsRequired()
                .HasMaxLength(120)
                .HasColumnType("character varying(120)")
                .HasColumnName("name_snapshot");

            // Optional text of up to 80 characters stored on the sale line with the name snapshot.
            b.Property<string>("PackText")
                .HasMaxLength(80)
                .HasColumnType("character varying(80)")
                .HasColumnName("pack_text");

            b.Property<int>("ProductId")
                .HasColumnType("integer")
                .HasColumnName("product_id");

            b.Property<decimal>("Qty")
                .HasColumnType("numeric(12,3)")
                .HasColumnName("qty");

            b.Property<long>("SaleId")
                .HasColumnType("bigint")
                .HasColumnName("sale_id");

            b.Property<decimal>("UnitPrice")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("unit_price");

            b.HasKey("Id")
                .HasName("pk_sale_lines");

            b.HasIndex("ProductId")
                .HasDatabaseName("ix_sale_lines_product");

            b.HasIndex("SaleId")
                .HasDatabaseName("ix_sale_lines_sale_id");

            b.ToTable("sale_lines", t =>
                {
                    // Zero prices and zero amounts are allowed; negative ones are not.
                    t.HasCheckConstraint("ck_sale_lines_price_non_negative", "unit_price >= 0 and amount >= 0");

                    // Quantity must be strictly positive, so a line cannot hold qty 0.
                    t.HasCheckConstraint("ck_sale_lines_qty_positive", "qty > 0");
                });
        });

        // Customer returns, mapped to the returns table. Each return belongs to one original sale,
        // may point to an exchange sale, and records the refund total and optional reason.
        modelBuilder.Entity("Pos.Core.Sales.SaleReturn", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

            b.Property<string>("BillNo")
                .IsRequired()
                .HasMaxLength(20)
                .HasColumnType("character varying(20)")
                .HasColumnName("bill_no");

            b.Property<string>("Cashier")
                .IsRequired()
                .HasMaxLength(80)
                .HasColumnType("character varying(80)")
                .HasColumnName("cashier");

            b.Property<int>("CounterId")
                .HasColumnType("integer")
                .HasColumnName("counter_id");

            b.Property<DateTime>("CreatedAtUtc")
                .ValueGeneratedOnAdd()
                .HasColumnType("timestamp with time zone")
                .HasDefaultValueSql("clock_timestamp()")
                .HasColumnName("created_at");

            // Optional second link to a sale, held in exchange_sale_id and separate from sale_id.
            // It has its own foreign key and index.
            b.Property<long?>("ExchangeSaleId")
                .HasColumnType("bigint")
                .HasColumnName("exchange_sale_id");

            b.Property<string>("Reason")
                .HasMaxLength(200)
                .HasColumnType("character varying(200)")
                .HasColumnName("reason");

            b.Property<DateTime?>("ReceiptPrintedAtUtc")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("receipt_printed_at");

            b.Property<decimal>("RefundTotal")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("refund_total");

            // Required and unique, like bill_no on sales.
            b.Property<string>("ReturnNo")
                .IsRequired()
                .HasMaxLength(20)
                .HasColumnType("character varying(20)")
                .HasColumnName("return_no");

            b.Property<long>("SaleId")
                .HasColumnType("bigint")
                .HasColumnName("sale_id");

            b.HasKey("Id")
                .HasName("pk_returns");

            b.HasIndex("CounterId")
                .HasDatabaseName("ix_returns_counter_id");

            b.HasIndex("CreatedAtUtc")
                .HasDatabaseName("ix_returns_time");

            b.HasIndex("ExchangeSaleId")
                .HasDatabaseName("ix_returns_exchange_sale_id");

            // Unique over return numbers from every counter, so no two returns share one.
            b.HasIndex("ReturnNo")
                .IsUnique()
                .HasDatabaseName("ux_returns_return_no");

            b.HasIndex("SaleId")
                .HasDatabaseName("ix_returns_sale");

            b.ToTable("returns", t =>
                {
                    // The refund total may be 0.00 but never negative.
                    t.HasCheckConstraint("ck_returns_refund_non_negative", "refund_total >= 0");
                });
        });

        // Till counters. Each counter holds its own printer settings and its own running number
        // sequences for bills, receipts, returns and supplier returns.
        modelBuilder.Entity("Pos.Core.Settings.Counter", b =>
        {
            b.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

            // Defaults to the first of the two values that the language check allows. A string
            // left null in code is omitted on insert, so the default applies.
            b.Property<string>("LabelLanguage")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasMaxLength(8)
                .HasColumnType("character varying(8)")
                .HasDefaultValue("tspl")
                .HasColumnName("label_language");

            // numeric(3,1) holds values from -99.9 to 99.9. The offset check below narrows this to
            // -3.0 to 3.0, for example 1.5.
            b.Property<decimal>("LabelOffsetXMm")
                .ValueGeneratedOnAdd()
                .HasPrecision(3, 1)
                .HasColumnType("numeric(3,1)")
                .HasDefaultValue(0m)
                .HasColumnName("label_offset_x_mm");

            b.Property<decimal>("LabelOffsetYMm")
                .ValueGeneratedOnAdd()
                .HasPrecision(3, 1)
                .HasColumnType("numeric(3,1)")
                .HasDefaultValue(0m)
                .HasColumnName("label_offset_y_mm");

            b.Property<string>("LabelPrinter")
                .HasMaxLength(200)
                .HasColumnType("character varying(200)")
                .HasColumnName("label_printer");

            b.Property<bool>("LabelShowsStoreName")
                .HasColumnType("boolean")
                .HasColumnName("label_shows_store_name");

            b.Property<string>("LabelSize")
                .HasMaxLength(40)
                .HasColumnType("character varying(40)")
                .HasColumnName("label_size");

            b.Property<string>("Name")
                .IsRequired()
                .HasMaxLength(60)
                .HasColumnType("character varying(60)")
                .HasColumnName("name");

            // Each sequence column defaults to 1. A new counter whose sequence is left at the CLR
            // default 0 is inserted without that column, so the row starts at 1 and meets the
            // range check.
            b.Property<long>("NextBillSeq")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasDefaultValue(1L)
                .HasColumnName("next_bill_seq");

            b.Property<long>("NextReceiptSeq")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasDefaultValue(1L)
                .HasColumnName("next_receipt_seq");

            b.Property<long>("NextReturnSeq")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasDefaultValue(1L)
                .HasColumnName("next_return_seq");

            b.Property<long>("NextSupplierReturnSeq")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasDefaultValue(1L)
                .HasColumnName("next_supplier_return_seq");

            // The counter number is unique across counters and must be from 1 to 99.
            b.Property<int>("Number")
                .HasColumnType("integer")
                .HasColumnName("number");

            // The check below allows only 58 or 80.
            b.Property<int>("PaperMm")
                .HasColumnType("integer")
                .HasColumnName("paper_mm");

            b.Property<string>("ReceiptPrintMethod")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasMaxLength(16)
                .HasColumnType("character varying(16)")
                .HasDefaultValue("escpos")
                .HasColumnName("receipt_print_method");

            b.Property<string>("ReceiptPrinter")
                .HasMaxLength(200)
                .HasColumnType("character varying(200)")
                .HasColumnName("receipt_printer");

            b.HasKey("Id")
                .HasName("pk_counters");

            b.HasIndex("Name")
                .IsUnique()
                .HasDatabaseName("ux_counters_name");

            // A separate unique index from the name index, so both names and numbers are unique.
            b.HasIndex("Number")
                .IsUnique()
                .HasDatabaseName("ux_counters_number");

            b.ToTable("counters", t =>
                {
                    // Only two label language values pass; the default above is one of them.
                    t.HasCheckConstraint("ck_counters_label_language", "label_language in ('tspl', 'zpl')");

                    // Both offsets are checked in one constraint; x = 3.0 passes, while y = -3.1
                    // fails the whole row.
                    t.HasCheckConstraint("ck_counters_label_offsets", "label_offset_x_mm between -3 and 3 and label_offset_y_mm between -3 and 3");

                    // The four sequence checks share one range from 1 to 1000000. A counter whose
                    // next bill number reaches 1000001 can no longer be saved.
                    t.HasCheckConstraint("ck_counters_next_bill_seq", "next_bill_seq between 1 and 1000000");

                    t.HasCheckConstraint("ck_counters_next_receipt_seq", "next_receipt_seq between 1 and 1000000");

                    t.HasCheckConstraint("ck_counters_next_return_seq", "next_return_seq between 1 and 1000000");

                    t.HasCheckConstraint("ck_counters_next_supplier_return_seq", "next_supplier_return_seq between 1 and 1000000");

                    // Keeps the counter number to at most two digits.
                    t.HasCheckConstraint("ck_counters_number", "number between 1 and 99");

                    // An exact-match list; a paper width of 76 fails.
                    t.HasCheckConstraint("ck_counters_paper_mm", "paper_mm in (58, 80)");

                    // Two allowed values, with the first one also the column default.
                    t.HasCheckConstraint("ck_counters_receipt_print_method", "receipt_print_method in ('escpos', 'windowsdriver')");
                });
        });

        // Store-wide settings in one row. They hold the receipt layout, return and expiry
        // defaults, discount permission and currency.
        modelBuilder.Entity("Pos.Core.Settings.StoreSettings", b =>
        {
            // A plain integer key with no identity column; the single-row check below allows only
            // id 1.
            b.Property<int>("Id")
                .HasColumnType("integer")
                .HasColumnName("id");

            b.Property<string>("Address")
                .HasMaxLength(250)
                .HasColumnType("character varying(250)")
                .HasColumnName("address");

            b.Property<bool>("AllowDiscount")
                .HasColumnType("boolean")
                .HasColumnName("allow_discount");

            b.Property<string>("BusinessFeatures")
                .HasMaxLength(2000)
                .HasColumnType("character varying(2000)")
                .HasColumnName("business_features");

            // Defaults to 'general' in the database when the property is null on insert.
            b.Property<string>("BusinessType")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasMaxLength(30)
                .HasColumnType("character varying(30)")
                .HasDefaultValue("general")
                .HasColumnName("business_type");

            // Required and at most three characters long. Its values are not checked here.
            b.Property<string>("Currency")
                .IsRequired()
                .HasMaxLength(3)
                .HasColumnType("character varying(3)")
                .HasColumnName("currency");

            // Defaults to 7; the check below also allows -1 and 0.
            b.Property<int>("DefaultReturnDays")
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasDefaultValue(7)
                .HasColumnName("default_return_days");

            b.Property<int>("ExpiryWarnDays")
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasDefaultValue(30)
                .HasColumnName("expiry_warn_days");

            b.Property<bool>("IsSampleData")
                .HasColumnType("boolean")
                .HasColumnName("is_sample_data");

            b.Property<string>("Name")
                .IsRequired()
                .HasMaxLength(120)
                .HasColumnType("character varying(120)")
                .HasColumnName("name");

            b.Property<string>("Phone")
                .HasMaxLength(40)
                .HasColumnType("character varying(40)")
                .HasColumnName("phone");

            b.Property<bool>("PrintReceiptByDefault")
                .HasColumnType("boolean")
                .HasColumnName("print_receipt_by_default");

            b.Property<int>("ReceiptCopies")
                .HasColumnType("integer")
                .HasColumnName("receipt_copies");

            b.Property<string>("ReceiptFooter")
                .HasMaxLength(200)
                .HasColumnType("character varying(200)")
                .HasColumnName("receipt_footer");

            b.Property<string>("ReceiptHeader1")
                .HasMaxLength(64)
                .HasColumnType("character varying(64)")
                .HasColumnName("receipt_header1");

            b.Property<string>("ReceiptHeader2")
                .HasMaxLength(64)
                .HasColumnType("character varying(64)")
                .HasColumnName("receipt_header2");

            b.Property<string>("ReceiptHeader3")
                .HasMaxLength(64)
                .HasColumnType("character varying(64)")
                .HasColumnName("receipt_header3");

            // Optional binary image stored as PostgreSQL bytea, with no size limit in the model.
            b.Property<byte[]>("ReceiptLogo")
                .HasColumnType("bytea")
                .HasColumnName("receipt_logo");

            // Defaults to 'share'. No check constraint limits this column.
            b.Property<string>("RefundDiscountMode")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasMaxLength(8)
                .HasColumnType("character varying(8)")
                .HasDefaultValue("share")
                .HasColumnName("refund_discount_mode");

            b.Property<bool>("ScanSound")
                .HasColumnType("boolean")
                .HasColumnName("scan_sound");

            b.HasKey("Id")
                .HasName("pk_store");

            b.ToTable("store", t =>
                {
                    t.HasCheckConstraint("ck_store_default_return_days", "default_return_days >= -1");

                    // Expiry warnings look ahead between 1 and 365 days, both ends included.
                    t.HasCheckConstraint("ck_store_expiry_warn_days", "expiry_warn_days between 1 and 365");

                    // At least one receipt copy and at most five.
                    t.HasCheckConstraint("ck_store_receipt_copies", "receipt_copies between 1 and 5");

                    // id must be 1 and is the key, so at most one settings row can exist.
                    t.HasCheckConstraint("ck_store_single_row", "id = 1");
                });
        });

        // Staff who operate the tills. Each has a unique name, a stored PIN hash, an owner flag,
        // an active flag and a language setting.
        modelBuilder.Entity("Pos.Core.Staff.Cashier", b =>
        {
            b.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

            b.Property<DateTime>("CreatedAtUtc")
                .ValueGeneratedOnAdd()
                .HasColumnType("timestamp with time zone")
                .HasDefaultValueSql("clock_timestamp()")
                .HasColumnName("created_at");

            b.Property<bool>("IsActive")
                .HasColumnType("boolean")
                .HasColumnName("is_active");

            // Defaults to false. Because that is the CLR default, a cashier saved without setting
            // it is stored as not an owner.
            b.Property<bool>("IsOwner")
                .ValueGeneratedOnAdd()
                .HasColumnType("boolean")
                .HasDefaultValue(false)
                .HasColumnName("is_owner");

            b.Property<string>("Language")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasMaxLength(8)
                .HasColumnType("character varying(8)")
                .HasDefaultValue("english")
                .HasColumnName("language");

            b.Property<string>("Name")
                .IsRequired()
                .HasMaxLength(40)
                .HasColumnType("character varying(40)")
                .HasColumnName("name");

            // A required string of up to 200 characters in the pin_hash column. The hashing is
            // done outside this model.
            b.Property<string>("PinHash")
                .IsRequired()
                .HasMaxLength(200)
                .HasColumnType("character varying(200)")
                .HasColumnName("pin_hash");

            b.HasKey("Id")
                .HasName("pk_cashiers");

            // Names are unique exactly as typed; the check below also rejects blank names.
            b.HasIndex("Name")
                .IsUnique()
                .HasDatabaseName("ux_cashiers_name");

            b.ToTable("cashiers", t =>
                {
                    // Language defaults to 'english', and the check allows only 'english' or
                    // 'urdu'.
                    t.HasCheckConstraint("ck_cashiers_language", "language in ('english', 'urdu')");

                    t.HasCheckConstraint("ck_cashiers_name_not_blank", "length(trim(name)) > 0");
                });
        });

        // Goods received from suppliers. A receipt moves from draft through posted and possibly to
        // reversed, and its checks tie the receipt number and the posting and reversal fields to
        // that status.
        modelBuilder.Entity("Pos.Core.Suppliers.GoodsReceipt", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

            // A required uuid with its own unique index, so a second insert with the same key
            // fails and cannot create a duplicate receipt.
            b.Property<Guid>("ClientKey")
                .HasColumnType("uuid")
                .HasColumnName("client_key");

            b.Property<int>("CounterId")
                .HasColumnType("integer")
                .HasColumnName("counter_id");

            b.Property<DateTime>("CreatedAtUtc")
                .ValueGeneratedOnAdd()
                .HasColumnType("timestamp with time zone")
                .HasDefaultValueSql("clock_timestamp()")
                .HasColumnName("created_at");

            b.Property<string>("CreatedBy")
                .IsRequired()
                .HasMaxLength(80)
                .HasColumnType("character varying(80)")
                .HasColumnName("created_by");

            // The supplier's invoice date, kept as a date with no time part.
            b.Property<DateOnly?>("InvoiceDate")
                .HasColumnType("date")
                .HasColumnName("invoice_date");

            b.Property<string>("InvoiceNo")
                .HasMaxLength(40)
                .HasColumnType("character varying(40)")
                .HasColumnName("invoice_no");

            b.Property<string>("Notes")
                .HasMaxLength(500)
                .HasColumnType("character varying(500)")
                .HasColumnName("notes");

            b.Property<DateTime?>("PostedAtUtc")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("posted_at");

            b.Property<string>("PostedBy")
                .HasMaxLength(80)
                .HasColumnType("character varying(80)")
                .HasColumnName("posted_by");

            // Null while the receipt is a draft and required afterwards, as the number check below
            // enforces.
            b.Property<string>("ReceiptNo")
                .HasMaxLength(20)
                .HasColumnType("character varying(20)")
                .HasColumnName("receipt_no");

            // Optional link to a supplier return, with its own foreign key below.
            b.Property<long?>("ReplacesReturnId")
                .HasColumnType("bigint")
                .HasColumnName("replaces_return_id");

            b.Property<string>("ReverseReason")
                .HasMaxLength(200)
                .HasColumnType("character varying(200)")
                .HasColumnName("reverse_reason");

            b.Property<DateTime?>("ReversedAtUtc")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("reversed_at");

            b.Property<string>("ReversedBy")
                .HasMaxLength(80)
                .HasColumnType("character varying(80)")
                .HasColumnName("reversed_by");

            b.Property<string>("Status")
                .IsRequired()
                .HasMaxLength(10)
                .HasColumnType("character varying(10)")
                .HasColumnName("status");

            b.Property<int>("SupplierId")
                .HasColumnType("integer")
                .HasColumnName("supplier_id");

            b.Property<decimal>("Total")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("total");

            b.HasKey("Id")
                .HasName("pk_goods_receipts");

            b.HasIndex("ClientKey")
                .IsUnique()
                .HasDatabaseName("ux_goods_receipts_client_key");

            b.HasIndex("CounterId")
                .HasDatabaseName("ix_goods_receipts_counter_id");

            b.HasIndex("CreatedAtUtc")
                .HasDatabaseName("ix_goods_receipts_time");

            // Unique among numbered receipts; the many drafts with no number do not clash because
            // nulls are distinct.
            b.HasIndex("ReceiptNo")
                .IsUnique()
                .HasDatabaseName("ux_goods_receipts_receipt_no");

            b.HasIndex("ReplacesReturnId")
                .HasDatabaseName("ix_goods_receipts_replaces_return_id");

            // Supplier first, then invoice number, for finding a supplier's receipts by invoice.
            // The index is not unique, so repeat invoice numbers are allowed.
            b.HasIndex("SupplierId", "InvoiceNo")
                .HasDatabaseName("ix_goods_receipts_supplier_invoice");

            b.ToTable("goods_receipts", t =>
                {
                    // A draft has no receipt number, and any other status must have one.
                    t.HasCheckConstraint("ck_goods_receipts_number", "(status = 'draft') = (receipt_no is null)");

                    // A draft has both posted fields null. A non-draft row fails if both are null,
                    // so at least one of posted_at and posted_by must be set.
                    t.HasCheckConstraint("ck_goods_receipts_posted", "(status = 'draft') = (posted_at is null and posted_by is null)");

                    // A 'reversed' row needs all three reversal fields set. Any other status needs
                    // at least one of them to be null.
                    t.HasCheckConstraint("ck_goods_receipts_reversed", "(status = 'reversed') = (reversed_at is not null and reversed_by is not null and reverse_reason is not null)");

                    // Three exact lower-case status values.
                    t.HasCheckConstraint("ck_goods_receipts_status_values", "status in ('draft', 'posted', 'reversed')");

                    // The receipt total may be zero but not negative.
                    t.HasCheckConstraint("ck_goods_receipts_total", "total >= 0");
                });
        });

        // Lines of a goods receipt. Each line holds the product, packs received, pack size, bonus
        // and rejected units, cost, batch, expiry and the resulting stock quantity.
        modelBuilder.Entity("Pos.Core.Suppliers.GoodsReceiptLine", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

            b.Property<decimal>("Amount")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("amount");

            b.Property<string>("BatchNo")
                .HasMaxLength(40)
                .HasColumnType("character varying(40)")
                .HasColumnName("batch_no");

            // bonus, rejected, qty, pack_size and stock_qty are whole integers, unlike product
            // stock, which has three decimals.
            b.Property<int>("Bonus")
                .HasColumnType("integer")
                .HasColumnName("bonus");

            b.Property<decimal>("Cost")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("cost");

            b.Property<DateOnly?>("ExpiryDate")
                .HasColumnType("date")
                .HasColumnName("expiry_date");

            b.Property<int>("LineNo")
                .HasColumnType("integer")
                .HasColumnName("line_no");

            b.Property<string>("NameSnapshot")
                .IsRequired()
                .HasMaxLength(120)
                .HasColumnType("character varying(120)")
                .HasColumnName("name_snapshot");

            b.Property<int>("PackSize")
                .HasColumnType("integer")
                .HasColumnName("pack_size");

            b.Property<int>("ProductId")
                .HasColumnType("integer")
                .HasColumnName("product_id");

            b.Property<int>("Qty")
                .HasColumnType("integer")
                .HasColumnName("qty");

            b.Property<long>("ReceiptId")
                .HasColumnType("bigint")
                .HasColumnName("receipt_id");

            b.Property<int>("Rejected")
                .HasColumnType("integer")
                .HasColumnName("rejected");

            // Derived and stored. The stock check below fixes its value from the other counts.
            b.Property<int>("StockQty")
                .HasColumnType("integer")
                .HasColumnName("stock_qty");

            b.Property<string>("SupplierItemCode")
                .HasMaxLength(40)
                .HasColumnType("character varying(40)")
                .HasColumnName("supplier_item_code");

            b.HasKey("Id")
                .HasName("pk_goods_receipt_lines");

            b.HasIndex("ExpiryDate")
                .HasDatabaseName("ix_goods_receipt_lines_expiry");

            b.HasIndex("ProductId")
                .HasDatabaseName("ix_goods_receipt_lines_product");

            // Line numbers are unique within a receipt, so two lines numbered 1 on the same
            // receipt fail. Another receipt may reuse 1.
            b.HasIndex("ReceiptId", "LineNo")
                .IsUnique()
                .HasDatabaseName("ux_goods_receipt_lines_line");

            b.ToTable("goods_receipt_lines", t =>
                {
                    // Cost, amount, bonus and rejected may each be zero but none may be negative.
                    t.HasCheckConstraint("ck_goods_receipt_lines_amounts", "cost >= 0 and amount >= 0 and bonus >= 0 and rejected >= 0");

                    // At least one pack is received, and each pack holds 1 to 10000 units.
                    t.HasCheckConstraint("ck_goods_receipt_lines_qty", "qty > 0 and pack_size between 1 and 10000");

                    // Example: qty 3, pack_size 10, bonus 2, rejected 1 gives stock_qty 3×10+2−1 =
                    // 31. Rejecting more units than arrive, such as 40 here, would give -8 and
                    // fail.
                    t.HasCheckConstraint("ck_goods_receipt_lines_stock", "stock_qty = qty * pack_size + bonus - rejected and stock_qty >= 0");
                });
        });

        // Supplier master records. Each supplier has a unique code, a name, contact details,
        // payment terms with optional credit days, and an edit_version concurrency token.
        modelBuilder.Entity("Pos.Core.Suppliers.Supplier", b =>
        {
            b.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

            b.Property<string>("Address")
                .HasMaxLength(200)
                .HasColumnType("character varying(200)")
                .HasColumnName("address");

            b.Property<string>("City")
                .HasMaxLength(60)
                .HasColumnType("character varying(60)")
                .HasColumnName("city");

            // Required and at most 12 characters; the unique index below blocks duplicates.
            b.Property<string>("Code")
                .IsRequired()
                .HasMaxLength(12)
                .HasColumnType("character varying(12)")
                .HasColumnName("code");

            b.Property<string>("ContactPerson")
                .HasMaxLength(80)
                .HasColumnType("character varying(80)")
                .HasColumnName("contact_person");

            b.Property<DateTime>("CreatedAtUtc")
                .ValueGeneratedOnAdd()
                .HasColumnType("timestamp with time zone")
                .HasDefaultValueSql("clock_timestamp()")
                .HasColumnName("created_at");

            b.Property<string>("CreatedBy")
                .IsRequired()
                .HasMaxLength(80)
                .HasColumnType("character varying(80)")
                .HasColumnName("created_by");

            b.Property<int?>("CreditDays")
                .HasColumnType("integer")
                .HasColumnName("credit_days");

            b.Property<string>("Email")
                .HasMaxLength(120)
                .HasColumnType("character varying(120)")
                .HasColumnName("email");

            b.Property<bool>("IsActive")
                .HasColumnType("boolean")
                .HasColumnName("is_active");

            b.Property<string>("Mobile")
                .HasMaxLength(20)
                .HasColumnType("character varying(20)")
                .HasColumnName("mobile");

            b.Property<string>("Name")
                .IsRequired()
                .HasMaxLength(120)
                .HasColumnType("character varying(120)")
                .HasColumnName("name");

            b.Property<string>("Notes")
                .HasMaxLength(500)
                .HasColumnType("character varying(500)")
                .HasColumnName("notes");

            b.Property<string>("Ntn")
                .HasMaxLength(20)
                .HasColumnType("character varying(20)")
                .HasColumnName("ntn");

            b.Property<string>("OtherPhone")
                .HasMaxLength(20)
                .HasColumnType("character varying(20)")
                .HasColumnName("other_phone");

            // Works like the product edit_version: it is compared on update and delete to detect a
            // concurrent edit, and starts at 0.
            b.Property<long>("RowVersion")
                .IsConcurrencyToken()
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasDefaultValue(0L)
                .HasColumnName("edit_version");

            b.Property<string>("Strn")
                .HasMaxLength(20)
                .HasColumnType("character varying(20)")
                .HasColumnName("strn");

            b.Property<string>("Terms")
                .IsRequired()
                .HasMaxLength(8)
                .HasColumnType("character varying(8)")
                .HasColumnName("terms");

            b.Property<DateTime?>("UpdatedAtUtc")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("updated_at");

            b.Property<string>("UpdatedBy")
                .HasMaxLength(80)
                .HasColumnType("character varying(80)")
                .HasColumnName("updated_by");

            b.HasKey("Id")
                .HasName("pk_suppliers");

            b.HasIndex("Code")
                .IsUnique()
                .HasDatabaseName("ux_suppliers_code");

            // Non-unique, so two suppliers may share a name while their codes stay distinct.
            b.HasIndex("Name")
                .HasDatabaseName("ix_suppliers_name");

            b.ToTable("suppliers", t =>
                {
                    // Terms 'credit' requires credit_days from 1 to 365, and 'cash' requires it to
                    // be null. Example: credit with 30 passes, credit with null fails, and cash
                    // with 15 fails.
                    t.HasCheckConstraint("ck_suppliers_credit_days", "(terms = 'credit') = (credit_days is not null) and (credit_days is null or credit_days between 1 and 365)");

                    t.HasCheckConstraint("ck_suppliers_name_not_blank", "length(trim(name)) > 0");

                    // Only 'cash' or 'credit' are allowed, which the credit-days rule above
                    // depends on.
                    t.HasCheckConstraint("ck_suppliers_terms_values", "terms in ('cash', 'credit')");
                });
        });

        // Supplier account ledger. Bills, payments, credits, openings and reversals are rows with
        // a signed amount, each linked to the record that caused it.
        modelBuilder.Entity("Pos.Core.Suppliers.SupplierLedgerEntry", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

            // Signed. The sign rule below makes bills and openings positive and payments and
            // credits negative, so summing a supplier's rows gives the running balance.
            b.Property<decimal>("Amount")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("amount");

            // The uuid's unique index blocks a second insert with the same key.
            b.Property<Guid>("ClientKey")
                .HasColumnType("uuid")
                .HasColumnName("client_key");

            b.Property<int>("CounterId")
                .HasColumnType("integer")
                .HasColumnName("counter_id");

            b.Property<DateTime>("CreatedAtUtc")
                .ValueGeneratedOnAdd()
                .HasColumnType("timestamp with time zone")
                .HasDefaultValueSql("clock_timestamp()")
                .HasColumnName("created_at");

            b.Property<string>("CreatedBy")
                .IsRequired()
                .HasMaxLength(80)
                .HasColumnType("character varying(80)")
                .HasColumnName("created_by");

            b.Property<DateOnly?>("DueDate")
                .HasColumnType("date")
                .HasColumnName("due_date");

            // A required date for the entry. It leads the supplier–date index below together with
            // supplier_id.
            b.Property<DateOnly>("EntryDate")
                .HasColumnType("date")
                .HasColumnName("entry_date");

            b.Property<long?>("GoodsReceiptId")
                .HasColumnType("bigint")
                .HasColumnName("goods_receipt_id");

            b.Property<string>("Kind")
                .IsRequired()
                .HasMaxLength(10)
                .HasColumnType("character varying(10)")
                .HasColumnName("kind");

            b.Property<string>("Method")
                .HasMaxLength(10)
                .HasColumnType("character varying(10)")
                .HasColumnName("method");

            b.Property<string>("Note")
                .HasMaxLength(200)
                .HasColumnType("character varying(200)")
                .HasColumnName("note");

            b.Property<string>("Reference")
                .HasMaxLength(60)
                .HasColumnType("character varying(60)")
                .HasColumnName("reference");

            b.Property<long?>("ReversesEntryId")
                .HasColumnType("bigint")
                .HasColumnName("reverses_entry_id");

            b.Property<int>("SupplierId")
                .HasColumnType("integer")
                .HasColumnName("supplier_id");

            b.Property<long?>("SupplierReturnId")
                .HasColumnType("bigint")
                .HasColumnName("supplier_return_id");

            b.HasKey("Id")
                .HasName("pk_supplier_ledger");

            b.HasIndex("ClientKey")
                .IsUnique()
                .HasDatabaseName("ux_supplier_ledger_client_key");

            b.HasIndex("CounterId")
                .HasDatabaseName("ix_supplier_ledger_counter_id");

            // A partial unique index that covers only 'bill' rows, so each goods receipt can be
            // billed once. Other kinds are not part of this index.
            b.HasIndex("GoodsReceiptId")
                .IsUnique()
                .HasDatabaseName("ux_supplier_ledger_bill")
                .HasFilter("kind = 'bill'");

            // Each entry can be reversed at most once. Entries that are not reversals have null
            // here and do not clash.
            b.HasIndex("ReversesEntryId")
                .IsUnique()
                .HasDatabaseName("ux_supplier_ledger_reverses");

            // Also partial: each supplier return can produce only one 'credit' row.
            b.HasIndex("SupplierReturnId")
                .IsUnique()
                .HasDatabaseName("ux_supplier_ledger_credit")
                .HasFilter("kind = 'credit'");

            // Supplier first, then date, for reading one supplier's statement in date order.
            b.HasIndex("SupplierId", "EntryDate")
                .HasDatabaseName("ix_supplier_ledger_supplier_date");

            b.ToTable("supplier_ledger", t =>
                {
                    t.HasCheckConstraint("ck_supplier_ledger_kind_values", "kind in ('opening', 'bill', 'payment', 'credit', 'reversal')");

                    // Four boolean pairings. A 'bill' needs goods_receipt_id, a 'credit' needs
                    // supplier_return_id, a 'reversal' needs reverses_entry_id and a 'payment'
                    // needs method, and no other kind may carry them. An 'opening' row must leave
                    // all four null.
                    t.HasCheckConstraint("ck_supplier_ledger_links", "(kind = 'bill') = (goods_receipt_id is not null) and (kind = 'credit') = (supplier_return_id is not null) and (kind = 'reversal') = (reverses_entry_id is not null) and (kind = 'payment') = (method is not null)");

                    // Method may be null. When it is set, it must be one of five exact lower-case
                    // strings.
                    t.HasCheckConstraint("ck_supplier_ledger_method_values", "method is null or method in ('cash', 'bank', 'jazzcash', 'easypaisa', 'cheque')");

                    // Example: a bill of 5000.00 passes, a payment of -2000.00 passes, a payment
                    // of 2000.00 fails, and a reversal of either sign passes but 0 fails.
                    t.HasCheckConstraint("ck_supplier_ledger_sign", "(kind in ('bill', 'opening') and amount > 0) or (kind in ('payment', 'credit') and amount < 0) or (kind = 'reversal' and amount <> 0)");
                });
        });

        // Links a supplier to a product, with that supplier's pack size, item code, last cost and
        // last receipt time.
        modelBuilder.Entity("Pos.Core.Suppliers.SupplierProduct", b =>
        {
            b.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

            b.Property<decimal>("LastCost")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("last_cost");

            b.Property<DateTime>("LastReceivedAtUtc")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("last_received_at");

            b.Property<int>("PackSize")
                .HasColumnType("integer")
                .HasColumnName("pack_size");

            b.Property<int>("ProductId")
                .HasColumnType("integer")
                .HasColumnName("product_id");

            b.Property<int>("SupplierId")
                .HasColumnType("integer")
                .HasColumnName("supplier_id");

            b.Property<string>("SupplierItemCode")
                .HasMaxLength(40)
                .HasColumnType("character varying(40)")
                .HasColumnName("supplier_item_code");

            b.HasKey("Id")
                .HasName("pk_supplier_products");

            b.HasIndex("ProductId")
                .HasDatabaseName("ix_supplier_products_product_id");

            // One row per supplier and product pair; a second row for the same pair fails.
            b.HasIndex("SupplierId", "ProductId")
                .IsUnique()
                .HasDatabaseName("ux_supplier_products_pair");

            b.ToTable("supplier_products", t =>
                {
                    // Pack size from 1 to 10000, and a last cost of zero or more, checked
                    // together.
                    t.HasCheckConstraint("ck_supplier_products_values", "pack_size between 1 and 10000 and last_cost >= 0");
                });
        });

        // Returns of goods to a supplier. Each return moves from draft through held, handed over
        // and closed, or is cancelled, and records a separate decision, the agreed amount and the
        // outcome.
        modelBuilder.Entity("Pos.Core.Suppliers.SupplierReturn", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

            // Null unless the decision is 'credit' or 'refund', as the agreed check below
            // enforces.
            b.Property<decimal?>("AgreedAmount")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("agreed_amount");

            b.Property<string>("CancelReason")
                .HasMaxLength(200)
                .HasColumnType("character varying(200)")
                .HasColumnName("cancel_reason");

            b.Property<DateTime?>("CancelledAtUtc")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("cancelled_at");

            b.Property<string>("CancelledBy")
                .HasMaxLength(80)
                .HasColumnType("character varying(80)")
                .HasColumnName("cancelled_by");

            // Required and never negative. It is stored separately from the agreed amount.
            b.Property<decimal>("ClaimTotal")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("claim_total");

            b.Property<Guid>("ClientKey")
                .HasColumnType("uuid")
                .HasColumnName("client_key");

            b.Property<string>("CollectedBy")
                .HasMaxLength(80)
                .HasColumnType("character varying(80)")
                .HasColumnName("collected_by");

            b.Property<int>("CounterId")
                .HasColumnType("integer")
                .HasColumnName("counter_id");

            b.Property<DateTime>("CreatedAtUtc")
                .ValueGeneratedOnAdd()
                .HasColumnType("timestamp with time zone")
                .HasDefaultValueSql("clock_timestamp()")
                .HasColumnName("created_at");

            b.Property<string>("CreatedBy")
                .IsRequired()
                .HasMaxLength(80)
                .HasColumnType("character varying(80)")
                .HasColumnName("created_by");

            b.Property<DateTime?>("DecidedAtUtc")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("decided_at");

            b.Property<string>("DecidedBy")
                .HasMaxLength(80)
                .HasColumnType("character varying(80)")
                .HasColumnName("decided_by");

            // Required, so even an undecided return carries a decision value, which can be
            // 'pending'.
            b.Property<string>("Decision")
                .IsRequired()
                .HasMaxLength(12)
                .HasColumnType("character varying(12)")
                .HasColumnName("decision");

            b.Property<string>("DecisionNote")
                .HasMaxLength(200)
                .HasColumnType("character varying(200)")
                .HasColumnName("decision_note");

            b.Property<DateTime?>("HandedOverAtUtc")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("handed_over_at");

            b.Property<string>("HandedOverBy")
                .HasMaxLength(80)
                .HasColumnType("character varying(80)")
                .HasColumnName("handed_over_by");

            b.Property<string>("Notes")
                .HasMaxLength(500)
                .HasColumnType("character varying(500)")
                .HasColumnName("notes");

            // Set only when the decision is 'rejected'.
            b.Property<string>("Outcome")
                .HasMaxLength(12)
                .HasColumnType("character varying(12)")
                .HasColumnName("outcome");

            b.Property<string>("ReturnNo")
                .HasMaxLength(20)
                .HasColumnType("character varying(20)")
                .HasColumnName("return_no");

            b.Property<DateTime?>("SetAsideAtUtc")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("set_aside_at");

            b.Property<string>("SetAsideBy")
                .HasMaxLength(80)
                .HasColumnType("character varying(80)")
                .HasColumnName("set_aside_by");

            b.Property<string>("Status")
                .IsRequired()
                .HasMaxLength(12)
                .HasColumnType("character varying(12)")
                .HasColumnName("status");

            b.Property<int>("SupplierId")
                .HasColumnType("integer")
                .HasColumnName("supplier_id");

            b.Property<string>("SupplierRef")
                .HasMaxLength(60)
                .HasColumnType("character varying(60)")
                .HasColumnName("supplier_ref");

            b.HasKey("Id")
                .HasName("pk_supplier_returns");

            // The uuid's unique index blocks a second insert with the same key.
            b.HasIndex("ClientKey")
                .IsUnique()
                .HasDatabaseName("ux_supplier_returns_client_key");

            b.HasIndex("CounterId")
                .HasDatabaseName("ix_supplier_returns_counter_id");

            // Drafts have no number, so only numbered returns compete under this index.
            b.HasIndex("ReturnNo")
                .IsUnique()
                .HasDatabaseName("ux_supplier_returns_return_no");

            b.HasIndex("SupplierId")
                .HasDatabaseName("ix_supplier_returns_supplier");

            b.ToTable("supplier_returns", t =>
                {
                    // The agreed amount must be present exactly for 'credit' and 'refund'. A
                    // 'pending' or 'replacement' row must leave it null.
                    t.HasCheckConstraint("ck_supplier_returns_agreed", "(agreed_amount is not null) = (decision in ('credit', 'refund'))");

                    // When an agreed amount is present it must be above zero, and the claim total
                    // may be zero.
                    t.HasCheckConstraint("ck_supplier_returns_amounts", "claim_total >= 0 and (agreed_amount is null or agreed_amount > 0)");

                    // Cancelled rows have cancelled_at set, and no other status may have it.
                    // cancelled_by and cancel_reason are not checked here.
                    t.HasCheckConstraint("ck_supplier_returns_cancelled", "(status = 'cancelled') = (cancelled_at is not null)");

                    // Five allowed decision values, checked separately from status.
                    t.HasCheckConstraint("ck_supplier_returns_decision_values", "decision in ('pending', 'credit', 'refund', 'replacement', 'rejected')");

                    // As with goods receipts, a draft has no return number and every later status
                    // must have one.
                    t.HasCheckConstraint("ck_supplier_returns_number", "(status = 'draft') = (return_no is null)");

                    // A rejected decision requires an outcome, and any other decision forbids one.
                    // The outcome must be 'backonsale' or 'writtenoff'.
                    t.HasCheckConstraint("ck_supplier_returns_outcome", "(outcome is not null) = (decision = 'rejected') and (outcome is null or outcome in ('backonsale', 'writtenoff'))");

                    // Five allowed status values; this check does not enforce any order of moves
                    // between them.
                    t.HasCheckConstraint("ck_supplier_returns_status_values", "status in ('draft', 'held', 'handedover', 'closed', 'cancelled')");
                });
        });

        // Lines of a supplier return. Each line holds the product, quantity, unit value, amount,
        // reason, batch and expiry, with an optional link to the goods receipt line it came from.
        modelBuilder.Entity("Pos.Core.Suppliers.SupplierReturnLine", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

            b.Property<decimal>("Amount")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("amount");

            b.Property<string>("BatchNo")
                .HasMaxLength(40)
                .HasColumnType("character varying(40)")
                .HasColumnName("batch_no");

            b.Property<DateOnly?>("ExpiryDate")
                .HasColumnType("date")
                .HasColumnName("expiry_date");

            b.Property<int>("LineNo")
                .HasColumnType("integer")
                .HasColumnName("line_no");

            b.Property<string>("NameSnapshot")
                .IsRequired()
                .HasMaxLength(120)
                .HasColumnType("character varying(120)")
                .HasColumnName("name_snapshot");

            b.Property<int>("ProductId")
                .HasColumnType("integer")
                .HasColumnName("product_id");

            b.Property<int>("Qty")
                .HasColumnType("integer")
                .HasColumnName("qty");

            b.Property<string>("Reason")
                .IsRequired()
                .HasMaxLength(12)
                .HasColumnType("character varying(12)")
                .HasColumnName("reason");

            // Optional, so a line can be returned without pointing at a goods receipt line.
            b.Property<long?>("ReceiptLineId")
                .HasColumnType("bigint")
                .HasColumnName("receipt_line_id");

            b.Property<long>("ReturnId")
                .HasColumnType("bigint")
                .HasColumnName("return_id");

            b.Property<decimal>("UnitValue")
                .HasColumnType("numeric(12,2)")
                .HasColumnName("unit_value");

            b.HasKey("Id")
                .HasName("pk_supplier_return_lines");

            b.HasIndex("ProductId")
                .HasDatabaseName("ix_supplier_return_lines_product_id");

            b.HasIndex("ReceiptLineId")
                .HasDatabaseName("ix_supplier_return_lines_receipt_line");

            // Line numbers are unique within one supplier return.
            b.HasIndex("ReturnId", "LineNo")
                .IsUnique()
                .HasDatabaseName("ux_supplier_return_lines_line");

            b.ToTable("supplier_return_lines", t =>
                {
                    // Seven exact reason values.
                    t.HasCheckConstraint("ck_supplier_return_lines_reason_values", "reason in ('expired', 'nearexpiry', 'damaged', 'defective', 'wrongitem', 'recall', 'other')");

                    // Quantity must be positive; unit value and amount may be zero.
                    t.HasCheckConstraint("ck_supplier_return_lines_values", "qty > 0 and unit_value >= 0 and amount >= 0");
                });
        });

        // Outbox of changed records. Each row holds the entity name, a key, an optional jsonb
        // payload, a deleted flag and the change time.
        modelBuilder.Entity("Pos.Infrastructure.Persistence.SyncOutboxRow", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

            // Filled by clock_timestamp() when left unset, so rows written in one transaction
            // still get distinct times.
            b.Property<DateTime>("ChangedAtUtc")
                .ValueGeneratedOnAdd()
                .HasColumnType("timestamp with time zone")
                .HasDefaultValueSql("clock_timestamp()")
                .HasColumnName("changed_at");

            // jsonb payload that may be null, for example on rows with deleted set.
            b.Property<string>("Data")
                .HasColumnType("jsonb")
                .HasColumnName("data");

            b.Property<bool>("Deleted")
                .HasColumnType("boolean")
                .HasColumnName("deleted");

            b.Property<string>("Entity")
                .IsRequired()
                .HasMaxLength(40)
                .HasColumnType("character varying(40)")
                .HasColumnName("entity");

            b.Property<string>("Key")
                .IsRequired()
                .HasMaxLength(80)
                .HasColumnType("character varying(80)")
                .HasColumnName("key");

            b.HasKey("Id")
                .HasName("pk_sync_outbox");

            // Not unique, so one entity and key can appear in many rows.
            b.HasIndex("Entity", "Key")
                .HasDatabaseName("ix_sync_outbox_entity_key");

            // Maps to sync_outbox with no check constraints and a null schema, so the table goes
            // into the default schema.
            b.ToTable("sync_outbox", (string)null);
        });

        // Foreign keys follow. Restrict blocks deleting a parent that still has rows pointing at
        // it, and Cascade deletes those rows along with the parent.
        modelBuilder.Entity("Pos.Core.Audit.AuditEvent", b =>
        {
            // No navigation property on AuditEvent. A counter with audit rows cannot be deleted.
            b.HasOne("Pos.Core.Settings.Counter", null)
                .WithMany()
                .HasForeignKey("CounterId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_audit_events_counter");
        });

        modelBuilder.Entity("Pos.Core.Catalog.Product", b =>
        {
            // A category cannot be deleted while products use it. Product exposes a Category
            // navigation.
            b.HasOne("Pos.Core.Catalog.Category", "Category")
                .WithMany()
                .HasForeignKey("CategoryId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_products_category");

            b.Navigation("Category");
        });

        modelBuilder.Entity("Pos.Core.Catalog.ProductPack", b =>
        {
            // Deleting a product deletes its packs. The delete still fails if stock movements,
            // sale lines or other restricted rows point at the product.
            b.HasOne("Pos.Core.Catalog.Product", null)
                .WithMany("Packs")
                .HasForeignKey("ProductId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired()
                .HasConstraintName("fk_product_packs_product_id");
        });

        modelBuilder.Entity("Pos.Core.Inventory.StockMovement", b =>
        {
            // Counter and product are required; the three source links are optional, matching the
            // nullable id columns.
            b.HasOne("Pos.Core.Settings.Counter", "Counter")
                .WithMany()
                .HasForeignKey("CounterId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_stock_movements_counter");

            b.HasOne("Pos.Core.Suppliers.GoodsReceipt", null)
                .WithMany()
                .HasForeignKey("GoodsReceiptId")
                .OnDelete(DeleteBehavior.Restrict)
                .HasConstraintName("fk_stock_movements_goods_receipt");

            b.HasOne("Pos.Core.Catalog.Product", "Product")
                .WithMany()
                .HasForeignKey("ProductId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_stock_movements_product");

            // A sale with stock movements cannot be deleted while those movements exist.
            b.HasOne("Pos.Core.Sales.Sale", null)
                .WithMany()
                .HasForeignKey("SaleId")
                .OnDelete(DeleteBehavior.Restrict)
                .HasConstraintName("fk_stock_movements_sale");

            b.HasOne("Pos.Core.Suppliers.SupplierReturn", null)
                .WithMany()
                .HasForeignKey("SupplierReturnId")
                .OnDelete(DeleteBehavior.Restrict)
                .HasConstraintName("fk_stock_movements_supplier_return");

            // Registers the Counter and Product navigations declared above on StockMovement.
            b.Navigation("Counter");

            b.Navigation("Product");
        });

        modelBuilder.Entity("Pos.Core.Labels.LabelJob", b =>
        {
            b.HasOne("Pos.Core.Settings.Counter", "Counter")
                .WithMany()
                .HasForeignKey("CounterId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_label_jobs_counter");

            // A product with label jobs cannot be deleted.
            b.HasOne("Pos.Core.Catalog.Product", "Product")
                .WithMany()
                .HasForeignKey("ProductId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_label_jobs_product");

            b.Navigation("Counter");

            b.Navigation("Product");
        });

        modelBuilder.Entity("Pos.Core.Sales.ReturnLine", b =>
        {
            b.HasOne("Pos.Core.Catalog.Product", null)
                .WithMany()
                .HasForeignKey("ProductId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_return_lines_product");

            // Deleting a return deletes its lines; Lines is the collection on SaleReturn.
            b.HasOne("Pos.Core.Sales.SaleReturn", null)
                .WithMany("Lines")
                .HasForeignKey("ReturnId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired()
                .HasConstraintName("fk_return_lines_return");

            // A sale line that has been returned cannot be deleted. Because sale lines cascade
            // from sales, deleting such a sale fails too.
            b.HasOne("Pos.Core.Sales.SaleLine", null)
                .WithMany()
                .HasForeignKey("SaleLineId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_return_lines_sale_line");
        });

        modelBuilder.Entity("Pos.Core.Sales.Sale", b =>
        {
            b.HasOne("Pos.Core.Settings.Counter", "Counter")
                .WithMany()
                .HasForeignKey("CounterId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_sales_counter");

            b.Navigation("Counter");
        });

        modelBuilder.Entity("Pos.Core.Sales.SaleLine", b =>
        {
            b.HasOne("Pos.Core.Catalog.Product", null)
                .WithMany()
                .HasForeignKey("ProductId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_sale_lines_product");

            // Deleting a sale deletes its lines, unless the return-line or stock-movement
            // restrictions block it.
            b.HasOne("Pos.Core.Sales.Sale", null)
                .WithMany("Lines")
                .HasForeignKey("SaleId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired()
                .HasConstraintName("fk_sale_lines_sale");
        });

        modelBuilder.Entity("Pos.Core.Sales.SaleReturn", b =>
        {
            b.HasOne("Pos.Core.Settings.Counter", null)
                .WithMany()
                .HasForeignKey("CounterId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_returns_counter");

            // Both links to sales are Restrict. A sale used as an original or exchange sale by any
            // return cannot be deleted.
            b.HasOne("Pos.Core.Sales.Sale", null)
                .WithMany()
                .HasForeignKey("ExchangeSaleId")
                .OnDelete(DeleteBehavior.Restrict)
                .HasConstraintName("fk_returns_exchange_sale");

            b.HasOne("Pos.Core.Sales.Sale", null)
                .WithMany()
                .HasForeignKey("SaleId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_returns_sale");
        });

        modelBuilder.Entity("Pos.Core.Suppliers.GoodsReceipt", b =>
        {
            b.HasOne("Pos.Core.Settings.Counter", null)
                .WithMany()
                .HasForeignKey("CounterId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_goods_receipts_counter");

            // A supplier return referenced by a receipt cannot be deleted.
            b.HasOne("Pos.Core.Suppliers.SupplierReturn", null)
                .WithMany()
                .HasForeignKey("ReplacesReturnId")
                .OnDelete(DeleteBehavior.Restrict)
                .HasConstraintName("fk_goods_receipts_replaces_return");

            b.HasOne("Pos.Core.Suppliers.Supplier", null)
                .WithMany()
                .HasForeignKey("SupplierId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_goods_receipts_supplier");
        });

        modelBuilder.Entity("Pos.Core.Suppliers.GoodsReceiptLine", b =>
        {
            b.HasOne("Pos.Core.Catalog.Product", null)
                .WithMany()
                .HasForeignKey("ProductId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_goods_receipt_lines_product");

            // Deleting a goods receipt deletes its lines. Stock movements or ledger rows that
            // point at the receipt block the delete.
            b.HasOne("Pos.Core.Suppliers.GoodsReceipt", null)
                .WithMany("Lines")
                .HasForeignKey("ReceiptId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired()
                .HasConstraintName("fk_goods_receipt_lines_receipt");
        });

        modelBuilder.Entity("Pos.Core.Suppliers.SupplierLedgerEntry", b =>
        {
            b.HasOne("Pos.Core.Settings.Counter", null)
                .WithMany()
                .HasForeignKey("CounterId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_supplier_ledger_counter");

            b.HasOne("Pos.Core.Suppliers.GoodsReceipt", null)
                .WithMany()
                .HasForeignKey("GoodsReceiptId")
                .OnDelete(DeleteBehavior.Restrict)
                .HasConstraintName("fk_supplier_ledger_goods_receipt");

            // Self-reference: an entry that has been reversed cannot be deleted while its reversal
            // row exists.
            b.HasOne("Pos.Core.Suppliers.SupplierLedgerEntry", null)
                .WithMany()
                .HasForeignKey("ReversesEntryId")
                .OnDelete(DeleteBehavior.Restrict)
                .HasConstraintName("fk_supplier_ledger_reverses");

            b.HasOne("Pos.Core.Suppliers.Supplier", null)
                .WithMany()
                .HasForeignKey("SupplierId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_supplier_ledger_supplier");

            // The link to the return is optional, as in stock movements.
            b.HasOne("Pos.Core.Suppliers.SupplierReturn", null)
                .WithMany()
                .HasForeignKey("SupplierReturnId")
                .OnDelete(DeleteBehavior.Restrict)
                .HasConstraintName("fk_supplier_ledger_supplier_return");
        });

        modelBuilder.Entity("Pos.Core.Suppliers.SupplierProduct", b =>
        {
            // Both sides are Restrict, so neither a product nor a supplier can be deleted while a
            // pairing row exists.
            b.HasOne("Pos.Core.Catalog.Product", null)
                .WithMany()
                .HasForeignKey("ProductId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_supplier_products_product");

            b.HasOne("Pos.Core.Suppliers.Supplier", null)
                .WithMany()
                .HasForeignKey("SupplierId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_supplier_products_supplier");
        });

        modelBuilder.Entity("Pos.Core.Suppliers.SupplierReturn", b =>
        {
            b.HasOne("Pos.Core.Settings.Counter", null)
                .WithMany()
                .HasForeignKey("CounterId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_supplier_returns_counter");

            b.HasOne("Pos.Core.Suppliers.Supplier", null)
                .WithMany()
                .HasForeignKey("SupplierId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_supplier_returns_supplier");
        });

        modelBuilder.Entity("Pos.Core.Suppliers.SupplierReturnLine", b =>
        {
            b.HasOne("Pos.Core.Catalog.Product", null)
                .WithMany()
                .HasForeignKey("ProductId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("fk_supplier_return_lines_product");

            // A receipt line referenced by a return line cannot be deleted, and because receipt
            // lines cascade from receipts, neither can that receipt.
            b.HasOne("Pos.Core.Suppliers.GoodsReceiptLine", null)
                .WithMany()
                .HasForeignKey("ReceiptLineId")
                .OnDelete(DeleteBehavior.Restrict)
                .HasConstraintName("fk_supplier_return_lines_receipt_line");

            // Deleting a supplier return deletes its lines, subject to the restrictions on the
            // return itself.
            b.HasOne("Pos.Core.Suppliers.SupplierReturn", null)
                .WithMany("Lines")
                .HasForeignKey("ReturnId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired()
                .HasConstraintName("fk_supplier_return_lines_return");
        });

        // Registers the collection navigations on the principals: Packs on Product and Lines on
        // the four parent types.
        modelBuilder.Entity("Pos.Core.Catalog.Product", b =>
        {
            b.Navigation("Packs");
        });

        modelBuilder.Entity("Pos.Core.Sales.Sale", b =>
        {
            b.Navigation("Lines");
        });

        modelBuilder.Entity("Pos.Core.Sales.SaleReturn", b =>
        {
            b.Navigation("Lines");
        });

        modelBuilder.Entity("Pos.Core.Suppliers.GoodsReceipt", b =>
        {
            b.Navigation("Lines");
        });

        modelBuilder.Entity("Pos.Core.Suppliers.SupplierReturn", b =>
        {
            b.Navigation("Lines");
        });
#pragma warning restore 612, 618
    }
}
