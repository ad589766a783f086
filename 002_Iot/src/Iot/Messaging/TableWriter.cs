using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Iot.Messaging {
	/// <summary>
	/// Writes and reads the JSON text in which AMQP values and tables are shown.
	/// Writing: WriteStartObject/WriteEndObject open and close an object, WriteStartArray/WriteEndArray an array, WritePropertyName names the next member, WriteValue adds a
	/// value, WriteProperty a named value, WriteRawValue a value that is already JSON; GetOutput() gives the text.
	/// Reading: SetKeepTree(true) keeps the parsed tree, SetInput(json) sets the text, Parse parses it. Paths such as
	/// "/json/value" or "/json/[2]/type" (the top value is named "json", "[n]" is the n-th child,
	/// counted from 1; a path without a leading "/" starts at the selected element) are tested
	/// with HasElement, selected with Select or TrySelect (TrySelect returns false instead of failing). Of the selected
	/// element GetText gives the JSON text (strings keep their quotes; objects and arrays give "" unless
	/// ShowXTextForComplexElement is set), GetMemberText its source text with the member name ("name":value),
	/// GetKind its kind, GetChildNames the names of its children (array elements are named "[n]").
	/// Kinds (GetKind, and the kind argument of WriteValue and WriteProperty): 0 object, 1 array, 2 string, 3 number,
	/// 4 boolean, 5 null; WriteValue and WriteProperty quote the value for kind 2, write "null" for kind 5 and write it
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
			if (setting.IsNamed("ShowXTextForComplexElement")) {
				if (setting.IsQuery()) return showXText ? "true" : "false";
				showXText = setting.GetBool();
				return "";
			}
			return base.HandleConfigSetting(setting);
		}

		#region Writing

		public void WriteStartObject() {
			BeginValue();
			output.Append('{');
			containers.Add(true);
		}

		public void WriteEndObject() {
			containers.RemoveAt(containers.Count - 1);
			output.Append('}');
		}

		public void WriteStartArray() {
			BeginValue();
			output.Append('[');
			containers.Add(true);
		}

		public void WriteEndArray() {
			containers.RemoveAt(containers.Count - 1);
			output.Append(']');
		}

		public void WritePropertyName(string name) {
			BeginValue();
			Quote(name);
			output.Append(':');
			afterName = true;
		}

		public void WriteValue(string value, int kind) {
			BeginValue();
			if (value == null || kind == 5) output.Append("null");
			else if (kind == 2) Quote(value);
			else output.Append(value);
		}

		public void WriteProperty(string name, string value, int kind) {
			WritePropertyName(name);
			WriteValue(value, kind);
		}

		public void WriteRawValue(string json) {
			WriteValue(json, 6);
		}

		public string GetOutput() {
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

		public void SetKeepTree(bool value) {
			keepTree = value;
		}

		public void SetInput(string json) {
			input = json;
		}

		public void Parse() {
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

		public bool HasElement(string path) {
			return Find(path) != null;
		}

		public bool TrySelect(string path) {
			Node node = Find(path);
			if (node == null) return false;
			current = node;
			return true;
		}

		public void Select(string path) {
			Node node = Find(path);
			if (node == null) throw new AmqpException(202, "JSON element not found: " + path);
			current = node;
		}

		public string GetText() {
			Node node = Selected();
			if (node.Kind <= 1 && !showXText) return "";
			return input.Substring(node.Start, node.End - node.Start);
		}

		public string GetMemberText() {
			Node node = Selected();
			return input.Substring(node.NameStart, node.End - node.NameStart);
		}

		public int GetKind() {
			return Selected().Kind;
		}

		public NativeList GetChildNames() {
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
