/*
 * Plain data classes for the pharmacy module: doctors, prescription types, the catalog of
 * controlled classifications, controlled articles, prescriptions with their lines and dispensings,
 * rows of the controlled-substance log, prescription alerts and query filters. A Receta holds its
 * RecetaDetalle lines and its RecetaSurtido dispensings, and each dispensing holds its own
 * RecetaSurtidoDetalle lines; the integer Id fields link these records together. Most members are
 * settable properties with non-null string defaults. Only a few members compute anything:
 * NombreCompleto, ArticuloControlado.TopeUnidades, Receta.DiasParaVencer and
 * RecetaDetalle.CantidadPendiente. LogCOFEPRIS has one property for each column that
 * LibroControlCofepris.RegistrarSiControlado inserts, plus display fields.
 */
using System;
using System.Collections.Generic;

namespace IxriZo.Farmacia
{
    // ---------------------------------------------------------------
    // MEDICOS
    // ---------------------------------------------------------------
    public sealed class Medico
    {
        /// <summary>
        /// Receta.IdMedico and LogCOFEPRIS.IdMedico point to this key; RegistrarSiControlado writes
        /// DBNull when no doctor is passed.
        /// </summary>
        public int IdMedico { get; set; }
        public string Nombre { get; set; } = "";
        public string ApellidoPaterno { get; set; } = "";
        public string ApellidoMaterno { get; set; } = "";
        /// <summary>
        /// The log does not read this property; RegistrarSiControlado takes the license as its own
        /// cedulaMedico string, trims it and stores NULL when it is blank.
        /// </summary>
        public string Cedula { get; set; } = "";
        public string CedulaEspecialidad { get; set; } = "";
        public string Especialidad { get; set; } = "";
        public string RFC { get; set; } = "";
        public string Telefono { get; set; } = "";
        public string Email { get; set; } = "";
        public string Clinica { get; set; } = "";
        public string Direccion { get; set; } = "";
        public string FolioSSA { get; set; } = "";
        /// <summary>
        /// New instances start active, so a doctor built in code counts as active until Activo is
        /// set to false.
        /// </summary>
        public bool Activo { get; set; } = true;
        public string UsuarioAlta { get; set; } = "";

        // Propiedad calculada
        public string NombreCompleto => $"{Nombre} {ApellidoPaterno} {ApellidoMaterno}".Trim();

        // Campos de enriquecimiento (solo lectura, solo en lista)
        public bool HabilitadoControlados { get; set; }
        /// <summary>
        /// Left unset, this holds DateTime.MinValue, because it is a non-nullable DateTime.
        /// </summary>
        public DateTime FechaAlta { get; set; }
        public int TotalRecetas { get; set; }
        public DateTime? UltimaReceta { get; set; }
    }

    // ---------------------------------------------------------------
    // TIPOS DE RECETA
    // ---------------------------------------------------------------
    public sealed class TipoReceta
    {
        public int IdTipo { get; set; }
        public string Clave { get; set; } = "";
        public string Nombre { get; set; } = "";
        public int DiasVigencia { get; set; }
        /// <summary>
        /// Defaults to true, so a new prescription type requires a signature unless it is turned
        /// off.
        /// </summary>
        public bool RequiereFirma { get; set; } = true;
        public bool PermiteControlados { get; set; }
        /// <summary>
        /// A type allows one dispensing by default, which matches the Receta.MaxSurtidos default of
        /// 1.
        /// </summary>
        public int MaxSurtidos { get; set; } = 1;
        public bool RequiereSello { get; set; }
        public string ColorReceta { get; set; } = "";
        public string NormaNOM { get; set; } = "";
        public bool Activo { get; set; } = true;
    }

    // ---------------------------------------------------------------
    // CATALOGO DE CONTROLADOS (dinámico, no hardcodeado)
    // ---------------------------------------------------------------
    public sealed class ClasificacionControlado
    {
        public int IdClasificacion { get; set; }
        public string Clave { get; set; } = "";
        public string Nombre { get; set; } = "";
        public string Grupo { get; set; } = ""; // "I", "II" o "III"
        public string RequiereTipoReceta { get; set; } = "";
        /// <summary>
        /// A new classification starts with 30 days of validity when nothing else is loaded.
        /// </summary>
        public int DiasVigenciaReceta { get; set; } = 30;
        // Tope legal de unidades por receta según la norma/tipo de
        // medicamento. Es el valor por defecto de cada artículo controlado
        // de esta clasificación; el admin puede sobreescribirlo a la baja
        // por artículo. NULL = sin tope legal definido para esta clasificación.
        public int? MaxUnidadesPorReceta { get; set; }
        public string NormaAplicable { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public bool Activo { get; set; } = true;
        /// <summary>
        /// A null value means the classification names no required prescription type;
        /// ArticuloControlado carries a property with the same name.
        /// </summary>
        public int? IdTipoRecetaRequerida { get; set; }
        public string NombreTipoRecetaRequerida { get; set; } = "";
    }

    // ---------------------------------------------------------------
    // ARTICULOS CONTROLADOS
    // ---------------------------------------------------------------
    public sealed class ArticuloControlado
    {
        public int IdArticuloControlado { get; set; }
        public int IdArticulo { get; set; }
        public int IdClasificacion { get; set; }
        /// <summary>
        /// The per-article limit is nullable and is combined with MaxUnidadesClasificacion in
        /// TopeUnidades, so an article with no limit of its own still gets a value from that
        /// calculation.
        /// </summary>
        public int? MaxUnidadesReceta { get; set; }
        /// <summary>
        /// Defaults to true, so a controlled article built without this flag requires a
        /// prescription.
        /// </summary>
        public bool RequiereReceta { get; set; } = true;
        /// <summary>
        /// RegistrarSiControlado takes the sanitary registration as a separate parameter, and it
        /// reaches LogCOFEPRIS only when that column exists.
        /// </summary>
        public string RegistroSanitario { get; set; } = "";
        public string ClaveProducto { get; set; } = "";
        public DateTime FechaAlta { get; set; }
        public string UsuarioAlta { get; set; } = "";
        // Tope legal de la clasificación para el tope efectivo del artículo.
        public int? MaxUnidadesClasificacion { get; set; }
        // Regla de prescripción del artículo, heredada de la
        // clasificación a menos que se sobreescriba por artículo.
        public int? IdTipoRecetaRequerida { get; set; }

        // Tope EFECTIVO de unidades por receta a partir del tope legal de la
        // clasificación y el que el admin haya puesto a este artículo.
        // Ver las reglas en ReglaRecetaControlado.TopeUnidades.
        public int? TopeUnidades => IxriZo.Core.Farmacia.ReglaRecetaControlado.TopeUnidades(MaxUnidadesReceta, MaxUnidadesClasificacion);

        // Campos de enriquecimiento
        public string NombreArticulo { get; set; } = "";
        public string ClaveArticulo { get; set; } = "";
        public string NombreClasificacion { get; set; } = "";
        public string GrupoClasificacion { get; set; } = "";
        public string ClaveTipoRecetaRequerida { get; set; } = "";
        public string NombreTipoRecetaRequerida { get; set; } = "";
    }

    // ---------------------------------------------------------------
    // RECETAS (cabecera + detalle + surtidos)
    // ---------------------------------------------------------------
    public sealed class Receta
    {
        public int IdReceta { get; set; }
        public string FolioReceta { get; set; } = "";
        public string FolioInterno { get; set; } = "";
        public int IdMedico { get; set; }
        public int? IdCliente { get; set; }
        public string NombrePaciente { get; set; } = "";
        public int? EdadPaciente { get; set; }
        /// <summary>
        /// A char that defaults to 'M', so a prescription with no sex recorded still carries 'M'.
        /// </summary>
        public char SexoPaciente { get; set; } = 'M';
        public int IdTipoReceta { get; set; }
        public DateTime FechaEmision { get; set; }
        /// <summary>
        /// Null marks a prescription with no expiry date; DiasParaVencer then returns -999 instead
        /// of a day count.
        /// </summary>
        public DateTime? FechaVencimiento { get; set; }
        public DateTime FechaRegistro { get; set; }
        /// <summary>
        /// New prescriptions start in the PENDIENTE state; RecetaDetalle.Estado has the same
        /// default.
        /// </summary>
        public string Estado { get; set; } = "PENDIENTE";
        public int SurtidosRealizados { get; set; }
        /// <summary>
        /// Together with SurtidosRealizados, this gives the number of dispensings made against the
        /// allowed number; both start at 0 and 1.
        /// </summary>
        public int MaxSurtidos { get; set; } = 1;
        public bool Retenida { get; set; }
        public string Observaciones { get; set; } = "";
        public string UsuarioRegistro { get; set; } = "";

        // Campos de enriquecimiento
        public string NombreMedico { get; set; } = "";
        public string CedulaMedico { get; set; } = "";
        public string EspecialidadMedico { get; set; } = "";
        public string ClinicaMedico { get; set; } = "";
        public bool MedicoHabilitado { get; set; }
        public string NombreTipoReceta { get; set; } = "";
        public string ColorReceta { get; set; } = "";
        public bool TieneControlados { get; set; }
        public int DiasParaVencer
        {
            get
            {
                // -999 stands for "no expiry date", so callers must not treat it as a real count
                // of days.
                if (!FechaVencimiento.HasValue) return -999;
                // Only the current time is cut to its date, not FechaVencimiento. The cast
                // truncates toward zero: an expiry on the 15th at 00:00 seen on the 10th gives 5,
                // an expiry on the 8th gives -2, and an expiry at 18:00 today gives 0.75, which
                // becomes 0.
                return (int)(FechaVencimiento.Value - IxriZo.Configuracion.HorarioSistema.Ahora().Date).TotalDays;
            }
        }

        /// <summary>
        /// Both lists start empty rather than null, so callers can add to them or enumerate them
        /// without a null check.
        /// </summary>
        public List<RecetaDetalle> Detalle { get; set; } = new();
        public List<RecetaSurtido> Surtidos { get; set; } = new();
    }

    // ---------------------------------------------------------------
    // RECETA DETALLE
    // ---------------------------------------------------------------
    public sealed class RecetaDetalle
    {
        public int IdDetalle { get; set; }
        public int IdReceta { get; set; }
        public int IdArticulo { get; set; }
        public decimal CantidadRecetada { get; set; }
        /// <summary>
        /// Decimal, so fractional quantities work; CantidadPendiente is taken from this value.
        /// </summary>
        public decimal CantidadSurtida { get; set; }
        public string Dosis { get; set; } = "";
        public string Duracion { get; set; } = "";
        public string Indicaciones { get; set; } = "";
        public string Estado { get; set; } = "PENDIENTE";
        public bool EsControlado { get; set; }
        public int? MaxUnidades { get; set; }

        // Propiedad calculada - cantidad pendiente de surtir
        public decimal CantidadPendiente => CantidadRecetada - CantidadSurtida;

        // Campos de enriquecimiento
        public string NombreArticulo { get; set; } = "";
        public string ClaveArticulo { get; set; } = "";
        public string GrupoControlado { get; set; } = "";
    }

    // ---------------------------------------------------------------
    // SURTIDOS (cabecera)
    // ---------------------------------------------------------------
    public sealed class RecetaSurtido
    {
        public int IdSurtido { get; set; }
        public int IdReceta { get; set; }
        public int NumeroSurtido { get; set; }
        /// <summary>
        /// Non-nullable, so each dispensing refers to one sale.
        /// </summary>
        public int IdVenta { get; set; }
        public DateTime FechaSurtido { get; set; }
        public int? IdCliente { get; set; }
        public string UsuarioSurtio { get; set; } = "";
        public string Observaciones { get; set; } = "";
        public List<RecetaSurtidoDetalle> Detalle { get; set; } = new();
    }

    // ---------------------------------------------------------------
    // SURTIDOS DETALLE
    // ---------------------------------------------------------------
    public sealed class RecetaSurtidoDetalle
    {
        public int IdSurtidoDetalle { get; set; }
        public int IdSurtido { get; set; }
        public int IdDetalle { get; set; }
        public int IdArticulo { get; set; }
        public decimal CantidadSurtida { get; set; }
        public string NumeroLote { get; set; } = "";
        /// <summary>
        /// The lot is stored both as free text and as an optional key, and this class does not keep
        /// the two in step.
        /// </summary>
        public int? IdLote { get; set; }
        public DateTime? FechaCaducidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        /// <summary>
        /// This is a separate stored value, not computed here from PrecioUnitario and
        /// CantidadSurtida.
        /// </summary>
        public decimal Importe { get; set; }
        public string NombreArticulo { get; set; } = "";
    }

    // ---------------------------------------------------------------
    // LOG COFEPRIS (libro de control especial)
    // ---------------------------------------------------------------
    public sealed class LogCOFEPRIS
    {
        /// <summary>
        /// ObtenerSaldoAnterior orders by IdLog descending, so the row with the highest IdLog
        /// supplies the next SaldoAnterior for its article.
        /// </summary>
        public int IdLog { get; set; }
        public DateTime FechaMovimiento { get; set; }
        /// <summary>
        /// RegistrarSiControlado computes balances for ENTRADA, SALIDA and AJUSTE; any other value
        /// keeps SaldoActual equal to SaldoAnterior.
        /// </summary>
        public string TipoMovimiento { get; set; } = "";
        public int IdArticulo { get; set; }
        public int IdClasificacion { get; set; }
        public decimal CantidadMovimiento { get; set; }
        public decimal SaldoAnterior { get; set; }
        /// <summary>
        /// With a previous balance of 20, a SALIDA of 5 gives 20 and 15, an ENTRADA of 5 gives 20
        /// and 25, and an AJUSTE of 12 gives 20 and 12, because an AJUSTE stores its quantity as
        /// the new balance.
        /// </summary>
        public decimal SaldoActual { get; set; }
        /// <summary>
        /// RegistrarAjusteSaldoInicial writes INVENTARIO_INICIAL here for the single seeded AJUSTE
        /// row.
        /// </summary>
        public string TipoDocumento { get; set; } = "";
        public int? IdDocumento { get; set; }
        public int? IdReceta { get; set; }
        public string FolioReceta { get; set; } = "";
        public int? IdMedico { get; set; }
        public string NombrePaciente { get; set; } = "";
        public string Usuario { get; set; } = "";
        public string Observaciones { get; set; } = "";
        /// <summary>
        /// Written as "yyyy-MM" with the invariant culture from HorarioSistema.Ahora() at insert
        /// time, so it is the month of logging, not of the source document.
        /// </summary>
        public string PeriodoReporte { get; set; } = "";
        // ---- Campos enriquecidos para el archivo electrónico COFEPRIS ----
        public string CedulaMedico { get; set; } = "";
        public string DomicilioPaciente { get; set; } = "";
        public string Lote { get; set; } = "";
        public DateTime? FechaCaducidad { get; set; }
        public string RegistroSanitario { get; set; } = "";

        // Campos de enriquecimiento
        public string NombreArticulo { get; set; } = "";
        public string NombreMedico { get; set; } = "";
        public string NombreClasificacion { get; set; } = "";
        public string GrupoClasificacion { get; set; } = "";

        // Grupo sanitario del artículo y su nombre, para mostrar/agrupar.
        public int? IdGrupo { get; set; }
        public string NombreGrupo { get; set; } = "";
    }

    // ---------------------------------------------------------------
    // ALERTAS DE RECETAS
    // ---------------------------------------------------------------
    public sealed class RecetaAlerta
    {
        public int IdReceta { get; set; }
        public string FolioInterno { get; set; } = "";
        public string FolioReceta { get; set; } = "";
        public string NombreMedico { get; set; } = "";
        public string NombrePaciente { get; set; } = "";
        public string NombreTipo { get; set; } = "";
        public DateTime? FechaVencimiento { get; set; }
        /// <summary>
        /// Unlike Receta.DiasParaVencer, this is a plain stored integer and is not computed from
        /// FechaVencimiento.
        /// </summary>
        public int DiasParaVencer { get; set; }
        public int SurtidosPendientes { get; set; }
        public bool TieneControlados { get; set; }
        public string Estado { get; set; } = "";
    }

    // ---------------------------------------------------------------
    // FILTROS PARA CONSULTAS
    // ---------------------------------------------------------------
    public sealed class FiltroRecetas
    {
        public string? Estado { get; set; }
        public int? IdMedico { get; set; }
        public DateTime? Desde { get; set; }
        public DateTime? Hasta { get; set; }
        public int? IdTipoReceta { get; set; }
        /// <summary>
        /// A bool, so it is false unless set; unlike the other filter fields, it cannot be left
        /// unset.
        /// </summary>
        public bool SoloControlados { get; set; }
        public string? TextoBusqueda { get; set; }
    }

    public sealed class FiltroReporteCOFEPRIS
    {
        /// <summary>
        /// Non-nullable, unlike the optional dates in FiltroRecetas; a range left unset holds
        /// DateTime.MinValue at both ends.
        /// </summary>
        public DateTime Desde { get; set; }
        public DateTime Hasta { get; set; }
        /// <summary>
        /// Defaults to MENSUAL; per the inline note, the only other value is BIMESTRAL.
        /// </summary>
        public string TipoReporte { get; set; } = "MENSUAL"; // MENSUAL, BIMESTRAL
        public int? IdClasificacion { get; set; }
        public int? IdArticulo { get; set; }
    }
}
