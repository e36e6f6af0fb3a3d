/*
 * Type converter that shows Platform values as four display labels and maps those labels back. The
 * label at index i stands for (Platform)i, so the array order must match the numeric Platform
 * values.
 */
using Garberia.Comment2GPT.GptCore;
using System;
using System.ComponentModel;
using System.Globalization;
namespace Garberia.CodeLens2Gpt.Vsix
{
    // https://stackoverflow.com/a/21014237

    public class MyEnumConverter : EnumConverter
    {
        static readonly string[] _values =
        {
            "OpenAI (ChatGPT)",
            "Azure OpenAI (ChatGPT)",
            "Google AI (Gemini)",
            "Vertex AI (Gemini)"
        };

        public MyEnumConverter(Type type) : base(type) { }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string strValue)
            {
                // A matching label is replaced with the enum member name; for example, the second
                // label becomes ((Platform)1).ToString(). Any other string reaches the base
                // converter unchanged.
                for (int i = 0; i < _values.Length; i++)
                {
                    if (strValue == _values[i])
                    {
                        value = ((Platform)i).ToString();
                    }
                }
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null && value is Platform platform)
            {
                // Indexes the label array by the numeric value, so this path needs a Platform
                // value from 0 to 3.
                return _values[(int)platform];
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
