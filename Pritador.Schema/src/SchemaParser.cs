// This is generated code by Pegasus (http://pegasus.codeplex.com).  Edit at your own risk.
// You must add a reference to 'Pegasus.Common' to compile this file.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Pritador.Schema
{
	using Pegasus.Common;

	[GeneratedCode("Pegasus", "4.1.0.0")]
	#region Parser
	public class SchemaParser
	{
		private Schema DefineSchema(string name, IEnumerable<SchemaField> fields, IEnumerable<SchemaAttribute> attributes)
		{
			Schema schema = new Schema(name, fields, attributes);
			DefineSchemaTypeId(name, false, schema);
			_schemas[name] = schema;
			return schema;
		}

		private SchemaTypeId DefineAnonymousSchema(bool isArray, IEnumerable<SchemaField> fields)
		{
			var anonymousSchema = new Schema(SchemaTypeId.AnonymousObjectId, fields, Enumerable.Empty<SchemaAttribute>());
			return new SchemaTypeId(SchemaTypeId.AnonymousObjectId, isArray) { NodeRef = anonymousSchema };
		}

		private SchemaTypeId DefineSchemaTypeId(string name, bool isArray, SchemaNode node)
		{
			if (!_typeIds.TryGetValue((name, isArray: false), out var typeId))
			{
				typeId = new SchemaTypeId(name, isArray: false);
				_typeIds[(name, isArray: false)] = typeId;
			}

			typeId.NodeRef ??= node;

			if (isArray is false) return typeId;

			if (!_typeIds.TryGetValue((name, isArray: true), out var arrayTypeId))
			{
				arrayTypeId = new SchemaTypeId(name, isArray: true);
				_typeIds[(name, isArray: true)] = arrayTypeId;
			}
			arrayTypeId.NodeRef ??= typeId.NodeRef;
			if (arrayTypeId.NodeRef == null) _unresolvedTypeIds.Add(arrayTypeId);

			return arrayTypeId;
		}

		private SchemaFile DefineSchemaFile(IEnumerable<SchemaNode> nodes)
		{
			foreach (var typeId in _unresolvedTypeIds)
			{
				typeId.NodeRef ??= _typeIds[(typeId.Name, isArray: false)].NodeRef;
			}

			return new SchemaFile(nodes);
		}

		private SchemaEnum DefineEnum(string name, string typeId, IEnumerable<SchemaEnumField> fields, IEnumerable<SchemaAttribute> attributes)
		{
			var type = DefineSchemaTypeId(typeId, false, null);
			var @enum = new SchemaEnum(name, type, fields, attributes);
			DefineSchemaTypeId(name, false, @enum);
			return @enum;
		}

		public SchemaFile Parse(string subject, string fileName = null)
		{
			Cursor cursor = new Cursor(subject, 0, fileName);
			return StartRuleHelper(cursor, Start, "Start").Value;
		}

		private IParseResult<SchemaFile> Start(ref Cursor cursor)
		{
			IParseResult<SchemaFile> result = null;
			Cursor start = cursor;
			if (_(ref cursor) != null)
			{
				Cursor elementStart = cursor;
				List<SchemaNode> elements = new List<SchemaNode>();
				while (true)
				{
					Cursor elementStart2 = cursor;
					if (elements.Count > 0)
					{
						if (_(ref cursor) == null)
						{
							break;
						}
					}
					IParseResult<SchemaNode> element = Node(ref cursor);
					if (element != null)
					{
						elements.Add(element.Value);
						continue;
					}
					cursor = elementStart2;
					break;
				}
				IParseResult<IList<SchemaNode>> nodes = ReturnHelper<IList<SchemaNode>>(elementStart, ref cursor, (Cursor state) => elements.AsReadOnly());
				IList<SchemaNode> nodes2 = ValueOrDefault(nodes);
				if (nodes != null && _(ref cursor) != null && EOF(ref cursor) != null)
				{
					result = ReturnHelper(start, ref cursor, (Cursor state) => DefineSchemaFile(nodes2));
				}
			}
			if (result == null)
			{
				cursor = start;
			}
			return result;
		}

		private IParseResult<SchemaNode> Node(ref Cursor cursor)
		{
			IParseResult<SchemaNode> result = null;
			if (result == null)
			{
				Cursor start = cursor;
				IParseResult<SchemaImport> node = Import(ref cursor);
				SchemaImport node2 = ValueOrDefault(node);
				if (node != null)
				{
					result = ReturnHelper<SchemaNode>(start, ref cursor, (Cursor state) => node2);
				}
				else
				{
					cursor = start;
				}
			}
			if (result == null)
			{
				Cursor start = cursor;
				IParseResult<SchemaEnum> node3 = Enum(ref cursor);
				SchemaEnum node4 = ValueOrDefault(node3);
				if (node3 != null)
				{
					result = ReturnHelper<SchemaNode>(start, ref cursor, (Cursor state) => node4);
				}
				else
				{
					cursor = start;
				}
			}
			if (result == null)
			{
				Cursor start = cursor;
				IParseResult<Schema> node5 = Schema(ref cursor);
				Schema node6 = ValueOrDefault(node5);
				if (node5 != null)
				{
					result = ReturnHelper<SchemaNode>(start, ref cursor, (Cursor state) => node6);
				}
				else
				{
					cursor = start;
				}
			}
			if (result == null)
			{
				Cursor start = cursor;
				IParseResult<SchemaComment> node7 = Comment(ref cursor);
				SchemaComment node8 = ValueOrDefault(node7);
				if (node7 != null)
				{
					result = ReturnHelper<SchemaNode>(start, ref cursor, (Cursor state) => node8);
				}
				else
				{
					cursor = start;
				}
			}
			return result;
		}

		private IParseResult<Schema> Schema(ref Cursor cursor)
		{
			IParseResult<Schema> result = null;
			Cursor start = cursor;
			IParseResult<IList<SchemaAttribute>> attributes = Attributes(ref cursor);
			IList<SchemaAttribute> attributes2 = ValueOrDefault(attributes);
			if (attributes != null && _(ref cursor) != null && ParseLiteral(ref cursor, "schema") != null && _(ref cursor) != null)
			{
				IParseResult<string> name = Ident(ref cursor);
				string name2 = ValueOrDefault(name);
				if (name != null && _(ref cursor) != null && ParseLiteral(ref cursor, "{") != null && _(ref cursor) != null)
				{
					Cursor elementStart = cursor;
					List<SchemaField> elements = new List<SchemaField>();
					while (true)
					{
						Cursor elementStart2 = cursor;
						if (elements.Count > 0)
						{
							if (_(ref cursor) == null)
							{
								break;
							}
						}
						IParseResult<SchemaField> element = Field(ref cursor);
						if (element != null)
						{
							elements.Add(element.Value);
							continue;
						}
						cursor = elementStart2;
						break;
					}
					IParseResult<IList<SchemaField>> fields = ReturnHelper<IList<SchemaField>>(elementStart, ref cursor, (Cursor state) => elements.AsReadOnly());
					IList<SchemaField> fields2 = ValueOrDefault(fields);
					if (fields != null && _(ref cursor) != null && ParseLiteral(ref cursor, "}") != null)
					{
						result = ReturnHelper(start, ref cursor, (Cursor state) => DefineSchema(name2, fields2, attributes2));
					}
				}
			}
			if (result == null)
			{
				cursor = start;
			}
			return result;
		}

		private IParseResult<SchemaEnum> Enum(ref Cursor cursor)
		{
			IParseResult<SchemaEnum> result = null;
			Cursor start = cursor;
			IParseResult<IList<SchemaAttribute>> attributes = Attributes(ref cursor);
			IList<SchemaAttribute> attributes2 = ValueOrDefault(attributes);
			if (attributes != null && _(ref cursor) != null && ParseLiteral(ref cursor, "enum") != null && _(ref cursor) != null)
			{
				IParseResult<string> name = Ident(ref cursor);
				string name2 = ValueOrDefault(name);
				if (name != null && _(ref cursor) != null && ParseLiteral(ref cursor, ":") != null && _(ref cursor) != null)
				{
					IParseResult<string> type = Ident(ref cursor);
					string type2 = ValueOrDefault(type);
					if (type != null && _(ref cursor) != null && ParseLiteral(ref cursor, "{") != null && _(ref cursor) != null)
					{
						Cursor elementStart = cursor;
						List<SchemaEnumField> elements = new List<SchemaEnumField>();
						while (true)
						{
							Cursor elementStart2 = cursor;
							if (elements.Count > 0)
							{
								if (_(ref cursor) == null)
								{
									break;
								}
							}
							IParseResult<SchemaEnumField> element = EnumField(ref cursor);
							if (element != null)
							{
								elements.Add(element.Value);
								continue;
							}
							cursor = elementStart2;
							break;
						}
						IParseResult<IList<SchemaEnumField>> fields = ReturnHelper<IList<SchemaEnumField>>(elementStart, ref cursor, (Cursor state) => elements.AsReadOnly());
						IList<SchemaEnumField> fields2 = ValueOrDefault(fields);
						if (fields != null && _(ref cursor) != null && ParseLiteral(ref cursor, "}") != null)
						{
							result = ReturnHelper(start, ref cursor, (Cursor state) => DefineEnum(name2, type2, fields2, attributes2));
						}
					}
				}
			}
			if (result == null)
			{
				cursor = start;
			}
			return result;
		}

		private IParseResult<SchemaEnumField> EnumField(ref Cursor cursor)
		{
			IParseResult<SchemaEnumField> result = null;
			Cursor start = cursor;
			IParseResult<IList<SchemaAttribute>> attributes = Attributes(ref cursor);
			IList<SchemaAttribute> attributes2 = ValueOrDefault(attributes);
			if (attributes != null && _(ref cursor) != null)
			{
				IParseResult<string> name = Ident(ref cursor);
				string name2 = ValueOrDefault(name);
				if (name != null && _(ref cursor) != null && ParseLiteral(ref cursor, "=") != null && _(ref cursor) != null)
				{
					IParseResult<object> value = Value(ref cursor);
					object value2 = ValueOrDefault(value);
					if (value != null)
					{
						result = ReturnHelper(start, ref cursor, (Cursor state) => new SchemaEnumField(name2, value2, attributes2));
					}
				}
			}
			if (result == null)
			{
				cursor = start;
			}
			return result;
		}

		private IParseResult<object> FieldValue(ref Cursor cursor)
		{
			IParseResult<object> result = null;
			Cursor start = cursor;
			if (ParseLiteral(ref cursor, "=") != null && _(ref cursor) != null)
			{
				IParseResult<object> value = Value(ref cursor);
				object value2 = ValueOrDefault(value);
				if (value != null)
				{
					result = ReturnHelper<object>(start, ref cursor, (Cursor state) => value2);
				}
			}
			if (result == null)
			{
				cursor = start;
			}
			return result;
		}

		private IParseResult<SchemaTypeId> TypeId(ref Cursor cursor)
		{
			IParseResult<SchemaTypeId> result = null;
			if (result == null)
			{
				Cursor start = cursor;
				IParseResult<string> name = Ident(ref cursor);
				string name2 = ValueOrDefault(name);
				if (name != null)
				{
					Cursor elementStart = cursor;
					List<string> elements = new List<string>();
					while (elements.Count < 1)
					{
						IParseResult<string> element = ParseLiteral(ref cursor, "[]");
						if (element != null)
						{
							elements.Add(element.Value);
							continue;
						}
						break;
					}
					IParseResult<IList<string>> array = ReturnHelper<IList<string>>(elementStart, ref cursor, (Cursor state) => elements.AsReadOnly());
					IList<string> array2 = ValueOrDefault(array);
					if (array != null)
					{
						result = ReturnHelper(start, ref cursor, (Cursor state) => DefineSchemaTypeId(name2, (array2.Count > 0), null));
					}
				}
				if (result == null)
				{
					cursor = start;
				}
			}
			if (result == null)
			{
				Cursor start = cursor;
				if (ParseLiteral(ref cursor, "{") != null && _(ref cursor) != null)
				{
					Cursor elementStart = cursor;
					List<SchemaField> elements = new List<SchemaField>();
					while (true)
					{
						Cursor elementStart2 = cursor;
						if (elements.Count > 0)
						{
							if (_(ref cursor) == null)
							{
								break;
							}
						}
						IParseResult<SchemaField> element = Field(ref cursor);
						if (element != null)
						{
							elements.Add(element.Value);
							continue;
						}
						cursor = elementStart2;
						break;
					}
					IParseResult<IList<SchemaField>> fields = ReturnHelper<IList<SchemaField>>(elementStart, ref cursor, (Cursor state) => elements.AsReadOnly());
					IList<SchemaField> fields2 = ValueOrDefault(fields);
					if (fields != null && _(ref cursor) != null && ParseLiteral(ref cursor, "}") != null)
					{
						Cursor elementStart3 = cursor;
						List<string> elements2 = new List<string>();
						while (elements2.Count < 1)
						{
							IParseResult<string> element2 = ParseLiteral(ref cursor, "[]");
							if (element2 != null)
							{
								elements2.Add(element2.Value);
								continue;
							}
							break;
						}
						IParseResult<IList<string>> array3 = ReturnHelper<IList<string>>(elementStart3, ref cursor, (Cursor state) => elements2.AsReadOnly());
						IList<string> array4 = ValueOrDefault(array3);
						if (array3 != null)
						{
							result = ReturnHelper(start, ref cursor, (Cursor state) => DefineAnonymousSchema((array4.Count > 0), fields2));
						}
					}
				}
				if (result == null)
				{
					cursor = start;
				}
			}
			return result;
		}

		private IParseResult<SchemaField> Field(ref Cursor cursor)
		{
			IParseResult<SchemaField> result = null;
			Cursor start = cursor;
			IParseResult<IList<SchemaAttribute>> attributes = Attributes(ref cursor);
			IList<SchemaAttribute> attributes2 = ValueOrDefault(attributes);
			if (attributes != null && _(ref cursor) != null)
			{
				IParseResult<string> name = Ident(ref cursor);
				string name2 = ValueOrDefault(name);
				if (name != null && _(ref cursor) != null)
				{
					Cursor elementStart = cursor;
					List<string> elements = new List<string>();
					while (elements.Count < 1)
					{
						IParseResult<string> element = ParseLiteral(ref cursor, "?");
						if (element != null)
						{
							elements.Add(element.Value);
							continue;
						}
						break;
					}
					IParseResult<IList<string>> opt = ReturnHelper<IList<string>>(elementStart, ref cursor, (Cursor state) => elements.AsReadOnly());
					IList<string> opt2 = ValueOrDefault(opt);
					if (opt != null && _(ref cursor) != null && ParseLiteral(ref cursor, ":") != null && _(ref cursor) != null)
					{
						IParseResult<SchemaTypeId> type = TypeId(ref cursor);
						SchemaTypeId type2 = ValueOrDefault(type);
						if (type != null && _(ref cursor) != null)
						{
							Cursor elementStart2 = cursor;
							List<object> elements2 = new List<object>();
							while (elements2.Count < 1)
							{
								IParseResult<object> element2 = FieldValue(ref cursor);
								if (element2 != null)
								{
									elements2.Add(element2.Value);
									continue;
								}
								break;
							}
							IParseResult<IList<object>> value = ReturnHelper<IList<object>>(elementStart2, ref cursor, (Cursor state) => elements2.AsReadOnly());
							IList<object> value2 = ValueOrDefault(value);
							if (value != null)
							{
								result = ReturnHelper(start, ref cursor, (Cursor state) => new SchemaField(name2, type2, (opt2.Count > 0), value2, attributes2));
							}
						}
					}
				}
			}
			if (result == null)
			{
				cursor = start;
			}
			return result;
		}

		private IParseResult<IList<SchemaAttribute>> Attributes(ref Cursor cursor)
		{
			IParseResult<IList<SchemaAttribute>> result = null;
			Cursor elementStart = cursor;
			List<SchemaAttribute> elements = new List<SchemaAttribute>();
			while (true)
			{
				Cursor elementStart2 = cursor;
				if (elements.Count > 0)
				{
					if (_(ref cursor) == null)
					{
						break;
					}
				}
				IParseResult<SchemaAttribute> element = Attribute(ref cursor);
				if (element != null)
				{
					elements.Add(element.Value);
					continue;
				}
				cursor = elementStart2;
				break;
			}
			result = ReturnHelper<IList<SchemaAttribute>>(elementStart, ref cursor, (Cursor state) => elements.AsReadOnly());
			return result;
		}

		private IParseResult<SchemaAttribute> Attribute(ref Cursor cursor)
		{
			IParseResult<SchemaAttribute> result = null;
			if (result == null)
			{
				Cursor start = cursor;
				if (ParseLiteral(ref cursor, "@") != null)
				{
					IParseResult<string> name = Ident(ref cursor);
					string name2 = ValueOrDefault(name);
					if (name != null && ParseLiteral(ref cursor, "(") != null)
					{
						Cursor elementStart = cursor;
						List<object> elements = new List<object>();
						while (true)
						{
							Cursor elementStart2 = cursor;
							if (elements.Count > 0)
							{
								if (Delimiter(ref cursor) == null)
								{
									break;
								}
							}
							IParseResult<object> element = Value(ref cursor);
							if (element != null)
							{
								elements.Add(element.Value);
								continue;
							}
							cursor = elementStart2;
							break;
						}
						IParseResult<IList<object>> values = ReturnHelper<IList<object>>(elementStart, ref cursor, (Cursor state) => elements.AsReadOnly());
						IList<object> values2 = ValueOrDefault(values);
						if (values != null && ParseLiteral(ref cursor, ")") != null)
						{
							result = ReturnHelper(start, ref cursor, (Cursor state) => new SchemaAttribute(name2, values2));
						}
					}
				}
				if (result == null)
				{
					cursor = start;
				}
			}
			if (result == null)
			{
				Cursor start = cursor;
				if (ParseLiteral(ref cursor, "@") != null)
				{
					IParseResult<string> name = Ident(ref cursor);
					string name2 = ValueOrDefault(name);
					if (name != null)
					{
						result = ReturnHelper(start, ref cursor, (Cursor state) => new SchemaAttribute(name2, null));
					}
				}
				if (result == null)
				{
					cursor = start;
				}
			}
			return result;
		}

		private IParseResult<SchemaImport> Import(ref Cursor cursor)
		{
			IParseResult<SchemaImport> result = null;
			Cursor start = cursor;
			if (ParseLiteral(ref cursor, "import") != null && _(ref cursor) != null)
			{
				IParseResult<string> path = String(ref cursor);
				string path2 = ValueOrDefault(path);
				if (path != null && _(ref cursor) != null)
				{
					result = ReturnHelper(start, ref cursor, (Cursor state) => new SchemaImport(path2));
				}
			}
			if (result == null)
			{
				cursor = start;
			}
			return result;
		}

		private IParseResult<SchemaComment> Comment(ref Cursor cursor)
		{
			IParseResult<SchemaComment> result = null;
			Cursor start = cursor;
			if (ParseLiteral(ref cursor, "//") != null && _(ref cursor) != null)
			{
				Cursor elementStart = cursor;
				List<string> elements = new List<string>();
				while (true)
				{
					IParseResult<string> element = ParseClass(ref cursor, "\r\r\n\n", true);
					if (element != null)
					{
						elements.Add(element.Value);
						continue;
					}
					break;
				}
				IParseResult<IList<string>> comment = ReturnHelper<IList<string>>(elementStart, ref cursor, (Cursor state) => elements.AsReadOnly());
				IList<string> comment2 = ValueOrDefault(comment);
				if (comment != null && _(ref cursor) != null)
				{
					result = ReturnHelper(start, ref cursor, (Cursor state) => new SchemaComment(string.Join("", comment2)));
				}
			}
			if (result == null)
			{
				cursor = start;
			}
			return result;
		}

		private IParseResult<IEnumerable<object>> Array(ref Cursor cursor)
		{
			IParseResult<IEnumerable<object>> result = null;
			Cursor start = cursor;
			if (ParseLiteral(ref cursor, "[") != null && _(ref cursor) != null)
			{
				Cursor elementStart = cursor;
				List<object> elements = new List<object>();
				while (true)
				{
					Cursor elementStart2 = cursor;
					if (elements.Count > 0)
					{
						if (Delimiter(ref cursor) == null)
						{
							break;
						}
					}
					IParseResult<object> element = Value(ref cursor);
					if (element != null)
					{
						elements.Add(element.Value);
						continue;
					}
					cursor = elementStart2;
					break;
				}
				IParseResult<IList<object>> values = ReturnHelper<IList<object>>(elementStart, ref cursor, (Cursor state) => elements.AsReadOnly());
				IList<object> values2 = ValueOrDefault(values);
				if (values != null && _(ref cursor) != null && ParseLiteral(ref cursor, "]") != null)
				{
					result = ReturnHelper<IEnumerable<object>>(start, ref cursor, (Cursor state) => values2);
				}
			}
			if (result == null)
			{
				cursor = start;
			}
			return result;
		}

		private IParseResult<long> Integer(ref Cursor cursor)
		{
			IParseResult<long> result = null;
			Cursor start = cursor;
			IParseResult<string> str = null;
			Cursor startCursor = cursor;
			Cursor elementStart = cursor;
			List<string> elements = new List<string>();
			while (elements.Count < 1)
			{
				IParseResult<string> element = ParseLiteral(ref cursor, "-");
				if (element != null)
				{
					elements.Add(element.Value);
					continue;
				}
				break;
			}
			IParseResult<IList<string>> sign = ReturnHelper<IList<string>>(elementStart, ref cursor, (Cursor state) => elements.AsReadOnly());
			if (sign != null)
			{
				IParseResult<IList<string>> digits = null;
				Cursor elementStart2 = cursor;
				List<string> elements2 = new List<string>();
				while (true)
				{
					IParseResult<string> element2 = ParseClass(ref cursor, "09");
					if (element2 != null)
					{
						elements2.Add(element2.Value);
						continue;
					}
					break;
				}
				if (!(elements2.Count < 1))
				{
					digits = ReturnHelper<IList<string>>(elementStart2, ref cursor, (Cursor state) => elements2.AsReadOnly());
				}
				else
				{
					cursor = elementStart2;
				}
				if (digits != null)
				{
					int len = cursor.Location - startCursor.Location;
					str = ReturnHelper(startCursor, ref cursor, (Cursor state) => state.Subject.Substring(startCursor.Location, len));
				}
				else
				{
					cursor = startCursor;
				}
			}
			else
			{
				cursor = startCursor;
			}
			string str3 = ValueOrDefault(str);
			if (str != null)
			{
				result = ReturnHelper(start, ref cursor, (Cursor state) => long.Parse(str3));
			}
			else
			{
				cursor = start;
			}
			return result;
		}

		private IParseResult<double> Real(ref Cursor cursor)
		{
			IParseResult<double> result = null;
			Cursor start = cursor;
			IParseResult<string> str = null;
			Cursor startCursor = cursor;
			IParseResult<IList<string>> whole = null;
			Cursor elementStart = cursor;
			List<string> elements = new List<string>();
			while (true)
			{
				IParseResult<string> element = ParseClass(ref cursor, "09");
				if (element != null)
				{
					elements.Add(element.Value);
					continue;
				}
				break;
			}
			if (!(elements.Count < 1))
			{
				whole = ReturnHelper<IList<string>>(elementStart, ref cursor, (Cursor state) => elements.AsReadOnly());
			}
			else
			{
				cursor = elementStart;
			}
			if (whole != null)
			{
				Cursor elementStart2 = cursor;
				List<string> elements2 = new List<string>();
				while (elements2.Count < 1)
				{
					IParseResult<string> element2 = null;
					Cursor startCursor2 = cursor;
					if (ParseLiteral(ref cursor, ".") != null)
					{
						IParseResult<IList<string>> fract2 = null;
						Cursor elementStart3 = cursor;
						List<string> elements3 = new List<string>();
						while (true)
						{
							IParseResult<string> element3 = ParseClass(ref cursor, "09");
							if (element3 != null)
							{
								elements3.Add(element3.Value);
								continue;
							}
							break;
						}
						if (!(elements3.Count < 1))
						{
							fract2 = ReturnHelper<IList<string>>(elementStart3, ref cursor, (Cursor state) => elements3.AsReadOnly());
						}
						else
						{
							cursor = elementStart3;
						}
						if (fract2 != null)
						{
							int len = cursor.Location - startCursor2.Location;
							element2 = ReturnHelper(startCursor2, ref cursor, (Cursor state) => state.Subject.Substring(startCursor2.Location, len));
						}
						else
						{
							cursor = startCursor2;
						}
					}
					else
					{
						cursor = startCursor2;
					}
					if (element2 != null)
					{
						elements2.Add(element2.Value);
						continue;
					}
					break;
				}
				IParseResult<IList<string>> fract = elements2.Count < 1 ? null : ReturnHelper<IList<string>>(elementStart2, ref cursor, (Cursor state) => elements2.AsReadOnly());
				if (fract != null)
				{
					int len = cursor.Location - startCursor.Location;
					str = ReturnHelper(startCursor, ref cursor, (Cursor state) => state.Subject.Substring(startCursor.Location, len));
				}
				else
				{
					cursor = startCursor;
				}
			}
			else
			{
				cursor = startCursor;
			}
			string str3 = ValueOrDefault(str);
			if (str != null)
			{
				result = ReturnHelper(start, ref cursor, (Cursor state) => double.Parse(str3, CultureInfo.InvariantCulture));
			}
			else
			{
				cursor = start;
			}
			return result;
		}

		private IParseResult<string> Ident(ref Cursor cursor)
		{
			IParseResult<string> result = null;
			Cursor start = cursor;
			IParseResult<string> str = null;
			Cursor startCursor = cursor;
			IParseResult<string> first = ParseClass(ref cursor, "azAZ");
			if (first != null)
			{
				Cursor elementStart = cursor;
				List<string> elements = new List<string>();
				while (true)
				{
					IParseResult<string> element = ParseClass(ref cursor, "azAZ09");
					if (element != null)
					{
						elements.Add(element.Value);
						continue;
					}
					break;
				}
				IParseResult<IList<string>> chars = ReturnHelper<IList<string>>(elementStart, ref cursor, (Cursor state) => elements.AsReadOnly());
				if (chars != null)
				{
					int len = cursor.Location - startCursor.Location;
					str = ReturnHelper(startCursor, ref cursor, (Cursor state) => state.Subject.Substring(startCursor.Location, len));
				}
				else
				{
					cursor = startCursor;
				}
			}
			else
			{
				cursor = startCursor;
			}
			string expr = ValueOrDefault(str);
			if (str != null)
			{
				result = ReturnHelper(start, ref cursor, (Cursor state) => expr);
			}
			else
			{
				cursor = start;
			}
			return result;
		}

		private IParseResult<string> String(ref Cursor cursor)
		{
			IParseResult<string> result = null;
			Cursor start = cursor;
			if (ParseLiteral(ref cursor, "'") != null)
			{
				Cursor elementStart = cursor;
				List<string> elements = new List<string>();
				while (true)
				{
					IParseResult<string> element = ParseClass(ref cursor, "''", true);
					if (element != null)
					{
						elements.Add(element.Value);
						continue;
					}
					break;
				}
				IParseResult<IList<string>> chars = ReturnHelper<IList<string>>(elementStart, ref cursor, (Cursor state) => elements.AsReadOnly());
				IList<string> chars2 = ValueOrDefault(chars);
				if (chars != null && ParseLiteral(ref cursor, "'") != null)
				{
					result = ReturnHelper(start, ref cursor, (Cursor state) => string.Join("", chars2));
				}
			}
			if (result == null)
			{
				cursor = start;
			}
			return result;
		}

		private IParseResult<object> Value(ref Cursor cursor)
		{
			IParseResult<object> result = null;
			if (result == null)
			{
				Cursor start = cursor;
				IParseResult<string> value = String(ref cursor);
				string value2 = ValueOrDefault(value);
				if (value != null)
				{
					result = ReturnHelper<object>(start, ref cursor, (Cursor state) => value2);
				}
				else
				{
					cursor = start;
				}
			}
			if (result == null)
			{
				Cursor start = cursor;
				IParseResult<double> value = Real(ref cursor);
				double value2 = ValueOrDefault(value);
				if (value != null)
				{
					result = ReturnHelper<object>(start, ref cursor, (Cursor state) => value2);
				}
				else
				{
					cursor = start;
				}
			}
			if (result == null)
			{
				Cursor start = cursor;
				IParseResult<long> value = Integer(ref cursor);
				long value2 = ValueOrDefault(value);
				if (value != null)
				{
					result = ReturnHelper<object>(start, ref cursor, (Cursor state) => value2);
				}
				else
				{
					cursor = start;
				}
			}
			if (result == null)
			{
				Cursor start = cursor;
				IParseResult<IEnumerable<object>> value = Array(ref cursor);
				IEnumerable<object> value2 = ValueOrDefault(value);
				if (value != null)
				{
					result = ReturnHelper<object>(start, ref cursor, (Cursor state) => value2);
				}
				else
				{
					cursor = start;
				}
			}
			if (result == null)
			{
				Cursor start = cursor;
				if (ParseLiteral(ref cursor, "null") != null)
				{
					result = ReturnHelper<object>(start, ref cursor, (Cursor state) => null);
				}
				else
				{
					cursor = start;
				}
			}
			if (result == null)
			{
				Cursor start = cursor;
				if (ParseLiteral(ref cursor, "true") != null)
				{
					result = ReturnHelper<object>(start, ref cursor, (Cursor state) => true);
				}
				else
				{
					cursor = start;
				}
			}
			if (result == null)
			{
				Cursor start = cursor;
				if (ParseLiteral(ref cursor, "false") != null)
				{
					result = ReturnHelper<object>(start, ref cursor, (Cursor state) => false);
				}
				else
				{
					cursor = start;
				}
			}
			return result;
		}

		private IParseResult<string> Delimiter(ref Cursor cursor)
		{
			IParseResult<string> result = null;
			Cursor startCursor0 = cursor;
			if (ParseLiteral(ref cursor, ",") != null && _(ref cursor) != null)
			{
				int len = cursor.Location - startCursor0.Location;
				result = ReturnHelper(startCursor0, ref cursor, (Cursor state) => state.Subject.Substring(startCursor0.Location, len));
			}
			else
			{
				cursor = startCursor0;
			}
			return result;
		}

		private IParseResult<IList<string>> _(ref Cursor cursor)
		{
			IParseResult<IList<string>> result = null;
			Cursor elementStart = cursor;
			List<string> elements = new List<string>();
			while (true)
			{
				IParseResult<string> element = ParseClass(ref cursor, "  \t\t\r\r\n\n");
				if (element != null)
				{
					elements.Add(element.Value);
					continue;
				}
				break;
			}
			result = ReturnHelper<IList<string>>(elementStart, ref cursor, (Cursor state) => elements.AsReadOnly());
			return result;
		}

		private IParseResult<string> EOF(ref Cursor cursor)
		{
			IParseResult<string> result = null;
			if (result == null)
			{
				Cursor start = cursor;
				IParseResult<string> any = ParseAny(ref cursor);
				if (any == null)
				{
					result = ReturnHelper(cursor, ref cursor, (Cursor state) => string.Empty);
				}
				else
				{
					cursor = start;
				}
			}
			if (result == null)
			{
				Cursor start = cursor;
				IParseResult<string> unexpected = ParseAny(ref cursor);
				string unexpected2 = ValueOrDefault(unexpected);
				if (unexpected != null)
				{
					throw ExceptionHelper(cursor, (Cursor state) => "Unexpected character '" + unexpected2 + "'.");
				}
				cursor = start;
			}
			return result;
		}

		private IParseResult<T> StartRuleHelper<T>(Cursor cursor, ParseDelegate<T> startRule, string ruleName)
		{
			var result = startRule(ref cursor);
			if (result == null)
				throw this.ExceptionHelper(cursor, _ => $"Failed to parse '{ruleName}'.");
			return result;
		}

		private IParseResult<string> ParseLiteral(ref Cursor cursor, string literal, bool ignoreCase = false)
		{
			if (cursor.Location + literal.Length <= cursor.Subject.Length)
			{
				string substr = cursor.Subject.Substring(cursor.Location, literal.Length);
				if (ignoreCase ? substr.Equals(literal, StringComparison.OrdinalIgnoreCase) : substr == literal)
				{
					Cursor next = cursor.Advance(substr.Length);
					IParseResult<string> result = this.ReturnHelper(cursor, ref next, _ => substr);
					cursor = next;
					return result;
				}
			}

			return null;
		}

		private IParseResult<string> ParseClass(ref Cursor cursor, string characterRanges, bool negated = false, bool ignoreCase = false)
		{
			if (cursor.Location + 1 <= cursor.Subject.Length)
			{
				char curChar = cursor.Subject[cursor.Location];
				bool matched = false;
				for (int i = 0; !matched && i < characterRanges.Length; i += 2)
				{
					matched = curChar >= characterRanges[i] && curChar <= characterRanges[i + 1];
				}

				if (!matched && ignoreCase && (Char.IsUpper(curChar) || Char.IsLower(curChar)))
				{
					string curCharString = curChar.ToString();

					// check lower case
					for (int i = 0; !matched && i < characterRanges.Length; i += 2)
					{
						char bottom = characterRanges[i];
						char top = characterRanges[i + 1];
						for (char c = bottom; !matched && c <= top; c++)
						{
							matched = (Char.IsUpper(c) || Char.IsLower(c)) && curCharString.Equals(c.ToString(), StringComparison.CurrentCultureIgnoreCase);
						}
					}
				}

				if (matched ^ negated)
				{
					Cursor next = cursor.Advance(1);
					string substr = cursor.Subject.Substring(cursor.Location, 1);
					IParseResult<string> result = this.ReturnHelper(cursor, ref next, _ => substr);
					cursor = next;
					return result;
				}
			}

			return null;
		}


		private IParseResult<string> ParseAny(ref Cursor cursor)
		{
			if (cursor.Location + 1 <= cursor.Subject.Length)
			{
				string substr = cursor.Subject.Substring(cursor.Location, 1);
				Cursor next = cursor.Advance(1);
				IParseResult<string> result = this.ReturnHelper(cursor, ref next, _ => substr);
				cursor = next;
				return result;
			}

			return null;
		}

		private IParseResult<T> ReturnHelper<T>(Cursor startCursor, ref Cursor endCursor, Func<Cursor, T> wrappedCode)
		{
			var value = wrappedCode(endCursor);
			var valueAsLexical = value as ILexical;
			if (valueAsLexical != null && valueAsLexical.StartCursor == null && valueAsLexical.EndCursor == null)
			{
				valueAsLexical.StartCursor = startCursor;
				valueAsLexical.EndCursor = endCursor;
			}

			return new ParseResult<T>(startCursor, endCursor, value);
		}

		private IParseResult<T> ParseHelper<T>(ref Cursor cursor, ParseDelegate<T> wrappedCode)
		{
			var startCursor = cursor;
			var result = wrappedCode(ref cursor);
			if (result == null)
			{
				cursor = startCursor;
				return null;
			}

			cursor = cursor.WithMutability(false);
			return result;
		}

		private Exception ExceptionHelper(Cursor cursor, Func<Cursor, string> wrappedCode)
		{
			var ret = new FormatException(wrappedCode(cursor));
			ret.Data["cursor"] = cursor;
			return ret;
		}

		private T ValueOrDefault<T>(IParseResult<T> result)
		{
			return result == null ? default(T) : result.Value;
		}

		private Dictionary<string, Schema> _schemas = new();
		private List<SchemaTypeId> _unresolvedTypeIds = new();
		private Dictionary<(string, bool), SchemaTypeId> _typeIds = new();
	}
	#endregion
}
