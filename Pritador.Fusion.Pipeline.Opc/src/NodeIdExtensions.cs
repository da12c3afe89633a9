/*
 * Walks the OPC UA type hierarchy upward from a type node. The session cache supplies each node's
 * built-in type and its supertype.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NormeTra.UaBase;
using NormeTra.UaClient;

namespace Pritador.Fusion.Pipeline.Opc
{
    public static class NodeIdExtensions
    {
        /// <summary>
        /// First throws InvalidOperationException if the sequence is empty.
        /// </summary>
        public static BuiltInType FindSuperType(this NodeId typeNode, Session session)
        {
            return typeNode.FindSuperTypes(session).First();
        }

        /// <summary>
        /// This runs lazily and recursively. It yields the node's built-in type when that is a
        /// defined enum value, stops after Null, and otherwise repeats for the cached supertype.
        /// </summary>
        public static IEnumerable<BuiltInType> FindSuperTypes(this NodeId typeNode, Session session)
        {
            var builtInType = TypeUtils.GetBuiltInType(typeNode, session.Cache);

            if (Enum.IsDefined(typeof(BuiltInType), builtInType))
            {
                yield return builtInType;
            }

            if (builtInType == BuiltInType.Null)
            { 
                yield break;
            }

            foreach (var item in FindSuperTypes(
                session.Cache.FindSuperType(typeNode), session))
            {
                yield return item;
            }
        }
    }
}
