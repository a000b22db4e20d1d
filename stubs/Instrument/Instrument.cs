// Stand-in for the instrument at the far end of the serial line or USB pipe: the device itself
// can't be had here. Usage: Instrument TTY RULES. RULES holds one rule a line, REQUEST<TAB>REPLY,
// with \r, \n, \t and \xHH escapes; a REPLY of @FILE sends that file's bytes. When what arrived
// since the last reply contains the REQUEST of a rule (the first such rule in the file), the
// REPLY is sent and what arrived up to the end of the match is forgotten. What arrives is printed,
// escaped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Instrument
{
	public class Instrument
	{
		private static readonly Encoding Bytes = Encoding.GetEncoding(28591);
		private readonly List<KeyValuePair<string, string>> rules = new List<KeyValuePair<string, string>>();
		private readonly string folder;

		public Instrument(string rulesFile)
		{
			folder = Path.GetDirectoryName(Path.GetFullPath(rulesFile));
			foreach(string line in File.ReadAllLines(rulesFile, Bytes))
			{
				int tab = line.IndexOf('\t');
				if(tab > 0)
					rules.Add(new KeyValuePair<string, string>(Unescape(line.Substring(0, tab)), Unescape(line.Substring(tab + 1))));
			}
		}

		public static void Main(string[] args)
		{
			if(args.Length != 2)
			{
				Console.Error.WriteLine("usage: Instrument TTY RULES");
				Environment.Exit(2);
			}
			using(FileStream tty = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
				new Instrument(args[1]).Serve(tty, Console.Out);
		}

		/// <summary>
		/// Answers what arrives on the stream by the rules until the stream ends.
		/// </summary>
		public void Serve(Stream stream, TextWriter log)
		{
			string arrived = "";
			byte[] buffer = new byte[4096];
			int count;
			while((count = ReadSome(stream, buffer)) > 0)
			{
				string chunk = Bytes.GetString(buffer, 0, count);
				log.WriteLine(Escape(chunk));
				arrived += chunk;
				bool answered = true;
				while(answered)
				{
					answered = false;
					foreach(KeyValuePair<string, string> rule in rules)
					{
						int at = arrived.IndexOf(rule.Key, StringComparison.Ordinal);
						if(at < 0)
							continue;
						arrived = arrived.Substring(at + rule.Key.Length);
						byte[] reply = rule.Value.StartsWith("@") ? File.ReadAllBytes(Path.Combine(folder, rule.Value.Substring(1))) : Bytes.GetBytes(rule.Value);
						stream.Write(reply, 0, reply.Length);
						stream.Flush();
						answered = true;
						break;
					}
				}
			}
		}

		private static int ReadSome(Stream stream, byte[] buffer)
		{
			try
			{
				return stream.Read(buffer, 0, buffer.Length);
			}
			catch(IOException)
			{
				return 0;
			}
		}

		private static string Unescape(string text)
		{
			StringBuilder result = new StringBuilder();
			for(int i = 0; i < text.Length; ++i)
			{
				char c = text[i];
				if(c == '\\' && i + 1 < text.Length)
				{
					char next = text[++i];
					if(next == 'r') c = '\r';
					else if(next == 'n') c = '\n';
					else if(next == 't') c = '\t';
					else if(next == 'x' && i + 2 < text.Length)
					{
						c = (char)int.Parse(text.Substring(i + 1, 2), NumberStyles.HexNumber);
						i += 2;
					}
					else c = next;
				}
				result.Append(c);
			}
			return result.ToString();
		}

		public static string Escape(string text)
		{
			StringBuilder result = new StringBuilder();
			foreach(char c in text)
			{
				if(c == '\r') result.Append("\\r");
				else if(c == '\n') result.Append("\\n");
				else if(c == '\t') result.Append("\\t");
				else if(c == '\\') result.Append("\\\\");
				else if(c < ' ' || c > '~') result.AppendFormat("\\x{0:X2}", (int)c);
				else result.Append(c);
			}
			return result.ToString();
		}
	}
}
