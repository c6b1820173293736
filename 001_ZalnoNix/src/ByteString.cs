using System;
using System.Collections.Generic;

/// <summary>
/// Represents binary data. Used that data type instead of using byte[] array. Provides parsing methods along support of slicing.
/// </summary>
/// <remarks>
/// Will treat as 1 byte encoding. Do not use this class for unicode text processing.
/// Does not change text file EOL (e.g. CRLF->LF), it's always binary.
/// </remarks>
internal class ByteString
{
    #region Trim flags
    private const int TrimStartFlag = 0;
    private const int TrimEndFlag = 1;
    private const int TrimBothFlag = 2;
    #endregion

    #region Constructor

    /// <summary>
    /// Initializes new empty binary object.
    /// </summary>
    public ByteString()
    {
        _data = new byte[0];
    }

    /// <summary>
    /// Initializes new binary object from text.
    /// </summary>
    /// <param name="value"></param>
    /// <param name="encoding"></param>
    public ByteString(string value, System.Text.Encoding encoding)
        : this(value != null ? encoding.GetBytes(value) : new byte[0])
    {
    }

    /// <summary>
    /// Initializes binary object from existing binary array.
    /// </summary>
    /// <param name="value"></param>
    public ByteString(byte[] value)
    {
        if (value == null || value.Length == 0) {
            _data = new byte[0];
            return;
        }

        _data = value;
    }

    /// <summary>
    /// Initializes binary object from existing binary array sequence.
    /// </summary>
    /// <param name="value"></param>
    /// <param name="start"></param>
    /// <param name="count"></param>
    public ByteString(byte[] value, int start, int count)
    {
        if (value == null || count == 0) {
            _data = new byte[0];
            return;
        }

        _data = new byte[count];
        System.Buffer.BlockCopy(value, start, _data, 0, count);
    }
    #endregion

    /// <summary>
    /// Clears binary object
    /// </summary>
    public void Clear()
    {
        _data = new byte[0];
    }

    /// <summary>
    /// Replaces old value with new value. byte[] array size will not change, old values will be replaced with new.
    /// </summary>
    /// <param name="oldValue">Value to be replaced</param>
    /// <param name="newValue">Value that replaces</param>
    /// <returns></returns>
    public ByteString Replace(byte oldValue, byte newValue)
    {
        for (int i = 0; i < _data.Length; i++)
            if (_data[i] == oldValue)
                _data[i] = newValue;

        return this;
    }

    #region Split

    /// <summary>
    /// Splits binary with the specified character.
    /// </summary>
    /// <param name="splitChar">Byte value to split on.</param>
    /// <param name="removeEmpty">If true blank parts are not included in result.</param>
    /// <returns></returns>
    public ByteString[] Split(byte splitChar, bool removeEmpty)
    {
        return this.SplitCore(new byte[] { splitChar }, removeEmpty);
    }

    /// <summary>
    /// Splits binary with the specified characters.
    /// </summary>
    /// <param name="splitChars">List of characters on what to split binary value.</param>
    /// <param name="removeEmpty">If true blank parts are not included in result.</param>
    /// <returns></returns>
    public ByteString[] Split(byte[] splitChars, bool removeEmpty)
    {
        return this.SplitCore(splitChars, removeEmpty);
    }

    /// <summary>
    /// Splits binary with the specified character, ignoring characters between double quotes.
    /// </summary>
    /// <param name="splitChar">Byte value to split on.</param>
    /// <param name="removeEmpty">If true blank parts are not included in result.</param>
    /// <returns></returns>
    public ByteString[] SplitQuoted(byte splitChar, bool removeEmpty)
    {
        return this.SplitQuotedCore(new byte[] { splitChar }, (byte)'"', (byte)'"', removeEmpty);
    }

    /// <summary>
    /// Splits binary with the specified characters, ignoring characters between double quotes.
    /// </summary>
    /// <param name="splitChars">List of characters on what to split binary value.</param>
    /// <param name="removeEmpty">If true blank parts are not included in result.</param>
    /// <returns></returns>
    public ByteString[] SplitQuoted(byte[] splitChars, bool removeEmpty)
    {
        return this.SplitQuotedCore(splitChars, (byte)'"', (byte)'"', removeEmpty);
    }

    private static bool ContainsByte(byte[] values, byte value)
    {
        for (int i = 0; i < values.Length; i++)
            if (values[i] == value)
                return true;

        return false;
    }

    private ByteString[] SplitCore(byte[] splitChars, bool removeEmpty)
    {
        List<ByteString> parts = new List<ByteString>();
        int start = 0;
        int i = 0;

        while (i < Length) {
            byte c = this[i];
            i++;

            if (ContainsByte(splitChars, c)) {
                ByteString part = Substring(start, i - start - 1);
                if (!IsBlank(part) || !removeEmpty)
                    parts.Add(part);

                start = i;
            }
        }

        // Add last part also
        if (start < Length) {
            ByteString part = Skip(start);
            if (!IsBlank(part) || !removeEmpty)
                parts.Add(part);
        }

        return parts.ToArray();
    }

    private ByteString[] SplitQuotedCore(byte[] splitChars, byte openQuote, byte closeQuote, bool removeEmpty)
    {
        List<ByteString> parts = new List<ByteString>();
        int start = 0;
        int i = 0;
        bool inQuotes = false;

        while (i < Length) {
            byte c = this[i];
            i++;

            if (!inQuotes && ContainsByte(splitChars, c)) {
                ByteString part = Substring(start, i - start - 1);
                if (!IsBlank(part) || !removeEmpty)
                    parts.Add(part);

                start = i;
            }
            else if (!inQuotes && c == openQuote) {
                inQuotes = true;
            }
            else if (inQuotes && c == closeQuote) {
                inQuotes = false;
            }
        }

        // Add last part also
        if (start < Length) {
            ByteString part = Skip(start);
            if (!IsBlank(part) || !removeEmpty)
                parts.Add(part);
        }

        return parts.ToArray();
    }
    #endregion

    #region Trim

    /// <summary>
    /// Removes whitespace from the beginning of the binary object
    /// </summary>
    /// <returns>A copy of the binary object with leading whitespace removed, or the
    /// original binary object if it has no leading whitespace.</returns>
    public ByteString TrimStart()
    {
        return this.TrimHelper(TrimStartFlag);
    }

    /// <summary>
    /// Trims the specified characters from the beginning of the binary object.
    /// </summary>
    /// <param name="trimChars">The characters to remove; whitespace when empty</param>
    /// <returns>A trimmed copy, or the original binary object if nothing was removed.</returns>
    public ByteString TrimStart(ByteString trimChars)
    {
        if (trimChars == null || trimChars.Length == 0)
            return this.TrimHelper(TrimStartFlag);

        return this.TrimHelper(trimChars.GetBytes(), TrimStartFlag);
    }

    /// <summary>
    /// Trims the specified characters from the beginning of the binary object.
    /// </summary>
    /// <param name="trimChars">The characters to remove; whitespace when empty</param>
    /// <returns>A trimmed copy, or the original binary object if nothing was removed.</returns>
    public ByteString TrimStart(byte[] trimChars)
    {
        if (trimChars == null || trimChars.Length == 0)
            return this.TrimHelper(TrimStartFlag);

        return this.TrimHelper(trimChars, TrimStartFlag);
    }

    /// <summary>
    /// Trims trailing whitespace from the end of the binary object.
    /// </summary>
    /// <returns>A copy of the binary object with trailing whitespace removed, or the
    /// original binary object if it has no trailing whitespace.</returns>
    public ByteString TrimEnd()
    {
        return this.TrimHelper(TrimEndFlag);
    }

    /// <summary>
    /// Trims the specified characters from the end of the binary object.
    /// </summary>
    /// <param name="trimChars">The characters to remove; whitespace when empty</param>
    /// <returns>A trimmed copy, or the original binary object if nothing was removed.</returns>
    public ByteString TrimEnd(ByteString trimChars)
    {
        if (trimChars == null || trimChars.Length == 0)
            return this.TrimHelper(TrimEndFlag);

        return this.TrimHelper(trimChars.GetBytes(), TrimEndFlag);
    }

    /// <summary>
    /// Trims the specified characters from the end of the binary object.
    /// </summary>
    /// <param name="trimChars">The characters to remove; whitespace when empty</param>
    /// <returns>A trimmed copy, or the original binary object if nothing was removed.</returns>
    public ByteString TrimEnd(byte[] trimChars)
    {
        if (trimChars == null || trimChars.Length == 0)
            return this.TrimHelper(TrimEndFlag);

        return this.TrimHelper(trimChars, TrimEndFlag);
    }

    /// <summary>
    /// Removes surrounding double quotes, if any.
    /// </summary>
    /// <returns>Value between the quotes, or the original binary object if it is not quoted.</returns>
    public ByteString Unquote()
    {
        if (Length > 1 && this[0] == '"' && this[Length - 1] == '"')
            return this.SliceInclusive(1, Length - 2);

        return this;
    }

    /// <summary>
    /// Trims start and end
    /// </summary>
    /// <returns>Trimmed value</returns>
    public ByteString Trim()
    {
        return this.TrimHelper(TrimBothFlag);
    }

    /// <summary>
    /// Trims the specified characters from both ends of the binary object.
    /// </summary>
    /// <param name="trimChars">The characters to remove; whitespace when empty</param>
    /// <returns>A trimmed copy, or the original binary object if nothing was removed.</returns>
    public ByteString Trim(ByteString trimChars)
    {
        if (trimChars == null || trimChars.Length == 0)
            return this.TrimHelper(TrimBothFlag);

        return this.TrimHelper(trimChars.GetBytes(), TrimBothFlag);
    }

    /// <summary>
    /// Trims the specified characters from both ends of the binary object.
    /// </summary>
    /// <param name="trimChars">The characters to remove; whitespace when empty</param>
    /// <returns>A trimmed copy, or the original binary object if nothing was removed.</returns>
    public ByteString Trim(byte[] trimChars)
    {
        if (trimChars == null || trimChars.Length == 0)
            return this.TrimHelper(TrimBothFlag);

        return this.TrimHelper(trimChars, TrimBothFlag);
    }

    /// <summary>
    /// Helper for whitespace trim functions
    /// </summary>
    /// <param name="flags">0 = trim beginning, 1 = trim end, 2 = trim both ends</param>
    /// <returns>Binary object that has been trimmed according to the options provided</returns>
    private ByteString TrimHelper(int flags)
    {
        int end = this.Length - 1;
        int start = 0;

        if (flags != TrimEndFlag) {
            for (start = 0; start < this.Length; start++)
                if (!ByteString.IsSpaceChar(this[start]))
                    break;
        }

        if (flags != TrimStartFlag) {
            for (end = this.Length - 1; end >= start; end--)
                if (!ByteString.IsSpaceChar(this[end]))
                    break;
        }

        return this.SliceInclusive(start, end);
    }

    /// <summary>
    /// Helper for trim functions that removes only the specified characters.
    /// </summary>
    /// <param name="trimChars">The characters to remove</param>
    /// <param name="flags">0 = trim beginning, 1 = trim end, 2 = trim both ends</param>
    /// <returns></returns>
    private ByteString TrimHelper(byte[] trimChars, int flags)
    {
        int end = this.Length - 1;
        int start = 0;

        if (flags != TrimEndFlag) {
            for (start = 0; start < this.Length; start++)
                if (!ContainsByte(trimChars, this[start]))
                    break;
        }

        if (flags != TrimStartFlag) {
            for (end = this.Length - 1; end >= start; end--)
                if (!ContainsByte(trimChars, this[end]))
                    break;
        }

        return this.SliceInclusive(start, end);
    }

    /// <summary>
    /// Gets value between start and end position, both included.
    /// </summary>
    private ByteString SliceInclusive(int start, int end)
    {
        int count = end - start + 1;

        if (count == this.Length)
            return this;

        if (count == 0)
            return new ByteString();

        return Substring(start, count);
    }
    #endregion

    /// <summary>
    /// Determines if binary value is null or has no bytes.
    /// </summary>
    public static bool IsNullOrEmpty(ByteString data)
    {
        return data == null || data.Length == 0;
    }

    /// <summary>
    /// Determines if this ends with &lt;CR&gt;&lt;LF&gt; (&lt;13&gt;&lt;10&gt;).
    /// </summary>
    /// <param name="data">Data to check</param>
    /// <returns>Returns true if data ends with CRLF, otherwise false.</returns>
    public static bool EndsWithCrLf(ByteString data)
    {
        return data.Length >= 2 && data[data.Length - 2] == 13 && data[data.Length - 1] == 10;
    }

    /// <summary>
    /// Determines if this is &lt;CR&gt;&lt;LF&gt; (&lt;13&gt;&lt;10&gt;) or &lt;LF&gt; (&lt;10&gt;)
    /// </summary>
    /// <param name="data">Data to check</param>
    /// <returns>Returns true if this is line break, otherwise false.</returns>
    public static bool IsLineBreak(ByteString data)
    {
        if (data == null) {
            return false;
        }
        if (data.Length == 1 && data[0] == 10)
        {
            return true;
        }
        else if (data.Length == 2 && data[0] == 13 && data[1] == 10)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Determines if this ends with &lt;CR&gt;&lt;LF&gt; (&lt;13&gt;&lt;10&gt;).
    /// </summary>
    /// <param name="data">Data to check</param>
    /// <returns>Returns true if this is line, otherwise false.</returns>
    public static bool HasTrailingCrLf(ByteString data)
    {
        if (data.Length >= 2 && data[data.Length - 2] == 13 && data[data.Length - 1] == 10)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Determines if binary value is null or contains only whitespace.
    /// </summary>
    /// <param name="binary"></param>
    /// <returns></returns>
    public static bool IsBlank(ByteString binary)
    {
        if (binary == null) return true;

        for (int i = 0; i < binary.Length; i++)
        {
            if (!IsSpaceChar(binary[i]))
                return false;
        }

        return true;
    }

    private static bool IsSpaceChar(byte c)
    {
        if(c == ' ' || (c >= 9 && c <= 13) || c == 160 || c == 133)
            return true;
        
        return false;
    }

    #region static Concat
    /// <summary>
    /// Concatenates specified binary values.
    /// </summary>
    /// <param name="bv1"></param>
    /// <param name="bv2"></param>
    /// <returns></returns>
    public static ByteString Concat(ByteString bv1, ByteString bv2)
    {
        return bv1 + bv2;
    }

    /// <summary>
    /// Concatenates specified binary values.
    /// </summary>
    /// <param name="bv1"></param>
    /// <param name="bv2"></param>
    /// <returns></returns>
    public static ByteString Concat(ByteString bv1, byte[] bv2)
    {
        return bv1 + new ByteString(bv2, 0, bv2.Length);
    }

    /// <summary>
    /// Concatenates specified binary values.
    /// </summary>
    /// <param name="bv1"></param>
    /// <param name="bv2"></param>
    /// <param name="start">Start position</param>
    /// <param name="count">Bytes count to concatenate.</param>
    /// <returns></returns>
    public static ByteString Concat(ByteString bv1, byte[] bv2, int start, int count)
    {
        return bv1 + new ByteString(bv2, start, count);
    }
    #endregion

    /// <summary>
    /// Converts string to binary value.
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public static implicit operator ByteString(String value)
    {
        return new ByteString(value, System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Converts byte[] array to binary value.
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public static implicit operator ByteString(byte[] value)
    {
        return new ByteString(value);
    }

    /// <summary>
    /// Concatenates 2 binary variables.
    /// </summary>
    /// <param name="bv1">First operator.</param>
    /// <param name="bv2">Second operator.</param>
    /// <returns></returns>
    public static ByteString operator +(ByteString bv1, ByteString bv2)
    {
        if (bv1 == null && bv2 == null) {
            return new ByteString();
        }

        byte[] data = new byte[(bv1 == null ? 0 : bv1.Length) + (bv2 == null ? 0 : bv2.Length)];

        int i = 0;
        if (bv1 != null && bv1.Length > 0) {
            System.Buffer.BlockCopy(bv1._data, 0, data, i, bv1.Length);
            i += bv1.Length;
        }

        if (bv2 != null && bv2.Length > 0) {
            System.Buffer.BlockCopy(bv2._data, 0, data, i, bv2.Length);
        }

        return new ByteString() { _data = data };
    }

    #region Public properties
    /// <summary>
    /// Gets or sets value at the specified index.
    /// </summary>
    [System.Runtime.CompilerServices.IndexerNameAttribute("Chars")]
    public byte this[int index] {
        get { return _data[index]; }
        set { _data[index] = value; }
    }

    /// <summary>
    /// Gets number of bytes.
    /// </summary>
    public int Length
    {
        get { return _data.Length; }
    }
    #endregion

    #region Index functions
    public int IndexOfAny(byte[] anyOf)
    {
        return this.IndexOfAny(anyOf, 0, Length);
    }

    public int IndexOfAny(byte[] anyOf, int startIndex)
    {
        return this.IndexOfAny(anyOf, startIndex, Length - startIndex);
    }

    public int IndexOfAny(byte[] anyOf, int startIndex, int count)
    {
        // Check arguments
        if (anyOf == null)
            throw new System.ArgumentNullException();

        if (anyOf.Length == 0)
            return -1;

        if (startIndex > Length)
            throw new System.ArgumentOutOfRangeException();

        if (startIndex < 0)
            throw new System.ArgumentOutOfRangeException();

        if (count < 0 || startIndex > Length - count)
            throw new System.ArgumentOutOfRangeException();

        for (int i = startIndex; i < startIndex + count; i++) {
            byte d = this[i];
            for (int j = 0; j < anyOf.Length; j++) {
                if (anyOf[j] == d) {
                    return i;
                }
            }
        }

        return -1;
    }

    public int IndexOf(ByteString subString)
    {
        return this.IndexOfSequence(subString, 0, Length, false);
    }

    public int IndexOf(ByteString subString, bool ignoreCase)
    {
        return this.IndexOfSequence(subString, 0, Length, ignoreCase);
    }

    public int IndexOf(ByteString subString, int startIndex)
    {
        return this.IndexOfSequence(subString, startIndex, Length - startIndex, false);
    }

    public int IndexOf(ByteString subString, int startIndex, bool ignoreCase)
    {
        return this.IndexOfSequence(subString, startIndex, Length - startIndex, ignoreCase);
    }

    public int IndexOf(ByteString subString, int startIndex, int count)
    {
        return this.IndexOfSequence(subString, startIndex, count, false);
    }

    public int IndexOfSequence(ByteString subString, int startIndex, int count, bool ignoreCase)
    {
        // Check arguments
        if (subString == null)
            throw new System.ArgumentNullException();

        if (startIndex > Length)
            throw new System.ArgumentOutOfRangeException();

        if (Length == 0) {
            if (subString.Length == 0) {
                return 0;
            }

            return -1;
        }

        if (startIndex < 0)
            throw new System.ArgumentOutOfRangeException();

        if (count < 0 || startIndex > Length - count)
            throw new System.ArgumentOutOfRangeException();

        int endIndex = startIndex + count;

        // Empty subString is found at startIndex
        if (subString.Length == 0 && endIndex < Length) {
            return startIndex;
        }

        for (int i = startIndex; i < endIndex; i++) {
            if (ByteString.CompareRange(this, i, subString, 0, subString.Length, ignoreCase) == 0)
                return i;
        }

        // Not found
        return -1;
    }

    public int IndexOfByte(byte c)
    {
        return IndexOfByteCore(c, 0, Length, false);
    }

    public int IndexOfByte(byte c, bool ignoreCase)
    {
        return IndexOfByteCore(c, 0, Length, ignoreCase);
    }

    public int IndexOfByte(byte c, int startIndex)
    {
        return IndexOfByteCore(c, startIndex, Length - startIndex, false);
    }

    public int IndexOfByte(byte c, int startIndex, bool ignoreCase)
    {
        return IndexOfByteCore(c, startIndex, Length - startIndex, ignoreCase);
    }

    public int IndexOfByte(byte c, int startIndex, int count)
    {
        return IndexOfByteCore(c, startIndex, count, false);
    }

    public int IndexOfByteCore(byte c, int startIndex, int count, bool ignoreCase)
    {
        // Check arguments
        if (startIndex > Length)
            throw new System.ArgumentOutOfRangeException();

        if (startIndex < 0)
            throw new System.ArgumentOutOfRangeException();

        if (count < 0 || startIndex > Length - count)
            throw new System.ArgumentOutOfRangeException();

        for (int i = startIndex; i < startIndex + count; i++) {
            if (ByteString.CompareBytes(this[i], c, ignoreCase) == 0) {
                return i;
            }
        }

        return -1;
    }
    #endregion

    #region Comparers
    public static int Compare(ByteString strA, ByteString strB)
    {
        return Compare(strA, strB, false);
    }

    public static int Compare(ByteString strA, ByteString strB, bool ignoreCase)
    {
        // Shortcut if both are same reference
        if (object.ReferenceEquals(strA, strB)) {
            // Even if both null, they are equal
            return 0;
        }

        if (strA == null) {
            if (strB == null) {
                return 0;
            }
            else {
                return -1;
            }
        }
        else {
            if (strB == null) {
                return 1;
            }
        }

        if (strA.Length == 0 && strB.Length == 0) {
            return 0;
        }

        #region Comparing now

        int lenA = strA.Length;
        int lenB = strB.Length;

        int minLen = lenA > lenB ? lenB : lenA;
        for (int i = 0; i < minLen; i++) {
            byte s1 = strA[i];
            byte s2 = strB[i];

            int comparedChar = CompareBytes(s1, s2, ignoreCase);

            if (comparedChar != 0) {
                return comparedChar;
            }
        }

        // Check if that reached end of any string
        if (lenA == lenB) {
            return 0;
        }
        else if (lenA < lenB) {
            return -1;
        }

        return 1;

        #endregion
    }

    public static int CompareRange(ByteString strA, int indexA, ByteString strB, int indexB, int len)
    {
        return CompareRange(strA, indexA, strB, indexB, len, false);
    }

    public static int CompareRange(ByteString strA, int indexA, ByteString strB, int indexB, int len, bool ignoreCase)
    {
        // Shortcut if both are same reference
        if (object.ReferenceEquals(strA, strB) && indexA == indexB) {
            // Even if both null, they are equal
            return 0;
        }

        if (strA == null || strB == null) {
            if (len > 0) {
                throw new ArgumentOutOfRangeException();
            }
        }

        if (strA == null) {
            if (strB == null) {
                return 0;
            }
            else {
                return -1;
            }
        }
        else {
            if (strB == null) {
                return 1;
            }
        }

        // Check offset and length
        if (indexA > strA.Length || indexB > strB.Length || indexA < 0 || indexB < 0 || len < 0) {
            throw new System.ArgumentOutOfRangeException();
        }

        #region Comparing now

        int lenA = len;
        int lenB = len;

        if (strA.Length - indexA < lenA)
            lenA = strA.Length - indexA;

        if (strB.Length - indexB < lenB)
            lenB = strB.Length - indexB;

        for (int i = 0; i < len && i < lenA && i < lenB; i++) {
            byte s1 = strA[i + indexA];
            byte s2 = strB[i + indexB];
            int comparedChar = CompareBytes(s1, s2, ignoreCase);

            if (comparedChar != 0) {
                return comparedChar;
            }
        }

        // Check if that reached end of any string
        if (lenA == lenB) {
            return 0;
        }
        else if (lenA < lenB) {
            return -1;
        }

        return 1;

        #endregion
    }

    /// <summary>
    /// Compares two bytes, optionally case-insensitive
    /// </summary>
    /// <returns>0 if bytes match
    ///		     1 if a > b
    ///			-1 if a &lt; b</returns>
    private static int CompareBytes(byte a, byte b, bool ignoreCase)
    {
        if (ignoreCase) {
            // Convert a to lower case
            if (a >= 'A' && a <= 'Z') {
                a += 32;
            }

            // Convert b to lower case
            if (b >= 'A' && b <= 'Z') {
                b += 32;
            }
        }

        if (a == b) {
            return 0;
        }
        else if (a < b) {
            return -1;
        }

        return 1;
    }
    #endregion

    #region Substring
    /// <summary>
    /// Sub value starting from the specified position.
    /// </summary>
    /// <param name="start">Position to start extraction.</param>
    /// <returns></returns>
    public ByteString Skip(int start)
    {
        return this.Substring(start, this.Length - start);
    }

    /// <summary>
    /// Sub value starting from the specified position and length.
    /// </summary>
    /// <param name="start">Position to start extraction.</param>
    ///<param name="length">Length of extracting data.</param>
    /// <returns></returns>
    public ByteString Substring(int start, int length)
    {
        if (start < 0)
        {
            throw new ArgumentOutOfRangeException("Parameter 'start' value must be between (0 >= start <= this.Length)");
        }

        if (start > this.Length)
        {
            throw new ArgumentOutOfRangeException("Parameter 'start' value must be between (0 >= start <= this.Length)");
        }

        if (length < 0)
        {
            throw new ArgumentOutOfRangeException("Parameter 'length' value must be between (0 >= length <= (this.Length - start))");
        }

        if (start > this.Length - length)
        {
            throw new ArgumentOutOfRangeException("Parameter 'length' value must be between (0 >= length <= (this.Length - start))");
        }

        if (length == 0)
        {
            return new ByteString();
        }

        return new ByteString(_data, start, length);
    }
    #endregion

    public byte[] GetBytes()
    {
        return _data;
    }

    /// <summary>
    /// Returns all characters in specified position to byte[] array.
    /// </summary>
    /// <param name="start"></param>
    /// <param name="count"></param>
    /// <returns></returns>
    public byte[] CopyRange(int start, int count)
    {
        if (start < 0 || start > Length || start > (Length - count))
        {
            throw new ArgumentOutOfRangeException("Parameter 'start' value must be between (0 >= start <= this.Length)");
        }

        if (count < 0)
        {
            throw new ArgumentOutOfRangeException("Parameter 'count' value must be between (0 >= count <= (this.Length - start))");
        }

        byte[] retVal = new byte[count];

        // Copy data
        System.Buffer.BlockCopy(_data, start, retVal, 0, count);

        return retVal;
    }

    /// <summary>
    /// Binary value.
    /// </summary>
    public byte[] Bytes
    {
        get { return _data; }
    }

    /// <summary>
    /// Returns string representation of this instance. UTF-8 encoding is used.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        return System.Text.Encoding.UTF8.GetString(_data, 0, _data.Length);
    }

    /// <summary>
    /// Returns string representation of this instance using the specified encoding.
    /// </summary>
    /// <param name="encoding">An encoding.</param>
    /// <returns></returns>
    public string Decode(System.Text.Encoding encoding)
    {
        return encoding.GetString(_data, 0, _data.Length);
    }

    public ByteString ToLowerAscii()
    {
        byte[] data = new byte[this.Length];

        for (int i = 0; i < _data.Length; i++)
            data[i] = LowerInvariant(_data[i]);

        return new ByteString(data);
    }

    public ByteString ToUpperAscii()
    {
        byte[] data = new byte[this.Length];

        for (int i = 0; i < _data.Length; i++)
            data[i] = UpperInvariant(_data[i]);

        return new ByteString(data);
    }

    /// <summary>
    /// Translates specified character to lower invariant.
    /// </summary>
    /// <param name="c"></param>
    /// <returns></returns>
    private static byte LowerInvariant(byte c)
    {
        if ('A' <= c && c <= 'Z')
            c |= 32;

        return c;
    }

    /// <summary>
    /// Translates specified character to upper invariant.
    /// </summary>
    /// <param name="c"></param>
    /// <returns></returns>
    private static byte UpperInvariant(byte c)
    {
        if ('a' <= c && c <= 'z') {
            c = (byte)(c & 0xFFDF);
        }

        return c;
    }

    /// <summary>
    /// Empty binary value.
    /// </summary>
    public static readonly ByteString Empty = new ByteString();

    /// <summary>
    /// &lt;CR&gt;&lt;LF&gt; binary value.
    /// </summary>
    public static readonly ByteString CrLf = new ByteString(new byte[] { 13, 10 });

    #region Helpers
    public int IndexOf(char c) => IndexOfByte((byte)c);
    public byte[] ToArray() => CopyRange(0, Length);
    public ByteString Clone() => new ByteString(_data, 0, Length);
    public static bool EndsWithLineBreak(ByteString data) => data.Length > 0 && data[data.Length - 1] == 10;
    #endregion

    #region Private data members
    private byte[] _data = new byte[0];
    #endregion
}
