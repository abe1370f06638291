using System;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Una vista del menú con la forma anterior (IdVista, NombreVista, ConsultaSQL) abierta en la
    /// consulta genérica: título y SQL salen de su renglón.
    /// </summary>
    public sealed class VistaGenericaFrm : ConsultasGenericoFrm
    {
        public VistaGenericaFrm(int idVista) : this(Leer(idVista)) { }

        private VistaGenericaFrm((string Nombre, string Sql) vista) : base(vista.Nombre, vista.Sql) { }

        /// <summary>El nombre y el SQL guardados de la vista.</summary>
        private static (string Nombre, string Sql) Leer(int idVista)
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(VistaGenericaFrm));
            using var cmd = new SqlCommand(
                "SELECT NombreVista, ConsultaSQL FROM dbo.VistasPersonalizadas WHERE IdVista = @Id;", cnn);
            cmd.Parameters.AddWithValue("@Id", idVista);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) throw new InvalidOperationException("La vista " + idVista + " ya no existe.");
            return (Convert.ToString(rd[0]) ?? string.Empty, Convert.ToString(rd[1]) ?? string.Empty);
        }
    }
}
