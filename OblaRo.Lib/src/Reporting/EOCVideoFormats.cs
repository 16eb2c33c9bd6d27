/*
 * Video format codes whose numbers differ from AudioVisualFileFormat's values.
 */
namespace OblaRo.Reporting {
	public enum EOCVideoFormats {
		MPEG1 = 0,
		WMV = 1,
		AVI = 2,
		MP4 = 3,
	}
}
