using System.Globalization;

namespace Dialogue
{
    public readonly partial struct DialogueValue
    {
        /// <summary>
        /// The value as it reads in a line: a number without needless decimals (12, 12.5), true or
        /// false, the text itself; never-set is empty.
        /// </summary>
        public string AsText => Type switch
        {
            Kind.Number => _number.ToString(CultureInfo.InvariantCulture),
            Kind.Bool => _number != 0 ? "true" : "false",
            Kind.Text => _text,
            _ => ""
        };
    }
}
