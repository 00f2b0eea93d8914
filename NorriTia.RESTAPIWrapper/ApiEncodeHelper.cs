/*
 * Turns any value into text for a single-quoted literal. Null or blank input gives "". Other
 * values are converted with the invariant culture, each single quote is doubled, and outer
 * whitespace is trimmed, so " O'Brien " becomes "O''Brien".
 */
using System;
using System.Globalization;

namespace NorriTia.RESTAPIWrapper
{
    public static class ApiEncodeHelper
    {
        public static string Encode(object value)
        {
            if (value == null) return string.Empty;

            // The invariant culture keeps 1.5 as "1.5" whatever the machine's culture.
            var stringValue = Convert.ToString(value, CultureInfo.InvariantCulture);

            if (string.IsNullOrWhiteSpace(stringValue)) return string.Empty;

            return stringValue.Replace("'", "''").Trim();
        }

    }
}
