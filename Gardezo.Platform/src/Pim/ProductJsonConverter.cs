/*
 * Serializes a product as its name in System.Text.Json, both as a value and as a dictionary key.
 * Reading resolves the name back to the shared instance in Product.All.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gardezo.Platform.Pim;

public class ProductJsonConverter : JsonConverter<Product>
{
    public override Product Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // GetString throws if the token is not a string, and an unknown name returns null.
        var key = reader.GetString();
        return Product.ByName(key);
    }

    public override void Write(Utf8JsonWriter writer, Product product, JsonSerializerOptions options)
    {
        writer.WriteStringValue(product.Name);
    }

    /// <summary>
    /// The property-name overloads let Product be used as a dictionary key in JSON objects.
    /// </summary>
    public override Product ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var key = reader.GetString();
        return Product.ByName(key);
    }

    public override void WriteAsPropertyName(Utf8JsonWriter writer, Product product, JsonSerializerOptions options)
    {
        writer.WritePropertyName(product.Name);
    }
}
