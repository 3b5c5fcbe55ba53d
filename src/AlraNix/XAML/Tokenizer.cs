/*
 * Splits source text into a flat array of tokens, then lets a parser walk that array with a
 * cursor. Read scans the string one character at a time and asks TypeOfChar for each character's
 * category. It closes the pending token through AddToken when the category changes or when a
 * bracket or always-separate character ends it. QuickParse is a regex-based alternative, and it
 * switches GetNext into plain stepping. The field position starts at -1 and is moved by GetNext,
 * Skip, MustBe and the Bookmark setter, while Peek and NextIs look ahead without moving it. Save
 * and Load store only token text, and the Remove...Comments methods rebuild Tokens without comment
 * tokens.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Drawing.Printing;
using System.IO;
using System.Data;

namespace AlraNix.XAML
{
	public class Tokenizer
	{
		#region Constants
		/// <summary>
		/// A character from either bracket string always becomes a token of its own in Read,
		/// because a bracket category before it forces a new token, so "((" yields two tokens.
		/// </summary>
		private const string constOpenBrackets = "([{";
		private const string constCloseBrackets = ")]}";
		/// <summary>
		/// Characters classified as ctSpace end the current token but are never copied into token
		/// text.
		/// </summary>
		private const string constSpaces = " \t\n\r";
		/// <summary>
		/// Save writes this string first and Load compares against it.
		/// </summary>
		private const string StreamHeader = @"RADEOTOK";
		private const double StreamVersion = 1.0;
		#endregion

		#region class SyntaxException
		// Indicates that the token stream does not match the expected syntax.
		public class SyntaxException : Exception
		{
			/// <summary>
			/// Both stay -1 when only a message is given.
			/// </summary>
			public int LinePos = -1, CharPos = -1;

			public SyntaxException(string message) : base(message)
			{
			}

			public SyntaxException(string message, int linePos, int charPos) : base(message)
			{
				LinePos = linePos;
				CharPos = charPos;
			}
		}
		#endregion

		#region class Token
		/// <summary>
		/// Pos is the offset of the token's first character in the text given to Read. It is -1 for
		/// tokens wrapped by Read(ArrayList) and 0 after Load, and CurrentCharInLine subtracts
		/// LineStartPos from it.
		/// </summary>
		public class Token
		{
			public string Item;
			public int Pos;
			public int Line;
			public int LineStartPos;

			public Token()
			{
			}
		}
		#endregion

		#region Properties and Member Variables

		/// <summary>
		/// When set, cursor moves print the current token to the console through DebugWrite.
		/// </summary>
		public bool DebugOutput = false;

		public bool ProcessCPPComments = false;
		public bool ProcessPoundComments = false;
        public bool ProcessQuotes = true;
        public bool ProcessDoubleQuotes = true;
        public bool ProcessSingleQuotes = true;
		/// <summary>
		/// TypeOfChar stores the opening quote character here while inside a literal and puts back
		/// '^' when it sees the matching close.
		/// </summary>
		public char LiteralControlChar = '^';

		/// <summary>
		/// When false, opening and closing brackets share ctBracket.
		/// </summary>
		public bool SeparateOpenCloseBrackets = false;
		/// <summary>
		/// Maps '&lt;' and '&gt;' to '(' and ')' for classification only; the token text keeps the
		/// original character.
		/// </summary>
		public bool ProcessAngleBrackets = false;
		public bool ProcessEscapes = true;
		public bool SeparateDigits = false;
		/// <summary>
		/// This is the array the cursor walks. The list below is the working list that AddToken,
		/// Load, QuickParse and Prepend fill before it is converted.
		/// </summary>
		public Token[] Tokens = new Token[0];
		private ArrayList tokens = new ArrayList();
		/// <summary>
		/// Index of the last consumed token; -1 means nothing has been consumed, so Peek reads
		/// index position + 1.
		/// </summary>
		private int position = -1;
		/// <summary>
		/// Furthest index the cursor has reached, updated in GetNext's finally block even when
		/// GetNext returns early or throws.
		/// </summary>
		public int HighestPosition = -1;

		/// <summary>
		/// Consecutive symbol characters merge into one token, e.g. "&lt;=" stays together because
		/// both characters are symbols, unless ProcessAngleBrackets turns '&lt;' into a bracket.
		/// </summary>
		public string constSymbols = @"!@#$%^&*-=+<>|\?/`~";
		/// <summary>
		/// Consecutive terminators merge too, so ";;" is one token.
		/// </summary>
		public string constTerminators = @";:,";
		public string constDigits = @"0123456789";
		/// <summary>
		/// TypeOfChar checks this set before every other set, and each character in it becomes its
		/// own token.
		/// </summary>
		public string constAlwaysSeparate = @"";

		private void WriteToStream(Stream stream, byte[] buffer)
		{
			stream.Write(buffer, 0, buffer.Length);
		}

		public void SetAlwaysSeparate(string alwaysSeparate)
		{
			constAlwaysSeparate = alwaysSeparate;
		}

		public void SetSymbols(string symbols)
		{
			constSymbols = symbols;
		}

		public void SetTerminators(string terminators)
		{
			constTerminators = terminators;
		}

		#region Tokens Stream Format
/*
* RADEOTOK (short + buffer)
* Version : (1) double
* Token Number: (1) Long
* List Of Tokens (short + buffer)
*
* **/
		#endregion
		public void Save(Stream stream)
		{
			// Lengths are 16-bit values from BitConverter, so the byte order is that of the
			// machine; GetBufString reads the same layout back.
			byte[] h = Encoding.ASCII.GetBytes(StreamHeader);
			WriteToStream(stream, BitConverter.GetBytes((short)h.Length));
			WriteToStream(stream, h);

			WriteToStream(stream, BitConverter.GetBytes(StreamVersion));

			// Only token text is stored, so line and position data are lost and Load sets Pos to
			// 0.
			WriteToStream(stream, BitConverter.GetBytes((long)Tokens.Length));
			foreach(Token t in Tokens)
			{
				string s = t.Item;
				byte[] bt = Encoding.ASCII.GetBytes(s);
				WriteToStream(stream, BitConverter.GetBytes((short)bt.Length));
				WriteToStream(stream, bt);
			}

			stream.Flush();
		}

		/// <summary>
		/// Inserts into the working list only, not into Tokens.
		/// </summary>
		public void Prepend(string item)
		{
			Token t = new Token();
			t.Item = item;
			tokens.Insert(0, t);
		}

		/// <summary>
		/// Reads a 16-bit length at Pos, then that many ASCII bytes, and advances Pos past both. It
		/// returns null when no byte remains after the length field, e.g. a 10-byte buffer with Pos
		/// 8 and shortSize 2 gives 10 &gt;= 10.
		/// </summary>
		private string GetBufString(byte[] buffer, ref int Pos, int shortSize)
		{
			if (Pos + shortSize >= buffer.Length)
				return null;

			short ln = BitConverter.ToInt16(buffer, Pos);
			string ret = Encoding.ASCII.GetString(buffer, Pos+shortSize, ln);
			Pos += ln+shortSize;
			return ret;
		}

		public void Load(Stream stream)
		{
			// These sizes come out as 2, 8 and 8 bytes.
			int shortSize = BitConverter.GetBytes((short)0).Length;
			int longSize = BitConverter.GetBytes((long)0).Length;
			int doubleSize = BitConverter.GetBytes((double)0).Length;

			byte[] buffer = new byte[stream.Length];
			stream.Read(buffer, 0, (int)stream.Length);

			int Pos = 0;
			string s = GetBufString(buffer, ref Pos, shortSize);
			if (s != Tokenizer.StreamHeader)
				throw new ApplicationException("Unrecognized token stream buffer: " + s);

			double version = BitConverter.ToDouble(buffer, Pos);
			Pos += doubleSize;
			// Versions equal to or older than StreamVersion are accepted; only newer ones are
			// rejected.
			if (version > Tokenizer.StreamVersion)
				throw new ApplicationException("Unsupport token stream version: " + version);

			long count = BitConverter.ToInt64(buffer, Pos);
			Pos += longSize;

			tokens = new ArrayList((int)count);
			for(int i = 0; i < count; i++)
			{
				Token t = new Token();
				t.Item = GetBufString(buffer, ref Pos, shortSize);
				t.Pos = 0;
				// Entries that could not be read are dropped, so Tokens can end up shorter than
				// count.
				if (t.Item != null)
					tokens.Add(t);
			}

			Tokens = (Token[])tokens.ToArray(typeof(Token));
		}

		public void DebugWrite(string s)
		{
			// Nothing is written before the first token has been consumed.
			if (position == -1)
				return;
			string item = Tokens[position].Item;
			Console.WriteLine("Parser: " + s + " @ " + item);
		}

		public int Bookmark
		{
			get
			{
				return position;
			}
			set
			{
				if (DebugOutput)
					DebugWrite("Set Bookmark");
				// There is no lower bound, and Tokens.Length itself is allowed. Assigning a value
				// taken earlier from the getter puts the cursor back there.
				if (value > Tokens.Length)
					throw new ApplicationException("Bad Bookmark");
				position = value;
			}
		}

		// Searches for the next known token
		public void SkipToNext(string next)
		{
			string s = null;
			do
			{
				s = GetNext();
				// A backslash token makes the following token get skipped as well, so an escaped
				// occurrence of next does not match.
				if (s == @"\")
					Skip();
			} while((s != next) && (position < Tokens.Length) && !EOF());
			// When the input runs out without a match, MustBe throws unless the token after the
			// cursor equals next.
			if (s != next)
				MustBe(next);
		}

		public int CurrentLine { get {
				// Returns -1 before the first token is consumed.
				if (position > Tokens.Length || position == -1)
					return -1;
				Token t = Tokens[position];
				return t.Line;
			}
		}

		public int CurrentCharInLine { get {
				if (position > Tokens.Length || position == -1)
					return -1;
				Token t = Tokens[position];
				return t.Pos - t.LineStartPos;
			}
		}

		public int DebugGetLocationTokensBack = 10, DebugGetLocationTokensForward = 20;
		/// <summary>
		/// Shows up to DebugGetLocationTokensForward tokens, starting at most
		/// DebugGetLocationTokensBack tokens before the cursor. With position 3 it starts at index
		/// 0 and puts the marker before index 4, the next token to be read.
		/// </summary>
		public string DebugGetLocation { get {
				StringBuilder db = new StringBuilder();
				int pointer = position;
				if (pointer - DebugGetLocationTokensBack < 0)
				{
					pointer = 0;
				} else {
					pointer -= DebugGetLocationTokensBack;
				}

				for(int i = 0; i < DebugGetLocationTokensForward; i++)
				{
					if (pointer == Tokens.Length)
						return db.ToString();

					if (pointer == position + 1)
					{
						// we are here
						db.Append("<*HERE*>");
					}

					string a = Tokens[pointer].Item;
					// Index 0 means the token starts with a letter or digit, so it gets a
					// separating space.
					if (a.IndexOfAny("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz1234567890".ToCharArray()) == 0)
					{
						a = " " + a;
					}
					db.Append(a);
					pointer++;
				}
				return db.ToString();
			}
		}

		public string Peek()
		{
			int p = position + 1;
			// An empty string stands for the end of the tokens, so callers comparing against ""
			// treat the end as a match.
			if (p >= Tokens.Length)
				return "";
			return Tokens[p].Item;
		}

		public string Peek(int ahead)
		{
			// Peek(0) is the same as Peek().
			int p = position + ahead + 1;
			if (p >= Tokens.Length)
				return "";
			return Tokens[p].Item;
		}

		public bool NextIs(string s)
		{
			return Peek() == s;
		}

		public bool NextIsCI(string s)
		{
			// Both sides are upper-cased, so "End" matches "END".
			return Peek().ToUpper() == s.ToUpper();
		}

		public bool NextAre(params string[] list)
		{
			bool ret = true;
			int index = 0;
			foreach(string s in list)
			{
				// Compares list[i] with Peek(i) without moving the cursor; an empty list returns
				// true.
				ret &= Peek(index) == s;
				if (!ret)
					return false;
				index++;
			}
			return true;
		}

		public bool NextIs(params string[] list)
		{
			if (list == null)
				return false;
			for(int i = 0; i < list.Length; i++)
			{
				if (NextIs(list[i]))
					return true;
			}
			return false;
		}


		/// <summary>
		/// Joins tokens from startpos up to but not including endpos, each preceded by a space,
		/// e.g. tokens a, b, c with (0, 2) give " a b".
		/// </summary>
		public string GetSubString(int startpos, int endpos)
		{
			StringBuilder sb = new StringBuilder();
			for(int i = startpos; i < endpos; i++)
			{
				sb.Append(" ");
				sb.Append(Tokens[i].Item);
			}
			return sb.ToString();
		}

		public void BackOne()
		{
			if (DebugOutput)
				DebugWrite("BackOne");
			// There is no lower bound check.
			position--;
		}

		public void SkipOne()
		{
			if (DebugOutput)
				DebugWrite("SkipOne");
			// Goes through GetNext, so quote handling and HighestPosition updates apply.
			GetNext();
		}

		public void ResetPos()
		{
			position = -1;
		}

		// Check the next token is as expected, if not, throw exception, else, skip that token
		public void MustBe(string s)
		{
			if (!NextIs(s))
				throw new SyntaxException("Expected '" + s + "' but found '" + Peek() + "'", CurrentLine, CurrentCharInLine);
			SkipOne();
		}

		public bool IsNextNumber()
		{
			string p = Peek();
			if (p == "")
				return false;
			// Only the first character is tested, so a token such as "-5" does not count as a
			// number.
			return Char.IsNumber(p[0]);
		}

		public void MustBe(params string[] list)
		{
			// The whole sequence is checked before anything is consumed, so the cursor does not
			// move on failure.
			if (!NextAre(list))
			{
				throw new SyntaxException("Expected '" + string.Join(" ", list) + "' but found '" + Peek() + "'", CurrentLine, CurrentCharInLine);
			}
			Skip(list.Length);
		}

		public void Skip()
		{
			Skip(1);
		}

		// Skip over 'count' tokens
		public void Skip(int count)
		{
			// Each GetNext at the end returns "" without moving, so skipping past the end is
			// harmless.
			for(int i = 0; i < count; i++)
				GetNext();
		}

		// Get the next token
		public string GetNext()
		{
			return GetNext("");
		}

		public string GetNextRemoveQuotes()
		{
			string ret = GetNext();
			// Removes the first and last characters of a token that starts with a double quote,
			// e.g. "\"abc\"" becomes "abc".
			if (ret.StartsWith(@""""))
				return ret.Substring(1, ret.Length-2);
			else
				return ret;
		}

		// Gets the next token.  If the next token is a * and specialSymbol is *, it'll also return the next token ("/" if */ and "*" otherwise)
		public string GetNext(string specialSymbol)
		{
			try
			{
   				// At the last token the cursor stays put and "" is returned.
   				if (EOF())
					return "";

				// QuickParse already made each quoted string a single token, so tokens are stepped
				// plainly.
				if (wasQuickParse)
				{
					position++;
					return Tokens[position].Item;
				}

				// A quote that is a token of its own marks a quote, content, quote sequence. The
				// content is returned and the cursor ends on the closing quote, and a missing
				// closing quote throws.
				if ((NextIs("'") || NextIs("\"")) && ProcessQuotes)
				{
					position++;
					string str = GetNext();
					if (!NextIs("'") && !NextIs("\""))
						throw new SyntaxException("Expected closing quotes", CurrentLine, CurrentCharInLine);
					position++;
					return str;
				}

				position++;
				string ret = Tokens[position].Item;
				if (DebugOutput)
				{
					DebugWrite("Next is: " + ret);
				}

				// Joining consumes two tokens, and the following token is appended whatever it is.
				if (ret == specialSymbol && specialSymbol != "")
				{
					ret += GetNext("");
				}
				return ret;
			} finally {
   				if (position > HighestPosition)
					HighestPosition = position;
			}
		}

		// Returns True if there is no more tokens left
		public bool EOF()
		{
			// With no tokens, position -1 gives 0 == 0, so an empty tokenizer is at EOF from the
			// start.
			return (position + 1) == Tokens.Length;
		}
		#endregion

		public enum eCharTypes
		{
			ctSymbol,
			ctOpenBracket,
			ctCloseBracket,
			ctBracket,
			ctLetter,
			ctSpace,
			ctLiteralString,
			ctNumber,
			ctTerminator,
			ctAlwaysSeparate,
			/// <summary>
			/// Used only as the starting category in Read, so the first character differs from it
			/// and opens a token.
			/// </summary>
			ctNotSet
		};

		#region Private Helpers
		private eCharTypes TypeOfChar(char c, ref bool inLiteral)
		{
			bool isLiteral = false;
            if (ProcessDoubleQuotes)
				isLiteral |= c == '"';
            if (ProcessSingleQuotes)
				isLiteral |= c == '\'';
            // With ProcessQuotes off, no character starts or ends a literal, whatever the other
            // two flags say.
            if (!ProcessQuotes)
                isLiteral = false;
			
			if (isLiteral)
			{
				// Only a quote matching the opening one closes the literal; inside "it's" the
				// apostrophe falls through and stays literal text.
				if (inLiteral && c == LiteralControlChar)
				{
					inLiteral = false;
					LiteralControlChar = '^';
					return eCharTypes.ctLiteralString;
				}
				if (!inLiteral)
				{
					LiteralControlChar = c;
					inLiteral = true;
					return eCharTypes.ctLiteralString;
				}
			}

			if (inLiteral)
				return eCharTypes.ctLiteralString;
			
			// Characters outside every set below also end up as ctLetter, so digits, '.', '_' and
			// non-ASCII letters join words, e.g. "a.b1" is one token unless SeparateDigits is set.
			if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
				return eCharTypes.ctLetter;

			if (ProcessAngleBrackets)
			{
				if (c == '<')
					c = '(';
				if (c == '>')
					c = ')';
			}

			if (constAlwaysSeparate.IndexOf(c) >= 0)
				return eCharTypes.ctAlwaysSeparate;
			else if (constOpenBrackets.IndexOf(c) >= 0)
				return SeparateOpenCloseBrackets ? eCharTypes.ctOpenBracket : eCharTypes.ctBracket;
			else if (constCloseBrackets.IndexOf(c) >= 0)
				return SeparateOpenCloseBrackets ? eCharTypes.ctCloseBracket : eCharTypes.ctBracket;
			else if (constSymbols.IndexOf(c) >= 0)
				return eCharTypes.ctSymbol;
			else if (constSpaces.IndexOf(c) >= 0)
				return eCharTypes.ctSpace;
			else if (constTerminators.IndexOf(c) >= 0)
				return eCharTypes.ctTerminator;
			else if (SeparateDigits && constDigits.IndexOf(c) >= 0)
				return eCharTypes.ctNumber;
			else
				return eCharTypes.ctLetter;
		}
		#endregion

		#region Constructors
		public Tokenizer()
		{
		}

		public Tokenizer(ArrayList tokens)
		{
			Read(tokens);
		}

		public void Read(ArrayList tokens)
		{
			if (tokens.Count > 0)
			{
				// Only the first element is checked; if it is a Token, the whole list is cast to
				// Token[].
				if (tokens[0] is Token)
				{
					Tokens = (Token[])tokens.ToArray(typeof(Token));
					return;
				}
			}

			ArrayList list = new ArrayList();
			foreach(string s in tokens)
			{
				Token t = new Token();
				t.Item = s;
				// Wrapped strings get Pos -1, so GetLiteralText cannot be used on them.
				t.Pos = -1;
				list.Add(t);
			}
			Tokens = (Token[])list.ToArray(typeof(Token));
		}

		public Tokenizer(string str)
		{
			Read(str);
		}
		#endregion

		#region Extra Processing
		public void RemoveXMLComments()
		{
			ArrayList newList = new ArrayList();
			newList.Capacity = Tokens.Length;
			bool inComment = false;
			// A second tokenizer shares the same Token objects and walks them, and only tokens
			// read while outside a comment are kept. A comment starts at "<" followed by "!" and
			// ends after a token ending in "--" followed by ">".
			Tokenizer p = new Tokenizer(new ArrayList(Tokens));
			while(!p.EOF())
			{
				if (p.NextAre("<", "!"))
					inComment = true;
				if (p.Peek().EndsWith("--") && p.Peek(1) == ">")
				{
					// Both closing tokens are skipped here, so the GetNext below reads the first
					// token after the comment and keeps it.
					p.Skip(2);
					inComment = false;
				}
				p.GetNext();
				if (!inComment)
					newList.Add(p.Tokens[p.Bookmark]);
			}
			Tokens = (Token[])newList.ToArray(typeof(Token));
		}

		public void RemoveXQueryComments()
		{
			ArrayList newList = new ArrayList();
			newList.Capacity = Tokens.Length;
			bool inComment = false;
			Tokenizer p = new Tokenizer(new ArrayList(Tokens));
			// Copied so a lone quote token is handled the same way as in this instance.
			p.ProcessQuotes = this.ProcessQuotes;
            
			while(!p.EOF())
			{
				if (p.NextAre("(", ":"))
					inComment = true;
				if (p.Peek() == ":" && p.Peek(1) == ")")
				{
					p.Skip(2);
					inComment = false;
				}
				p.GetNext();
				if (!inComment)
					newList.Add(p.Tokens[p.Bookmark]);
			}
			Tokens = (Token[])newList.ToArray(typeof(Token));
		}

		public void RemoveCPPComments()
		{
			ArrayList newList = new ArrayList();
			newList.Capacity = Tokens.Length;
			bool inComment = false;
			foreach(Token t in Tokens)
			{
				if (!inComment)
				{
					if (t.Item.StartsWith(@"/*"))
						inComment = true;
					else if (!t.Item.StartsWith(@"//"))
						newList.Add(t);
				}
				if (t.Item.StartsWith(@"*/"))
					inComment = false;
			}
			Tokens = (Token[])newList.ToArray(typeof(Token));
		}

		public void RemovePoundComments()
		{
			ArrayList newList = new ArrayList();
			newList.Capacity = Tokens.Length;
			foreach(Token t in Tokens)
			{
				// Drops each token starting with '#', which Read produces as one token up to the
				// end of the line.
				if (!t.Item.StartsWith(@"#"))
					newList.Add(t);
			}
			Tokens = (Token[])newList.ToArray(typeof(Token));
		}

		public string GetLiteralText(int startBookmark, int endBookmark)
		{
			return GetLiteralText(startBookmark, endBookmark, 0);
		}

		public string GetLiteralText(int startBookmark, int endBookmark, int lastOffset)
		{
			if (startBookmark == -1)
				startBookmark = 0;
			if (startBookmark >= Tokens.Length || endBookmark >= Tokens.Length)
				throw new ApplicationException("Out of bounds");
			Token top = Tokens[startBookmark];
			// The slice runs from the start of the first token to the end of the last token plus
			// lastOffset. For tokens "a" at 0 and "bc" at 2, (0, 1, 0) gives end 4 and returns "a
			// bc", spacing included.
			int end = Tokens[endBookmark].Item.Length + Tokens[endBookmark].Pos + lastOffset;
			return originalText.Substring(top.Pos, end - top.Pos);
		}

		public string GetLiteralText(int startBookmark, int endBookmark, bool includePadding)
		{
			if (includePadding)
			{
				if (startBookmark == endBookmark)
					return "";
				
				if (startBookmark == -1)
					startBookmark = 0;
				if (startBookmark >= Tokens.Length || endBookmark >= Tokens.Length)
					throw new ApplicationException("Out of bounds");
				Token top = Tokens[startBookmark];
				Token bottom = Tokens[endBookmark];

				int start = 0;
				int end = Tokens[Tokens.Length-1].Pos + Tokens[Tokens.Length-1].Item.Length;

				if (startBookmark > 0)
				{
					Token previous = Tokens[startBookmark];
					start = previous.Pos + previous.Item.Length;
				}

				if (endBookmark < Tokens.Length-1)
				{
					Token next = Tokens[endBookmark];
					end = next.Pos;
				}

				return originalText.Substring(start, end - start);
			} else {
				return GetLiteralText(startBookmark, endBookmark);
			}
		}
		#endregion

		#region QuickParse
		bool wasQuickParse = false;
		public void QuickParse(string str)
		{
			bool replacedEscapes = false;
			// Makes GetNext step tokens plainly.
			wasQuickParse = true;
			if (str.Contains(@"\"""))
			{
				// Escaped quotes are swapped for a placeholder so Split('"') does not break on
				// them, and they are put back inside quoted parts.
				str = str.Replace(@"\""", "_Q$Q_");
				replacedEscapes = true;
			}
			// Parts alternate outside and inside quotes, starting outside, e.g. a="b c" gives
			// "a=", "b c" and "".
			string[] parts = str.Split('"');
			bool quote = false;
			tokens = new ArrayList();
			for(int i = 0; i < parts.Length; i++)
			{
				string rest = parts[i];
				string[] splits = null;
				if (quote)
				{
					if (replacedEscapes)
						rest = rest.Replace("_Q$Q_", @"\""");
					// A quoted part stays one token with its quotes put back.
					splits = new string[] { @"""" + rest + @"""" };
				} else {
					// The capture group keeps each operator as its own element, e.g. "x>=1" splits
					// into "x", ">", "", "=", "1".
					Regex r = new Regex(@"([\+\-\*\(\)\^\\\/\[\]\=\!\(\)\>\<\?\:\,\.])");
					splits = r.Split(rest);
				}
				for(int a = 0; a < splits.Length; a++)
				{
					string item = splits[a];
					item = item.Trim();
					if (item == "")
						continue;
					// ">", "<" or "!" followed, after skipping empty pieces, by "=" becomes one
					// token such as ">=", and a stays on the "=" so the for loop moves past it.
					// Otherwise a is restored.
					if (item == ">" || item == "<" || item == "!")
					{
						// last item was already added
						string next = null;
						int oldA = a;
						while(true)
						{
							a++;
							if (a < splits.Length)
								next = splits[a].Trim();
							else
								break;
							if (next == "" && a < splits.Length)
								continue;
							break;
						}
						if (next == "=")
						{
							item += next;
						} else {
							a = oldA;
						}
					}
					else if (item == "-")
					{
						// last item was already added
						string next = null;
						int oldA = a;
						while(true)
						{
							a++;
							if (a < splits.Length)
								next = splits[a].Trim();
							else
								break;
							if (next == "" && a < splits.Length)
								continue;
							break;
						}
						// A "-" whose next non-empty piece starts with a digit joins it, so "x -
						// 1" yields "x" and "-1".
						if (next != "" && next != null && Char.IsDigit(next[0]))
						{
							item += next;
						} else {
							a = oldA;
						}
					}
					
					Token t = new Token();
					t.Item = item;
					tokens.Add(t);
				}
				quote = !quote;
			}
			Tokens = (Token[])tokens.ToArray(typeof(Token));
		}
		#endregion

		#region Read
		public void Read(string str)
		{
			// Read environment
			char[] buffer = new char[Math.Max(64000, str.Length + 1)];
			int bufCount = 0;
			// Kept so GetLiteralText can slice the source by token Pos.
			originalText = str;
			tokens = new ArrayList();

			int pos = 0;
			int lineno = 1;
			int lnstartpos = 0;
			str.Trim();
			if (str == "")
			{
				Tokens = new Token[0];
			}
			else
			{
				// Initialize
				Token token = null;
				// The first character differs from ctNotSet, so AddToken runs and creates the
				// first pending token without storing anything.
				eCharTypes prevCatagory = eCharTypes.ctNotSet;
				char prevChar = '\0';
				bool inLiteral = false;
				bool inComment = false;
				int startpos = -1;

				// Takes the opening quote of the current literal; the inner loop below reads until
				// this character.
				char cLitChar = ' ';

				// Now tokenize the expression
				do
				{
					char c = str[pos];
					eCharTypes curCatagory = TypeOfChar(c, ref inLiteral);
					if (inLiteral)
						cLitChar = c;

					if (inComment)
						inLiteral = false;

					if (c == '\n')
					{
						lineno++;
						lnstartpos = pos;
					}

					if (pos < str.Length - 1)
					{
						// A '-' before a digit gets the digit's category, so "a -5" gives "a" and
						// "-5", while "a-5" stays one letter-category token.
						if (c == '-' && constDigits.IndexOf(str[pos + 1]) >= 0)
						{
							if (SeparateDigits)
								curCatagory = eCharTypes.ctNumber;
							else
								curCatagory = eCharTypes.ctLetter;
						}
					}

					if (prevChar == '/' && c == '/' && ProcessCPPComments && !inComment)
					{
						// found a comment
						// backup to start of the comment
						prevCatagory = eCharTypes.ctSpace;
						// The first slash is already in the buffer, so it is reset to "/" and the
						// second slash is appended in comment mode. The comment is then collected
						// up to the newline.
						bufCount = 1;
						buffer[0] = '/';

						startpos = pos;
						inComment = true;
					}

					// A '#' outside a literal starts a comment that runs to the end of the line.
					if (c == '#' && (ProcessCPPComments || ProcessPoundComments) && !inLiteral && !inComment)
						inComment = true;

					if (c == '\n' && inComment)
					{
						// Ends the comment token at the newline; the earlier newline check has
						// already counted the line.
						AddToken(ref token, startpos, lineno, lnstartpos, buffer, ref bufCount);
						startpos = pos;
						inComment = false;
						lnstartpos = pos;
					}

					if (inComment)
					{
						// we're in a comment, so chars will be placed in the pending token
						if (token != null)
						{
							// Comment characters are kept only once a pending token exists.
							buffer[bufCount++] = c;
						}
					} else {
						// if its not the same catagory create new token
						if (prevCatagory != curCatagory || prevCatagory == eCharTypes.ctBracket || prevCatagory == eCharTypes.ctOpenBracket || prevCatagory == eCharTypes.ctCloseBracket || prevCatagory == eCharTypes.ctAlwaysSeparate)
						{
							AddToken(ref token, startpos, lineno, lnstartpos, buffer, ref bufCount);
							startpos = pos;
							prevCatagory = curCatagory;
						}

						if (inLiteral)
						{
							// The whole quoted literal is read here in one pass, quotes included.
							// With ProcessEscapes the backslash is dropped and n, r and t become
							// control characters, so a quoted a\tb holds a tab.
							buffer[bufCount++] = c;
							pos++;
							if (pos < str.Length)
								c = str[pos];
							while (c != cLitChar)
							{
								char charToAdd = c;
								if (ProcessEscapes && c == '\\')
								{
									pos++;
									// The escaped character is taken as-is, so an escaped quote
									// does not end the loop.
									c = str[pos];
									charToAdd = c;
									if (charToAdd == '\\') // backslash is literal
										charToAdd = '\\';
									if (charToAdd == 'n') // newline
										charToAdd = '\n';
									if (charToAdd == 'r') // carriage return
										charToAdd = '\r';
									if (charToAdd == 't') // tab
										charToAdd = '\t';
								}
								buffer[bufCount++] = charToAdd;
								pos++;
								if (pos >= str.Length)
								{
									// An unclosed literal runs to the end of the text.
									break;
								}
								c = str[pos];
							}
							if (pos < str.Length)
							{
								buffer[bufCount++] = c;
							}
							// The closing quote was consumed here without TypeOfChar seeing it, so
							// the literal state is cleared by hand.
							inLiteral = false;
						} else if (prevCatagory != eCharTypes.ctSpace) {
							buffer[bufCount++] = c;
						}
					}
					if (pos < str.Length)
						prevChar = c;
					pos++;
				}  while (pos < str.Length);

				// Stores the last pending token, which has no category change after it to flush
				// it.
				if (token != null)
				{
					if (bufCount > 0)
						AddToken(ref token, startpos, lineno, lnstartpos, buffer, ref bufCount);
				}

				// tokens array list
				Tokens = (Token[])tokens.ToArray(typeof(Token));
			}
		}
		string originalText;
		/// <summary>
		/// Stores the pending token only if it has text, so runs of spaces produce nothing. It then
		/// starts a fresh pending token carrying the current line information.
		/// </summary>
		private void AddToken(ref Token token, int curPos, int curLine, int lineStartPos, char[] buffer, ref int bufCount)
		{
			if (token != null)
			{
				if (bufCount > 0)
				{
					token.Item = new string(buffer, 0, bufCount);
					token.Pos = curPos;
					tokens.Add(token);
				}
			}
			token = new Token();
			token.Line = curLine;
			token.LineStartPos = lineStartPos;
			bufCount = 0;
		}
		#endregion

		/// <summary>
		/// Replaces the text GetLiteralText slices, and token Pos values must be offsets into it.
		/// </summary>
		public void SetOriginalText(string text)
		{
			originalText = text;
		}
	};
}
