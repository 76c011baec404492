/*
 * Holds one reading of the supply rails, load current, charge current and voltage, and the Batt,
 * Hpa and Iso temperatures, each as a Sample<uint>. Every field carries the
 * JavaScriptSampleConverter<uint> attribute, so Json.NET writes each one through that converter
 * instead of its default handling of Sample.
 */
using Newtonsoft.Json;

namespace Gardezo.IpaCommon
{
    /// <summary>
    /// A field added here needs the same JsonConverter attribute, or its JSON form will differ from
    /// all the other fields.
    /// </summary>
    public struct MonitorData
    {
        [JsonConverter(typeof(JavaScriptSampleConverter<uint>))]
        public Sample<uint> Rail_Batt;

        [JsonConverter(typeof(JavaScriptSampleConverter<uint>))]
        public Sample<uint> Rail_1V8;

        [JsonConverter(typeof(JavaScriptSampleConverter<uint>))]
        public Sample<uint> Rail_3V3;

        [JsonConverter(typeof(JavaScriptSampleConverter<uint>))]
        public Sample<uint> Rail_5V;

        [JsonConverter(typeof(JavaScriptSampleConverter<uint>))]
        public Sample<uint> Rail_9V;

        [JsonConverter(typeof(JavaScriptSampleConverter<uint>))]
        public Sample<uint> Load_I;

        [JsonConverter(typeof(JavaScriptSampleConverter<uint>))]
        public Sample<uint> Charge_I;

        [JsonConverter(typeof(JavaScriptSampleConverter<uint>))]
        public Sample<uint> Charge_V;

        [JsonConverter(typeof(JavaScriptSampleConverter<uint>))]
        public Sample<uint> Temp_Batt;

        [JsonConverter(typeof(JavaScriptSampleConverter<uint>))]
        public Sample<uint> Temp_Hpa1;

        [JsonConverter(typeof(JavaScriptSampleConverter<uint>))]
        public Sample<uint> Temp_Hpa2;

        [JsonConverter(typeof(JavaScriptSampleConverter<uint>))]
        public Sample<uint> Temp_Iso1;

        [JsonConverter(typeof(JavaScriptSampleConverter<uint>))]
        public Sample<uint> Temp_Iso2;
    }
}
