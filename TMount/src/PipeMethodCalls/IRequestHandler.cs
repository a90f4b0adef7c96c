/*
 * Contract for code that processes an incoming serialized pipe request.
 */
namespace PipeMethodCalls
{
    internal interface IRequestHandler
    {
        void HandleRequest(SerializedPipeRequest request);
    }
}
