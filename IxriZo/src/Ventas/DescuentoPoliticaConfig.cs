/*
 * Holds the current discount policy, built from two configuration values and cached under a lock
 * until Refrescar clears it. Porcentaje turns each raw setting into a decimal, giving 0 for
 * anything blank, unparsable or not positive.
 */
using System;
using System.Globalization;
using IxriZo.Configuracion;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;

namespace IxriZo.Ventas
{
	public static class DescuentoPoliticaConfig
	{
		public const string ClaveSinAutorizacion = "POS_DESCUENTO_SIN_AUTORIZACION";

		public const string ClaveMaximo = "POS_DESCUENTO_MAXIMO";

		private static readonly object _lock = new object();

		private static PoliticaDescuento? _cache;

		public static PoliticaDescuento Vigente
		{
			get
			{
				lock (_lock)
				{
					PoliticaDescuento politicaDescuento;
					if (_cache.HasValue)
					{
						politicaDescuento = _cache!.Value;
						return politicaDescuento;
					}
					// Starts as SinPolitica. If reading configuration throws, that default is
					// cached too and stays until Refrescar.
					politicaDescuento = PoliticaDescuento.SinPolitica;
					try
					{
						ConfigService configService = new ConfigService();
						politicaDescuento = new PoliticaDescuento(Porcentaje(configService.Get("POS_DESCUENTO_SIN_AUTORIZACION")), Porcentaje(configService.Get("POS_DESCUENTO_MAXIMO")));
					}
					catch (Exception ex)
					{
						AppLogger.Debug("[DescuentoPoliticaConfig] " + ex.Message);
					}
					_cache = politicaDescuento;
					return politicaDescuento;
				}
			}
		}

		public static void Refrescar()
		{
			lock (_lock)
			{
				_cache = null;
			}
		}

		internal static decimal Porcentaje(string valor)
		{
			if (string.IsNullOrWhiteSpace(valor))
			{
				return 0m;
			}
			string text = valor.Trim().Replace("%", "").Trim();
			// Thousands separators are refused, so invariant parsing of "1,5" fails instead of
			// giving 15. The later attempts (current culture, then "1.5") give 1.5. " 12.5 % " is
			// trimmed to "12.5" and parses as 12.5.
			NumberStyles estilo = NumberStyles.Number & ~NumberStyles.AllowThousands;
			if (!decimal.TryParse(text, estilo, CultureInfo.InvariantCulture, out var result) && !decimal.TryParse(text, estilo, CultureInfo.CurrentCulture, out result) && !decimal.TryParse(text.Replace(',', '.'), estilo, CultureInfo.InvariantCulture, out result))
			{
				return 0m;
			}
			// Zero and negative values become 0. There is no upper limit.
			if (!(result > 0m))
			{
				return 0m;
			}
			return result;
		}
	}
}
