/*
 * Tags a pipe message as a request or a response.
 */
namespace PipeMethodCalls
{
    internal enum MessageType
    {
        Request,
        Response
    }
}
