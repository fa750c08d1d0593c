/*
 * Gives this partial migration class a fixed, shared list of three table names.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Pos.Infrastructure.Persistence.Migrations
{
    public partial class GoodsReceipts : Migration
    {
        /// <summary>
        /// Being private, only code inside this class, in any partial part, can read it.
        /// </summary>
        private static readonly string[] SyncedTables = { "goods_receipts", "goods_receipt_lines", "supplier_products" };
    }
}
