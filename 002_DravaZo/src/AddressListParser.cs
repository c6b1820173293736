/*
 * Splits a byte stream of mail address lists into one display name and address per call, and
 * separately checks whether a plain string is a valid address spec. The static side is two
 * hand-written character state machines over SpecState: TryReadAddressSpec walks the local part,
 * then hands the index just past '@' to IsValidDomain, which accepts dotted labels, dotted-quad
 * literals or "[IPv6:" literals. The instance side must be loaded through Load before
 * ParseAddressList is called. ParseAddressList then pulls bytes from an AddressTokenizer, lets
 * that tokenizer gather atoms, quoted strings and comments into segments, and drives a ListState
 * machine on delimiter bytes. Whether a group is open persists between calls.
 */
using System;

internal class AddressListParser
{
	/// <summary>
	/// States of the per-entry machine in ParseAddressList: before any bracket, inside angle or
	/// square brackets, after an '@', after an '@' met with nothing before it, and after a closing
	/// bracket.
	/// </summary>
	private enum ListState
	{
		Start,
		InAngle,
		InRoute,
		Pending,
		Finish
	}

	/// <summary>
	/// States shared by both static validators; TryReadAddressSpec uses the local-part states and
	/// IsValidDomain starts from AtSign and uses the domain and literal states.
	/// </summary>
	private enum SpecState
	{
		Start,
		Atom,
		AtomStart,
		QuotedText,
		AtomEscape,
		QuotedEscape,
		QuotedEnd,
		AtSign,
		DomainAtom,
		DomainDot,
		LiteralStart,
		LiteralDigits,
		LiteralDot,
		Ipv6Start,
		Ipv6P,
		Ipv6V,
		Ipv6Six,
		Ipv6Colon,
		Ipv6DoubleColon,
		Ipv6Hex,
		Ipv6Mixed,
		Ipv6Group,
		Ipv6Tail,
		Accept,
		Reject
	}

	/// <summary>
	/// Only enforced when strict is true: a local part longer than 315 characters, up to 1604,
	/// passes only if the whole value starts with the prefix IsX400Address checks.
	/// </summary>
	public const int MaxLocalPartLength = 315;

	public const int MaxLocalPartLimit = 1604;

	/// <summary>
	/// Also the cap on each decimal octet value, and on the number of characters after the '@' in
	/// strict mode.
	/// </summary>
	public const int MaxLiteralLength = 255;

	public const int MaxLabelLength = 63;

	/// <summary>
	/// In strict mode a whole address longer than this, up to MaxAddressLength, passes only if
	/// IsX400Address is true.
	/// </summary>
	public const int MaxShortAddressLength = 571;

	public const int MaxAddressLength = 1860;

	/// <summary>
	/// Set by Load and cleared by Reset; ParseAddressList throws while it is false.
	/// </summary>
	private bool loaded = false;

	private bool keepComments = false;

	private bool allowSquareBrackets = false;

	private AddressTokenizer tokenizer = null;

	/// <summary>
	/// Survives between ParseAddressList calls: set when a name ends in ':' and cleared by ';', so
	/// later entries report the in-group result.
	/// </summary>
	private bool groupInProgress = false;

	public bool IsLoaded
	{
		get
		{
			return loaded;
		}
	}

	public AddressListParser()
	{
	}

	/// <summary>
	/// Copies every setting of another parser, but builds a fresh tokenizer over source from the
	/// other parser's tokenizer.
	/// </summary>
	public AddressListParser(AddressSegment source, AddressListParser other)
	{
		loaded = other.loaded;
		keepComments = other.keepComments;
		allowSquareBrackets = other.allowSquareBrackets;
		tokenizer = new AddressTokenizer(source, other.tokenizer);
		groupInProgress = other.groupInProgress;
	}

	public static bool IsAddressSpec(string value)
	{
		int domainStart;
		return TryReadAddressSpec(value, strict: false, out domainStart);
	}

	public static bool TryReadAddressSpec(string value, bool strict, out int domainStart)
	{
		if (value == null)
		{
			domainStart = -1;
			return false;
		}
		// The length limits apply only in strict mode; a value over the short limit survives only
		// if it is within the long limit and carries the prefix.
		if (strict && value.Length > MaxShortAddressLength && (value.Length > MaxAddressLength || !IsX400Address(value)))
		{
			domainStart = -1;
			return false;
		}
		int index = 0;
		SpecState state = SpecState.Start;
		while (index < value.Length && state != SpecState.Reject)
		{
			char c = value[index];
			index++;
			bool atSign = false;
			switch (state)
			{
			case SpecState.Start:
				// The byte cast is only safe for ASCII, so every character test first checks c <
				// 0x80; non-ASCII characters reject in every state.
				if (c < '\u0080' && AddressTokenizer.IsAtomChar((byte)c))
				{
					state = SpecState.Atom;
					continue;
				}
				if (c == '"')
				{
					state = SpecState.QuotedText;
					continue;
				}
				if (c == '\\')
				{
					state = SpecState.AtomEscape;
					continue;
				}
				break;
			case SpecState.Atom:
			case SpecState.AtomStart:
				// A dot is only legal right after an atom character, so AtomStart rejects a second
				// dot or an '@' right after a dot.
				if (state == SpecState.Atom)
				{
					if (c == '@')
					{
						atSign = true;
						break;
					}
					if (c == '.')
					{
						state = SpecState.AtomStart;
						continue;
					}
				}
				if (c < '\u0080' && AddressTokenizer.IsAtomChar((byte)c))
				{
					state = SpecState.Atom;
					continue;
				}
				if (c == '\\')
				{
					state = SpecState.AtomEscape;
					continue;
				}
				break;
			case SpecState.AtomEscape:
				// A backslash escapes any single ASCII character, including '@', '"' or '.', which
				// then count as atom text.
				if (c >= '\u0080')
				{
					break;
				}
				state = SpecState.Atom;
				continue;
			case SpecState.QuotedText:
				if (c == '"')
				{
					state = SpecState.QuotedEnd;
					continue;
				}
				if (c == '\\')
				{
					state = SpecState.QuotedEscape;
					continue;
				}
				// Bare CR or LF inside quotes rejects; any other character, including non-ASCII,
				// is taken as quoted text.
				if (c == '\r' || c == '\n')
				{
					break;
				}
				continue;
			case SpecState.QuotedEscape:
				if (c >= '\u0080')
				{
					break;
				}
				state = SpecState.QuotedText;
				continue;
			case SpecState.QuotedEnd:
				// After a closing quote only '@' may follow; anything else falls through to
				// Reject.
				atSign = c == '@';
				break;
			case SpecState.AtSign:
				atSign = true;
				break;
			}
			if (atSign)
			{
				// index already points past '@', so index - 1 is the local-part length.
				if (strict && index - 1 > MaxLocalPartLength && (index - 1 > MaxLocalPartLimit || !IsX400Address(value)))
				{
					domainStart = -1;
					return false;
				}
				// The domain verdict is final: a failed domain check breaks the loop through
				// Reject, so only one '@' is ever tried.
				if (IsValidDomain(value, index, strict))
				{
					domainStart = index;
					return true;
				}
			}
			state = SpecState.Reject;
		}
		domainStart = -1;
		return false;
	}

	/// <summary>
	/// Validates value from index to its end as a domain or bracketed literal. Letters, digits, '-'
	/// and '_' form labels; a leading '[' selects the literal path, which must end exactly at the
	/// last character.
	/// </summary>
	public static bool IsValidDomain(string value, int index, bool strict)
	{
		if (value == null || (strict && value.Length - index > MaxLiteralLength))
		{
			return false;
		}
		SpecState state = SpecState.AtSign;
		int groups = 0;
		int digits = 0;
		int octet = 0;
		bool doubleColon = false;
		// labelStart holds the index after a label's first character. For "x.com" starting at 4,
		// 'x' sets labelStart to 5 and the '.' makes index 6, so the difference equals the label
		// length, 1.
		int labelStart = 0;
		while (index < value.Length && state != SpecState.Reject)
		{
			char c = value[index];
			index++;
			switch (state)
			{
			case SpecState.AtSign:
				if (c == '[')
				{
					state = SpecState.LiteralStart;
					continue;
				}
				if ((c < '\u0080' && AddressTokenizer.IsLetterOrDigit((byte)c)) || c == '-' || c == '_')
				{
					labelStart = index;
					state = SpecState.DomainAtom;
					continue;
				}
				break;
			case SpecState.DomainAtom:
				if (c == '.')
				{
					if (strict && index - labelStart > MaxLabelLength)
					{
						return false;
					}
					state = SpecState.DomainDot;
					continue;
				}
				if ((c < '\u0080' && AddressTokenizer.IsLetterOrDigit((byte)c)) || c == '-' || c == '_')
				{
					state = SpecState.DomainAtom;
					continue;
				}
				break;
			case SpecState.DomainDot:
				if ((c < '\u0080' && AddressTokenizer.IsLetterOrDigit((byte)c)) || c == '-' || c == '_')
				{
					labelStart = index;
					state = SpecState.DomainAtom;
					continue;
				}
				break;
			case SpecState.LiteralStart:
				if (c < '\u0080' && AddressTokenizer.IsDigit((byte)c))
				{
					state = SpecState.LiteralDigits;
					groups = 1;
					digits = 1;
					octet = c - 48;
					continue;
				}
				if (c == 'I' || c == 'i')
				{
					state = SpecState.Ipv6Start;
					continue;
				}
				break;
			// At most three digits per octet, and the running value must stay at or below 255, so
			// "256" rejects on its last digit.
			case SpecState.LiteralDigits:
				if (c < '\u0080' && AddressTokenizer.IsDigit((byte)c) && digits < 3)
				{
					digits++;
					octet = octet * 10 + (c - 48);
					if (octet <= MaxLiteralLength)
					{
						state = SpecState.LiteralDigits;
						continue;
					}
					break;
				}
				switch (c)
				{
				case '.':
					state = SpecState.LiteralDot;
					continue;
				case ']':
					if (groups == 4)
					{
						state = SpecState.Accept;
						continue;
					}
					break;
				}
				break;
			case SpecState.LiteralDot:
				if (c < '\u0080' && AddressTokenizer.IsDigit((byte)c) && groups < 4)
				{
					groups++;
					digits = 1;
					octet = c - 48;
					state = SpecState.LiteralDigits;
					continue;
				}
				break;
			case SpecState.Ipv6Start:
				// The prefix "IPv6:" is matched one character at a time; letters ignore case, the
				// '6' does not.
				if (c == 'P' || c == 'p')
				{
					state = SpecState.Ipv6P;
					continue;
				}
				break;
			case SpecState.Ipv6P:
				if (c == 'v' || c == 'V')
				{
					state = SpecState.Ipv6V;
					continue;
				}
				break;
			case SpecState.Ipv6V:
				if (c == '6')
				{
					state = SpecState.Ipv6Six;
					continue;
				}
				break;
			case SpecState.Ipv6Six:
				if (c == ':')
				{
					state = SpecState.Ipv6Colon;
					continue;
				}
				break;
			case SpecState.Ipv6Colon:
				if (c < '\u0080' && AddressTokenizer.IsHexDigit((byte)c))
				{
					doubleColon = false;
					groups = 1;
					digits = 1;
					state = SpecState.Ipv6Hex;
					continue;
				}
				if (c == ':')
				{
					// A colon right after the prefix starts the leading-colon path, which needs
					// one more colon before Ipv6Tail.
					groups = 0;
					state = SpecState.Ipv6DoubleColon;
					continue;
				}
				break;
			case SpecState.Ipv6DoubleColon:
				if (c == ':')
				{
					doubleColon = true;
					state = SpecState.Ipv6Tail;
					continue;
				}
				break;
			case SpecState.Ipv6Hex:
				if (c < '\u0080' && AddressTokenizer.IsHexDigit((byte)c) && digits < 4)
				{
					digits++;
					state = SpecState.Ipv6Hex;
					continue;
				}
				switch (c)
				{
				case ':':
					state = SpecState.Ipv6Group;
					continue;
				case ']':
					// Without "::" exactly eight hex groups are required; with "::" at most six
					// explicit groups may appear.
					if ((!doubleColon && groups == 8) || (doubleColon && groups <= 6))
					{
						state = SpecState.Accept;
						continue;
					}
					break;
				}
				break;
			case SpecState.Ipv6Mixed:
				// A group that began with a digit may still be an IPv4 tail. Its value is tracked
				// as decimal, and once it passes 255 it is treated as a plain hex group instead.
				if (c < '\u0080' && AddressTokenizer.IsDigit((byte)c) && digits < 3)
				{
					digits++;
					octet = octet * 10 + (c - 48);
					state = ((octet > MaxLiteralLength) ? SpecState.Ipv6Hex : SpecState.Ipv6Mixed);
					continue;
				}
				if (c < '\u0080' && AddressTokenizer.IsHexDigit((byte)c) && digits < 4)
				{
					digits++;
					state = SpecState.Ipv6Hex;
					continue;
				}
				switch (c)
				{
				case ':':
					state = SpecState.Ipv6Group;
					continue;
				case '.':
					// A dot turns the mixed group into the first IPv4 octet; setting groups to 1
					// makes the dotted path need three more octets and a ']' at a count of four.
					groups = 1;
					state = SpecState.LiteralDot;
					continue;
				case ']':
					if (doubleColon && groups <= 6)
					{
						state = SpecState.Accept;
						continue;
					}
					break;
				}
				break;
			case SpecState.Ipv6Group:
				// A digit-led group enters the mixed state only where an IPv4 tail could fit: as
				// the seventh group without "::", or by the fifth group with it.
				if (c < '\u0080' && AddressTokenizer.IsDigit((byte)c) && ((!doubleColon && groups == 6) || (doubleColon && groups <= 4)))
				{
					groups++;
					digits = 1;
					octet = c - 48;
					state = SpecState.Ipv6Mixed;
					continue;
				}
				if (c < '\u0080' && AddressTokenizer.IsHexDigit((byte)c) && ((!doubleColon && groups < 8) || (doubleColon && groups < 6)))
				{
					groups++;
					digits = 1;
					state = SpecState.Ipv6Hex;
					continue;
				}
				// A second colon here forms "::", allowed once and only while six or fewer groups
				// have been seen.
				if (c == ':' && !doubleColon && groups <= 6)
				{
					doubleColon = true;
					state = SpecState.Ipv6Tail;
					continue;
				}
				break;
			case SpecState.Ipv6Tail:
				if (c < '\u0080' && AddressTokenizer.IsHexDigit((byte)c) && groups < 6)
				{
					groups++;
					digits = 1;
					state = SpecState.Ipv6Hex;
					continue;
				}
				if (c == ']')
				{
					state = SpecState.Accept;
					continue;
				}
				break;
			}
			state = SpecState.Reject;
		}
		// Input ending inside a label is valid, subject to the length check. At the end, index -
		// labelStart is one less than the label length, so "< 63" allows labels of up to 63
		// characters.
		switch (state)
		{
		case SpecState.DomainAtom:
			return !strict || index - labelStart < MaxLabelLength;
		case SpecState.Accept:
			return true;
		default:
			return false;
		}
	}

	/// <summary>
	/// Reset runs first, so an open group from earlier input is dropped before the new tokenizer is
	/// installed.
	/// </summary>
	public void Load(AddressSegment source, bool keepComments, bool allowSquareBrackets)
	{
		Reset();
		tokenizer = new AddressTokenizer(source);
		this.keepComments = keepComments;
		this.allowSquareBrackets = allowSquareBrackets;
		loaded = true;
	}

	public void Reset()
	{
		groupInProgress = false;
		loaded = false;
	}

	/// <summary>
	/// Reads one list entry into displayName and address and returns its kind. Option1 means a
	/// group name ended by ':'. Option2 means an entry inside an open group. Option3 means nothing
	/// was found. Option0 means an ordinary entry. A byte of 0 from the tokenizer ends the input.
	/// </summary>
	public ChoiceKind ParseAddressList(ref AddressSegment displayName, ref AddressSegment address)
	{
		ChoiceKind result = (groupInProgress ? ChoiceKind.Option2 : ChoiceKind.Option0);
		ListState state = ListState.Start;
		AddressSegment text = default(AddressSegment);
		AddressSegment comment = default(AddressSegment);
		AddressSegment whiteSpace = default(AddressSegment);
		bool atStart = true;
		bool pendingSpace = false;
		bool pendingText = false;
		bool finished = false;
		if (!loaded)
		{
			throw new System.InvalidOperationException(ErrorMessages.ParserNotLoadedMessage);
		}
		while (!finished)
		{
			// Each pass first lets the tokenizer append any pending atom text, with a joining
			// space only when whitespace came between words; a true result clears the pending
			// flags.
			if (tokenizer.ReadAtom(pendingText, !atStart && pendingSpace, ref text))
			{
				pendingSpace = false;
				pendingText = false;
				atStart = false;
			}
			byte token = tokenizer.ReadByte();
			switch (token)
			{
			// A double quote is pushed back so ReadQuotedString sees it, and a space separates it
			// from earlier words unless a dot just preceded.
			case 34:
				tokenizer.UnreadByte();
				if (text.Length != 0 && !atStart)
				{
					tokenizer.AppendSpace(ref text);
				}
				else
				{
					atStart = false;
				}
				tokenizer.ReadQuotedString(true, ref text, true);
				pendingSpace = true;
				continue;
			case 46:
				// A dot is glued to the text with no surrounding space, and atStart suppresses the
				// space before a following quoted string.
				tokenizer.AppendLastChar(ref text);
				atStart = true;
				continue;
			case 9:
			case 10:
			case 13:
			case 32:
				tokenizer.ReadWhiteSpace(false, ref whiteSpace);
				pendingSpace = true;
				continue;
			case 40:
				// Only the most recent comment is kept. With keepComments it is also copied into
				// the text; otherwise it is read but kept apart, so it can later stand in as the
				// display name.
				if (comment.Length != 0)
				{
					comment.Clear();
				}
				tokenizer.UnreadByte();
				if (keepComments)
				{
					tokenizer.ReadComment(true, ref comment, false, true);
					if (pendingSpace)
					{
						text.Append(new TextFragment(" "));
					}
					text.AppendFrom(ref comment);
				}
				else
				{
					tokenizer.ReadComment(true, ref comment, true, true);
				}
				pendingSpace = true;
				continue;
			case 0:
			// These bytes are the list delimiters (NUL, ',', ':', ';', '<', '>', '@', '[', ']')
			// and fall through to the state machine; every other byte is returned for the atom
			// reader.
			case 44:
			case 58:
			case 59:
			case 60:
			case 62:
			case 64:
			case 91:
			case 93:
				break;
			default:
				tokenizer.UnreadByte();
				pendingText = true;
				continue;
			}
			switch (state)
			{
			case ListState.Start:
				switch (token)
				{
				case 44:
				case 59:
					if (token == 59)
					{
						groupInProgress = false;
						result = ChoiceKind.Option0;
					}
					// A ',' or ';' ends the entry only if there is text beyond quote characters;
					// otherwise the empty item is skipped.
					if (text.GetLength(~TextFragment.QuoteMask) != 0)
					{
						displayName.MoveFrom(ref text);
						finished = true;
						break;
					}
					text.Clear();
					continue;
				case 58:
					if (text.GetLength(~TextFragment.QuoteMask) == 0)
					{
						continue;
					}
					// Text before ':' becomes a group name: it is returned at once as Option1 and
					// the group stays open for later calls.
					displayName.MoveFrom(ref text);
					groupInProgress = true;
					return ChoiceKind.Option1;
				case 64:
					// A bare '@' outside brackets makes the text so far, plus the '@', the start
					// of the address.
					tokenizer.AppendLastChar(ref text);
					address.MoveFrom(ref text);
					state = ListState.InRoute;
					continue;
				case 60:
				case 91:
					// With square brackets disallowed, '[' is treated as ordinary text.
					if (token == 91 && !allowSquareBrackets)
					{
						tokenizer.UnreadByte();
						pendingText = true;
						continue;
					}
					displayName.MoveFrom(ref text);
					state = ListState.InAngle;
					continue;
				case 62:
					text.Clear();
					continue;
				case 0:
					displayName.MoveFrom(ref text);
					finished = true;
					break;
				default:
					tokenizer.UnreadByte();
					pendingText = true;
					continue;
				}
				break;
			case ListState.InAngle:
				switch (token)
				{
				case 64:
					// '@' with no text inside brackets starts a route prefix; the Pending state
					// discards it up to ':' or ','.
					if (text.Length == 0)
					{
						state = ListState.Pending;
						continue;
					}
					tokenizer.AppendLastChar(ref text);
					address.MoveFrom(ref text);
					state = ListState.InRoute;
					continue;
				case 60:
				case 91:
					if ((token == 60 || allowSquareBrackets) && text.Length == 0)
					{
						continue;
					}
					tokenizer.UnreadByte();
					pendingText = true;
					continue;
				case 62:
				case 93:
					if (token == 93 && !allowSquareBrackets)
					{
						tokenizer.UnreadByte();
						pendingText = true;
						continue;
					}
					address.MoveFrom(ref text);
					// An empty "<>" with no display name goes back to Start instead of ending the
					// entry.
					state = ((address.Length != 0 || displayName.Length != 0) ? ListState.Finish : ListState.Start);
					continue;
				case 58:
					text.Clear();
					continue;
				case 0:
				case 44:
					// A comma inside brackets before any name or text is skipped; otherwise NUL or
					// ',' ends the entry unclosed.
					if (token == 44 && displayName.Length == 0 && text.Length == 0)
					{
						continue;
					}
					address.MoveFrom(ref text);
					finished = true;
					break;
				default:
					tokenizer.UnreadByte();
					pendingText = true;
					continue;
				}
				break;
			case ListState.InRoute:
				switch (token)
				{
				case 91:
					// A domain literal right after '@' is read whole by the tokenizer and
					// completes the address.
					if (text.Length == 0)
					{
						tokenizer.UnreadByte();
						tokenizer.ReadDomainLiteral(true, ref text);
						address.AppendFrom(ref text);
						state = ListState.Finish;
						continue;
					}
					tokenizer.UnreadByte();
					pendingText = true;
					continue;
				case 62:
				case 93:
					if (token == 93 && !allowSquareBrackets)
					{
						tokenizer.UnreadByte();
						pendingText = true;
						continue;
					}
					address.AppendFrom(ref text);
					state = ListState.Finish;
					continue;
				case 60:
					// '<' after an unbracketed address, when no name was seen, reclassifies that
					// address as the display name.
					if (displayName.Length == 0)
					{
						displayName.AppendFrom(ref address);
						state = ListState.InAngle;
						continue;
					}
					tokenizer.UnreadByte();
					pendingText = true;
					continue;
				case 0:
				case 44:
				case 59:
					// ';' closes the group; the entry ends unless nothing was collected and more
					// input remains.
					if (token == 59)
					{
						groupInProgress = false;
					}
					address.AppendFrom(ref text);
					if (address.Length != 0 || displayName.Length != 0 || token == 0)
					{
						finished = true;
						break;
					}
					continue;
				default:
					tokenizer.UnreadByte();
					pendingText = true;
					continue;
				}
				break;
			case ListState.Pending:
				switch (token)
				{
				case 0:
					finished = true;
					break;
				case 44:
				case 58:
					text.Clear();
					state = ListState.InAngle;
					continue;
				case 91:
					text.Clear();
					tokenizer.UnreadByte();
					// A domain literal inside a route prefix is read into the scratch whitespace
					// segment so it is consumed without keeping it.
					tokenizer.ReadDomainLiteral(false, ref whiteSpace);
					continue;
				case 62:
				case 93:
					if (token == 93 && !allowSquareBrackets)
					{
						tokenizer.UnreadByte();
						pendingText = true;
						continue;
					}
					text.Clear();
					state = ListState.Finish;
					continue;
				default:
					tokenizer.UnreadByte();
					pendingText = true;
					continue;
				}
				break;
			case ListState.Finish:
				// After a closing bracket, trailing text is dropped until a ',', ';' or the end.
				text.Clear();
				if (token == 59)
				{
					groupInProgress = false;
				}
				else if (token != 0 && token != 44)
				{
					continue;
				}
				if (address.Length != 0 || displayName.Length != 0 || token == 0)
				{
					finished = true;
					break;
				}
				state = ListState.Start;
				continue;
			default:
				finished = true;
				break;
			}
		}
		// A comment read but not kept becomes the display name when an address exists but no name
		// does.
		if (displayName.Length == 0 && comment.Length != 0 && address.Length != 0)
		{
			displayName.MoveFrom(ref comment);
		}
		if (address.Length == 0 && displayName.Length == 0)
		{
			result = ChoiceKind.Option3;
		}
		return result;
	}

	/// <summary>
	/// Compares the start of value with a fixed prefix, ignoring case; only used to lift the strict
	/// length limits.
	/// </summary>
	private static bool IsX400Address(string value)
	{
		return value.StartsWith("IMCEAX400-", System.StringComparison.OrdinalIgnoreCase);
	}
}
