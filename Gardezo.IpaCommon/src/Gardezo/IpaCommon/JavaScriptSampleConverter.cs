/*
 * Converts Sample<T> to and from a JSON object with four fixed properties: Raw, Scaled, Error and
 * ErrString. The Sample getters throw when an error is set, so WriteJson writes default values
 * whenever Error has a value. ReadJson mirrors this by reading Scaled only when Error is null, so
 * a sample written with an error reads back with a null Scaled.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Gardezo.IpaCommon
{
    public class JavaScriptSampleConverter<T> : JsonConverter
    {
        const string RAW = "Raw";
        const string SCALED = "Scaled";
        const string ERROR = "Error";
        const string ERRSTRING = "ErrString";

        /// <summary>
        /// Matches only the exact closed type Sample&lt;T&gt; for this converter's T, not derived
        /// types or other type arguments.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Sample<T>);
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            Sample<T> v = (Sample<T>)value;
            writer.WriteStartObject();
            writer.WritePropertyName(RAW);
            // HasValue is true even for an error of 0, so a zero error still writes default(T)
            // here, e.g. 0 for an int T.
            writer.WriteValue(v.Error.HasValue ? default(T) : v.Raw);
            writer.WritePropertyName(SCALED);
            writer.WriteValue(v.Error.HasValue ? default(double?) : v.Scaled);
            writer.WritePropertyName(ERROR);
            writer.WriteValue(v.Error);
            writer.WritePropertyName(ERRSTRING);
            writer.WriteValue(v.ErrorString);
            writer.WriteEndObject();

        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jo = JObject.Load(reader);
            var result = new Sample<T>();
            // The Raw property must be present in the object, because a missing key yields a null
            // token here.
            result.Raw = jo[RAW].ToObject<T>();
            result.Error = (int?)jo[ERROR];
            result.ErrorString = (string)jo[ERRSTRING];

            if (result.Error == null)
            {
                result.Scaled = (double)jo[SCALED];
            }
            else
            {
                result.Scaled = null;
            }

            return result;
        }

    }
}
