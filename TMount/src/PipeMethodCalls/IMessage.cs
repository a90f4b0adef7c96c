/*
 * Gives every pipe message a numeric CallId it can be identified by.
 */
namespace PipeMethodCalls
{
    interface IMessage
    {
        int CallId { get; }
    }
}
