using System.Collections.Generic;
using System.Text;

/// <summary>List of text fragments making up a parsed address part.</summary>
internal struct AddressSegment
{
	private List<TextFragment> fragments;

	public int Length
	{
		get
		{
			return GetLength(0xFFFFFFFFu);
		}
	}

	public void Append(TextFragment fragment)
	{
		(fragments ??= new List<TextFragment>()).Add(fragment);
	}

	public void MoveFrom(ref AddressSegment other)
	{
		fragments = other.fragments;
		other.fragments = null;
	}

	public void AppendFrom(ref AddressSegment other)
	{
		if (fragments == null)
		{
			fragments = other.fragments;
		}
		else if (other.fragments != null)
		{
			fragments.AddRange(other.fragments);
		}
		other.fragments = null;
	}

	public void Clear()
	{
		fragments = null;
	}

	public int GetLength(uint mask)
	{
		return ToString(mask).Length;
	}

	public string ToString(uint mask)
	{
		StringBuilder text = new StringBuilder();
		foreach (TextFragment fragment in fragments ?? new List<TextFragment>())
		{
			if ((fragment.Mask & mask) != 0)
			{
				text.Append(fragment.Text);
			}
		}
		return text.ToString();
	}

	public override string ToString()
	{
		return ToString(0xFFFFFFFFu);
	}
}
