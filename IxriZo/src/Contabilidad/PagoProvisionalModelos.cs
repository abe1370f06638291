using System.Collections.Generic;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

/// <summary>
/// Los datos del ejercicio fiscal de una razón social: la fuente del pago
/// provisional, el coeficiente de utilidad, las pérdidas por amortizar y la
/// PTU pagada.
/// </summary>
public sealed record DatosEjercicioIsr(
    int IdRazonSocial,
    int Ejercicio,
    string RegimenFiscal,
    FuentePagoProvisional Fuente,
    decimal? CoeficienteUtilidad,
    decimal PerdidasPorAmortizar,
    decimal PtuPagada,
    int? MesPagoPtu);

/// <summary>
/// Lo que se calcula y se le muestra al usuario antes de guardar, con los
/// renglones, los avisos y el motivo del rechazo si no se puede guardar.
/// </summary>
public sealed record CalculoPagoProvisional
{
    /// <param name="Datos">
    /// Los datos del ejercicio; <see langword="null"/> si no los hay.
    /// </param>
    /// <param name="Regimen">El régimen del cálculo.</param>
    /// <param name="Ingresos">Los renglones de ingresos del mes.</param>
    /// <param name="Deducciones">Los renglones de deducciones del mes.</param>
    /// <param name="Resultado">
    /// <see langword="null"/> si no se pudo calcular.
    /// </param>
    public CalculoPagoProvisional(
        int IdRazonSocial,
        string RazonSocial,
        int Ejercicio,
        int Mes,
        DatosEjercicioIsr? Datos,
        RegimenPagoProvisional? Regimen,
        decimal OtrasDeduccionesMes,
        decimal RetencionMes,
        IReadOnlyList<RenglonPagoProvisional> Ingresos,
        IReadOnlyList<RenglonPagoProvisional> Deducciones,
        ResultadoPagoProvisional? Resultado,
        IReadOnlyList<string> Avisos,
        string? Rechazo)
    {
        // Property order must match the constructor and Deconstruct. A new field needs the
        // parameter, the property and the out value added in the same place in all three.
        this.IdRazonSocial = IdRazonSocial;
        this.RazonSocial = RazonSocial;
        this.Ejercicio = Ejercicio;
        this.Mes = Mes;
        this.Datos = Datos;
        this.Regimen = Regimen;
        this.OtrasDeduccionesMes = OtrasDeduccionesMes;
        this.RetencionMes = RetencionMes;
        // Record equality compares these lists by reference. Two calculations with the same rows
        // in different list instances are not equal.
        this.Ingresos = Ingresos;
        this.Deducciones = Deducciones;
        this.Resultado = Resultado;
        this.Avisos = Avisos;
        this.Rechazo = Rechazo;
    }

    /// <summary>
    /// Init-only, so a changed calculation is a copy made with "with". Every other value, including
    /// Resultado and Rechazo, is carried over unchanged.
    /// </summary>
    public int IdRazonSocial { get; init; }
    public string RazonSocial { get; init; }
    public int Ejercicio { get; init; }
    public int Mes { get; init; }
    /// <summary>
    /// Los datos del ejercicio; <see langword="null"/> si no los hay.
    /// </summary>
    public DatosEjercicioIsr? Datos { get; init; }
    /// <summary>El régimen del cálculo.</summary>
    public RegimenPagoProvisional? Regimen { get; init; }
    /// <summary>Los renglones de ingresos del mes.</summary>
    public IReadOnlyList<RenglonPagoProvisional> Ingresos { get; init; }
    /// <summary>Los renglones de deducciones del mes.</summary>
    public IReadOnlyList<RenglonPagoProvisional> Deducciones { get; init; }
    /// <summary>
    /// These are plain decimals with no null state, so zero stands for no other deductions or no
    /// withholding.
    /// </summary>
    public decimal OtrasDeduccionesMes { get; init; }
    public decimal RetencionMes { get; init; }
    /// <summary>
    /// <c>null</c> si no se pudo calcular.
    /// </summary>
    public ResultadoPagoProvisional? Resultado { get; init; }
    /// <summary>
    /// Warnings never block saving; only Rechazo and the validity of Resultado do.
    /// </summary>
    public IReadOnlyList<string> Avisos { get; init; }
    /// <summary>
    /// Any non-null text blocks saving, even when Resultado is valid.
    /// </summary>
    public string? Rechazo { get; init; }

    /// <summary>
    /// Se puede guardar si no hay rechazo y el resultado es válido.
    /// </summary>
    public bool SePuedeGuardar => Rechazo == null && Resultado is { EsValido: true };

    /// <summary>
    /// Positional deconstruction yields 13 values in constructor order. Ejercicio and Mes, the two
    /// decimals and the two row lists share types, so swapping them compiles and silently mixes
    /// values.
    /// </summary>
    public void Deconstruct(
        out int IdRazonSocial,
        out string RazonSocial,
        out int Ejercicio,
        out int Mes,
        out DatosEjercicioIsr? Datos,
        out RegimenPagoProvisional? Regimen,
        out decimal OtrasDeduccionesMes,
        out decimal RetencionMes,
        out IReadOnlyList<RenglonPagoProvisional> Ingresos,
        out IReadOnlyList<RenglonPagoProvisional> Deducciones,
        out ResultadoPagoProvisional? Resultado,
        out IReadOnlyList<string> Avisos,
        out string? Rechazo)
    {
        IdRazonSocial = this.IdRazonSocial;
        RazonSocial = this.RazonSocial;
        Ejercicio = this.Ejercicio;
        Mes = this.Mes;
        Datos = this.Datos;
        Regimen = this.Regimen;
        OtrasDeduccionesMes = this.OtrasDeduccionesMes;
        RetencionMes = this.RetencionMes;
        Ingresos = this.Ingresos;
        Deducciones = this.Deducciones;
        Resultado = this.Resultado;
        Avisos = this.Avisos;
        Rechazo = this.Rechazo;
    }
}

/// <summary>
/// Los datos del pago provisional ya guardado.
/// </summary>
public sealed record PagoProvisionalGuardado(
    int IdPagoProvisional,
    decimal IsrACargo,
    int? IdPolizaBorrador,
    string? Aviso);
