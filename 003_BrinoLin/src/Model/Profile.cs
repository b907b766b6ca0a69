/*
 * Holds a training profile as ProfilePoints, each pairing a position with a height value, and
 * derives targets, statistics, chart series and GPX files from them. Positions count minutes for
 * power- and pulse-controlled profiles and metres along a route for topographic ones, whose
 * heights are elevations. Most members sort ProfilePoints by position on each call, so the stored
 * order does not matter. HeightAt is the shared lookup behind GivenPowerAt, GivenPulseAt and
 * Steigung. The unmapped HeightFactor scales power and pulse targets and drawn values without
 * being saved.
 */
using BrinoLin.Selections;
using Microsoft.EntityFrameworkCore;
using OxyPlot;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
//
// Diese Datei ist gedacht für POCO-Templates und kann von diesen überschrieben werden.
//

namespace BrinoLin.Model
{
    public class Profile : Entity
    {
        #region Properties
        public string Name
        {
            get;
            set;
        }
        public ProfileType ProfileType
        {
            get;
            set;
        }
        /// <summary>
        /// When true, power heights are percentages of the user's FTP, and PowerToWatt and
        /// GetDrawingPoints convert them to watts.
        /// </summary>
        public bool IsRelative
        {
            get;
            set;
        }
        public int? ProfileFolder_id
        {
            get;
            set;
        }
        [ForeignKey("ProfileFolder_id")]
        public virtual ProfileFolder ProfileFolder
        {
            get;
            set;
        }
        public virtual ICollection<Training> Trainings
        {
            get;
            set;
        }
        public virtual ICollection<ProfilePoint> ProfilePoints
        {
            get;
            set;
        }
        #endregion Properties

        #region Calculations
        /*
        Berechnet den notwendigen Wert der Steigung für ein gegebene Zeitpunkt (zb height_at 300 würde den Wert für die 300 Minute wiedergeben)
        Sollte der exakte Zeitpunkt nicht gefunden werden, wird der Wert interpoliert, außer es wird das Interpolieren explizit ausgeschlossen.
        wird die Last als Zeitpunkt größer als das Profil angegeben wird das letzte Profilelement genommen.
        wird die Last als Zeitpunkt kleiner als das Profil angegeben wird das das erste wert genommen.
        */
        public decimal HeightAt(decimal position, bool interpolate = true)
        {
            var sorted = ProfilePoints.OrderBy(x => x.Position).ToList();
            if (sorted.Count == 0) return 0M;
            if (position >= sorted.Last().Position) return sorted.Last().Height;
            for (int i = 0; i < sorted.Count; i++)
            {
                if (position == sorted[i].Position)
                    return sorted[i].Height;   // exakter Treffer
                // Reached at the first point beyond position. If position precedes the first
                // point, this happens at i == 1. Interpolation then extends the first segment
                // backwards, while interpolate false returns the first height.
                if (position < sorted[i].Position && i > 0)
                {
                    // For points (10, 100) and (20, 200) and position 15 this gives 200 - 100 * (5
                    // / 10) = 150. Without interpolation the earlier height holds, giving a step
                    // curve.
                    if (interpolate)
                        return sorted[i].Height - (sorted[i].Height - sorted[i - 1].Height) * ((sorted[i].Position - position) / (sorted[i].Position - sorted[i - 1].Position));
                    else
                        return sorted[i - 1].Height;
                }
            }
            // Reached only when the profile has a single point lying after position.
            return 0M;
        }

        /*
           Handelt es sich um ein leistungsgesteuertes Profil wird der Wert zurück gegeben, der zu diesem Zeitpunkt vom Sportler vom Sportler vorgegeben ist.
           Handelt es sich um ein herzfrequenzgesteuertes Profil wird der Wert berechnet, der zu diesem Zeitpunkt vom Sportler vorgegeben ist. Die Berechnung
           erfolgt dabei über die Max. Herzfrequnez bzw berechnetee Max. Herzfrequnez des Sportlers.
         */
        public decimal GivenPowerAt(decimal minutes, User user)
        {
            // Takes the step value, converts it to watts, scales it by HeightFactor and rounds to
            // a multiple of 5 (decimal rounding, ties to even). Example: 80 % of FTP 230 is 184,
            // and 184 / 5 = 36.8 rounds to 37, giving 185 W.
            return Math.Round(PowerToWatt(HeightAt(minutes, false), user) * HeightFactor / 5M) * 5M;
        }
        /// <summary>
        /// Relative heights need a positive FTP: 75 with FTP 240 gives 180 W. A null user, or an
        /// FTP of 0 or less, throws.
        /// </summary>
        private decimal PowerToWatt(decimal height, User user)
        {
            if (!IsRelative)
                return height;
            else if (user?.Ftp is > 0)
                return user.Ftp.Value * height / 100;
            else
                throw new InvalidOperationException("Dieses Leistungsprofil gibt die Leistung in % FTP an, beim Benutzer ist aber kein FTP hinterlegt.");
        }
        /// <summary>
        /// Falls back from MaxPulse to MaxPulseCalculated and then to 0, so a user with neither
        /// gets 0. Unlike power, the result is not rounded: 180 bpm at 80 % with factor 1.05 gives
        /// 151.2.
        /// </summary>
        public decimal GivenPulseAt(decimal minutes, User user)
        {
            return ((user.MaxPulse ?? user.MaxPulseCalculated) ?? 0) * HeightAt(minutes, false) / 100M * HeightFactor;
        }
        #endregion Calculations

        #region HeightFactor handling
        /// <summary>
        /// NotMapped keeps the factor out of the database, so every instance starts at 1. It moves
        /// in steps of 0.05 between 0.10 and 2.00.
        /// </summary>
        [NotMapped()]
        public decimal HeightFactor
        {
            get;
            private set;
        } = decimal.One;
        public void ResetHeight()
        {
            HeightFactor = 1.0M;
        }
        public void IncreaseHeight()
        {
            // The decimal steps are exact: from 1.0 the twentieth call reaches 2.0, and later
            // calls do nothing.
            if (HeightFactor < 2.0M) HeightFactor += 0.05M;
        }
        public void DecreaseHeight()
        {
            // From 0.15 one call gives 0.10, which is not above 0.1, so the factor stops there.
            if (HeightFactor > 0.1M) HeightFactor -= 0.05M;
        }
        #endregion HeightFactor handling

        #region Summaries
        public decimal Length
        {
            get
            {
                if (ProfilePoints.Count == 0)
                    return 0M;
                else
                    return ProfilePoints.Max(x => x.Position);
            }
        }
        public decimal LengthKm
        {
            get
            {
                return Length / 1000.0M;
            }
        }

        public TimeSpan DurationAsTimeSpan
        {
            get
            {
                return TimeSpan.FromMinutes((double)Length);
            }
        }
        /// <summary>
        /// In position order, adds rises to ascent and the size of falls to descent: heights 100,
        /// 120, 110 give 20 and 10. Fewer than two points give zeros.
        /// </summary>
        private (decimal ascent, decimal descent) HeightDrivenInfo()
        {
            decimal ascent = 0M, descent = 0M;
            var sorted = ProfilePoints.OrderBy(x => x.Position).ToList();

            for (int i = 1; i < sorted.Count; i++)
            {
                var delta = sorted[i].Height - sorted[i - 1].Height;
                if (delta > 0)
                    ascent += delta;
                else
                    descent -= delta;
            }
            return (ascent, descent);
        }
        public decimal Ascent
        {
            get
            {
                return HeightDrivenInfo().ascent;
            }
        }
        public decimal Descent
        {
            get
            {
                return HeightDrivenInfo().descent;
            }
        }
        public decimal HeightDifferenceTotal
        {
            get
            {
                return Ascent + Descent;
            }
        }
        public decimal MinHeight
        {
            get
            {
                if (ProfilePoints.Count == 0)
                    return 0M;
                else
                    return ProfilePoints.Min(x => x.Height);
            }
        }
        public decimal MaxHeight
        {
            get
            {
                if (ProfilePoints.Count == 0)
                    return 0M;
                else
                    return ProfilePoints.Max(x => x.Height);
            }
        }
        /// <summary>
        /// Weights each height by the span up to the next point, so the last height gets no weight.
        /// Example: (0, 100), (10, 200), (30, 150) give (100 * 10 + 200 * 20) / 30 = 166.67. One
        /// point, or all points at one position, return the first height.
        /// </summary>
        public decimal AvgHeight
        {
            get
            {
                var list = ProfilePoints.OrderBy(x => x.Position).ToList();
                if (list.Count == 0) return 0M;

                decimal sumWeighted = 0M, sumDuration = 0M;
                for (int i = 0; i < list.Count - 1; i++)
                {
                    decimal duration = list[i + 1].Position - list[i].Position;
                    sumWeighted += list[i].Height * duration;
                    sumDuration += duration;
                }

                return sumDuration > 0 ? sumWeighted / sumDuration : list[0].Height;
            }
        }
        /// <summary>
        /// These helpers scale the stored percentages directly, ignoring HeightFactor and
        /// IsRelative. Convert.ToInt32 rounds ties to even, so maxPulse 180 with MaxHeight 85 gives
        /// 153.
        /// </summary>
        public int MinPulseBpm(int maxPulse)
        {
            return Convert.ToInt32(maxPulse * MinHeight / 100M);
        }
        public int MaxPulseBpm(int maxPulse)
        {
            return Convert.ToInt32(maxPulse * MaxHeight / 100M);
        }
        public int AvgPulseBpm(int maxPulse)
        {
            return Convert.ToInt32(maxPulse * AvgHeight / 100M);
        }
        public int MinPowerWatt(int ftp)
        {
            return Convert.ToInt32(ftp * MinHeight / 100M);
        }
        public int MaxPowerWatt(int ftp)
        {
            return Convert.ToInt32(ftp * MaxHeight / 100M);
        }
        public int AvgPowerWatt(int ftp)
        {
            return Convert.ToInt32(ftp * AvgHeight / 100M);
        }
        #endregion

        /// <summary>
        /// Percent grade between interpolated heights 15 position units either side, clamped to 0
        /// and Length. At 100, with height 10 at 85 and 13 at 115, it is 3 / 30 * 100 = 10.
        /// Non-topographic profiles and an empty window give 0.
        /// </summary>
        public decimal Steigung(decimal position)
        {
            if (ProfileType != ProfileType.Topographic) return 0m;

            decimal start = Math.Max(0, position - 15);
            decimal end = Math.Min(Length, position + 15);
            if (end <= start) return 0m;

            return ((HeightAt(end, true) - HeightAt(start, true)) / (end - start)) * 100;
        }

        /// <summary>
        /// Topographic profiles plot position against raw elevation as a polyline. Other types plot
        /// seconds against the target value as a staircase scaled by HeightFactor. That value is
        /// converted to bpm when a user is given, and to watts for relative power profiles.
        /// </summary>
        public List<DataPoint> GetDrawingPoints(User user = null)
        {
            List<DataPoint> res = new List<DataPoint>();
            double lastPos = 0;
            bool first = ProfileType == ProfileType.Topographic;
            int counter = 0;
            foreach (var item in ProfilePoints.OrderBy(x => x.Position))
            {
                double pos = first ? (double)item.Position : (double)item.Position * 60;
                double height = (double)item.Height;
                if (ProfileType == ProfileType.PulseControlled && user != null)
                {
                    // Konvertiere prozentualen Puls zu absoluten Wert
                    double percent = height / 100.0;
                    double? maxPulse = user.MaxPulse ?? user.MaxPulseCalculated;
                    // Uses MaxPulse, else MaxPulseCalculated, else 0, as in GivenPulseAt.
                    height = percent * (maxPulse ?? 0);
                }
                // Without a positive FTP the percentages are drawn unconverted, rather than
                // throwing as PowerToWatt does.
                if(ProfileType == ProfileType.PowbrinoLinled && IsRelative &&  user?.Ftp is > 0 )
                {
                    // Konvertiere prozentuale Leistung zu absolutem Wert
                    double percent = height / 100.0;
                    height = percent * (user.Ftp.Value);
                }
                if (!first)
                    height *= (double)HeightFactor;
                // Repeats the previous height, lastPos, at the new position so each value holds
                // until the next point: (0, 100) and (5, 150) become (0, 100), (300, 100), (300,
                // 150).
                if (counter > 0 && !first)
                {
                    DataPoint dataPoint = new(pos, lastPos);
                    res.Add(dataPoint);
                }
                lastPos = height;
                DataPoint dataPoint2 = new(pos, height);
                res.Add(dataPoint2);
                counter++;
            }
            return res;
        }
        /// <summary>
        /// Builds an absolute power profile from a training, with a point for each minute in which
        /// the average power, rounded to a multiple of 5, changes.
        /// </summary>
        public static Profile CreateNewPowerProfile(Training training)
        {

            Profile res = new Profile
            {
                ProfileType = ProfileType.PowbrinoLinled,
                ProfileFolder = null,
                ProfilePoints = new List<ProfilePoint>()
            };
            double duration = training.DurationAsTimeSpan.TotalMinutes;
            // A training under one minute gets a flat profile from 0 to its duration at the
            // rounded GetAveragePower(0, 0).
            if (duration < 1)
            {
                int averagePower = Convert.ToInt32(Math.Round(training.GetAveragePower(0, 0) / 5) * 5);
                res.ProfilePoints.Add(new ProfilePoint { Position = 0, Height = averagePower });
                res.ProfilePoints.Add(new ProfilePoint { Position = (decimal)duration, Height = averagePower });
                return res;
            }
            int i = 0;
            int lastValueRounded = 0;
            // Convert.ToInt32 rounds the duration to whole minutes, ties to even: 10.4 runs to
            // minute 10 and 10.6 to minute 11.
            for (; i <= Convert.ToInt32(duration); i++)
            {
                // Closes the profile at the end minute with the last value, so the final step has
                // a length.
                if (i == Convert.ToInt32(duration))
                {
                    res.ProfilePoints.Add(new ProfilePoint
                    {
                        Position = i,
                        Height = lastValueRounded
                    });
                }
                else
                {
                    int averagePower = Convert.ToInt32(Math.Round(training.GetAveragePower(i, i) / 5) * 5);
                    // Unchanged values are skipped because the step lookup keeps the earlier value
                    // anyway. Since lastValueRounded starts at 0, minute 0 gets a point only if
                    // its power does not round to 0 or the Duration condition holds.
                    if (averagePower != lastValueRounded || (i + 1) >= training.Duration * 60)
                    {
                        res.ProfilePoints.Add(new ProfilePoint
                        {
                            Position = i,
                            Height = averagePower
                        });
                    }
                    lastValueRounded = averagePower;
                }
            }
            return res;
        }

        /// <summary>
        /// Positions outside the range take the first or last point's coordinates, and missing
        /// coordinates count as 0.
        /// </summary>
        public (decimal latitude, decimal longitude) GetLatLonFromPosition(decimal position)
        {
            var sorted = ProfilePoints.OrderBy(x => x.Position).ToList();
            if (sorted.Count == 0) return (0, 0);

            for (int i = 0; i < sorted.Count; i++)
            {
                if (sorted[i].Position == position)
                    return (sorted[i].Latitude ?? 0, sorted[i].Longitude ?? 0); // exakter Treffer

                if (sorted[i].Position > position)
                {
                    if(i == 0) return (sorted[0].Latitude ?? 0, sorted[0].Longitude ?? 0); // Position vor dem ersten Punkt
                    // Interpolation zwischen sorted[i-1] und sorted[i]
                    var pos1 = sorted[i - 1];
                    var pos2 = sorted[i];
                    // pos1 lies strictly before position, since equal positions returned above, so
                    // the divisor is positive. Latitudes 50 at 0 and 51 at 100 give ratio 0.25 and
                    // latitude 50.25 at position 25.
                    decimal ratio = (position - pos1.Position) / (pos2.Position - pos1.Position);
                    decimal lat = (pos1.Latitude ?? 0) + ratio * ((pos2.Latitude ?? 0) - (pos1.Latitude ?? 0));
                    decimal lon = (pos1.Longitude ?? 0) + ratio * ((pos2.Longitude ?? 0) - (pos1.Longitude ?? 0));
                    return (lat, lon);
                }
            }
            var last = sorted[sorted.Count - 1];
            return (last.Latitude ?? 0, last.Longitude ?? 0); // Position nach dem letzten Punkt
        }

        public void ExportToGpx(string filename)
        {
            if (ProfileType != ProfileType.Topographic)
                throw new InvalidOperationException(
                    "Nur topographische Profile können als GPX exportiert werden.");


            // Points lacking a coordinate are dropped, and the Value reads in el rely on this.
            // Position is not written; the import derives it again.
            var points = ProfilePoints
                .OrderBy(p => p.Position)
                .Where(p => p.Latitude != null && p.Longitude != null)
                .ToList();

            if (points.Count == 0)
                throw new InvalidOperationException(
                    "Das Profil enthält keine Koordinaten.");

            XNamespace gpx = "http://www.topografix.com/GPX/1/1";

            // Invariant culture keeps a dot as the decimal separator whatever the machine's
            // locale.
            static XElement el(XNamespace ns, string name, ProfilePoint p, params object[] content)
                => new XElement(ns + name,
                    new XAttribute("lat", p.Latitude!.Value
                        .ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("lon", p.Longitude!.Value
                        .ToString(CultureInfo.InvariantCulture)),
                    content);

            // Waypoints come before the track, which is the element order the GPX 1.1 schema
            // expects.
            var doc = new XDocument(
                new XElement(gpx + "gpx",
                    new XAttribute("version", "1.1"),
                    new XAttribute("creator", "BrinoLin"),

                    // Waypoints
                    points.Where(p => !string.IsNullOrEmpty(p.Description))
                          .Select(p => el(gpx, "wpt", p,
                              new XElement(gpx + "desc", p.Description))),

                    // Track
                    new XElement(gpx + "trk",
                        new XElement(gpx + "name", Name),
                        new XElement(gpx + "trkseg",
                            points.Select(p => el(gpx, "trkpt", p,
                                new XElement(gpx + "ele",
                                    p.Height.ToString(CultureInfo.InvariantCulture))))))));

            doc.Save(filename);
        }

        /// <summary>
        /// Appends the first track's points, positioned by cumulative distance in metres, then
        /// attaches waypoint descriptions to the nearest points. Matching elements by local name
        /// reads files in any GPX namespace, or in none.
        /// </summary>
        public void ImportFromGpx(string filename)
        {
            var doc = XDocument.Load(filename);
            static IEnumerable<XElement> em(XContainer parent, string localName)
                    => parent.Elements().Where(e => e.Name.LocalName == localName);

            // All segments of the first trk are joined; later tracks are ignored.
            var trackPoints = em(doc.Root!, "trk")
                  .FirstOrDefault() is { } trk
                      ? em(trk, "trkseg").SelectMany(seg => em(seg, "trkpt")).ToList()
                      : new List<XElement>();
            if (trackPoints.Count == 0)
                throw new InvalidOperationException("Datei enthält keine Trackinformationen.");

            // Existing points are kept and imported positions restart at 0, so a profile meant to
            // hold only this track must start empty.
            ProfilePoints ??= new List<ProfilePoint>();
            ProfilePoint? prevPoint = null;
            var totalDistance = 0m;
            foreach (var trkpt in trackPoints)
            {
                // The XAttribute casts parse through XmlConvert, independent of locale, and throw
                // if lat or lon is missing. A missing ele gives 0.
                var lat = (decimal)trkpt.Attribute("lat")!;
                var lon = (decimal)trkpt.Attribute("lon")!;
                var ele = (decimal?)em(trkpt, "ele").FirstOrDefault() ?? 0m;

                // DistanceBetween takes both latitudes first, then both longitudes. The running
                // sum stays unrounded, so only each stored position is rounded to hundredths.
                if (prevPoint != null)
                    totalDistance += ProfilePoint.DistanceBetween(
                        prevPoint.Latitude!.Value, lat,
                        prevPoint.Longitude!.Value, lon);

                var point = new ProfilePoint
                {
                    Latitude = lat,
                    Longitude = lon,
                    Height = ele,
                    Position = Math.Round(totalDistance, 2)
                };
                ProfilePoints.Add(point);
                prevPoint = point;
            }
            foreach (var wpt in em(doc.Root!, "wpt"))
            {
                var desc = (string)em(wpt, "desc").FirstOrDefault()!;
                if (String.IsNullOrEmpty(desc)) continue;
                var latitude = (decimal)wpt.Attribute("lat")!;
                var longitude = (decimal)wpt.Attribute("lon")!;
                // Finds the nearest point by great-circle distance over all points, including
                // older ones, so each of them must have coordinates. When two waypoints share a
                // nearest point, the later description wins.
                var pp = ProfilePoints
                   .OrderBy(p => ProfilePoint.DistanceBetween(
                       p.Latitude!.Value, latitude,
                       p.Longitude!.Value, longitude)).First();
                pp.Description = desc;
            }
        }


    }
}
