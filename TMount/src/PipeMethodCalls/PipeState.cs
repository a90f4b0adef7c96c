/*
 * Pipe lifecycle: not opened, connected, closed, or faulted; NotOpened is the default.
 */
namespace PipeMethodCalls
{
    public enum PipeState
    {
        NotOpened,
        Connected,
        Closed,
        Faulted
    }
}
