using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using IxriZo.Consultas;
using IxriZo.Franquicias;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Asistente;

/// <summary>
/// Los reportes del catálogo de vistas (dbo.VistasPersonalizadas) que el Asistente puede consultar:
/// los renglones con vista de la base o con SQL libre guardado, con los permisos del menú y el
/// candado de tienda-franquicia. Los reportes de pantalla (con formulario) se abren, no se consultan.
/// </summary>
internal static class ReportesAsistenteService
{
    /// <summary>Un reporte consultable del catálogo.</summary>
    internal sealed class VistaReporte
    {
        public string Nombre { get; init; } = "";
        public string Modulo { get; init; } = "";
        public string Permiso { get; init; } = "";
        /// <summary>El SELECT que se ejecuta: el SQL libre guardado o SELECT * de la vista.</summary>
        public string Sql { get; init; } = "";
    }

    /// <summary>El usuario no puede ver el reporte (permiso o franquicia); el mensaje se le dice tal cual.</summary>
    internal sealed class ReporteNegadoException : Exception
    {
        public ReporteNegadoException(string mensaje) : base(mensaje) { }
    }

    /// <summary>Los reportes consultables que el usuario puede ver, por módulo y nombre.</summary>
    public static List<VistaReporte> Listar()
    {
        var dt = new DataTable();
        using (var cn = SqlConnectionFactory.OpenNew())
        using (var da = new SqlDataAdapter("SELECT * FROM dbo.VistasPersonalizadas WHERE ISNULL(activo,1) = 1 ORDER BY modulo, nombre_item", cn))
            da.Fill(dt);

        string Celda(DataRow r, string c) => dt.Columns.Contains(c) && r[c] != DBNull.Value ? (r[c].ToString() ?? "").Trim() : "";
        int idUsuario = Program.UsuarioActual?.IdUsuario ?? 0;
        var lista = new List<VistaReporte>();
        foreach (DataRow r in dt.Rows)
        {
            string nombre = Celda(r, "nombre_item"), vista = Celda(r, "nombre_vista"), sql = Celda(r, "consulta_sql");
            bool libre = Celda(r, "es_libre") is "1" or "True";
            if (nombre.Length == 0 || Celda(r, "formulario_consulta").Length > 0) continue;
            // Como en el menú: quien no es administrador solo ve los renglones sin asignar o suyos.
            string asignado = Celda(r, "usuario_asignado");
            if (asignado.Length > 0 && !RoleGuard.EsAdmin() && asignado != idUsuario.ToString()) continue;
            string consulta;
            if (libre && sql.Length > 0) consulta = sql;
            else if (vista.Length > 0 && !AccordionShellForm.EsVistaDeUsuarios(vista)) consulta = PuertaConsulta.ConsultaDeVista(vista);
            else continue;
            var v = new VistaReporte { Nombre = nombre, Modulo = Celda(r, "modulo"), Permiso = Celda(r, "permiso"), Sql = consulta };
            if (Negado(v) == null) lista.Add(v);
        }
        return lista;
    }

    /// <summary>El reporte por su nombre exacto o, si no, el primero que lo contiene; null si ninguno.</summary>
    public static VistaReporte? Buscar(string nombre)
    {
        string n = (nombre ?? "").Trim();
        var lista = Listar();
        return lista.FirstOrDefault(x => string.Equals(x.Nombre, n, StringComparison.OrdinalIgnoreCase))
            ?? lista.FirstOrDefault(x => x.Nombre.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Ejecuta el reporte (sus parámetros en NULL) y lee a lo más <paramref name="maxFilas"/> filas.
    /// Al franquiciatario se le acota a sus tiendas; sin columna de tienda se le niega.
    /// </summary>
    public static DataTable Ejecutar(VistaReporte vista, int maxFilas)
    {
        string? motivo = Negado(vista);
        if (motivo != null) throw new ReporteNegadoException(motivo);

        var dt = new DataTable();
        using (var cn = SqlConnectionFactory.OpenNew("ReportesAsistente"))
        using (var cmd = new SqlCommand(vista.Sql, cn) { CommandTimeout = 90 })
        {
            foreach (Match m in Regex.Matches(vista.Sql, @"@\w+"))
                if (!cmd.Parameters.Contains(m.Value)) cmd.Parameters.AddWithValue(m.Value, DBNull.Value);
            new SqlDataAdapter(cmd).Fill(0, maxFilas, dt);
        }

        if (FranquiciaReportGuard.AlcanceTiendas().Restringido)
        {
            string? col = new[] { "IdTienda", "id_tienda", "IdSucursal" }.FirstOrDefault(c => dt.Columns.Contains(c));
            if (col == null)
                throw new ReporteNegadoException($"Su usuario está acotado a una franquicia y el reporte «{vista.Nombre}» no distingue de qué tienda es cada renglón, así que no se puede acotar a la suya.");
            FranquiciaReportGuard.FiltrarCatalogoTiendas(dt, col);
        }
        return dt;
    }

    /// <summary>Por qué el usuario no puede ver el reporte, o null si puede.</summary>
    private static string? Negado(VistaReporte v)
    {
        string consola = AccordionShellForm.PermisoDeGrupoVistas(v.Modulo);
        if (!RoleGuard.HasPermission(consola) || (v.Permiso.Length > 0 && !RoleGuard.HasPermission(v.Permiso)))
            return $"Su usuario no tiene permiso para consultar el reporte «{v.Nombre}».";
        if (!FranquiciaReportGuard.PuedeVerReportePorTitulo(v.Nombre, null))
            return $"El reporte «{v.Nombre}» no está disponible en la franquicia de su tienda.";
        return null;
    }
}
