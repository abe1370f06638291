using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Nomina
{
    /// <summary>
    /// Los DÍAS DE VACACIONES que se le deben a un trabajador en su baja: los de los aniversarios
    /// que no han prescrito, menos lo que ya gozó desde el primero de ellos.
    /// </summary>
    public static class VacacionesPendientes
    {
        /// <summary>Meses tras el aniversario en que prescriben las vacaciones no gozadas.</summary>
        public const int MesesParaPrescribir = 18;

        /// <summary>Los aniversarios cumplidos del trabajador entre su ingreso y su baja.</summary>
        /// <remarks>
        /// Cada uno trae si ya había prescrito a la fecha de baja.
        /// </remarks>
        public static IReadOnlyList<Aniversario> Aniversarios(DateTime fechaIngreso, DateTime fechaBaja)
        {
            var lista = new List<Aniversario>();
            // The loop ends at the first anniversary after the termination date. If the start date
            // is on or after termination, the result is empty.
            for (var n = 1; ; n++)
            {
                // Each anniversary is computed from the start date, not the previous one, so a Feb
                // 29 start gives Feb 28 in 2021 but Feb 29 again in 2024.
                var fecha = fechaIngreso.Date.AddYears(n);
                if (fecha > fechaBaja.Date)
                    break;
                // Vacation days lapse when the 18 months fall on or before the termination date
                // itself.
                var prescrito = fecha.AddMonths(MesesParaPrescribir) <= fechaBaja.Date;
                lista.Add(new Aniversario(n, fecha, PrimaVacacionalCalculo.DiasVacaciones(n), prescrito));
            }
            return lista;
        }

        /// <summary>
        /// Propone cuántos días de VACACIONES PENDIENTES se deben: los de los aniversarios vigentes menos
        /// lo gozado entre el primero de ellos y la baja. Nunca menos de cero.
        /// </summary>
        public static decimal Proponer(DateTime fechaIngreso, DateTime fechaBaja, IEnumerable<Gozada> gozadas)
        {
            var generadasVigentes = Aniversarios(fechaIngreso, fechaBaja).Where(a => !a.Prescrito).ToList();
            if (generadasVigentes.Count == 0)
                return 0m;

            // Days taken before the earliest unexpired anniversary are ignored, since they belong
            // to periods that have already lapsed.
            var desde = generadasVigentes[0].Fecha;
            var yaGozado = (gozadas ?? Enumerable.Empty<Gozada>())
                .Where(g => g.Fecha.Date >= desde && g.Fecha.Date <= fechaBaja.Date)
                .Sum(g => Math.Max(0m, g.Dias));

            // Clamped so that taking more days than were earned never gives a negative balance.
            return Math.Max(0m, generadasVigentes.Sum(a => a.Dias) - yaGozado);
        }

        /// <param name="AnioServicio">Qué antigüedad cumplió (1 en el primer aniversario, 2 en el segundo, …).</param>
        /// <param name="Fecha">La fecha exacta en la que cumplió el aniversario.</param>
        /// <param name="Dias">Cuántos días le tocaron ese año.</param>
        /// <param name="Prescrito">True si ya habían prescrito a la fecha de baja.</param>
        public readonly record struct Aniversario(int AnioServicio, DateTime Fecha, int Dias, bool Prescrito);

        /// <param name="Fecha">CUÁNDO gozó los días.</param>
        /// <param name="Dias">CUÁNTOS días gozó.</param>
        public readonly record struct Gozada(DateTime Fecha, decimal Dias);
    }
}
