/*
 * Records that carry a Diot result and its inputs: the result holds rows, a declared total,
 * discards, a reason and optional warnings, documents and proportion; purchase rows and headers
 * hold amounts; a breakdown splits amounts by rate.
 */
namespace IxriZo.Core.Contabilidad;

public sealed record Diot(
   IReadOnlyList<RenglonDiot> Renglones,
   decimal TotalDeclarado,
   IReadOnlyList<DescarteDiot> Descartes,
   string Motivo,
   IReadOnlyList<string>? Avisos = null,
   IReadOnlyList<DocumentoDiot>? Documentos = null,
   decimal? Proporcion = null)
{
   /// <summary>
   /// True only when at least one row exists; discards alone do not make it emit.
   /// </summary>
   public bool Emite => Renglones.Count > 0;
   /// <summary>
   /// A null Avisos reads as an empty list, so callers need no null check.
   /// </summary>
   public IReadOnlyList<string> AvisosDelPeriodo => Avisos ?? [];
   public IReadOnlyList<DocumentoDiot> DocumentosDelPeriodo => Documentos ?? [];
}

public readonly record struct RenglonCompraDiot(
   decimal Subtotal,
   decimal Impuestos,
   decimal? Ieps,
   bool Exento);

public readonly record struct EncabezadoCompraDiot(
   decimal Subtotal,
   decimal Impuestos,
   decimal? Ieps,
   decimal Total);

public sealed record DesgloseDiot(
   decimal Valor16,
   decimal Iva16,
   decimal Valor8,
   decimal Iva8,
   decimal Tasa0,
   decimal Exento,
   string? Aviso)
{
   /// <summary>
   /// Adds the six amounts and leaves out Aviso; for example, Valor16 100 and Iva16 16 give 116.
   /// </summary>
   public decimal Suma => Valor16 + Iva16 + Valor8 + Iva8 + Tasa0 + Exento;
}
