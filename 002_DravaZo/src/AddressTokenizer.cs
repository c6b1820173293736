using System;

/// <summary>Character reader over an address list used by AddressListParser.</summary>
internal class AddressTokenizer
{
	private readonly string text;

	private int position;

	public AddressTokenizer(AddressSegment source)
	{
		text = source.ToString();
	}

	public AddressTokenizer(AddressSegment source, AddressTokenizer other)
		: this(source)
	{
	}

	public static bool IsAtomChar(byte b)
	{
		return IsLetterOrDigit(b) || (b > 32 && b < 127 && "!#$%&'*+-/=?^_`{|}~".IndexOf((char)b) >= 0);
	}

	public static bool IsLetterOrDigit(byte b)
	{
		return IsDigit(b) || ((b | 0x20) >= 'a' && (b | 0x20) <= 'z');
	}

	public static bool IsDigit(byte b)
	{
		return b >= '0' && b <= '9';
	}

	public static bool IsHexDigit(byte b)
	{
		return IsDigit(b) || ((b | 0x20) >= 'a' && (b | 0x20) <= 'f');
	}

	public bool ReadAtom(bool ignoreNextByte, bool separateWithWhitespace, ref AddressSegment phrase)
	{
		int end = Math.Min(position + (ignoreNextByte ? 1 : 0), text.Length);
		while (end < text.Length && (text[end] >= '\u0080' || IsAtomChar((byte)text[end])))
		{
			end++;
		}
		if (end == position)
		{
			return false;
		}
		if (separateWithWhitespace)
		{
			AppendSpace(ref phrase);
		}
		phrase.Append(new TextFragment(text.Substring(position, end - position)));
		position = end;
		return true;
	}

	public byte ReadByte()
	{
		if (position == text.Length)
		{
			return 0;
		}
		char c = text[position++];
		return (c < '\u0080') ? ((byte)c) : ((byte)0x80);
	}

	public void UnreadByte()
	{
		position--;
	}

	public void AppendSpace(ref AddressSegment phrase)
	{
		phrase.Append(new TextFragment(" "));
	}

	public void AppendLastChar(ref AddressSegment phrase)
	{
		phrase.Append(new TextFragment(text.Substring(position - 1, 1)));
	}

	public void ReadWhiteSpace(bool save, ref AddressSegment phrase)
	{
		int start = position;
		while (position < text.Length && (text[position] == ' ' || text[position] == '\t' || text[position] == '\r' || text[position] == '\n'))
		{
			position++;
		}
		if (save && position != start)
		{
			phrase.Append(new TextFragment(text.Substring(start, position - start)));
		}
	}

	public void ReadQuotedString(bool save, ref AddressSegment phrase, bool handleIso2022)
	{
		int start = ++position;
		while (position < text.Length && text[position] != '"')
		{
			position += (text[position] == '\\') ? 2 : 1;
		}
		position = Math.Min(position, text.Length);
		if (save)
		{
			phrase.Append(new TextFragment("\"", TextFragment.QuoteMask));
			phrase.Append(new TextFragment(text.Substring(start, position - start)));
			phrase.Append(new TextFragment("\"", TextFragment.QuoteMask));
		}
		position = Math.Min(position + 1, text.Length);
	}

	public void ReadComment(bool save, ref AddressSegment comment, bool saveInnerOnly, bool handleIso2022)
	{
		int start = position;
		int level = 0;
		do
		{
			char c = text[position++];
			if (c == '\\')
			{
				position++;
			}
			else if (c == '(' || c == ')')
			{
				level += (c == '(') ? 1 : -1;
			}
		}
		while (level > 0 && position < text.Length);
		position = Math.Min(position, text.Length);
		if (save)
		{
			int innerEnd = (level == 0) ? (position - 1) : position;
			comment.Append(new TextFragment(saveInnerOnly ? text.Substring(start + 1, innerEnd - start - 1) : text.Substring(start, position - start)));
		}
	}

	public void ReadDomainLiteral(bool save, ref AddressSegment domain)
	{
		int start = position;
		while (position < text.Length && text[position++] != ']')
		{
			if (text[position - 1] == '\\')
			{
				position++;
			}
		}
		position = Math.Min(position, text.Length);
		if (save)
		{
			domain.Append(new TextFragment(text.Substring(start, position - start)));
		}
	}
}
