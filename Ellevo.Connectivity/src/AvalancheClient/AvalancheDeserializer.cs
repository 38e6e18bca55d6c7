using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Ellevo.Connectivity.IpcClient;
using System.Xml;
using System.Xml.Linq;

namespace Ellevo.Connectivity.AvalancheClient
{
	/// <summary>
	/// Runtime generation of deserializer for the various supported formats.
	/// </summary>
	public static class AvalancheDeserializer
	{
		// This class generates, at runtime, an XML, CSV or JSON deserializer to decode Avalanche responses to user-defined types

		private static readonly MethodInfo _fieldMethod1 = GetMethodInfo((Expression<Func<object>>)(() => QueryExtensions.Field<object>(null, null)));
		private static readonly MethodInfo _fieldMethod2 = GetMethodInfo((Expression<Func<IEnumerable<object>>>)(() => QueryExtensions.Field<object>(null, null, null)));
		private static readonly MethodInfo _nestedDeserializer = GetMethodInfo((Expression<Func<Func<XElement, object>>>)(() => CreateXmlRowDeserializer<object, object>(null, XmlNodeType.Element)));
		private static readonly MethodInfo _fragmentDeserializer = GetMethodInfo((Expression<Func<IEnumerable<object>>>)(() => LoadFromXmlFragments<object>(null, null)));
		private static readonly Expression[] _emptyArray = new Expression[0];
		private static readonly Expression _emptyEnumerable = Expression.Constant(Enumerable.Empty<XElement>(), typeof(IEnumerable<XElement>));
		private static readonly XName _fieldAttribute = "Field";
		private static readonly XName _nameAttribute = "Name";
		private static readonly XName _resultName = "Result";
		private static readonly XName _rowName = "Row";
		private static readonly string _resultJsonName = "result";

		// Gets a value indicating what format the server is expected to send us, and returns
		// a function that, given a response stream, will produce a list of user-defined values

		public static Func<Stream, int, IEnumerable<R>> CreateDeserializer<T, R>(RequestFormat format, Expression<Func<T, R>> selector)
		{
			switch (format)
			{
				case RequestFormat.Xml:
					return CreateXmlDeserializer(selector);
				case RequestFormat.Csv:
					return CreateCsvRowDeserializer(selector);
				case RequestFormat.Json:
					return CreateJsonRowDeserializer(selector);
				default:
					throw new ArgumentException("Unsupported request format", "format");
			}
		}

		// This method will read an XML response from the network
		// until the document is complete, and then turn it in to 
		// an IEnumerable of the user-defined type.
		// The entire XML document must be available in memory

		private static Func<Stream, int, IEnumerable<R>> CreateXmlDeserializer<T, R>(Expression<Func<T, R>> selector)
		{
			var rowDeserializer = CreateXmlRowDeserializer<T, R>(selector, XmlNodeType.Element);

			return (stream, requestId) =>
			{
				using (var xmlStream = new XmlSafeTextReader(stream))
				{
#pragma warning disable SA1130 // Use lambda syntax
					var doc = XElement.Load(xmlStream);
					TraceHelpers.TraceDecodedResponseIfEnabled(AvalancheConnection.TraceSource, TraceSwitches.AvalancheDecodedResponses, requestId, doc);

					return doc.Elements(_resultName).Elements(_rowName).Select(rowDeserializer);
#pragma warning restore SA1130 // Use lambda syntax
				}
			};
		}

		// This will create a function that is handed an XML element (which is a row definition) and
		// will create an instance of the user-defined type that reflects the content of the row.

		private static Func<XElement, R> CreateXmlRowDeserializer<T, R>(Expression<Func<T, R>> selector, XmlNodeType nodeType)
		{
			// cache the deserializers so that we don't spend time re-generating them all the time
			Func<XElement, R> deserializer;

			lock (XmlDeserializerStorage<T, R>.ElementDeserializerCache)
			{
				if (XmlDeserializerStorage<T, R>.TryGet(selector, nodeType, out deserializer))
				{
					return deserializer;
				}

				var rowParameter = Expression.Parameter(typeof(XElement), "row");

				// depending on whether we want to produce a standard data row definition or a nested structure,
				// we need to replace the data accessor with a node enumerator or else attribute or node deserializers

				Func<Expression, Expression> replacer;

				switch (nodeType)
				{
					case XmlNodeType.Element:
						replacer = GetStandardReplacer(selector, rowParameter);
						break;
					case XmlNodeType.Attribute:
						replacer = GetNestedReplacer(selector, rowParameter);
						break;
					default:
						throw new ArgumentException("Invalid XML node type", "nodeType");
				}

				var body = ExpressionReplacementVisitor.Replace(selector.Body, replacer);

				var expression = Expression.Lambda<Func<XElement, R>>(body, rowParameter);
				deserializer = expression.Compile();
				XmlDeserializerStorage<T, R>.Set(selector, nodeType, deserializer);
			}

			return deserializer;
		}

		// Here we build a replacer that will replace any field value retrievals with a deserializer
		// that finds and deserializes the given column.

		private static Func<Expression, Expression> GetStandardReplacer<T, R>(Expression<Func<T, R>> selector, ParameterExpression rowParameter)
		{
			// Here is the expression this routine produces, for a field access of string:
			// row => Row.Elements("Field").FirstOrDefault(element => element.Attribute("Name").Value.Equals("PropertyName", StringComparison.OrdinalIgnoreCase)) == null
			//      ? (string)default
			//      : Row.Elements("Field").FirstOrDefault(element => element.Attribute("Name").Value.Equals("PropertyName", StringComparison.OrdinalIgnoreCase)).Value;
			// and this is the code produced for a nested table access of a user-defined table with string and int fields
			// row => (Row.Elements("Field").FirstOrDefault(element => element.Attribute("Name").Value.Equals("PropertyName", StringComparison.OrdinalIgnoreCase)) == null
			//      ? Enumerable.Empty<XElement>()
			//      : Row.Elements("Field").FirstOrDefault(element => element.Attribute("Name").Value.Equals("PropertyName", StringComparison.OrdinalIgnoreCase)).Elements()).Select(_nestedDeserializer).ToList()

			return v =>
			{
				// we know this is a field='name' method, 

				var field = GetField<T>(v, selector.Parameters[0]);

				if (field == null)
				{
					return v;
				}

				// Function<XElement, XElement>
				Expression<Func<XElement, XElement>> elementSelector = row => row.Elements(_fieldAttribute).FirstOrDefault(element => XmlHelper.GetAttributeAsString(element, _nameAttribute).Equals(field.Name, StringComparison.OrdinalIgnoreCase));
				// row.Elements(_fieldAttribute).FirstOrDefault(element => element.Attribute("Name").Value.Equals("PropertyName", StringComparison.OrdinalIgnoreCase))
				var field1Element = Expression.Invoke(elementSelector, rowParameter);

				// element == null
				var nullTest = Expression.Equal(field1Element, Expression.Constant(null));

				// If it's not a nested structure, we can do a simple parse of the field value
				if (field.Selector == null)
				{
					// element == null ?	
					//   (type)default(type) :	
					//   Parse(element.Value, type)	
					return Expression.Condition(nullTest,
											Expression.Default(field.Type),
											Parse(Expression.Property(field1Element, "Value", _emptyArray), field.Type));
				}

				// Otherwise, we need to recurse back into deserializing the nested structure.

				// IEnumerable<XElement> rowElements = element == null ? Enumerable.Empty<XElement>() : element.Elements();
				var rowElements = Expression.Condition(nullTest,
														_emptyEnumerable,
														Expression.Call(field1Element, "Elements", null, _emptyArray));

				// recurse back here with the elements of a nested type in the row
				var nestedTypeTest = Expression.Call(null, _nestedDeserializer.MakeGenericMethod(typeof(FieldCollection), field.Type), field.Selector, Expression.Constant(XmlNodeType.Attribute));

				// IEnumerable<Value> nestedObjects = rowElements.Select(row => nestedValueType);
				var nestedObjects = Expression.Call(typeof(Enumerable), "Select", new Type[] { typeof(XElement), field.Type }, rowElements, nestedTypeTest);

				// List<Value> resultList = nestedObjects.ToList();
				var resultList = Expression.Call(typeof(Enumerable), "ToList", new Type[] { field.Type }, nestedObjects);

				return resultList;
			};
		}

		// Here we build a replacer that will replace any field value retrievals with a deserializer
		// that finds and deserializes the given column.

		private static Func<Expression, Expression> GetNestedReplacer<T, R>(Expression<Func<T, R>> selector, ParameterExpression rowParameter)
		{
			// Here is the expression this routine produces, for a field access of string:
			// row => row.Attributes().FirstOrDefault(result => result.Name.LocalName.Equals("PropertyName", StringComparison.OrdinalIgnoreCase)) == null
			//		? default(string)
			//		: Parse(row.Attributes().FirstOrDefault(result => result.Name.LocalName.Equals("PropertyName", StringComparison.OrdinalIgnoreCase)).Value, typeof(string));
			// and this is the code produced for a nested table access of a user-defined table with string and int fields
			// row => (Row.Elements().FirstOrDefault(element => element.Name.LocalName.Equals("PropertyName", StringComparison.OrdinalIgnoreCase)) == null
			//      ? Enumerable.Empty<XElement>()
			//      : Row.Elements().FirstOrDefault(element => element.Name.LocalName.Equals("PropertyName", StringComparison.OrdinalIgnoreCase)).Elements()).Select(_nestedDeserializer).ToList()

			return v =>
			{
				// we know this is a field='name' method, 
				var field = GetField<T>(v, selector.Parameters[0]);

				if (field == null)
				{
					return v;
				}

				// Not a nested structure, we can just do an attribute of the given name
				if (field.Selector == null)
				{
					// Function<XElement, XAttribute>
					Expression<Func<XElement, XAttribute>> selector1 = row => row.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName.Equals(field.Name, StringComparison.OrdinalIgnoreCase));

					// row.Attributes().FirstOrDefault(result => result.Name.LocalName.Equals("PropertyName", StringComparison.OrdinalIgnoreCase))
					var field1Attribute = Expression.Invoke(selector1, rowParameter);

					// attribute == null
					var nullTest = Expression.Equal(field1Attribute, Expression.Constant(null));

					// attribute == null ?	
					//   (type)default(type) :	
					//   Parse(attribute.Value, type)	
					return Expression.Condition(nullTest,
											Expression.Default(field.Type),
											Parse(Expression.Property(field1Attribute, "Value", _emptyArray), field.Type));
				}

				// Here, we need to recurse back into deserializing the nested structure.

				// Function<XElement, XElement>
				Expression<Func<XElement, XElement>> selector2 = row => row.Elements().FirstOrDefault(element => element.Name.LocalName.Equals(field.Name, StringComparison.OrdinalIgnoreCase));

				// row.Elements().FirstOrDefault(element => element.Name.LocalName.Equals("PropertyName", StringComparison.OrdinalIgnoreCase))
				var field1Element = Expression.Invoke(selector2, rowParameter);

				// element == null
				var nullTest2 = Expression.Equal(field1Element, Expression.Constant(null));

				// IEnumerable<XElement> rowElements = element == null ? Enumerable.Empty<XElement>() : element.Elements();
				var rowElements = Expression.Condition(nullTest2,
														_emptyEnumerable,
														Expression.Call(field1Element, "Elements", null, _emptyArray));

				// recurse back here with the elements of a nested type in the row
				var nestedTypeTest = Expression.Call(null, _nestedDeserializer.MakeGenericMethod(typeof(FieldCollection), field.Type), field.Selector, Expression.Constant(XmlNodeType.Attribute));

				// IEnumerable<Value> nestedObjects = rowElements.Select(row => nestedValueType);
				var nestedObjects = Expression.Call(typeof(Enumerable), "Select", new Type[] { typeof(XElement), field.Type }, rowElements, nestedTypeTest);

				// List<Value> resultList = nestedObjects.ToList();
				var resultList = Expression.Call(typeof(Enumerable), "ToList", new Type[] { field.Type }, nestedObjects);

				// If we're dealing with a nested structure the list will be empty rather than null
				return resultList;
			};
		}

		// This method will read the entire CSV response from the network and
		// decode rows one-by-one, and return them as an enumeration

		private static Func<Stream, int, IEnumerable<R>> CreateCsvRowDeserializer<T, R>(Expression<Func<T, R>> selector)
		{
			// cache the deserializer as we don't expect it to change for different rows within a single query

			Func<Stream, int, IEnumerable<R>> rowEnumerator;

			lock (CsvDeserializerStorage<T, R>.Cache)
			{
				if (CsvDeserializerStorage<T, R>.Cache.TryGet(selector, out rowEnumerator))
				{
					return rowEnumerator;
				}

				// here is where we can store the CSV fields positions whilst parsing records one-by-one
				var fields = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

				var rowDeserializer = CreateGetFieldRowSerializerExpression(selector, fields);

				// the row deserializer is a Func<Func<int, string> getField, R>, where every field access
				// has been replaced with an expression of the form
				//
				//        val = getField(5);
				//        val == null ?
				//            default(decimal) :
				//            Parse(val, typeof(decimal));
				//

				// cache the results so we don't have to do all this work again

				rowEnumerator = (stream, requestId) => CsvRowDeserializer<R>(fields, rowDeserializer, stream, requestId);

				CsvDeserializerStorage<T, R>.Cache.Set(selector, rowEnumerator);
			}

			return rowEnumerator;
		}

		// Here we built an expression to create a Func<int, string> that accepts a column number and returns the string value
		// of that column, which we will defined for each individual row. We then wrap that Func in our selector expression,
		// that will read each field value (and presumably parse it), and return the result.
		// We also need to build a map of field names to indexes, as they might not be returned in the same order in each response.

		private static Func<Func<int, string>, R> CreateGetFieldRowSerializerExpression<T, R>(Expression<Func<T, R>> selector, Dictionary<string, int> fieldNameToPos)
		{
			var rowParameter = Expression.Parameter(typeof(Func<int, string>), "getField");
			var valVariable = Expression.Variable(typeof(string), "val");
			var fieldCount = 0;

			// We need to replace the incoming row accessor, which will be an expression with a field name that we need to translate into a column index

			var replacer = new Func<Expression, Expression>(expression =>
			{
				var field = GetField<T>(expression, selector.Parameters[0]);

				if (field == null)
				{
					return expression;
				}

				int col;

				if (!fieldNameToPos.TryGetValue(field.Name, out col))
				{
					col = fieldCount++;
					fieldNameToPos.Add(field.Name, col);
				}

				// If it's not a nested structure, we can do a simple parse of the field value
				if (field.Selector == null)
				{
					// val = getField(5);
					// val == null ?
					//     default(decimal) :
					//     Parse(val, typeof(decimal));

					var fieldValueGetter = Expression.Invoke(rowParameter, Expression.Constant(col));

					// ( val = getField(5));
					var assignFieldValue = Expression.Assign(valVariable, fieldValueGetter);

					var q3 = Expression.Equal(valVariable, Expression.Constant(null));

					var q4 = Expression.Default(field.Type);

					var q5 = Parse(valVariable, field.Type);

					var q6 = Expression.Condition(q3, q4, q5);

					var q7 = Expression.Block(assignFieldValue, q6);

					return q7;
				}

				// Otherwise, we need to recurse back into deserializing the nested structure.

				// val = getField(5);
				// val == null ?
				//     Enumerable.Empty<NestedPropertyType>() :
				//     LoadFromXmlFragments(val, CreateXmlRowDeserializer<FieldCollection, NestedPropertyType>(nestedSelector, XmlNodeType.Attribute))

				var nestedRowSelector = _nestedDeserializer.MakeGenericMethod(typeof(FieldCollection), field.Type);
				var nestedCallExpression = Expression.Call(null, nestedRowSelector, field.Selector, Expression.Constant(XmlNodeType.Attribute));
				var q1 = Expression.Call(_fragmentDeserializer.MakeGenericMethod(field.Type), valVariable, nestedCallExpression);

				var fieldValueGetter1 = Expression.Invoke(rowParameter, Expression.Constant(col));

				var q2 = Expression.Assign(valVariable, fieldValueGetter1);

				var q8 = Expression.Equal(valVariable, Expression.Constant(null));

				var q9 = Expression.Call(typeof(Enumerable), "Empty", new Type[] { field.Type });

				var q10 = Expression.Condition(q8, q9, q1);

				var q11 = Expression.Block(q2, q10);

				return q11;
			});

			// process the expression, and create a block that declares some variables, as well as
			// a run-time evaluation of the serializer: Function<Reader, R>

			var serializer = Expression.Block(new[] { valVariable }, ExpressionReplacementVisitor.Replace(selector.Body, replacer));
			var rowForRenderLambda = Expression.Lambda<Func<Func<int, string>, R>>(serializer, rowParameter);
			var rowDeserializer = rowForRenderLambda.Compile();

			// return the new serializer
			return rowDeserializer;
		}

		private static IEnumerable<R> CsvRowDeserializer<R>(Dictionary<string, int> fields, Func<Func<int, string>, R> rowDeserializer, Stream stream, int requestId)
		{
			StringBuilder decodedResponse = null;

			using (var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: false))
			{
				if (reader.Peek() == -1)
				{
					TraceHelpers.TraceEmptyDecodedResponseIfEnabled(AvalancheConnection.TraceSource, TraceSwitches.AvalancheDecodedResponses, requestId);

					yield break;
				}

				var sb = new StringBuilder();
				var csvParse = new List<string>();
				decodedResponse = TraceSwitches.AvalancheDecodedResponses.TraceInfo ? new StringBuilder() : null;

				// read the header
				if (CsvParser.SplitCsvLine(reader, csvParse, sb) == false)
				{
					TraceHelpers.TraceDecodedResponseIfEnabled(AvalancheConnection.TraceSource, TraceSwitches.AvalancheDecodedResponses, requestId, decodedResponse);

					yield break;
				}

				if (!TraceHelpers.AppendCsvLine(csvParse, decodedResponse))
				{
					decodedResponse = null;
				}

				// create the CSV index mapping
				var fieldMap = new int[fields.Count];

				for (var i = 0; i < fieldMap.Length; i++)
				{
					fieldMap[i] = -1;
				}

				var maxMappedFieldIndex = -1;

				for (var i = 0; i < csvParse.Count; i++)
				{
					var fieldName = csvParse[i];

					if (fields.TryGetValue(fieldName, out var fieldPosition))
					{
						fieldMap[fieldPosition] = i;
						maxMappedFieldIndex = Math.Max(maxMappedFieldIndex, i);
					}
				}

				if (maxMappedFieldIndex < 0)
				{
					// no defined fields were returned in this response
					TraceHelpers.TraceDecodedResponseIfEnabled(AvalancheConnection.TraceSource, TraceSwitches.AvalancheDecodedResponses, requestId, decodedResponse);

					yield break;
				}

				// this is the mechanism by which we allow access to the data by field name in the deserializer
				Func<int, string> fieldreader = pos =>
				{
					var col = fieldMap[pos];

					if (col < 0)
					{
						// the requested column wasn't defined in the output
						return null;
					}

					return csvParse[col];
				};

				while (CsvParser.SplitCsvLine(reader, csvParse, sb))
				{
					if (!TraceHelpers.AppendCsvLine(csvParse, decodedResponse))
					{
						// we'll just stop tracing once the buffer has become too big
						decodedResponse = null;
					}

					if (csvParse.Count <= maxMappedFieldIndex)
					{
						// this row doesn't have the requested fields
						continue;
					}

					// get the converted value
					var row = rowDeserializer(fieldreader);

					// return it to the caller as the result of this iteration
					yield return row;
				}
			}

			TraceHelpers.TraceDecodedResponseIfEnabled(AvalancheConnection.TraceSource, TraceSwitches.AvalancheDecodedResponses, requestId, decodedResponse);
		}

		// This method will read the entire JSON response from the network and
		// decode rows one-by-one, and return them as an enumeration

		private static Func<Stream, int, IEnumerable<R>> CreateJsonRowDeserializer<T, R>(Expression<Func<T, R>> selector)
		{
			// cache the deserializer as we don't expect it to change for different rows within a single query

			Func<Stream, int, IEnumerable<R>> rowEnumerator;

			lock (JsonDeserializerStorage<T, R>.Cache)
			{
				if (JsonDeserializerStorage<T, R>.Cache.TryGet(selector, out rowEnumerator))
				{
					return rowEnumerator;
				}

				// here is where we can store the JSON fields positions whilst parsing records one-by-one
				var fields = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

				var rowDeserializer = CreateGetFieldRowSerializerExpression(selector, fields);

				rowEnumerator = (stream, requestId) => JsonRowDeserializer<R>(fields, rowDeserializer, stream, requestId);

				JsonDeserializerStorage<T, R>.Cache.Set(selector, rowEnumerator);
			}

			return rowEnumerator;
		}

		private static IEnumerable<R> JsonRowDeserializer<R>(Dictionary<string, int> fields, Func<Func<int, string>, R> rowDeserializer, Stream stream, int requestId)
		{
			var decodedResponse = TraceSwitches.AvalancheDecodedResponses.TraceInfo ? new StringBuilder() : null;

			using (var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: false))
			{
				if (reader.Peek() == -1)
				{
					TraceHelpers.TraceEmptyDecodedResponseIfEnabled(AvalancheConnection.TraceSource, TraceSwitches.AvalancheDecodedResponses, requestId);

					yield break;
				}

				decodedResponse = TraceSwitches.AvalancheDecodedResponses.TraceInfo ? new StringBuilder() : null;

				var jsonParsedFields = new string[fields.Count];

				// this is the mechanism by which we allow access to the data by field name in the deserializer
				Func<int, string> fieldreader = index =>
				{
					if (index < 0)
					{
						// the requested column wasn't defined in the output
						return null;
					}

					return jsonParsedFields[index];
				};

				using (var jsonReader = new JsonTextReader(reader))
				{
					var foundResultNode = false;
					var jsonProperties = TraceSwitches.AvalancheDecodedResponses.TraceInfo ? new List<TraceHelpers.JsonProperty>(fields.Count * 2) : null;

					while (jsonReader.Read())
					{
						if (foundResultNode == false)
						{
							if (jsonReader.TokenType == JsonToken.PropertyName)
							{
								if ((string)jsonReader.Value == _resultJsonName)
								{
									foundResultNode = true;
								}
							}

							continue;
						}

						if (jsonReader.TokenType == JsonToken.StartObject)
						{
							// clear the current trace object list
							jsonProperties?.Clear();

							// clear the field reader
							Array.Clear(jsonParsedFields, 0, jsonParsedFields.Length);

							while (jsonReader.Read())
							{
								if (jsonReader.TokenType == JsonToken.PropertyName)
								{
									var propertyName = jsonReader.Value.ToString();

									if (jsonReader.Read())
									{
										var propertyValue = jsonReader.Value == null ? null : Convert.ToString(jsonReader.Value, CultureInfo.InvariantCulture);

										jsonProperties?.Add(new TraceHelpers.JsonProperty(propertyName, propertyValue, jsonReader.TokenType));

										// step over a nested object or array so its members are not taken as row fields
										jsonReader.Skip();

										if (fields.TryGetValue(propertyName, out var fieldPosition))
										{
											jsonParsedFields[fieldPosition] = propertyValue;
										}
									}
									else
									{
										throw new AvalancheException(new QueryErrorMessage($"Unexpected end of JSON response data (ID={requestId})."), null);
									}
								}
								else if (jsonReader.TokenType == JsonToken.EndObject)
								{
									if (!TraceHelpers.AppendJsonProperties(jsonProperties, decodedResponse))
									{
										// this will just stop building it
										decodedResponse = null;
									}

									// get the converted row value
									var row = rowDeserializer(fieldreader);

									// return it to the caller as the result of this iteration
									yield return row;

									break;
								}
							}
						}
					}
				}
			}

			TraceHelpers.TraceDecodedResponseIfEnabled(AvalancheConnection.TraceSource, TraceSwitches.AvalancheDecodedResponses, requestId, decodedResponse);
		}

		// Here is where we create the raw (non-tabular) deserializer. The expectation is that the return value is
		// a single parseable atomic value.

		internal static Func<Stream, int, R> CreateRawDeserializer<R>()
		{
			var rawDeserializer = RawResponseDeserializerStorage<R>.Deserializer;

			Func<Stream, int, R> rawEnumerator = (stream, requestId) =>
			{
				// simply decode the raw response and stick it in the result
				string decodedResponse = null;

				using (var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: false))
				{
					decodedResponse = reader.ReadToEnd();
				}

				TraceHelpers.TraceDecodedResponseIfEnabled(AvalancheConnection.TraceSource, TraceSwitches.AvalancheDecodedResponses, requestId, decodedResponse);

				return rawDeserializer(decodedResponse);
			};

			return rawEnumerator;
		}

		// helper class to cache the raw response deserializer for a given result type
		private static class RawResponseDeserializerStorage<R>
		{
			public static Func<string, R> Deserializer { get; } = CreateDeserializer();

			private static Func<string, R> CreateDeserializer()
			{
				// create a delegate to deserialize an atomic raw response type
				var rowParameter = Expression.Parameter(typeof(string), "rawResponse");

				var deserializer = Expression.Lambda<Func<string, R>>(Parse(rowParameter, typeof(R)), rowParameter).Compile();

				return deserializer;
			}
		}

		private class Field
		{
			public readonly string Name;
			public readonly Type Type;
			public readonly Expression Selector;

			public Field(string name, Type type)
			: this(name, type, null)
			{
			}

			public Field(string name, Type type, Expression selector)
			{
				Name = name;
				Type = type;
				Selector = selector;
			}
		}

		private static Field GetField<T>(Expression expression, ParameterExpression parameter)
		{
			switch (expression.NodeType)
			{
				case ExpressionType.Call:
					return GetField(expression as MethodCallExpression, parameter);
				case ExpressionType.MemberAccess:
					return GetField<T>(expression as MemberExpression, parameter);
				default:
					return null;
			}
		}

		private static Field GetField(MethodCallExpression methodCall, ParameterExpression parameter)
		{
			if (methodCall == null)
			{
				return null;
			}

			var method = methodCall.Method;
			var arguments = methodCall.Arguments;

			if (method.IsGenericMethod)
			{
				if (method.GetGenericMethodDefinition() == _fieldMethod1 && arguments[0] == parameter)
				{
					return new Field(QueryUtilities.ComputeExpressionValue<string>(arguments[1]), method.GetGenericArguments()[0]);
				}
			}

			if (method.IsGenericMethod)
			{
				if (method.GetGenericMethodDefinition() == _fieldMethod2 && arguments[0] == parameter)
				{
					return new Field(QueryUtilities.ComputeExpressionValue<string>(arguments[1]), method.GetGenericArguments()[0], arguments[2]);
				}
			}

			return null;
		}

		private static Field GetField<T>(MemberExpression member, ParameterExpression parameter)
		{
			if (member == null || member.Expression != parameter)
			{
				return null;
			}

			var fieldInfo = member.Member as FieldInfo;

			if (fieldInfo == null)
			{
				return null;
			}

			var fieldName = FieldMap<T>.GetFieldName(fieldInfo);
			var fieldType = fieldInfo.FieldType;

			return new Field(fieldName, fieldType);
		}

		// This code generates an expression to parse a string value
		// into the appropriate type

		private static Expression Parse(Expression inputString, Type resultType)
		{
			if (resultType == typeof(string))
			{
				// special case strings, since they can have an implicit null conversion, which the enum variant can't
				return inputString;
			}

			// If the type is nullable, need to parse the underlying type
			var returnType = resultType;

			var bindingFlags = BindingFlags.Static | BindingFlags.Public;

			var nullableType = false;

			if (resultType.IsGenericType && resultType.GetGenericTypeDefinition() == typeof(Nullable<>))
			{
				resultType = resultType.GetGenericArguments()[0];
				nullableType = true;
			}

			var parseMethod = resultType.GetMethod("Parse", bindingFlags, null, new Type[] { typeof(string), typeof(IFormatProvider) }, null);

			Expression conversion = null;

			if (parseMethod != null)
			{
				conversion = Expression.Call(parseMethod, inputString, Expression.Constant(CultureInfo.InvariantCulture));
			}
			else
			{
				parseMethod = resultType.GetMethod("Parse", bindingFlags, null, new Type[] { typeof(string) }, null);

				if (parseMethod != null)
				{
					conversion = Expression.Call(parseMethod, inputString);
				}
				else if (typeof(Enum).IsAssignableFrom(resultType))
				{
					// we need to convert enums a different way
					var parseEnum = typeof(Enum).GetMethod("Parse", bindingFlags, null, new Type[] { typeof(Type), typeof(string) }, null);
					conversion = Expression.Convert(Expression.Call(parseEnum, Expression.Constant(resultType), inputString), resultType);
				}
			}

			if (conversion != null)
			{
				if (nullableType)
				{
					// if it's empty, return default
					conversion = Expression.Condition(Expression.Equal(inputString, Expression.Constant(string.Empty))
					//                                ? (type)default(type) :		
					//                                (type)Parse(input)	
					, Expression.Default(returnType), Expression.Convert(conversion, returnType));
				}

				return conversion;
			}

			throw new Exception(string.Format("No suitable Parse method found in type {0}", resultType.Name));
		}

		private static MethodInfo GetMethodInfo<T>(Expression<Func<T>> expression)
		{
			return GetMethodInfo((LambdaExpression)expression);
		}

		private static MethodInfo GetMethodInfo(LambdaExpression expression)
		{
			return ((MethodCallExpression)expression.Body).Method.GetGenericMethodDefinition();
		}

		// This method will read the elements of an XML fragment one by one and deserialize them

		private static IEnumerable<T> LoadFromXmlFragments<T>(string xml, Func<XElement, T> deserializer)
		{
			if (string.IsNullOrEmpty(xml))
			{
				yield break;
			}

			var settings = new XmlReaderSettings();
			settings.ConformanceLevel = ConformanceLevel.Fragment;

			using (var txt = new StringReader(xml))
			using (var r = XmlReader.Create(txt, settings))
			{
				while (r.Read())
				{
					if (r.NodeType == XmlNodeType.Element)
					{
						// this reads the xml, but doesn't close the reader
						var x = XElement.Load(r.ReadSubtree());

						yield return deserializer(x);
					}
				}
			}
		}
	}
}
