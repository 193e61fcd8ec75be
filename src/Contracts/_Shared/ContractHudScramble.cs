namespace TelviVia.Contracts._Shared;

/// <summary>
/// One garbled line of 36 glyphs drawn afresh per tick: <see cref="GetText(int)"/> returns the line
/// retained for the current tick, and <see cref="GetText(int, int)"/> a retained slice of it, so
/// repeated reads within one tick allocate nothing.
/// </summary>
internal static class ContractHudScramble
{
	private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789#$%&*+=?!";

	private static int _lastTick = int.MinValue;
	private static string _text;
	private static int _sliceTick = int.MinValue;
	private static int _sliceLength;
	private static string _slice;

	internal static string GetText(int tick)
	{
		// The null check covers the first call: _lastTick starts at int.MinValue, so a tick of
		// int.MinValue would otherwise match with no text built yet.
		if (_text is not null && tick == _lastTick)
		{
			return _text;
		}
		var buffer = new char[36];
		// The seed is a fixed mix of the tick, so the same tick always gives the same line;
		// unchecked wraps large ticks rather than throwing.
		var state = unchecked((uint)((tick * 747796405) - 1403630843));
		for (var i = 0; i < buffer.Length; i++)
		{
			// Xorshift steps with shifts 13, 17 and 5; the modulo maps each state onto the
			// 45-glyph alphabet, slightly favouring its first few glyphs.
			state ^= state << 13;
			state ^= state >> 17;
			state ^= state << 5;
			buffer[i] = Alphabet[(int)(state % (uint)Alphabet.Length)];
		}
		_lastTick = tick;
		return _text = new string(buffer);
	}

	/// <summary>
	/// The slice is retained as well as the line, so the per-tick path re-sets the same string
	/// reference instead of allocating a fresh one each tick.
	/// </summary>
	internal static string GetText(int tick, int length)
	{
		var text = GetText(tick);
		// A length equal to or longer than the line returns the whole line; a negative length
		// reaches Substring and throws.
		if (length >= text.Length)
		{
			return text;
		}
		// Only one slice is kept: asking for a second length in the same tick replaces the first.
		if (_slice is null || tick != _sliceTick || length != _sliceLength)
		{
			_sliceTick = tick;
			_sliceLength = length;
			_slice = text.Substring(0, length);
		}
		return _slice;
	}
}
