/*
 * Carries diagnostic settings through XML: log levels, log file count, and maximum log file size.
 * The constructor copies the live values into ValueDto wrappers, and CopyTo writes back only the
 * values that are present. The file size is stored as a whole number of bytes.
 */
using System;
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Settings;

using System.Linq;
using Humanizer;

namespace OblaRo.Dto;


[XmlType("DiagnosticSettings")]
public class DiagnosticSettingsDto : DataTransferObject<DiagnosticSettings>
{
	#region Constructors

	public DiagnosticSettingsDto() { }

	/// <summary>
	/// Snapshots s, which must be non-null; every log view level is wrapped in its own ValueDto.
	/// </summary>
	public DiagnosticSettingsDto(DiagnosticSettings s)
	{
		LogViewLevels = s.LogViewLevels.ReadOnly.SelectToArray(Dto.Create<LogLevel>);
		LogLevel = Dto.Create(s.LogLevel);
		LogFileMaxCount = Dto.Create(s.LogFileMaxCount);
		// The Humanizer ByteSize is stored as bytes, and the cast to long drops any fractional
		// part; for example 10.5 MB gives 11010048 bytes.
		LogFileMaxSizeEachInBytes = Dto.Create((long)s.LogFileMaxSizeEach.Bytes);
	}

	#endregion

	#region Overrides

	public override void CopyTo(DiagnosticSettings destination, bool deepCopy = false)
	{
		if (LogLevel.TryGetValue(out var logLevel))
			destination.LogLevel = logLevel;
		// The destination's view levels are replaced as a whole, and only when TryGetValues
		// succeeds.
		if(LogViewLevels.TryGetValues(out var logViewLevels))
			destination.LogViewLevels.SetItems(logViewLevels);
		if (LogFileMaxCount.TryGetValue(out var fileMaxCount))
			destination.LogFileMaxCount = fileMaxCount;
		// The Humanizer Bytes() extension rebuilds a ByteSize from the stored byte count.
		if (LogFileMaxSizeEachInBytes.TryGetValue(out var fileMaxSizeBytes))
			destination.LogFileMaxSizeEach = fileMaxSizeBytes.Bytes();
	}

	#endregion

    #region Properties
    [XmlArrayItem("LogLevel")]
    public ValueDto<LogLevel>[] LogViewLevels { get; set; }
	public ValueDto<int> LogFileMaxCount { get; set; }
	public ValueDto<long> LogFileMaxSizeEachInBytes { get; set; }
	public ValueDto<LogLevel> LogLevel { get; set; }

    /// <summary>
    /// This is kept so old XML still deserializes; neither the constructor nor CopyTo touches it.
    /// </summary>
    [Obsolete("Use LogLevel instead. This exists only for migrating from older versions")]
    public ValueDto<LogLevel> LogFileLevel { get; set; }

    [Obsolete("Moved to presentation settings. This exists only for migrating from older versions")]
    public ValueDto<bool> ShowErrors { get; set; }
    
    #endregion
    
}
