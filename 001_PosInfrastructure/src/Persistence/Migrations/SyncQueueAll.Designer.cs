using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NpgsqlTypes;
using Pos.Infrastructure.Persistence;

#nullable disable

namespace Pos.Infrastructure.Persistence.Migrations
{
    partial class SyncQueueAll
    {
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
                        .HasColumnName("id")
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnName("action")
                        .HasColumnType("character varying(20)");

                    b.Property<int>("CounterId")
                        .HasColumnName("counter_id")
                        .HasColumnType("integer");

                    b.Property<DateTime>("CreatedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("created_at")
                        .HasColumnType("timestamp with time zone")
                        .HasDefaultValueSql("clock_timestamp()");

                    b.Property<string>("Entity")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnName("entity")
                        .HasColumnType("character varying(40)");

                    b.Property<string>("EntityId")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnName("entity_id")
                        .HasColumnType("character varying(40)");

                    b.Property<string>("Summary")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnName("summary")
                        .HasColumnType("character varying(1000)");

                    b.Property<string>("UserName")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnName("user_name")
                        .HasColumnType("character varying(80)");

                    b.HasKey("Id")
                        .HasName("pk_audit_events");

                    b.HasIndex("CounterId")
                        .HasDatabaseName("ix_audit_events_counter_id");

                    b.HasIndex("Entity", "EntityId", "CreatedAtUtc")
                        .HasDatabaseName("ix_audit_events_entity");

                    b.ToTable("audit_events", t => t.HasCheckConstraint("ck_audit_events_not_blank", "length(trim(entity)) > 0 and length(trim(entity_id)) > 0 and length(trim(action)) > 0"));
                });

            modelBuilder.Entity("Pos.Core.Catalog.Category", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id")
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnName("name")
                        .HasColumnType("character varying(60)");

                    b.Property<int?>("ReturnDays")
                        .HasColumnName("return_days")
                        .HasColumnType("integer");

                    b.Property<int>("SortOrder")
                        .HasColumnName("sort_order")
                        .HasColumnType("integer");

                    b.Property<string>("Tile")
                        .HasMaxLength(20)
                        .HasColumnName("tile")
                        .HasColumnType("character varying(20)");

                    b.HasKey("Id")
                        .HasName("pk_categories");

                    b.HasIndex("Name")
                        .IsUnique()
                        .HasDatabaseName("ux_categories_name");

                    b.ToTable("categories", t => t.HasCheckConstraint("ck_categories_return_days", "return_days is null or return_days >= -1"));
                });

            modelBuilder.Entity("Pos.Core.Catalog.Product", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id")
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<string>("Barcode")
                        .HasMaxLength(32)
                        .HasColumnName("barcode")
                        .HasColumnType("character varying(32)");

                    b.Property<string>("BarcodeKind")
                        .HasMaxLength(10)
                        .HasColumnName("barcode_kind")
                        .HasColumnType("character varying(10)");

                    b.Property<int>("CategoryId")
                        .HasColumnName("category_id")
                        .HasColumnType("integer");

                    b.Property<decimal?>("Cost")
                        .HasColumnName("cost")
                        .HasColumnType("numeric(12,2)");

                    b.Property<string>("GenericName")
                        .HasMaxLength(80)
                        .HasColumnName("generic_name")
                        .HasColumnType("character varying(80)");

                    b.Property<bool>("IsActive")
                        .HasColumnName("is_active")
                        .HasColumnType("boolean");

                    b.Property<decimal?>("LowStockLevel")
                        .HasColumnName("low_stock_level")
                        .HasColumnType("numeric(12,3)");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnName("name")
                        .HasColumnType("character varying(120)");

                    b.Property<decimal>("Price")
                        .HasColumnName("price")
                        .HasColumnType("numeric(12,2)");

                    b.Property<string>("RackLocation")
                        .HasMaxLength(20)
                        .HasColumnName("rack_location")
                        .HasColumnType("character varying(20)");

                    b.Property<long>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(0L)
                        .HasColumnName("edit_version")
                        .HasColumnType("bigint");

                    b.Property<decimal>("StockQty")
                        .HasColumnName("stock_qty")
                        .HasColumnType("numeric(12,3)");

                    b.Property<bool>("TrackExpiry")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(false)
                        .HasColumnName("track_expiry")
                        .HasColumnType("boolean");

                    b.Property<string>("Unit")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnName("unit")
                        .HasColumnType("character varying(10)");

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
                        .HasColumnName("id")
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<string>("Barcode")
                        .HasMaxLength(32)
                        .HasColumnName("barcode")
                        .HasColumnType("character varying(32)");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnName("name")
                        .HasColumnType("character varying(10)");

                    b.Property<decimal>("Price")
                        .HasColumnName("price")
                        .HasColumnType("numeric(12,2)");

                    b.Property<bool>("PriceTyped")
                        .HasColumnName("price_typed")
                        .HasColumnType("boolean");

                    b.Property<int>("ProductId")
                        .HasColumnName("product_id")
                        .HasColumnType("integer");

                    b.Property<int>("Tablets")
                        .HasColumnName("tablets")
                        .HasColumnType("integer");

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
                        .HasColumnName("id")
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnName("name")
                        .HasColumnType("character varying(20)");

                    b.HasKey("Id")
                        .HasName("pk_racks");

                    b.HasIndex("Name")
                        .IsUnique()
                        .HasDatabaseName("ux_racks_name");

                    b.ToTable("racks");
                });

            modelBuilder.Entity("Pos.Core.Catalog.StoreBarcodeSequence", b =>
                {
                    b.Property<int>("Id")
                        .HasColumnName("id")
                        .HasColumnType("integer");

                    b.Property<long>("NextValue")
                        .HasColumnName("next_value")
                        .HasColumnType("bigint");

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
                        .HasColumnName("id")
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<int>("CounterId")
                        .HasColumnName("counter_id")
                        .HasColumnType("integer");

                    b.Property<DateTime>("CreatedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("created_at")
                        .HasColumnType("timestamp with time zone")
                        .HasDefaultValueSql("clock_timestamp()");

                    b.Property<decimal>("Delta")
                        .HasColumnName("delta")
                        .HasColumnType("numeric(12,3)");

                    b.Property<long?>("GoodsReceiptId")
                        .HasColumnName("goods_receipt_id")
                        .HasColumnType("bigint");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnName("kind")
                        .HasColumnType("character varying(10)");

                    b.Property<string>("Note")
                        .HasMaxLength(250)
                        .HasColumnName("note")
                        .HasColumnType("character varying(250)");

                    b.Property<int>("ProductId")
                        .HasColumnName("product_id")
                        .HasColumnType("integer");

                    b.Property<decimal>("QtyAfter")
                        .HasColumnName("qty_after")
                        .HasColumnType("numeric(12,3)");

                    b.Property<decimal>("QtyBefore")
                        .HasColumnName("qty_before")
                        .HasColumnType("numeric(12,3)");

                    b.Property<string>("Reason")
                        .HasMaxLength(60)
                        .HasColumnName("reason")
                        .HasColumnType("character varying(60)");

                    b.Property<long?>("SaleId")
                        .HasColumnName("sale_id")
                        .HasColumnType("bigint");

                    b.Property<long?>("SupplierReturnId")
                        .HasColumnName("supplier_return_id")
                        .HasColumnType("bigint");

                    b.Property<string>("UserName")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnName("user_name")
                        .HasColumnType("character varying(80)");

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
                        .HasColumnName("id")
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<string>("Barcode")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnName("barcode")
                        .HasColumnType("character varying(32)");

                    b.Property<int>("ConfirmedPrinted")
                        .HasColumnName("confirmed_printed")
                        .HasColumnType("integer");

                    b.Property<int>("CounterId")
                        .HasColumnName("counter_id")
                        .HasColumnType("integer");

                    b.Property<DateTime>("CreatedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("created_at")
                        .HasColumnType("timestamp with time zone")
                        .HasDefaultValueSql("clock_timestamp()");

                    b.Property<string>("LabelSize")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnName("label_size")
                        .HasColumnType("character varying(40)");

                    b.Property<string>("Printer")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnName("printer")
                        .HasColumnType("character varying(200)");

                    b.Property<int>("ProductId")
                        .HasColumnName("product_id")
                        .HasColumnType("integer");

                    b.Property<int>("Requested")
                        .HasColumnName("requested")
                        .HasColumnType("integer");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnName("status")
                        .HasColumnType("character varying(10)");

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
                        .HasColumnName("id")
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<decimal>("Amount")
                        .HasColumnName("amount")
                        .HasColumnType("numeric(12,2)");

                    b.Property<string>("NameSnapshot")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnName("name_snapshot")
                        .HasColumnType("character varying(120)");

                    b.Property<int>("ProductId")
                        .HasColumnName("product_id")
                        .HasColumnType("integer");

                    b.Property<decimal>("Qty")
                        .HasColumnName("qty")
                        .HasColumnType("numeric(12,3)");

                    b.Property<bool>("Restocked")
                        .HasColumnName("restocked")
                        .HasColumnType("boolean");

                    b.Property<long>("ReturnId")
                        .HasColumnName("return_id")
                        .HasColumnType("bigint");

                    b.Property<long>("SaleLineId")
                        .HasColumnName("sale_line_id")
                        .HasColumnType("bigint");

                    b.Property<decimal>("UnitRefund")
                        .HasColumnName("unit_refund")
                        .HasColumnType("numeric(12,2)");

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
                        .HasColumnName("id")
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<string>("BillNo")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnName("bill_no")
                        .HasColumnType("character varying(20)");

                    b.Property<decimal>("CashReceived")
                        .HasColumnName("cash_received")
                        .HasColumnType("numeric(12,2)");

                    b.Property<string>("Cashier")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnName("cashier")
                        .HasColumnType("character varying(80)");

                    b.Property<decimal>("Change")
                        .HasColumnName("change")
                        .HasColumnType("numeric(12,2)");

                    b.Property<int>("CounterId")
                        .HasColumnName("counter_id")
                        .HasColumnType("integer");

                    b.Property<DateTime>("CreatedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("created_at")
                        .HasColumnType("timestamp with time zone")
                        .HasDefaultValueSql("clock_timestamp()");

                    b.Property<decimal>("Discount")
                        .HasColumnName("discount")
                        .HasColumnType("numeric(12,2)");

                    b.Property<DateTime?>("ReceiptPrintedAtUtc")
                        .HasColumnName("receipt_printed_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<decimal>("ReturnCredit")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(0m)
                        .HasColumnName("return_credit")
                        .HasColumnType("numeric(12,2)");

                    b.Property<decimal>("Subtotal")
                        .HasColumnName("subtotal")
                        .HasColumnType("numeric(12,2)");

                    b.Property<decimal>("Total")
                        .HasColumnName("total")
                        .HasColumnType("numeric(12,2)");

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
                            t.HasCheckConstraint("ck_sales_amounts_non_negative", "subtotal >= 0 and discount >= 0 and total >= 0 and cash_received >= 0 and change >= 0 and return_credit >= 0");

                            t.HasCheckConstraint("ck_sales_change", "change = cash_received + return_credit - total");

                            t.HasCheckConstraint("ck_sales_total", "total = subtotal - discount");
                        });
                });

            modelBuilder.Entity("Pos.Core.Sales.SaleLine", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id")
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<decimal>("Amount")
                        .HasColumnName("amount")
                        .HasColumnType("numeric(12,2)");

                    b.Property<string>("NameSnapshot")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnName("name_snapshot")
                        .HasColumnType("character varying(120)");

                    b.Property<string>("PackRows")
                        .HasMaxLength(200)
                        .HasColumnName("pack_rows")
                        .HasColumnType("character varying(200)");

                    b.Property<string>("PackText")
                        .HasMaxLength(80)
                        .HasColumnName("pack_text")
                        .HasColumnType("character varying(80)");

                    b.Property<int>("ProductId")
                        .HasColumnName("product_id")
                        .HasColumnType("integer");

                    b.Property<decimal>("Qty")
                        .HasColumnName("qty")
                        .HasColumnType("numeric(12,3)");

                    b.Property<long>("SaleId")
                        .HasColumnName("sale_id")
                        .HasColumnType("bigint");

                    b.Property<decimal>("UnitPrice")
                        .HasColumnName("unit_price")
                        .HasColumnType("numeric(12,2)");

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

            modelBuilder.Entity("Pos.Core.Sales.SaleReturn", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id")
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<string>("BillNo")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnName("bill_no")
                        .HasColumnType("character varying(20)");

                    b.Property<string>("Cashier")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnName("cashier")
                        .HasColumnType("character varying(80)");

                    b.Property<int>("CounterId")
                        .HasColumnName("counter_id")
                        .HasColumnType("integer");

                    b.Property<DateTime>("CreatedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("created_at")
                        .HasColumnType("timestamp with time zone")
                        .HasDefaultValueSql("clock_timestamp()");

                    b.Property<long?>("ExchangeSaleId")
                        .HasColumnName("exchange_sale_id")
                        .HasColumnType("bigint");

                    b.Property<string>("Reason")
                        .HasMaxLength(200)
                        .HasColumnName("reason")
                        .HasColumnType("character varying(200)");

                    b.Property<DateTime?>("ReceiptPrintedAtUtc")
                        .HasColumnName("receipt_printed_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<decimal>("RefundTotal")
                        .HasColumnName("refund_total")
                        .HasColumnType("numeric(12,2)");

                    b.Property<string>("ReturnNo")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnName("return_no")
                        .HasColumnType("character varying(20)");

                    b.Property<long>("SaleId")
                        .HasColumnName("sale_id")
                        .HasColumnType("bigint");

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

                    b.ToTable("returns", t => t.HasCheckConstraint("ck_returns_refund_non_negative", "refund_total >= 0"));
                });

            modelBuilder.Entity("Pos.Core.Settings.Counter", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id")
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<string>("LabelLanguage")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(8)
                        .HasColumnName("label_language")
                        .HasColumnType("character varying(8)")
                        .HasDefaultValue("tspl");

                    b.Property<decimal>("LabelOffsetXMm")
                        .ValueGeneratedOnAdd()
                        .HasPrecision(3, 1)
                        .HasColumnName("label_offset_x_mm")
                        .HasColumnType("numeric(3,1)")
                        .HasDefaultValue(0m);

                    b.Property<decimal>("LabelOffsetYMm")
                        .ValueGeneratedOnAdd()
                        .HasPrecision(3, 1)
                        .HasColumnName("label_offset_y_mm")
                        .HasColumnType("numeric(3,1)")
                        .HasDefaultValue(0m);

                    b.Property<string>("LabelPrinter")
                        .HasMaxLength(200)
                        .HasColumnName("label_printer")
                        .HasColumnType("character varying(200)");

                    b.Property<bool>("LabelShowsStoreName")
                        .HasColumnName("label_shows_store_name")
                        .HasColumnType("boolean");

                    b.Property<string>("LabelSize")
                        .HasMaxLength(40)
                        .HasColumnName("label_size")
                        .HasColumnType("character varying(40)");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnName("name")
                        .HasColumnType("character varying(60)");

                    b.Property<long>("NextBillSeq")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(1L)
                        .HasColumnName("next_bill_seq")
                        .HasColumnType("bigint");

                    b.Property<long>("NextReceiptSeq")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(1L)
                        .HasColumnName("next_receipt_seq")
                        .HasColumnType("bigint");

                    b.Property<long>("NextReturnSeq")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(1L)
                        .HasColumnName("next_return_seq")
                        .HasColumnType("bigint");

                    b.Property<long>("NextSupplierReturnSeq")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(1L)
                        .HasColumnName("next_supplier_return_seq")
                        .HasColumnType("bigint");

                    b.Property<int>("Number")
                        .HasColumnName("number")
                        .HasColumnType("integer");

                    b.Property<int>("PaperMm")
                        .HasColumnName("paper_mm")
                        .HasColumnType("integer");

                    b.Property<string>("ReceiptPrintMethod")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(16)
                        .HasColumnName("receipt_print_method")
                        .HasColumnType("character varying(16)")
                        .HasDefaultValue("escpos");

                    b.Property<string>("ReceiptPrinter")
                        .HasMaxLength(200)
                        .HasColumnName("receipt_printer")
                        .HasColumnType("character varying(200)");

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
                        .HasColumnName("id")
                        .HasColumnType("integer");

                    b.Property<string>("Address")
                        .HasMaxLength(250)
                        .HasColumnName("address")
                        .HasColumnType("character varying(250)");

                    b.Property<bool>("AllowDiscount")
                        .HasColumnName("allow_discount")
                        .HasColumnType("boolean");

                    b.Property<string>("BusinessFeatures")
                        .HasMaxLength(2000)
                        .HasColumnName("business_features")
                        .HasColumnType("character varying(2000)");

                    b.Property<string>("BusinessType")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(30)
                        .HasColumnName("business_type")
                        .HasColumnType("character varying(30)")
                        .HasDefaultValue("general");

                    b.Property<string>("Currency")
                        .IsRequired()
                        .HasMaxLength(3)
                        .HasColumnName("currency")
                        .HasColumnType("character varying(3)");

                    b.Property<int>("DefaultReturnDays")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(7)
                        .HasColumnName("default_return_days")
                        .HasColumnType("integer");

                    b.Property<int>("ExpiryWarnDays")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(30)
                        .HasColumnName("expiry_warn_days")
                        .HasColumnType("integer");

                    b.Property<bool>("IsSampleData")
                        .HasColumnName("is_sample_data")
                        .HasColumnType("boolean");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnName("name")
                        .HasColumnType("character varying(120)");

                    b.Property<string>("Phone")
                        .HasMaxLength(40)
                        .HasColumnName("phone")
                        .HasColumnType("character varying(40)");

                    b.Property<bool>("PrintReceiptByDefault")
                        .HasColumnName("print_receipt_by_default")
                        .HasColumnType("boolean");

                    b.Property<int>("ReceiptCopies")
                        .HasColumnName("receipt_copies")
                        .HasColumnType("integer");

                    b.Property<string>("ReceiptFooter")
                        .HasMaxLength(200)
                        .HasColumnName("receipt_footer")
                        .HasColumnType("character varying(200)");

                    b.Property<string>("ReceiptHeader1")
                        .HasMaxLength(64)
                        .HasColumnName("receipt_header1")
                        .HasColumnType("character varying(64)");

                    b.Property<string>("ReceiptHeader2")
                        .HasMaxLength(64)
                        .HasColumnName("receipt_header2")
                        .HasColumnType("character varying(64)");

                    b.Property<string>("ReceiptHeader3")
                        .HasMaxLength(64)
                        .HasColumnName("receipt_header3")
                        .HasColumnType("character varying(64)");

                    b.Property<byte[]>("ReceiptLogo")
                        .HasColumnName("receipt_logo")
                        .HasColumnType("bytea");

                    b.Property<string>("RefundDiscountMode")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(8)
                        .HasColumnName("refund_discount_mode")
                        .HasColumnType("character varying(8)")
                        .HasDefaultValue("share");

                    b.Property<bool>("ScanSound")
                        .HasColumnName("scan_sound")
                        .HasColumnType("boolean");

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
                        .HasColumnName("id")
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<DateTime>("CreatedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("created_at")
                        .HasColumnType("timestamp with time zone")
                        .HasDefaultValueSql("clock_timestamp()");

                    b.Property<bool>("IsActive")
                        .HasColumnName("is_active")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsOwner")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(false)
                        .HasColumnName("is_owner")
                        .HasColumnType("boolean");

                    b.Property<string>("Language")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(8)
                        .HasColumnName("language")
                        .HasColumnType("character varying(8)")
                        .HasDefaultValue("english");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnName("name")
                        .HasColumnType("character varying(40)");

                    b.Property<string>("PinHash")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnName("pin_hash")
                        .HasColumnType("character varying(200)");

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
                        .HasColumnName("id")
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<Guid>("ClientKey")
                        .HasColumnName("client_key")
                        .HasColumnType("uuid");

                    b.Property<int>("CounterId")
                        .HasColumnName("counter_id")
                        .HasColumnType("integer");

                    b.Property<DateTime>("CreatedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("created_at")
                        .HasColumnType("timestamp with time zone")
                        .HasDefaultValueSql("clock_timestamp()");

                    b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnName("created_by")
                        .HasColumnType("character varying(80)");

                    b.Property<DateOnly?>("InvoiceDate")
                        .HasColumnName("invoice_date")
                        .HasColumnType("date");

                    b.Property<string>("InvoiceNo")
                        .HasMaxLength(40)
                        .HasColumnName("invoice_no")
                        .HasColumnType("character varying(40)");

                    b.Property<string>("Notes")
                        .HasMaxLength(500)
                        .HasColumnName("notes")
                        .HasColumnType("character varying(500)");

                    b.Property<DateTime?>("PostedAtUtc")
                        .HasColumnName("posted_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("PostedBy")
                        .HasMaxLength(80)
                        .HasColumnName("posted_by")
                        .HasColumnType("character varying(80)");

                    b.Property<string>("ReceiptNo")
                        .HasMaxLength(20)
                        .HasColumnName("receipt_no")
                        .HasColumnType("character varying(20)");

                    b.Property<long?>("ReplacesReturnId")
                        .HasColumnName("replaces_return_id")
                        .HasColumnType("bigint");

                    b.Property<string>("ReverseReason")
                        .HasMaxLength(200)
                        .HasColumnName("reverse_reason")
                        .HasColumnType("character varying(200)");

                    b.Property<DateTime?>("ReversedAtUtc")
                        .HasColumnName("reversed_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("ReversedBy")
                        .HasMaxLength(80)
                        .HasColumnName("reversed_by")
                        .HasColumnType("character varying(80)");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnName("status")
                        .HasColumnType("character varying(10)");

                    b.Property<int>("SupplierId")
                        .HasColumnName("supplier_id")
                        .HasColumnType("integer");

                    b.Property<decimal>("Total")
                        .HasColumnName("total")
                        .HasColumnType("numeric(12,2)");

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
                        .HasColumnName("id")
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<decimal>("Amount")
                        .HasColumnName("amount")
                        .HasColumnType("numeric(12,2)");

                    b.Property<string>("BatchNo")
                        .HasMaxLength(40)
                        .HasColumnName("batch_no")
                        .HasColumnType("character varying(40)");

                    b.Property<int>("Bonus")
                        .HasColumnName("bonus")
                        .HasColumnType("integer");

                    b.Property<decimal>("Cost")
                        .HasColumnName("cost")
                        .HasColumnType("numeric(12,2)");

                    b.Property<DateOnly?>("ExpiryDate")
                        .HasColumnName("expiry_date")
                        .HasColumnType("date");

                    b.Property<int>("LineNo")
                        .HasColumnName("line_no")
                        .HasColumnType("integer");

                    b.Property<string>("NameSnapshot")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnName("name_snapshot")
                        .HasColumnType("character varying(120)");

                    b.Property<int>("PackSize")
                        .HasColumnName("pack_size")
                        .HasColumnType("integer");

                    b.Property<int>("ProductId")
                        .HasColumnName("product_id")
                        .HasColumnType("integer");

                    b.Property<int>("Qty")
                        .HasColumnName("qty")
                        .HasColumnType("integer");

                    b.Property<long>("ReceiptId")
                        .HasColumnName("receipt_id")
                        .HasColumnType("bigint");

                    b.Property<int>("Rejected")
                        .HasColumnName("rejected")
                        .HasColumnType("integer");

                    b.Property<int>("StockQty")
                        .HasColumnName("stock_qty")
                        .HasColumnType("integer");

                    b.Property<string>("SupplierItemCode")
                        .HasMaxLength(40)
                        .HasColumnName("supplier_item_code")
                        .HasColumnType("character varying(40)");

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
                        .HasColumnName("id")
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<string>("Address")
                        .HasMaxLength(200)
                        .HasColumnName("address")
                        .HasColumnType("character varying(200)");

                    b.Property<string>("City")
                        .HasMaxLength(60)
                        .HasColumnName("city")
                        .HasColumnType("character varying(60)");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnName("code")
                        .HasColumnType("character varying(12)");

                    b.Property<string>("ContactPerson")
                        .HasMaxLength(80)
                        .HasColumnName("contact_person")
                        .HasColumnType("character varying(80)");

                    b.Property<DateTime>("CreatedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("created_at")
                        .HasColumnType("timestamp with time zone")
                        .HasDefaultValueSql("clock_timestamp()");

                    b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnName("created_by")
                        .HasColumnType("character varying(80)");

                    b.Property<int?>("CreditDays")
                        .HasColumnName("credit_days")
                        .HasColumnType("integer");

                    b.Property<string>("Email")
                        .HasMaxLength(120)
                        .HasColumnName("email")
                        .HasColumnType("character varying(120)");

                    b.Property<bool>("IsActive")
                        .HasColumnName("is_active")
                        .HasColumnType("boolean");

                    b.Property<string>("Mobile")
                        .HasMaxLength(20)
                        .HasColumnName("mobile")
                        .HasColumnType("character varying(20)");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnName("name")
                        .HasColumnType("character varying(120)");

                    b.Property<string>("Notes")
                        .HasMaxLength(500)
                        .HasColumnName("notes")
                        .HasColumnType("character varying(500)");

                    b.Property<string>("Ntn")
                        .HasMaxLength(20)
                        .HasColumnName("ntn")
                        .HasColumnType("character varying(20)");

                    b.Property<string>("OtherPhone")
                        .HasMaxLength(20)
                        .HasColumnName("other_phone")
                        .HasColumnType("character varying(20)");

                    b.Property<long>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(0L)
                        .HasColumnName("edit_version")
                        .HasColumnType("bigint");

                    b.Property<string>("Strn")
                        .HasMaxLength(20)
                        .HasColumnName("strn")
                        .HasColumnType("character varying(20)");

                    b.Property<string>("Terms")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnName("terms")
                        .HasColumnType("character varying(8)");

                    b.Property<DateTime?>("UpdatedAtUtc")
                        .HasColumnName("updated_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("UpdatedBy")
                        .HasMaxLength(80)
                        .HasColumnName("updated_by")
                        .HasColumnType("character varying(80)");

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
                        .HasColumnName("id")
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<decimal>("Amount")
                        .HasColumnName("amount")
                        .HasColumnType("numeric(12,2)");

                    b.Property<Guid>("ClientKey")
                        .HasColumnName("client_key")
                        .HasColumnType("uuid");

                    b.Property<int>("CounterId")
                        .HasColumnName("counter_id")
                        .HasColumnType("integer");

                    b.Property<DateTime>("CreatedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("created_at")
                        .HasColumnType("timestamp with time zone")
                        .HasDefaultValueSql("clock_timestamp()");

                    b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnName("created_by")
                        .HasColumnType("character varying(80)");

                    b.Property<DateOnly?>("DueDate")
                        .HasColumnName("due_date")
                        .HasColumnType("date");

                    b.Property<DateOnly>("EntryDate")
                        .HasColumnName("entry_date")
                        .HasColumnType("date");

                    b.Property<long?>("GoodsReceiptId")
                        .HasColumnName("goods_receipt_id")
                        .HasColumnType("bigint");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnName("kind")
                        .HasColumnType("character varying(10)");

                    b.Property<string>("Method")
                        .HasMaxLength(10)
                        .HasColumnName("method")
                        .HasColumnType("character varying(10)");

                    b.Property<string>("Note")
                        .HasMaxLength(200)
                        .HasColumnName("note")
                        .HasColumnType("character varying(200)");

                    b.Property<string>("Reference")
                        .HasMaxLength(60)
                        .HasColumnName("reference")
                        .HasColumnType("character varying(60)");

                    b.Property<long?>("ReversesEntryId")
                        .HasColumnName("reverses_entry_id")
                        .HasColumnType("bigint");

                    b.Property<int>("SupplierId")
                        .HasColumnName("supplier_id")
                        .HasColumnType("integer");

                    b.Property<long?>("SupplierReturnId")
                        .HasColumnName("supplier_return_id")
                        .HasColumnType("bigint");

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
                        .HasColumnName("id")
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<decimal>("LastCost")
                        .HasColumnName("last_cost")
                        .HasColumnType("numeric(12,2)");

                    b.Property<DateTime>("LastReceivedAtUtc")
                        .HasColumnName("last_received_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("PackSize")
                        .HasColumnName("pack_size")
                        .HasColumnType("integer");

                    b.Property<int>("ProductId")
                        .HasColumnName("product_id")
                        .HasColumnType("integer");

                    b.Property<int>("SupplierId")
                        .HasColumnName("supplier_id")
                        .HasColumnType("integer");

                    b.Property<string>("SupplierItemCode")
                        .HasMaxLength(40)
                        .HasColumnName("supplier_item_code")
                        .HasColumnType("character varying(40)");

                    b.HasKey("Id")
                        .HasName("pk_supplier_products");

                    b.HasIndex("ProductId")
                        .HasDatabaseName("ix_supplier_products_product_id");

                    b.HasIndex("SupplierId", "ProductId")
                        .IsUnique()
                        .HasDatabaseName("ux_supplier_products_pair");

                    b.ToTable("supplier_products", t => t.HasCheckConstraint("ck_supplier_products_values", "pack_size between 1 and 10000 and last_cost >= 0"));
                });

            modelBuilder.Entity("Pos.Core.Suppliers.SupplierReturn", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id")
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<decimal?>("AgreedAmount")
                        .HasColumnName("agreed_amount")
                        .HasColumnType("numeric(12,2)");

                    b.Property<string>("CancelReason")
                        .HasMaxLength(200)
                        .HasColumnName("cancel_reason")
                        .HasColumnType("character varying(200)");

                    b.Property<DateTime?>("CancelledAtUtc")
                        .HasColumnName("cancelled_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("CancelledBy")
                        .HasMaxLength(80)
                        .HasColumnName("cancelled_by")
                        .HasColumnType("character varying(80)");

                    b.Property<decimal>("ClaimTotal")
                        .HasColumnName("claim_total")
                        .HasColumnType("numeric(12,2)");

                    b.Property<Guid>("ClientKey")
                        .HasColumnName("client_key")
                        .HasColumnType("uuid");

                    b.Property<string>("CollectedBy")
                        .HasMaxLength(80)
                        .HasColumnName("collected_by")
                        .HasColumnType("character varying(80)");

                    b.Property<int>("CounterId")
                        .HasColumnName("counter_id")
                        .HasColumnType("integer");

                    b.Property<DateTime>("CreatedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("created_at")
                        .HasColumnType("timestamp with time zone")
                        .HasDefaultValueSql("clock_timestamp()");

                    b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnName("created_by")
                        .HasColumnType("character varying(80)");

                    b.Property<DateTime?>("DecidedAtUtc")
                        .HasColumnName("decided_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("DecidedBy")
                        .HasMaxLength(80)
                        .HasColumnName("decided_by")
                        .HasColumnType("character varying(80)");

                    b.Property<string>("Decision")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnName("decision")
                        .HasColumnType("character varying(12)");

                    b.Property<string>("DecisionNote")
                        .HasMaxLength(200)
                        .HasColumnName("decision_note")
                        .HasColumnType("character varying(200)");

                    b.Property<DateTime?>("HandedOverAtUtc")
                        .HasColumnName("handed_over_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("HandedOverBy")
                        .HasMaxLength(80)
                        .HasColumnName("handed_over_by")
                        .HasColumnType("character varying(80)");

                    b.Property<string>("Notes")
                        .HasMaxLength(500)
                        .HasColumnName("notes")
                        .HasColumnType("character varying(500)");

                    b.Property<string>("Outcome")
                        .HasMaxLength(12)
                        .HasColumnName("outcome")
                        .HasColumnType("character varying(12)");

                    b.Property<string>("ReturnNo")
                        .HasMaxLength(20)
                        .HasColumnName("return_no")
                        .HasColumnType("character varying(20)");

                    b.Property<DateTime?>("SetAsideAtUtc")
                        .HasColumnName("set_aside_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("SetAsideBy")
                        .HasMaxLength(80)
                        .HasColumnName("set_aside_by")
                        .HasColumnType("character varying(80)");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnName("status")
                        .HasColumnType("character varying(12)");

                    b.Property<int>("SupplierId")
                        .HasColumnName("supplier_id")
                        .HasColumnType("integer");

                    b.Property<string>("SupplierRef")
                        .HasMaxLength(60)
                        .HasColumnName("supplier_ref")
                        .HasColumnType("character varying(60)");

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
                        .HasColumnName("id")
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<decimal>("Amount")
                        .HasColumnName("amount")
                        .HasColumnType("numeric(12,2)");

                    b.Property<string>("BatchNo")
                        .HasMaxLength(40)
                        .HasColumnName("batch_no")
                        .HasColumnType("character varying(40)");

                    b.Property<DateOnly?>("ExpiryDate")
                        .HasColumnName("expiry_date")
                        .HasColumnType("date");

                    b.Property<int>("LineNo")
                        .HasColumnName("line_no")
                        .HasColumnType("integer");

                    b.Property<string>("NameSnapshot")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnName("name_snapshot")
                        .HasColumnType("character varying(120)");

                    b.Property<int>("ProductId")
                        .HasColumnName("product_id")
                        .HasColumnType("integer");

                    b.Property<int>("Qty")
                        .HasColumnName("qty")
                        .HasColumnType("integer");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnName("reason")
                        .HasColumnType("character varying(12)");

                    b.Property<long?>("ReceiptLineId")
                        .HasColumnName("receipt_line_id")
                        .HasColumnType("bigint");

                    b.Property<long>("ReturnId")
                        .HasColumnName("return_id")
                        .HasColumnType("bigint");

                    b.Property<decimal>("UnitValue")
                        .HasColumnName("unit_value")
                        .HasColumnType("numeric(12,2)");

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
                        .HasColumnName("id")
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<DateTime>("ChangedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("changed_at")
                        .HasColumnType("timestamp with time zone")
                        .HasDefaultValueSql("clock_timestamp()");

                    b.Property<string>("Data")
                        .HasColumnName("data")
                        .HasColumnType("jsonb");

                    b.Property<bool>("Deleted")
                        .HasColumnName("deleted")
                        .HasColumnType("boolean");

                    b.Property<string>("Entity")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnName("entity")
                        .HasColumnType("character varying(40)");

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnName("key")
                        .HasColumnType("character varying(80)");

                    b.HasKey("Id")
                        .HasName("pk_sync_outbox");

                    b.HasIndex("Entity", "Key")
                        .HasDatabaseName("ix_sync_outbox_entity_key");

                    b.ToTable("sync_outbox");
                });

            modelBuilder.Entity("Pos.Core.Audit.AuditEvent", b =>
                {
                    b.HasOne("Pos.Core.Settings.Counter", null)
                        .WithMany()
                        .HasForeignKey("CounterId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("fk_audit_events_counter");
                });

            modelBuilder.Entity("Pos.Core.Catalog.Product", b =>
                {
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

                    b.HasOne("Pos.Core.Sales.SaleReturn", null)
                        .WithMany("Lines")
                        .HasForeignKey("ReturnId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_return_lines_return");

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

                    b.HasOne("Pos.Core.Suppliers.SupplierReturn", null)
                        .WithMany("Lines")
                        .HasForeignKey("ReturnId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_supplier_return_lines_return");
                });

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
}
