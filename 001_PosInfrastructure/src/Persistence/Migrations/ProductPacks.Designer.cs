/*
 * Describes the whole data model as it stands once the ProductPacks migration has run: every
 * entity with its columns, keys, indexes, check constraints, defaults and relationships, under
 * explicit PostgreSQL names. The Migration attribute ties this model to the ProductPacks
 * migration. Entities are declared first with their own columns and tables. A second pass adds the
 * foreign keys, and a last pass adds the collection navigations. No SQL runs from here; only
 * migrations change a database, so an edit to this model must go together with a migration that
 * matches it.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using Pos.Infrastructure.Persistence;

#nullable disable

namespace Pos.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261115095434_ProductPacks")]
    partial class ProductPacks
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // 63 is PostgreSQL's limit on identifier length. EF Core shortens any name it builds
            // that is longer than this. Every key, index and constraint name below is set
            // explicitly and stays under that limit.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.15")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Makes identity-by-default the key strategy for the whole model. The database numbers
            // new rows, yet an insert may still supply its own id, which an always-identity column
            // would refuse. The two single-row tables below opt out by leaving their ids
            // unconfigured.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // An audit record names an entity type, the entity's id, an action and a summary. Each
            // record is stamped with the counter and the user name, and the database assigns its
            // time.
            modelBuilder.Entity("Pos.Core.Audit.AuditEvent", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("id");

                    // Applies the identity strategy to this key column. EF Core then leaves the id
                    // out of inserts and reads back the number the database assigned.
                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)")
                        .HasColumnName("action");

                    b.Property<int>("CounterId")
                        .HasColumnType("integer")
                        .HasColumnName("counter_id");

                    // EF Core leaves this column out of an insert when the property still holds
                    // its default value, so the database fills it. clock_timestamp() gives the
                    // real time of each statement, unlike now(), which stays fixed for the whole
                    // transaction. Rows written later in one long transaction therefore carry
                    // later times.
                    b.Property<DateTime>("CreatedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at")
                        .HasDefaultValueSql("clock_timestamp()");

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

                    b.HasKey("Id")
                        .HasName("pk_audit_events");

                    // This index is non-unique. Its only job is to speed up lookups and the
                    // foreign-key checks that run when a counter is deleted.
                    b.HasIndex("CounterId")
                        .HasDatabaseName("ix_audit_events_counter_id");

                    // The columns are ordered entity, entity id, then time. This serves a query
                    // for one record's history in time order, for example entity 'product' with id
                    // '42' sorted by created_at. A query on entity_id alone cannot use this index
                    // as its leading column.
                    b.HasIndex("Entity", "EntityId", "CreatedAtUtc")
                        .HasDatabaseName("ix_audit_events_entity");

                    // Rejects an entity, entity_id or action that is empty or only spaces. For
                    // example, action '   ' trims to '', its length is 0, and the insert fails.
                    // Summary and user_name are required but carry no such check.
                    b.ToTable("audit_events", t => t.HasCheckConstraint("ck_audit_events_not_blank", "length(trim(entity)) > 0 and length(trim(entity_id)) > 0 and length(trim(action)) > 0"));
                });

            // Categories hold a name, a display order, an optional tile text and an optional
            // return window that overrides nothing here by itself.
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

                    // Nullable. The check below lets through null or any whole number from -1
                    // upward, so -1 is accepted and -2 is rejected.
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

                    // Category names are unique exactly as stored. Varchar comparison is
                    // case-sensitive under a deterministic collation, so 'Drinks' and 'drinks' can
                    // both exist.
                    b.HasIndex("Name")
                        .IsUnique()
                        .HasDatabaseName("ux_categories_name");

                    b.ToTable("categories", t => t.HasCheckConstraint("ck_categories_return_days", "return_days is null or return_days >= -1"));
                });

            // A product carries its price, stock, optional barcode and settings. RowVersion guards
            // it against two writers overwriting each other.
            modelBuilder.Entity("Pos.Core.Catalog.Product", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    // Nullable and unique through ux_products_barcode, so many products may lack a
                    // barcode. Barcode and barcode_kind must be set or cleared together.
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

                    // Cost is optional. It uses the same numeric(12,2) as price: up to ten digits
                    // before the point and two after. Extra decimals are rounded when stored, so
                    // 3.456 becomes 3.46.
                    b.Property<decimal?>("Cost")
                        .HasColumnType("numeric(12,2)")
                        .HasColumnName("cost");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean")
                        .HasColumnName("is_active");

                    // Three decimal places, like stock_qty, so fractional stock such as 1.250 for
                    // a 'kg' or 'litre' unit fits. Null and any value of 0 or more pass the check.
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

                    // The property is named RowVersion but maps to edit_version. As a concurrency
                    // token, EF Core adds it to the WHERE clause of updates and deletes. If
                    // another writer has changed the value, no row matches and SaveChanges throws
                    // DbUpdateConcurrencyException. This only catches conflicts if every update
                    // changes the value.
                    b.Property<long>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("edit_version")
                        .HasDefaultValue(0L);

                    // Not nullable and not checked for sign, so stock may go below zero here.
                    // Other tables record its changes; see stock_movements below.
                    b.Property<decimal>("StockQty")
                        .HasColumnType("numeric(12,3)")
                        .HasColumnName("stock_qty");

                    // EF Core sends no value while the property is false, and the database
                    // default, also false, fills the column. A true value is always written
                    // explicitly.
                    b.Property<bool>("TrackExpiry")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("boolean")
                        .HasColumnName("track_expiry")
                        .HasDefaultValue(false);

                    // Required. The check below limits it to piece, pack, dozen, kg or litre,
                    // compared case-sensitively, so 'Kg' fails.
                    b.Property<string>("Unit")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("character varying(10)")
                        .HasColumnName("unit");

                    b.HasKey("Id")
                        .HasName("pk_products");

                    // A unique index over a nullable column. PostgreSQL lets any number of rows
                    // hold null but no two rows share the same barcode text. Packs have their own
                    // separate barcode index.
                    b.HasIndex("Barcode")
                        .IsUnique()
                        .HasDatabaseName("ux_products_barcode");

                    // A plain index for filtering by category and for the restrict check when a
                    // category is deleted.
                    b.HasIndex("CategoryId")
                        .HasDatabaseName("ix_products_category_id");

                    b.HasIndex("Name")
                        .HasDatabaseName("ix_products_name");

                    b.ToTable("products", t =>
                        {
                            // Compares two booleans, so both columns must be null or both set. For
                            // example, barcode '123' with barcode_kind null gives false = true,
                            // which fails.
                            t.HasCheckConstraint("ck_products_barcode_kind", "(barcode is null) = (barcode_kind is null)");

                            // A CHECK fails only when its expression is false, not when it is
                            // null. A null barcode_kind passes this test, and the previous check
                            // alone ties it to the barcode.
                            t.HasCheckConstraint("ck_products_barcode_kind_values", "barcode_kind in ('maker', 'store')");

                            // Null passes. A barcode of spaces only trims to length 0 and fails,
                            // so an empty code cannot take the unique slot.
                            t.HasCheckConstraint("ck_products_barcode_not_blank", "barcode is null or length(trim(barcode)) > 0");

                            t.HasCheckConstraint("ck_products_cost_non_negative", "cost is null or cost >= 0");

                            t.HasCheckConstraint("ck_products_low_stock_level", "low_stock_level is null or low_stock_level >= 0");

                            // Strictly above zero. A price of 0.00 fails, and so does 0.004,
                            // because it rounds to 0.00 before the check runs.
                            t.HasCheckConstraint("ck_products_price_positive", "price > 0");

                            t.HasCheckConstraint("ck_products_unit_values", "unit in ('piece', 'pack', 'dozen', 'kg', 'litre')");
                        });
                });

            // A product's pack: its name, how many tablets it holds, its own price, a price_typed
            // flag and an optional barcode. Every pack belongs to exactly one product.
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

                    // Stored in up to 10 characters, but the check allows only 'Box', 'Strip' or
                    // 'Tablet' in that exact case. 'box' is rejected.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("character varying(10)")
                        .HasColumnName("name");

                    // numeric(12,2) like product price. It must be strictly positive, so a pack
                    // can never be sold at zero through this column.
                    b.Property<decimal>("Price")
                        .HasColumnType("numeric(12,2)")
                        .HasColumnName("price");

                    // Required boolean with no database default. EF Core always writes whatever
                    // the entity holds, false when the property is not set.
                    b.Property<bool>("PriceTyped")
                        .HasColumnType("boolean")
                        .HasColumnName("price_typed");

                    b.Property<int>("ProductId")
                        .HasColumnType("integer")
                        .HasColumnName("product_id");

                    // Required whole count, kept between 1 and 10000 inclusive by the check below.
                    // A pack of 0 tablets fails, and so does one of 10001.
                    b.Property<int>("Tablets")
                        .HasColumnType("integer")
                        .HasColumnName("tablets");

                    b.HasKey("Id")
                        .HasName("pk_product_packs");

                    // Each barcode belongs to at most one pack, while any number of packs may have
                    // none.
                    b.HasIndex("Barcode")
                        .IsUnique()
                        .HasDatabaseName("ux_product_packs_barcode");

                    // Unique pair. A second 'Strip' for the same product fails, but 'Strip' for
                    // another product is fine.
                    b.HasIndex("ProductId", "Name")
                        .IsUnique()
                        .HasDatabaseName("ux_product_packs_product_name");

                    b.ToTable("product_packs", t =>
                        {
                            t.HasCheckConstraint("ck_product_packs_barcode_not_blank", "barcode is null or length(trim(barcode)) > 0");

                            t.HasCheckConstraint("ck_product_packs_name", "name in ('Box', 'Strip', 'Tablet')");

                            t.HasCheckConstraint("ck_product_packs_price", "price > 0");

                            t.HasCheckConstraint("ck_product_packs_tablets", "tablets between 1 and 10000");
                        });
                });

            // A one-row counter table: the id has no identity strategy, and the check pins it to
            // 1. Any attempt to add a second row fails.
            modelBuilder.Entity("Pos.Core.Catalog.StoreBarcodeSequence", b =>
                {
                    b.Property<int>("Id")
                        .HasColumnType("integer")
                        .HasColumnName("id");

                    // Bigint, but the range check keeps it between 1 and 99999999, the largest
                    // eight-digit number. An update that would move it past that bound fails.
                    b.Property<long>("NextValue")
                        .HasColumnType("bigint")
                        .HasColumnName("next_value");

                    b.HasKey("Id")
                        .HasName("pk_store_barcode_sequence");

                    b.ToTable("store_barcode_sequence", t =>
                        {
                            t.HasCheckConstraint("ck_store_barcode_sequence_range", "next_value between 1 and 99999999");

                            t.HasCheckConstraint("ck_store_barcode_sequence_single_row", "id = 1");
                        });

                    // Seeds the single row with next_value 1. EF Core writes seed rows into
                    // migrations, so removing or changing this entry makes a later migration
                    // delete or update the row.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            NextValue = 1L
                        });
                });

            // Each stock change is one row. It records the quantity before and after, the signed
            // change, a kind and a link to the document that caused it. The checks make every row
            // add up, and each kind must point at the right source.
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

                    // Stamped by the database at insert time. The index ix_stock_movements_time
                    // and the product/time index sort by it.
                    b.Property<DateTime>("CreatedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at")
                        .HasDefaultValueSql("clock_timestamp()");

                    // Signed quantity with three decimals. The checks forbid zero and tie it to
                    // qty_before and qty_after.
                    b.Property<decimal>("Delta")
                        .HasColumnType("numeric(12,3)")
                        .HasColumnName("delta");

                    // The three nullable document links, goods_receipt_id, sale_id and
                    // supplier_return_id, are each required for exactly the kinds named in the
                    // checks below, and must be null for all others.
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

                    // Product first, then time, so one product's movement history is read in time
                    // order from the index.
                    b.HasIndex("ProductId", "CreatedAtUtc")
                        .HasDatabaseName("ix_stock_movements_product_time");

                    b.ToTable("stock_movements", t =>
                        {
                            // For example, qty_before 10.000 with delta -2.500 requires qty_after
                            // 7.500; any other qty_after is rejected.
                            t.HasCheckConstraint("ck_stock_movements_balance", "qty_after = qty_before + delta");

                            t.HasCheckConstraint("ck_stock_movements_delta_not_zero", "delta <> 0");

                            // Kinds are compared case-sensitively. The kinds in and out carry no
                            // document link, because the link checks leave all three link columns
                            // null for them.
                            t.HasCheckConstraint("ck_stock_movements_kind_values", "kind in ('in', 'out', 'sale', 'return', 'purchase', 'tosupplier')");

                            // Purchase rows must carry a goods receipt, and every other kind must
                            // leave it null. For example, kind 'sale' with a goods_receipt_id
                            // fails.
                            t.HasCheckConstraint("ck_stock_movements_receipt_link", "(kind = 'purchase') = (goods_receipt_id is not null)");

                            // Only returns are forced upward. A return row must add stock, so
                            // delta -1 with kind 'return' fails, while other kinds may take either
                            // sign.
                            t.HasCheckConstraint("ck_stock_movements_return_positive", "kind <> 'return' or delta > 0");

                            // Both sale and return rows point at a sale. A 'sale' row without
                            // sale_id fails, and so does an 'in' row that has one.
                            t.HasCheckConstraint("ck_stock_movements_sale_link", "(kind in ('sale', 'return')) = (sale_id is not null)");

                            t.HasCheckConstraint("ck_stock_movements_supplier_return_link", "(kind = 'tosupplier') = (supplier_return_id is not null)");
                        });
                });

            // A label print job. It records how many labels were asked for, how many were
            // confirmed printed, the printer and size used, and a status.
            modelBuilder.Entity("Pos.Core.Labels.LabelJob", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // Required copy of the barcode text at the time the job was made, up to 32
                    // characters like product barcodes.
                    b.Property<string>("Barcode")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("barcode");

                    // Confirmed labels can never exceed the request. With requested 50,
                    // confirmed_printed may be 0 to 50, and 51 fails.
                    b.Property<int>("ConfirmedPrinted")
                        .HasColumnType("integer")
                        .HasColumnName("confirmed_printed");

                    b.Property<int>("CounterId")
                        .HasColumnType("integer")
                        .HasColumnName("counter_id");

                    b.Property<DateTime>("CreatedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at")
                        .HasDefaultValueSql("clock_timestamp()");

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
                            t.HasCheckConstraint("ck_label_jobs_confirmed", "confirmed_printed between 0 and requested");

                            // Every job must request between 1 and 10000 labels inclusive.
                            t.HasCheckConstraint("ck_label_jobs_requested", "requested between 1 and 10000");

                            // Five allowed statuses, case-sensitive. Nothing here forces a status
                            // to match the confirmed count.
                            t.HasCheckConstraint("ck_label_jobs_status_values", "status in ('queued', 'printing', 'paused', 'done', 'cancelled')");
                        });
                });

            // A returned item from a sale. Each line points at the return it belongs to, the
            // original sale line and the product, and records the quantity, the per-unit refund
            // and whether stock was put back.
            modelBuilder.Entity("Pos.Core.Sales.ReturnLine", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<decimal>("Amount")
                        .HasColumnType("numeric(12,2)")
                        .HasColumnName("amount");

                    // A required copy of the product name, up to 120 characters like
                    // products.name, so the line keeps its name if the product is later renamed.
                    b.Property<string>("NameSnapshot")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("character varying(120)")
                        .HasColumnName("name_snapshot");

                    b.Property<int>("ProductId")
                        .HasColumnType("integer")
                        .HasColumnName("product_id");

                    // Three decimals, like sale_lines.qty. It must be strictly positive, so a
                    // return of 0 fails.
                    b.Property<decimal>("Qty")
                        .HasColumnType("numeric(12,3)")
                        .HasColumnName("qty");

                    b.Property<bool>("Restocked")
                        .HasColumnType("boolean")
                        .HasColumnName("restocked");

                    b.Property<long>("ReturnId")
                        .HasColumnType("bigint")
                        .HasColumnName("return_id");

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

                    // Finds every return line for a given sale line. The restrict relationship
                    // also uses it when a sale line is deleted.
                    b.HasIndex("SaleLineId")
                        .HasDatabaseName("ix_return_lines_sale_line");

                    b.ToTable("return_lines", t =>
                        {
                            // Both refund amounts may be zero but never negative.
                            t.HasCheckConstraint("ck_return_lines_amounts_non_negative", "unit_refund >= 0 and amount >= 0");

                            t.HasCheckConstraint("ck_return_lines_qty_positive", "qty > 0");
                        });
                });

            // A completed bill with its totals and the cash taken. The checks tie subtotal,
            // discount, total, cash, return credit and change together so the money always
            // balances.
            modelBuilder.Entity("Pos.Core.Sales.Sale", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // Required and unique across all sales through ux_sales_bill_no, so reusing a
                    // bill number fails the insert.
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
                        .HasColumnName("created_at")
                        .HasDefaultValueSql("clock_timestamp()");

                    b.Property<decimal>("Discount")
                        .HasColumnType("numeric(12,2)")
                        .HasColumnName("discount");

                    // Null until set. The column carries no default and no check.
                    b.Property<DateTime?>("ReceiptPrintedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("receipt_printed_at");

                    // Defaults to 0 when EF Core sends the CLR default. It joins cash_received in
                    // paying the total; see ck_sales_change.
                    b.Property<decimal>("ReturnCredit")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("numeric(12,2)")
                        .HasColumnName("return_credit")
                        .HasDefaultValue(0m);

                    b.Property<decimal>("Subtotal")
                        .HasColumnType("numeric(12,2)")
                        .HasColumnName("subtotal");

                    b.Property<decimal>("Total")
                        .HasColumnType("numeric(12,2)")
                        .HasColumnName("total");

                    b.HasKey("Id")
                        .HasName("pk_sales");

                    b.HasIndex("BillNo")
                        .IsUnique()
                        .HasDatabaseName("ux_sales_bill_no");

                    b.HasIndex("CreatedAtUtc")
                        .HasDatabaseName("ix_sales_time");

                    // Counter first, then time, which serves listing one counter's sales in time
                    // order. ix_sales_time covers time ranges across all counters.
                    b.HasIndex("CounterId", "CreatedAtUtc")
                        .HasDatabaseName("ix_sales_counter_time");

                    b.ToTable("sales", t =>
                        {
                            // Every money column must be zero or more. Together with the change
                            // rule this means cash_received plus return_credit must be at least
                            // total, otherwise change would be negative.
                            t.HasCheckConstraint("ck_sales_amounts_non_negative", "subtotal >= 0 and discount >= 0 and total >= 0 and cash_received >= 0 and change >= 0 and return_credit >= 0");

                            // For example, total 480.00, cash_received 300.00 and return_credit
                            // 200.00 require change 20.00. With cash 250.00 the change would be
                            // -30.00, which fails the non-negative check.
                            t.HasCheckConstraint("ck_sales_change", "change = cash_received + return_credit - total");

                            // For example, subtotal 500.00 and discount 20.00 require total
                            // 480.00. A discount above the subtotal gives a negative total and
                            // fails.
                            t.HasCheckConstraint("ck_sales_total", "total = subtotal - discount");
                        });
                });

            // One product line on a sale. It records a name copy, quantity, unit price, amount and
            // the optional pack text.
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

                    b.Property<string>("NameSnapshot")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("character varying(120)")
                        .HasColumnName("name_snapshot");

                    // Nullable and up to 80 characters. Lines stored before this column existed
                    // hold null, and a line sold without a pack may also leave it null.
                    b.Property<string>("PackText")
                        .HasMaxLength(80)
                        .HasColumnType("character varying(80)")
                        .HasColumnName("pack_text");

                    b.Property<int>("ProductId")
                        .HasColumnType("integer")
                        .HasColumnName("product_id");

                    // Three decimals so weighed or measured goods fit, for example 0.750 kg. The
                    // check requires it to be above zero.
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
                            // Unit price and amount may be zero but not negative. A sale line can
                            // therefore be free even though product and pack prices must be above
                            // zero.
                            t.HasCheckConstraint("ck_sale_lines_price_non_negative", "unit_price >= 0 and amount >= 0");

                            t.HasCheckConstraint("ck_sale_lines_qty_positive", "qty > 0");
                        });
                });

            // A return made against one sale, stored in the table returns. It records a return
            // number, refund total, cashier and counter, and an optional exchange sale.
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
                        .HasColumnName("created_at")
                        .HasDefaultValueSql("clock_timestamp()");

                    // Optional second link to sales, separate from sale_id. Both links use
                    // restrict deletes, so neither sale can be deleted while this return exists.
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

                    // Return numbers are unique, and because the column is required every return
                    // must have one.
                    b.HasIndex("ReturnNo")
                        .IsUnique()
                        .HasDatabaseName("ux_returns_return_no");

                    b.HasIndex("SaleId")
                        .HasDatabaseName("ix_returns_sale");

                    // The refund total may be zero but never negative.
                    b.ToTable("returns", t => t.HasCheckConstraint("ck_returns_refund_non_negative", "refund_total >= 0"));
                });

            // A till or counter with its own printers, label settings and four running number
            // sequences. Name and number are each unique.
            modelBuilder.Entity("Pos.Core.Settings.Counter", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    // Defaults to 'tspl'. The check allows only 'tspl' or 'zpl', lower case.
                    b.Property<string>("LabelLanguage")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(8)
                        .HasColumnType("character varying(8)")
                        .HasColumnName("label_language")
                        .HasDefaultValue("tspl");

                    // numeric(3,1) already holds -99.9 to 99.9. ck_counters_label_offsets narrows
                    // both offsets to -3.0 to 3.0 millimetres, so 3.5 fails.
                    b.Property<decimal>("LabelOffsetXMm")
                        .ValueGeneratedOnAdd()
                        .HasPrecision(3, 1)
                        .HasColumnType("numeric(3,1)")
                        .HasColumnName("label_offset_x_mm")
                        .HasDefaultValue(0m);

                    b.Property<decimal>("LabelOffsetYMm")
                        .ValueGeneratedOnAdd()
                        .HasPrecision(3, 1)
                        .HasColumnType("numeric(3,1)")
                        .HasColumnName("label_offset_y_mm")
                        .HasDefaultValue(0m);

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

                    // All four next_*_seq columns start at 1 by default and must stay between 1
                    // and 1000000. An increment from 1000000 to 1000001 fails its check.
                    b.Property<long>("NextBillSeq")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("next_bill_seq")
                        .HasDefaultValue(1L);

                    b.Property<long>("NextReceiptSeq")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("next_receipt_seq")
                        .HasDefaultValue(1L);

                    b.Property<long>("NextReturnSeq")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("next_return_seq")
                        .HasDefaultValue(1L);

                    b.Property<long>("NextSupplierReturnSeq")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("next_supplier_return_seq")
                        .HasDefaultValue(1L);

                    // Required and unique. The check keeps it from 1 to 99, so at most 99 counters
                    // can hold distinct numbers.
                    b.Property<int>("Number")
                        .HasColumnType("integer")
                        .HasColumnName("number");

                    // No default. Inserts must supply 58 or 80, and the 0 that EF Core would send
                    // for an unset int fails the check.
                    b.Property<int>("PaperMm")
                        .HasColumnType("integer")
                        .HasColumnName("paper_mm");

                    // Defaults to 'escpos'. The check allows only 'escpos' or 'windowsdriver'.
                    b.Property<string>("ReceiptPrintMethod")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("receipt_print_method")
                        .HasDefaultValue("escpos");

                    b.Property<string>("ReceiptPrinter")
                        .HasMaxLength(200)
                        .HasColumnType("character varying(200)")
                        .HasColumnName("receipt_printer");

                    b.HasKey("Id")
                        .HasName("pk_counters");

                    b.HasIndex("Name")
                        .IsUnique()
                        .HasDatabaseName("ux_counters_name");

                    b.HasIndex("Number")
                        .IsUnique()
                        .HasDatabaseName("ux_counters_number");

                    b.ToTable("counters", t =>
                        {
                            t.HasCheckConstraint("ck_counters_label_language", "label_language in ('tspl', 'zpl')");

                            t.HasCheckConstraint("ck_counters_label_offsets", "label_offset_x_mm between -3 and 3 and label_offset_y_mm between -3 and 3");

                            t.HasCheckConstraint("ck_counters_next_bill_seq", "next_bill_seq between 1 and 1000000");

                            t.HasCheckConstraint("ck_counters_next_receipt_seq", "next_receipt_seq between 1 and 1000000");

                            t.HasCheckConstraint("ck_counters_next_return_seq", "next_return_seq between 1 and 1000000");

                            t.HasCheckConstraint("ck_counters_next_supplier_return_seq", "next_supplier_return_seq between 1 and 1000000");

                            t.HasCheckConstraint("ck_counters_number", "number between 1 and 99");

                            t.HasCheckConstraint("ck_counters_paper_mm", "paper_mm in (58, 80)");

                            t.HasCheckConstraint("ck_counters_receipt_print_method", "receipt_print_method in ('escpos', 'windowsdriver')");
                        });
                });

            // Store-wide settings in a single row. The id has no identity strategy, and the check
            // pins it to 1, so a second row cannot be added.
            modelBuilder.Entity("Pos.Core.Settings.StoreSettings", b =>
                {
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

                    // Optional text up to 2000 characters with no check on its content.
                    b.Property<string>("BusinessFeatures")
                        .HasMaxLength(2000)
                        .HasColumnType("character varying(2000)")
                        .HasColumnName("business_features");

                    b.Property<string>("BusinessType")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(30)
                        .HasColumnType("character varying(30)")
                        .HasColumnName("business_type")
                        .HasDefaultValue("general");

                    // Up to three characters, required. Nothing here checks the value against a
                    // list.
                    b.Property<string>("Currency")
                        .IsRequired()
                        .HasMaxLength(3)
                        .HasColumnType("character varying(3)")
                        .HasColumnName("currency");

                    // Defaults to 7. It must be -1 or more, the same lower bound as
                    // categories.return_days.
                    b.Property<int>("DefaultReturnDays")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("default_return_days")
                        .HasDefaultValue(7);

                    // Defaults to 30. It must be from 1 to 365 inclusive, so 0 fails.
                    b.Property<int>("ExpiryWarnDays")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("expiry_warn_days")
                        .HasDefaultValue(30);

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

                    // No database default. An insert must give 1 to 5, and the unset int value 0
                    // fails the check.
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

                    // Optional raw bytes stored as bytea, with no size limit set here.
                    b.Property<byte[]>("ReceiptLogo")
                        .HasColumnType("bytea")
                        .HasColumnName("receipt_logo");

                    // Defaults to 'share' and holds at most 8 characters. No check limits its
                    // values.
                    b.Property<string>("RefundDiscountMode")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(8)
                        .HasColumnType("character varying(8)")
                        .HasColumnName("refund_discount_mode")
                        .HasDefaultValue("share");

                    b.Property<bool>("ScanSound")
                        .HasColumnType("boolean")
                        .HasColumnName("scan_sound");

                    b.HasKey("Id")
                        .HasName("pk_store");

                    b.ToTable("store", t =>
                        {
                            t.HasCheckConstraint("ck_store_default_return_days", "default_return_days >= -1");

                            t.HasCheckConstraint("ck_store_expiry_warn_days", "expiry_warn_days between 1 and 365");

                            t.HasCheckConstraint("ck_store_receipt_copies", "receipt_copies between 1 and 5");

                            t.HasCheckConstraint("ck_store_single_row", "id = 1");
                        });
                });

            // A staff login. Each has a unique name, a stored PIN hash, a language, owner and
            // active flags, and a creation time.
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
                        .HasColumnName("created_at")
                        .HasDefaultValueSql("clock_timestamp()");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean")
                        .HasColumnName("is_active");

                    b.Property<bool>("IsOwner")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("boolean")
                        .HasColumnName("is_owner")
                        .HasDefaultValue(false);

                    // Defaults to 'english'. The check allows only 'english' or 'urdu', lower
                    // case.
                    b.Property<string>("Language")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(8)
                        .HasColumnType("character varying(8)")
                        .HasColumnName("language")
                        .HasDefaultValue("english");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("character varying(40)")
                        .HasColumnName("name");

                    // Required, up to 200 characters. It holds whatever hash the application
                    // produces; nothing here checks its format.
                    b.Property<string>("PinHash")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("character varying(200)")
                        .HasColumnName("pin_hash");

                    b.HasKey("Id")
                        .HasName("pk_cashiers");

                    // Unique exactly as stored, so 'Ali' and 'ali' are different names. The
                    // not-blank check rejects names made only of spaces.
                    b.HasIndex("Name")
                        .IsUnique()
                        .HasDatabaseName("ux_cashiers_name");

                    b.ToTable("cashiers", t =>
                        {
                            t.HasCheckConstraint("ck_cashiers_language", "language in ('english', 'urdu')");

                            t.HasCheckConstraint("ck_cashiers_name_not_blank", "length(trim(name)) > 0");
                        });
                });

            // Stock received from a supplier. A receipt moves from draft to posted and may later
            // be reversed. The checks require the number, the posting fields and the reversal
            // fields to appear exactly in the statuses that need them.
            modelBuilder.Entity("Pos.Core.Suppliers.GoodsReceipt", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // Required and unique. A second insert carrying the same key violates
                    // ux_goods_receipts_client_key and fails, so the same submission cannot create
                    // two receipts.
                    b.Property<Guid>("ClientKey")
                        .HasColumnType("uuid")
                        .HasColumnName("client_key");

                    b.Property<int>("CounterId")
                        .HasColumnType("integer")
                        .HasColumnName("counter_id");

                    b.Property<DateTime>("CreatedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at")
                        .HasDefaultValueSql("clock_timestamp()");

                    b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("character varying(80)")
                        .HasColumnName("created_by");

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

                    // Nullable and unique. Many drafts may have no number, but each posted or
                    // reversed receipt needs its own.
                    b.Property<string>("ReceiptNo")
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)")
                        .HasColumnName("receipt_no");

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

                    b.HasIndex("ReceiptNo")
                        .IsUnique()
                        .HasDatabaseName("ux_goods_receipts_receipt_no");

                    b.HasIndex("ReplacesReturnId")
                        .HasDatabaseName("ix_goods_receipts_replaces_return_id");

                    // A non-unique index. The same supplier may repeat an invoice number; this
                    // index only speeds up finding it.
                    b.HasIndex("SupplierId", "InvoiceNo")
                        .HasDatabaseName("ix_goods_receipts_supplier_invoice");

                    b.ToTable("goods_receipts", t =>
                        {
                            // For example, a draft with receipt_no 'GR-1' gives true = false and
                            // fails, and a posted receipt with no number fails the same way.
                            t.HasCheckConstraint("ck_goods_receipts_number", "(status = 'draft') = (receipt_no is null)");

                            // A draft must have neither posted_at nor posted_by. For example, a
                            // draft with posted_by filled gives true = false and fails.
                            t.HasCheckConstraint("ck_goods_receipts_posted", "(status = 'draft') = (posted_at is null and posted_by is null)");

                            // A reversed receipt needs all three reversal fields. Any other status
                            // fails if all three are filled.
                            t.HasCheckConstraint("ck_goods_receipts_reversed", "(status = 'reversed') = (reversed_at is not null and reversed_by is not null and reverse_reason is not null)");

                            t.HasCheckConstraint("ck_goods_receipts_status_values", "status in ('draft', 'posted', 'reversed')");

                            t.HasCheckConstraint("ck_goods_receipts_total", "total >= 0");
                        });
                });

            // One product line on a goods receipt: packs received, pack size, bonus and rejected
            // units, cost, batch and expiry. The stock quantity must match these counts.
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

                    // Units per pack, from 1 to 10000. It multiplies qty in
                    // ck_goods_receipt_lines_stock.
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

                    b.Property<int>("StockQty")
                        .HasColumnType("integer")
                        .HasColumnName("stock_qty");

                    b.Property<string>("SupplierItemCode")
                        .HasMaxLength(40)
                        .HasColumnType("character varying(40)")
                        .HasColumnName("supplier_item_code");

                    b.HasKey("Id")
                        .HasName("pk_goods_receipt_lines");

                    // Speeds up searches by expiry date. Lines with no expiry date hold null.
                    b.HasIndex("ExpiryDate")
                        .HasDatabaseName("ix_goods_receipt_lines_expiry");

                    b.HasIndex("ProductId")
                        .HasDatabaseName("ix_goods_receipt_lines_product");

                    // Line numbers are unique within one receipt, so the same line number may
                    // appear on other receipts.
                    b.HasIndex("ReceiptId", "LineNo")
                        .IsUnique()
                        .HasDatabaseName("ux_goods_receipt_lines_line");

                    b.ToTable("goods_receipt_lines", t =>
                        {
                            t.HasCheckConstraint("ck_goods_receipt_lines_amounts", "cost >= 0 and amount >= 0 and bonus >= 0 and rejected >= 0");

                            t.HasCheckConstraint("ck_goods_receipt_lines_qty", "qty > 0 and pack_size between 1 and 10000");

                            // For example, qty 3, pack_size 10, bonus 2 and rejected 5 require
                            // stock_qty 27. With rejected 40 the result would be -8, which the
                            // second part rejects.
                            t.HasCheckConstraint("ck_goods_receipt_lines_stock", "stock_qty = qty * pack_size + bonus - rejected and stock_qty >= 0");
                        });
                });

            // A supplier: contact details, tax numbers, payment terms and an edit version. Its
            // code is unique.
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
                        .HasColumnName("created_at")
                        .HasDefaultValueSql("clock_timestamp()");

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

                    // Mapped to edit_version and used as a concurrency token exactly as on
                    // products.
                    b.Property<long>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("edit_version")
                        .HasDefaultValue(0L);

                    b.Property<string>("Strn")
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)")
                        .HasColumnName("strn");

                    // Required. The check limits it to 'cash' or 'credit'.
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

                    // Supplier codes are unique; names are only indexed for search.
                    b.HasIndex("Code")
                        .IsUnique()
                        .HasDatabaseName("ux_suppliers_code");

                    b.HasIndex("Name")
                        .HasDatabaseName("ix_suppliers_name");

                    b.ToTable("suppliers", t =>
                        {
                            // Credit suppliers need credit_days from 1 to 365, and cash suppliers
                            // must leave it null. For example, terms 'credit' with credit_days
                            // null gives true = false and fails.
                            t.HasCheckConstraint("ck_suppliers_credit_days", "(terms = 'credit') = (credit_days is not null) and (credit_days is null or credit_days between 1 and 365)");

                            t.HasCheckConstraint("ck_suppliers_name_not_blank", "length(trim(name)) > 0");

                            t.HasCheckConstraint("ck_suppliers_terms_values", "terms in ('cash', 'credit')");
                        });
                });

            // One signed entry in a supplier's account: opening balance, bill, payment, credit or
            // reversal. Each kind must be linked to its source and carry the right sign.
            modelBuilder.Entity("Pos.Core.Suppliers.SupplierLedgerEntry", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // Signed amount. ck_supplier_ledger_sign fixes the sign per kind.
                    b.Property<decimal>("Amount")
                        .HasColumnType("numeric(12,2)")
                        .HasColumnName("amount");

                    b.Property<Guid>("ClientKey")
                        .HasColumnType("uuid")
                        .HasColumnName("client_key");

                    b.Property<int>("CounterId")
                        .HasColumnType("integer")
                        .HasColumnName("counter_id");

                    b.Property<DateTime>("CreatedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at")
                        .HasDefaultValueSql("clock_timestamp()");

                    b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("character varying(80)")
                        .HasColumnName("created_by");

                    b.Property<DateOnly?>("DueDate")
                        .HasColumnType("date")
                        .HasColumnName("due_date");

                    // Required date of the entry. It is distinct from created_at, which records
                    // when the row was written.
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

                    // Filtered unique index. Among 'bill' rows each goods receipt appears at most
                    // once, while other kinds are not covered.
                    b.HasIndex("GoodsReceiptId")
                        .IsUnique()
                        .HasDatabaseName("ux_supplier_ledger_bill")
                        .HasFilter("kind = 'bill'");

                    // An entry can be reversed at most once, since two reversal rows cannot name
                    // the same reverses_entry_id.
                    b.HasIndex("ReversesEntryId")
                        .IsUnique()
                        .HasDatabaseName("ux_supplier_ledger_reverses");

                    // Only 'credit' rows are covered. Each supplier return yields at most one
                    // credit entry.
                    b.HasIndex("SupplierReturnId")
                        .IsUnique()
                        .HasDatabaseName("ux_supplier_ledger_credit")
                        .HasFilter("kind = 'credit'");

                    b.HasIndex("SupplierId", "EntryDate")
                        .HasDatabaseName("ix_supplier_ledger_supplier_date");

                    b.ToTable("supplier_ledger", t =>
                        {
                            t.HasCheckConstraint("ck_supplier_ledger_kind_values", "kind in ('opening', 'bill', 'payment', 'credit', 'reversal')");

                            // Four equalities joined by and. Only a bill has a goods receipt, only
                            // a credit has a supplier return, only a reversal has a
                            // reverses_entry_id, and only a payment has a method. For example, a
                            // payment without a method fails.
                            t.HasCheckConstraint("ck_supplier_ledger_links", "(kind = 'bill') = (goods_receipt_id is not null) and (kind = 'credit') = (supplier_return_id is not null) and (kind = 'reversal') = (reverses_entry_id is not null) and (kind = 'payment') = (method is not null)");

                            // Null passes. When a method is set it must be one of the five listed
                            // values, lower case.
                            t.HasCheckConstraint("ck_supplier_ledger_method_values", "method is null or method in ('cash', 'bank', 'jazzcash', 'easypaisa', 'cheque')");

                            // Bills and openings must be positive and payments and credits
                            // negative, while a reversal may take either sign but not zero. For
                            // example, a payment of -1500.00 passes and one of 1500.00 fails.
                            t.HasCheckConstraint("ck_supplier_ledger_sign", "(kind in ('bill', 'opening') and amount > 0) or (kind in ('payment', 'credit') and amount < 0) or (kind = 'reversal' and amount <> 0)");
                        });
                });

            // Remembers, for each supplier and product pair, the last cost, pack size, item code
            // and receipt time.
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

                    // Unique pair, so a supplier has at most one row per product. The separate
                    // product_id index serves lookups by product alone.
                    b.HasIndex("SupplierId", "ProductId")
                        .IsUnique()
                        .HasDatabaseName("ux_supplier_products_pair");

                    // Pack size must be from 1 to 10000, and last cost must be zero or more.
                    b.ToTable("supplier_products", t => t.HasCheckConstraint("ck_supplier_products_values", "pack_size between 1 and 10000 and last_cost >= 0"));
                });

            // Goods sent back to a supplier. The record moves through a status and a decision with
            // optional outcome, and carries the claimed and agreed amounts and who acted at each
            // step.
            modelBuilder.Entity("Pos.Core.Suppliers.SupplierReturn", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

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

                    // Required total of the claim. It must be zero or more.
                    b.Property<decimal>("ClaimTotal")
                        .HasColumnType("numeric(12,2)")
                        .HasColumnName("claim_total");

                    // Required and unique, so a repeated submission with the same key fails
                    // instead of creating a second return.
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
                        .HasColumnName("created_at")
                        .HasDefaultValueSql("clock_timestamp()");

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

                    b.HasIndex("ClientKey")
                        .IsUnique()
                        .HasDatabaseName("ux_supplier_returns_client_key");

                    b.HasIndex("CounterId")
                        .HasDatabaseName("ix_supplier_returns_counter_id");

                    b.HasIndex("ReturnNo")
                        .IsUnique()
                        .HasDatabaseName("ux_supplier_returns_return_no");

                    b.HasIndex("SupplierId")
                        .HasDatabaseName("ix_supplier_returns_supplier");

                    b.ToTable("supplier_returns", t =>
                        {
                            // An agreed amount exists exactly when the decision is 'credit' or
                            // 'refund'. For example, decision 'pending' with agreed_amount 100.00
                            // fails.
                            t.HasCheckConstraint("ck_supplier_returns_agreed", "(agreed_amount is not null) = (decision in ('credit', 'refund'))");

                            // When present, agreed_amount must be strictly positive, so a credit
                            // agreed at 0.00 fails.
                            t.HasCheckConstraint("ck_supplier_returns_amounts", "claim_total >= 0 and (agreed_amount is null or agreed_amount > 0)");

                            // Only cancelled_at is tied to the status; cancelled_by and
                            // cancel_reason are not checked.
                            t.HasCheckConstraint("ck_supplier_returns_cancelled", "(status = 'cancelled') = (cancelled_at is not null)");

                            t.HasCheckConstraint("ck_supplier_returns_decision_values", "decision in ('pending', 'credit', 'refund', 'replacement', 'rejected')");

                            // Drafts have no return number, and every other status needs one. The
                            // number stays unique through ux_supplier_returns_return_no.
                            t.HasCheckConstraint("ck_supplier_returns_number", "(status = 'draft') = (return_no is null)");

                            // An outcome is required exactly for rejected decisions and must then
                            // be 'backonsale' or 'writtenoff'. For example, decision 'rejected'
                            // with no outcome fails.
                            t.HasCheckConstraint("ck_supplier_returns_outcome", "(outcome is not null) = (decision = 'rejected') and (outcome is null or outcome in ('backonsale', 'writtenoff'))");

                            // Five statuses, lower case.
                            t.HasCheckConstraint("ck_supplier_returns_status_values", "status in ('draft', 'held', 'handedover', 'closed', 'cancelled')");
                        });
                });

            // One product line on a supplier return: quantity, unit value, amount, reason, batch
            // and expiry. It can link to the goods receipt line the stock came from.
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

                    // Optional. When set, it must point at an existing goods receipt line, and
                    // that line cannot be deleted while this link remains.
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
                            // Seven allowed reasons, lower case.
                            t.HasCheckConstraint("ck_supplier_return_lines_reason_values", "reason in ('expired', 'nearexpiry', 'damaged', 'defective', 'wrongitem', 'recall', 'other')");

                            // Quantity must be above zero, and unit value and amount must be zero
                            // or more.
                            t.HasCheckConstraint("ck_supplier_return_lines_values", "qty > 0 and unit_value >= 0 and amount >= 0");
                        });
                });

            // A table of change rows. Each row holds an entity name, a key, optional jsonb data, a
            // deleted flag and the time of the change.
            modelBuilder.Entity("Pos.Infrastructure.Persistence.SyncOutboxRow", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<DateTime>("ChangedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("changed_at")
                        .HasDefaultValueSql("clock_timestamp()");

                    // Nullable jsonb with no length limit. PostgreSQL rejects text that is not
                    // valid JSON.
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

                    // A non-unique index. Many rows may share an entity and key.
                    b.HasIndex("Entity", "Key")
                        .HasDatabaseName("ix_sync_outbox_entity_key");

                    // Passing a null schema places the table in the connection's default schema.
                    b.ToTable("sync_outbox", (string)null);
                });

            // From here on, relationships are declared. Restrict means deleting a row that others
            // still point at fails, while Cascade deletes the dependent rows along with it.
            modelBuilder.Entity("Pos.Core.Audit.AuditEvent", b =>
                {
                    // No navigation on either side. An audit event only keeps its counter id, and
                    // a counter with audit events cannot be deleted.
                    b.HasOne("Pos.Core.Settings.Counter", null)
                        .WithMany()
                        .HasForeignKey("CounterId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("fk_audit_events_counter");
                });

            modelBuilder.Entity("Pos.Core.Catalog.Product", b =>
                {
                    // Products must have a category. A category still used by any product cannot
                    // be deleted.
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
                    // Cascade, matching the migration. Deleting a product removes its packs, and
                    // Product.Packs is the collection side. A product that has sales or stock
                    // movements still cannot be deleted, because those links restrict.
                    b.HasOne("Pos.Core.Catalog.Product", null)
                        .WithMany("Packs")
                        .HasForeignKey("ProductId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_product_packs_product_id");
                });

            modelBuilder.Entity("Pos.Core.Inventory.StockMovement", b =>
                {
                    b.HasOne("Pos.Core.Settings.Counter", "Counter")
                        .WithMany()
                        .HasForeignKey("CounterId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("fk_stock_movements_counter");

                    // Optional, with no IsRequired. Null is allowed, and
                    // ck_stock_movements_receipt_link decides when it must be set.
                    b.HasOne("Pos.Core.Suppliers.GoodsReceipt", null)
                        .WithMany()
                        .HasForeignKey("GoodsReceiptId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("fk_stock_movements_goods_receipt");

                    // Stock movements keep their product. Such a product cannot be deleted while
                    // any of its movements remain.
                    b.HasOne("Pos.Core.Catalog.Product", "Product")
                        .WithMany()
                        .HasForeignKey("ProductId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("fk_stock_movements_product");

                    // Optional link to the sale for 'sale' and 'return' rows. The sale cannot be
                    // deleted while these rows point at it.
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

                    // A product with label jobs cannot be deleted while those jobs remain.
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

                    // Return lines belong to their return and are deleted with it.
                    b.HasOne("Pos.Core.Sales.SaleReturn", null)
                        .WithMany("Lines")
                        .HasForeignKey("ReturnId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_return_lines_return");

                    // Restrict. A sale line that has been returned cannot be deleted, and so a
                    // sale whose lines were returned cannot be deleted through the cascade from
                    // sales either.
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

                    // Sale lines are deleted with their sale. The delete still fails if a return
                    // line, return or stock movement points at the sale or its lines.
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

                    // Optional link for an exchange. It is separate from the required sale link
                    // below, and both restrict deletes of the sale.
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

                    // Optional link from a receipt to the supplier return it replaces. That return
                    // cannot be deleted while the link exists.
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

                    // Receipt lines are deleted with their goods receipt. A receipt with stock
                    // movements or ledger entries pointing at it still cannot be deleted.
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

                    // A ledger entry may point at another entry in the same table. The entry being
                    // reversed cannot be deleted while its reversal exists.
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

                    b.HasOne("Pos.Core.Suppliers.SupplierReturn", null)
                        .WithMany()
                        .HasForeignKey("SupplierReturnId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("fk_supplier_ledger_supplier_return");
                });

            modelBuilder.Entity("Pos.Core.Suppliers.SupplierProduct", b =>
                {
                    b.HasOne("Pos.Core.Catalog.Product", null)
                        .WithMany()
                        .HasForeignKey("ProductId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("fk_supplier_products_product");

                    // A supplier with product rows cannot be deleted.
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

                    b.HasOne("Pos.Core.Suppliers.GoodsReceiptLine", null)
                        .WithMany()
                        .HasForeignKey("ReceiptLineId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("fk_supplier_return_lines_receipt_line");

                    // Supplier return lines are deleted with their return.
                    b.HasOne("Pos.Core.Suppliers.SupplierReturn", null)
                        .WithMany("Lines")
                        .HasForeignKey("ReturnId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_supplier_return_lines_return");
                });

            // Collection navigations are declared last. Product.Packs is the side of the pack
            // relationship that EF Core fills when packs are loaded.
            modelBuilder.Entity("Pos.Core.Catalog.Product", b =>
                {
                    b.Navigation("Packs");
                });

            modelBuilder.Entity("Pos.Core.Sales.Sale", b =>
                {
                    // Sale.Lines holds the sale lines that cascade with the sale.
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
}
