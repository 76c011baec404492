/*
 * Maps a Range to and from a JSON object with numeric Start, End and optional Step members. When a
 * Range is a dictionary key, it is written and read in the colon-separated text form instead. Read
 * and Write use the same property names. Write leaves out a zero Step, and Read then restores it
 * as zero.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gardezo.Platform;

public class RangeJsonConverter : JsonConverter<Range>
{
    #region Const
    private const string START = "Start";
    private const string END = "End";
    private const string STEP = "Step";
    #endregion

    #region Public Methods
    public override Range Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Members missing from the object stay zero; names are matched case-sensitively, and other
        // names are passed over.
        double start = 0;
        double end = 0;
        double step = 0;
        bool hasStep = false;

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.PropertyName)
            {
                string? propertyName = reader.GetString();
                // Moves from the property name to its value token before the number is read.
                reader.Read();

                if (propertyName == START)
                {
                    start = reader.GetDouble();
                }
                else if (propertyName == END)
                {
                    end = reader.GetDouble();
                }
                else if (propertyName == STEP)
                {
                    step = reader.GetDouble();
                    hasStep = true;
                }
            }
            else if (reader.TokenType == JsonTokenType.EndObject)
            {
                // Stops at the object's closing brace, so the reader is left on it, as
                // JsonConverter requires.
                break;
            }
        }

        if (!hasStep)
        {
            return new Range(start, end);
        }
        return new Range(start, end, step);
    }
    public override void Write(Utf8JsonWriter writer, Range range, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WritePropertyName(START);
        writer.WriteNumberValue(range.Start);
        writer.WritePropertyName(END);
        writer.WriteNumberValue(range.End);

        if (range.Step != 0)
        {
            writer.WritePropertyName(STEP);
            writer.WriteNumberValue(range.Step);
        }
        writer.WriteEndObject();
    }

    public override Range ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The key text goes through Range.Parse, so a malformed key raises FormatException.
        return Range.Parse(reader.GetString()!);
    }

    public override void WriteAsPropertyName(Utf8JsonWriter writer, Range value, JsonSerializerOptions options)
    {
        // Writes the ToString text, the same form ReadAsPropertyName parses.
        writer.WritePropertyName(value.ToString());
    }
    #endregion
}
