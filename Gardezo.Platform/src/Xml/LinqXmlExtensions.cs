using System.Globalization;
using System.Xml.Linq;
using Gardezo.Platform.Pim;

namespace Gardezo.Platform.Xml
{
	public static class LinqXmlExtensions
	{
		/// <summary>
		/// Deserialises an XmlElement into an instance of T, as XmlUtilities.Deserialise does.
		/// </summary>
		public static T Deserialise<T>(this System.Xml.XmlElement element)
		{
			return XmlUtilities.Deserialise<T>(element);
		}

		/// <summary>
		/// Load an XML attribute into an instance of T. Throws an exception unless
		/// the XAttribute is not null and it's value is defined (ie non-null).
		/// </summary>
		/// <typeparam name="T">The type you want.</typeparam>
		/// <param name="attribute">The XAttribute.</param>
		/// <returns>The converted value.</returns>
		public static T Convert<T>(this XAttribute attribute)
		{
			ArgumentNullException.ThrowIfNull(attribute);

			// The value is trimmed before parsing, so "  42 " reads as 42.
			string valueTrim = attribute.Value?.Trim() ?? throw new ArgumentNullException(nameof(attribute), "XML attribute value does not exist");
			return ParseValue<T>(valueTrim);
		}

		/// <summary>
		/// Load an XML attribute into an instance of <typeparamref name="T"/>.
		/// </summary>
		/// <typeparam name="T">The type you want.</typeparam>
		/// <param name="attribute">The XAttribute.</param>
		/// <param name="t">A variable in which to write the returned value.</param>
		/// <returns>True it could deserialise the element. If False, <paramref name="t"/>'s value is undefined.</returns>
		public static bool TryConvert<T>(this XAttribute attribute, out T? t)
		{
			// Unlike Convert, a null attribute returns false here instead of throwing.
			if (attribute?.Value is null)
			{
				t = default;
				return false;
			}
			else
			{
				try
				{
					t = Convert<T>(attribute);
					return true;
				}
				catch
				{
					t = default;
					return false;
				}
			}
		}

		/// <summary>
		/// Load an XML attribute into an instance of <typeparamref name="T"/>.
		/// </summary>
		/// <typeparam name="T">The type you want.</typeparam>
		/// <param name="element">The parent element.</param>
		/// <param name="attributeName">The attribute name within the parent element.</param>
		/// <param name="t">A variable in which to write the returned value.</param>
		/// <returns>True it could deserialise the element. If False, <paramref name="t"/>'s value is undefined.</returns>
		public static bool TryConvertValue<T>(this XElement element, XName attributeName, out T? t)
		{
			ArgumentNullException.ThrowIfNull(element);
			ArgumentNullException.ThrowIfNull(attributeName);

			XAttribute? attribute = element.Attribute(attributeName);
			if (attribute is not null)
			{
				return TryConvert(attribute, out t);
			}
			else
			{
				t = default;
				return false;
			}
		}

		/// <summary>
		/// Load an XML element into an instance of T. Throws an exception unless
		/// the XElement is not null and it's value is defined (ie non-null).
		/// </summary>
		/// <typeparam name="T">The type you want.</typeparam>
		/// <param name="element">The XElement.</param>
		public static T Convert<T>(this XElement element)
		{
			ArgumentNullException.ThrowIfNull(element);

			string valueTrim = element.Value?.Trim() ?? throw new ArgumentNullException(nameof(element), "XML element value does not exist");
			return ParseValue<T>(valueTrim);
		}

		/// <summary>
		/// Load an XML element into an instance of T.
		/// </summary>
		/// <typeparam name="T">The type you want.</typeparam>
		/// <param name="element">The XElement.</param>
		/// <param name="t">A variable in which to write the returned value.</param>
		/// <returns>True it could deserialise the element. If False, t's value is undefined.</returns>
		public static bool TryConvert<T>(this XElement element, out T? t)
		{
			if (element?.Value is null)
			{
				t = default;
				return false;
			}
			else
			{
				try
				{
					t = Convert<T>(element);
					return true;
				}
				catch
				{
					t = default;
					return false;
				}
			}
		}

		/// <summary>
		/// Add the specified property to the specified XElement, ignoring if Value is null.
		/// </summary>
		/// <param name="element">The XElement to which to add the property.</param>
		/// <param name="property">The property name. Use nameof() for this.</param>
		/// <param name="value">The property value. Use a Getter for this.</param>
		/// <remarks>
		/// Supported types: Location, DateTime, TimeSpan, DateTimeOffset.
		/// </remarks>
		public static void TryAdd(this XElement element, string property, object? value)
		{
			if (value is null)
			{
				return;
			}

			element.Add(new XAttribute(property, FormatValue(value)));
		}

		public static void Insert(this XElement element, int index, XAttribute attribute)
		{
			// XElement has no positional attribute insert, so all attributes are rebuilt in the
			// new order.
			var attributes = element.Attributes().ToList();
			attributes.Insert(index, attribute);
			element.ReplaceAttributes(attributes);
		}

		private static T? ParseValue<T>(string? value)
		{
			Type typeToConvert = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			bool isNullableType = typeToConvert != typeof(T);

			// An empty string becomes null only for nullable targets; a plain int still fails to
			// parse "".
			if (string.IsNullOrEmpty(value) && isNullableType)
			{
				return default;
			}

			object result = typeToConvert switch
			{
				var t when t == typeof(DateTime) => DateTime.Parse(value!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
				var t when t == typeof(TimeSpan) => TimeSpan.Parse(value!, CultureInfo.InvariantCulture),
				var t when t == typeof(DateTimeOffset) => DateTimeOffset.Parse(value!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
				var t when t == typeof(string) => value!,
				var t when t == typeof(bool) => bool.Parse(value!),
				var t when t == typeof(int) => int.Parse(value!, CultureInfo.InvariantCulture),
				var t when t == typeof(long) => long.Parse(value!, CultureInfo.InvariantCulture),
				var t when t == typeof(float) => float.Parse(value!, CultureInfo.InvariantCulture),
				var t when t == typeof(double) => double.Parse(value!, CultureInfo.InvariantCulture),
				var t when t == typeof(decimal) => decimal.Parse(value!, CultureInfo.InvariantCulture),
				var t when t == typeof(Guid) => Guid.Parse(value!),
				var t when t == typeof(uint) => uint.Parse(value!, CultureInfo.InvariantCulture),
				var t when t == typeof(short) => short.Parse(value!, CultureInfo.InvariantCulture),
				var t when t == typeof(byte) => byte.Parse(value!, CultureInfo.InvariantCulture),
				var t when t == typeof(char) => value!.Length == 1 ? value[0] : throw new FormatException("Cannot convert \"" + value + "\" to char"),
				var t when t == typeof(Location) => Location.Parse(value!),
				var t when t == typeof(PointD) => PointD.Parse(value!),
				var t when t == typeof(Range) => Range.Parse(value!),
				var t when t == typeof(Product) => Product.ByName(value!),
				var t when t.IsEnum => Enum.Parse(t, value!),
				_ => throw new NotSupportedException($"Type '{typeof(T).Name}' is not supported. " +
							$"Add it to {nameof(LinqXmlExtensions)}.{nameof(ParseValue)}.")
			};

			// Unsupported types throw instead of guessing; new types need a case here and in
			// FormatValue.
			return (T)result;
		}

		private static string FormatValue(object value)
		{
			return value switch
			{
				TimeSpan a => a.ToString("c", CultureInfo.InvariantCulture),
				DateTime a => a.ToString("o", CultureInfo.InvariantCulture),
				DateTimeOffset a => a.ToString("o", CultureInfo.InvariantCulture),
				Location a => a.ToString(),
				PointD a => a.ToString(),
				Range a => a.ToString(),
				Product a => a.Name,
				_ => System.Convert.ToString(value, CultureInfo.InvariantCulture) ?? throw new InvalidOperationException($"Could not convert value of type {value.GetType().Name} to string")
			};
		}
	}
}
