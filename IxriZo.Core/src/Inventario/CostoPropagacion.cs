using System.Collections.Generic;

namespace IxriZo.Core.Inventario;

/// <summary>
/// EL VEREDICTO PARA UN ALMACÉN.
/// </summary>
public readonly struct PropagacionAlmacen
{
    public int IdAlmacen { get; }
    public VeredictoPropagacion Veredicto { get; }

    /// <summary>Lo que hay que escribir en el último costo.</summary>
    public decimal CostoUltimo { get; }

    /// <summary>
    /// Lo que hay que escribir en el costo promedio; 0 cuando el veredicto no toca el
    /// promedio.
    /// </summary>
    public decimal CostoPromedio { get; }

    public string Motivo { get; }

    internal PropagacionAlmacen(int idAlmacen, VeredictoPropagacion v,
        decimal ultimo, decimal promedio, string motivo)
    {
        IdAlmacen = idAlmacen;
        Veredicto = v;
        CostoUltimo = ultimo;
        CostoPromedio = promedio;
        Motivo = motivo;
    }

    /// <summary>
    /// True si el veredicto obliga a tocar el último costo.
    /// </summary>
    public bool HayQueEscribir =>
        Veredicto == VeredictoPropagacion.SoloUltimo ||
        Veredicto == VeredictoPropagacion.UltimoYPromedio;

    public bool TocaPromedio => Veredicto == VeredictoPropagacion.UltimoYPromedio;
}

/// <summary>
/// El estado visible de UN almacén antes de propagar: si tiene renglón de costos, su
/// existencia del artículo y su costo promedio.
/// </summary>
public readonly struct EstadoAlmacen
{
    public int IdAlmacen { get; }

    /// <summary>Hay renglón de costos para el almacén y el artículo.</summary>
    public bool TieneFila { get; }

    /// <summary>Existencia del artículo en el almacén.</summary>
    public decimal Existencia { get; }

    /// <summary>CostoPromedio vigente del almacén; 0 si no hay costo registrado.</summary>
    public decimal CostoPromedio { get; }

    public EstadoAlmacen(int idAlmacen, bool tieneFila, decimal existencia, decimal costoPromedio)
    {
        IdAlmacen = idAlmacen;
        TieneFila = tieneFila;
        Existencia = existencia;
        CostoPromedio = costoPromedio;
    }
}

/// <summary>
/// PROPAGAR EL COSTO DE UNA COMPRA A LOS DEMÁS ALMACENES.
///
///  - el almacén de la compra ya quedó escrito con la entrada;
///  - con la propagación apagada, o una compra sin costo, no se toca nada;
///  - un almacén que nunca ha manejado el artículo no recibe renglón;
///  - con existencia y costo promedio, sólo se actualiza el último costo y se conserva
///    su promedio;
///  - sin existencia o sin costo, se escriben el último costo y el promedio.
/// </summary>
public static class CostoPropagacion
{
    /// <summary>
    /// Qué hay que hacerle a cada almacén de una compra que pide propagar.
    /// </summary>
    /// <param name="idAlmacenCompra">El almacén de la compra.</param>
    /// <param name="costoNuevo">El costo de la compra, a guardar.</param>
    /// <param name="almacenes">Los almacenes a revisar.</param>
    /// <param name="propagar">Si la propagación entre almacenes está prendida.</param>
    public static List<PropagacionAlmacen> Planear(int idAlmacenCompra, decimal costoNuevo,
        IEnumerable<EstadoAlmacen>? almacenes, bool propagar)
    {
        var plan = new List<PropagacionAlmacen>();
        if (almacenes == null) return plan;

        foreach (var a in almacenes)
        {
            // The purchase's own warehouse is checked before the on/off switch, so it always gets
            // its own verdict.
            if (a.IdAlmacen == idAlmacenCompra)
            {
                plan.Add(new PropagacionAlmacen(a.IdAlmacen, VeredictoPropagacion.EsElDeLaCompra,
                    0m, 0m, "Es el almacén de la compra: ya quedó escrito con la entrada."));
                continue;
            }

            if (!propagar)
            {
                plan.Add(new PropagacionAlmacen(a.IdAlmacen, VeredictoPropagacion.Apagada,
                    0m, 0m, "La propagación entre almacenes está apagada."));
                continue;
            }

            // A cost of zero or less reuses the Apagada verdict, so callers cannot tell it apart
            // from the propagation being switched off.
            if (costoNuevo <= 0m)
            {
                // No hay costo que llevar.
                plan.Add(new PropagacionAlmacen(a.IdAlmacen, VeredictoPropagacion.Apagada,
                    0m, 0m, "La compra no dejó costo: no hay nada que propagar."));
                continue;
            }

            // Only a missing row is skipped; a row with zero stock still receives costs below.
            if (!a.TieneFila)
            {
                plan.Add(new PropagacionAlmacen(a.IdAlmacen, VeredictoPropagacion.SinFila,
                    0m, 0m, "Ese almacén nunca ha manejado el artículo: no se le crea el renglón."));
                continue;
            }

            // Both stock and average must be positive to keep the average; negative stock falls to
            // the branch that overwrites both.
            if (a.Existencia > 0m && a.CostoPromedio > 0m)
            {
                // El promedio de ese almacén se conserva; el último vigente sí es el de
                // esta compra.
                plan.Add(new PropagacionAlmacen(a.IdAlmacen, VeredictoPropagacion.SoloUltimo,
                    costoNuevo, 0m,
                    "Tiene mercancía comprada a otro precio: se actualiza el último costo y se conserva su promedio."));
            }
            else
            {
                // The average is overwritten with the purchase cost even when there is stock with
                // no cost, so its sales stop costing zero.
                plan.Add(new PropagacionAlmacen(a.IdAlmacen, VeredictoPropagacion.UltimoYPromedio,
                    costoNuevo, costoNuevo,
                    a.Existencia > 0m
                        ? "Tiene existencia pero sin costo capturado: sin esto sus ventas se costearían en cero."
                        : "No tiene existencia: no hay promedio que respetar."));
            }
        }

        return plan;
    }
}
