namespace Pritador.ExpressionEngine.Syntax
{
	using System;
	using System.CodeDom.Compiler;
	using System.Collections.Generic;
	using System.Globalization;
	using Pegasus.Common;
	using Pegasus.Common.Tracing;

	[GeneratedCode("Pegasus", "4.1.0.0")]
	public class ExpressionParser
	{
		public ITracer Tracer
		{
			get { return tracer; }
			set { tracer = value ?? NullTracer.Instance; }
		}

		public SyntaxTree Parse(string subject, string fileName = null)
		{
			var cursor = new Cursor(subject, 0, fileName);
			return this.StartRuleHelper(cursor, Start, "Start").Value;
		}

		public IdentifierExpressionSyntax ParseIdentifier(string subject, string fileName = null)
		{
			var cursor = new Cursor(subject, 0, fileName);
			return this.StartRuleHelper(cursor, Identifier, "Identifier").Value;
		}

		public ExpressionSyntax ParseExpression(string subject, string fileName = null)
		{
			var cursor = new Cursor(subject, 0, fileName);
			return this.StartRuleHelper(cursor, Expression, "Expression").Value;
		}

		// Identifier
		//   = value:([a-zA-Z] [a-zA-Z0-9_]*) { new IdentifierExpressionSyntax(value) }
		IParseResult<IdentifierExpressionSyntax> Identifier(ref Cursor cursor)
		{
			this.tracer.TraceRuleEnter("Identifier", cursor);
			IParseResult<IdentifierExpressionSyntax> _result = null;
			var old1 = cursor;
			IParseResult<string> text = null;
			var textStart = cursor;
			if (ParseClass(ref cursor, "azAZ", false, false) != null)
			{
				var restStart = cursor;
				var rest = new List<string>();
				while (true)
				{
					var ch = ParseClass(ref cursor, "azAZ09__", false, false);
					if (ch == null) break;
					rest.Add(ch.Value);
				}
				if (ReturnHelper<IList<string>>(restStart, ref cursor, state => rest.AsReadOnly()) != null)
				{
					int length = cursor.Location - textStart.Location;
					text = ReturnHelper(textStart, ref cursor, state => state.Subject.Substring(textStart.Location, length));
				}
				else
				{
					cursor = textStart;
				}
			}
			else
			{
				cursor = textStart;
			}
			var value = ValueOrDefault(text);
			if (text != null)
			{
				_result = ReturnHelper(old1, ref cursor, state => new IdentifierExpressionSyntax(string.Concat(value)));
			}
			else
			{
				cursor = old1;
			}
			this.tracer.TraceRuleExit("Identifier", cursor, _result);
			return _result;
		}

		// Number
		//   = value:([0-9]+ ("." [0-9]+)?) { new NumberLiteralExpressionSyntax(double.Parse(value)) }
		IParseResult<NumberLiteralExpressionSyntax> Number(ref Cursor cursor)
		{
			this.tracer.TraceRuleEnter("Number", cursor);
			IParseResult<NumberLiteralExpressionSyntax> _result = null;
			var old1 = cursor;
			IParseResult<string> text = null;
			var textStart = cursor;
			IParseResult<IList<string>> integerPart = null;
			var integerStart = cursor;
			var integerDigits = new List<string>();
			while (true)
			{
				var digit = ParseClass(ref cursor, "09", false, false);
				if (digit == null) break;
				integerDigits.Add(digit.Value);
			}
			if (integerDigits.Count >= 1)
			{
				integerPart = ReturnHelper<IList<string>>(integerStart, ref cursor, state => integerDigits.AsReadOnly());
			}
			else
			{
				cursor = integerStart;
			}
			if (integerPart != null)
			{
				// optional fraction
				var fractionsStart = cursor;
				var fractions = new List<string>();
				while (fractions.Count < 1)
				{
					IParseResult<string> fraction = null;
					var fractionStart = cursor;
					if (ParseLiteral(ref cursor, ".", false) != null)
					{
						IParseResult<IList<string>> fractionPart = null;
						var fractionDigitsStart = cursor;
						var fractionDigits = new List<string>();
						while (true)
						{
							var digit = ParseClass(ref cursor, "09", false, false);
							if (digit == null) break;
							fractionDigits.Add(digit.Value);
						}
						if (fractionDigits.Count >= 1)
						{
							fractionPart = ReturnHelper<IList<string>>(fractionDigitsStart, ref cursor, state => fractionDigits.AsReadOnly());
						}
						else
						{
							cursor = fractionDigitsStart;
						}
						if (fractionPart != null)
						{
							int fractionLength = cursor.Location - fractionStart.Location;
							fraction = ReturnHelper(fractionStart, ref cursor, state => state.Subject.Substring(fractionStart.Location, fractionLength));
						}
						else
						{
							cursor = fractionStart;
						}
					}
					else
					{
						cursor = fractionStart;
					}
					if (fraction == null) break;
					fractions.Add(fraction.Value);
				}
				if (ReturnHelper<IList<string>>(fractionsStart, ref cursor, state => fractions.AsReadOnly()) != null)
				{
					int length = cursor.Location - textStart.Location;
					text = ReturnHelper(textStart, ref cursor, state => state.Subject.Substring(textStart.Location, length));
				}
				else
				{
					cursor = textStart;
				}
			}
			else
			{
				cursor = textStart;
			}
			var value = ValueOrDefault(text);
			if (text != null)
			{
				_result = ReturnHelper(old1, ref cursor, state => new NumberLiteralExpressionSyntax(double.Parse(value, CultureInfo.InvariantCulture)));
			}
			else
			{
				cursor = old1;
			}
			this.tracer.TraceRuleExit("Number", cursor, _result);
			return _result;
		}

		// String
		//   = "\"" value:[^"]* "\"" { new StringLiteralExpressionSyntax(string.Concat(value)) }
		IParseResult<StringLiteralExpressionSyntax> String(ref Cursor cursor)
		{
			this.tracer.TraceRuleEnter("String", cursor);
			IParseResult<StringLiteralExpressionSyntax> _result = null;
			var old1 = cursor;
			if (ParseLiteral(ref cursor, "\"", false) != null)
			{
				var charsStart = cursor;
				var chars = new List<string>();
				while (true)
				{
					var ch = ParseClass(ref cursor, "\"\"", true, false);
					if (ch == null) break;
					chars.Add(ch.Value);
				}
				var content = ReturnHelper<IList<string>>(charsStart, ref cursor, state => chars.AsReadOnly());
				var value = ValueOrDefault(content);
				if (content != null && ParseLiteral(ref cursor, "\"", false) != null)
				{
					_result = ReturnHelper(old1, ref cursor, state => new StringLiteralExpressionSyntax(string.Concat(value)));
				}
				else
				{
					cursor = old1;
				}
			}
			else
			{
				cursor = old1;
			}
			this.tracer.TraceRuleExit("String", cursor, _result);
			return _result;
		}

		// Start
		//   = _ expr:Expression _ EOF { new SyntaxTree(expr) }
		IParseResult<SyntaxTree> Start(ref Cursor cursor)
		{
			this.tracer.TraceRuleEnter("Start", cursor);
			IParseResult<SyntaxTree> _result = null;
			var old1 = cursor;
			IParseResult<ExpressionSyntax> exprResult = null;
			if (@_(ref cursor) != null)
				exprResult = Expression(ref cursor);
			var expr = ValueOrDefault(exprResult);
			if (exprResult != null && @_(ref cursor) != null && EOF(ref cursor) != null)
			{
				_result = ReturnHelper(old1, ref cursor, state => new SyntaxTree(expr));
			}
			else
			{
				cursor = old1;
			}
			this.tracer.TraceRuleExit("Start", cursor, _result);
			return _result;
		}

		// PrimaryExpression
		//   = "(" _ expr:Expression _ ")" { expr }
		//   / String
		//   / Identifier
		//   / Number
		IParseResult<ExpressionSyntax> PrimaryExpression(ref Cursor cursor)
		{
			this.tracer.TraceRuleEnter("PrimaryExpression", cursor);
			IParseResult<ExpressionSyntax> _result = null;
			var key = new CacheKey("PrimaryExpression", cursor.StateKey, cursor.Location);
			if (storage.ContainsKey(key))
			{
				_result = (IParseResult<ExpressionSyntax>) storage[key];
				this.tracer.TraceCacheHit("PrimaryExpression", cursor, key, _result);
				if (_result != null)
					cursor = _result.EndCursor;
			}
			else
			{
				this.tracer.TraceCacheMiss("PrimaryExpression", cursor, key);

				if (_result == null)
				{
					var old1 = cursor;
					IParseResult<ExpressionSyntax> exprResult = null;
					if (ParseLiteral(ref cursor, "(", false) != null && @_(ref cursor) != null)
						exprResult = Expression(ref cursor);
					var expr = ValueOrDefault(exprResult);
					if (exprResult != null && @_(ref cursor) != null && ParseLiteral(ref cursor, ")", false) != null)
					{
						_result = ReturnHelper<ExpressionSyntax>(old1, ref cursor, state => expr);
					}
					else
					{
						cursor = old1;
					}
				}
				if (_result == null) _result = String(ref cursor);
				if (_result == null) _result = Identifier(ref cursor);
				if (_result == null) _result = Number(ref cursor);

				this.tracer.TraceInfo("PrimaryExpression", cursor, "Caching result.");
				storage[key] = _result;
			}
			this.tracer.TraceRuleExit("PrimaryExpression", cursor, _result);
			return _result;
		}

		// PostfixExpression
		//   = left:PostfixExpression _ "." _ name:Identifier { new PathExpressionSyntax(left, name) }
		//   / left:PostfixExpression _ "[" _ expr:Expression _ "]" { new IndexExpressionSyntax(left, expr) }
		//   / left:PostfixExpression _ ":" name:Identifier _ "(" _ parameters:Parameter<0,,","> _ ")" { new CallExpressionSyntax(name, left, parameters) }
		//   / PrimaryExpression
		IParseResult<ExpressionSyntax> PostfixExpression(ref Cursor cursor)
		{
			this.tracer.TraceRuleEnter("PostfixExpression", cursor);
			IParseResult<ExpressionSyntax> _result = null;
			var key = new CacheKey("PostfixExpression", cursor.StateKey, cursor.Location);
			if (storage.ContainsKey(key))
			{
				_result = (IParseResult<ExpressionSyntax>) storage[key];
				this.tracer.TraceCacheHit("PostfixExpression", cursor, key, _result);
				if (_result != null)
					cursor = _result.EndCursor;
			}
			else
			{
				this.tracer.TraceCacheMiss("PostfixExpression", cursor, key);
				this.tracer.TraceInfo("PostfixExpression", cursor, "Seeding left-recursion with an unsuccessful match.");
				storage[key] = null;
				var start = cursor;
				while (true)
				{
					IParseResult<ExpressionSyntax> next = null;

					if (next == null)
					{
						var old1 = cursor;
						var leftResult = PostfixExpression(ref cursor);
						var left = ValueOrDefault(leftResult);
						IParseResult<IdentifierExpressionSyntax> nameResult = null;
						if (leftResult != null && @_(ref cursor) != null && ParseLiteral(ref cursor, ".", false) != null && @_(ref cursor) != null)
							nameResult = Identifier(ref cursor);
						var name = ValueOrDefault(nameResult);
						if (nameResult != null)
						{
							next = ReturnHelper<ExpressionSyntax>(old1, ref cursor, state => new PathExpressionSyntax(left, name));
						}
						else
						{
							cursor = old1;
						}
					}

					if (next == null)
					{
						var old2 = cursor;
						var leftResult = PostfixExpression(ref cursor);
						var left = ValueOrDefault(leftResult);
						IParseResult<ExpressionSyntax> exprResult = null;
						if (leftResult != null && @_(ref cursor) != null && ParseLiteral(ref cursor, "[", false) != null && @_(ref cursor) != null)
							exprResult = Expression(ref cursor);
						var expr = ValueOrDefault(exprResult);
						if (exprResult != null && @_(ref cursor) != null && ParseLiteral(ref cursor, "]", false) != null)
						{
							next = ReturnHelper<ExpressionSyntax>(old2, ref cursor, state => new IndexExpressionSyntax(left, expr));
						}
						else
						{
							cursor = old2;
						}
					}

					if (next == null)
					{
						var old3 = cursor;
						var leftResult = PostfixExpression(ref cursor);
						var left = ValueOrDefault(leftResult);
						IParseResult<IdentifierExpressionSyntax> nameResult = null;
						if (leftResult != null && @_(ref cursor) != null && ParseLiteral(ref cursor, ":", false) != null)
							nameResult = Identifier(ref cursor);
						var name = ValueOrDefault(nameResult);
						IParseResult<IList<ExpressionSyntax>> parametersResult = null;
						if (nameResult != null && @_(ref cursor) != null && ParseLiteral(ref cursor, "(", false) != null && @_(ref cursor) != null)
						{
							var listStart = cursor;
							var items = new List<ExpressionSyntax>();
							while (true)
							{
								var itemStart = cursor;
								if (items.Count > 0 && ParseLiteral(ref cursor, ",", false) == null) break;
								var item = Parameter(ref cursor);
								if (item == null)
								{
									cursor = itemStart;
									break;
								}
								items.Add(item.Value);
							}
							parametersResult = ReturnHelper<IList<ExpressionSyntax>>(listStart, ref cursor, state => items.AsReadOnly());
						}
						var parameters = ValueOrDefault(parametersResult);
						if (parametersResult != null && @_(ref cursor) != null && ParseLiteral(ref cursor, ")", false) != null)
						{
							next = ReturnHelper<ExpressionSyntax>(old3, ref cursor, state => new CallExpressionSyntax(name, left, parameters));
						}
						else
						{
							cursor = old3;
						}
					}
					if (next == null) next = PrimaryExpression(ref cursor);

					if (next == null || (_result != null && _result.EndCursor.Location >= next.EndCursor.Location))
					{
						this.tracer.TraceInfo("PostfixExpression", cursor, "No forward progress made, current cache entry will be kept.");
						break;
					}

					this.tracer.TraceInfo("PostfixExpression", cursor, "Caching result and retrying.");
					storage[key] = _result = next;
					cursor = start;
				}
				if (_result != null)
					cursor = _result.EndCursor;
			}
			this.tracer.TraceRuleExit("PostfixExpression", cursor, _result);
			return _result;
		}

		// Parameter
		//   = _ expr:Expression _ { expr }
		IParseResult<ExpressionSyntax> Parameter(ref Cursor cursor)
		{
			this.tracer.TraceRuleEnter("Parameter", cursor);
			IParseResult<ExpressionSyntax> _result = null;
			var old1 = cursor;
			IParseResult<ExpressionSyntax> exprResult = null;
			if (@_(ref cursor) != null)
				exprResult = Expression(ref cursor);
			var expr = ValueOrDefault(exprResult);
			if (exprResult != null && @_(ref cursor) != null)
			{
				_result = ReturnHelper<ExpressionSyntax>(old1, ref cursor, state => expr);
			}
			else
			{
				cursor = old1;
			}
			this.tracer.TraceRuleExit("Parameter", cursor, _result);
			return _result;
		}

		// Expression
		//   = AdditiveExpression
		IParseResult<ExpressionSyntax> Expression(ref Cursor cursor)
		{
			this.tracer.TraceRuleEnter("Expression", cursor);
			IParseResult<ExpressionSyntax> _result = null;
			var key = new CacheKey("Expression", cursor.StateKey, cursor.Location);
			if (storage.ContainsKey(key))
			{
				_result = (IParseResult<ExpressionSyntax>) storage[key];
				this.tracer.TraceCacheHit("Expression", cursor, key, _result);
				if (_result != null)
					cursor = _result.EndCursor;
			}
			else
			{
				this.tracer.TraceCacheMiss("Expression", cursor, key);

				_result = AdditiveExpression(ref cursor);

				this.tracer.TraceInfo("Expression", cursor, "Caching result.");
				storage[key] = _result;
			}
			this.tracer.TraceRuleExit("Expression", cursor, _result);
			return _result;
		}

		// AdditiveExpression
		//   = left:AdditiveExpression _ "+" _ right:MultiplicativeExpression { new ArithmeticExpressionSyntax(ArithmeticOperator.Add, left, right) }
		//   / left:AdditiveExpression _ "-" _ right:MultiplicativeExpression { new ArithmeticExpressionSyntax(ArithmeticOperator.Subtract, left, right) }
		//   / MultiplicativeExpression
		IParseResult<ExpressionSyntax> AdditiveExpression(ref Cursor cursor)
		{
			this.tracer.TraceRuleEnter("AdditiveExpression", cursor);
			IParseResult<ExpressionSyntax> _result = null;
			var key = new CacheKey("AdditiveExpression", cursor.StateKey, cursor.Location);
			if (storage.ContainsKey(key))
			{
				_result = (IParseResult<ExpressionSyntax>) storage[key];
				this.tracer.TraceCacheHit("AdditiveExpression", cursor, key, _result);
				if (_result != null)
					cursor = _result.EndCursor;
			}
			else
			{
				this.tracer.TraceCacheMiss("AdditiveExpression", cursor, key);
				this.tracer.TraceInfo("AdditiveExpression", cursor, "Seeding left-recursion with an unsuccessful match.");
				storage[key] = null;
				var start = cursor;
				while (true)
				{
					IParseResult<ExpressionSyntax> next = null;

					if (next == null)
					{
						var old1 = cursor;
						var leftResult = AdditiveExpression(ref cursor);
						var left = ValueOrDefault(leftResult);
						IParseResult<ExpressionSyntax> rightResult = null;
						if (leftResult != null && @_(ref cursor) != null && ParseLiteral(ref cursor, "+", false) != null && @_(ref cursor) != null)
							rightResult = MultiplicativeExpression(ref cursor);
						var right = ValueOrDefault(rightResult);
						if (rightResult != null)
						{
							next = ReturnHelper<ExpressionSyntax>(old1, ref cursor, state => new ArithmeticExpressionSyntax(ArithmeticOperator.Add, left, right));
						}
						else
						{
							cursor = old1;
						}
					}

					if (next == null)
					{
						var old2 = cursor;
						var leftResult = AdditiveExpression(ref cursor);
						var left = ValueOrDefault(leftResult);
						IParseResult<ExpressionSyntax> rightResult = null;
						if (leftResult != null && @_(ref cursor) != null && ParseLiteral(ref cursor, "-", false) != null && @_(ref cursor) != null)
							rightResult = MultiplicativeExpression(ref cursor);
						var right = ValueOrDefault(rightResult);
						if (rightResult != null)
						{
							next = ReturnHelper<ExpressionSyntax>(old2, ref cursor, state => new ArithmeticExpressionSyntax(ArithmeticOperator.Subtract, left, right));
						}
						else
						{
							cursor = old2;
						}
					}
					if (next == null) next = MultiplicativeExpression(ref cursor);

					if (next == null || (_result != null && _result.EndCursor.Location >= next.EndCursor.Location))
					{
						this.tracer.TraceInfo("AdditiveExpression", cursor, "No forward progress made, current cache entry will be kept.");
						break;
					}

					this.tracer.TraceInfo("AdditiveExpression", cursor, "Caching result and retrying.");
					storage[key] = _result = next;
					cursor = start;
				}
				if (_result != null)
					cursor = _result.EndCursor;
			}
			this.tracer.TraceRuleExit("AdditiveExpression", cursor, _result);
			return _result;
		}

		// MultiplicativeExpression
		//   = left:MultiplicativeExpression _ "*" _ right:PowerExpression { new ArithmeticExpressionSyntax(ArithmeticOperator.Multiply, left, right) }
		//   / left:MultiplicativeExpression _ "/" _ right:PowerExpression { new ArithmeticExpressionSyntax(ArithmeticOperator.Divide, left, right) }
		//   / left:MultiplicativeExpression _ "%" _ right:PowerExpression { new ArithmeticExpressionSyntax(ArithmeticOperator.Modulus, left, right) }
		//   / PowerExpression
		IParseResult<ExpressionSyntax> MultiplicativeExpression(ref Cursor cursor)
		{
			this.tracer.TraceRuleEnter("MultiplicativeExpression", cursor);
			IParseResult<ExpressionSyntax> _result = null;
			var key = new CacheKey("MultiplicativeExpression", cursor.StateKey, cursor.Location);
			if (storage.ContainsKey(key))
			{
				_result = (IParseResult<ExpressionSyntax>) storage[key];
				this.tracer.TraceCacheHit("MultiplicativeExpression", cursor, key, _result);
				if (_result != null)
					cursor = _result.EndCursor;
			}
			else
			{
				this.tracer.TraceCacheMiss("MultiplicativeExpression", cursor, key);
				this.tracer.TraceInfo("MultiplicativeExpression", cursor, "Seeding left-recursion with an unsuccessful match.");
				storage[key] = null;
				var start = cursor;
				while (true)
				{
					IParseResult<ExpressionSyntax> next = null;

					if (next == null)
					{
						var old1 = cursor;
						var leftResult = MultiplicativeExpression(ref cursor);
						var left = ValueOrDefault(leftResult);
						IParseResult<ExpressionSyntax> rightResult = null;
						if (leftResult != null && @_(ref cursor) != null && ParseLiteral(ref cursor, "*", false) != null && @_(ref cursor) != null)
							rightResult = PowerExpression(ref cursor);
						var right = ValueOrDefault(rightResult);
						if (rightResult != null)
						{
							next = ReturnHelper<ExpressionSyntax>(old1, ref cursor, state => new ArithmeticExpressionSyntax(ArithmeticOperator.Multiply, left, right));
						}
						else
						{
							cursor = old1;
						}
					}

					if (next == null)
					{
						var old2 = cursor;
						var leftResult = MultiplicativeExpression(ref cursor);
						var left = ValueOrDefault(leftResult);
						IParseResult<ExpressionSyntax> rightResult = null;
						if (leftResult != null && @_(ref cursor) != null && ParseLiteral(ref cursor, "/", false) != null && @_(ref cursor) != null)
							rightResult = PowerExpression(ref cursor);
						var right = ValueOrDefault(rightResult);
						if (rightResult != null)
						{
							next = ReturnHelper<ExpressionSyntax>(old2, ref cursor, state => new ArithmeticExpressionSyntax(ArithmeticOperator.Divide, left, right));
						}
						else
						{
							cursor = old2;
						}
					}

					if (next == null)
					{
						var old3 = cursor;
						var leftResult = MultiplicativeExpression(ref cursor);
						var left = ValueOrDefault(leftResult);
						IParseResult<ExpressionSyntax> rightResult = null;
						if (leftResult != null && @_(ref cursor) != null && ParseLiteral(ref cursor, "%", false) != null && @_(ref cursor) != null)
							rightResult = PowerExpression(ref cursor);
						var right = ValueOrDefault(rightResult);
						if (rightResult != null)
						{
							next = ReturnHelper<ExpressionSyntax>(old3, ref cursor, state => new ArithmeticExpressionSyntax(ArithmeticOperator.Modulus, left, right));
						}
						else
						{
							cursor = old3;
						}
					}
					if (next == null) next = PowerExpression(ref cursor);

					if (next == null || (_result != null && _result.EndCursor.Location >= next.EndCursor.Location))
					{
						this.tracer.TraceInfo("MultiplicativeExpression", cursor, "No forward progress made, current cache entry will be kept.");
						break;
					}

					this.tracer.TraceInfo("MultiplicativeExpression", cursor, "Caching result and retrying.");
					storage[key] = _result = next;
					cursor = start;
				}
				if (_result != null)
					cursor = _result.EndCursor;
			}
			this.tracer.TraceRuleExit("MultiplicativeExpression", cursor, _result);
			return _result;
		}

		// PowerExpression
		//   = left:UnaryExpression _ "**" _ right:PowerExpression { new ArithmeticExpressionSyntax(ArithmeticOperator.Power, left, right) }
		//   / UnaryExpression
		IParseResult<ExpressionSyntax> PowerExpression(ref Cursor cursor)
		{
			this.tracer.TraceRuleEnter("PowerExpression", cursor);
			IParseResult<ExpressionSyntax> _result = null;
			var old1 = cursor;
			var leftResult = UnaryExpression(ref cursor);
			var left = ValueOrDefault(leftResult);
			IParseResult<ExpressionSyntax> rightResult = null;
			if (leftResult != null && @_(ref cursor) != null && ParseLiteral(ref cursor, "**", false) != null && @_(ref cursor) != null)
				rightResult = PowerExpression(ref cursor);
			var right = ValueOrDefault(rightResult);
			if (rightResult != null)
			{
				_result = ReturnHelper<ExpressionSyntax>(old1, ref cursor, state => new ArithmeticExpressionSyntax(ArithmeticOperator.Power, left, right));
			}
			else
			{
				cursor = old1;
			}
			if (_result == null) _result = UnaryExpression(ref cursor);
			this.tracer.TraceRuleExit("PowerExpression", cursor, _result);
			return _result;
		}

		// UnaryExpression
		//   = "-" _ expr:UnaryExpression { new UnaryExpressionSyntax(UnaryOperator.Negative, expr) }
		//   / "+" _ expr:UnaryExpression { new UnaryExpressionSyntax(UnaryOperator.Positive, expr) }
		//   / PostfixExpression
		IParseResult<ExpressionSyntax> UnaryExpression(ref Cursor cursor)
		{
			this.tracer.TraceRuleEnter("UnaryExpression", cursor);
			IParseResult<ExpressionSyntax> _result = null;
			var key = new CacheKey("UnaryExpression", cursor.StateKey, cursor.Location);
			if (storage.ContainsKey(key))
			{
				_result = (IParseResult<ExpressionSyntax>) storage[key];
				this.tracer.TraceCacheHit("UnaryExpression", cursor, key, _result);
				if (_result != null)
					cursor = _result.EndCursor;
			}
			else
			{
				this.tracer.TraceCacheMiss("UnaryExpression", cursor, key);

				if (_result == null)
				{
					var old1 = cursor;
					IParseResult<ExpressionSyntax> exprResult = null;
					if (ParseLiteral(ref cursor, "-", false) != null && @_(ref cursor) != null)
						exprResult = UnaryExpression(ref cursor);
					var expr = ValueOrDefault(exprResult);
					if (exprResult != null)
					{
						_result = ReturnHelper<ExpressionSyntax>(old1, ref cursor, state => new UnaryExpressionSyntax(UnaryOperator.Negative, expr));
					}
					else
					{
						cursor = old1;
					}
				}

				if (_result == null)
				{
					var old2 = cursor;
					IParseResult<ExpressionSyntax> exprResult = null;
					if (ParseLiteral(ref cursor, "+", false) != null && @_(ref cursor) != null)
						exprResult = UnaryExpression(ref cursor);
					var expr = ValueOrDefault(exprResult);
					if (exprResult != null)
					{
						_result = ReturnHelper<ExpressionSyntax>(old2, ref cursor, state => new UnaryExpressionSyntax(UnaryOperator.Positive, expr));
					}
					else
					{
						cursor = old2;
					}
				}
				if (_result == null) _result = PostfixExpression(ref cursor);

				this.tracer.TraceInfo("UnaryExpression", cursor, "Caching result.");
				storage[key] = _result;
			}
			this.tracer.TraceRuleExit("UnaryExpression", cursor, _result);
			return _result;
		}

		// _ = [ \t\r\n]*
		IParseResult<IList<string>> @_(ref Cursor cursor)
		{
			this.tracer.TraceRuleEnter("_", cursor);
			IParseResult<IList<string>> _result = null;
			var old1 = cursor;
			var spaces = new List<string>();
			while (true)
			{
				var space = ParseClass(ref cursor, "  \t\t\r\r\n\n", false, false);
				if (space == null) break;
				spaces.Add(space.Value);
			}
			_result = ReturnHelper<IList<string>>(old1, ref cursor, state => spaces.AsReadOnly());
			this.tracer.TraceRuleExit("_", cursor, _result);
			return _result;
		}

		// EOF
		//   = !.
		//   / unexpected:. #error{ "Unexpected character " + unexpected }
		IParseResult<string> EOF(ref Cursor cursor)
		{
			this.tracer.TraceRuleEnter("EOF", cursor);
			IParseResult<string> _result = null;
			if (_result == null)
			{
				var old1 = cursor;
				if (ParseAny(ref cursor) == null)
				{
					_result = ReturnHelper(cursor, ref cursor, state => string.Empty);
				}
				else
				{
					cursor = old1;
				}
			}

			if (_result == null)
			{
				var old2 = cursor;
				var unexpectedResult = ParseAny(ref cursor);
				var unexpected = ValueOrDefault(unexpectedResult);
				if (unexpectedResult != null)
				{
					throw ExceptionHelper(cursor, state => "Unexpected character " + unexpected);
				}
				cursor = old2;
			}
			this.tracer.TraceRuleExit("EOF", cursor, _result);
			return _result;
		}

		IParseResult<T> StartRuleHelper<T>(Cursor cursor, ParseDelegate<T> startRule, string ruleName)
		{
			try
			{
				storage = new Dictionary<CacheKey, Object>();
				var result = startRule(ref cursor);
				if (result == null)
					throw ExceptionHelper(cursor, state => "Failed to parse '" + ruleName + "'.");
				return result;
			}
			finally
			{
				storage = null;
			}
		}

		IParseResult<string> ParseLiteral(ref Cursor cursor, string literal, bool ignoreCase = false)
		{
			if (cursor.Location + literal.Length <= cursor.Subject.Length)
			{
				var substr = cursor.Subject.Substring(cursor.Location, literal.Length);
				if (ignoreCase ? substr.Equals(literal, System.StringComparison.OrdinalIgnoreCase) : substr == literal)
				{
					var nextCursor = cursor.Advance(substr.Length);
					var result = ReturnHelper(cursor, ref nextCursor, state => substr);
					cursor = nextCursor;
					return result;
				}
			}
			return null;
		}

		IParseResult<string> ParseClass(ref Cursor cursor, string characterRanges, bool negated = false, bool ignoreCase = false)
		{
			if (cursor.Location + 1 <= cursor.Subject.Length)
			{
				char ch = cursor.Subject[cursor.Location];
				bool matchFound = false;
				for (int i = 0; !matchFound && i < characterRanges.Length; i += 2)
				{
					matchFound = ch >= characterRanges[i] && ch <= characterRanges[i + 1];
				}
				if (!matchFound && ignoreCase)
				{
					if (Char.IsUpper(ch) || Char.IsLower(ch))
					{
						var match = ch.ToString();
						for (int i = 0; !matchFound && i < characterRanges.Length; i += 2)
							for (char c = characterRanges[i]; !matchFound && c <= characterRanges[i + 1]; c++)
								matchFound = (Char.IsUpper(c) || Char.IsLower(c)) && match.Equals(c.ToString(), StringComparison.CurrentCultureIgnoreCase);
					}
				}
				if (matchFound ^ negated)
				{
					var nextCursor = cursor.Advance(1);
					var substr = cursor.Subject.Substring(cursor.Location, 1);
					var result = ReturnHelper(cursor, ref nextCursor, state => substr);
					cursor = nextCursor;
					return result;
				}
			}
			return null;
		}

		IParseResult<string> ParseAny(ref Cursor cursor)
		{
			if (cursor.Location + 1 <= cursor.Subject.Length)
			{
				var substr = cursor.Subject.Substring(cursor.Location, 1);
				var nextCursor = cursor.Advance(1);
				var result = ReturnHelper(cursor, ref nextCursor, state => substr);
				cursor = nextCursor;
				return result;
			}
			return null;
		}

		IParseResult<T> ReturnHelper<T>(Cursor startCursor, ref Cursor endCursor, Func<Cursor, T> wrappedCode)
		{
			T result = wrappedCode(endCursor);
			ILexical lexical = result as ILexical;
			if (lexical != null && lexical.StartCursor == null && lexical.EndCursor == null)
			{
				lexical.StartCursor = startCursor;
				lexical.EndCursor = endCursor;
			}
			return new ParseResult<T>(startCursor, endCursor, result);
		}

		IParseResult<T> ParseHelper<T>(ref Cursor cursor, ParseDelegate<T> wrappedCode)
		{
			Cursor oldCursor = cursor;
			var result = wrappedCode(ref cursor);
			if (result == null)
			{
				cursor = oldCursor;
				return null;
			}
			else
			{
				cursor = cursor.WithMutability(false);
				return result;
			}
		}

		Exception ExceptionHelper(Cursor cursor, Func<Cursor, string> wrappedCode)
		{
			return new FormatException(wrappedCode(cursor)) { Data = { ["cursor"] = cursor } };
		}

		T ValueOrDefault<T>(IParseResult<T> result)
		{
			return result == null ? default(T) : result.Value;
		}
		Dictionary<CacheKey, Object> storage;
		ITracer tracer = NullTracer.Instance;
	}
}
