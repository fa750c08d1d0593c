using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Pos.Infrastructure.Persistence;

#nullable disable

namespace Pos.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261126075501_SalePayments")]
    partial class SalePayments
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.15")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            modelBuilder.Entity("Pos.Core.Audit.AuditEvent", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)")
                        .HasColumnName("action");

                    b.Property<int>("CounterId")
                        .HasColumnType("integer")
                        .HasColumnName("counter_id");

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

                    b.HasIndex("CounterId")
                        .HasDatabaseName("ix_audit_events_counter_id");

                    b.HasIndex("Entity", "EntityId", "CreatedAtUtc")
                        .HasDatabaseName("ix_audit_events_entity");

                    b.ToTable("audit_events", t =>
                        {
                            t.HasCheckConstraint("ck_audit_events_not_blank", "length(trim(entity)) > 0 and length(trim(entity_id)) > 0 and length(trim(action)) > 0");
                        });
                });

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

                    b.HasIndex("Name")
                        .IsUnique()
                        .HasDatabaseName("ux_categories_name");

                    b.ToTable("categories", t =>
                        {
                            t.HasCheckConstraint("ck_categories_return_days", "return_days is null or return_days >= -1");
                        });
                });

            modelBuilder.Entity("Pos.Core.Catalog.Product", b =>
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

                    b.Property<string>("BarcodeKind")
                        .HasMaxLength(10)
                        .HasColumnType("character varying(10)")
                        .HasColumnName("barcode_kind");

                    b.Property<int>("CategoryId")
                        .HasColumnType("integer")
                        .HasColumnName("category_id");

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

                    b.Property<long>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("edit_version")
                        .HasDefaultValue(0L);

                    b.Property<decimal>("StockQty")
                        .HasColumnType("numeric(12,3)")
                        .HasColumnName("stock_qty");

                    b.Property<bool>("TrackExpiry")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("boolean")
                        .HasColumnName("track_expiry")
                        .HasDefaultValue(false);

                    b.Property<string>("Unit")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("character varying(10)")
                        .HasColumnName("unit");

                    b.HasKey("Id")
                        .HasName("pk_products");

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
                            t.HasCheckConstraint("ck_products_barcode_kind", "(barcode is null) = (barcode_kind is null)");

                            t.HasCheckConstraint("ck_products_barcode_kind_values", "barcode_kind in ('maker', 'store')");

                            t.HasCheckConstraint("ck_products_barcode_not_blank", "barcode is null or length(trim(barcode)) > 0");

                            t.HasCheckConstraint("ck_products_cost_non_negative", "cost is null or cost >= 0");

                            t.HasCheckConstraint("ck_products_low_stock_level", "low_stock_level is null or low_stock_level >= 0");

                            t.HasCheckConstraint("ck_products_price_positive", "price > 0");

                            t.HasCheckConstraint("ck_products_unit_values", "unit in ('piece', 'pack', 'dozen', 'kg', 'litre')");
                        });
                });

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

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("character varying(10)")
                        .HasColumnName("name");

                    b.Property<decimal>("Price")
                        .HasColumnType("numeric(12,2)")
                        .HasColumnName("price");

                    b.Property<bool>("PriceTyped")
                        .HasColumnType("boolean")
                        .HasColumnName("price_typed");

                    b.Property<int>("ProductId")
                        .HasColumnType("integer")
                        .HasColumnName("product_id");

                    b.Property<int>("Tablets")
                        .HasColumnType("integer")
                        .HasColumnName("tablets");

                    b.HasKey("Id")
                        .HasName("pk_product_packs");

                    b.HasIndex("Barcode")
                        .IsUnique()
                        .HasDatabaseName("ux_product_packs_barcode");

                    b.HasIndex("ProductId", "Name")
                        .IsUnique()
                        .HasDatabaseName("ux_product_packs_product_name");

                    b.ToTable("product_packs", t =>
                        {
                            t.HasCheckConstraint("ck_product_packs_barcode_not_blank", "barcode is null or length(trim(barcode)) > 0");

                            t.HasCheckConstraint("ck_product_packs_name", "name in ('Box', 'Strip', 'Tablet', 'Capsule', 'Sachet', 'Ampoule', 'Vial', 'Piece')");

                            t.HasCheckConstraint("ck_product_packs_price", "price > 0");

                            t.HasCheckConstraint("ck_product_packs_tablets", "tablets between 1 and 10000");
                        });
                });

            modelBuilder.Entity("Pos.Core.Catalog.Rack", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)")
                        .HasColumnName("name");

                    b.HasKey("Id")
                        .HasName("pk_racks");

                    b.HasIndex("Name")
                        .IsUnique()
                        .HasDatabaseName("ux_racks_name");

                    b.ToTable("racks", (string)null);
                });

            modelBuilder.Entity("Pos.Core.Catalog.StoreBarcodeSequence", b =>
                {
                    b.Property<int>("Id")
                        .HasColumnType("integer")
                        .HasColumnName("id");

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

                    b.HasData(
                        new
                        {
                            Id = 1,
                            NextValue = 1L
                        });
                });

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
                        .HasColumnName("created_at")
                        .HasDefaultValueSql("clock_timestamp()");

                    b.Property<decimal>("Delta")
                        .HasColumnType("numeric(12,3)")
                        .HasColumnName("delta");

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

                    b.HasIndex("ProductId", "CreatedAtUtc")
                        .HasDatabaseName("ix_stock_movements_product_time");

                    b.ToTable("stock_movements", t =>
                        {
                            t.HasCheckConstraint("ck_stock_movements_balance", "qty_after = qty_before + delta");

                            t.HasCheckConstraint("ck_stock_movements_delta_not_zero", "delta <> 0");

                            t.HasCheckConstraint("ck_stock_movements_kind_values", "kind in ('in', 'out', 'sale', 'return', 'purchase', 'tosupplier')");

                            t.HasCheckConstraint("ck_stock_movements_receipt_link", "(kind = 'purchase') = (goods_receipt_id is not null)");

                            t.HasCheckConstraint("ck_stock_movements_return_positive", "kind <> 'return' or delta > 0");

                            t.HasCheckConstraint("ck_stock_movements_sale_link", "(kind in ('sale', 'return')) = (sale_id is not null)");

                            t.HasCheckConstraint("ck_stock_movements_supplier_return_link", "(kind = 'tosupplier') = (supplier_return_id is not null)");
                        });
                });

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

                            t.HasCheckConstraint("ck_label_jobs_requested", "requested between 1 and 10000");

                            t.HasCheckConstraint("ck_label_jobs_status_values", "status in ('queued', 'printing', 'paused', 'done', 'cancelled')");
                        });
                });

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

                    b.HasIndex("SaleLineId")
                        .HasDatabaseName("ix_return_lines_sale_line");

                    b.ToTable("return_lines", t =>
                        {
                            t.HasCheckConstraint("ck_return_lines_amounts_non_negative", "unit_refund >= 0 and amount >= 0");

                            t.HasCheckConstraint("ck_return_lines_qty_positive", "qty > 0");
                        });
                });

            modelBuilder.Entity("Pos.Core.Sales.Sale", b =>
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

                    b.Property<decimal>("OtherPaid")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("numeric(12,2)")
                        .HasColumnName("other_paid")
                        .HasDefaultValue(0m);

                    b.Property<DateTime?>("ReceiptPrintedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("receipt_printed_at");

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

                    b.HasIndex("CounterId", "CreatedAtUtc")
                        .HasDatabaseName("ix_sales_counter_time");

                    b.ToTable("sales", t =>
                        {
                            t.HasCheckConstraint("ck_sales_amounts_non_negative", "subtotal >= 0 and discount >= 0 and total >= 0 and cash_received >= 0 and change >= 0 and return_credit >= 0 and other_paid >= 0");

                            t.HasCheckConstraint("ck_sales_change", "change = cash_received + other_paid + return_credit - total");

                            t.HasCheckConstraint("ck_sales_total", "total = subtotal - discount");
                        });
                });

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

                    b.Property<string>("PackRows")
                        .HasMaxLength(200)
                        .HasColumnType("character varying(200)")
                        .HasColumnName("pack_rows");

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
                            t.HasCheckConstraint("ck_sale_lines_price_non_negative", "unit_price >= 0 and amount >= 0");

                            t.HasCheckConstraint("ck_sale_lines_qty_positive", "qty > 0");
                        });
                });

            modelBuilder.Entity("Pos.Core.Sales.SalePayment", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<decimal>("Amount")
                        .HasColumnType("numeric(12,2)")
                        .HasColumnName("amount");

                    b.Property<int>("LineNo")
                        .HasColumnType("integer")
                        .HasColumnName("line_no");

                    b.Property<string>("Method")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("character varying(10)")
                        .HasColumnName("method");

                    b.Property<string>("Reference")
                        .HasMaxLength(40)
                        .HasColumnType("character varying(40)")
                        .HasColumnName("reference");

                    b.Property<long>("SaleId")
                        .HasColumnType("bigint")
                        .HasColumnName("sale_id");

                    b.HasKey("Id")
                        .HasName("pk_sale_payments");

                    b.HasIndex("SaleId", "LineNo")
                        .IsUnique()
                        .HasDatabaseName("ux_sale_payments_line");

                    b.ToTable("sale_payments", t =>
                        {
                            t.HasCheckConstraint("ck_sale_payments_amount_positive", "amount > 0");

                            t.HasCheckConstraint("ck_sale_payments_method_values", "method in ('cash', 'bank', 'jazzcash', 'easypaisa')");
                        });
                });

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

                    b.HasIndex("ReturnNo")
                        .IsUnique()
                        .HasDatabaseName("ux_returns_return_no");

                    b.HasIndex("SaleId")
                        .HasDatabaseName("ix_returns_sale");

                    b.ToTable("returns", t =>
                        {
                            t.HasCheckConstraint("ck_returns_refund_non_negative", "refund_total >= 0");
                        });
                });

            modelBuilder.Entity("Pos.Core.Settings.Counter", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<string>("LabelLanguage")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(8)
                        .HasColumnType("character varying(8)")
                        .HasColumnName("label_language")
                        .HasDefaultValue("tspl");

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

                    b.Property<int>("Number")
                        .HasColumnType("integer")
                        .HasColumnName("number");

                    b.Property<int>("PaperMm")
                        .HasColumnType("integer")
                        .HasColumnName("paper_mm");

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

                    b.Property<string>("Currency")
                        .IsRequired()
                        .HasMaxLength(3)
                        .HasColumnType("character varying(3)")
                        .HasColumnName("currency");

                    b.Property<int>("DefaultReturnDays")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("default_return_days")
                        .HasDefaultValue(7);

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

                    b.Property<string>("PaymentModes")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(60)
                        .HasColumnType("character varying(60)")
                        .HasColumnName("payment_modes")
                        .HasDefaultValue("");

                    b.Property<string>("Phone")
                        .HasMaxLength(40)
                        .HasColumnType("character varying(40)")
                        .HasColumnName("phone");

                    b.Property<bool>("PrintReceiptByDefault")
                        .HasColumnType("boolean")
                        .HasColumnName("print_receipt_by_default");

                    b.Property<bool>("ReceiptBorders")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("boolean")
                        .HasColumnName("receipt_borders")
                        .HasDefaultValue(true);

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

                    b.Property<byte[]>("ReceiptLogo")
                        .HasColumnType("bytea")
                        .HasColumnName("receipt_logo");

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

                    b.Property<string>("PinHash")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("character varying(200)")
                        .HasColumnName("pin_hash");

                    b.HasKey("Id")
                        .HasName("pk_cashiers");

                    b.HasIndex("Name")
                        .IsUnique()
                        .HasDatabaseName("ux_cashiers_name");

                    b.ToTable("cashiers", t =>
                        {
                            t.HasCheckConstraint("ck_cashiers_language", "language in ('english', 'urdu')");

                            t.HasCheckConstraint("ck_cashiers_name_not_blank", "length(trim(name)) > 0");
                        });
                });

            modelBuilder.Entity("Pos.Core.Suppliers.GoodsReceipt", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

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

                    b.HasIndex("SupplierId", "InvoiceNo")
                        .HasDatabaseName("ix_goods_receipts_supplier_invoice");

                    b.ToTable("goods_receipts", t =>
                        {
                            t.HasCheckConstraint("ck_goods_receipts_number", "(status = 'draft') = (receipt_no is null)");

                            t.HasCheckConstraint("ck_goods_receipts_posted", "(status = 'draft') = (posted_at is null and posted_by is null)");

                            t.HasCheckConstraint("ck_goods_receipts_reversed", "(status = 'reversed') = (reversed_at is not null and reversed_by is not null and reverse_reason is not null)");

                            t.HasCheckConstraint("ck_goods_receipts_status_values", "status in ('draft', 'posted', 'reversed')");

                            t.HasCheckConstraint("ck_goods_receipts_total", "total >= 0");
                        });
                });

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

                    b.HasIndex("ExpiryDate")
                        .HasDatabaseName("ix_goods_receipt_lines_expiry");

                    b.HasIndex("ProductId")
                        .HasDatabaseName("ix_goods_receipt_lines_product");

                    b.HasIndex("ReceiptId", "LineNo")
                        .IsUnique()
                        .HasDatabaseName("ux_goods_receipt_lines_line");

                    b.ToTable("goods_receipt_lines", t =>
                        {
                            t.HasCheckConstraint("ck_goods_receipt_lines_amounts", "cost >= 0 and amount >= 0 and bonus >= 0 and rejected >= 0");

                            t.HasCheckConstraint("ck_goods_receipt_lines_qty", "qty > 0 and pack_size between 1 and 10000");

                            t.HasCheckConstraint("ck_goods_receipt_lines_stock", "stock_qty = qty * pack_size + bonus - rejected and stock_qty >= 0");
                        });
                });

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

                    b.HasIndex("Name")
                        .HasDatabaseName("ix_suppliers_name");

                    b.ToTable("suppliers", t =>
                        {
                            t.HasCheckConstraint("ck_suppliers_credit_days", "(terms = 'credit') = (credit_days is not null) and (credit_days is null or credit_days between 1 and 365)");

                            t.HasCheckConstraint("ck_suppliers_name_not_blank", "length(trim(name)) > 0");

                            t.HasCheckConstraint("ck_suppliers_terms_values", "terms in ('cash', 'credit')");
                        });
                });

            modelBuilder.Entity("Pos.Core.Suppliers.SupplierLedgerEntry", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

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

                    b.HasIndex("GoodsReceiptId")
                        .IsUnique()
                        .HasDatabaseName("ux_supplier_ledger_bill")
                        .HasFilter("kind = 'bill'");

                    b.HasIndex("ReversesEntryId")
                        .IsUnique()
                        .HasDatabaseName("ux_supplier_ledger_reverses");

                    b.HasIndex("SupplierReturnId")
                        .IsUnique()
                        .HasDatabaseName("ux_supplier_ledger_credit")
                        .HasFilter("kind = 'credit'");

                    b.HasIndex("SupplierId", "EntryDate")
                        .HasDatabaseName("ix_supplier_ledger_supplier_date");

                    b.ToTable("supplier_ledger", t =>
                        {
                            t.HasCheckConstraint("ck_supplier_ledger_kind_values", "kind in ('opening', 'bill', 'payment', 'credit', 'reversal')");

                            t.HasCheckConstraint("ck_supplier_ledger_links", "(kind = 'bill') = (goods_receipt_id is not null) and (kind = 'credit') = (supplier_return_id is not null) and (kind = 'reversal') = (reverses_entry_id is not null) and (kind = 'payment') = (method is not null)");

                            t.HasCheckConstraint("ck_supplier_ledger_method_values", "method is null or method in ('cash', 'bank', 'jazzcash', 'easypaisa', 'cheque')");

                            t.HasCheckConstraint("ck_supplier_ledger_sign", "(kind in ('bill', 'opening') and amount > 0) or (kind in ('payment', 'credit') and amount < 0) or (kind = 'reversal' and amount <> 0)");
                        });
                });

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

                    b.HasIndex("SupplierId", "ProductId")
                        .IsUnique()
                        .HasDatabaseName("ux_supplier_products_pair");

                    b.ToTable("supplier_products", t =>
                        {
                            t.HasCheckConstraint("ck_supplier_products_values", "pack_size between 1 and 10000 and last_cost >= 0");
                        });
                });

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
                            t.HasCheckConstraint("ck_supplier_returns_agreed", "(agreed_amount is not null) = (decision in ('credit', 'refund'))");

                            t.HasCheckConstraint("ck_supplier_returns_amounts", "claim_total >= 0 and (agreed_amount is null or agreed_amount > 0)");

                            t.HasCheckConstraint("ck_supplier_returns_cancelled", "(status = 'cancelled') = (cancelled_at is not null)");

                            t.HasCheckConstraint("ck_supplier_returns_decision_values", "decision in ('pending', 'credit', 'refund', 'replacement', 'rejected')");

                            t.HasCheckConstraint("ck_supplier_returns_number", "(status = 'draft') = (return_no is null)");

                            t.HasCheckConstraint("ck_supplier_returns_outcome", "(outcome is not null) = (decision = 'rejected') and (outcome is null or outcome in ('backonsale', 'writtenoff'))");

                            t.HasCheckConstraint("ck_supplier_returns_status_values", "status in ('draft', 'held', 'handedover', 'closed', 'cancelled')");
                        });
                });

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

                    b.HasIndex("ReturnId", "LineNo")
                        .IsUnique()
                        .HasDatabaseName("ux_supplier_return_lines_line");

                    b.ToTable("supplier_return_lines", t =>
                        {
                            t.HasCheckConstraint("ck_supplier_return_lines_reason_values", "reason in ('expired', 'nearexpiry', 'damaged', 'defective', 'wrongitem', 'recall', 'other')");

                            t.HasCheckConstraint("ck_supplier_return_lines_values", "qty > 0 and unit_value >= 0 and amount >= 0");
                        });
                });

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

                    b.HasIndex("Entity", "Key")
                        .HasDatabaseName("ix_sync_outbox_entity_key");

                    b.ToTable("sync_outbox", (string)null);
                });

            modelBuilder.Entity("Pos.Core.Audit.AuditEvent", b =>
                {
                    b.HasOne("Pos.Core.Settings.Counter", null)
                        .WithMany()
                        .HasForeignKey("CounterId")
                        .HasConstraintName("fk_audit_events_counter")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Pos.Core.Catalog.Product", b =>
                {
                    b.HasOne("Pos.Core.Catalog.Category", "Category")
                        .WithMany()
                        .HasForeignKey("CategoryId")
                        .HasConstraintName("fk_products_category")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Category");
                });

            modelBuilder.Entity("Pos.Core.Catalog.ProductPack", b =>
                {
                    b.HasOne("Pos.Core.Catalog.Product", null)
                        .WithMany("Packs")
                        .HasForeignKey("ProductId")
                        .HasConstraintName("fk_product_packs_product_id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Pos.Core.Inventory.StockMovement", b =>
                {
                    b.HasOne("Pos.Core.Settings.Counter", "Counter")
                        .WithMany()
                        .HasForeignKey("CounterId")
                        .HasConstraintName("fk_stock_movements_counter")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Pos.Core.Suppliers.GoodsReceipt", null)
                        .WithMany()
                        .HasForeignKey("GoodsReceiptId")
                        .HasConstraintName("fk_stock_movements_goods_receipt")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Pos.Core.Catalog.Product", "Product")
                        .WithMany()
                        .HasForeignKey("ProductId")
                        .HasConstraintName("fk_stock_movements_product")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Pos.Core.Sales.Sale", null)
                        .WithMany()
                        .HasForeignKey("SaleId")
                        .HasConstraintName("fk_stock_movements_sale")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Pos.Core.Suppliers.SupplierReturn", null)
                        .WithMany()
                        .HasForeignKey("SupplierReturnId")
                        .HasConstraintName("fk_stock_movements_supplier_return")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Counter");

                    b.Navigation("Product");
                });

            modelBuilder.Entity("Pos.Core.Labels.LabelJob", b =>
                {
                    b.HasOne("Pos.Core.Settings.Counter", "Counter")
                        .WithMany()
                        .HasForeignKey("CounterId")
                        .HasConstraintName("fk_label_jobs_counter")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Pos.Core.Catalog.Product", "Product")
                        .WithMany()
                        .HasForeignKey("ProductId")
                        .HasConstraintName("fk_label_jobs_product")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Counter");

                    b.Navigation("Product");
                });

            modelBuilder.Entity("Pos.Core.Sales.ReturnLine", b =>
                {
                    b.HasOne("Pos.Core.Catalog.Product", null)
                        .WithMany()
                        .HasForeignKey("ProductId")
                        .HasConstraintName("fk_return_lines_product")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Pos.Core.Sales.SaleReturn", null)
                        .WithMany("Lines")
                        .HasForeignKey("ReturnId")
                        .HasConstraintName("fk_return_lines_return")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Pos.Core.Sales.SaleLine", null)
                        .WithMany()
                        .HasForeignKey("SaleLineId")
                        .HasConstraintName("fk_return_lines_sale_line")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Pos.Core.Sales.Sale", b =>
                {
                    b.HasOne("Pos.Core.Settings.Counter", "Counter")
                        .WithMany()
                        .HasForeignKey("CounterId")
                        .HasConstraintName("fk_sales_counter")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Counter");
                });

            modelBuilder.Entity("Pos.Core.Sales.SaleLine", b =>
                {
                    b.HasOne("Pos.Core.Catalog.Product", null)
                        .WithMany()
                        .HasForeignKey("ProductId")
                        .HasConstraintName("fk_sale_lines_product")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Pos.Core.Sales.Sale", null)
                        .WithMany("Lines")
                        .HasForeignKey("SaleId")
                        .HasConstraintName("fk_sale_lines_sale")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Pos.Core.Sales.SalePayment", b =>
                {
                    b.HasOne("Pos.Core.Sales.Sale", null)
                        .WithMany("Payments")
                        .HasForeignKey("SaleId")
                        .HasConstraintName("fk_sale_payments_sale")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Pos.Core.Sales.SaleReturn", b =>
                {
                    b.HasOne("Pos.Core.Settings.Counter", null)
                        .WithMany()
                        .HasForeignKey("CounterId")
                        .HasConstraintName("fk_returns_counter")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Pos.Core.Sales.Sale", null)
                        .WithMany()
                        .HasForeignKey("ExchangeSaleId")
                        .HasConstraintName("fk_returns_exchange_sale")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Pos.Core.Sales.Sale", null)
                        .WithMany()
                        .HasForeignKey("SaleId")
                        .HasConstraintName("fk_returns_sale")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Pos.Core.Suppliers.GoodsReceipt", b =>
                {
                    b.HasOne("Pos.Core.Settings.Counter", null)
                        .WithMany()
                        .HasForeignKey("CounterId")
                        .HasConstraintName("fk_goods_receipts_counter")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Pos.Core.Suppliers.SupplierReturn", null)
                        .WithMany()
                        .HasForeignKey("ReplacesReturnId")
                        .HasConstraintName("fk_goods_receipts_replaces_return")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Pos.Core.Suppliers.Supplier", null)
                        .WithMany()
                        .HasForeignKey("SupplierId")
                        .HasConstraintName("fk_goods_receipts_supplier")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Pos.Core.Suppliers.GoodsReceiptLine", b =>
                {
                    b.HasOne("Pos.Core.Catalog.Product", null)
                        .WithMany()
                        .HasForeignKey("ProductId")
                        .HasConstraintName("fk_goods_receipt_lines_product")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Pos.Core.Suppliers.GoodsReceipt", null)
                        .WithMany("Lines")
                        .HasForeignKey("ReceiptId")
                        .HasConstraintName("fk_goods_receipt_lines_receipt")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Pos.Core.Suppliers.SupplierLedgerEntry", b =>
                {
                    b.HasOne("Pos.Core.Settings.Counter", null)
                        .WithMany()
                        .HasForeignKey("CounterId")
                        .HasConstraintName("fk_supplier_ledger_counter")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Pos.Core.Suppliers.GoodsReceipt", null)
                        .WithMany()
                        .HasForeignKey("GoodsReceiptId")
                        .HasConstraintName("fk_supplier_ledger_goods_receipt")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Pos.Core.Suppliers.SupplierLedgerEntry", null)
                        .WithMany()
                        .HasForeignKey("ReversesEntryId")
                        .HasConstraintName("fk_supplier_ledger_reverses")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Pos.Core.Suppliers.Supplier", null)
                        .WithMany()
                        .HasForeignKey("SupplierId")
                        .HasConstraintName("fk_supplier_ledger_supplier")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Pos.Core.Suppliers.SupplierReturn", null)
                        .WithMany()
                        .HasForeignKey("SupplierReturnId")
                        .HasConstraintName("fk_supplier_ledger_supplier_return")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Pos.Core.Suppliers.SupplierProduct", b =>
                {
                    b.HasOne("Pos.Core.Catalog.Product", null)
                        .WithMany()
                        .HasForeignKey("ProductId")
                        .HasConstraintName("fk_supplier_products_product")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Pos.Core.Suppliers.Supplier", null)
                        .WithMany()
                        .HasForeignKey("SupplierId")
                        .HasConstraintName("fk_supplier_products_supplier")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Pos.Core.Suppliers.SupplierReturn", b =>
                {
                    b.HasOne("Pos.Core.Settings.Counter", null)
                        .WithMany()
                        .HasForeignKey("CounterId")
                        .HasConstraintName("fk_supplier_returns_counter")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Pos.Core.Suppliers.Supplier", null)
                        .WithMany()
                        .HasForeignKey("SupplierId")
                        .HasConstraintName("fk_supplier_returns_supplier")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Pos.Core.Suppliers.SupplierReturnLine", b =>
                {
                    b.HasOne("Pos.Core.Catalog.Product", null)
                        .WithMany()
                        .HasForeignKey("ProductId")
                        .HasConstraintName("fk_supplier_return_lines_product")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Pos.Core.Suppliers.GoodsReceiptLine", null)
                        .WithMany()
                        .HasForeignKey("ReceiptLineId")
                        .HasConstraintName("fk_supplier_return_lines_receipt_line")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Pos.Core.Suppliers.SupplierReturn", null)
                        .WithMany("Lines")
                        .HasForeignKey("ReturnId")
                        .HasConstraintName("fk_supplier_return_lines_return")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Pos.Core.Catalog.Product", b =>
                {
                    b.Navigation("Packs");
                });

            modelBuilder.Entity("Pos.Core.Sales.Sale", b =>
                {
                    b.Navigation("Lines");

                    b.Navigation("Payments");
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
