using System;
using DevExpress.XtraReports.Parameters;
using IxriZo.Configuracion;

namespace IxriZo.Impresion;

/// <summary>
/// Valor seguro para cargar un parámetro de reporte (<see cref="Parameter.Value"/>): en lugar de
/// <b>null</b> o <see cref="DBNull.Value"/> se da un valor del tipo del parámetro.
/// </summary>
internal static class ReportParamGuard
{
    public static object ValorSeguro(Parameter? p, object? value)
    {
        if (value != null && value != DBNull.Value)
        {
            return value;
        }

        // With no parameter, the fallback is treated as text and returns an empty string.
        Type tipo = p?.Type ?? typeof(string);
        if (tipo == typeof(decimal))
        {
            return 0m;
        }

        if (tipo == typeof(int))
        {
            return 0;
        }

        if (tipo == typeof(long))
        {
            return 0L;
        }

        if (tipo == typeof(double))
        {
            return 0d;
        }

        if (tipo == typeof(float))
        {
            return 0f;
        }

        if (tipo == typeof(bool))
        {
            return false;
        }

        if (tipo == typeof(DateTime))
        {
            // A missing date becomes the current system time rather than a default date.
            return HorarioSistema.Ahora();
        }

        // Any other type, including enums or Guid, receives an empty string.
        return string.Empty;
    }
}
