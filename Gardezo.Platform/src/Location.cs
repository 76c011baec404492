/*
 * A latitude/longitude fix with accuracy and age, serialized as XML attributes and converted to
 * and from colon-separated invariant-culture text.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;

namespace Gardezo.Platform
{
    [Serializable]
    [System.ComponentModel.TypeConverter(typeof(LocationConverter))]
    public class Location
    {
        public Location()
        {
        }

        public Location(double latitude, double longitude, double accuracy_m, double age_ms)
        {
            Latitude = latitude;
            Longitude = longitude;
            Accuracy_m = accuracy_m;
            Age_ms = age_ms;
        }

        [XmlAttribute]
        public double Latitude { get; set; }

        [XmlAttribute]
        public double Longitude { get; set; }

        [XmlAttribute]
        public double Accuracy_m { get; set; }

        [XmlAttribute]
        public double Age_ms { get; set; }

        /// <summary>
        /// Age_ms is left out, so parsing this text back gives a Location whose age is 0.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}", Latitude, Longitude, Accuracy_m);
        }

        /// <summary>
        /// Needs at least latitude and longitude; a missing accuracy or age stays 0, fields past
        /// the fourth are ignored, and a field double.Parse rejects throws. For example
        /// "1.5:2.5:10" gives accuracy 10 and age 0.
        /// </summary>
        public static Location Parse(string s)
        {
            var values = s.Split(':');

            if (values.Length < 2)
                throw new FormatException(string.Format("Unable to parse '{0}'. Location format is 'Latitude:Longitude[:Accuracy[:Age]]'", s));

            var result = new Location
            {
                Latitude = double.Parse(values[0], CultureInfo.InvariantCulture),
                Longitude = double.Parse(values[1], CultureInfo.InvariantCulture)
            };
            if (values.Length > 2)
                result.Accuracy_m = double.Parse(values[2], CultureInfo.InvariantCulture);
            if (values.Length > 3)
                result.Age_ms = double.Parse(values[3], CultureInfo.InvariantCulture);

            return result;
        }
    }
}
