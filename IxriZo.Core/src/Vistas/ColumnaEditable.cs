using System;
using System.Collections.Generic;
using System.Linq;

using IxriZo.Core.Datos;

namespace IxriZo.Core.Vistas;

/// <summary>
/// Una columna de una vista tal como el usuario la está editando: el campo, el nombre original, el encabezado que lleva y si
/// se ve.
/// </summary>
public sealed record ColumnaEditable(string Campo, string NombreOriginal, string Encabezado, bool Visible);

/// <summary>
/// El arreglo de columnas mientras se edita. Se trabaja por índices: cada cambio reemplaza el registro de la lista por una
/// copia con <c>with</c>.
/// </summary>
public sealed class ColumnasEdicion
{
    public const string MotivoSinPermiso = "Renombrar encabezados requiere el permiso de vistas (FUNC_CFG_VISTAS).";

    public const string MotivoNoExiste = "La columna no existe.";

    private readonly List<ColumnaEditable> _columnas;

    public ColumnasEdicion(IEnumerable<ColumnaEditable> columnas, bool puedeRenombrar)
    {
        // A null sequence gives an empty editor instead of throwing; the list is copied so later
        // edits do not touch the caller's sequence.
        _columnas = (columnas ?? Enumerable.Empty<ColumnaEditable>()).ToList();
        PuedeRenombrar = puedeRenombrar;
    }

    public IReadOnlyList<ColumnaEditable> Columnas => _columnas;

    public bool PuedeRenombrar { get; }

    /// <summary>
    /// Los encabezados que se escribirían: solo los que de verdad cambiaron contra el original.
    /// </summary>
    public IReadOnlyDictionary<string, string> Renombrados =>
        _columnas.Where(c => !string.Equals(c.Encabezado, c.NombreOriginal, StringComparison.Ordinal))
            .ToDictionary(c => c.Campo, c => c.Encabezado, StringComparer.Ordinal);

    private int Indice(string campo) =>
        _columnas.FindIndex(c => string.Equals(c.Campo, campo, StringComparison.Ordinal));

    /// <summary>
    /// False si la columna no existe o si ocultarla dejaría la rejilla sin ninguna columna visible.
    /// </summary>
    public bool Mostrar(string campo, bool visible)
    {
        int indice = Indice(campo);
        if (indice < 0)
        {
            return false;
        }

        // Refuses only when this column is the last visible one; hiding an already hidden column
        // or showing any column always succeeds.
        if (!visible && _columnas[indice].Visible
                     && _columnas.Count(c => c.Visible) == 1)
        {
            return false;
        }

        _columnas[indice] = _columnas[indice] with { Visible = visible };
        return true;
    }

    public bool Subir(string campo)
    {
        int indice = Indice(campo);
        // Zero means already first and -1 means not found; both leave the list unchanged.
        if (indice <= 0)
        {
            return false;
        }

        (_columnas[indice - 1], _columnas[indice]) = (_columnas[indice], _columnas[indice - 1]);
        return true;
    }

    public bool Bajar(string campo)
    {
        int indice = Indice(campo);
        // The last index cannot go further down; an empty list also fails here because the search
        // returns -1.
        if (indice < 0 || indice >= _columnas.Count - 1)
        {
            return false;
        }

        (_columnas[indice + 1], _columnas[indice]) = (_columnas[indice], _columnas[indice + 1]);
        return true;
    }

    /// <summary>
    /// Igual que <see cref="Subir(string)"/>/<see cref="Bajar(string)"/>, pero con la búsqueda aplicada: la columna se lleva
    /// a la posición de la más cercana en ese sentido entre las que coinciden. <paramref name="consulta"/> en blanco = sin
    /// búsqueda.
    /// </summary>
    public bool Subir(string campo, string consulta) => Mover(campo, consulta, sentido: -1);

    public bool Bajar(string campo, string consulta) => Mover(campo, consulta, sentido: 1);

    private bool Mover(string campo, string consulta, int sentido)
    {
        // A blank query falls back to plain adjacent swaps over the whole list.
        if (string.IsNullOrWhiteSpace(consulta))
        {
            return sentido < 0 ? Subir(campo) : Bajar(campo);
        }

        // Indices of the columns that match the query, in current order; a hidden or non-matching
        // neighbour is skipped, so the move jumps past it.
        List<int> visibles = Filtrar(consulta).Select(c => Indice(c.Campo)).ToList();
        int indice = Indice(campo);
        int posicion = visibles.IndexOf(indice);
        if (indice < 0 || posicion < 0)
        {
            return false;
        }

        int siguiente = posicion + sentido;
        if (siguiente < 0 || siguiente >= visibles.Count)
        {
            return false;
        }

        int destino = visibles[siguiente];
        ColumnaEditable columna = _columnas[indice];
        // Removing first shifts later indices down by one, so inserting at destino lands the
        // column just after the target when moving down and just before it when moving up.
        // Example: columns A,B,C,D with matches A,D; moving A down removes it (B,C,D) and inserts
        // at 3, giving B,C,D,A.
        _columnas.RemoveAt(indice);
        _columnas.Insert(destino, columna);
        return true;
    }

    /// <summary>Se conserva el orden actual.</summary>
    public void MostrarTodas()
    {
        for (int i = 0; i < _columnas.Count; i++)
        {
            _columnas[i] = _columnas[i] with { Visible = true };
        }
    }

    /// <summary>
    /// Se deja visible la primera para que la rejilla no quede vacía.
    /// </summary>
    public void OcultarTodas()
    {
        for (int i = 0; i < _columnas.Count; i++)
        {
            // With an empty list nothing is left visible; otherwise only index 0 stays visible,
            // whatever its previous state.
            _columnas[i] = _columnas[i] with { Visible = i == 0 };
        }
    }

    /// <summary>Devuelve null o el motivo por el que no se puede renombrar.</summary>
    public string? Renombrar(string campo, string texto)
    {
        // The permission check comes before the existence check, so without permission even an
        // unknown column reports the permission reason.
        if (!PuedeRenombrar)
        {
            return MotivoSinPermiso;
        }

        int indice = Indice(campo);
        if (indice < 0)
        {
            return MotivoNoExiste;
        }

        (bool valido, string normalizado, string? motivo) = EncabezadoValido.Normalizar(texto);
        if (!valido)
        {
            return motivo;
        }

        // Vacío significa volver al nombre original.
        _columnas[indice] = _columnas[indice] with
        {
            Encabezado = normalizado.Length == 0 ? _columnas[indice].NombreOriginal : normalizado,
        };
        return null;
    }

    public void RestaurarNombres()
    {
        for (int i = 0; i < _columnas.Count; i++)
        {
            _columnas[i] = _columnas[i] with { Encabezado = _columnas[i].NombreOriginal };
        }
    }

    /// <summary>
    /// Las columnas que coinciden con el encabezado, con el nombre original o con el campo, en el orden actual.
    /// </summary>
    public IReadOnlyList<ColumnaEditable> Filtrar(string consulta)
    {
        return _columnas.Where(c => TextoBusqueda.Coincide(c.Encabezado, consulta)
                                    || TextoBusqueda.Coincide(c.NombreOriginal, consulta)
                                    || TextoBusqueda.Coincide(c.Campo, consulta))
            .ToList();
    }
}
