using System.Diagnostics.CodeAnalysis;
using OblaRo.Collections;
using OblaRo.Extensions;
using static OblaRo.Extensions.ObjectValidationExtensions;
using static OblaRo.Extensions.EquivalenceExtensions;
using static OblaRo.Extensions.FileExtensions;
using static OblaRo.Services.Logger;
using static OblaRo.Extensions.ComparableExtensions;
using static OblaRo.Extensions.LogicExtensions;
using System.ComponentModel.DataAnnotations;
using OblaRo.Data;
using OblaRo.Data.Sync;
using OblaRo.Storage;
using OblaRo.Web.Contracts;
using Humanizer;
using System.Dynamic;
using OblaRo.Services;
using System.Runtime.CompilerServices;
using OblaRo.ViewModels;
using static OblaRo.Extensions.StreamExtensions;
using static OblaRo.Extensions.ObjectExtensions;
using static OblaRo.Extensions.PresentationExtensions;
using OblaRo.Models;

namespace OblaRo.Drawing
{
	/// <summary>
	/// Scrolling text tied to a media record set.
	/// </summary>
	public class DesignationTextDrawing(MediaRecordSet recordSet, ICanvasContext canvasContext) : ScrollingTextDrawing(canvasContext), IMediaRecordDrawing
	{
		public MediaRecordSet RecordSet { get; } = recordSet;

		/// <summary>
		/// Explicit implementation that exposes the base class's context through ICanvasDrawing.
		/// </summary>
		ICanvasContext ICanvasDrawing.CanvasContext => CanvasContext;
	}
}
