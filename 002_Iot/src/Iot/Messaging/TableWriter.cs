using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Iot.Messaging {
	/// <summary>
	/// Writes and reads the JSON text in which AMQP values and tables are shown.
	/// Writing: Km/Kv open and close an object, Ky/KX an array, Z names the next member, g adds a
	/// value, T a named value, UW a value that is already JSON; C() gives the text.
	/// Reading: W(true) keeps the parsed tree, C(json) sets the text, Ka parses it. Paths such as
	/// "/json/value" or "/json/[2]/type" (the top value is named "json", "[n]" is the n-th child,
	/// counted from 1; a path without a leading "/" starts at the selected element) are tested
	/// with Ug, selected with n or Uh (Uh returns false instead of failing). Of the selected
	/// element KT gives the JSON text (strings keep their quotes; objects and arrays give "" unless
	/// ShowXTextForComplexElement is set), KC its source text with the member name ("name":value),
	/// J its kind, L the names of its children (array elements are named "[n]").
	/// Kinds (J, and the kind argument of g and T): 0 object, 1 array, 2 string, 3 number,
	/// 4 boolean, 5 null; g and T quote the value for kind 2, write "null" for kind 5 and write it
	/// as given for the others (6 = any JSON text).
	/// </summary>
	internal class TableWriter : ComponentBase {
		private class Node {
			public string Name;
			public int Kind;
			public int Start, End, NameStart;
			public List<Node> Children = new List<Node>();
		}

		private StringBuilder output = new StringBuilder();
		private List<bool> containers = new List<bool>(); // per open container: no member written yet
		private bool afterName;

		private string input = "";
		private int pos;
		private bool keepTree;
		private bool showXText;
		private Node document, current;

		public TableWriter(object owner, object syncObject) {
			SetSyncObject(syncObject);
		}

		protected internal override string HandleConfigSetting(FrameReader setting) {
			if (setting.B("ShowXTextForComplexElement")) {
				if (setting.Y()) return showXText ? "true" : "false";
				showXText = setting.U();
				return "";
			}
			return base.HandleConfigSetting(setting);
		}

		#region Writing

		public void Km() {
			BeginValue();
			output.Append('{');
			containers.Add(true);
		}

		public void Kv() {
			containers.RemoveAt(containers.Count - 1);
			output.Append('}');
		}

		public void Ky() {
			BeginValue();
			output.Append('[');
			containers.Add(true);
		}

		public void KX() {
			containers.RemoveAt(containers.Count - 1);
			output.Append(']');
		}

		public void Z(string name) {
			BeginValue();
			Quote(name);
			output.Append(':');
			afterName = true;
		}

		public void g(string value, int kind) {
			BeginValue();
			if (value == null || kind == 5) output.Append("null");
			else if (kind == 2) Quote(value);
			else output.Append(value);
		}

		public void T(string name, string value, int kind) {
			Z(name);
			g(value, kind);
		}

		public void UW(string json) {
			g(json, 6);
		}

		public string C() {
			return output.ToString();
		}

		private void BeginValue() {
			if (afterName) {
				afterName = false;
				return;
			}
			int last = containers.Count - 1;
			if (last < 0) return;
			if (!containers[last]) output.Append(',');
			containers[last] = false;
		}

		private void Quote(string value) {
			output.Append('"');
			foreach (char c in value) {
				switch (c) {
					case '"': output.Append("\\\""); break;
					case '\\': output.Append("\\\\"); break;
					case '\b': output.Append("\\b"); break;
					case '\f': output.Append("\\f"); break;
					case '\n': output.Append("\\n"); break;
					case '\r': output.Append("\\r"); break;
					case '\t': output.Append("\\t"); break;
					default:
						if (c < ' ') output.Append("\\u").Append(((int)c).ToString("x4"));
						else output.Append(c);
						break;
				}
			}
			output.Append('"');
		}

		#endregion

		#region Reading

		public void W(bool value) {
			keepTree = value;
		}

		public void C(string json) {
			input = json;
		}

		public void Ka() {
			pos = 0;
			Node root = ParseValue("json");
			SkipSpace();
			if (pos < input.Length) throw Invalid();
			document = current = null;
			if (!keepTree) return;
			document = new Node();
			document.Kind = -1;
			document.Children.Add(root);
			current = document;
		}

		public bool Ug(string path) {
			return Find(path) != null;
		}

		public bool Uh(string path) {
			Node node = Find(path);
			if (node == null) return false;
			current = node;
			return true;
		}

		public void n(string path) {
			Node node = Find(path);
			if (node == null) throw new AmqpException(202, "JSON element not found: " + path);
			current = node;
		}

		public string KT() {
			Node node = Selected();
			if (node.Kind <= 1 && !showXText) return "";
			return input.Substring(node.Start, node.End - node.Start);
		}

		public string KC() {
			Node node = Selected();
			return input.Substring(node.NameStart, node.End - node.NameStart);
		}

		public int J() {
			return Selected().Kind;
		}

		public NativeList L() {
			NativeList names = new NativeList();
			foreach (Node child in Selected().Children) names.Add(child.Name);
			return names;
		}

		/// <summary>The selected element; "/" (the document) stands for the top value.</summary>
		private Node Selected() {
			if (current == null) throw new AmqpException(202, "No JSON document has been parsed.");
			return current == document ? document.Children[0] : current;
		}

		private Node Find(string path) {
			if (document == null) return null;
			Node node = path.StartsWith("/") ? document : current;
			foreach (string part in path.Split('/')) {
				if (part.Length == 0) continue;
				Node next = null;
				if (part.StartsWith("[") && part.EndsWith("]")) {
					int index;
					if (int.TryParse(part.Substring(1, part.Length - 2), NumberStyles.None, CultureInfo.InvariantCulture, out index) && index >= 1 && index <= node.Children.Count)
						next = node.Children[index - 1];
				} else {
					foreach (Node child in node.Children) {
						if (child.Name == part) { next = child; break; }
					}
				}
				if (next == null) return null;
				node = next;
			}
			return node;
		}

		private Node ParseValue(string name) {
			SkipSpace();
			if (pos >= input.Length) throw Invalid();
			Node node = new Node();
			node.Name = name;
			node.Start = node.NameStart = pos;
			char c = input[pos];
			if (c == '{') {
				node.Kind = 0;
				pos++;
				SkipSpace();
				if (pos < input.Length && input[pos] == '}') pos++;
				else while (true) {
					SkipSpace();
					if (pos >= input.Length || input[pos] != '"') throw Invalid();
					int nameStart = pos;
					string member = ParseString();
					SkipSpace();
					if (pos >= input.Length || input[pos] != ':') throw Invalid();
					pos++;
					Node child = ParseValue(member);
					child.NameStart = nameStart;
					node.Children.Add(child);
					if (EndOfList('}')) break;
				}
			} else if (c == '[') {
				node.Kind = 1;
				pos++;
				SkipSpace();
				if (pos < input.Length && input[pos] == ']') pos++;
				else while (true) {
					node.Children.Add(ParseValue("[" + (node.Children.Count + 1) + "]"));
					if (EndOfList(']')) break;
				}
			} else if (c == '"') {
				node.Kind = 2;
				ParseString();
			} else if (c == 't' || c == 'f' || c == 'n') {
				string word = c == 't' ? "true" : c == 'f' ? "false" : "null";
				if (string.CompareOrdinal(input, pos, word, 0, word.Length) != 0) throw Invalid();
				node.Kind = c == 'n' ? 5 : 4;
				pos += word.Length;
			} else {
				while (pos < input.Length && "+-.0123456789eE".IndexOf(input[pos]) >= 0) pos++;
				double number;
				if (!double.TryParse(input.Substring(node.Start, pos - node.Start), NumberStyles.Float, CultureInfo.InvariantCulture, out number)) throw Invalid();
				node.Kind = 3;
			}
			node.End = pos;
			return node;
		}

		/// <summary>After a member or element: true at the closing bracket, false at a comma.</summary>
		private bool EndOfList(char close) {
			SkipSpace();
			if (pos >= input.Length) throw Invalid();
			char c = input[pos++];
			if (c == close) return true;
			if (c != ',') throw Invalid();
			return false;
		}

		/// <summary>Reads a quoted string at pos and returns its unescaped text.</summary>
		private string ParseString() {
			StringBuilder sb = new StringBuilder();
			pos++;
			while (true) {
				if (pos >= input.Length) throw Invalid();
				char c = input[pos++];
				if (c == '"') return sb.ToString();
				if (c != '\\') {
					sb.Append(c);
					continue;
				}
				if (pos >= input.Length) throw Invalid();
				c = input[pos++];
				switch (c) {
					case 'b': sb.Append('\b'); break;
					case 'f': sb.Append('\f'); break;
					case 'n': sb.Append('\n'); break;
					case 'r': sb.Append('\r'); break;
					case 't': sb.Append('\t'); break;
					case 'u':
						int code;
						if (pos + 4 > input.Length || !int.TryParse(input.Substring(pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) throw Invalid();
						sb.Append((char)code);
						pos += 4;
						break;
					default: sb.Append(c); break;
				}
			}
		}

		private void SkipSpace() {
			while (pos < input.Length && char.IsWhiteSpace(input[pos])) pos++;
		}

		private AmqpException Invalid() {
			return new AmqpException(202, "Invalid JSON at position " + pos + ".");
		}

		#endregion
	}
}
