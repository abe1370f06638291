using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IxriZo.Restaurante.Models;

/// <summary>Partida de una comanda (<c>DetalleComandas</c>).</summary>
[Table("DetalleComandas")]
public class DetalleComanda
{
    /// <summary>
    /// The database assigns this identity key on insert, so a new row holds 0 until it is saved.
    /// </summary>
    [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int IdDetalleComanda { get; set; }

    /// <summary>
    /// This string names the navigation property below, so renaming Comanda requires changing it as
    /// well.
    /// </summary>
    [ForeignKey("Comanda")]
    public int IdComanda { get; set; }
    /// <summary>
    /// null! only silences the nullable warning. The property stays null until EF loads or sets it.
    /// </summary>
    public virtual MaestroComanda Comanda { get; set; } = null!;
}
