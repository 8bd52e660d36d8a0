/*
 * A message holding the state dictionary given to its constructor. It keeps that same object
 * rather than a copy, and receivers cannot replace it.
 */
using System.Collections.Generic;

namespace Selrolia.WindowsPhone.Messages
{
    public class ApplicationShutdown
    {
        public ApplicationShutdown(IDictionary<string, object> state)
        {
            State = state;
        }

        public IDictionary<string, object> State { get; private set; }
    }
}
