	/*
	 * Gives one object through which every annotation command can be reached, such as the arrange,
	 * drawing-tool, erase and colour-preset commands. Each property reads
	 * CommandManager.Commands.Get<T>() with its own interface type every time it is read. Nothing
	 * is cached here, so whatever the manager's collection holds at the moment of access is what
	 * callers receive. A new command is exposed by adding a property of the same shape with its
	 * interface type.
	 */
	using OblaRo.Commands.Annotations;
	using OblaRo.Services;

namespace OblaRo.Commands;

	/// <summary>
	/// Registered as a single instance under IAnnotationCommands, so all consumers share this
	/// object and the manager it was built with.
	/// </summary>
	[ServiceRegistration(ServiceInstanceScope.SingleInstance, new[] { typeof(IAnnotationCommands) })]
	public class AnnotationCommands(ICommandManager commandManager) : IAnnotationCommands {
		// The one piece of state: the manager injected through the primary constructor and used by
		// every property below.
		protected ICommandManager CommandManager { get; } = commandManager;

		// The four arrange commands come first, then the tools. Each property's type is also the
		// type argument of its lookup, so the two must be changed together.
		public IArrangeToBackCommand ArrangeToBack
			=> CommandManager.Commands.Get<IArrangeToBackCommand>();
		public IArrangeBackwardCommand ArrangeBackward
			=> CommandManager.Commands.Get<IArrangeBackwardCommand>();
		public IArrangeForwardCommand ArrangeForward
			=> CommandManager.Commands.Get<IArrangeForwardCommand>();
		public IArrangeToFrontCommand ArrangeToFront
			=> CommandManager.Commands.Get<IArrangeToFrontCommand>();
		public IArrowToolCommand ArrowTool
			=> CommandManager.Commands.Get<IArrowToolCommand>();
		public ICalloutToolCommand CalloutTool
			=> CommandManager.Commands.Get<ICalloutToolCommand>();
		public IDrawingToolCommand DrawingTool
			=> CommandManager.Commands.Get<IDrawingToolCommand>();
		public IDuplicateContextualCommand DuplicateContextual
			=> CommandManager.Commands.Get<IDuplicateContextualCommand>();
		public IEllipseToolCommand EllipseTool
			=> CommandManager.Commands.Get<IEllipseToolCommand>();
		public IEraseAllCommand EraseAll
			=> CommandManager.Commands.Get<IEraseAllCommand>();
		public IEraseBackCommand EraseBack
			=> CommandManager.Commands.Get<IEraseBackCommand>();
		// EraseBack and EraseBack2 are separate interfaces, and each is looked up under its own
		// type.
		public IEraseBack2Command EraseBack2
			=> CommandManager.Commands.Get<IEraseBack2Command>();
		public IEraseSelectedCommand EraseSelected
			=> CommandManager.Commands.Get<IEraseSelectedCommand>();
		public IEraseContextualCommand EraseContextual
			=> CommandManager.Commands.Get<IEraseContextualCommand>();
		public IFilledEllipseToolCommand FilledEllipseTool
			=> CommandManager.Commands.Get<IFilledEllipseToolCommand>();
		public IFilledPolygonToolCommand FilledPolygonTool
			=> CommandManager.Commands.Get<IFilledPolygonToolCommand>();
		public IFilledRectangleToolCommand FilledRectangleTool
			=> CommandManager.Commands.Get<IFilledRectangleToolCommand>();
		public IFreehandToolCommand FreehandTool
			=> CommandManager.Commands.Get<IFreehandToolCommand>();
		public IHighlightToolCommand HighlightTool
			=> CommandManager.Commands.Get<IHighlightToolCommand>();
		public IInvertToolCommand InvertTool
			=> CommandManager.Commands.Get<IInvertToolCommand>();
		public ILineToolCommand LineTool
			=> CommandManager.Commands.Get<ILineToolCommand>();
		public IPolygonToolCommand PolygonTool
			=> CommandManager.Commands.Get<IPolygonToolCommand>();
		public IRectangleToolCommand RectangleTool
			=> CommandManager.Commands.Get<IRectangleToolCommand>();
		public IRedactToolCommand RedactTool
			=> CommandManager.Commands.Get<IRedactToolCommand>();
		public ISelectToolCommand SelectTool
			=> CommandManager.Commands.Get<ISelectToolCommand>();
		public ITextToolCommand TextTool
			=> CommandManager.Commands.Get<ITextToolCommand>();
		public IExhibitStickerToolCommand ExhibitStickerTool
			=> CommandManager.Commands.Get<IExhibitStickerToolCommand>();
		// Ten preset commands, 0 through 9. Each has its own interface type, so each has its own
		// lookup and none is indexed by number.
		public IColorPreset0Command ColorPreset0
			=> CommandManager.Commands.Get<IColorPreset0Command>();
		public IColorPreset1Command ColorPreset1
			=> CommandManager.Commands.Get<IColorPreset1Command>();
		public IColorPreset2Command ColorPreset2
			=> CommandManager.Commands.Get<IColorPreset2Command>();
		public IColorPreset3Command ColorPreset3
			=> CommandManager.Commands.Get<IColorPreset3Command>();
		public IColorPreset4Command ColorPreset4
			=> CommandManager.Commands.Get<IColorPreset4Command>();
		public IColorPreset5Command ColorPreset5
			=> CommandManager.Commands.Get<IColorPreset5Command>();
		public IColorPreset6Command ColorPreset6
			=> CommandManager.Commands.Get<IColorPreset6Command>();
		public IColorPreset7Command ColorPreset7
			=> CommandManager.Commands.Get<IColorPreset7Command>();
		public IColorPreset8Command ColorPreset8
			=> CommandManager.Commands.Get<IColorPreset8Command>();
		public IColorPreset9Command ColorPreset9
			=> CommandManager.Commands.Get<IColorPreset9Command>();
		// CropZoomTool comes after the presets but is resolved in the same way.
		public ICropZoomToolCommand CropZoomTool
			=> CommandManager.Commands.Get<ICropZoomToolCommand>();
	}
