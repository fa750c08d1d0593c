/*
 * Adds an owner flag to cashiers and creates a supplier ledger table whose check constraints tie
 * each entry's kind to its sign and to exactly the link column that kind needs. After the indexes
 * exist, it promotes one cashier to owner, then backfills bills from goods receipts, reversals
 * from those bills and credits from decided returns, in that order because reversals read the bill
 * rows. The sync trigger is created only after the backfill, so the backfilled rows are queued by
 * hand at the end.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Pos.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261114143328_SupplierLedger")]
    public partial class SupplierLedger : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every existing cashier receives false here; one is promoted further down.
            migrationBuilder.AddColumn<bool>(
                name: "is_owner",
                table: "cashiers",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // The backfill sets due_date to the bill date plus the supplier's credit_days when its
            // terms are credit, so 30 credit days put it 30 days after the invoice, while other
            // terms leave it equal to the bill date. created_at is filled by the database at
            // insert time.
            migrationBuilder.CreateTable(
                name: "supplier_ledger",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    client_key = table.Column<Guid>(type: "uuid", nullable: false),
                    supplier_id = table.Column<int>(type: "integer", nullable: false),
                    kind = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    amount = table.Column<decimal>(type: "numeric(12,2)", nullable: false),
                    entry_date = table.Column<DateOnly>(type: "date", nullable: false),
                    due_date = table.Column<DateOnly>(type: "date", nullable: true),
                    goods_receipt_id = table.Column<long>(type: "bigint", nullable: true),
                    supplier_return_id = table.Column<long>(type: "bigint", nullable: true),
                    reverses_entry_id = table.Column<long>(type: "bigint", nullable: true),
                    method = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    reference = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    note = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    created_by = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                    counter_id = table.Column<int>(type: "integer", nullable: false),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "clock_timestamp()")
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_supplier_ledger", x => x.id);
                    table.CheckConstraint("ck_supplier_ledger_kind_values", "kind in ('opening', 'bill', 'payment', 'credit', 'reversal')");
                    // Each equality binds one kind to one column: a bill must carry
                    // goods_receipt_id and no other kind may, and likewise credit with
                    // supplier_return_id, reversal with reverses_entry_id and payment with method.
                    // An opening row therefore has all four null, and a bill that also has a
                    // method fails.
                    table.CheckConstraint("ck_supplier_ledger_links", "(kind = 'bill') = (goods_receipt_id is not null) and (kind = 'credit') = (supplier_return_id is not null) and (kind = 'reversal') = (reverses_entry_id is not null) and (kind = 'payment') = (method is not null)");
                    // Combined with the links check, only payments can hold one of these values.
                    table.CheckConstraint("ck_supplier_ledger_method_values", "method is null or method in ('cash', 'bank', 'jazzcash', 'easypaisa', 'cheque')");
                    // Bills and openings are positive, payments and credits negative, and a
                    // reversal may carry either sign but not zero, so summing a supplier's rows
                    // nets charges against what was paid or credited.
                    table.CheckConstraint("ck_supplier_ledger_sign", "(kind in ('bill', 'opening') and amount > 0) or (kind in ('payment', 'credit') and amount < 0) or (kind = 'reversal' and amount <> 0)");
                    // Restrict on every foreign key means a counter, receipt, supplier, return or
                    // ledger row still referenced here cannot be deleted.
                    table.ForeignKey(
                        name: "fk_supplier_ledger_counter",
                        column: x => x.counter_id,
                        principalTable: "counters",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_supplier_ledger_goods_receipt",
                        column: x => x.goods_receipt_id,
                        principalTable: "goods_receipts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // Self-reference: a reversal points at an earlier ledger row, which then
                    // cannot be deleted while the reversal exists.
                    table.ForeignKey(
                        name: "fk_supplier_ledger_reverses",
                        column: x => x.reverses_entry_id,
                        principalTable: "supplier_ledger",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_supplier_ledger_supplier",
                        column: x => x.supplier_id,
                        principalTable: "suppliers",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_supplier_ledger_supplier_return",
                        column: x => x.supplier_return_id,
                        principalTable: "supplier_returns",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Lets lookups by counter, including the restrict check when a counter is deleted,
            // avoid a full scan.
            migrationBuilder.CreateIndex(
                name: "ix_supplier_ledger_counter_id",
                table: "supplier_ledger",
                column: "counter_id");

            migrationBuilder.CreateIndex(
                name: "ix_supplier_ledger_supplier_date",
                table: "supplier_ledger",
                columns: new[] { "supplier_id", "entry_date" });

            // Only bill rows are indexed, so one goods receipt can be billed at most once.
            migrationBuilder.CreateIndex(
                name: "ux_supplier_ledger_bill",
                table: "supplier_ledger",
                column: "goods_receipt_id",
                unique: true,
                filter: "kind = 'bill'");

            // A second insert with an existing client_key fails, so a retried entry cannot be
            // stored twice.
            migrationBuilder.CreateIndex(
                name: "ux_supplier_ledger_client_key",
                table: "supplier_ledger",
                column: "client_key",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ux_supplier_ledger_credit",
                table: "supplier_ledger",
                column: "supplier_return_id",
                unique: true,
                filter: "kind = 'credit'");

            // Rows without a link hold null and don't clash, but any one entry can be reversed
            // only once.
            migrationBuilder.CreateIndex(
                name: "ux_supplier_ledger_reverses",
                table: "supplier_ledger",
                column: "reverses_entry_id",
                unique: true);

            // Picks the lowest id among active cashiers; with none active the subquery yields
            // null, no row matches and nobody becomes owner.
            migrationBuilder.Sql(@"update cashiers set is_owner = true where id = (select min(id) from cashiers where is_active)");

            // The full payable story: a bill for every booked receipt, a reversing
            // line when the bill is undone, and a credit for every agreed return.
            migrationBuilder.Sql(@"insert into supplier_ledger (client_key, supplier_id, kind, amount, entry_date, due_date, goods_receipt_id, created_by, counter_id)
select gen_random_uuid(), r.supplier_id, 'bill', r.total,
       coalesce(r.invoice_date, (r.posted_at at time zone 'Asia/Karachi')::date),
       coalesce(r.invoice_date, (r.posted_at at time zone 'Asia/Karachi')::date)
           + case when s.terms = 'credit' then coalesce(s.credit_days, 0) else 0 end,
       r.id, r.posted_by, r.counter_id
from goods_receipts r join suppliers s on s.id = r.supplier_id
where r.status in ('posted', 'reversed') and r.total > 0
order by r.id;");

            // Reads the bill rows just inserted, so it must follow the bill backfill; a reversed
            // receipt whose total was not above zero has no bill and gets no reversal. A 5000 bill
            // gets a -5000 line. The note is cut to 200 characters to fit the column, and becomes
            // null if reverse_reason is null.
            migrationBuilder.Sql(@"insert into supplier_ledger (client_key, supplier_id, kind, amount, entry_date, reverses_entry_id, note, created_by, counter_id)
select gen_random_uuid(), l.supplier_id, 'reversal', -l.amount, (r.reversed_at at time zone 'Asia/Karachi')::date, l.id,
       left(r.receipt_no || ' reversed: ' || r.reverse_reason, 200), r.reversed_by, r.counter_id
from supplier_ledger l join goods_receipts r on r.id = l.goods_receipt_id
where l.kind = 'bill' and r.status = 'reversed'
order by l.id;");

            // An agreed amount of 1200 becomes -1200; the sign check requires a positive
            // agreed_amount here, and a zero or negative one aborts the migration.
            migrationBuilder.Sql(@"insert into supplier_ledger (client_key, supplier_id, kind, amount, entry_date, supplier_return_id, note, created_by, counter_id)
select gen_random_uuid(), x.supplier_id, 'credit', -x.agreed_amount, (x.decided_at at time zone 'Asia/Karachi')::date, x.id,
       x.decision_note, x.decided_by, x.counter_id
from supplier_returns x
where x.decision = 'credit' and x.agreed_amount is not null
order by x.id;");

            // From here on every row change calls pos_sync_capture; rows inserted above were
            // written before the trigger existed and did not fire it.
            migrationBuilder.Sql(@"create trigger trg_supplier_ledger_sync after insert or update or delete on supplier_ledger for each row execute function pos_sync_capture();");
            // Queues each existing ledger row in sync_outbox as a non-deleted JSON snapshot keyed
            // by its id, covering the trigger calls the backfill missed.
            migrationBuilder.Sql(@"insert into sync_outbox (entity, key, deleted, data) select 'supplier_ledger', t.id::text, false, to_jsonb(t) from supplier_ledger t order by t.id;");
        }
    }
}
