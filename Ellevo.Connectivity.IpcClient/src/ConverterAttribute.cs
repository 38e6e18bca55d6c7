/*
 * Parameterless marker attribute that can only be applied to methods.
 */
using System;

namespace Ellevo.Connectivity.IpcClient
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ConverterAttribute : Attribute
    {
        public ConverterAttribute() { }
    }
}
