namespace FendaRex;

/// <summary>What kind of app is in front; <see cref="AppKinds.Key"/> turns it into the writing
/// settings' app key. None is a front app that nothing can be pasted into.</summary>
internal enum AppKind { Terminal, Browser, Editor, Mail, Chat, Office, Notes, Ai, Other, None }
