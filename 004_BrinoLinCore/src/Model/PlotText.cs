/*
 * Localized chart labels, read from the resources under the key "Plot." plus the name, in the
 * culture chosen by ProfileAreaSeries.CurrentCulture. Each property looks the text up again on
 * every read, so language and unit changes take effect. A missing key yields the name in "<< >>"
 * markers.
 */
using BrinoLin.Core.Services;

namespace BrinoLin.Core.Model
{
    public static class PlotText
    {
        static string Get(string name)
        {
            var value = Globalization.Strings.ResourceManager.GetString("Plot." + name, ProfileAreaSeries.CurrentCulture());
            return value ?? "<< " + name + " >>";
        }

        public static string Time => Get("Time");
        public static string TimeMinutes => Get("TimeMinutes");
        public static string Pulse => Get("Pulse");
        public static string PulseBpm => Get("PulseBpm");
        public static string PulsePercent => Get("PulsePercent");
        public static string Power => Get("Power");
        public static string PowerFtp => Get("PowerFtp");
        public static string Cadence => Get("Cadence");
        /// <summary>
        /// The resource text holds a {0} placeholder for the unit symbol.
        /// </summary>
        public static string Speed => string.Format(Get("Speed"), UnitConverter.Current.SpeedSymbol);
        public static string Height => string.Format(Get("Height"), UnitConverter.Current.ElevationSymbol);
        public static string Start => Get("Start");
        public static string Finish => Get("Finish");
    }
}
