using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IxriZo.Restaurante.Models
{
    /// <summary>
    /// Catálogo de mesas.
    /// </summary>
    [Table("Mesas")]
    public class Mesa
    {
        /// <summary>Clave interna del catálogo.</summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int IdMesa { get; set; }

        /// <summary>
        /// Número de la mesa en lenguaje natural («1», «A1», «Terraza 4»…).
        /// </summary>
        [Required, MaxLength(10)]
        public string Numero { get; set; } = string.Empty;

        /// <summary>Área del plano (Terraza, Barra…).</summary>
        [MaxLength(50)]
        public string Zona { get; set; } = string.Empty;

        /// <summary>Personas que caben.</summary>
        public int Capacidad { get; set; } = 4;

        /// <summary>
        /// New tables start free.
        /// </summary>
        public StatusMesa Status { get; set; } = StatusMesa.Libre;

        /// <summary>
        /// Inactive tables stay in the catalog so past orders keep their table.
        /// </summary>
        public bool Activa { get; set; } = true;

        // ── Navegación ──
        /// <summary>
        /// Comandas pedidas en esta mesa.
        /// </summary>
        public virtual ICollection<MaestroComanda> Comandas { get; set; } = new List<MaestroComanda>();
    }
}
