/*
 * Entity Framework entity for the MaestroComandas table: one restaurant order header tied to a
 * table and a waiter, optionally to a sale and user, with folio, party size, open and close times,
 * money totals, status and its detail lines.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using IxriZo.Configuracion;

namespace IxriZo.Restaurante.Models;

[Table("MaestroComandas")]
public class MaestroComanda
{
    /// <summary>
    /// The database generates this key on insert, so new orders leave it at zero.
    /// </summary>
    [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int IdComanda { get; set; }

    [ForeignKey("Mesa")]
    public int IdMesa { get; set; }
    public virtual Mesa Mesa { get; set; } = null!;

    [ForeignKey("Mesero")]
    public int IdMesero { get; set; }
    public virtual Mesero Mesero { get; set; } = null!;

    /// <summary>
    /// Nullable and, unlike IdMesa and IdMesero, has no navigation property here.
    /// </summary>
    public int? IdVenta { get; set; }

    public int? IdUsuario { get; set; }
    public int IdTienda { get; set; }

    [Required, MaxLength(20)]
    public string Folio { get; set; } = string.Empty;

    public int NumPersonas { get; set; } = 1;

    /// <summary>
    /// Set from HorarioSistema when the object is constructed, not when it is saved.
    /// </summary>
    public DateTime FechaApertura { get; set; } = HorarioSistema.Ahora();
    public DateTime? FechaCierre { get; set; }

    /// <summary>
    /// The money columns are stored as decimal(18,2), with two decimal places.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")] public decimal Subtotal { get; set; }
    [Column(TypeName = "decimal(18,2)")] public decimal Descuento { get; set; }
    [Column(TypeName = "decimal(18,2)")] public decimal IVA { get; set; }
    [Column(TypeName = "decimal(18,2)")] public decimal Total { get; set; }

    public StatusComanda Status { get; set; } = StatusComanda.Abierta;

    [MaxLength(500)]
    public string Observaciones { get; set; } = string.Empty;

    public virtual ICollection<DetalleComanda> Detalles { get; set; } = new List<DetalleComanda>();
}
