/*
 * Entity for one profile point: a position and height stored as NUMERIC, optional coordinates and
 * a description. It also carries a great-circle distance helper that Profile uses for GPX import.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
//
// Diese Datei ist gedacht für POCO-Templates und kann von diesen überschrieben werden.
//

namespace BrinoLin.Model
{
    public class ProfilePoint : Entity
    {
        /// <summary>
        /// Spherical law of cosines on a 6371 km sphere, returning metres; both latitudes come
        /// before both longitudes. Identical points return 0 directly. Math.Min clamps a cosine sum
        /// that rounding pushes above 1, where Math.Acos would return NaN.
        /// </summary>
        public static decimal DistanceBetween(decimal latitude1, decimal latitude2, decimal longitude1, decimal longitude2)
        {
            if (latitude1 == latitude2 && longitude1 == longitude2)
                return 0M;

            const double earthRadius = 6371;
            var latitudeRadians1 = (double)latitude1 * Math.PI / 180;
            var latitudeRadians2 = (double)latitude2 * Math.PI / 180;
            var longitudeRadians1 = (double)longitude1 * Math.PI / 180;
            var longitudeRadians2 = (double)longitude2 * Math.PI / 180;

            var srad1 = Math.Sin(latitudeRadians1) * Math.Sin(latitudeRadians2);
            var srad2 = Math.Cos(latitudeRadians1) * Math.Cos(latitudeRadians2) *
                        Math.Cos(longitudeRadians2 - longitudeRadians1);
            return (decimal)Math.Abs(Math.Acos(Math.Min(1.0, srad1 + srad2)) * earthRadius * 1000);
        }

        [Column(TypeName = "NUMERIC")]
        public decimal Position
        {
            get;
            set;
        }
        [Column(TypeName = "NUMERIC")]
        public decimal Height
        {
            get;
            set;
        }
        public bool ShowHeight
        {
            get;
            set;
        }
        public int Profile_id
        {
            get;
            set;
        }
        [ForeignKey("Profile_id")]
        public virtual Profile Profile
        {
            get;
            set;
        }
        public string Description
        {
            get;
            set;
        }
        /// <summary>
        /// Null when a point has no location; GPX export skips such points and lookups read them as
        /// 0.
        /// </summary>
        [Column(TypeName = "NUMERIC")]
        public decimal? Latitude
        {
            get;
            set;
        }
        [Column(TypeName = "NUMERIC")]
        public decimal? Longitude
        {
            get;
            set;
        }
    }
}
