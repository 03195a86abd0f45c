/*
 * Exception that carries only a message and adds no other data or behaviour.
 */
using System;

namespace Brimerel.Agent.Service.Logic
{
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public class CancelException : Exception
    {
        public CancelException(string message) : base(message) { }
    }
}
