/*
 * Keeps one default-constructed instance of T per closed type, created once through Activator.
 */
using System;

namespace Ellevo.Connectivity.IpcClient
{
    internal static class EmptyObjectTemplate<T> where T : new()
    {
        public static readonly T Template = Activator.CreateInstance<T>();
    }
}
