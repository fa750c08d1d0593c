/*
 * The first migration: creates the fifteen base tables (with their keys, checks, indexes and
 * foreign keys) and the barcode sequence's single row, then the change-capture function
 * pos_sync_capture() and one trg_<table>_sync trigger on each base table that cloud backup
 * carries. Every later migration that adds a synced table attaches its own trigger to the same
 * function. Down drops the triggers, the tables and finally the function.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Pos.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class InitialSchema : Migration
    {
        /// <summary>
        /// The base tables listed in CloudRestore.Tables. Each gets a trigger named
        /// trg_&lt;table&gt;_sync; label_jobs and sync_outbox itself are not captured.
        /// </summary>
        private static readonly string[] SyncedTables =
        {
            "store", "counters", "categories", "cashiers", "products", "store_barcode_sequence",
            "sales", "sale_lines", "returns", "return_lines", "suppliers", "stock_movements",
            "audit_events",
        };

        /// <summary>
        /// Row-level change capture for the cloud backup. Each insert, update or delete on a
        /// captured table queues one sync_outbox row: entity is the table name and key the row's
        /// id as text, the same shape the Racks and SupplierLedger backfills and
        /// pos_sync_queue_all write. An insert or update carries the new row as jsonb with
        /// deleted = false; a delete carries deleted = true and no data. CloudRestore runs
        /// "set local pos.sync_restore = 'on'" in its transaction, and while that is in effect
        /// nothing is queued. The triggers fire after the row change, so the return value is
        /// ignored and the function returns null.
        /// </summary>
        private const string SyncCaptureFunctionSql = """
            create or replace function pos_sync_capture() returns trigger language plpgsql as $fn$
            begin
                if current_setting('pos.sync_restore', true) = 'on' then
                    return null;
                end if;
                if tg_op = 'DELETE' then
                    insert into sync_outbox (entity, key, deleted, data)
                    values (tg_table_name, old.id::text, true, null);
                else
                    insert into sync_outbox (entity, key, deleted, data)
                    values (tg_table_name, new.id::text, false, to_jsonb(new));
                end if;
                return null;
            end
            $fn$;
            """;

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "cashiers",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "clock_timestamp()"),
                    is_active = table.Column<bool>(type: "boolean", nullable: false),
                    name = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    pin_hash = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_cashiers", x => x.id);
                    table.CheckConstraint("ck_cashiers_name_not_blank", "length(trim(name)) > 0");
                });

            migrationBuilder.CreateTable(
                name: "categories",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    name = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    return_days = table.Column<int>(type: "integer", nullable: true),
                    sort_order = table.Column<int>(type: "integer", nullable: false),
                    tile = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_categories", x => x.id);
                    table.CheckConstraint("ck_categories_return_days", "return_days is null or return_days >= -1");
                });

            migrationBuilder.CreateTable(
                name: "counters",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    label_language = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false, defaultValue: "tspl"),
                    label_offset_x_mm = table.Column<decimal>(type: "numeric(3,1)", precision: 3, scale: 1, nullable: false, defaultValue: 0.0m),
                    label_offset_y_mm = table.Column<decimal>(type: "numeric(3,1)", precision: 3, scale: 1, nullable: false, defaultValue: 0.0m),
                    label_printer = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    label_shows_store_name = table.Column<bool>(type: "boolean", nullable: false),
                    label_size = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    name = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    next_bill_seq = table.Column<long>(type: "bigint", nullable: false, defaultValue: 1L),
                    next_return_seq = table.Column<long>(type: "bigint", nullable: false, defaultValue: 1L),
                    number = table.Column<int>(type: "integer", nullable: false),
                    paper_mm = table.Column<int>(type: "integer", nullable: false),
                    receipt_printer = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_counters", x => x.id);
                    table.CheckConstraint("ck_counters_label_language", "label_language in ('tspl', 'zpl')");
                    table.CheckConstraint("ck_counters_label_offsets", "label_offset_x_mm between -3 and 3 and label_offset_y_mm between -3 and 3");
                    table.CheckConstraint("ck_counters_next_bill_seq", "next_bill_seq between 1 and 1000000");
                    table.CheckConstraint("ck_counters_next_return_seq", "next_return_seq between 1 and 1000000");
                    table.CheckConstraint("ck_counters_number", "number between 1 and 99");
                    table.CheckConstraint("ck_counters_paper_mm", "paper_mm in (58, 80)");
                });

            migrationBuilder.CreateTable(
                name: "store",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false),
                    address = table.Column<string>(type: "character varying(250)", maxLength: 250, nullable: true),
                    allow_discount = table.Column<bool>(type: "boolean", nullable: false),
                    currency = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: false),
                    default_return_days = table.Column<int>(type: "integer", nullable: false, defaultValue: 7),
                    expiry_warn_days = table.Column<int>(type: "integer", nullable: false, defaultValue: 30),
                    is_sample_data = table.Column<bool>(type: "boolean", nullable: false),
                    name = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    phone = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    print_receipt_by_default = table.Column<bool>(type: "boolean", nullable: false),
                    receipt_copies = table.Column<int>(type: "integer", nullable: false),
                    receipt_header1 = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    receipt_header2 = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    receipt_header3 = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    refund_discount_mode = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false, defaultValue: "share")
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_store", x => x.id);
                    table.CheckConstraint("ck_store_default_return_days", "default_return_days >= -1");
                    table.CheckConstraint("ck_store_expiry_warn_days", "expiry_warn_days between 1 and 365");
                    table.CheckConstraint("ck_store_receipt_copies", "receipt_copies between 1 and 5");
                    table.CheckConstraint("ck_store_single_row", "id = 1");
                });

            migrationBuilder.CreateTable(
                name: "store_barcode_sequence",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false),
                    next_value = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_store_barcode_sequence", x => x.id);
                    table.CheckConstraint("ck_store_barcode_sequence_range", "next_value between 1 and 99999999");
                    table.CheckConstraint("ck_store_barcode_sequence_single_row", "id = 1");
                });

            migrationBuilder.CreateTable(
                name: "suppliers",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    address = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    city = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    code = table.Column<string>(type: "character varying(12)", maxLength: 12, nullable: false),
                    contact_person = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "clock_timestamp()"),
                    created_by = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                    credit_days = table.Column<int>(type: "integer", nullable: true),
                    email = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    is_active = table.Column<bool>(type: "boolean", nullable: false),
                    mobile = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    name = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    notes = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ntn = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    other_phone = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    edit_version = table.Column<long>(type: "bigint", nullable: false, defaultValue: 0L),
                    strn = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    terms = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                    updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    updated_by = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_suppliers", x => x.id);
                    table.CheckConstraint("ck_suppliers_credit_days", "(terms = 'credit') = (credit_days is not null) and (credit_days is null or credit_days between 1 and 365)");
                    table.CheckConstraint("ck_suppliers_name_not_blank", "length(trim(name)) > 0");
                    table.CheckConstraint("ck_suppliers_terms_values", "terms in ('cash', 'credit')");
                });

            migrationBuilder.CreateTable(
                name: "sync_outbox",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    changed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "clock_timestamp()"),
                    data = table.Column<string>(type: "jsonb", nullable: true),
                    deleted = table.Column<bool>(type: "boolean", nullable: false),
                    entity = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    key = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_sync_outbox", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "products",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    category_id = table.Column<int>(type: "integer", nullable: false),
                    barcode = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    barcode_kind = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    cost = table.Column<decimal>(type: "numeric(12,2)", nullable: true),
                    is_active = table.Column<bool>(type: "boolean", nullable: false),
                    low_stock_level = table.Column<decimal>(type: "numeric(12,3)", nullable: true),
                    name = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    price = table.Column<decimal>(type: "numeric(12,2)", nullable: false),
                    edit_version = table.Column<long>(type: "bigint", nullable: false, defaultValue: 0L),
                    stock_qty = table.Column<decimal>(type: "numeric(12,3)", nullable: false),
                    track_expiry = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false),
                    unit = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_products", x => x.id);
                    table.CheckConstraint("ck_products_barcode_kind", "(barcode is null) = (barcode_kind is null)");
                    table.CheckConstraint("ck_products_barcode_kind_values", "barcode_kind in ('maker', 'store')");
                    table.CheckConstraint("ck_products_barcode_not_blank", "barcode is null or length(trim(barcode)) > 0");
                    table.CheckConstraint("ck_products_cost_non_negative", "cost is null or cost >= 0");
                    table.CheckConstraint("ck_products_low_stock_level", "low_stock_level is null or low_stock_level >= 0");
                    table.CheckConstraint("ck_products_price_positive", "price > 0");
                    table.CheckConstraint("ck_products_unit_values", "unit in ('piece', 'pack', 'dozen', 'kg', 'litre')");
                    table.ForeignKey(
                        name: "fk_products_category",
                        column: x => x.category_id,
                        principalTable: "categories",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "audit_events",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    action = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    counter_id = table.Column<int>(type: "integer", nullable: false),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "clock_timestamp()"),
                    entity = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    entity_id = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    summary = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: false),
                    user_name = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_audit_events", x => x.id);
                    table.CheckConstraint("ck_audit_events_not_blank", "length(trim(entity)) > 0 and length(trim(entity_id)) > 0 and length(trim(action)) > 0");
                    table.ForeignKey(
                        name: "fk_audit_events_counter",
                        column: x => x.counter_id,
                        principalTable: "counters",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "sales",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    counter_id = table.Column<int>(type: "integer", nullable: false),
                    bill_no = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    cash_received = table.Column<decimal>(type: "numeric(12,2)", nullable: false),
                    cashier = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                    change = table.Column<decimal>(type: "numeric(12,2)", nullable: false),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "clock_timestamp()"),
                    discount = table.Column<decimal>(type: "numeric(12,2)", nullable: false),
                    receipt_printed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    return_credit = table.Column<decimal>(type: "numeric(12,2)", nullable: false, defaultValue: 0.00m),
                    subtotal = table.Column<decimal>(type: "numeric(12,2)", nullable: false),
                    total = table.Column<decimal>(type: "numeric(12,2)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_sales", x => x.id);
                    table.CheckConstraint("ck_sales_amounts_non_negative", "subtotal >= 0 and discount >= 0 and total >= 0 and cash_received >= 0 and change >= 0 and return_credit >= 0");
                    table.CheckConstraint("ck_sales_change", "change = cash_received + return_credit - total");
                    table.CheckConstraint("ck_sales_total", "total = subtotal - discount");
                    table.ForeignKey(
                        name: "fk_sales_counter",
                        column: x => x.counter_id,
                        principalTable: "counters",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "label_jobs",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    counter_id = table.Column<int>(type: "integer", nullable: false),
                    product_id = table.Column<int>(type: "integer", nullable: false),
                    barcode = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    confirmed_printed = table.Column<int>(type: "integer", nullable: false),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "clock_timestamp()"),
                    label_size = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    printer = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    requested = table.Column<int>(type: "integer", nullable: false),
                    status = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_label_jobs", x => x.id);
                    table.CheckConstraint("ck_label_jobs_confirmed", "confirmed_printed between 0 and requested");
                    table.CheckConstraint("ck_label_jobs_requested", "requested between 1 and 10000");
                    table.CheckConstraint("ck_label_jobs_status_values", "status in ('queued', 'printing', 'paused', 'done', 'cancelled')");
                    table.ForeignKey(
                        name: "fk_label_jobs_counter",
                        column: x => x.counter_id,
                        principalTable: "counters",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_label_jobs_product",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "returns",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    bill_no = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    cashier = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                    counter_id = table.Column<int>(type: "integer", nullable: false),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "clock_timestamp()"),
                    exchange_sale_id = table.Column<long>(type: "bigint", nullable: true),
                    reason = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    receipt_printed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    refund_total = table.Column<decimal>(type: "numeric(12,2)", nullable: false),
                    return_no = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    sale_id = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_returns", x => x.id);
                    table.CheckConstraint("ck_returns_refund_non_negative", "refund_total >= 0");
                    table.ForeignKey(
                        name: "fk_returns_counter",
                        column: x => x.counter_id,
                        principalTable: "counters",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_returns_exchange_sale",
                        column: x => x.exchange_sale_id,
                        principalTable: "sales",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_returns_sale",
                        column: x => x.sale_id,
                        principalTable: "sales",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "sale_lines",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    amount = table.Column<decimal>(type: "numeric(12,2)", nullable: false),
                    name_snapshot = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    product_id = table.Column<int>(type: "integer", nullable: false),
                    qty = table.Column<decimal>(type: "numeric(12,3)", nullable: false),
                    sale_id = table.Column<long>(type: "bigint", nullable: false),
                    unit_price = table.Column<decimal>(type: "numeric(12,2)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_sale_lines", x => x.id);
                    table.CheckConstraint("ck_sale_lines_price_non_negative", "unit_price >= 0 and amount >= 0");
                    table.CheckConstraint("ck_sale_lines_qty_positive", "qty > 0");
                    table.ForeignKey(
                        name: "fk_sale_lines_product",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_sale_lines_sale",
                        column: x => x.sale_id,
                        principalTable: "sales",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "stock_movements",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    counter_id = table.Column<int>(type: "integer", nullable: false),
                    product_id = table.Column<int>(type: "integer", nullable: false),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "clock_timestamp()"),
                    delta = table.Column<decimal>(type: "numeric(12,3)", nullable: false),
                    kind = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    note = table.Column<string>(type: "character varying(250)", maxLength: 250, nullable: true),
                    qty_after = table.Column<decimal>(type: "numeric(12,3)", nullable: false),
                    qty_before = table.Column<decimal>(type: "numeric(12,3)", nullable: false),
                    reason = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    sale_id = table.Column<long>(type: "bigint", nullable: true),
                    user_name = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_stock_movements", x => x.id);
                    table.CheckConstraint("ck_stock_movements_balance", "qty_after = qty_before + delta");
                    table.CheckConstraint("ck_stock_movements_delta_not_zero", "delta <> 0");
                    table.CheckConstraint("ck_stock_movements_kind_values", "kind in ('in', 'out', 'sale', 'return')");
                    table.CheckConstraint("ck_stock_movements_return_positive", "kind <> 'return' or delta > 0");
                    table.CheckConstraint("ck_stock_movements_sale_link", "(kind in ('sale', 'return')) = (sale_id is not null)");
                    table.ForeignKey(
                        name: "fk_stock_movements_counter",
                        column: x => x.counter_id,
                        principalTable: "counters",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_stock_movements_product",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_stock_movements_sale",
                        column: x => x.sale_id,
                        principalTable: "sales",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "return_lines",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    amount = table.Column<decimal>(type: "numeric(12,2)", nullable: false),
                    name_snapshot = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    product_id = table.Column<int>(type: "integer", nullable: false),
                    qty = table.Column<decimal>(type: "numeric(12,3)", nullable: false),
                    restocked = table.Column<bool>(type: "boolean", nullable: false),
                    return_id = table.Column<long>(type: "bigint", nullable: false),
                    sale_line_id = table.Column<long>(type: "bigint", nullable: false),
                    unit_refund = table.Column<decimal>(type: "numeric(12,2)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_return_lines", x => x.id);
                    table.CheckConstraint("ck_return_lines_amounts_non_negative", "unit_refund >= 0 and amount >= 0");
                    table.CheckConstraint("ck_return_lines_qty_positive", "qty > 0");
                    table.ForeignKey(
                        name: "fk_return_lines_product",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_return_lines_return",
                        column: x => x.return_id,
                        principalTable: "returns",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "fk_return_lines_sale_line",
                        column: x => x.sale_line_id,
                        principalTable: "sale_lines",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.InsertData(
                table: "store_barcode_sequence",
                columns: new[] { "id", "next_value" },
                values: new object[] { 1, 1L });

            migrationBuilder.CreateIndex(
                name: "ix_audit_events_counter_id",
                table: "audit_events",
                column: "counter_id");

            migrationBuilder.CreateIndex(
                name: "ix_audit_events_entity",
                table: "audit_events",
                columns: new[] { "entity", "entity_id", "created_at" });

            migrationBuilder.CreateIndex(
                name: "ux_cashiers_name",
                table: "cashiers",
                column: "name",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ux_categories_name",
                table: "categories",
                column: "name",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ux_counters_name",
                table: "counters",
                column: "name",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ux_counters_number",
                table: "counters",
                column: "number",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_label_jobs_counter_id",
                table: "label_jobs",
                column: "counter_id");

            migrationBuilder.CreateIndex(
                name: "ix_label_jobs_product_id",
                table: "label_jobs",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_products_category_id",
                table: "products",
                column: "category_id");

            migrationBuilder.CreateIndex(
                name: "ix_products_name",
                table: "products",
                column: "name");

            migrationBuilder.CreateIndex(
                name: "ux_products_barcode",
                table: "products",
                column: "barcode",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_return_lines_product_id",
                table: "return_lines",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_return_lines_return_id",
                table: "return_lines",
                column: "return_id");

            migrationBuilder.CreateIndex(
                name: "ix_return_lines_sale_line",
                table: "return_lines",
                column: "sale_line_id");

            migrationBuilder.CreateIndex(
                name: "ix_returns_counter_id",
                table: "returns",
                column: "counter_id");

            migrationBuilder.CreateIndex(
                name: "ix_returns_exchange_sale_id",
                table: "returns",
                column: "exchange_sale_id");

            migrationBuilder.CreateIndex(
                name: "ix_returns_sale",
                table: "returns",
                column: "sale_id");

            migrationBuilder.CreateIndex(
                name: "ix_returns_time",
                table: "returns",
                column: "created_at");

            migrationBuilder.CreateIndex(
                name: "ux_returns_return_no",
                table: "returns",
                column: "return_no",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_sale_lines_product",
                table: "sale_lines",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_sale_lines_sale_id",
                table: "sale_lines",
                column: "sale_id");

            migrationBuilder.CreateIndex(
                name: "ix_sales_counter_time",
                table: "sales",
                columns: new[] { "counter_id", "created_at" });

            migrationBuilder.CreateIndex(
                name: "ix_sales_time",
                table: "sales",
                column: "created_at");

            migrationBuilder.CreateIndex(
                name: "ux_sales_bill_no",
                table: "sales",
                column: "bill_no",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_stock_movements_counter_id",
                table: "stock_movements",
                column: "counter_id");

            migrationBuilder.CreateIndex(
                name: "ix_stock_movements_product_time",
                table: "stock_movements",
                columns: new[] { "product_id", "created_at" });

            migrationBuilder.CreateIndex(
                name: "ix_stock_movements_sale_id",
                table: "stock_movements",
                column: "sale_id");

            migrationBuilder.CreateIndex(
                name: "ix_stock_movements_time",
                table: "stock_movements",
                column: "created_at");

            migrationBuilder.CreateIndex(
                name: "ix_suppliers_name",
                table: "suppliers",
                column: "name");

            migrationBuilder.CreateIndex(
                name: "ux_suppliers_code",
                table: "suppliers",
                column: "code",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_sync_outbox_entity_key",
                table: "sync_outbox",
                columns: new[] { "entity", "key" });

            // Created after the tables, so the seeded barcode sequence row is not queued.
            migrationBuilder.Sql(SyncCaptureFunctionSql);

            // Each trigger calls pos_sync_capture once per changed row, after every insert,
            // update or delete.
            foreach (var table in SyncedTables)
            {
                migrationBuilder.Sql(
                    $"create trigger trg_{table}_sync after insert or update or delete on {table} for each row execute function pos_sync_capture();");
            }
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The "if exists" clause lets the rollback go on when a trigger is already gone.
            foreach (var table in SyncedTables)
                migrationBuilder.Sql($"drop trigger if exists trg_{table}_sync on {table};");

            migrationBuilder.DropTable(
                name: "audit_events");

            migrationBuilder.DropTable(
                name: "cashiers");

            migrationBuilder.DropTable(
                name: "label_jobs");

            migrationBuilder.DropTable(
                name: "return_lines");

            migrationBuilder.DropTable(
                name: "stock_movements");

            migrationBuilder.DropTable(
                name: "store");

            migrationBuilder.DropTable(
                name: "store_barcode_sequence");

            migrationBuilder.DropTable(
                name: "suppliers");

            migrationBuilder.DropTable(
                name: "sync_outbox");

            migrationBuilder.DropTable(
                name: "returns");

            migrationBuilder.DropTable(
                name: "sale_lines");

            migrationBuilder.DropTable(
                name: "products");

            migrationBuilder.DropTable(
                name: "sales");

            migrationBuilder.DropTable(
                name: "categories");

            migrationBuilder.DropTable(
                name: "counters");

            // Last, once no trigger refers to it.
            migrationBuilder.Sql("drop function if exists pos_sync_capture();");
        }
    }
}
