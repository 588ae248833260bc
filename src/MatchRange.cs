/*
 * Holds a match's document offset and length as an immutable value pair.
 */
namespace IxviNor;

internal readonly record struct MatchRange( int Offset, int Length );
