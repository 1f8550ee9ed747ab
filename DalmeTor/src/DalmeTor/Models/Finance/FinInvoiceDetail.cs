/*
 * Holds one line of an invoice (fee name, optional description, unit amount, quantity and line
 * total) and joins it to its parent through InvoiceId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalmeTor.Models.Finance
{
    public class FinInvoiceDetail
    {
        [Key]
        public int InvoiceDetailId { get; set; }
        public int InvoiceId { get; set; }
        [Required][MaxLength(100)]  public string FeeName   { get; set; } = string.Empty;
        [MaxLength(500)]            public string? Description { get; set; }
        [Required][Column(TypeName="decimal(18, 2)")] public decimal Amount { get; set; }
        [Required] public int     Quantity                  { get; set; }
        /// <summary>
        /// Stored as given; nothing here multiplies Amount by Quantity.
        /// </summary>
        [Required][Column(TypeName="decimal(18, 2)")] public decimal Total  { get; set; }
        /// <summary>
        /// Ties this navigation to the InvoiceId property above.
        /// </summary>
        [ForeignKey("InvoiceId")]
        public virtual FinInvoice? Invoice { get; set; }
    }
}
