using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Restaurante;

/// <summary>
/// El plan de una copia masiva: caja de cobro origen y cajas de cobro destino.
/// Inmutable y determinístico: el mismo pedido contra el mismo estado siempre
/// da el mismo plan. Eso es lo que le permite al cliente mostrar el detalle de
/// antemano, y a la API rechazar si algo cambió entre el "ver" y el
/// "confirmar" (la misma Firma = "lo que viste sigue valiendo").
///
/// Unidad de decisión: la CAJA. Se compara y se copia caja contra caja, y los
/// renglones de forzado se arman caja por caja.
/// </summary>
public sealed class PlanCopiaRuteo
{
    internal PlanCopiaRuteo(
        int cajaOrigen,
        IReadOnlyList<int> cajasDestino,
        PartesRuteo partes,
        IReadOnlyList<ReglaRuteo> reglasAlta,
        IReadOnlyList<ReglaRuteo> reglasBaja,
        IReadOnlyList<CambioForzadoCaja> forzados,
        IReadOnlyList<CambioCuentaCaja> cuenta,
        IReadOnlyList<CambioCopiaRuteo> renglones,
        IReadOnlyList<string> avisos,
        string motivo)
    {
        CajaOrigen   = cajaOrigen;
        CajasDestino = cajasDestino;
        Partes       = partes;
        ReglasAlta   = reglasAlta;
        ReglasBaja   = reglasBaja;
        Forzados     = forzados;
        Cuenta       = cuenta;
        Renglones    = renglones;
        Avisos       = avisos;
        // A null reason is stored as empty, so Motivo never returns null.
        Motivo       = motivo ?? string.Empty;
        // Computed last, after every property is set, because ArmarFirma reads them; moving it up
        // would sign null or empty lists.
        Firma        = ArmarFirma();
    }

    /// <summary>La caja de cobro que tenía el ruteo bueno.</summary>
    public int CajaOrigen { get; }

    /// <summary>Las cajas de cobro que se igualan a ella.</summary>
    public IReadOnlyList<int> CajasDestino { get; }

    public PartesRuteo Partes { get; }

    /// <summary>Las reglas de ruteo (punto de impresión por categoría) que hay
    /// que dar de alta en los destinos.</summary>
    public IReadOnlyList<ReglaRuteo> ReglasAlta { get; }

    /// <summary>Las reglas que hay que quitar de los destinos.</summary>
    public IReadOnlyList<ReglaRuteo> ReglasBaja { get; }

    /// <summary>Los forzados de artículo que cambian, caja por caja.</summary>
    public IReadOnlyList<CambioForzadoCaja> Forzados { get; }

    /// <summary>Los cambios de la cuenta, caja por caja.</summary>
    public IReadOnlyList<CambioCuentaCaja> Cuenta { get; }

    /// <summary>Cada renglón concreto que cambia, en números puros: qué se
    /// copia, a qué caja, el renglón, el ANTES y el DESPUÉS. Es la fuente de la
    /// ventana de deshacer (IxriZo.Core.Paquetes).</summary>
    public IReadOnlyList<CambioCopiaRuteo> Renglones { get; }

    /// <summary>Lo que se informa sobre el plan, tal como vino, en su
    /// orden.</summary>
    public IReadOnlyList<string> Avisos { get; }

    /// <summary>Justificación del plan, si se dio alguna.</summary>
    public string Motivo { get; }

    /// <summary>
    /// Renglones and Avisos are not counted: a plan with only warnings still reports no changes.
    /// </summary>
    public bool HayCambios => ReglasAlta.Count + ReglasBaja.Count + Forzados.Count + Cuenta.Count > 0;

    /// <summary>Huella determinística del plan entero ("qué pensaba hacer"): si
    /// al evaluarse de nuevo da otra, algo cambió entre un paso y el otro.
    /// Se arma con identificadores (cajas de cobro, puntos de impresión,
    /// categorías, artículos), no con los nombres.</summary>
    public string Firma { get; }

    /// <summary>
    /// The signature depends on list order: the same rules in another order give a different Firma,
    /// so builders must emit lists in a stable order. Motivo, Avisos and Renglones are left out, so
    /// changing only those keeps the signature.
    /// </summary>
    private string ArmarFirma()
    {
        // A null IdCaja is written as "*", which keeps a rule for every register distinct from one
        // bound to a register; e.g. point 3, category 7, no register gives "3,7,*;".
        string Regla(ReglaRuteo r) => $"{r.IdPuntoImpresion.ToString(CultureInfo.InvariantCulture)}," +
                                      $"{r.IdCategoria.ToString(CultureInfo.InvariantCulture)}," +
                                      $"{r.IdCaja?.ToString(CultureInfo.InvariantCulture) ?? "*"};";
        var s = new System.Text.StringBuilder();
        s.Append('O').Append(CajaOrigen.ToString(CultureInfo.InvariantCulture)).Append('|');
        // Partes goes in as its integer value, so renumbering the enum members changes every
        // signature.
        s.Append(((int)Partes).ToString(CultureInfo.InvariantCulture)).Append('|');
        foreach (var d in CajasDestino) s.Append('D').Append(d.ToString(CultureInfo.InvariantCulture)).Append(';');
        foreach (var r in ReglasAlta)  s.Append("R+").Append(Regla(r));
        foreach (var r in ReglasBaja)  s.Append("R-").Append(Regla(r));
        // A null print point is written as "-", so removing an override signs differently from
        // setting one; e.g. item 12 on register 4 with no point gives "F12,4=-;".
        foreach (var f in Forzados)    s.Append('F').Append(f.IdArticulo.ToString(CultureInfo.InvariantCulture)).Append(',')
                                        .Append(f.IdCaja.ToString(CultureInfo.InvariantCulture)).Append('=')
                                        .Append(f.IdPuntoImpresion?.ToString(CultureInfo.InvariantCulture) ?? "-").Append(';');
        foreach (var c in Cuenta)      s.Append('C').Append(c.IdCaja.ToString(CultureInfo.InvariantCulture)).Append('=')
                                        .Append(c.IdPuntoImpresion?.ToString(CultureInfo.InvariantCulture) ?? "-").Append(';');
        return s.ToString();
    }
}
