/*
 * A scope of named values, type definitions and functions, chained to an optional parent. Lookups
 * check this scope's dictionaries first and then walk up the parent chain, throwing
 * ExpressionRuntimeException when nothing is found. The Set overloads wrap numbers, strings, Arrow
 * arrays and record batches in Value types and store them locally, overwriting any earlier
 * binding. RegisterType and RegisterMethod use Dictionary.Add and so reject duplicate keys within
 * one scope. A per-row Set overload reads a single element of an Arrow array into a variable.
 */
using Apache.Arrow;
using Pritador.ExpressionEngine.Runtime.Values;
using System;
using System.Collections.Generic;
using System.Text;

namespace Pritador.ExpressionEngine.Runtime;

public class ExpressionEnvironment
{
    /// <summary>
    /// A new instance is built on each read, so anything registered on one Empty result is not seen
    /// through a later read.
    /// </summary>
    public static ExpressionEnvironment Empty => new ExpressionEnvironment();

    private ExpressionEnvironment Parent { get; }
    private Dictionary<string, Value> Values { get; }
    private Dictionary<KnownTypeId, ObjectDefinition> TypeDefinitions { get; }
    private Dictionary<string, ExpressionFunction> Methods { get; }

    public bool IsGlobal => Parent == null;

    public ExpressionEnvironment(ExpressionEnvironment parent = null)
    {
        Parent = parent;
        Values = new Dictionary<string, Value>();
        TypeDefinitions = new Dictionary<KnownTypeId, ObjectDefinition>();
        Methods = new Dictionary<string, ExpressionFunction>();
    }

    public ObjectDefinition FindTypeById(KnownTypeId typeId)
    {
        // On a local miss the parent is asked. A parent that also misses throws its own error, so
        // the null check here fires only at the root scope.
        if (!TypeDefinitions.TryGetValue(typeId, out var result))
        {
            result = Parent?.FindTypeById(typeId);
            if (result == null) throw new ExpressionRuntimeException($"Type with type id <{typeId}> is not registered");
        }

        return result;
    }

    public MethodDefinition FindMethodByName(KnownTypeId typeId, string name)
    {
        // The type is resolved through the whole chain first, so a child's definition for an id
        // shadows the parent's. If that definition lacks the method, the parent repeats the lookup
        // against its own definition of the same id. If the parent has no such type, its "not
        // registered" type error propagates instead of the method error.
        var type = FindTypeById(typeId);
        if (!type.Methods.TryGetValue(name, out var result))
        {
            result = Parent?.FindMethodByName(typeId, name);
            if (result == null) throw new ExpressionRuntimeException($"Method with name <{name}> in type <{typeId}> does not exist.");
        }

        return result;
    }

    public ExpressionEnvironment RegisterType(KnownTypeId typeId, ObjectDefinition typeDefinition)
    {
        // Add throws ArgumentException if this scope already has the id. A child scope may still
        // register the same id to shadow its parent.
        TypeDefinitions.Add(typeId, typeDefinition);

        return this;
    }

    public ExpressionEnvironment RegisterMethod(string name, ExpressionFunction fn)
    {
        Methods.Add(name, fn);

        return this;
    }

    public Value Get(string name)
    {
        if (!Values.TryGetValue(name, out var value))
        {
            value = Parent?.Get(name);

            // A name bound to null in this scope also falls through to the parent, as if it were
            // unbound.
            if (value == null)
                throw new ExpressionRuntimeException("Could not find registered data with the key: <" + name + ">");
        }

        return value;
    }

    public ExpressionEnvironment Set(string name, double value)
    {
        return Set(name, new NumberValue(value));
    }

    public ExpressionEnvironment Set(string name, string value)
    {
        return Set(name, new StringValue(value));
    }

    public ExpressionEnvironment Set(string name, IArrowArray value)
    {
        Set(name, new ArrayValue(value));
        return this;
    }

    public ExpressionEnvironment Set(string name, RecordBatch value)
    {
        Set(name, new RecordBatchValue(value));
        return this;
    }

    public ExpressionEnvironment Set(string name, Value value)
    {
        // The indexer overwrites, so rebinding a name replaces its value silently, unlike the
        // Register methods.
        Values[name] = value;
        return this;
    }

    /// <summary>
    /// Binds one row of an Arrow array to a key. Null slots become NullValue.Default. Every numeric
    /// type widens to double through Set(string, double), so 64-bit values beyond 2^53 lose
    /// precision. Booleans become 1 or 0. For example, with an Int32Array [5, null], index 0 binds
    /// NumberValue 5 and index 1 binds NullValue.
    /// </summary>
    public void Set(string key, IArrowArray array, int index)
    {
        if (array.IsNull(index))
        {
            Set(key, NullValue.Default);
            return;
        }

        switch (array)
        {
            case Int8Array a:
                // The null fallback is not reached in practice, because the IsNull check above has
                // already handled null slots.
                Set(key, a.GetValue(index) ?? default);
                break;
            case Int16Array a:
                Set(key, a.GetValue(index) ?? default);
                break;
            case Int32Array a:
                Set(key, a.GetValue(index) ?? default);
                break;
            case Int64Array a:
                Set(key, a.GetValue(index) ?? default);
                break;
            case UInt8Array a:
                Set(key, a.GetValue(index) ?? default);
                break;
            case UInt16Array a:
                Set(key, a.GetValue(index) ?? default);
                break;
            case UInt32Array a:
                Set(key, a.GetValue(index) ?? default);
                break;
            case UInt64Array a:
                Set(key, a.GetValue(index) ?? default);
                break;
            case BooleanArray a:
                Set(key, a.GetValue(index) == true ? 1 : 0);
                break;
            case FloatArray a:
                Set(key, a.GetValue(index) ?? default);
                break;
            case DoubleArray a:
                Set(key, a.GetValue(index) ?? default);
                break;
            case StringArray a:
                Set(key, a.GetString(index, Encoding.UTF8));
                break;
            case BinaryArray a:
                {
                    // Binary rows are copied into a new standalone UInt8Array holding just that
                    // row's bytes, then bound as an ArrayValue.
                    var builder = new UInt8Array
                        .Builder()
                        .Append(a.GetBytes(index));

                    var bytes = builder.Build();

                    Set(key, bytes);
                }
                break;
            case ListArray a:
                // A list row binds only that row's slice of the child values array.
                Set(key, a.GetSlicedValues(index));
                break;
            default:
                // Any other Arrow type, e.g. timestamps, is rejected here.
                throw new NotSupportedException($"Type <{array.Data.DataType.TypeId}> is not supported in expressions at this time");
        }
    }
}
