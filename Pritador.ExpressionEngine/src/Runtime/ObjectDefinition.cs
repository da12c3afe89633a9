/*
 * A type descriptor mapping method names to MethodDefinition, consulted by
 * ExpressionEnvironment.FindMethodByName. Its Builder collects methods, and a duplicate name makes
 * Dictionary.Add throw. Properties are stored as methods under a prefixed name, so a property and
 * a method can share a name.
 */
using Pritador.ExpressionEngine.Runtime.Values;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using static Pritador.ExpressionEngine.Runtime.MethodDefinition;

namespace Pritador.ExpressionEngine.Runtime;

public class ObjectDefinition
{
    public IDictionary<string, MethodDefinition> Methods { get; }

    protected ObjectDefinition()
    {
        Methods = new Dictionary<string, MethodDefinition>();
    }

    protected ObjectDefinition(IDictionary<string, MethodDefinition> methods)
    {
        Methods = methods;
    }

    public class Builder
    {
        IDictionary<string, MethodDefinition> Methods { get; }

        public Builder()
        {
            Methods = new Dictionary<string, MethodDefinition>();
        }

        public Builder Method(string name, ExpressionMethodFunction function)
        {
            // Methods added this way declare no parameters, so the context has nothing to
            // type-check their pops against.
            Methods.Add(name, new MethodDefinition(name, function, ImmutableArray<Parameter>.Empty));

            return this;
        }

        public Builder Method(Action<MethodDefinition.Builder> function)
        {
            var builder = new MethodDefinition.Builder();
            function.Invoke(builder);
            var def = builder.Build();

            Methods.Add(def.Name, def);

            return this;
        }

        public Builder Property(string name, ExpressionMethodFunction function)
        {
            // For example, Property("length", f) registers a method named "$_path_length".
            return Method("$_path_" + name, function);
        }

        public ObjectDefinition Build()
        {
            // The builder's own dictionary is passed on, so methods added to the builder after
            // Build also appear in the built definition.
            return new ObjectDefinition(Methods);
        }
    }
}
