/*
 * Holds one invoice for a student: its number, dates, a status string, five money amounts,
 * optional audit fields and term link, and its detail lines. Nothing here derives Total or Balance
 * from the other amounts, so code that writes an invoice must keep them consistent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalmeTor.Models.Finance
{
    public class FinInvoice
    {
        [Key]
        public int InvoiceId { get; set; }
        [Required][MaxLength(50)]  public string InvoiceNumber  { get; set; } = string.Empty;
        [Required][MaxLength(50)]  public string StudentNumber  { get; set; } = string.Empty;
        [Required] public DateTime InvoiceDate                  { get; set; }
        [Required] public DateTime DueDate                      { get; set; }
        /// <summary>
        /// A new instance starts as DRAFT, and any other value up to 50 characters is accepted.
        /// </summary>
        [Required][MaxLength(50)]  public string Status         { get; set; } = "DRAFT";
        /// <summary>
        /// decimal(18, 2) keeps two decimal places, so the largest value is 9999999999999999.99.
        /// </summary>
        [Required][Column(TypeName="decimal(18, 2)")] public decimal SubTotal   { get; set; }
        [Required][Column(TypeName="decimal(18, 2)")] public decimal Discount   { get; set; }
        [Required][Column(TypeName="decimal(18, 2)")] public decimal Total      { get; set; }
        [Required][Column(TypeName="decimal(18, 2)")] public decimal PaidAmount { get; set; }
        [Required][Column(TypeName="decimal(18, 2)")] public decimal Balance    { get; set; }
        [MaxLength(500)] public string? Remarks                 { get; set; }
        public DateTime? ModifiedDate                           { get; set; }
        [MaxLength(50)] public string? Username                 { get; set; }
        public int? StudentTermId                               { get; set; }
        /// <summary>
        /// Starts as an empty list, so lines can be added to a new invoice without a null check.
        /// </summary>
        public virtual ICollection<FinInvoiceDetail> InvoiceDetails { get; set; } = new List<FinInvoiceDetail>();
    }
}
