namespace IxriZo.Core.Farmacia;

using System;
using System.Collections.Generic;
using IxriZo.Core.Clientes;

/// <summary>
/// Veredicto sobre si un artículo le pide receta al cliente que está comprando.
/// </summary>
/// <param name="PideReceta">Si el sistema debe abrir la captura del médico.</param>
/// <param name="Exento">True cuando la venta es de mostrador, sin receta, porque
/// el tipo de cliente del receptor está dado de alta como exento.</param>
/// <param name="TipoCliente">Tipo del cliente, ya normalizado.</param>
/// <param name="Motivo">Explicación legible para el cajero y para la bitácora.</param>
public readonly record struct VeredictoReceta(
    bool PideReceta,
    bool Exento,
    string TipoCliente,
    string Motivo);

/// <summary>
/// Decide si un producto pide receta cuando se vende por mostrador.
/// </summary>
public static class ExencionRecetaCliente
{
    /// <param name="requiereReceta">Dictamen de ArticulosControlados.RequiereReceta.</param>
    /// <param name="esControlado">True si el artículo es controlado. En ese caso no
    /// hay exención por tipo de cliente (Ley General de Salud, art. 226): la receta
    /// ampara el Libro de Control.</param>
    /// <param name="idCliente">Cliente ligado a la venta.</param>
    /// <param name="idClientePredeterminado">Cliente genérico asumido cuando la
    /// venta es de mostrador.</param>
    /// <param name="nombreCliente">Nombre del cliente, para detectar al genérico.</param>
    /// <param name="tipoClienteCrudo">C010_CLIENTES.TIPO tal como viene.</param>
    /// <param name="tiposExentos">Tipos dados de alta como exentos.</param>
    public static VeredictoReceta Evaluar(
        bool requiereReceta,
        bool esControlado,
        int idCliente,
        int idClientePredeterminado,
        string? nombreCliente,
        string? tipoClienteCrudo,
        IEnumerable<string>? tiposExentos)
    {
        var tipo = TipoClienteNormalizador.Normalizar(tipoClienteCrudo);

        if (!requiereReceta) {
            return new VeredictoReceta(false, false, tipo, "El artículo no pide receta.");
        }

        // This check comes before any customer test, so a controlled article always asks for a
        // prescription, whatever the customer or exempt list.
        if (esControlado) {
            return new VeredictoReceta(
                true, false, tipo,
                "Artículo CONTROLADO: la receta la exige la Ley General de Salud " +
                "(art. 226) y ampara el Libro de Control. Ningún tipo de cliente la " +
                "exenta.");
        }

        // Only a customer that PuntosCalculo.ClienteAcumula accepts can be exempt; the generic
        // counter customer never gets past this point.
        if (!PuntosCalculo.ClienteAcumula(
                idCliente, idClientePredeterminado, nombreCliente ?? string.Empty,
                true)) {
            return new VeredictoReceta(
                true, false, tipo,
                "Venta al público en general: la exención por tipo de cliente solo " +
                "aplica a un cliente identificado.");
        }

        // The empty-type check must run before the lookup, because an empty type could never
        // match: Normalizados drops empty entries.
        if (tipo.Length == 0) {
            return new VeredictoReceta(
                true, false, tipo,
                "El cliente no tiene TIPO capturado en su ficha, así que no puede " +
                "caer en ninguna exención.");
        }

        var exentos = Normalizados(tiposExentos);
        if (exentos.Count == 0) {
            return new VeredictoReceta(
                true, false, tipo,
                "No hay ningún tipo de cliente dado de alta como exento.");
        }

        // Both sides go through TipoClienteNormalizador.Normalizar and the set compares ordinally,
        // so the match depends entirely on that normalisation.
        if (!exentos.Contains(tipo)) {
            return new VeredictoReceta(
                true, false, tipo,
                "El tipo de cliente «" + TipoClienteNormalizador.ParaMostrar(tipoClienteCrudo) +
                "» no está dado de alta como exento.");
        }

        // This is the only path where Exento is true; PideReceta and Exento are never both true.
        return new VeredictoReceta(
            false, true, tipo,
            "Exento por tipo de cliente «" + TipoClienteNormalizador.ParaMostrar(tipoClienteCrudo) +
            "». Queda registrado en la bitácora de exenciones.");
    }

    /// <summary>Normaliza el catálogo de tipos exentos.</summary>
    public static HashSet<string> Normalizados(IEnumerable<string>? tipos)
    {
        // A null catalogue yields an empty set, which Evaluar treats as "no exempt types".
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (tipos is null) {
            return set;
        }

        foreach (var raw in tipos) {
            var n = TipoClienteNormalizador.Normalizar(raw);
            // Entries that normalise to empty are dropped; duplicates after normalising collapse
            // into one.
            if (n.Length > 0) {
                set.Add(n);
            }
        }

        return set;
    }

    /// <summary>
    /// "Controlado" para efectos de la exención de receta por tipo de cliente:
    /// el artículo pide receta y cae en el criterio de
    /// GruposControlSanitario.CondicionArticuloControladoDeLeySql.
    /// </summary>
    public static string CondicionControladoSql(string aliasArticulo)
    {
        // The result is a SQL fragment meant to sit inside a larger WHERE clause; aliasArticulo is
        // pasted in as raw text, so it must be the table alias or column of the outer query that
        // holds the article id. A NULL RequiereReceta counts as requiring a prescription.
        return "EXISTS (SELECT 1 FROM dbo.ArticulosControlados ac " +
               "WHERE ac.IdArticulo = " + aliasArticulo + " " +
               "AND ISNULL(ac.RequiereReceta, 1) = 1 " +
               "AND " + GruposControlSanitario.CondicionArticuloControladoDeLeySql("ac") + ")";
    }
}
