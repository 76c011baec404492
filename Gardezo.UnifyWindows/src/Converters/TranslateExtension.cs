/*
 * Supplies localized text to XAML: ProvideValue looks up the Text key through Strings.T,
 * optionally passing a translated Parameter1 as its argument.
 */
using System;
using System.Windows.Markup;
using Gardezo.UnifyShared;

namespace Gardezo.UnifyWindows.Converters
{
    public class TranslateExtension : MarkupExtension
    {
        public TranslateExtension()
        { }

        public TranslateExtension(string text)
        {
            Text = text;
        }

        /// <summary>
        /// Lets XAML pass the key positionally, as in {Translate SomeKey}, which reaches the
        /// one-argument constructor.
        /// </summary>
        [ConstructorArgument("text")]
        public string Text { get; set; }
        public string Parameter1 { get; set; }

        /// <summary>
        /// Returns the translation for the text
        /// contained in the Text property.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Text == null) return string.Empty;

            if (Parameter1 != null)
            {
                // Parameter1 is itself translated before it is handed to the lookup for Text.
                return Strings.T(Text, Strings.T(Parameter1));
            }

            return Strings.T(Text);
        }
    }
}
