/*
 * Declares a callback with the same signature as StartedHandler, but C# won't implicitly convert
 * one delegate type to the other.
 */
using System;

namespace Interfaces
{
    public delegate void StoppedHandler(Object sender);
}
