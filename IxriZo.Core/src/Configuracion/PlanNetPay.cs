using System.Collections.Generic;

namespace IxriZo.Core.Configuracion;

/// <summary>El plan de NetPay entero, con el motivo por el que quedó como quedó cada clave.</summary>
public sealed record PlanNetPay(IReadOnlyList<EscrituraIni> Renglones, EstadoNetPay Estado, bool EscribirMarca);
