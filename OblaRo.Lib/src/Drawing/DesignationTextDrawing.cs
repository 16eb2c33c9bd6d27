/*
 * A scrolling text drawing tied to one MediaRecordSet. It exposes that set read-only, together
 * with its canvas context, to satisfy IMediaRecordDrawing.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Collections;
using OblaRo.Extensions;
using static OblaRo.Extensions.EquivalenceExtensions;
using System.ComponentModel.DataAnnotations;
using OblaRo.Data;
using Humanizer;
using System.Dynamic;
using OblaRo.Services;
using System.Runtime.CompilerServices;
using OblaRo.ViewModels;
using static OblaRo.Extensions.StreamExtensions;
using static OblaRo.Extensions.ObjectExtensions;
using OblaRo.Models;

namespace OblaRo.Drawing
{
	public class DesignationTextDrawing(MediaRecordSet recordSet, ICanvasContext canvasContext) : ScrollingTextDrawing(canvasContext), IMediaRecordDrawing
	{
		public MediaRecordSet RecordSet { get; } = recordSet;

		/// <summary>
		/// This explicit interface member forwards to the inherited CanvasContext, so the canvas
		/// context can be reached through ICanvasDrawing.
		/// </summary>
		ICanvasContext ICanvasDrawing.CanvasContext => CanvasContext;
	}
}
