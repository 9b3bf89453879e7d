namespace FendaRex;

/// <summary>How an edit reached another app's field: written through UI Automation, pasted, or not at all.</summary>
internal enum EditOutcome { Written, Pasted, Failed }
