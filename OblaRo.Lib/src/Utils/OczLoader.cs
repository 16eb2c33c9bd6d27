using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Services;
using OblaRo.Spatial;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;

namespace OblaRo.Utils
{
	/// <summary>
	/// Loads the whole file in the constructor, so any I/O or parse exception comes out of the
	/// constructor and leaves no loader.
	/// </summary>
	public class OczLoader : ICanCopyTo<MediaDrawing>
	{
		//-------------------------------------------------------------------------------------
		// Properties
		//
		protected CanvasDrawing Drawing { get; } = new CanvasDrawing(new FilledStyle());
		protected List<Annotation> Annotations { get; } = new List<Annotation>();
		protected List<Annotation> CalloutSources { get; } = new List<Annotation>();

		protected OczHeader Header { get; set; }
		protected OczPane Pane { get; set; }
		protected OczFooter Footer { get; set; }

		//-------------------------------------------------------------------------------------
		// Construction
		//
		public OczLoader(string path)
		{
			LoadOcz(path);
		}

		//-------------------------------------------------------------------------------------
		// Methods
		//
		public void CopyTo(MediaDrawing destination, bool deepCopy = false)
		{
			CopyTo(destination, false, deepCopy);
		}

		public void CopyTo(MediaDrawing destination, bool doNotIncludeAnnotations, bool deepCopy)
		{
			Drawing.CopyTo(destination, true);

			if (!doNotIncludeAnnotations)
			{
				// Without deepCopy the destination gets the same annotation objects held here, so
				// later edits show in both drawings.
				var items = !deepCopy ? Annotations.ToReadOnly() : Annotations.SelectClonesToReadOnly(true);
				destination.Children.SetItems(items);
			}

			// Replaces whatever layout the drawing copy set.
			var layout = new FitLayout();
			destination.Layout = layout;
		}

		/// <summary>
		/// Reads strictly in order: header, pane, pane annotation XML, callouts, footer. A block
		/// that is skipped or misread shifts every later read.
		/// </summary>
		private void LoadOcz(string path)
		{
			using var stream = new FileStream(path, FileMode.Open, FileAccess.Read);
			using var reader = new BinaryReader(stream);

			Header = ReadObject<OczHeader>(reader);
			// E.g. fDstLeft -100, fDstWidth 1000 and iViewWidth 800 give a shape starting at x 0.1
			// and 0.8 wide, in image widths.
			Pane = ReadObject<OczPane>(reader);

			//for normalized coords: get drawing x,y relative to ocz image shape
			Drawing.Shape = new Rectangle(
				-Pane.fDstLeft / Pane.fDstWidth,
				-Pane.fDstTop / Pane.fDstHeight,
				Pane.iViewWidth / Pane.fDstWidth,
				Pane.iViewHeight / Pane.fDstHeight);

			// Container size for every callout's FitLayout; callout rubber bands are measured in
			// these pixels.
			var oczMediaBounds = new Extent(0, 0, Pane.fDstWidth, Pane.fDstHeight);

			// No XML block is present when lAnnBytes is 0; reading one would consume callout
			// records.
			if (Pane.lAnnBytes > 0)
			{
				// OCZ files can contain serialized annotation drawings just like us, and it all gets lumped together here in
				// LoadAnnotaionsXml.  However our app interprets the rectangular bounds of each of these lumped together as
				// each element's transform, so here we separate OCZ annotation objects from OCZ callout sources, and create
				// a combined callout annotation on our side that is smaller and better represents the actual area of interest.
				// Callout sources are OCZ annotation objects tagged with the OC_ANNINFO_IS_CALLOUT_SRC flag.

				var anns = LoadAnnotationsXml(reader, Pane.lAnnBytes, CalloutSources);
				// Callout sources went into CalloutSources through the parameter, not into this
				// list.
				Annotations.AddRange(anns);
			}

			for (int i = 0; i < Pane.sCallouts; i++)
			{
				var callout = ReadObject<OczCallout>(reader);

				//adjust callout position rect to window/pane view coordinates (might not have been adjusted in OCZ_Cam2?)
				callout.rcPosition.left -= (Header.rcWindow.left + Pane.wPaneLeft + (int)Pane.fDstLeft);
				callout.rcPosition.top -= (Header.rcWindow.top + Pane.wPaneTop + (int)Pane.fDstTop);
				callout.rcPosition.right -= (Header.rcWindow.left + Pane.wPaneLeft + (int)Pane.fDstLeft);
				callout.rcPosition.bottom -= (Header.rcWindow.top + Pane.wPaneTop + (int)Pane.fDstTop);

				// Callout Id is wAnnId, matched against source Ids taken from the lower word of
				// each Tag.
				var calloutAnno = CreateCalloutAnnotation(callout, oczMediaBounds);

				//fit to source element transform (if we have one)
				var src = CalloutSources.SingleOrDefault(a => a.Id == calloutAnno.Id) as RectangleAnnotation;

				// SingleOrDefault above throws if two sources share an Id; a non-rectangle source
				// gives null.
				if (src != null)
				{
					if (src.Shape.Points.Any())
					{
						var fitsBounds = src.Shape.Bounds;
						Guard.IsNotNull(fitsBounds);
						calloutAnno.Shape = new Rectangle(fitsBounds);
					}

					// Reading this block moves the stream to the next callout record.
					if (callout.lAnnBytes > 0)
					{
						var calloutAnnChildren = new List<Annotation>();
						LoadAnnotationsXml(reader, callout.lAnnBytes, calloutAnnChildren);
					}

					// Callouts with no matching rectangle source are left out.
					Annotations.Add(calloutAnno);
				}
				else if (callout.lAnnBytes > 0)
					_ = reader.ReadBytes(callout.lAnnBytes);
			}

			Footer = ReadObject<OczFooter>(reader);
		}

		/// <summary>
		/// Maps exactly Marshal.SizeOf(T) bytes onto T's field layout.
		/// </summary>
		private static T ReadObject<T>(BinaryReader reader) where T : struct
		{
			var buffer = reader.ReadBytes(Marshal.SizeOf(typeof(T)));
			// Pinned so the buffer cannot move while its address is in use.
			var pBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);

			try
			{
				var item = (T)Marshal.PtrToStructure(pBuffer.AddrOfPinnedObject(), typeof(T));
				return item;
			}
			finally
			{
				// Released in finally so a marshalling failure does not leak the handle.
				pBuffer.Free();
			}
		}

		private static List<Annotation> LoadAnnotationsXml(BinaryReader reader, int lengthBytes, IList<Annotation> calloutSources)
		{
			var result = new List<Annotation>();

			_ = reader.ReadBytes(3); //start bytes are not part of xml
			// lengthBytes counts the three lead bytes; e.g. 103 leaves 100 characters of XML.
			var xmlString = Encoding.UTF8.GetString(reader.ReadBytes(lengthBytes - 3));

			var xml = new XmlDocument();
			xml.LoadXml(xmlString);
			var containerXmlRec = xml.GetElementsByTagName("Object").OfType<XmlNode>().FirstOrDefault(x => x.FirstChild.InnerText.Trim() == "AnnObjectContainer");

			if (containerXmlRec == null)
				return result;

			// Container points give the size all other points are divided by; without them nothing
			// is loaded.
			var mediaBounds = CreateRectFromOcz(containerXmlRec["PointsInternal"]);

			if (mediaBounds == null)
				return result;

			foreach (XmlNode oczXmlFlattenedAnnObjecRec in xml.GetElementsByTagName("Object").OfType<XmlNode>())
			{
				// Reference check keeps the container itself out of the results.
				if (oczXmlFlattenedAnnObjecRec == containerXmlRec)
					continue;

				var annOblaRo = CreateAnnotation(oczXmlFlattenedAnnObjecRec, mediaBounds.Value);

				if (annOblaRo == null)
					continue;

				// A missing Tag means no flags; a non-numeric Tag throws.
				uint ocz_flags = oczXmlFlattenedAnnObjecRec["Tag"] != null ? uint.Parse(oczXmlFlattenedAnnObjecRec["Tag"].InnerText) : 0;

				//tag is used for callout source flag in Cam 2 and for OblaRo object id in oc client.
				//objects flagged as having a callout are not included, callout sources are recorded separately

				if ((ocz_flags & 0x2_0000) != 0) //hasCallout flag
					continue;

				// hasCallout is tested first, so an object with both flags is dropped, not kept as
				// a source.
				if ((ocz_flags & 0x1_0000) != 0) //isCalloutSource flag
				{
					calloutSources.Add(annOblaRo);
					continue;
				}

				result.Add(annOblaRo);
			}

			return result;
		}

		/// <summary>
		/// Needs exactly three points and takes the first and third as corners:
		/// (10,20),(110,20),(110,70) gives x 10, y 20, width 100, height 50.
		/// </summary>
		private static Extent? CreateRectFromOcz(XmlNode oczXml)
		{
			var points = CreateShapeFromOcz<Polyline>(oczXml, null);

			if (points.Count != 3)
				return null;

			return new Extent(points[0].X, points[0].Y, points[2].X - points[0].X, points[2].Y - points[0].Y);
		}

		private static TShape CreateShapeFromOcz<TShape>(XmlNode oczXml, Extent? scaleToMediaBounds = null)
			where TShape : Shape, new()
		{
			var pts = CreatePointsFromOcz(oczXml, scaleToMediaBounds);
			return Shape.Create<TShape>(pts);
		}

		/// <summary>
		/// First child holds the point count and children 1..count hold points; a count of 5 with
		/// three point children reads three.
		/// </summary>
		private static IReadOnlyArray<Point> CreatePointsFromOcz(XmlNode oczXml, Extent? scaleToMediaBounds = null)
		{
			if (oczXml == null)
				return ReadOnlyArray<Point>.Empty;

			if (oczXml.ChildNodes.Count == 0)
				return ReadOnlyArray<Point>.Empty;

			var pointsCount = Math.Min(int.Parse(oczXml.FirstChild.InnerText), oczXml.ChildNodes.Count - 1);
			var pointsList = new List<Point>();

			// Children without attributes are skipped but still count toward pointsCount.
			for (int i = 1; i <= pointsCount; i++)
			{
				//skip invalid points
				if (oczXml.ChildNodes[i].Attributes == null)
					continue;

				var xml_X = float.Parse(oczXml.ChildNodes[i].Attributes["X"].Value, CultureInfo.InvariantCulture);
				var xml_Y = float.Parse(oczXml.ChildNodes[i].Attributes["Y"].Value, CultureInfo.InvariantCulture);

				//ocz x,y values seem to be already scaled to media size, normalize to unit coords
				if (scaleToMediaBounds != null)
				{
					// X 400 with width 800 becomes 0.5; zero width gives infinity or NaN.
					xml_X /= scaleToMediaBounds.Value.Width;
					xml_Y /= scaleToMediaBounds.Value.Height;
				}

				pointsList.Add(new Point(xml_X, xml_Y));
			}

			return pointsList.ToReadOnly();
		}

		/// <summary>
		/// Shape is the rubber band until a matching source's bounds replace it.
		/// </summary>
		private static CalloutAnnotation CreateCalloutAnnotation(OczCallout ocz, Extent xmlMediaBounds)
		{
			var unfitBounds = xmlMediaBounds.Size;
			var fitBounds = ocz.rcRubberBand.ToExtent();

			var layout = new FitLayout();
			layout.FitRange.FullSize = unfitBounds;
			layout.FitRange.Bounds = fitBounds;

			var shape = new Rectangle(fitBounds);
			var annotation = new CalloutAnnotation(shape) { Layout = layout, Id = ocz.wAnnId };
			return annotation;
		}

		/// <summary>
		/// Unsupported types give null, which callers skip.
		/// </summary>
		private static Annotation CreateInstance(AnnotationNames annotationType)
		{
			switch (annotationType)
			{
				case AnnotationNames.AnnObjectEllipse:
					return new EllipseAnnotation();
				case AnnotationNames.AnnObjectFreehand:
					return new FreehandAnnotation();
				case AnnotationNames.AnnObjectLine:
					return new LineAnnotation();
				case AnnotationNames.AnnObjectPolygon:
					return new PolygonAnnotation();
				case AnnotationNames.AnnObjectPolyline:
					return new PolylineAnnotation();
				case AnnotationNames.AnnObjectHilite:
					return new HighlightAnnotation();
				case AnnotationNames.AnnObjectPointer:
					return new ArrowAnnotation();
				case AnnotationNames.AnnObjectRect:
					return new RectangleAnnotation();
			}

			Log.Warning($"Unsupported annotation type: {annotationType}", LogAspect.IO_Serializer);
			return null;
		}

		private static Annotation CreateAnnotation(XmlNode oczXml, Extent xmlMediaBounds)
		{
			var typeName = oczXml.FirstChild.InnerText.Trim();

			if (!Enum.TryParse(typeName, out AnnotationNames annotationType))
			{
				Log.Warning($"Invalid annotation type: {typeName}", LogAspect.IO_Serializer);
				return null;
			}

			var annotation = CreateInstance(annotationType);

			if (annotation == null)
				return null;

			// Points come out in unit coordinates, divided by the container size.
			var points = CreatePointsFromOcz(oczXml["PointsInternal"], xmlMediaBounds);

			if (annotation.Shape.IsRectangular)
			{
				var bounds = points.Count == 3 ? new Extent(points[0].X, points[0].Y, points[2].X - points[0].X, points[2].Y - points[0].Y) : (Extent?)null;
				if (bounds != null)
					annotation.Shape.FitWithinBounds(bounds.Value, false);
			}
			else
				annotation.Shape.SetPoints(points);

			//fill mode is more complex than OcDraw, and we cannot combine like OcDraw AlphaBlending and Normal,
			//but we'll use the same mappings since most OCZ annotations do not appear to use the ROP2 fill mode
			var fillMode = OczFillModes.Normal;
			// Missing or non-numeric FillMode means Normal; any integer is cast, defined or not.
			if (oczXml["FillMode"] != null && int.TryParse(oczXml["FillMode"].InnerText, out int iMode))
				fillMode = (OczFillModes) iMode;

			// None leaves the style's default fill untouched.
			if (fillMode != OczFillModes.None)
			{
				if (annotation.Style is FilledStyle filledStyle)
				{
					if (oczXml["BackColor"] != null)
						filledStyle.Fill = new SolidColorBrush { BlendColor = CreateColor(oczXml["BackColor"]) };

					if (fillMode == OczFillModes.Rop2)
						filledStyle.BlendMode = BlendMode.Multiply;
				}
			}

			if (annotation.Style is StrokedStyle borderedStyle)
			{
				//border color
				if (oczXml["ForeColor"] != null)
				{
					// Keeps an existing stroke, replacing only its brush.
					borderedStyle.Stroke ??= new Stroke();
					borderedStyle.Stroke.Brush = new SolidColorBrush { BlendColor = CreateColor(oczXml["ForeColor"]) };
				}

				//line width
				if (oczXml["LineWidth"] != null)
				{
					borderedStyle.Stroke ??= new Stroke();
					borderedStyle.Stroke.Thickness = float.Parse(oczXml["LineWidth"].InnerText, CultureInfo.InvariantCulture);
				}
			}

			if (oczXml["Tag"] != null)
			{
				var ocz_tagValue = uint.Parse(oczXml["Tag"].InnerText);
				// E.g. Tag 0x10005 gives Id 5; the upper bits hold the callout flags.
				annotation.Id = (int) ocz_tagValue & 0xFFFF; //lower word of tag is user defined
			}

			return annotation;
		}

		private static Color CreateColor(XmlNode xml)
		{
			//e.g. .ForeColor: "       " or ".BackColor: 0x88FFFFFF" two chars or eight

			var inner_xmlFirstChars = xml.InnerText.Replace("x", "");
			// Removing "x" turns "0x88FFFFFF" into "88FFFFFF"; an empty value throws.
			var oczColorParsed = uint.Parse(inner_xmlFirstChars, NumberStyles.HexNumber);
			// Eight or more digits carry alpha in the top byte; shorter values are opaque.
			var skipAlpha = (byte) (inner_xmlFirstChars.Length >= 8 ? (oczColorParsed >> 24) & 0xFF : 0xFF);
			var oczRed = (byte) ((oczColorParsed >> 16) & 0xFF);
			var oczGreen = (byte) ((oczColorParsed >> 8) & 0xFF);
			var oczBlue = (byte) ((oczColorParsed >> 0) & 0xFF);

			// Bytes are passed from lowest to highest: 0x88123456 gives Color(0x88, 0x56, 0x34,
			// 0x12).
			var color = new Color(skipAlpha, oczBlue, oczGreen, oczRed);
			return color;
		}
	}
}
