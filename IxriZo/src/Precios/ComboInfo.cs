/*
 * Plain data holder for one combo: the article and quantity that trigger it, its benefit type and
 * value, an optional date window and item limit, and its lists of target article, store and
 * price-level ids.
 */
using System;
using System.Collections.Generic;

namespace IxriZo.Precios;

/// <summary>Datos de un combo: artículo disparador, beneficio, vigencia y alcance.</summary>
public sealed class ComboInfo
{
    public int IdCombo { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int IdArticuloDisparador { get; set; }
    public decimal CantidadDisparador { get; set; } = 1m;
    /// <summary>D = descuento en porcentaje, P = precio fijo.</summary>
    public char TipoBeneficio { get; set; } = 'D';
    public decimal ValorBeneficio { get; set; }
    public bool TieneVigencia { get; set; }
    public DateTime? FechaInicio { get; set; }
    public DateTime? FechaFin { get; set; }
    public int? LimiteArticulos { get; set; }
    public bool Activo { get; set; } = true;
    /// <summary>
    /// The three lists start empty rather than null, so callers can add ids without creating the
    /// list first.
    /// </summary>
    public List<int> Objetivos { get; set; } = new List<int>();
    public List<int> Tiendas { get; set; } = new List<int>();
    public List<int> Niveles { get; set; } = new List<int>();
}
