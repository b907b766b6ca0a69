using System.ComponentModel.DataAnnotations.Schema;

namespace BrinoLin.Model
{
    /// <summary>
    /// One time-stamped reading of a training. Time is counted in seconds from the training start,
    /// and the Training evaluations sort the points by it.
    /// </summary>
    public class TrainingPoint : Entity
    {
        /// <summary>
        /// Zeit seit Trainingsbeginn in Sekunden.
        /// </summary>
        [Column(TypeName = "NUMERIC")]
        public decimal Time { get; set; }

        /// <summary>
        /// Atueller Puls in Schlägen pro Minute.
        /// </summary>
        public int ActualPulse { get; set; }

        /// <summary>
        /// Aktuelle Frequenz in Umdrehungen pro Minute.
        /// </summary>
        public int Cadence { get; set; }

        /// <summary>
        /// Aktuelle Leistung in Watt.
        /// </summary>
        
        public int ActualPower { get; set; }

        /// <summary>
        /// Zu diesem Zeitpunkt zurückgelegte Strecke in Metern.
        /// </summary>
        [Column(TypeName = "NUMERIC")]
        public decimal? Distance { get; set; }

        /// <summary>
        /// Geschwindigkeit in Meter pro Sekunde.
        /// </summary>
        [Column(TypeName = "NUMERIC")]
        public decimal Speed { get; set; }

        /// <summary>
        /// Breitengrad.
        /// </summary>
        [Column(TypeName = "NUMERIC")]
        public decimal? Latitude { get; set; }

        /// <summary>
        /// Längengrad.
        /// </summary>
        [Column(TypeName = "NUMERIC")]
        public decimal? Longitude { get; set; }

        /// <summary>
        /// Höhe in Meters.
        /// </summary>
        [Column(TypeName = "NUMERIC")]
        public decimal Elevation { get; set; }

        /// <summary>
        /// Die zu diesem Zeitpunkt verwendete Zielpuls beim Ratentraining.
        /// </summary>
        public int? TargetPulse { get; set; }

        // Fremdschlüssel des Training.
        public int Training_id { get; set; }

        /// <summary>
        /// Eigentliches Training.
        /// </summary>
        [ForeignKey("Training_id")]
        public virtual Training Training { get; set; }
    }
}
