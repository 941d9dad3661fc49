using System;
using System.Collections.Generic;

namespace Quasavia.Services.Notifiche;

    /// <summary>
    /// Percentuale indicativa del volo, calcolata localmente.
    /// </summary>
    public readonly record struct ProgressoVolo(
        double? Frazione, double? RimanenteNm, double? TotaleNm, DateTime? EtaUtc)
    {
        /// <summary>
        /// <para>Divide la distanza percorsa per quella di rotta. Serve solo a
        /// tenere avanzato il simbolo in lista.</para>
        /// <para>Il rimanente si misura <b>lungo la rotta</b>, non in linea
        /// d'aria: su rotte che piegano molto la linea d'aria darebbe una
        /// percentuale falsata per buona parte della tratta.</para>
        /// </summary>
        public static ProgressoVolo Calcola(StatoVolo stato, Services.Atc.DatiVatspy? vatspy)
        {
            // La rotta intera dal telemetry: il primo waypoint e' spesso
            // lontano dal decollo (SID), e partire da li' fa dire in
            // crociera che il volo non e' ancora iniziato.
            var rotta = new List<(double Lat, double Lon)>(stato.Rotta);
            // The departure airport is added only if it lies more than 3 NM from the first
            // waypoint. A route that already starts at the field therefore gains no near-zero leg.
            if (vatspy?.CoordinateAeroporto(stato.Partenza) is (double l0, double o0)
                && (rotta.Count == 0 || Geografia.DistanzaNm(l0, o0, rotta[0].Lat, rotta[0].Lon) > 3))
                rotta.Insert(0, (l0, o0));
            // The arrival airport follows the same 3 NM rule against the last waypoint. This keeps
            // the destination from being counted twice.
            if (vatspy?.CoordinateAeroporto(stato.Arrivo) is (double l1, double o1)
                && (rotta.Count == 0 || Geografia.DistanzaNm(l1, o1, rotta[^1].Lat, rotta[^1].Lon) > 3))
                rotta.Add((l1, o1));
            // Fewer than two points means there is no leg to measure, so every field comes back
            // null.
            if (rotta.Count < 2)
                return new ProgressoVolo(null, null, null, null);

            // Per ogni vertice, la distanza di rotta che resta da li'.
            var daQuiAllaFine = new double[rotta.Count];
            // This is filled backwards: each entry is the next one plus the leg between them, and
            // the last entry stays 0. For example, legs of 100 and 50 NM give [150, 50, 0].
            for (int i = rotta.Count - 2; i >= 0; i--)
                daQuiAllaFine[i] = daQuiAllaFine[i + 1]
                    + Geografia.DistanzaNm(rotta[i].Lat, rotta[i].Lon, rotta[i + 1].Lat, rotta[i + 1].Lon);

            double totale = daQuiAllaFine[0];
            // A route shorter than 1 NM would make the fraction divide by almost nothing, so it is
            // treated as having no route.
            if (totale < 1) return new ProgressoVolo(null, null, null, null);

            // Ground phases are fixed, not taken from position. Landed or braking means 0 NM left,
            // and boarding or taxi-out means the whole route is left.
            double rimanente = stato.Fase is FaseVolo.Landing or FaseVolo.TaxiIn or FaseVolo.Arrived
                ? 0
                : stato.Fase is FaseVolo.Boarding or FaseVolo.TaxiOut
                    ? totale
                    : RimanenteLungoRotta(rotta, daQuiAllaFine, stato.Lat, stato.Lon);

            // The clamp keeps the fraction within 0..1.
            double frazione = Math.Clamp(1 - (rimanente / totale), 0, 1);

            // An ETA is given only in flight and above 80 kt. Below that speed
            // the division would give unrealistic times. Remaining NM divided by knots gives
            // hours, so 240 NM at 480 kt adds 0.5 h.
            DateTime? eta = stato.VelocitaSuoloKt is > 80 && stato.Fase is FaseVolo.InFlight
                ? stato.IstanteUtc.AddHours(rimanente / stato.VelocitaSuoloKt)
                : null;

            return new ProgressoVolo(frazione, rimanente, totale, eta);
        }

        /// <summary>
        /// Distanza di rotta dal punto piu' vicino (in NM, metrica equirettangolare
        /// locale) + segmento proiettato, convertita in "NM rimanenti" lungo rotta.
        /// </summary>
        private static double RimanenteLungoRotta(
            List<(double Lat, double Lon)> rotta, double[] daQuiAllaFine, double lat, double lon)
        {
            // Longitude degrees shrink by the cosine of the aircraft's latitude. The local plane
            // is centred on the aircraft, so the aircraft sits at the origin.
            double coseno = Math.Cos(lat * Math.PI / 180);
            double migliorDist = double.MaxValue;
            // This is the total route, used only if no segment ends up closer.
            double migliorRimanente = daQuiAllaFine[0];

            (double X, double Y) NM((double Lat, double Lon) p)
            {
                double dLon = p.Lon - lon;
                // The longitude difference is wrapped into -180..180 so that a route crossing the
                // antimeridian is not measured the long way round.
                if (dLon > 180) dLon -= 360; if (dLon < -180) dLon += 360;
                return (dLon * 60 * coseno, (p.Lat - lat) * 60);
            }

            for (int i = 0; i < rotta.Count - 1; i++)
            {
                var a = NM(rotta[i]);
                var b = NM(rotta[i + 1]);
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len2 = (dx * dx) + (dy * dy);
                // t projects the origin onto the segment and is clamped to its ends. A segment of
                // near-zero length uses its start point.
                double t = len2 < 1e-9 ? 0 : Math.Clamp(-(a.X * dx + a.Y * dy) / len2, 0, 1);
                double distX = a.X + t * dx, distY = a.Y + t * dy;
                double d = Math.Sqrt(distX * distX + distY * distY);
                if (d < migliorDist)
                {
                    migliorDist = d;
                    double tratto = daQuiAllaFine[i] - daQuiAllaFine[i + 1];
                    // Remaining distance is the unflown part of this leg plus everything after it.
                    // For example, a 100 NM leg at t = 0.25 with 50 NM beyond it gives 125 NM.
                    migliorRimanente = ((1 - t) * tratto) + daQuiAllaFine[i + 1];
                }
            }
            return migliorRimanente;
        }
    }
