/// <summary>A piece of address text with mask flags; quotes carry QuoteMask.</summary>
internal struct TextFragment
{
	public const uint DefaultMask = 0xF0000000u;

	public const uint QuoteMask = 0x10000000u;

	public readonly string Text;

	public readonly uint Mask;

	public TextFragment(string text)
		: this(text, DefaultMask)
	{
	}

	public TextFragment(string text, uint mask)
	{
		Text = text;
		Mask = mask;
	}
}
