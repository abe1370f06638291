/*
 * Stores bank dispersion layouts (a header row plus ordered field rows) in SQL Server, loads a
 * period's payable payroll receipts as string dictionaries, and hands both to the Core layout
 * builder to render the file text. GenerarArchivo drives the path: it looks up the layout, loads
 * its fields, loads the period rows, converts the SQL model to the Core model, then builds. Each
 * method that touches the database opens and disposes its own connection through
 * SqlConnectionFactory.OpenNew, so calls share no connection or transaction. The dictionary keys
 * written by ObtenerDatosPeriodo are the same names listed in CamposDisponibles. A separate
 * exception type for the finiquito module closes the file.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IxriZo.Core.Bancario;
using IxriZo.Helpers;
using static IxriZo.Core.Bancario.DispersionLayoutBuilder;

namespace IxriZo.Nomina;

/// <summary>
/// Capa SQL de la dispersión bancaria. Carga un periodo de nómina y sus recibos
/// y los entrega al <see cref="DispersionLayoutBuilder"/> de IxriZo.Core.
/// La GENERACIÓN del archivo vive en Core; aquí solo hay SQL.
/// </summary>
public static class NominaDispersionService
{
    /// <summary>Modelo de un layout bancario guardado (SQL↔UI).</summary>
    public sealed class Layout
    {
        /// <summary>
        /// Zero or a negative value means the layout is not yet saved, and GuardarLayout takes its
        /// INSERT path.
        /// </summary>
        public int IdLayout { get; set; }
        public string Nombre { get; set; } = "";
        public bool AnchoFijo { get; set; } = true;
        /// <summary>
        /// Null is written to SQL as DBNull; ConvertirLayout turns a null delimiter into a comma.
        /// </summary>
        public string? Delimitador { get; set; }
        public bool IncluyeEncabezado { get; set; }
        /// <summary>
        /// Kept as text; ConvertirLayout maps "LF" to "\n" and every other value, "CRLF" included,
        /// to "\r\n".
        /// </summary>
        public string SaltoLinea { get; set; } = "CRLF";
        public bool Activo { get; set; } = true;
    }

    /// <summary>Definición de un campo de un layout (Orden, tipo, formato...).</summary>
    public sealed class Campo
    {
        public int IdCampo { get; set; }
        public int IdLayout { get; set; }
        /// <summary>
        /// GuardarCampos ignores the value set here and renumbers fields from 0 in the order they
        /// are passed in.
        /// </summary>
        public int Orden { get; set; }
        public string? NombreCampo { get; set; }
        /// <summary>
        /// Must match a TipoDato member name for ConvertirLayout to use it; otherwise the field
        /// becomes Texto, and Alineacion likewise falls back to Izquierda.
        /// </summary>
        public string Tipo { get; set; } = "Texto";
        public int? Ancho { get; set; }
        public string Alineacion { get; set; } = "Izquierda";
        /// <summary>
        /// Persisted as a one-character string and read back as the first character of the stored
        /// text.
        /// </summary>
        public char CaracterRelleno { get; set; } = ' ';
        public string? FormatoFecha { get; set; }
        public int Decimales { get; set; } = 2;
        public bool ImplicaPuntoDecimal { get; set; }
        public string? ValorFijo { get; set; }
    }

    // ============================================================
    // CATÁLOGO DE LAYOUTS
    // ============================================================

    public static List<Layout> ListarLayouts(bool soloActivos = false)
    {
        // With soloActivos the query adds a filter; a NULL Activo counts as active both in that
        // filter and in the returned flag, and rows come sorted by Nombre.
        var lista = new List<Layout>();
        using var cn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(
            "SELECT IdLayout, Nombre, AnchoFijo, Delimitador, IncluyeEncabezado, SaltoLinea, ISNULL(Activo,1) AS Activo " +
            "FROM dbo.NominaDispersionLayouts" + (soloActivos ? " WHERE ISNULL(Activo,1)=1" : "") + " ORDER BY Nombre", cn);
        using var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            lista.Add(new Layout
            {
                IdLayout = Convert.ToInt32(dr["IdLayout"]),
                Nombre = dr["Nombre"]?.ToString() ?? "",
                AnchoFijo = Convert.ToBoolean(dr["AnchoFijo"]),
                Delimitador = dr["Delimitador"] == DBNull.Value ? null : dr["Delimitador"].ToString(),
                IncluyeEncabezado = Convert.ToBoolean(dr["IncluyeEncabezado"]),
                SaltoLinea = dr["SaltoLinea"]?.ToString() ?? "CRLF",
                Activo = Convert.ToBoolean(dr["Activo"])
            });
        }
        return lista;
    }

    public static int GuardarLayout(Layout l)
    {
        // A blank or whitespace-only name is rejected before any connection opens; valid names are
        // trimmed on save.
        if (string.IsNullOrWhiteSpace(l.Nombre))
            throw new InvalidOperationException("El nombre del layout es obligatorio.");

        using var cn = SqlConnectionFactory.OpenNew();
        // Insert path: OUTPUT INSERTED.IdLayout returns the new identity in the same round trip as
        // the insert.
        if (l.IdLayout <= 0)
        {
            using var cmd = new SqlCommand(
                "INSERT INTO dbo.NominaDispersionLayouts (Nombre, AnchoFijo, Delimitador, IncluyeEncabezado, SaltoLinea, Activo) " +
                "OUTPUT INSERTED.IdLayout VALUES (@n, @af, @d, @e, @s, @a)", cn);
            cmd.Parameters.AddWithValue("@n", l.Nombre.Trim());
            cmd.Parameters.AddWithValue("@af", l.AnchoFijo);
            cmd.Parameters.AddWithValue("@d", (object?)l.Delimitador ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@e", l.IncluyeEncabezado);
            cmd.Parameters.AddWithValue("@s", l.SaltoLinea);
            cmd.Parameters.AddWithValue("@a", l.Activo);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
        // Update path: if no row has this id, nothing changes and the id passed in is still
        // returned.
        using var upd = new SqlCommand(
            "UPDATE dbo.NominaDispersionLayouts SET Nombre=@n, AnchoFijo=@af, Delimitador=@d, IncluyeEncabezado=@e, SaltoLinea=@s, Activo=@a " +
            "WHERE IdLayout=@id", cn);
        upd.Parameters.AddWithValue("@n", l.Nombre.Trim());
        upd.Parameters.AddWithValue("@af", l.AnchoFijo);
        upd.Parameters.AddWithValue("@d", (object?)l.Delimitador ?? DBNull.Value);
        upd.Parameters.AddWithValue("@e", l.IncluyeEncabezado);
        upd.Parameters.AddWithValue("@s", l.SaltoLinea);
        upd.Parameters.AddWithValue("@a", l.Activo);
        upd.Parameters.AddWithValue("@id", l.IdLayout);
        upd.ExecuteNonQuery();
        return l.IdLayout;
    }

    public static List<Campo> ListarCampos(int idLayout)
    {
        var lista = new List<Campo>();
        using var cn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(
            "SELECT IdCampo, IdLayout, Orden, NombreCampo, Tipo, Ancho, Alineacion, CaracterRelleno, " +
            "       FormatoFecha, Decimales, ImplicaPuntoDecimal, ValorFijo " +
            "FROM dbo.NominaDispersionCampos WHERE IdLayout=@l ORDER BY Orden", cn);
        // Rows come back sorted by Orden, so list position matches field position in the file.
        cmd.Parameters.AddWithValue("@l", idLayout);
        using var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            lista.Add(new Campo
            {
                IdCampo = Convert.ToInt32(dr["IdCampo"]),
                IdLayout = Convert.ToInt32(dr["IdLayout"]),
                Orden = Convert.ToInt32(dr["Orden"]),
                NombreCampo = dr["NombreCampo"] == DBNull.Value ? null : dr["NombreCampo"].ToString(),
                Tipo = dr["Tipo"]?.ToString() ?? "Texto",
                Ancho = dr["Ancho"] == DBNull.Value ? null : Convert.ToInt32(dr["Ancho"]),
                Alineacion = dr["Alineacion"]?.ToString() ?? "Izquierda",
                CaracterRelleno = (dr["CaracterRelleno"]?.ToString()?.FirstOrDefault()) ?? ' ',
                FormatoFecha = dr["FormatoFecha"] == DBNull.Value ? null : dr["FormatoFecha"].ToString(),
                Decimales = Convert.ToInt32(dr["Decimales"]),
                ImplicaPuntoDecimal = Convert.ToBoolean(dr["ImplicaPuntoDecimal"]),
                ValorFijo = dr["ValorFijo"] == DBNull.Value ? null : dr["ValorFijo"].ToString()
            });
        }
        return lista;
    }

    /// <summary>Reemplaza los campos de un layout preservando el orden recibido.</summary>
    public static void GuardarCampos(int idLayout, IEnumerable<Campo> campos)
    {
        using var cn = SqlConnectionFactory.OpenNew();
        // The delete and every insert share one transaction; if any insert throws, the transaction
        // is disposed uncommitted and rolled back, so the layout keeps its previous fields.
        using var tx = cn.BeginTransaction();
        using (var del = new SqlCommand("DELETE FROM dbo.NominaDispersionCampos WHERE IdLayout=@l", cn, tx))
        {
            del.Parameters.AddWithValue("@l", idLayout);
            del.ExecuteNonQuery();
        }
        // Orden comes from enumeration position, not from each Campo's own Orden: fields passed
        // with Orden 5, 2, 9 in that sequence are stored as 0, 1, 2.
        int orden = 0;
        foreach (var c in campos)
        {
            using var ins = new SqlCommand(
                "INSERT INTO dbo.NominaDispersionCampos " +
                "    (IdLayout, Orden, NombreCampo, Tipo, Ancho, Alineacion, CaracterRelleno, FormatoFecha, Decimales, ImplicaPuntoDecimal, ValorFijo) " +
                "VALUES (@l, @o, @nc, @t, @a, @al, @cr, @ff, @dec, @ipd, @vf)", cn, tx);
            ins.Parameters.AddWithValue("@l", idLayout);
            ins.Parameters.AddWithValue("@o", orden++);
            ins.Parameters.AddWithValue("@nc", (object?)c.NombreCampo ?? DBNull.Value);
            ins.Parameters.AddWithValue("@t", c.Tipo);
            ins.Parameters.AddWithValue("@a", (object?)c.Ancho ?? DBNull.Value);
            ins.Parameters.AddWithValue("@al", c.Alineacion);
            // The char is stored as a one-character string, matching how ListarCampos reads it
            // back.
            ins.Parameters.AddWithValue("@cr", c.CaracterRelleno.ToString());
            ins.Parameters.AddWithValue("@ff", (object?)c.FormatoFecha ?? DBNull.Value);
            ins.Parameters.AddWithValue("@dec", c.Decimales);
            ins.Parameters.AddWithValue("@ipd", c.ImplicaPuntoDecimal);
            ins.Parameters.AddWithValue("@vf", (object?)c.ValorFijo ?? DBNull.Value);
            ins.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // ============================================================
    // CONSTRUCCIÓN Y GENERACIÓN DEL ARCHIVO
    // ============================================================

    /// <summary>
    /// Carga los recibos calculados o timbrados del periodo. Los empleados sin
    /// CLABE se devuelven aparte y no entran en la dispersión.
    /// </summary>
    public static List<System.Collections.Generic.Dictionary<string, string>> ObtenerDatosPeriodo(
        int idPeriodo, out List<string> empleadosSinClabe)
    {
        var resultado = new List<System.Collections.Generic.Dictionary<string, string>>();
        // Always a new list, so callers get an empty list rather than null when every employee has
        // a CLABE.
        empleadosSinClabe = new List<string>();

        using var cn = SqlConnectionFactory.OpenNew();
        // Only receipts in state Calculado or Timbrado are read, ordered by employee name then
        // surname, so output rows follow that order.
        using var cmd = new SqlCommand(
            "SELECT r.IdRecibo, r.IdEmpleado, r.Neto, p.FechaPago, " +
            "       e.Nombre, e.Apellidos, e.RFC, e.CURP, e.CLABE " +
            "FROM dbo.NominaRecibos r " +
            "JOIN dbo.NominaPeriodos p ON p.IdPeriodo = r.IdPeriodo " +
            "JOIN dbo.Empleados e ON e.IdEmpleado = r.IdEmpleado " +
            "WHERE r.IdPeriodo=@p AND r.Estado IN (N'Calculado', N'Timbrado') " +
            "ORDER BY e.Nombre, e.Apellidos", cn);
        cmd.Parameters.AddWithValue("@p", idPeriodo);
        using var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            // A NULL CLABE becomes an empty string so the blank check below handles it.
            var clabe = dr["CLABE"] == DBNull.Value ? "" : dr["CLABE"].ToString() ?? "";
            // If either name part is NULL it interpolates as empty, and Trim removes the resulting
            // edge space.
            var nombreCompleto = $"{dr["Nombre"]} {dr["Apellidos"]}".Trim();

            // A missing or whitespace-only CLABE puts the employee's full name in the side list
            // and produces no dispersion row.
            if (string.IsNullOrWhiteSpace(clabe))
            {
                empleadosSinClabe.Add(nombreCompleto);
            }
            else
            {
                // Every value is a string. Monto uses the invariant culture, so the decimal
                // separator is always a point whatever the thread culture. FechaPago is formatted
                // as yyyy-MM-dd. NumeroEmpleado holds IdEmpleado, and Referencia repeats IdRecibo.
                // Banco is whatever ClabeValidador.Banco returns for the CLABE, or empty when that
                // is null.
                resultado.Add(new System.Collections.Generic.Dictionary<string, string>
                {
                    ["CLABE"] = clabe,
                    ["Banco"] = ClabeValidador.Banco(clabe) ?? "",
                    ["NombreCompleto"] = nombreCompleto,
                    ["Nombre"] = dr["Nombre"]?.ToString() ?? "",
                    ["Apellidos"] = dr["Apellidos"]?.ToString() ?? "",
                    ["RFC"] = dr["RFC"] == DBNull.Value ? "" : dr["RFC"].ToString() ?? "",
                    ["CURP"] = dr["CURP"] == DBNull.Value ? "" : dr["CURP"].ToString() ?? "",
                    ["Monto"] = Convert.ToDecimal(dr["Neto"]).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["NumeroEmpleado"] = dr["IdEmpleado"].ToString() ?? "",
                    ["IdRecibo"] = dr["IdRecibo"].ToString() ?? "",
                    ["FechaPago"] = Convert.ToDateTime(dr["FechaPago"]).ToString("yyyy-MM-dd"),
                    ["Referencia"] = dr["IdRecibo"].ToString() ?? ""
                });
            }
        }

        return resultado;
    }

    /// <summary>
    /// Convierte el modelo SQL (<see cref="Layout"/> + <see cref="Campo"/>) al
    /// modelo del Core (<see cref="DispersionLayoutBuilder.Layout"/>).
    /// </summary>
    public static DispersionLayoutBuilder.Layout ConvertirLayout(Layout l, List<Campo> campos)
    {
        // Null delimiter becomes a comma, and only the exact text "LF" selects a bare line feed;
        // every other SaltoLinea value gives "\r\n".
        var layout = new DispersionLayoutBuilder.Layout
        {
            AnchoFijo = l.AnchoFijo,
            Delimitador = l.Delimitador ?? ",",
            IncluyeEncabezado = l.IncluyeEncabezado,
            SaltoLinea = l.SaltoLinea == "LF" ? "\n" : "\r\n"
        };
        // Fields are re-sorted by Orden here, so a list in any order still comes out in field
        // order, not only one from ListarCampos.
        foreach (var c in campos.OrderBy(c => c.Orden))
        {
            layout.Campos.Add(new DispersionLayoutBuilder.CampoLayout
            {
                NombreCampo = c.NombreCampo,
                Tipo = Enum.TryParse<TipoDato>(c.Tipo, out var t) ? t : TipoDato.Texto,
                Ancho = c.Ancho,
                Alineacion = Enum.TryParse<Alineacion>(c.Alineacion, out var a) ? a : Alineacion.Izquierda,
                CaracterRelleno = c.CaracterRelleno,
                FormatoFecha = c.FormatoFecha,
                Decimales = c.Decimales,
                ImplicaPuntoDecimal = c.ImplicaPuntoDecimal,
                ValorFijo = c.ValorFijo
            });
        }
        return layout;
    }

    /// <summary>Genera el archivo de dispersión de un periodo con un layout dado.</summary>
    public static string GenerarArchivo(int idPeriodo, int idLayout, out List<string> empleadosSinClabe)
    {
        // All layouts are loaded, inactive ones included, and filtered in memory, so an inactive
        // layout can still generate a file; an unknown id throws.
        var layoutSql = ListarLayouts().Find(l => l.IdLayout == idLayout)
            ?? throw new InvalidOperationException("Layout no encontrado.");
        var campos = ListarCampos(idLayout);
        // A layout with no fields is rejected before the period data is queried.
        if (campos.Count == 0)
            throw new InvalidOperationException("El layout no tiene campos configurados.");

        // The side list of employees without a CLABE is filled here and returned to the caller
        // through the out parameter.
        var datos = ObtenerDatosPeriodo(idPeriodo, out empleadosSinClabe);
        var layoutCore = ConvertirLayout(layoutSql, campos);
        // Each row is passed as a read-only dictionary view, since the builder takes
        // IReadOnlyDictionary rows.
        return Core.Bancario.DispersionLayoutBuilder.ConstruirArchivo(
            layoutCore, datos.Select(d => (IReadOnlyDictionary<string, string>)d));
    }

    /// <summary>Campos disponibles para el Layout.</summary>
    public static readonly string[] CamposDisponibles =
    [
        "CLABE", "Banco", "NombreCompleto", "Nombre", "Apellidos", "RFC", "CURP",
        "Monto", "NumeroEmpleado", "IdRecibo", "FechaPago", "Referencia"
    ];
}

/// <summary>
/// Excepción de dominio del módulo de finiquito. Se separa de
/// <see cref="InvalidOperationException"/> genérica para que el <i>catch</i> de
/// la UI pueda presentarla en un mensaje de aviso (no de error) sin tener que
/// inspeccionar el texto del mensaje.
/// </summary>
public sealed class FiniquitoNoProcedeException : InvalidOperationException
{
    /// <summary>
    /// Only the message is passed to the base exception; no inner exception is kept.
    /// </summary>
    public FiniquitoNoProcedeException(string mensaje) : base(mensaje) { }
}
