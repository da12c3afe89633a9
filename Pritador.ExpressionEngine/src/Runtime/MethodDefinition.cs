/*
 * A native method descriptor: a name, an ordered parameter list that ExpressionRuntimeContext uses
 * for type checks and error messages, and a delegate that receives the context and the receiver.
 * Builder accumulates these fluently, with Parameter calls appended in declaration order. Build
 * does not check that a name or function was set, so either may be null.
 */
using Pritador.ExpressionEngine.Runtime.Values;
using System.Collections.Immutable;

namespace Pritador.ExpressionEngine.Runtime;

public class MethodDefinition
{
    public string Name { get; }
    ExpressionMethodFunction MethodAction { get; }
    public ImmutableArray<Parameter> Parameters { get; }

    public delegate Value ExpressionMethodFunction(ExpressionRuntimeContext context, Value self);

    public Value Invoke(
        ExpressionRuntimeContext context,
        Value self)
    {
        return MethodAction(context, self);
    }

    public MethodDefinition(string name, ExpressionMethodFunction function, ImmutableArray<Parameter> parameters)
    {
        Name = name;
        MethodAction = function;
        Parameters = parameters;
    }

    public class Builder
    {
        string name;
        ExpressionMethodFunction function;

        public static Builder Create => new Builder();

        public Builder Name(string value)
        {
            name = value;
            return this;
        }

        public Builder Parameter(string name, KnownTypeId value)
        {
            // ImmutableArray.Add returns a new array; without the reassignment the parameter would
            // be lost.
            parameters = parameters.Add(new Parameter(name, value));
            return this;
        }

        public Builder Invoke(ExpressionMethodFunction value)
        {
            function = value;
            return this;
        }

        public MethodDefinition Build()
        {
            return new MethodDefinition(name, function, parameters);
        }

        /// <summary>
        /// Starts empty rather than default, so Add works on the first Parameter call.
        /// </summary>
        ImmutableArray<Parameter> parameters = ImmutableArray<Parameter>.Empty;
    }
}
