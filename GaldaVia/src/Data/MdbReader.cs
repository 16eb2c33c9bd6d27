/*
 * Reads one table of an Access-style database file row by row through data-reader members. It runs
 * a bundled mdb-export executable and parses the CSV output. Open only records the path, table and
 * requested field names. The first Read calls EnsureOpen, which creates a temp folder, runs
 * ExportDatabase to write out.csv there, and opens a TextFieldParser on that file. The CSV header
 * is matched against the requested names to fill OutputFieldIndices, and each Read copies the
 * matched columns into Current by requested position. Typed getters parse Current's strings on
 * demand.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;
using OblaRo.Extensions;
using OblaRo.Collections;
using OblaRo.IO;

namespace OblaRo.Data
{
	[ServiceRegistration( ServiceInstanceScope.Transient, typeof( IMdbReader ) )]
	public class MdbReader : Disposable, IMdbReader
	{
		public MdbReader( IFileManager fileManager )
		{
			FileManager = fileManager;
		}

		public void Open( string mdbPath, string tableName, IReadOnlyList<string> fieldNames )
		{
			TableName = tableName;
			Path = mdbPath;
			OutputFieldNames = fieldNames;
			// Current is sized to the requested fields, not to the CSV columns, so getters index
			// in the caller's field order.
			Current = new string[fieldNames.Count];
		}

		/// <summary>
		/// Both fields are cleared before disposal, so IsClosed becomes true and a later Read goes
		/// through EnsureOpen again, re-running the export from the first row.
		/// </summary>
		public void Close()
		{
			var folder = Folder;
			var parser = Parser;
			Folder = null;
			Parser = null;
			parser?.Dispose();
			folder?.Dispose();
		}

		public bool NextResult()
		{
			return Read();
		}

		public bool Read()
		{
			EnsureOpen();

			// Returns false when the parser is null or has reached the end of the file.
			if ( Parser is not { EndOfData: false } )
				return false;
			
			var readValues = Parser.ReadFields();
			if ( readValues == null )
				return false;

			// Every slot is reset to empty first, so a requested field with no matching CSV column
			// reads as empty and IsDBNull reports it as null.
			for ( var c = 0; c < Current!.Length; c++ )
			{
				Current[c] = string.Empty;
			}
			
			for ( var c = 0; c < InputFieldNames!.Length; c++ )
			{
				var outputFieldIndex = OutputFieldIndices![c];
				// A negative index marks a CSV column that matches none of the requested names;
				// that column is skipped.
				if ( outputFieldIndex >= 0 )
				{
					// The escaped text for code 0092 is replaced with a typographic apostrophe
					// before decoding, so that code point never reaches Current.
					var value = readValues[c]?.Replace( @"\u0092", @"’" );
					Current[outputFieldIndex] = DecodeEncodedNonAsciiCharacters( value ) ?? string.Empty;
				}
			}

			return true;
		}

		public string GetName( int i )
		{
			return OutputFieldNames![i];
		}

		public DataTable GetSchemaTable()
		{
			throw new NotSupportedException();
		}

		public string GetDataTypeName( int i )
		{
			throw new NotSupportedException();
		}

		public Type GetFieldType( int i )
		{
			throw new NotSupportedException();
		}

		public object GetValue( int i )
		{
			throw new NotSupportedException();
		}

		public int GetValues( object[] values )
		{
			throw new NotSupportedException();
		}

		public byte GetByte( int i )
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Fields exported with --bin=hex hold two hex digits per byte. With a null buffer, returns
		/// the bytes left after fieldOffset: for "0A1B2C" and fieldOffset 1 that is 6/2 − 1 = 2.
		/// Otherwise copies from hex position fieldOffset*2 and stops at the end of the value, the
		/// end of the buffer, or after length bytes, whichever comes first. It returns the count
		/// written; with offset 1 and length 5 it writes 0x1B and 0x2C and returns 2.
		/// </summary>
		public long GetBytes( int i, long fieldOffset, byte[]? buffer, int bufferoffset, int length )
		{
			var value = Current![i];
			var bufferLength = Math.Max( 0, (value.Length / 2) - fieldOffset );

			if ( buffer == null || bufferLength == 0 )
				return bufferLength;
			
			// Keeps fieldOffset * 2 within int range before it is cast to the hex offset.
			var isFieldOffsetTooLarge = fieldOffset > int.MaxValue / 2;
			Guard.IsFalse( isFieldOffsetTooLarge );
			var hexOffset = (int) (fieldOffset * 2);
			Guard.IsBetween( 0, value.Length - 1, hexOffset );
			var isBufferLongEnough = bufferoffset + length <= buffer.Length;
			Guard.IsTrue( isBufferLongEnough );

			var bytesRead = bufferoffset;
			while ( hexOffset <= value.Length - 2 && bufferoffset < buffer.Length &&
			        bufferoffset < bytesRead + length )
			{
				var b = Convert.ToByte( Current[i]!.Substring( hexOffset, 2 ), 16 );
				buffer[bufferoffset] = b;
				hexOffset += 2;
				bufferoffset++;
			}

			return bufferoffset - bytesRead;
		}

		public char GetChar( int i )
		{
			throw new NotSupportedException();
		}

		public long GetChars( int i, long fieldoffset, char[] buffer, int bufferoffset, int length )
		{
			throw new NotSupportedException();
		}

		public Guid GetGuid( int i )
		{
			throw new NotSupportedException();
		}

		public IDataReader GetData( int i )
		{
			throw new NotSupportedException();
		}

		public int GetOrdinal( string name )
		{
			return OutputFieldNames!.IndexOf( name, StringComparer.OrdinalIgnoreCase );
		}

		/// <summary>
		/// Only the exact string "1" is true; anything else, including empty, is false.
		/// </summary>
		public bool GetBoolean( int i )
		{
			return GetString( i ) == "1";
		}

		/// <summary>
		/// The numeric getters parse with the current culture and return zero when the text is
		/// empty or not a number.
		/// </summary>
		public short GetInt16( int i )
		{
			if ( !short.TryParse( Current![i], out var value ) )
				return 0;
			return value;
		}

		public int GetInt32( int i )
		{
			if ( !int.TryParse( Current![i], out var value ) )
				return 0;
			return value;
		}

		public long GetInt64( int i )
		{
			if ( !long.TryParse( Current![i], out var value ) )
				return 0;
			return value;
		}

		public float GetFloat( int i )
		{
			if ( !float.TryParse( Current![i], out var value ) )
				return 0;
			return value;
		}

		public double GetDouble( int i )
		{
			if ( !double.TryParse( Current![i], out var value ) )
				return 0;
			return value;
		}

		public string GetString( int i )
		{
			return Current![i];
		}

		public decimal GetDecimal( int i )
		{
			if ( !decimal.TryParse( Current![i], out var value ) )
				return decimal.Zero;
			return value;
		}

		/// <summary>
		/// Parsed with the invariant culture; empty or unparsable text gives default(DateTime).
		/// </summary>
		public DateTime GetDateTime( int i )
		{
			return DateTime.TryParse( Current![i], CultureInfo.InvariantCulture, DateTimeStyles.None, out var value )
				? value
				: default;
		}

		public bool IsDBNull( int i )
		{
			return string.IsNullOrEmpty( Current![i] );
		}

		/// <summary>
		/// Base disposal runs first, then Close releases the parser and temp folder when disposing.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
			if ( disposing )
			{
				Close();
			}
		}

		/// <summary>
		/// Runs under SyncLock, so concurrent first reads export only once, and throws after
		/// disposal. An existing Folder means the export has already been done, so it returns
		/// immediately.
		/// </summary>
		private void EnsureOpen()
		{
			using var locker = TimedLocker.Lock( SyncLock );

			if ( IsDisposed )
				throw new InvalidOperationException();

			if ( Folder is not null )
				return;
			
			Folder = new TempFolder( FileManager );
			ExportDatabase();

			Parser = new TextFieldParser( ExportPath, Encoding.Default );
			Parser.SetDelimiters( "," );
			Parser.TrimWhiteSpace = false;

			if ( !Parser.EndOfData )
			{
				// The first CSV row holds the column names. Each name is decoded and looked up,
				// ignoring case, among the requested names to build OutputFieldIndices.
				InputFieldNames = Parser.ReadFields() ?? Array.Empty<string>();
				OutputFieldIndices = new int[InputFieldNames.Length];
				for ( var i = 0; i < InputFieldNames.Length; i++ )
				{
					OutputFieldIndices[i] = OutputFieldNames!.IndexOf( DecodeEncodedNonAsciiCharacters( InputFieldNames[i] ) ?? string.Empty, StringComparer.OrdinalIgnoreCase );
				}
			}
		}

		/// <summary>
		/// Runs mdb-export from an architecture-specific folder under the install folder, with
		/// binary columns as hex and UTF-8 output. Each output line is rewritten into out.csv with
		/// non-ASCII characters escaped.
		/// </summary>
		private void ExportDatabase()
		{
			var mdbExportPath = System.IO.Path.Combine( FileManager.Paths.InstallFolder,
				"mdb-export-" + Globals.Platform.Runtime.GetArchitectureName( true ), "mdb-export" );

			var startInfo = new ProcessStartInfo
			{
				FileName = mdbExportPath,
				CreateNoWindow = true,
				RedirectStandardInput = false,
				RedirectStandardOutput = true,
				RedirectStandardError = false,
				UseShellExecute = false,
				WindowStyle = ProcessWindowStyle.Hidden,
				StandardOutputEncoding = Encoding.UTF8,
			};
			startInfo.Arguments = $"--bin=hex \"{Path}\" \"{TableName}\"";

			if ( Folder?.Path is { } folderPath )
				startInfo.WorkingDirectory = folderPath;

			startInfo.EnvironmentVariables.Add( "MDBICONV", "UTF-8" );
			startInfo.EnvironmentVariables.Add( "MDB_JET3_CHARSET", "UTF-8" );

			try
			{
				using var process = Process.Start( startInfo );
				// Standard output is drained completely before WaitForExit, so the child process
				// cannot block on a full pipe.
				using ( var sw = new StreamWriter( ExportPath, false, Encoding.Default ) )
				{
					string? line;
					while ( ( line = process!.StandardOutput.ReadLine() ) != null )
					{
						var encoded = EncodeNonAsciiCharacters( line );
						sw.WriteLine( encoded );
					}
				}

				process.WaitForExit();

				// Exit codes 0 and 1 are both accepted; any other code is logged and rethrown.
				if ( process.ExitCode is not 0 and not 1 )
					throw new Exception( $"Export failed with code {process.ExitCode}" );
			}
			catch ( Exception e )
			{
				Log.Handle( e );
				throw;
			}
		}

		private static string EncodeNonAsciiCharacters( string value )
		{
			var sb = new StringBuilder();
			foreach ( var c in value )
			{
				if ( c > 127 || c == '\\' )
				{
					var style = ((int) c).ToString( "x4" );
					var code = @"\u" + style;
					sb.Append( code );
				}
				else
				{
					sb.Append( c );
				}
			}

			return sb.ToString();
		}

		private static string? DecodeEncodedNonAsciiCharacters( string? value )
		{
			return string.IsNullOrEmpty( value )
				? value
				: Regex.Replace( value!, @"\\u(?<Value>[a-zA-Z0-9]{4})", m =>
				{
					try
					{
						var character = (char) int.Parse( m.Groups["Value"].Value, NumberStyles.HexNumber );
						return character.ToString();
					}
					catch ( FormatException )
					{
						return m.Groups["Value"].Value;
					}
				} );
		}

		private TextFieldParser? Parser { get; set; }
		/// <summary>
		/// Empty until a temp folder exists.
		/// </summary>
		private string ExportPath => Folder?.Path is { } folderPath ? System.IO.Path.Combine( folderPath, MdbExportOutputFilename ) : string.Empty;
		private TempFolder? Folder { get; set; }
		public IFileManager FileManager { get; }
		private IReadOnlyList<string>? OutputFieldNames { get; set; } = Array.Empty<string>();
		private int[]? OutputFieldIndices { get; set; } = Array.Empty<int>();
		private string[]? Current { get; set; } = Array.Empty<string>();
		private string[]? InputFieldNames { get; set; } = Array.Empty<string>();
		private const string MdbExportOutputFilename = "out.csv";

		public int Depth => throw new NotSupportedException();
		public bool IsClosed => Folder == null;
		public int RecordsAffected => throw new NotSupportedException();
		public int FieldCount => OutputFieldNames!.Count;

		/// <summary>
		/// Resolves the name through GetOrdinal, so matching ignores case.
		/// </summary>
		public object this[string name] => Current![GetOrdinal( name )];

		public object this[int i] => Current![i];

		public string Path { get; private set; } = string.Empty;

		public string TableName { get; private set; } = string.Empty;
	}
}
