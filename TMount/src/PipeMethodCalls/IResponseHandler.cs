/*
 * Contract for code that processes a serialized pipe response.
 */
namespace PipeMethodCalls
{
    internal interface IResponseHandler 
    {
        void HandleResponse(SerializedPipeResponse response);
    }
}
