using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Fiscal;
using IxriZo.Core.Nomina;
using IxriZo.Fiscal;
using IxriZo.Helpers;
using SqlConnectionFactory = IxriZo.Helpers.SqlConnectionFactory;

namespace IxriZo.Nomina;

/// <summary>
/// Timbrado de recibos de nómina: arma el XML 4.0 (CFDINominaXmlBuilder), lo sella (CfdiSellador) y
/// lo timbra con el PAC.
/// </summary>
public static class NominaCfdiService
{
    /// <summary>Resultado del timbrado de un recibo.</summary>
    public sealed class ResultadoTimbrado
    {
        public bool Exitoso { get; init; }
        public string? UUID { get; init; }
        public string? RutaXml { get; init; }
        public string? Error { get; init; }
        /// <summary>
        /// True cuando el timbrado no es confirmadamente exitoso ni confirmadamente fallido: el PAC no probó que
        /// falló y el recibo NO quedó en Timbrado. El llamador NO debe reintentar en ciego ni presentarlo como un
        /// rechazo ordinario — el PAC puede haber recibido y timbrado el CFDI (timeout de conexión, respuesta
        /// ilegible). El INTENTO QUEDA APARTADO en <c>XmlPendientePac</c>: al reintentar, el XML que se le envía al PAC
        /// es EXACTAMENTE el mismo ya partido, así que si el primer intento sí timbró, el PAC devuelve ESE timbre (mismo
        /// UUID) y el recibo se recupera automáticamente, sin doble timbrado.
        /// </summary>
        public bool EnDuda { get; init; }
    }

    /// <param name="idRecibo">IdRecibo de la fila en dbo.NominaRecibos.</param>
    public static async Task<ResultadoTimbrado> TimbrarReciboAsync(int idRecibo)
    {
        var config = new FiscalConfig();
        var pac = new PACService(config);
        // With no configured XML folder, the files go under the system temp folder, in a "Nomina"
        // subfolder.
        var carpetaAbs = Path.Combine(string.IsNullOrWhiteSpace(config.RutaXml) ? Path.GetTempPath() : config.RutaXml, "Nomina");
        return await TimbrarConAsync(idRecibo, datos =>
        {
            var sellador = new CfdiSellador(config);
            var emisor = new EmisorCfdi(config.RFC, config.RazonSocial, config.RegimenFiscal);
            var xmlSinSellar = new CFDINominaXmlBuilder(emisor).ConstruirXmlConXDocument(
                datos, sellador.NumeroCertificado(), sellador.CertificadoBase64());
            // A los PAC con URL de servicio SOAP (?wsdl, .asmx, servicio.do) se les manda el XML sin sellar;
            // a los demás se les manda firmado localmente.
            bool facturama = config.UrlPACTimbradoNomina.Contains("?wsdl", StringComparison.OrdinalIgnoreCase)
                             || config.UrlPACTimbradoNomina.Contains(".asmx", StringComparison.OrdinalIgnoreCase)
                             || config.UrlPACTimbradoNomina.Contains("servicio.do", StringComparison.OrdinalIgnoreCase);
            // The choice between unsigned and locally signed XML depends only on the shape of the
            // service URL, checked without regard to case.
            return facturama ? xmlSinSellar : sellador.FirmarXml(xmlSinSellar);
        }, xml => pac.TimbrarNominaAsync(xml), carpetaAbs).ConfigureAwait(false);
    }

    /// <summary>
    /// El pipeline extraído: carga y valida el recibo, aparta el intento, timbra, guarda y resguarda. Separado de
    /// <see cref="TimbrarReciboAsync"/> para poder recibir la construcción del XML y el envío al PAC como parámetros.
    /// </summary>
    internal static async Task<ResultadoTimbrado> TimbrarConAsync(
        int idRecibo, Func<NominaFiscalData, string> construir, Func<string, Task<PACResponse>> enviar, string? carpetaXml)
    {
        // A readable name for the receipt, used only in the messages returned to the caller.
        var recibo = TimbradoReciboNomina.Nombre(idRecibo);

        // Estado y el intento que pudiera quedar abandonado de una vuelta anterior, en la misma lectura.
        var (estado, pendiente) = LeerEstado(idRecibo);
        // A receipt that is already stamped is refused before any pending attempt is looked at, so
        // it is never sent twice.
        if (estado == "Timbrado") return new ResultadoTimbrado { Exitoso = false, Error = "El recibo ya está timbrado." };

        string xmlParaPac;
        string serie = "N";
        string folio = idRecibo.ToString(CultureInfo.InvariantCulture);

        // On a retry the reserved XML is sent again exactly as it is, without the Calculado check,
        // validation or rebuild, so the provider sees the same document and can return the same
        // stamp. Serie and folio keep their defaults "N" and the receipt id, which match what
        // CargarDatosRecibo sets, so the file name comes out the same on both paths.
        if (TimbradoReciboNomina.Decidir(pendiente) == TimbradoReciboNomina.Paso.Reenviar)
        {
            xmlParaPac = pendiente!;
        }
        else
        {
            // The Calculado requirement applies only to a first attempt. A reserved retry has
            // already passed it.
            if (estado != "Calculado")
                return new ResultadoTimbrado { Exitoso = false, Error = "El recibo debe calcularse (ISR/IMSS) antes de timbrar." };

            // Serie and folio are replaced with the values loaded here, which are then used in the
            // file name.
            var datos = CargarDatosRecibo(idRecibo, out _, out var _idPeriodo, out serie, out folio);

            if (!RfcValidator.EsValido(datos.ReceptorRFC))
                return new ResultadoTimbrado { Exitoso = false,
                    Error = $"RFC del empleado inválido: '{datos.ReceptorRFC}'. Corríjalo en el catálogo de Empleados." };

            // A separation perception without years of service or last ordinary monthly salary
            // cannot be stamped. It is rejected here, before any XML is built.
            var faltaSalidaAnual = TotalesPercepcionesNomina.MotivoNoTimbrable(
                datos.Percepciones.Select(p => p.TipoPercepcion),
                datos.SeparacionNumAniosServicio.HasValue && datos.SeparacionUltimoSueldoMensOrd.HasValue);
            if (faltaSalidaAnual != null)
                return new ResultadoTimbrado { Exitoso = false, Error = faltaSalidaAnual };

            // Building the XML happens before the reservation. If it throws, nothing is reserved
            // and nothing needs releasing.
            xmlParaPac = construir(datos);

            // El intento se deja apartado ANTES de la red: si el PAC timbra y se pierde la respuesta, el reintento
            // envía el mismo XML. Si el aparte falla, no se sale a timbrar a ciegas.
            if (!ApartarIntento(idRecibo, xmlParaPac))
                return new ResultadoTimbrado { Exitoso = false, Error = TimbradoReciboNomina.MensajeOtraCaja(recibo) };
        }

        PACResponse resp;
        try
        {
            resp = await enviar(xmlParaPac).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only a confirmed rejection releases the reservation. Anything classified as in doubt
            // keeps it, because the provider may have stamped the document.
            var situacion = TimbradoReciboNomina.Clasificar(ex);
            if (situacion == TimbradoReciboNomina.ResultadoEnvio.EnDuda)
            {
                // El PAC no probó que falló: puede haber timbrado y perdido la respuesta. El intento queda apartado
                // y, al reintentar, se envía el mismo XML — el PAC devuelve el mismo timbre.
                AppLogger.Warn($"[NominaCfdiService] Timbrado EN DUDA del recibo {idRecibo}: {ex.Message}");
                return new ResultadoTimbrado { Exitoso = false, EnDuda = true, Error = TimbradoReciboNomina.MensajeSinRespuesta(recibo, ex.Message) };
            }

            // Rechazo confirmado: nadie lo timbró, se suelta el aparte para que la corrección pueda regenerar el XML.
            LiberarIntento(idRecibo);
            return new ResultadoTimbrado { Exitoso = false, Error = TimbradoReciboNomina.MensajeRechazo(recibo, ex.Message) };
        }

        // Sólo se toma como XML timbrado el que trae el TimbreFiscalDigital.
        var llegoTimbrado = TimbradoAmbiguo.TieneTimbreFiscal(resp.XmlTimbrado);

        // El CFDI ya es válido y fiscal: resguardar el XML es secundario — un error de E/S no debe convertir un timbre
        // bueno en un fallo.
        string? rutaXml = Resguardar(carpetaXml, $"{serie}{folio}_{resp.UUID}.xml", llegoTimbrado ? resp.XmlTimbrado! : xmlParaPac);

        // The XML is written to disk before the database update. That way the file path can still
        // be reported when the update fails.
        try
        {
            // When no stamped XML arrived an empty string is passed, and NULLIF stores it as NULL
            // in SelloSat. The UUID is saved either way.
            PersistirTimbrado(idRecibo, resp.UUID, llegoTimbrado ? resp.XmlTimbrado : string.Empty);
        }
        catch (Exception ex)
        {
            // El PAC SÍ timbró; sólo falló guardar. Se informa como en duda para que el llamador no lo tome como
            // un rechazo y timbre el mismo recibo dos veces.
            AppLogger.Error($"[NominaCfdiService] El PAC timbró el recibo {idRecibo} (UUID {resp.UUID}) y no se pudo guardar.", ex);
            // The stamp is real but the row still has Estado other than Timbrado and keeps
            // XmlPendientePac, because the UPDATE did not complete. A later retry therefore
            // resends the same XML and recovers the same UUID. The UUID and path are returned so
            // the operator can see the stamp.
            return new ResultadoTimbrado { Exitoso = false, EnDuda = true, UUID = resp.UUID, RutaXml = rutaXml,
                Error = TimbradoReciboNomina.MensajeTimbradoSinGuardar(recibo, resp.UUID, rutaXml, ex.Message) };
        }

        // Persistence already succeeded at this point, so this is reported as a success with a
        // warning and not as a failure.
        if (!llegoTimbrado)
        {
            // La respuesta SÍ vino pero sin el XML timbrado: el CFDI existe con ese UUID, se guardó y el portal
            // lo puede bajar. Se informa al llamador junto con el éxito.
            var aviso = $"El PAC devolvió el UUID {resp.UUID} de {recibo} SIN el XML timbrado (falta el TimbreFiscalDigital). " +
                        "Se guardó el UUID; descargue el XML timbrado del portal del PAC antes de entregar el recibo.";
            AppLogger.Error($"[NominaCfdiService] {aviso}");
            return new ResultadoTimbrado { Exitoso = true, UUID = resp.UUID, RutaXml = rutaXml, Error = aviso };
        }

        return new ResultadoTimbrado { Exitoso = true, UUID = resp.UUID, RutaXml = rutaXml };
    }

    // ───── helpers ADO.NET alineados (sin Dapper) ──────────────────────────

    /// <summary>
    /// Estado actual del recibo y el intento apartado de una vuelta anterior, leídos juntos. Si ya existe
    /// <c>XmlPendientePac</c> se pide; si no, el SELECT equivalente traería "Invalid column name" y dejaría el recibo
    /// sin timbrar hasta actualizar la BD.
    /// </summary>
    private static (string Estado, string? Intento) LeerEstado(int idRecibo)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        // Without the column the query returns a NULL pending attempt, so Decidir takes the
        // first-attempt path. ApartarIntento then stops the flow before any network call.
        using var cmd = new SqlCommand(HayColumnaPendiente(cnn, null)
            ? "SELECT Estado, XmlPendientePac FROM dbo.NominaRecibos WHERE IdRecibo=@r"
            : "SELECT Estado, CAST(NULL AS NVARCHAR(MAX)) AS XmlPendientePac FROM dbo.NominaRecibos WHERE IdRecibo=@r", cnn);
        cmd.Parameters.AddWithValue("@r", idRecibo);
        using var rd = cmd.ExecuteReader();
        if (!rd.Read()) throw new InvalidOperationException("Recibo no encontrado.");
        var estado = rd["Estado"]?.ToString() ?? "Borrador";
        return (estado, rd["XmlPendientePac"] == DBNull.Value ? null : rd["XmlPendientePac"]!.ToString());
    }

    /// <summary>
    /// Aparta el XML ya construido ANTES de llamar al PAC, con un UPDATE condicional — puede haber varias cajas.
    /// Sólo aparta el recibo aún en Calculado y sin intento activo.
    /// </summary>
    private static bool ApartarIntento(int idRecibo, string xml)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        // The receipt is never sent to the provider unless it can be reserved first, so a missing
        // column is an error and not a skip.
        if (!HayColumnaPendiente(cnn, null))
            throw new InvalidOperationException("Falta actualizar la base de datos (columna NominaRecibos.XmlPendientePac) para " +
                "timbrar recibos de nómina con seguridad. Ejecute «Verificar/Reparar tablas» o reinicie IxriZo.");

        using var cmd = new SqlCommand(@"
                UPDATE dbo.NominaRecibos SET XmlPendientePac = @x
                WHERE IdRecibo = @r AND Estado = N'Calculado' AND XmlPendientePac IS NULL", cnn);
        cmd.Parameters.Add("@x", System.Data.SqlDbType.NVarChar, -1).Value = xml;
        cmd.Parameters.AddWithValue("@r", idRecibo);
        // Exactly one row updated means this caller holds the attempt. Zero means another station
        // already reserved it, the status is no longer Calculado, or the receipt does not exist.
        // In every one of those cases the caller must not go to the provider.
        return cmd.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Suelta el intento cuando el PAC rechazó con certeza (nadie timbró). Best-effort: si falla, sólo se registra.
    /// Nunca toca uno ya en Timbrado.
    /// </summary>
    private static void LiberarIntento(int idRecibo)
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand("UPDATE dbo.NominaRecibos SET XmlPendientePac = NULL WHERE IdRecibo = @r AND Estado <> N'Timbrado'", cnn);
            cmd.Parameters.AddWithValue("@r", idRecibo);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"[NominaCfdiService] No se pudo cerrar el intento rechazado del recibo {idRecibo}: {ex.Message}");
        }
    }

    /// <summary>
    /// Guarda el XML en disco. Best-effort: un fallo de disco no debe convertir el timbre en un fallo;
    /// se registra y se devuelve null.
    /// </summary>
    private static string? Resguardar(string? carpeta, string archivo, string xml)
    {
        try
        {
            // A null folder makes CreateDirectory throw. The catch turns that into a null path,
            // like any other disk error.
            Directory.CreateDirectory(carpeta!);
            var ruta = Path.Combine(carpeta!, archivo);
            File.WriteAllText(ruta, xml, System.Text.Encoding.UTF8);
            return ruta;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"[NominaCfdiService] No se pudo resguardar el XML del recibo en disco ({archivo}): {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Volatile so that every thread sees the cached flag. Two threads racing on the first check
    /// both query and both store the same true value.
    /// </summary>
    private static volatile bool _hayColumnaPendiente;

    /// <summary>True cuando existe la columna <c>NominaRecibos.XmlPendientePac</c>. Sólo se recuerda el resultado
    /// positivo; mientras no exista se vuelve a consultar.</summary>
    internal static bool HayColumnaPendiente(SqlConnection cnn, SqlTransaction? tx)
    {
        // Only a positive answer is cached, so once the column is added a running process picks it
        // up without restarting.
        if (_hayColumnaPendiente) return true;
        using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.NominaRecibos','XmlPendientePac') IS NULL THEN 0 ELSE 1 END", cnn, tx);
        var hay = Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        if (hay) _hayColumnaPendiente = true;
        return hay;
    }
    private static NominaFiscalData CargarDatosRecibo(int idRecibo, out string estado, out int idPeriodo, out string serie, out string folio)
    {
        using var cnn = SqlConnectionFactory.OpenNew();

        // ── Cabecera: recibo + período + empleado + registro patronal del trabajador
        using (var cmd = new SqlCommand(@"
                SELECT r.IdRecibo, r.IdPeriodo, r.Estado, r.TotalPercepciones, r.TotalDeducciones,
                       p.FechaInicio, p.FechaFin, p.FechaPago, p.IdPeriodicidadPago,
                       e.IdEmpleado, e.Nombre, e.Apellidos, e.RFC, e.CURP, e.NSS, e.FechaIngreso, e.Puesto,
                       e.SalarioBaseCotiz, e.SalarioDiarioIntegrado,
                       e.IdTipoContrato, e.IdTipoJornada, e.IdTipoRegimen, e.IdRiesgoPuesto,
                       rp.RegistroPatronal
                FROM dbo.NominaRecibos r
                JOIN dbo.NominaPeriodos p ON p.IdPeriodo = r.IdPeriodo
                JOIN dbo.Empleados e ON e.IdEmpleado = r.IdEmpleado
                LEFT JOIN dbo.NominaRegistrosPatronales rp ON rp.IdRegistroPatronal = e.IdRegistroPatronal
                WHERE r.IdRecibo=@r", cnn))
        {
            cmd.Parameters.AddWithValue("@r", idRecibo);
            var datos = new NominaFiscalData();
            DateTime fechaIngreso = default, fechaFinPeriodo = default;
            using (var rd = cmd.ExecuteReader())
            {
                if (!rd.Read()) throw new InvalidOperationException("Recibo no encontrado.");
                estado = rd["Estado"]?.ToString() ?? "Borrador";
                idPeriodo = Convert.ToInt32(rd["IdPeriodo"]);
                var fechaInicio = Convert.ToDateTime(rd["FechaInicio"]);
                var fechaFin = Convert.ToDateTime(rd["FechaFin"]);
                var fechaPago = Convert.ToDateTime(rd["FechaPago"]);

                // These must stay equal to the defaults used on the retry path, so the file names
                // match between a first attempt and a retry.
                datos.Serie = "N";
                datos.Folio = idRecibo.ToString();
                datos.Fecha = HorarioSistema.Ahora();
                datos.LugarExpedicion = new FiscalConfig().LugarExpedicion;
                datos.ReceptorRFC = rd["RFC"]?.ToString() ?? "";
                datos.ReceptorNombre = $"{rd["Nombre"]} {rd["Apellidos"]}".Trim();
                datos.ReceptorRegimen = rd["IdTipoRegimen"] == DBNull.Value ? "605" : "605"; // sueldos
                datos.ReceptorCP = datos.LugarExpedicion;
                datos.FechaInicialPago = fechaInicio;
                datos.FechaFinalPago = fechaFin;
                datos.FechaPago = fechaPago;
                var idReciboLeido = Convert.ToInt32(rd["IdRecibo"]);
                // Inclusive day count minus unpaid days, never below zero. For example, a period
                // from the 1st to the 15th gives 15 days; with 2 unpaid days that is 13.
                datos.NumDiasPagados = Math.Max(0, (fechaFin - fechaInicio).Days + 1 - NominaIncidenciasService.DiasNoPagados(idReciboLeido));

                datos.EmisorRegistroPatronal = rd["RegistroPatronal"] == DBNull.Value ? null : rd["RegistroPatronal"]!.ToString();
                datos.EmpleadoCurp = rd["CURP"]?.ToString() ?? "";
                datos.EmpleadoNumSeguridadSocial = rd["NSS"] == DBNull.Value ? null : rd["NSS"]!.ToString();
                datos.EmpleadoFechaInicioRelLaboral = Convert.ToDateTime(rd["FechaIngreso"]);
                datos.EmpleadoTipoContrato = rd["IdTipoContrato"] == DBNull.Value ? "01" : rd["IdTipoContrato"]!.ToString(); // 01 Indeterminado
                datos.EmpleadoTipoJornada = rd["IdTipoJornada"] == DBNull.Value ? "01" : rd["IdTipoJornada"]!.ToString();   // 01 Diurna
                datos.EmpleadoTipoRegimen = rd["IdTipoRegimen"] == DBNull.Value ? "02" : rd["IdTipoRegimen"]!.ToString();    // 02 Sueldos
                datos.EmpleadoPuesto = rd["Puesto"] == DBNull.Value ? null : rd["Puesto"]!.ToString();
                datos.EmpleadoRiesgoPuesto = rd["IdRiesgoPuesto"] == DBNull.Value ? "1" : rd["IdRiesgoPuesto"]!.ToString();
                // Extraordinaria: la decide la periodicidad del PERÍODO.
                var periodicidad = rd["IdPeriodicidadPago"] == DBNull.Value ? null : rd["IdPeriodicidadPago"]!.ToString();
                // For an extraordinary period, both the payroll type and the periodicity code are
                // forced. Otherwise the period's code is used after trimming.
                if (ImssCalculo.PeriodoExtraordinario(periodicidad))
                {
                    datos.TipoNomina = "E";
                    datos.EmpleadoPeriodicidadPago = "99";
                }
                else
                {
                    datos.EmpleadoPeriodicidadPago = periodicidad.Trim();
                }

                // Fechas para los datos de separación.
                fechaIngreso = Convert.ToDateTime(rd["FechaIngreso"]);
                fechaFinPeriodo = fechaFin;
                // Salarios de cotización
                datos.EmpleadoSalarioBaseCotApor = Convert.ToDecimal(rd["SalarioBaseCotiz"]);
                datos.EmpleadoSalarioDiarioIntegrado = Convert.ToDecimal(rd["SalarioDiarioIntegrado"]);
            }
            // Copied out so the caller can name the file from the same values placed in the XML.
            serie = datos.Serie; folio = datos.Folio;

            // ── Conceptos (percepciones y deducciones con su clasificación SAT)
            using (var cmdDet = new SqlCommand(@"
                SELECT c.EsPercepcion, c.IdTipoPercepcionSat, c.IdTipoDeduccionSat, c.Nombre,
                       ISNULL(d.ImporteGravado,0) AS ImporteGravado, ISNULL(d.ImporteExento,0) AS ImporteExento,
                       ISNULL(d.Importe,0) AS Importe
                FROM dbo.NominaReciboDetalle d
                JOIN dbo.NominaConceptos c ON c.IdConcepto = d.IdConcepto
                WHERE d.IdRecibo=@r", cnn))
            {
                cmdDet.Parameters.AddWithValue("@r", idRecibo);
                using var rdDet = cmdDet.ExecuteReader();
                while (rdDet.Read())
                {
                    if (Convert.ToBoolean(rdDet["EsPercepcion"]))
                    {
                        // A concept with no SAT classification falls back to a fixed perception
                        // type. The same code is used for both the type and the key.
                        var tipoPerc = rdDet["IdTipoPercepcionSat"] == DBNull.Value ? "038" : rdDet["IdTipoPercepcionSat"]!.ToString()!;
                        datos.Percepciones.Add(new NominaPercepcionFiscalData
                        {
                            TipoPercepcion = tipoPerc,
                            Clave = tipoPerc,
                            Concepto = rdDet["Nombre"]?.ToString() ?? "",
                            ImporteGravado = Convert.ToDecimal(rdDet["ImporteGravado"]),
                            ImporteExento = Convert.ToDecimal(rdDet["ImporteExento"])
                        });
                    }
                    else
                    {
                        // Deductions fall back the same way. Only Importe is read for them; the
                        // taxed and exempt amounts apply to perceptions.
                        var tipoDeduc = rdDet["IdTipoDeduccionSat"] == DBNull.Value ? "004" : rdDet["IdTipoDeduccionSat"]!.ToString()!;
                        datos.Deducciones.Add(new NominaDeduccionFiscalData
                        {
                            TipoDeduccion = tipoDeduc,
                            Clave = tipoDeduc,
                            Concepto = rdDet["Nombre"]?.ToString() ?? "",
                            Importe = Convert.ToDecimal(rdDet["Importe"])
                        });
                    }
                }
            }

            // ── Incapacidades presentes en el recibo
            using (var cmdInc = new SqlCommand(@"
                SELECT Tipo, Dias, Porcentaje FROM dbo.NominaIncapacidades WHERE IdRecibo=@r", cnn))
            {
                cmdInc.Parameters.AddWithValue("@r", idRecibo);
                using var rdInc = cmdInc.ExecuteReader();
                while (rdInc.Read())
                {
                    // The percentage column is read but not used. No monetary amount is sent.
                    datos.Incapacidades.Add(new NominaIncapacidadFiscalData
                    {
                        TipoIncapacidad = rdInc["Tipo"]?.ToString() ?? "01",
                        DiasIncapacidad = Convert.ToInt32(rdInc["Dias"]),
                        ImporteMonetario = null
                    });
                }
            }

            // ── Datos de separación: sólo cuando hay una percepción de separación.
            if (datos.Percepciones.Any(p => IsrSeparacion.EsSeparacion(p.TipoPercepcion)))
            {
                // Separation data is filled in only when a separation perception exists. The
                // anual-exit check relies on these two values being present.
                datos.SeparacionNumAniosServicio = IsrSeparacion.AniosServicio(fechaIngreso, fechaFinPeriodo);
                datos.SeparacionUltimoSueldoMensOrd = IsrSeparacion.UltimoSueldoMensualOrdinario(datos.EmpleadoSalarioDiarioIntegrado);
            }
            return datos;
        }
    }

    /// <summary>
    /// Persiste el CFDI timbrado: marca el recibo como Timbrado con su UUID y el XML (vacío se guarda como NULL) y,
    /// si existe la columna, suelta el intento apartado.
    /// </summary>
    private static void PersistirTimbrado(int idRecibo, string uuid, string? xmlTimbrado)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        // The column clear is added only when the column exists, so the update also works on
        // databases that do not have it yet.
        using var cmd = new SqlCommand($@"
                UPDATE dbo.NominaRecibos SET
                    Estado=N'Timbrado', UUID=@u, SelloSat=NULLIF(@x, N''), FechaTimbrado={HorarioSistema.SqlAhora()}
                    {(HayColumnaPendiente(cnn, null) ? ", XmlPendientePac=NULL" : "")}
                WHERE IdRecibo=@r", cnn);
        cmd.Parameters.AddWithValue("@u", uuid);
        cmd.Parameters.AddWithValue("@x", xmlTimbrado!);
        cmd.Parameters.AddWithValue("@r", idRecibo);
        cmd.ExecuteNonQuery();
    }
}
