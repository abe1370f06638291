using IxriZo.Core.Datos;

namespace IxriZo.Core.Plataformas;

/// <summary>Línea de un plan de comanda de plataforma.</summary>
/// <param name="DePlatillo">PLU que originó el renglón.</param>
public sealed record RenglonPlataforma(int IdArticulo, string Descripcion, decimal Cantidad, decimal PrecioUnitario,
                                       decimal Descuento, string Notas, string Plu, string DePlatillo)
{
    /// <summary>Modificadores aplicados al renglón.</summary>
    public IReadOnlyList<ModificadorRenglon> Modificadores { get; init; } = Array.Empty<ModificadorRenglon>();

    /// <summary>Componentes incluidos en el artículo compuesto.</summary>
    public IReadOnlyList<ComponenteRenglon> Componentes { get; init; } = Array.Empty<ComponenteRenglon>();

    /// <summary>Suma de extras de unidad: modificadores y componentes con margen (cobro del POS).</summary>
    public decimal PrecioOpciones => Modificadores.Sum(m => m.Extra) + Componentes.Sum(c => c.Extra);

    /// <summary>Suma de los extras de los componentes.</summary>
    public decimal PrecioComponentes => Componentes.Sum(c => c.Extra);

    /// <summary>Importe lineal antes del descuento: cantidad × (precio unitario + extras de unidad), redondeado.</summary>
    public decimal Bruto => PlanOrdenPlataforma.Redondear(Cantidad * (PrecioUnitario + PrecioOpciones));

    /// <summary>
    /// Igualdad por valor: campos escalares y el contenido de modificadores y componentes, en el mismo orden.
    /// </summary>
    public bool Equals(RenglonPlataforma? otro)
    {
        // Record equality would compare the Modificadores and Componentes lists by reference, so
        // two lines with identical options would not match; this override compares them by
        // content.
        return otro is not null
               && IdArticulo == otro.IdArticulo
               && Descripcion == otro.Descripcion
               && Cantidad == otro.Cantidad
               && PrecioUnitario == otro.PrecioUnitario
               && Descuento == otro.Descuento
               && Notas == otro.Notas
               && Plu == otro.Plu
               && DePlatillo == otro.DePlatillo
               && Modificadores.SequenceEqual(otro.Modificadores)
               && Componentes.SequenceEqual(otro.Componentes);
    }

    /// <summary>
    /// Valor de dispersión: campos escalares y conteos de los listados. Dos renglones iguales producen el mismo
    /// valor; la igualdad compara además el contenido de los listados.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(IdArticulo, Cantidad, PrecioUnitario, Descuento, Plu,
                                                          Modificadores.Count, Componentes.Count);

    /// <summary>Importe del renglón: bruto menos descuento.</summary>
    public decimal Importe => Bruto - Descuento;
}

/// <summary>Renglón de la plataforma cuyo alimento no se pudo resolver por ningún criterio.</summary>
public sealed record NoReconocido(string Plu, string Nombre, decimal PrecioUnitario, string Motivo);

/// <summary>Diferencia de precio de un artículo entre la orden y la lista vigente de la plataforma.</summary>
public sealed record DiferenciaLista(int IdArticulo, string Descripcion, decimal PrecioOrden, decimal? PrecioLista)
{
    /// <summary>Precio de la orden menos el de la lista; nulo si la lista no tiene el artículo.</summary>
    public decimal? Diferencia => PrecioLista is { } lista ? PrecioOrden - lista : null;
}

/// <summary>Resultado del revisado de una comanda de plataforma contra el estado vigente de la orden.</summary>
public sealed record PlanComandaPlataforma(IReadOnlyList<RenglonPlataforma> Renglones,
                                           IReadOnlyList<NoReconocido> NoReconocidos,
                                           IReadOnlyList<DiferenciaLista> Diferencias,
                                           CargosOrden Cargos, decimal DescuentoRestaurante,
                                           decimal DescuentoPlataforma, decimal RebajaPlataforma,
                                           decimal TotalCobrado, IReadOnlyList<string> Impedimentos,
                                           IReadOnlyList<string> Avisos)
{
    /// <summary>Sin impedimentos: el plan se puede integrar tal cual.</summary>
    public bool Aceptable => Impedimentos.Count == 0;

    /// <summary>Suma global de renglones (sin cargos, sin rebaja).</summary>
    public decimal TotalComanda => Renglones.Sum(r => r.Importe);
}
