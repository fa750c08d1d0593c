/*
 * Creates the supplier-return tables, a header table and a line table, and removes them again on
 * rollback, using raw PostgreSQL rather than EF Core schema operations. Up runs one SQL batch that
 * creates both tables, their indexes and the foreign key from lines to headers, then marks any
 * pre-existing rows as synced. Down drops the same objects with lines first, because lines hold
 * the foreign key to headers. Every statement uses IF NOT EXISTS or IF EXISTS, so either direction
 * can be run again against a partly migrated database.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Pos.Infrastructure.Persistence;
#nullable disable

namespace Pos.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// POS-63 SUPRET-8: tabele zwrotów dostawcom (Odd151).
    /// supplier_returns (nagłówek) + supplier_return_lines (pozycje, immutable,
    /// cost_snapshot).
    ///
    /// Uwaga: partial unique index na number (Postgres). Schemat EF Core nie
    /// wyraża partial unique → idx wyłącznie w SQL.
    /// </summary>
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PosDbContext))]
    [Migration("20261114132505_SupplierReturns")]
    public partial class SupplierReturns : Migration
    {
        private static readonly string[] SyncedTables = new[] { "supplier_returns", "supplier_return_lines" };

        public SupplierReturns()
        {
        }

        /// <summary>
        /// Runs everything as one Sql call, so the header table exists before the line table's
        /// foreign key refers to it.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
                CREATE TABLE IF NOT EXISTS supplier_returns (
                    id uuid NOT NULL DEFAULT gen_random_uuid(),
                    number varchar(40) NOT NULL,
                    supplier_id uuid NOT NULL,
                    supplier_name varchar(200) NOT NULL,
                    odd151_type integer NOT NULL DEFAULT 0,
                    status integer NOT NULL DEFAULT 0,
                    document_number varchar(100),
                    document_date timestamp,
                    notes varchar(2000),
                    total_net numeric(18,2) NOT NULL DEFAULT 0,
                    total_vat numeric(18,2) NOT NULL DEFAULT 0,
                    total_gross numeric(18,2) NOT NULL DEFAULT 0,
                    created_by_user_id uuid,
                    created_at timestamp NOT NULL DEFAULT now(),
                    updated_at timestamp NOT NULL DEFAULT now(),
                    edge_deleted boolean NOT NULL DEFAULT false,
                    synced_at timestamp,
                    bridge_status integer,
                    external_document_id uuid,
                    bridge_error text,
                    device_id uuid,
                    PRIMARY KEY (id)
                );
                CREATE UNIQUE INDEX IF NOT EXISTS idx_supplier_returns_number
                    ON supplier_returns(number) WHERE edge_deleted = false;
                CREATE INDEX IF NOT EXISTS idx_supplier_returns_supplier
                    ON supplier_returns(supplier_id) WHERE edge_deleted = false;

                CREATE TABLE IF NOT EXISTS supplier_return_lines (
                    id uuid NOT NULL DEFAULT gen_random_uuid(),
                    return_id uuid NOT NULL,
                    product_id uuid NOT NULL,
                    product_name varchar(200) NOT NULL,
                    quantity numeric(12,3) NOT NULL DEFAULT 0,
                    unit_cost_net numeric(12,4) NOT NULL DEFAULT 0,
                    vat_rate numeric(6,3) NOT NULL DEFAULT 23,
                    line_net numeric(18,2) NOT NULL DEFAULT 0,
                    line_vat numeric(18,2) NOT NULL DEFAULT 0,
                    movement_id uuid,
                    cost_snapshot_id uuid,
                    created_at timestamp NOT NULL DEFAULT now(),
                    updated_at timestamp NOT NULL DEFAULT now(),
                    edge_deleted boolean NOT NULL DEFAULT false,
                    synced_at timestamp,
                    bridge_status integer,
                    external_document_id uuid,
                    bridge_error text,
                    device_id uuid,
                    PRIMARY KEY (id),
                    CONSTRAINT fk_supplier_return_lines_return
                        FOREIGN KEY (return_id) REFERENCES supplier_returns (id) ON DELETE RESTRICT
                );
                CREATE INDEX IF NOT EXISTS idx_supplier_return_lines_return
                    ON supplier_return_lines(return_id);

                -- BE-47-R5: backfill synced_at = updated_at dla istniejących wierszy.
                DO $$
                DECLARE t text;
                BEGIN
                    FOREACH t IN ARRAY ARRAY['supplier_returns', 'supplier_return_lines']
                    LOOP
                        IF to_regclass(t) IS NOT NULL THEN
                            EXECUTE format(
                                'UPDATE public.%I SET synced_at = updated_at WHERE synced_at IS NULL', t);
                        END IF;
                    END LOOP;
                END $$;
            ");
        }

        /// <summary>
        /// Reverses Up in dependency order.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // supplier_return_lines is dropped before supplier_returns, because without CASCADE
            // PostgreSQL refuses to drop a table that another table's foreign key still
            // references.
            migrationBuilder.Sql(@"
                DROP INDEX IF EXISTS idx_supplier_return_lines_return;
                DROP TABLE IF EXISTS supplier_return_lines;
                DROP INDEX IF EXISTS idx_supplier_returns_supplier;
                DROP INDEX IF EXISTS idx_supplier_returns_number;
                DROP TABLE IF EXISTS supplier_returns;
            ");
        }
    }
}
