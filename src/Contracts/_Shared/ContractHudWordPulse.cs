using System;
using System.Collections.Generic;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// Timed pulse requests for the contract card's key word, keyed by the row's signature: a request holds
/// until its caller ends it or until the clock passes its timeout, so a caller that forgets to end its
/// request does not leave the word pulsing.
/// </summary>
internal static class ContractHudWordPulse
{
	internal const float PeriodSeconds = 1f; // animation-timing-lint: ignore (a HUD pulse period read from the clock; no clip or length-gated action rides it)

	private const string ContextSeparator = " · ";

	private static readonly string[] FunctionWords =
		["the", "a", "an", "to", "in", "into", "onto", "on", "at", "from", "with", "via", "for", "of", "and", "or", "by", "up", "out", "back", "inside", "outside"];

	private static readonly Dictionary<string, float> _requests = new(StringComparer.Ordinal);
	private static readonly List<string> _expiredScratch = new(4);
	private static float _clock = float.NegativeInfinity;

	internal static float Level(float unscaledTime)
	{
		// Dividing by the period and dropping the whole part gives a phase in [0, 1), so the level
		// repeats every PeriodSeconds; at 0.25 s past a period start the level is 0.5, and at 0.5
		// s it peaks at 1.
		double phase = unscaledTime / PeriodSeconds;
		phase -= Math.Floor(phase);
		// Raised cosine between 0 (word at rest) and 1 (full fold): the stretch eases in from rest and
		// eases back out.
		return (float)(0.5 - (0.5 * Math.Cos(2d * Math.PI * phase)));
	}

	internal static void Begin(string signatureKey, float untilUnscaledTime)
	{
		if (signatureKey is null)
		{
			return;
		}
		// Expired requests are dropped against the last clock seen before this one is stored;
		// Begin never advances the clock itself.
		Prune(_clock);
		// A deadline already at or behind the clock would never pulse, so it cancels any request
		// held under that key instead of storing a dead one.
		if (untilUnscaledTime <= _clock)
		{
			_requests.Remove(signatureKey);
			return;
		}
		// A second Begin for the same key replaces its deadline; requests do not stack.
		_requests[signatureKey] = untilUnscaledTime;
	}

	internal static void End(string signatureKey)
	{
		if (signatureKey is not null)
		{
			_requests.Remove(signatureKey);
		}
	}

	internal static bool IsActive(string signatureKey, float unscaledTime)
	{
		// The clock only moves forward: an earlier time passed here never rewinds it, so Begin
		// keeps judging deadlines against the latest time seen.
		if (unscaledTime > _clock)
		{
			_clock = unscaledTime;
		}
		if (_requests.Count == 0 || signatureKey is null || !_requests.TryGetValue(signatureKey, out float until))
		{
			return false;
		}
		// The deadline is exclusive: at exactly the until time the request has already ended and
		// is removed here.
		if (unscaledTime < until)
		{
			return true;
		}
		_requests.Remove(signatureKey);
		return false;
	}

	internal static void Clear() => _requests.Clear();

	internal static void Prune(float unscaledTime)
	{
		if (unscaledTime > _clock)
		{
			_clock = unscaledTime;
		}
		if (_requests.Count == 0)
		{
			return;
		}
		// Keys are collected first and removed afterwards because a Dictionary cannot be changed
		// while it is being enumerated; the list is kept static so pruning allocates nothing.
		_expiredScratch.Clear();
		foreach (var entry in _requests)
		{
			// This uses the forward-only clock rather than the argument, so a stale time still
			// prunes against the newest time seen.
			if (entry.Value <= _clock)
			{
				_expiredScratch.Add(entry.Key);
			}
		}
		for (var i = 0; i < _expiredScratch.Count; i++)
		{
			_requests.Remove(_expiredScratch[i]);
		}
		_expiredScratch.Clear();
	}

	internal static int RequestCount => _requests.Count;

	/// <summary>
	/// Locates the key word of a plain job row: the title's object, the last content word of the run
	/// that follows the first word, ending at the next function word. A leading mark (`[ ]`, `[X]` or
	/// `[!]`) is skipped, the ` n/total` counter is excluded, and the trailing place phrase
	/// (` · Factory, Moon`) is too, since it names where the job happens rather than what it asks.
	/// Without such a word the first word is the key word.
	/// </summary>
	internal static bool TryGetKeyWord(string plainRowText, out int start, out int length)
	{
		start = 0;
		length = 0;
		if (string.IsNullOrEmpty(plainRowText))
		{
			return false;
		}
		var begin = 0;
		// Only a three-character mark of '[', one of ' ', 'X' or '!', then ']' is skipped; any
		// other leading bracket text counts as part of the title.
		if (plainRowText.Length >= 3 && plainRowText[0] == '[' && plainRowText[2] == ']' && (plainRowText[1] == ' ' || plainRowText[1] == 'X' || plainRowText[1] == '!'))
		{
			begin = 3;
		}
		var end = TrimCounter(plainRowText, begin, plainRowText.Length);
		// The place phrase is searched for only inside the span left once the counter is trimmed,
		// and everything from the first separator on is dropped.
		var separator = plainRowText.IndexOf(ContextSeparator, begin, end - begin, StringComparison.Ordinal);
		if (separator >= 0)
		{
			end = separator;
		}
		// A job reads `Recover a relic from the abandoned factory`: the first word is the verb, function
		// words are passed over until the object starts, and the first function word after it ('from')
		// ends the search, so the key word is 'relic'.
		// Open compounds keep their hyphens (Crew-Accessible's bulkhead): `-` counts between two
		// characters.
		var anyHead = -1;
		var anyHeadLength = 0;
		var anyTail = -1;
		var anyTailLength = 0;
		// title is 0 before the first word, 1 once the verb is taken, and 2 once a content word
		// has been seen; a function word ends the search only in state 2.
		var title = 0;
		var index = begin;
		while (index < end)
		{
			if (!IsWordChar(plainRowText, index, begin, end))
			{
				index++;
				continue;
			}
			var wordStart = index;
			var hasLetter = false;
			for (; index < end && IsWordChar(plainRowText, index, begin, end); index++)
			{
				hasLetter |= char.IsLetter(plainRowText[index]);
			}
			// A run of digits and joiners with no letter, such as a bare number, is passed over
			// and never becomes the verb or the key word.
			if (!hasLetter)
			{
				continue;
			}
			var wordLength = index - wordStart;
			var isFunctionWord = IsFunctionWord(plainRowText, wordStart, wordLength);
			if (title == 0)
			{
				anyHead = wordStart;
				anyHeadLength = wordLength;
				title = 1;
			}
			else if (isFunctionWord)
			{
				if (title == 2)
				{
					break;
				}
			}
			else
			{
				// Each later content word overwrites the last, so in 'Recover a relic core from'
				// the key word is 'core', the last word of the run.
				anyTail = wordStart;
				anyTailLength = wordLength;
				title = 2;
			}
		}
		if (anyTail >= 0)
		{
			start = anyTail;
			length = anyTailLength;
			return true;
		}
		if (anyHead >= 0)
		{
			start = anyHead;
			length = anyHeadLength;
			return true;
		}
		return false;
	}

	// The counter shares its line with the objective, and the pulse is about the latter, so the counter
	// is cut off only when it has the exact shape ` n/total` at the row's end; a number that merely ends
	// a title stays part of it.
	private static int TrimCounter(string text, int begin, int end)
	{
		var digitsEnd = end;
		while (digitsEnd > begin && char.IsDigit(text[digitsEnd - 1]))
		{
			digitsEnd--;
		}
		// With no digits at the end, digits filling the whole span, or no '/' before them, the
		// text is returned untouched: in 'Reach 12' there is no slash, so 12 stays.
		if (digitsEnd == end || digitsEnd <= begin || text[digitsEnd - 1] != '/')
		{
			return end;
		}
		var slashIndex = digitsEnd - 1;
		var markEnd = slashIndex;
		while (markEnd > begin && char.IsDigit(text[markEnd - 1]))
		{
			markEnd--;
		}
		// The part before the slash also needs at least one digit and a space in front: 'Haul 3/5'
		// ends at the space, while 'Haul x3/5' is left whole.
		if (markEnd == slashIndex || markEnd <= begin || text[markEnd - 1] != ' ')
		{
			return end;
		}
		return markEnd - 1;
	}

	/// <summary>
	/// A letter or digit, plus apostrophes, hyphens and full stops that sit between two letters or
	/// digits (`Crew-Accessible's`), so a trailing `.` or `-` is never absorbed into the word it
	/// punctuates but an open compound or a dotted identifier stays one word.
	/// </summary>
	private static bool IsWordChar(string text, int index, int begin, int end)
	{
		var c = text[index];
		if (char.IsLetterOrDigit(c))
		{
			return true;
		}
		// A joiner at either end of the span, or beside anything that is not a letter or digit,
		// splits words, so 'end.' loses its full stop while 'v1.2' stays one word.
		if ((c == '\'' || c == '’' || c == '-' || c == '.') && index > begin && index + 1 < end && char.IsLetterOrDigit(text[index - 1]) && char.IsLetterOrDigit(text[index + 1]))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Articles, prepositions, and the particle of a phrasal verb: what joins a verb to the object of
	/// its title.
	/// </summary>
	private static bool IsFunctionWord(string text, int start, int length)
	{
		for (var i = 0; i < FunctionWords.Length; i++)
		{
			var word = FunctionWords[i];
			// The match ignores case, so a capitalised 'From' or 'The' still counts as a function
			// word.
			if (word.Length == length && string.Compare(text, start, word, 0, length, StringComparison.OrdinalIgnoreCase) == 0)
			{
				return true;
			}
		}
		return false;
	}
}
