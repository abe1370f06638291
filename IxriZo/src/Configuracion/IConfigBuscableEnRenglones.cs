namespace IxriZo.Configuracion;

/// <summary>
/// Pantalla incrustada cuyos renglones (de una rejilla o lista) entran en la búsqueda de
/// opciones de Configurar sistema.
/// </summary>
public interface IConfigBuscableEnRenglones
{
    /// <summary>Textos de los renglones que se pueden buscar.</summary>
    System.Collections.Generic.IEnumerable<string> RenglonesBuscables();

    /// <summary>Lleva el foco al renglón con ese texto.</summary>
    void EnfocarRenglon(string renglon);
}
