using System.Collections.Generic;
using IxriZo.Helpers;

namespace IxriZo.CFDI;

/// <summary>
/// Puente sin SqlClient hacia FormaPagoSat: solo Id y Nombre de cada forma.
/// </summary>
internal static class FormaPagoSatPuente
{
    /// <summary>
    /// The SAT key is dropped on purpose. A database failure yields an empty list, because
    /// FormaPagoSat.Listar returns empty instead of throwing.
    /// </summary>
    public static List<Forma> Listar()
    {
        var lista = new List<Forma>();
        foreach (var f in FormaPagoSat.Listar())
            lista.Add(new Forma { Id = f.Id, Nombre = f.Nombre });
        return lista;
    }

    internal sealed class Forma
    {
        public int Id { get; init; }
        public string Nombre { get; init; } = string.Empty;
    }
}
