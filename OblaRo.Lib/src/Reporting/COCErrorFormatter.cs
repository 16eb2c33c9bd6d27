using System.Collections;
using System.Globalization;

namespace OblaRo.Reporting
{
    /// <summary>
    /// The error messages of a legacy XML file object, looked up by error code: the code is the
    /// index of the message in <see cref="FormatStrings"/>, and %1, %2, ... in a message are
    /// replaced by the arguments in order.
    /// </summary>
    public class COCErrorFormatter
    {
        public ArrayList FormatStrings { get; } = new ArrayList();

        public string Message(int iCode, params object[] args)
        {
            var text = iCode >= 0 && iCode < FormatStrings.Count
                ? FormatStrings[iCode] as string ?? string.Empty
                : $"Error {iCode}";

            // Replaced from the last placeholder down, so %1 does not eat the start of %10.
            for (var i = args.Length; i >= 1; i--)
            {
                text = text.Replace("%" + i.ToString(CultureInfo.InvariantCulture), System.Convert.ToString(args[i - 1], CultureInfo.InvariantCulture));
            }

            return text;
        }
    }
}
