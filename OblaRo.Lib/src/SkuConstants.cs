/*
 * Maps a Sku, by its numeric Code, to a display name and to a fixed list of SkuFeature values.
 * Code 2 adds a suffix to the name and selects the TaldeRa list, and code 1 selects Retail. Any
 * other code still gets the plain name but throws NotImplementedException when features are
 * requested.
 */
using OblaRo.Collections;
using System;

namespace OblaRo
{
	public static class SkuExtensions
	{
		public static string GetProductName(this Sku sku)
		{
			return GetProductName(sku, out _);
		}

		/// <summary>
		/// The suffix is also returned through the out parameter. For example, code 2 gives the
		/// suffix plus "OblaRo" and that suffix, while code 1 gives an empty suffix and plain
		/// "OblaRo".
		/// </summary>
		public static string GetProductName(this Sku sku, out string suffix)
		{
			suffix = sku.Code == 2
				? " for the Example Agency"
				: string.Empty;
			return $"OblaRo{suffix}";
		}
	}

	public static class SkuFeatures
	{
		public static IReadOnlyArray<SkuFeature> Get(Sku sku) =>
			sku.Code switch
			{
				1 => Retail,
				2 => TaldeRa,
				_ => throw new NotImplementedException(),
			};

		/// <summary>
		/// Every declared SkuFeature value, in the order Enum.GetValues returns them, which is
		/// sorted by underlying value.
		/// </summary>
		public static IReadOnlyArray<SkuFeature> All { get; } = ReadOnlyArray.ToReadOnly<SkuFeature>(Enum.GetValues(typeof(SkuFeature)));

		/// <summary>
		/// Six features for code 1, the only list with online contact, dynamic help links, solo
		/// online licensing and online updates.
		/// </summary>
		public static IReadOnlyArray<SkuFeature> Retail { get; } = ReadOnlyArray.AsReadOnlyArray(new[]
			{
				// Contact us online
				SkuFeature.Contact_Online,

				// Link to Help pages with machine translations.
				SkuFeature.HelpLinks_OnlineDynamic,

				SkuFeature.HelpLinks_OnlineStatic,

				SkuFeature.Licensing_Provider_OfflineEmergency,

				SkuFeature.Licensing_Provider_SoloOnline,

				// Allow updates.
				SkuFeature.Updates_Online,
			});

		/// <summary>
		/// Three features for code 2, the only list with license-file offline activation.
		/// </summary>
		public static IReadOnlyArray<SkuFeature> TaldeRa { get; } = ReadOnlyArray.AsReadOnlyArray(new[]
			{
				// Link to static Help pages.
				SkuFeature.HelpLinks_OnlineStatic,

				// Allow Emergency activations.
				SkuFeature.Licensing_Provider_OfflineEmergency,

				// Allow Offline activations with license files.
				SkuFeature.Licensing_Provider_OcLic
			});
	}
}
