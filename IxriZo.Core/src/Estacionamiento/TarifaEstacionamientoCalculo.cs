namespace IxriZo.Core.Estacionamiento;

// Un tramo de la tarifa a escalera (POR_TIEMPO). A partir de DesdeMinuto de
// estancia se cobra una fracción cada X minutos a un importe.
public readonly struct TramoTarifa
{
        public int DesdeMinuto { get; }
          public int MinutosFraccion { get; }
          public decimal ImporteFraccion { get; }

        public TramoTarifa(int desdeMinuto, int minutosFraccion, decimal importeFraccion)
        {
                      DesdeMinuto = desdeMinuto;
                      MinutosFraccion = minutosFraccion;
                      ImporteFraccion = importeFraccion;
        }
}

// La tarifa de un estacionamiento ya resuelta (la que estaba vigente al entrar).
// Puro y reutilizable: no sabe de base de datos, por eso se prueba sola.
//   Tramos   Tramos de estancia (escalera), ascendentes desde el minuto 0.
//   Minimo   Piso del tiempo cobrado (0 = sin mínimo).
//   Tolerancia  Margen con que se redondea hacia abajo el último tramo.
//   Maximo   Techo del tiempo cobrado (0 = sin máximo): más allá no se cobra más
//              tiempo.
//   Modo    Forma de redondear el tiempo cobrable a fracciones del tramo. Por
//              default FraccionIniciada, que replica el motor de la versión
//              anterior del cliente. NO cambiar este default.
//   TopeDiario  La tarifa máxima del día: lo que se cobra por un día no sube de
//              aquí. 0 = sin tope diario.
//   ImporteBoletoExtraviado / ModoExtraviado  Cómo se junta con el cobro
//              por tiempo depende del modo; en Mayor manda el más alto de los dos.
//              0 = sin cargo.
//   ToleranciaSalidaMinutos  Holgura entre la fecha límite que se le dice al cliente
//              y lo que realmente se le cobra. Solo se usa en el
//              adaptador; el cálculo sigue recibiendo una salida ya decidida.
public sealed class TarifaEstacionamiento
{
        public IReadOnlyList<TramoTarifa> Tramos { get; }
          public int MinutosMinimo { get; }
          public int ToleranciaMinutos { get; }
          public int MinutosMaximo { get; }
          public ModoRedondeo Modo { get; }
          public decimal TopeDiario { get; }
          public decimal ImporteBoletoExtraviado { get; }
          public ModoBoletoExtraviado ModoExtraviado { get; }
          public int ToleranciaSalidaMinutos { get; }

        public TarifaEstacionamiento(IReadOnlyList<TramoTarifa> tramos,
                  int minutosMinimo = 0, int toleranciaMinutos = 0, int minutosMaximo = 0,
                  ModoRedondeo modo = ModoRedondeo.FraccionIniciada, decimal topeDiario = 0m,
                  decimal importeBoletoExtraviado = 0m, ModoBoletoExtraviado modoExtraviado = ModoBoletoExtraviado.Mayor,
                  int toleranciaSalidaMinutos = 0)
        {
                      // A null list becomes empty, so ValidarTarifa reports the missing tranches
                      // instead of the calculation throwing.
                      Tramos = tramos ?? Array.Empty<TramoTarifa>();
                      MinutosMinimo = minutosMinimo;
                      ToleranciaMinutos = toleranciaMinutos;
                      MinutosMaximo = minutosMaximo;
                      Modo = modo;
                      TopeDiario = topeDiario;
                      ImporteBoletoExtraviado = importeBoletoExtraviado;
                      ModoExtraviado = modoExtraviado;
                      ToleranciaSalidaMinutos = toleranciaSalidaMinutos;
        }

        // Atajo para un único tramo (lo más común: importe por hora).
        public static TarifaEstacionamiento UnTramo(decimal importeFraccion, int minutosFraccion,
                  int minutosMinimo = 0, int toleranciaMinutos = 0, int minutosMaximo = 0,
                  ModoRedondeo modo = ModoRedondeo.FraccionIniciada)
        {
                      return new TarifaEstacionamiento(
                                    new[] { new TramoTarifa(0, minutosFraccion, importeFraccion) },
                                    minutosMinimo, toleranciaMinutos, minutosMaximo, modo);
        }
}

// Un renglón del cargo, en el formato de GO (sp_GO_desglosaImporteEstacionamiento),
// para que la factura y el reporte lo muestren igual que en el cliente actual.
// Cantidad x ValorUnitario = Importe.
public readonly struct RenglonCobro
{
        public string Concepto { get; }
          public decimal Cantidad { get; }
          public decimal ValorUnitario { get; }
          public decimal Importe { get; }
          public int MinutosFraccion { get; }

        // A qué día corresponde el renglón. Una estancia que pasa de medianoche
          // aparece partida en renglones, uno por día.
          public DateTime Dia { get; }

        // El renglón es el tope de la tarifa diaria, con el importe del tope.
          public bool EsTopeDiario { get; }

        // El cargo por boleto extraviado, como renglón propio.
          public bool EsBoletoExtraviado { get; }

        public RenglonCobro(string concepto, decimal cantidad, decimal valorUnitario, decimal importe,
                  int minutosFraccion, DateTime dia, bool esTopeDiario = false, bool esBoletoExtraviado = false)
        {
                      Concepto = concepto ?? string.Empty;
                      Cantidad = cantidad;
                      ValorUnitario = valorUnitario;
                      Importe = importe;
                      MinutosFraccion = minutosFraccion;
                      Dia = dia;
                      EsTopeDiario = esTopeDiario;
                      EsBoletoExtraviado = esBoletoExtraviado;
        }
}

// El cobro de una estancia, fracción por fracción, con de dónde salió cada peso.
public readonly struct CobroEstacionamiento
{
        public int MinutosTranscurridos { get; }
          public int MinutosCobrados { get; }
          public IReadOnlyList<RenglonCobro> Renglones { get; }
          public decimal Importe { get; }
          public bool AplicoMinimo { get; }
          public bool AplicoTope { get; }
          public bool AplicoTopeDiario { get; }
          public bool BoletoExtraviado { get; }
          public string MotivoSinCobro { get; }

        public CobroEstacionamiento(int minutosTranscurridos, int minutosCobrados, IReadOnlyList<RenglonCobro> renglones,
                  decimal importe, bool aplicoMinimo, bool aplicoTope, bool aplicoTopeDiario, bool boletoExtraviado,
                  string motivoSinCobro)
        {
                      MinutosTranscurridos = minutosTranscurridos;
                      MinutosCobrados = minutosCobrados;
                      Renglones = renglones ?? Array.Empty<RenglonCobro>();
                      Importe = importe;
                      AplicoMinimo = aplicoMinimo;
                      AplicoTope = aplicoTope;
                      AplicoTopeDiario = aplicoTopeDiario;
                      BoletoExtraviado = boletoExtraviado;
                      MotivoSinCobro = motivoSinCobro ?? string.Empty;
        }

        /// <summary>
        /// A charge needs both a positive amount and at least one line. Calcular returns an empty
        /// list whenever the total is zero.
        /// </summary>
        public bool HayCobro => Importe > 0m && Renglones.Count > 0;
}

// Calculo PURO del cobro de estacionamiento, replica del motor GO
// (spCalculaActualizaEstacionamiento + spActualizaEstacionamiento del cliente).
// No ejecuta, no persiste: recibe la tarifa ya resuelta y las dos horas.
//
// Reglas:
//   el tiempo transcurrido se redondea hacia abajo a minutos enteros (FLOOR, igual
//   que el motor); si es 0 y no hay boleto extraviado no se cobra;
//   el piso de tiempo es el mínimo;
//   luego se cobra por la escalera de tramos, fracción por fracción, con el modo de
//   redondeo (FraccionIniciada = toda fracción empezada se cobra — el default);
//   el techo de tiempo; el tope diario; y el boleto extraviado.
public static class EstacionamientoTarifaCalculo
{
        // Decimales con que se guardan las fracciones prorrateadas.
          private const int DecimalesFracciones = 3;

        public static CobroEstacionamiento Calcular(DateTime entrada, DateTime salida, TarifaEstacionamiento tarifa,
                  bool boletoExtraviado = false)
        {
                      if (tarifa == null) { throw new ArgumentNullException(nameof(tarifa)); }

                      if (salida < entrada)
                      {
                                        return SinCobro(0, "La hora de salida es anterior a la de entrada; no se cobró tiempo.",
                                                      boletoExtraviado);
                      }

                      var totalMinutos = (salida - entrada).TotalMinutes;
                      // Spans too long for int are held at int.MaxValue before the cast. Floor
                      // drops partial minutes: 59.9 minutes becomes 59.
                      var minutosTranscurridos = totalMinutos >= int.MaxValue ? int.MaxValue : (int)Math.Floor(totalMinutos);
                      if (minutosTranscurridos < 0) { minutosTranscurridos = 0; }

                      // The tariff is checked after the minutes are computed, so a refused charge
                      // still reports how long the stay was.
                      var inconsistente = ValidarTarifa(tarifa);
                      if (inconsistente.Length > 0)
                      {
                                        return SinCobro(minutosTranscurridos, inconsistente, boletoExtraviado);
                      }

                      // With a lost ticket the calculation goes on even at zero minutes, so the
                      // lost-ticket charge can still apply.
                      if (minutosTranscurridos <= 0 && !boletoExtraviado)
                      {
                                        return SinCobro(0, string.Empty, false);
                      }

                      // El piso de tiempo (el mínimo): no deja que un tiempo real menor
                      // se cobre sin él.
                      var cobrables = minutosTranscurridos;
                      bool aplicoMinimo = false;
                      if (tarifa.MinutosMinimo > 0 && cobrables < tarifa.MinutosMinimo)
                      {
                                        cobrables = tarifa.MinutosMinimo;
                                        aplicoMinimo = true;
                      }

                      // El techo de TIEMPO es de la tarifa sola. Lo de no cobrarse de más
                      // por día lo sostiene el tope diario, que va aparte.
                      bool aplicoTope = false;
                      // The cap is applied after the minimum. That is why, when the cap is below
                      // the minimum, the cap ends up as the billable time.
                      if (tarifa.MinutosMaximo > 0 && cobrables > tarifa.MinutosMaximo)
                      {
                                        cobrables = tarifa.MinutosMaximo;
                                        aplicoTope = true;
                                        // Si el máximo quedó por debajo del mínimo (tarifa mal capturada),
                                        // manda el máximo: el cliente no debe pagar de más.
                                        if (cobrables < tarifa.MinutosMinimo)
                                        {
                                                          aplicoMinimo = false;
                                        }
                      }

                      // `entrada` is passed so the pieces can later be placed on calendar days
                      // counted from the real entry time.
                      var piezas = RecorrerEscalera(cobrables, tarifa, entrada);
                      var renglones = new List<RenglonCobro>();
                      bool aplicoTopeDiario = false;
                      decimal total = 0m;

                      // Los minutos cobrados: en Exacto, el tiempo cobrable; en los demás
                      // modos, lo que suman las fracciones ya redondeadas.
                      int minutosCobrados = cobrables;
                      // Example: 70 billable minutes, a 60-minute fraction, FraccionIniciada: 2
                      // fractions, so 120 minutes are reported as charged, not 70.
                      if (tarifa.Modo != ModoRedondeo.Exacto)
                      {
                                        minutosCobrados = 0;
                                        foreach (var pieza in piezas)
                                        {
                                                          minutosCobrados += (int)Math.Round(pieza.Fracciones * pieza.MinutosFraccion,
                                                                        MidpointRounding.AwayFromZero);
                                        }
                      }

                      // El tope diario se cobra completo, como un solo renglón del día.
                      foreach (var dia in AgruparPorDia(piezas, entrada))
                      {
                                        // The day of a group is taken from the start of its first
                                        // piece. AgruparPorDia has already cut the groups at that
                                        // same date.
                                        var diaLocal = entrada.AddMinutes(dia[0].InicioMinuto).Date;
                                        decimal totalDia = 0m;
                                        var piezasDia = new List<RenglonCobro>();
                                        foreach (var pieza in FundirIguales(dia))
                                        {
                                                          // Each merged line is rounded to cents on its own.
                                                          // The day total is the sum of the rounded lines, so
                                                          // it matches what the lines show.
                                                          var importe = Math.Round(pieza.Fracciones * pieza.ImporteFraccion, 2,
                                                                        MidpointRounding.AwayFromZero);
                                                          totalDia += importe;
                                                          piezasDia.Add(new RenglonCobro(ConceptoDe(pieza.MinutosFraccion),
                                                                        pieza.Fracciones, pieza.ImporteFraccion, importe,
                                                                        pieza.MinutosFraccion, diaLocal));
                                        }

                                        // The cap replaces all of the day's lines with a single
                                        // line for the capped amount. It applies only when the day
                                        // goes over the cap; a day exactly at the cap keeps its
                                        // detail.
                                        if (tarifa.TopeDiario > 0m && totalDia > tarifa.TopeDiario)
                                        {
                                                          renglones.Add(new RenglonCobro("Estacionamiento día completo",
                                                                        1m, tarifa.TopeDiario, tarifa.TopeDiario,
                                                                        0, diaLocal, esTopeDiario: true));
                                                          total += tarifa.TopeDiario;
                                                          aplicoTopeDiario = true;
                                        }
                                        else
                                        {
                                                          renglones.AddRange(piezasDia);
                                                          total += totalDia;
                                        }
                      }

                      // The total is made of cent-rounded values. This rounding keeps the
                      // two-decimal form before the lost-ticket step adds to it.
                      total = Math.Round(total, 2, MidpointRounding.AwayFromZero);

                      if (boletoExtraviado)
                      {
                                        (renglones, total) = AplicarBoletoExtraviado(renglones, total, tarifa, entrada);
                      }

                      // A zero result reports 0 minutes charged and clears the minimum and
                      // daily-cap flags, but keeps AplicoTope.
                      if (renglones.Count == 0 || total <= 0m)
                      {
                                        return new CobroEstacionamiento(minutosTranscurridos, 0, Array.Empty<RenglonCobro>(),
                                                      0m, false, aplicoTope, false, boletoExtraviado, string.Empty);
                      }

                      return new CobroEstacionamiento(minutosTranscurridos, minutosCobrados,
                                    renglones, total, aplicoMinimo, aplicoTope, aplicoTopeDiario, boletoExtraviado,
                                    string.Empty);
        }

        // Recorre la escalera y devuelve las piezas cobradas. Con tope diario se
        // parten por día, para que el tope se aplique día por día.
        private static List<Pieza> RecorrerEscalera(int cobrables, TarifaEstacionamiento tarifa,
                  DateTime entrada)
        {
                      var piezas = new List<Pieza>();
                      // Without a daily cap there is one piece per tranche. With a cap, the pieces
                      // are split so that AgruparPorDia can cut them at midnight.
                      if (cobrables <= 0) { return piezas; }

                      var tramos = tarifa.Tramos;
                      bool conTope = tarifa.TopeDiario > 0m;
                      // `acumuladas` counts the fractions already charged in earlier tranches.
                      // Cercano and the tolerance use it so that a stay is never left at zero
                      // fractions.
                      decimal acumuladas = 0m;   // para el "cercano domina" sin cero

                      for (var i = 0; i < tramos.Count; i++)
                      {
                                        int inicio = tramos[i].DesdeMinuto;
                                        // Tranches are in ascending order (ValidarTarifa requires
                                        // it), so the first one that starts at or past the
                                        // billable time ends the walk.
                                        if (inicio >= cobrables) { break; }

                                        // The last tranche has no end and takes whatever billable
                                        // time is left.
                                        int fin = i + 1 < tramos.Count ? tramos[i + 1].DesdeMinuto : int.MaxValue;
                                        int hasta = fin < cobrables ? fin : cobrables;
                                        int minutosEnTramo = hasta - inicio;
                                        if (minutosEnTramo <= 0) { continue; }

                                        // Only the tranche that reaches the billable time may have
                                        // its leftover forgiven by the tolerance.
                                        bool esUltimoTramoUsado = hasta >= cobrables;
                                        decimal fracciones = FraccionesDe(minutosEnTramo, tramos[i].MinutosFraccion,
                                                      tarifa.Modo, tarifa.ToleranciaMinutos, esUltimoTramoUsado, acumuladas);
                                        if (fracciones <= 0m) { continue; }
                                        acumuladas += fracciones;

                                        if (!conTope)
                                        {
                                                          piezas.Add(new Pieza(inicio, fracciones, tramos[i].MinutosFraccion, tramos[i].ImporteFraccion));
                                        }
                                        else if (tarifa.Modo == ModoRedondeo.Exacto)
                                        {
                                                          // Exacto: el tiempo se reparte día por día y se cobra a la hora del día
                                                          // que lo gane; el tope se aplica día por día.
                                                          PartirProrrateoPorDia(piezas, entrada, inicio, minutosEnTramo, tramos[i]);
                                        }
                                        else
                                        {
                                                          // The fractions come already rounded, so splitting
                                                          // them into pieces does not change the amount; it
                                                          // only decides which day each piece is charged to.
                                                          PartirFraccionesPorDia(piezas, inicio, fracciones, tramos[i]);
                                        }
                      }

                      return piezas;
        }

        // Parte las fracciones de un tramo en piezas de una fracción cada una (y el
        // resto), para que cada una caiga en el día en que empieza.
        private static void PartirFraccionesPorDia(List<Pieza> piezas, int inicio, decimal fracciones,
                  TramoTarifa tramo)
        {
                      // Example: 2.5 fractions of 60 minutes starting at minute 120 give pieces at
                      // 120 and 180 (1 each) and at 240 (0.5). The start minute of each piece
                      // decides its day.
                      var fraccionesEnteras = (int)Math.Floor(fracciones);
                      for (var i = 0; i < fraccionesEnteras; i++)
                      {
                                        piezas.Add(new Pieza(inicio + (i * tramo.MinutosFraccion), 1m, tramo.MinutosFraccion, tramo.ImporteFraccion));
                      }

                      var resto = fracciones - fraccionesEnteras;
                      if (resto > 0m)
                      {
                                        piezas.Add(new Pieza(inicio + (fraccionesEnteras * tramo.MinutosFraccion),
                                                      resto, tramo.MinutosFraccion, tramo.ImporteFraccion));
                      }
        }

        // Prorrateo fino (modo Exacto) con las medianoches que cruza la estancia:
        // una pieza por día con los minutos que le tocan.
        private static void PartirProrrateoPorDia(List<Pieza> piezas, DateTime entrada, int inicio,
                  int minutosEnTramo, TramoTarifa tramo)
        {
                      int transcurrido = inicio;
                      int fin = inicio + minutosEnTramo;
                      while (transcurrido < fin)
                      {
                                        DateTime tiempoReal = entrada.AddMinutes(transcurrido);
                                        DateTime medianoche = tiempoReal.Date.AddDays(1);
                                        // Ceiling counts a partial minute before midnight as a
                                        // whole minute. The guard below makes sure the loop always
                                        // moves forward.
                                        int hastaMedianoche = (int)Math.Ceiling((medianoche - tiempoReal).TotalMinutes);
                                        if (hastaMedianoche <= 0) { hastaMedianoche = 1; }
                                        int hasta = Math.Min(fin, transcurrido + hastaMedianoche);

                                        int minutosDelDia = hasta - transcurrido;
                                        if (minutosDelDia <= 0) { break; }

                                        piezas.Add(new Pieza(transcurrido,
                                                      Math.Round(minutosDelDia / (decimal)tramo.MinutosFraccion, DecimalesFracciones, MidpointRounding.AwayFromZero),
                                                      tramo.MinutosFraccion, tramo.ImporteFraccion));
                                        transcurrido = hasta;
                      }
        }

        // Cuántas fracciones de `fraccion` minutos se cobran por `minutos`, según el
        // modo de redondeo.
        private static decimal FraccionesDe(int minutos, int fraccion, ModoRedondeo modo, int tolerancia,
                  bool esFinal, decimal acumuladas)
        {
            // ValidarTarifa rejects these tranches first. This guard only avoids dividing by zero.
            if (fraccion <= 0)
            {
                return 0m;
            }

            switch (modo)
            {
                case ModoRedondeo.Exacto:
                    // Example: 90 minutes with a 60-minute fraction gives 1.500.
                    return Math.Round(minutos / (decimal)fraccion, DecimalesFracciones, MidpointRounding.AwayFromZero);

                case ModoRedondeo.Cercano:
                    // 89/60 rounds to 1, and 30/60 rounds to 1 because midpoints round away from
                    // zero. 20/60 rounds to 0 and is raised to 1 only when nothing has been
                    // charged yet.
                    var cercanas = Math.Round(minutos / (decimal)fraccion, 0, MidpointRounding.AwayFromZero);
                    // Si todavía no se cobró nada, al menos una fracción.
                    if (cercanas < 1m && acumuladas <= 0m)
                    {
                        cercanas = 1m;
                    }
                    return cercanas;

                default:
                    // FraccionIniciada: 61 minutes with a 60-minute fraction gives 2. With a
                    // tolerance of 5 on the last tranche, it gives 1.
                    int completas = minutos / fraccion;
                    int sobrante = minutos % fraccion;
                    if (sobrante == 0)
                    {
                        return completas;
                    }

                    // La tolerancia perdona el sobrante del último tramo, siempre que
                    // ya se cobre al menos una fracción.
                    if (esFinal && tolerancia > 0 && sobrante <= tolerancia && completas + acumuladas >= 1m)
                    {
                        return completas;
                    }

                    return completas + 1;
            }
        }

        // Agrupa las piezas consecutivas que empiezan el mismo día.
        private static List<List<Pieza>> AgruparPorDia(List<Pieza> piezas, DateTime entrada)
        {
            var dias = new List<List<Pieza>>();
            DateTime? diaActual = null;

            foreach (var pieza in piezas)
            {
                // Only consecutive pieces are grouped. This relies on the pieces arriving in order
                // of their start minute.
                var dia = entrada.AddMinutes(pieza.InicioMinuto).Date;
                if (!diaActual.HasValue || dia != diaActual.Value)
                {
                    dias.Add(new List<Pieza>());
                    diaActual = dia;
                }

                dias[dias.Count - 1].Add(pieza);
            }

            return dias;
        }

        // Junta en una sola pieza las que tienen la misma fracción y el mismo importe.
        private static List<Pieza> FundirIguales(List<Pieza> piezas)
        {
            var fundidas = new List<Pieza>();

            foreach (var pieza in piezas)
            {
                int indice = -1;
                for (var i = 0; i < fundidas.Count; i++)
                {
                    // Pieces merge on fraction size and amount alone, whatever their start. The
                    // merged piece keeps the start of the first one.
                    if (fundidas[i].MinutosFraccion == pieza.MinutosFraccion
                        && fundidas[i].ImporteFraccion == pieza.ImporteFraccion)
                    {
                        indice = i;
                        break;
                    }
                }

                if (indice < 0)
                {
                    fundidas.Add(pieza);
                }
                else
                {
                    fundidas[indice] = new Pieza(fundidas[indice].InicioMinuto,
                        fundidas[indice].Fracciones + pieza.Fracciones, pieza.MinutosFraccion, pieza.ImporteFraccion);
                }
            }

            return fundidas;
        }

        // Junta el cargo por boleto extraviado con el cobro por tiempo según el modo
        // de la tarifa: solo el cargo, tiempo más cargo, o el mayor de los dos.
        private static (List<RenglonCobro> Renglones, decimal Importe) AplicarBoletoExtraviado(
                  List<RenglonCobro> renglonesTiempo, decimal importeTiempo, TarifaEstacionamiento tarifa,
                  DateTime entrada)
        {
            var cargo = tarifa.ImporteBoletoExtraviado;
            if (cargo <= 0m)
            {
                return (renglonesTiempo, importeTiempo);
            }

            // The charge is dated on the day of entry, not the day of exit.
            var renglonCargo = new RenglonCobro("Boleto extraviado", 1m, cargo, cargo, 0, entrada.Date,
                esBoletoExtraviado: true);

            switch (tarifa.ModoExtraviado)
            {
                case ModoBoletoExtraviado.TarifaFija:
                    return (new List<RenglonCobro> { renglonCargo }, cargo);

                case ModoBoletoExtraviado.TiempoMasCargo:
                    return (new List<RenglonCobro>(renglonesTiempo) { renglonCargo },
                        Math.Round(importeTiempo + cargo, 2, MidpointRounding.AwayFromZero));

                default:
                    // In Mayor, the default, a tie keeps the time lines rather than the charge.
                    if (importeTiempo >= cargo)
                    {
                        return (renglonesTiempo, importeTiempo);
                    }
                    return (new List<RenglonCobro> { renglonCargo }, cargo);
            }
        }

        // ¿La salida real pasó de la fecha cobrada más la tolerancia de salida?
        public static bool ExcedioToleranciaSalida(DateTime fechaCobro, DateTime fechaSalidaReal, int toleranciaMinutos)
        {
            // With no tolerance, any later exit counts as exceeding. Example: charged until 10:00
            // with a tolerance of 15: 10:15 gives false, 10:16 gives true.
            if (toleranciaMinutos <= 0)
            {
                return fechaSalidaReal > fechaCobro;
            }

            if (fechaSalidaReal <= fechaCobro)
            {
                return false;
            }

            return (fechaSalidaReal - fechaCobro).TotalMinutes > toleranciaMinutos;
        }

        // ¿La tarifa es válida para cobrar? Devuelve el motivo si no lo es, o
        // vacío si sí; con motivo el llamador corta el cálculo sin renglones.
        public static string ValidarTarifa(TarifaEstacionamiento? tarifa)
        {
            if (tarifa is null || tarifa.Tramos.Count == 0)
            {
                return "La tarifa no tiene tramos capturados; no se cobró el estacionamiento.";
            }

            // The walk starts charging from the first tranche's start, so a later start would
            // leave the first minutes free.
            if (tarifa.Tramos[0].DesdeMinuto != 0)
            {
                return "El primer tramo de la tarifa no arranca en el minuto 0; los primeros minutos quedarían sin cobrar.";
            }

            decimal ultimoImporte = 0m;
            for (var i = 0; i < tarifa.Tramos.Count; i++)
            {
                if (tarifa.Tramos[i].MinutosFraccion <= 0)
                {
                    return "Un tramo de la tarifa no tiene definida la fracción de tiempo (minutos).";
                }

                if (tarifa.Tramos[i].ImporteFraccion < 0m)
                {
                    return "Un tramo de la tarifa tiene importe negativo.";
                }

                // Strictly ascending starts: two tranches at the same minute would give one of
                // them zero minutes.
                if (i > 0 && tarifa.Tramos[i].DesdeMinuto <= tarifa.Tramos[i - 1].DesdeMinuto)
                {
                    return "Los tramos de la tarifa no están en orden ascendente por minuto.";
                }

                // The prices are added up only to reject a tariff that charges nothing at all. A
                // free tranche is allowed if another tranche has a price.
                ultimoImporte += tarifa.Tramos[i].ImporteFraccion;
            }

            if (ultimoImporte <= 0m)
            {
                return "La tarifa no tiene importe; el estacionamiento no se cobró.";
            }

            return string.Empty;
        }

        // El concepto del renglón según el tamaño de la fracción.
        private static string ConceptoDe(int minutosFraccion)
        {
            if (minutosFraccion <= 0)
            {
                return "Estacionamiento";
            }

            // 60 gives "1 h", 120 gives "2 h", and 90 gives "90 min", because only whole hours are
            // shown in hours.
            if (minutosFraccion == 60)
            {
                return "Estacionamiento 1 h";
            }

            if (minutosFraccion % 60 == 0)
            {
                return "Estacionamiento " + (minutosFraccion / 60) + " h";
            }

            return "Estacionamiento " + minutosFraccion + " min";
        }

        private static CobroEstacionamiento SinCobro(int minutos, string motivo, bool boletoExtraviado)
        {
            return new CobroEstacionamiento(minutos, 0, Array.Empty<RenglonCobro>(), 0m,
                false, false, false, boletoExtraviado, motivo);
        }

        // Minutos como "45 min" o "2:05 h".
        public static string FormatoDuracion(int minutos)
        {
            if (minutos < 0)
            {
                minutos = 0;
            }

            // 125 gives "2:05 h" and 45 gives "45 min". Negative values show as "0 min".
            int horas = minutos / 60;
            int resto = minutos % 60;
            if (horas <= 0)
            {
                return $"{resto} min";
            }

            return $"{horas}:{resto:00} h";
        }

        // Una línea con el horario, la duración y lo que se aplicó en el cobro.
        public static string Describir(DateTime entrada, DateTime salida, CobroEstacionamiento cobro)
        {
            var horario = $"{entrada:HH:mm}–{salida:HH:mm}";
            // The line shows the elapsed time, not the minutes charged, which can differ because
            // of the minimum, the cap or rounding.
            var duracion = FormatoDuracion(cobro.MinutosTranscurridos);

            // With no charge, the reason is shown only when there is one. A zero-minute stay
            // without a lost ticket has none.
            if (!cobro.HayCobro)
            {
                if (!string.IsNullOrEmpty(cobro.MotivoSinCobro))
                {
                    return $"{horario} · {duracion} · {cobro.MotivoSinCobro}";
                }
                return horario + " · " + duracion;
            }

            var texto = horario + " · " + duracion;
            if (cobro.AplicoMinimo)
            {
                texto += " · mínimo";
            }
            if (cobro.AplicoTope)
            {
                texto += " · TOPE de tiempo";
            }
            if (cobro.AplicoTopeDiario)
            {
                texto += " · tarifa máxima del día";
            }
            if (cobro.BoletoExtraviado)
            {
                texto += " · BOLETO EXTRAVIADO";
            }

            return texto;
        }

    private readonly struct Pieza
    {
        public int InicioMinuto { get; }
        public decimal Fracciones { get; }
        public int MinutosFraccion { get; }
        public decimal ImporteFraccion { get; }

        public Pieza(int inicioMinuto, decimal fracciones, int minutosFraccion, decimal importeFraccion)
        {
            InicioMinuto = inicioMinuto;
            Fracciones = fracciones;
            MinutosFraccion = minutosFraccion;
            ImporteFraccion = importeFraccion;
        }
    }
}
