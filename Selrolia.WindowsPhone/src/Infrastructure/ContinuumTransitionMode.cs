/*
 * Four continuum transition directions: forward or backward, each either in or out.
 */
namespace Selrolia.WindowsPhone.Infrastructure
{
    public enum ContinuumTransitionMode
    { 
        ForwardOut = 0,
        ForwardIn = 1,
        BackwardOut = 2,
        BackwardIn = 3,
    }
}
