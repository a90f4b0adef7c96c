/*
 * Converts objects to bytes and back, given the expected target type.
 */
using System;

namespace PipeMethodCalls
{
    public interface IPipeSerializer
    {
        byte[] Serialize(object o);
        object Deserialize(byte[] data, Type type);
    }
}
