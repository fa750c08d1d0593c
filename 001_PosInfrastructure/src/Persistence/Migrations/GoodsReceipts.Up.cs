/*
 * Up of the GoodsReceipts migration (supplier deliveries): widens the stock movement kind list
 * with 'purchase', links movements to a goods receipt, gives each counter a receipt number
 * sequence, creates goods_receipts, supplier_products and goods_receipt_lines with their checks,
 * indexes and keys, and ends by attaching a sync trigger to every table in SyncedTables. It is
 * the exact mirror of the hand-written Down in GoodsReceipts.Down.cs; the attributes and the
 * target model are in GoodsReceipts.Designer.cs.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Pos.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class GoodsReceipts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropCheckConstraint(
                name: "ck_stock_movements_kind_values",
                table: "stock_movements");

            migrationBuilder.AddColumn<long>(
                name: "goods_receipt_id",
                table: "stock_movements",
                type: "bigint",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "next_receipt_seq",
                table: "counters",
                type: "bigint",
                nullable: false,
                defaultValue: 1L);

            migrationBuilder.CreateTable(
                name: "goods_receipts",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    client_key = table.Column<Guid>(type: "uuid", nullable: false),
                    counter_id = table.Column<int>(type: "integer", nullable: false),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "clock_timestamp()"),
                    created_by = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                    invoice_date = table.Column<DateOnly>(type: "date", nullable: true),
                    invoice_no = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    notes = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    posted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    posted_by = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    receipt_no = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    reverse_reason = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    reversed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    reversed_by = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    status = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    supplier_id = table.Column<int>(type: "integer", nullable: false),
                    total = table.Column<decimal>(type: "numeric(12,2)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_goods_receipts", x => x.id);
                    table.CheckConstraint("ck_goods_receipts_number", "(status = 'draft') = (receipt_no is null)");
                    table.CheckConstraint("ck_goods_receipts_posted", "(status = 'draft') = (posted_at is null and posted_by is null)");
                    table.CheckConstraint("ck_goods_receipts_reversed", "(status = 'reversed') = (reversed_at is not null and reversed_by is not null and reverse_reason is not null)");
                    table.CheckConstraint("ck_goods_receipts_status_values", "status in ('draft', 'posted', 'reversed')");
                    table.CheckConstraint("ck_goods_receipts_total", "total >= 0");
                    table.ForeignKey(
                        name: "fk_goods_receipts_counter",
                        column: x => x.counter_id,
                        principalTable: "counters",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_goods_receipts_supplier",
                        column: x => x.supplier_id,
                        principalTable: "suppliers",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "supplier_products",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    last_cost = table.Column<decimal>(type: "numeric(12,2)", nullable: false),
                    last_received_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    pack_size = table.Column<int>(type: "integer", nullable: false),
                    product_id = table.Column<int>(type: "integer", nullable: false),
                    supplier_id = table.Column<int>(type: "integer", nullable: false),
                    supplier_item_code = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_supplier_products", x => x.id);
                    table.CheckConstraint("ck_supplier_products_values", "pack_size between 1 and 10000 and last_cost >= 0");
                    table.ForeignKey(
                        name: "fk_supplier_products_product",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_supplier_products_supplier",
                        column: x => x.supplier_id,
                        principalTable: "suppliers",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "goods_receipt_lines",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    amount = table.Column<decimal>(type: "numeric(12,2)", nullable: false),
                    batch_no = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    bonus = table.Column<int>(type: "integer", nullable: false),
                    cost = table.Column<decimal>(type: "numeric(12,2)", nullable: false),
                    expiry_date = table.Column<DateOnly>(type: "date", nullable: true),
                    line_no = table.Column<int>(type: "integer", nullable: false),
                    name_snapshot = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    pack_size = table.Column<int>(type: "integer", nullable: false),
                    product_id = table.Column<int>(type: "integer", nullable: false),
                    qty = table.Column<int>(type: "integer", nullable: false),
                    receipt_id = table.Column<long>(type: "bigint", nullable: false),
                    rejected = table.Column<int>(type: "integer", nullable: false),
                    stock_qty = table.Column<int>(type: "integer", nullable: false),
                    supplier_item_code = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_goods_receipt_lines", x => x.id);
                    table.CheckConstraint("ck_goods_receipt_lines_amounts", "cost >= 0 and amount >= 0 and bonus >= 0 and rejected >= 0");
                    table.CheckConstraint("ck_goods_receipt_lines_qty", "qty > 0 and pack_size between 1 and 10000");
                    table.CheckConstraint("ck_goods_receipt_lines_stock", "stock_qty = qty * pack_size + bonus - rejected and stock_qty >= 0");
                    table.ForeignKey(
                        name: "fk_goods_receipt_lines_product",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_goods_receipt_lines_receipt",
                        column: x => x.receipt_id,
                        principalTable: "goods_receipts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "ix_stock_movements_goods_receipt_id",
                table: "stock_movements",
                column: "goods_receipt_id");

            migrationBuilder.AddCheckConstraint(
                name: "ck_stock_movements_kind_values",
                table: "stock_movements",
                sql: "kind in ('in', 'out', 'sale', 'return', 'purchase')");

            migrationBuilder.AddCheckConstraint(
                name: "ck_stock_movements_receipt_link",
                table: "stock_movements",
                sql: "(kind = 'purchase') = (goods_receipt_id is not null)");

            migrationBuilder.AddCheckConstraint(
                name: "ck_counters_next_receipt_seq",
                table: "counters",
                sql: "next_receipt_seq between 1 and 1000000");

            migrationBuilder.CreateIndex(
                name: "ix_goods_receipt_lines_expiry",
                table: "goods_receipt_lines",
                column: "expiry_date");

            migrationBuilder.CreateIndex(
                name: "ix_goods_receipt_lines_product",
                table: "goods_receipt_lines",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ux_goods_receipt_lines_line",
                table: "goods_receipt_lines",
                columns: new[] { "receipt_id", "line_no" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_goods_receipts_counter_id",
                table: "goods_receipts",
                column: "counter_id");

            migrationBuilder.CreateIndex(
                name: "ix_goods_receipts_supplier_invoice",
                table: "goods_receipts",
                columns: new[] { "supplier_id", "invoice_no" });

            migrationBuilder.CreateIndex(
                name: "ix_goods_receipts_time",
                table: "goods_receipts",
                column: "created_at");

            migrationBuilder.CreateIndex(
                name: "ux_goods_receipts_client_key",
                table: "goods_receipts",
                column: "client_key",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ux_goods_receipts_receipt_no",
                table: "goods_receipts",
                column: "receipt_no",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_supplier_products_product_id",
                table: "supplier_products",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ux_supplier_products_pair",
                table: "supplier_products",
                columns: new[] { "supplier_id", "product_id" },
                unique: true);

            migrationBuilder.AddForeignKey(
                name: "fk_stock_movements_goods_receipt",
                table: "stock_movements",
                column: "goods_receipt_id",
                principalTable: "goods_receipts",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            // Each table name is placed into the SQL text as written; this loop runs last, after
            // the three tables exist. Each trigger calls pos_sync_capture (created by
            // InitialSchema) once per changed row, after every insert, update or delete.
            foreach (var t in SyncedTables)
            {
                migrationBuilder.Sql(
                    $"create trigger trg_{t}_sync after insert or update or delete on {t} for each row execute function pos_sync_capture();");
            }
        }
    }
}
