using System.Collections.Generic;
using DevExpress.XtraReports.UI;
using IxriZo.Core.Clientes;
using IxriZo.Helpers;

namespace IxriZo.Impresion;

/// <summary>
/// Datos del cliente para los formatos impresos: identidad, domicilio fiscal y domicilio
/// de entrega, publicados como parámetros del reporte.
///
/// El domicilio se lee en columnas separadas y también viaja compacto en
/// <c>Direccion</c>.
/// </summary>
public static class ParametrosCliente
{
    /// <summary>Nombre del cliente.</summary>
    public const string Nombre = "ClienteNombre";

    /// <summary>Razón social.</summary>
    public const string RazonSocial = "ClienteRazonSocial";

    /// <summary>RFC.</summary>
    public const string RFC = "ClienteRFC";

    /// <summary>Clave de cliente.</summary>
    public const string Clave = "ClienteClave";

    /// <summary>Teléfono.</summary>
    public const string Telefono = "ClienteTelefono";

    /// <summary>Correo.</summary>
    public const string Correo = "ClienteCorreo";

    /// <summary>Calle.</summary>
    public const string Calle = "ClienteCalle";

    /// <summary>Número exterior.</summary>
    public const string NumeroExterior = "ClienteNumeroExterior";

    /// <summary>Número interior.</summary>
    public const string NumeroInterior = "ClienteNumeroInterior";

    /// <summary>Colonia.</summary>
    public const string Colonia = "ClienteColonia";

    /// <summary>Municipio.</summary>
    public const string Municipio = "ClienteMunicipio";

    /// <summary>Ciudad.</summary>
    public const string Ciudad = "ClienteCiudad";

    /// <summary>Estado.</summary>
    public const string Estado = "ClienteEstado";

    /// <summary>País.</summary>
    public const string Pais = "ClientePais";

    /// <summary>Código postal.</summary>
    public const string CodigoPostal = "ClienteCodigoPostal";

    /// <summary>Referencias del domicilio fiscal.</summary>
    public const string Referencias = "ClienteReferencias";

    /// <summary>Dirección consolidada del cliente capturada en Datos Fiscales.</summary>
    public const string Direccion = "ClienteDireccion";

    /// <summary>Calle de entrega.</summary>
    public const string EntregaCalle = "ClienteEntregaCalle";

    /// <summary>Número exterior de entrega.</summary>
    public const string EntregaNumeroExterior = "ClienteEntregaNumeroExterior";

    /// <summary>Número interior de entrega.</summary>
    public const string EntregaNumeroInterior = "ClienteEntregaNumeroInterior";

    /// <summary>Colonia de entrega.</summary>
    public const string EntregaColonia = "ClienteEntregaColonia";

    /// <summary>Municipio de entrega.</summary>
    public const string EntregaMunicipio = "ClienteEntregaMunicipio";

    /// <summary>Ciudad de entrega.</summary>
    public const string EntregaCiudad = "ClienteEntregaCiudad";

    /// <summary>Estado de entrega.</summary>
    public const string EntregaEstado = "ClienteEntregaEstado";

    /// <summary>País de entrega.</summary>
    public const string EntregaPais = "ClienteEntregaPais";

    /// <summary>Código postal de entrega.</summary>
    public const string EntregaCodigoPostal = "ClienteEntregaCodigoPostal";

    /// <summary>Referencias de entrega.</summary>
    public const string EntregaReferencias = "ClienteEntregaReferencias";

    /// <summary>Teléfono de entrega.</summary>
    public const string EntregaTelefono = "ClienteEntregaTelefono";

    /// <summary>Dirección consolidada de entrega seleccionada en la venta.</summary>
    public const string EntregaDireccion = "ClienteEntregaDireccion";

    /// <summary>Todos los parámetros de cliente que publica esta clase.</summary>
    public static IReadOnlyList<string> Todos { get; } = new[]
    {
        Nombre, RazonSocial, RFC, Clave, Telefono, Correo,
        Calle, NumeroExterior, NumeroInterior, Colonia, Municipio,
        Ciudad, Estado, Pais, CodigoPostal, Referencias, Direccion,
        EntregaCalle, EntregaNumeroExterior, EntregaNumeroInterior,
        EntregaColonia, EntregaMunicipio, EntregaCiudad,
        EntregaEstado, EntregaPais, EntregaCodigoPostal,
        EntregaReferencias, EntregaTelefono, EntregaDireccion,
    };

    /// <summary>
    /// Consulta los datos fiscales y domicilio del cliente <paramref name="idCliente"/> y
    /// publica los parámetros que esperan los reportes impresos. Si el cliente no existe
    /// o no hay IdCliente, los parámetros quedan vacíos. Ante un error, registra el motivo
    /// y mantiene la impresión: un dato opcional no debe interrumpirla.
    /// </summary>
    public static void Aplicar(XtraReport report, int idCliente)
    {
        // A null report is ignored silently, with nothing logged.
        if (report == null) return;
        try
        {
            var fiscal = new DomicilioCliente();
            var entrega = new DomicilioCliente();
            var identidad = new Dictionary<string, object?>();
            var direccionCapturada = string.Empty;
            // With idCliente 0 or negative, the database is not read. Every parameter is still
            // published, empty, so the format finds them declared.
            if (idCliente > 0)
                Leer(idCliente, ref fiscal, ref entrega, identidad, ref direccionCapturada);

            // The compact fiscal address is computed once, and it also serves as the fallback for
            // the delivery address below.
            var direccion = DomicilioTexto.ParaImprimir(fiscal, direccionCapturada);
            var valores = new Dictionary<string, object?>(identidad)
            {
                [Calle] = fiscal.Calle,
                [NumeroExterior] = fiscal.NumeroExterior,
                [NumeroInterior] = fiscal.NumeroInterior,
                [Colonia] = fiscal.Colonia,
                [Municipio] = fiscal.Municipio,
                [Ciudad] = fiscal.Ciudad,
                [Estado] = fiscal.Estado,
                [Pais] = fiscal.Pais,
                [CodigoPostal] = fiscal.CodigoPostal,
                [Referencias] = fiscal.Referencias,
                [Direccion] = direccion,
                [EntregaCalle] = entrega.Calle,
                [EntregaNumeroExterior] = entrega.NumeroExterior,
                [EntregaNumeroInterior] = entrega.NumeroInterior,
                [EntregaColonia] = entrega.Colonia,
                [EntregaMunicipio] = entrega.Municipio,
                [EntregaCiudad] = entrega.Ciudad,
                [EntregaEstado] = entrega.Estado,
                [EntregaPais] = entrega.Pais,
                [EntregaCodigoPostal] = entrega.CodigoPostal,
                [EntregaReferencias] = entrega.Referencias,
                [EntregaTelefono] = entrega.Telefono,
                [EntregaDireccion] = DomicilioTexto.EntregaParaImprimir(entrega, direccion),
            };
            // Leer fills identity only when the row exists. Without a row these keys would be
            // missing, so they are added empty to keep the parameter set complete.
            foreach (var clave in new[] { Nombre, RazonSocial, RFC, Clave, Telefono, Correo })
                if (!valores.ContainsKey(clave)) valores[clave] = string.Empty;
            // Values are published only after everything has been read, so a database failure
            // publishes none of them.
            ParametrosDocumento.Publicar(report, valores);
        }
        catch (System.Exception ex)
        {
            // The error is logged and not rethrown, so the print continues with whatever
            // parameters the format already had.
            AppLogger.Error($"[ParametrosCliente] no se pudieron publicar los datos del cliente {idCliente}.", ex);
        }
    }

    /// <summary>
    /// Publica domicilios ya resueltos por el llamador, sin volver a consultar Clientes.
    /// </summary>
    public static void Aplicar(XtraReport report, DomicilioCliente fiscal, DomicilioCliente entrega)
    {
        if (report == null) return;
        // A null address is treated as empty, so every parameter is still published.
        fiscal ??= new DomicilioCliente();
        entrega ??= new DomicilioCliente();

        // Unlike the overload by id, this one does not publish the identity parameters. It uses
        // LineaCompacta and ConReferencias, not ParaImprimir and EntregaParaImprimir.
        ParametrosDocumento.Publicar(report, new Dictionary<string, object?>
        {
            [Calle] = fiscal.Calle,
            [NumeroExterior] = fiscal.NumeroExterior,
            [NumeroInterior] = fiscal.NumeroInterior,
            [Colonia] = fiscal.Colonia,
            [Municipio] = fiscal.Municipio,
            [Ciudad] = fiscal.Ciudad,
            [Estado] = fiscal.Estado,
            [Pais] = fiscal.Pais,
            [CodigoPostal] = fiscal.CodigoPostal,
            [Referencias] = fiscal.Referencias,
            [Direccion] = DomicilioTexto.LineaCompacta(fiscal),
            [EntregaCalle] = entrega.Calle,
            [EntregaNumeroExterior] = entrega.NumeroExterior,
            [EntregaNumeroInterior] = entrega.NumeroInterior,
            [EntregaColonia] = entrega.Colonia,
            [EntregaMunicipio] = entrega.Municipio,
            [EntregaCiudad] = entrega.Ciudad,
            [EntregaEstado] = entrega.Estado,
            [EntregaPais] = entrega.Pais,
            [EntregaCodigoPostal] = entrega.CodigoPostal,
            [EntregaReferencias] = entrega.Referencias,
            [EntregaTelefono] = entrega.Telefono,
            [EntregaDireccion] = DomicilioTexto.ConReferencias(entrega),
        });
    }

    /// <summary>
    /// Domicilio de entrega del cliente ya formateado para una sola línea. Usa la misma
    /// regla que <see cref="Aplicar(XtraReport, int)"/>.
    /// </summary>
    public static string DomicilioEntrega(int idCliente)
    {
        if (idCliente <= 0) return string.Empty;
        try
        {
            var fiscal = new DomicilioCliente();
            var entrega = new DomicilioCliente();
            var capturado = string.Empty;
            Leer(idCliente, ref fiscal, ref entrega,
                new Dictionary<string, object?>(), ref capturado);
            // The compaction order matches Aplicar: first the fiscal address, with the captured
            // address, and then delivery with that text as the fallback.
            return DomicilioTexto.EntregaParaImprimir(entrega, DomicilioTexto.ParaImprimir(fiscal, capturado));
        }
        catch (System.Exception ex)
        {
            // Logged only at Debug level, because the caller gets an empty string and prints
            // without a delivery address.
            AppLogger.Debug($"[ParametrosCliente.DomicilioEntrega] {idCliente}: {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>Domicilio fiscal y de entrega, compactados para impresoras de ticket.</summary>
    public static (string fiscal, string entrega) Domicilios(int idCliente)
    {
        if (idCliente <= 0) return (string.Empty, string.Empty);
        try
        {
            var fiscal = new DomicilioCliente();
            var entrega = new DomicilioCliente();
            var capturado = string.Empty;
            Leer(idCliente, ref fiscal, ref entrega,
                new Dictionary<string, object?>(), ref capturado);
            var fiscalTexto = DomicilioTexto.ParaImprimir(fiscal, capturado);
            return (
                fiscalTexto,
                DomicilioTexto.EntregaParaImprimir(entrega, fiscalTexto));
        }
        catch (System.Exception ex)
        {
            AppLogger.Debug($"[ParametrosCliente.Domicilios] {idCliente}: {ex.Message}");
            return (string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// IdCliente de un documento identificado por su columna ID.
    /// Regresa 0 si no hay cliente: la falta de uno es normal (mostrador), no un error.
    /// </summary>
    public static int IdClienteDe(string tabla, string columnaId, int idDocumento)
    {
        if (idDocumento <= 0) return 0;
        try
        {
            using var cn = SqlConnectionFactory.OpenNew("IdClienteDe");
            // The table and column names go into the SQL text with any ] doubled, escaping the
            // bracketed identifier. The document id travels as a parameter.
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                $"SELECT TOP 1 ISNULL(IdCliente, 0) FROM dbo.[{tabla.Replace("]", "]]")}] WHERE [{columnaId.Replace("]", "]]")}] = @id", cn);
            cmd.Parameters.AddWithValue("@id", idDocumento);
            var valor = cmd.ExecuteScalar();
            var id = valor == null || valor == System.DBNull.Value ? 0 : System.Convert.ToInt32(valor);
            // Only ids greater than 1 count as a customer. Both 0 and 1 are returned as 0, which
            // means no customer.
            return id > 1 ? id : 0;
        }
        catch (System.Exception ex)
        {
            // Any failure, such as a missing table or column, returns 0 as if there were no
            // customer.
            AppLogger.Debug($"[ParametrosCliente.IdClienteDe] {tabla}: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// The ref parameters keep the caller's values when no row exists. The identity dictionary is
    /// filled in place.
    /// </summary>
    private static void Leer(
        int idCliente,
        ref DomicilioCliente fiscal,
        ref DomicilioCliente entrega,
        Dictionary<string, object?> identidad,
        ref string direccionCapturada)
    {
        using var cn = SqlConnectionFactory.OpenNew("Leer");
        using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
            "SELECT TOP 1 * FROM dbo.Clientes WHERE IdCliente = @id", cn);
        cmd.Parameters.AddWithValue("@id", idCliente);
        using var dr = cmd.ExecuteReader();
        // Una columna faltante no interrumpe el reporte: el valor queda vacío.
        string Col(string nombre)
        {
            try
            {
                var i = dr.GetOrdinal(nombre);
                // Values come back trimmed, and NULL becomes an empty string.
                return dr.IsDBNull(i) ? "" : (dr.GetValue(i)?.ToString() ?? "").Trim();
            }
            catch (System.IndexOutOfRangeException) { return ""; }
        }
        // With no row, return without touching the outputs, so they stay empty.
        if (!dr.Read()) return;

        identidad[Nombre] = Col("Nombre");
        identidad[RazonSocial] = Col("RazonSocial");
        identidad[RFC] = Col("RFC");
        identidad[Clave] = Col("Clave");
        identidad[Telefono] = Col("Telefono");
        // The parameter is named Correo, but the column read is Email.
        identidad[Correo] = Col("Email");
        direccionCapturada = Col("Direccion");
        fiscal = new DomicilioCliente
        {
            Calle = Col("Calle"),
            NumeroExterior = Col("NumeroExterior"),
            NumeroInterior = Col("NumeroInterior"),
            Colonia = Col("Colonia"),
            Municipio = Col("Municipio"),
            Ciudad = Col("Ciudad"),
            Estado = Col("Estado"),
            Pais = Col("Pais"),
            CodigoPostal = Col("CodigoPostal"),
            Referencias = Col("Referencias"),
            Telefono = Col("Telefono"),
        };
        // Delivery is read from its own Entrega* columns. Its phone comes from EntregaTelefono,
        // and the fiscal phone comes from Telefono.
        entrega = new DomicilioCliente
        {
            Calle = Col("EntregaCalle"),
            NumeroExterior = Col("EntregaNumeroExterior"),
            NumeroInterior = Col("EntregaNumeroInterior"),
            Colonia = Col("EntregaColonia"),
            Municipio = Col("EntregaMunicipio"),
            Ciudad = Col("EntregaCiudad"),
            Estado = Col("EntregaEstado"),
            Pais = Col("EntregaPais"),
            CodigoPostal = Col("EntregaCodigoPostal"),
            Referencias = Col("EntregaReferencias"),
            Telefono = Col("EntregaTelefono"),
        };
        // Sin domicilio de entrega capturado, se entrega en el domicilio fiscal.
        if (entrega.EstaVacio) entrega = fiscal;
    }
}
