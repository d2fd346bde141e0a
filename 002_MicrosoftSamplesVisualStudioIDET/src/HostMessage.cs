/*
 * Integer codes for the host protocol, in separate groups: request messages 1 to 22, events from
 * 101, pointer actions, shortcuts and property panel actions. The groups reuse numbers, for
 * example Hello, PointerDown and PanelActionSetEnabled are all 1, and ShortcutCopy equals
 * AttachWindow at 4. A value therefore has meaning only within its own group.
 */
namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
	internal static class HostMessage
	{
		/// <summary>
		/// A version number kept apart from the message codes, even though it equals Hello.
		/// </summary>
		public const int ProtocolVersion = 1;

		public const int Hello = 1;

		public const int GetCatalog = 2;

		public const int CreateWindow = 3;

		public const int AttachWindow = 4;

		public const int SetProperty = 5;

		public const int ResizeWindow = 6;

		public const int DestroyWindow = 7;

		public const int InvokePropertyPanel = 8;

		public const int RenameWindow = 9;

		public const int ForceActivate = 10;

		public const int Shutdown = 11;

		public const int CreateControl = 12;

		public const int SetControlProperty = 13;

		public const int SetDesignCursor = 14;

		public const int DestroyControl = 15;

		public const int SetDesignBackground = 16;

		public const int ReorderControl = 17;

		public const int RestoreControlZOrder = 18;

		public const int SetFontProperty = 19;

		public const int InvokeCustomPropertyEditor = 20;

		public const int GetComponentEvents = 21;

		public const int RenameControl = 22;

		/// <summary>
		/// Event codes start at 101, above every request code in this class.
		/// </summary>
		public const int EventResizeCompleted = 101;

		public const int EventCommitPendingEdits = 103;

		public const int EventDesignerPointer = 104;

		public const int EventMultiTabChanged = 105;

		public const int EventRootSelected = 106;

		/// <summary>
		/// Pointer action kinds, numbered independently of the message codes.
		/// </summary>
		public const int PointerDown = 1;

		public const int PointerMove = 2;

		public const int PointerUp = 3;

		public const int PointerRightDown = 4;

		public const int PointerCancel = 5;

		public const int PointerWheel = 6;

		public const int PointerHWheel = 7;

		public const int PointerDoubleClick = 8;

		/// <summary>
		/// Shortcut codes start at 4 in this class.
		/// </summary>
		public const int ShortcutCopy = 4;

		public const int ShortcutCut = 5;

		public const int ShortcutPaste = 6;

		public const int PanelActionSetEnabled = 1;

		public const int PanelActionSetValue = 2;

		/// <summary>
		/// Equals Shutdown numerically but belongs to the panel group.
		/// </summary>
		public const int PropertyPanelResponseEvent = 11;
	}
}
