/*
 * Defines an assembly-level attribute, allowed multiple times, whose constructor takes an assembly
 * name and discards it.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        internal IgnoresAccessChecksToAttribute(string assemblyName)
        {
            _ = assemblyName;
        }
    }
}
