using System.Text.Json;
using System.Text.Json.Serialization;

namespace OblaRo.Licensing.SoftwareKey
{
    /// <summary>
    /// To provide feature-based licensing for OblaRo Solo versions we use the license definition
    /// custom data from the software key portal.  The software key library parses this data
    /// when validating a license.
    /// </summary>
    /// <remarks>
    /// SEE SRS License Requirements For OblaRo Solo
    /// </remarks>
    public class SoloCustomData
	{
		/// <summary>
		/// Parses license definition custom data to see if the expected license settings,
        /// or meta-data, is valid.
		/// </summary>
		/// <param name="customData">Data from the Software Key portal that was supplied
		/// when the license definition was originally created.
		/// </param>
		/// <param name="value">Object representation of valid license definition information.
		///     </param>
		/// <returns>False if an error condition is encountered, true otherwise.</returns>
		public static bool TryParse( string customData, out SoloCustomData value )
		{
			// Starts from an empty instance so the out value is non-null when the input is blank.
			value = new SoloCustomData();

			// Deserialization may throw exceptions; do not expect syntax errors to reflect
			// in the live environment, but if syntax errors due occur, return false to
			// suggest to the user that input was rejected.
			try
			{
				// Null, empty or whitespace input is treated as "no custom data" and returns true
				// with default settings.
				if ( !string.IsNullOrWhiteSpace( customData ) )
				{
					var options = new JsonSerializerOptions
					{
						PropertyNameCaseInsensitive = true,
						DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
					};

                    // Deserialize returns null for the JSON literal "null", in which case value
                    // ends up null while the method still returns true.
                    var deserializedCustomData = JsonSerializer.Deserialize<SoloCustomData>( 
						customData, 
						options );

					value = deserializedCustomData;
				}
				// Reached both for blank input and for a successful parse.
				return true;
			}
			catch
			{
				// Ordinarily we would log the error here but invalid data often occurs
				// at time of user input and doesn't indicate there is an actual error.
				return false;
			}
		}
	}
}
