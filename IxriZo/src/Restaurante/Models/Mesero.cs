using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IxriZo.Restaurante.Models
{
    /// <summary>
    /// Catálogo de meseros: quién atiende cada mesa.
    /// </summary>
    [Table("Meseros")]
    public class Mesero
    {
        /// <summary>Clave interna del catálogo.</summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int IdMesero { get; set; }

        /// <summary>Nombre de pila.</summary>
        [Required, MaxLength(80)]
        public string Nombre { get; set; } = string.Empty;

        /// <summary>Apellidos.</summary>
        [MaxLength(80)]
        public string Apellidos { get; set; } = string.Empty;

        /// <summary>Código interno opcional.</summary>
        [MaxLength(20)]
        public string Codigo { get; set; } = string.Empty;

        /// <summary>
        /// Inactive waiters stay in the catalog so orders they served keep their reference.
        /// </summary>
        public bool Activo { get; set; } = true;

        // ── Navegación ──
        /// <summary>
        /// Comandas atendidas por este mesero.
        /// </summary>
        public virtual ICollection<MaestroComanda> Comandas { get; set; } = new List<MaestroComanda>();
    }
}
