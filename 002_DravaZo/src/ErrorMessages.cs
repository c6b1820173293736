internal static class ErrorMessages
{
	public const string ParserNotLoadedMessage = "The address parser has not been loaded with a source.";
}
