using System;
using System.Collections.Generic;
using System.Data;
using System.Text.Json;

namespace IxriZo.Asistente;

/// <summary>Un parámetro que el asistente puede pasarle a una herramienta.</summary>
public sealed class ParametroHerramienta
{
    public string Nombre { get; init; } = "";
    /// <summary>"texto", "fecha" o "entero".</summary>
    public string Tipo { get; init; } = "texto";
    public bool Requerido { get; init; }
    /// <summary>
    /// Null when the parameter has no default value.
    /// </summary>
    public string Default { get; init; }
    public string Descripcion { get; init; } = "";
}

/// <summary>Resultado de ejecutar una herramienta desde el asistente.</summary>
public sealed class ResultadoConsulta
{
    /// <summary>
    /// Starts as an empty table so readers can check row count without a null check, unless a
    /// caller assigns null.
    /// </summary>
    public DataTable Tabla { get; set; } = new();
    public string Sintesis { get; set; }
    /// <summary>True si el número vino literal de la consulta (sin redondear ni
    /// cruzar con otro dato).</summary>
    public bool Literal { get; set; }
    /// <summary>Pestañas del navegador sugeridas alrededor de lo mostrado.</summary>
    public System.Collections.Generic.List<IxriZo.Core.Asistente.EnlaceSugerido> Enlaces { get; set; } = new();
    public string Resumen { get; set; } = "";
    public string Error { get; set; }
    public System.Exception Excepcion { get; private set; }

    /// <summary>
    /// Fallar is the only way to set Excepcion, so a result whose Error was assigned directly
    /// carries a message but a null Excepcion. Error copies the message at call time.
    /// </summary>
    public void Fallar(System.Exception ex)
    {
        Excepcion = ex;
        Error = ex.Message;
    }
}

/// <summary>
/// Catálogo declarativo de herramientas de consulta del asistente.
/// Cada una declara sus parámetros y se ejecuta con ellos.
/// </summary>
public sealed class HerramientaConsulta
{
    public string Nombre { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public List<ParametroHerramienta> Parametros { get; init; } = new();
    /// <summary>Permiso que el usuario necesita para usar esta herramienta.
    /// Null = cualquiera.</summary>
    public string Permiso { get; init; }
    /// <summary>True (default) = conceder <see cref="Permiso"/> habilita esta
    /// herramienta.</summary>
    public bool PermisoDelegable { get; init; } = true;
    /// <summary>Descripción amigable del permiso para mostrarle al humano en la
    /// UI de gestión ("Ver costo promedio") — Permiso en sí es un código crudo
    /// que no le dice nada al humano.</summary>
    public string ParaQue { get; init; }
    /// <summary>
    /// A tool declared without Ejecutar still runs: it returns an empty table, an empty Resumen and
    /// a null Error, which callers cannot tell apart from a query that found nothing.
    /// </summary>
    public Func<Dictionary<string, string>, ResultadoConsulta> Ejecutar { get; init; } = _ => new ResultadoConsulta();
}
