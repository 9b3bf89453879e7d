namespace AlviDex;


/// The SOLRODOR Platform data model. Every type mirrors the serializer, camelCase. Provider-owned fields
/// pass through as-is and must not be rewritten.
///
/// `null` and "not set" are the same thing on the wire until it says otherwise.
public sealed record ConversationRef(string Id);
