using System.Collections.Generic;

namespace TelnoMex.Core.Domain
{
    /// <summary>
    /// One serial/IMEI of a tracked item. Attached at purchase time by scan; reserved in the
    /// sales/quote flow; closed out when delivered. The per-unit counterpart to the counted
    /// StockMovement ledger.
    /// </summary>
    public class ItemSerial
    {
        public int Id { get; set; }
        public int ItemId { get; set; }
        public Item Item { get; set; } = null!;

        /// <summary>Primary identifier — the IMEI, or the only number if there's no second.</summary>
        public string SerialNo { get; set; } = "";

        /// <summary>Second identifier when a device has both an IMEI and a distinct serial (dual-SIM).</summary>
        public string? SerialNo2 { get; set; }

        /// <summary>The purchase line that brought this unit in.</summary>
        public int? PurchaseId { get; set; }

        /// <summary>
        /// New units start in stock; the status then moves through reservation to Out as the unit
        /// is sold.
        /// </summary>
        public SerialStatus Status { get; set; } = SerialStatus.InStock;

        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>The sale that delivered this unit, set when it goes Out.</summary>
        public int? SaleId { get; set; }
    }

    public class Sale
    {
        public int Id { get; set; }

        /// <summary>
        /// The number is the printed document reference, separate from the database Id.
        /// </summary>
        public string BillNo { get; set; } = "";           // e.g. INV-000001

        public SaleKind Kind { get; set; } = SaleKind.Invoice;
        public DocStatus Status { get; set; } = DocStatus.Completed;

        public int? CustomerId { get; set; }
        /// <summary>
        /// Name, phone, tax number and address are copied onto the sale so later edits to the
        /// customer do not change issued bills.
        /// </summary>
        public string? CustomerName { get; set; }          // kept for walk-ins too
        public string? CustomerPhone { get; set; }
        public string? CustomerTaxNumber { get; set; }     // GSTIN/PAN/VAT snapshot
        /// <summary>
        /// The state in this address is what selects CGST plus SGST versus IGST, recorded in
        /// IsInterState.
        /// </summary>
        public string? CustomerAddress { get; set; }       // billing address — state drives GST CGST/SGST vs IGST

        public DateTime Date { get; set; } = DateTime.Now;
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>If this invoice was converted from a quotation/order, that doc's Id.</summary>
        public int? QuotationId { get; set; }

        /// <summary>For a CreditNote — the original invoice it reverses, so quantities can't exceed it.</summary>
        public int? OriginalSaleId { get; set; }

        // Money, stored already-rounded.
        public decimal SubTotal { get; set; }              // sum of line grosses
        public decimal LineDiscount { get; set; }          // sum of line discounts
        public decimal BillDiscount { get; set; }          // bill-level extra
        public decimal Taxable { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal Cgst { get; set; }
        public decimal Sgst { get; set; }
        public decimal Igst { get; set; }
        public bool IsInterState { get; set; }

        public decimal RoundOff { get; set; }
        /// <summary>
        /// NetTotal is stored, not recalculated, so the components above must be kept in step with
        /// it whenever any of them changes.
        /// </summary>
        public decimal NetTotal { get; set; }              // cached = SubTotal - LineDisc - BillDisc + TaxTotal + RoundOff
        public decimal MrpTotal { get; set; }

        public decimal Paid { get; set; }
        public decimal Change { get; set; }
        /// <summary>
        /// On an invoice Due stays 0; the outstanding balance is derived as NetTotal minus payment
        /// allocations.
        /// </summary>
        public decimal Due { get; set; }                   // kept for a cash sale; 0 on an invoice (balance = Net - allocations)

        // Loyalty
        public int PointsEarned { get; set; }
        public int PointsRedeemed { get; set; }
        /// <summary>
        /// This is a snapshot of the customer's points after this sale, not a running total that
        /// updates later.
        /// </summary>
        public int PointsBalance { get; set; }             // customer's balance after this sale

        public string? Counter { get; set; }
        public int? UserId { get; set; }
        public string? UserName { get; set; }
        public string? Notes { get; set; }

        public List<SaleLine> Lines { get; set; } = new();
        public List<SalePayment> Payments { get; set; } = new();
    }
}
