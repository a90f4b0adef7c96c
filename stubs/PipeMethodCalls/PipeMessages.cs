// Replacement for the PipeMethodCalls library, written for the TMount project.
// The two messages that travel over the pipe, and the exception of a failed remote call.
using System;
using System.IO;
using System.Text;

namespace PipeMethodCalls
{
    /// <summary>
    /// A call from client to server: call id, method name and each argument already serialized.
    /// </summary>
    internal sealed class SerializedPipeRequest : IMessage
    {
        public int CallId { get; set; }
        public string MethodName { get; set; }
        public byte[][] Arguments { get; set; }

        public byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(CallId);
                w.Write(MethodName);
                w.Write(Arguments.Length);
                foreach (byte[] arg in Arguments)
                {
                    Blob.Write(w, arg);
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        public static SerializedPipeRequest FromBytes(byte[] data)
        {
            using (var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                var request = new SerializedPipeRequest();
                request.CallId = r.ReadInt32();
                request.MethodName = r.ReadString();
                request.Arguments = new byte[r.ReadInt32()][];
                for (int i = 0; i < request.Arguments.Length; i++)
                {
                    request.Arguments[i] = Blob.Read(r);
                }
                return request;
            }
        }
    }

    /// <summary>
    /// The answer to one call: the serialized result (null for void), or the error text
    /// "FullTypeName: message" of the exception the call threw.
    /// </summary>
    internal sealed class SerializedPipeResponse : IMessage
    {
        public int CallId { get; set; }
        public bool Succeeded { get; set; }
        public byte[] Data { get; set; }
        public string Error { get; set; }

        public static SerializedPipeResponse Success(int callId, byte[] data)
        {
            return new SerializedPipeResponse { CallId = callId, Succeeded = true, Data = data };
        }

        public static SerializedPipeResponse Failure(int callId, string error)
        {
            return new SerializedPipeResponse { CallId = callId, Succeeded = false, Error = error ?? "" };
        }

        public byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(CallId);
                w.Write(Succeeded);
                if (Succeeded)
                {
                    Blob.Write(w, Data);
                }
                else
                {
                    w.Write(Error);
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        public static SerializedPipeResponse FromBytes(byte[] data)
        {
            using (var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                int callId = r.ReadInt32();
                return r.ReadBoolean() ? Success(callId, Blob.Read(r)) : Failure(callId, r.ReadString());
            }
        }
    }

    /// <summary>
    /// A byte array written as its length (-1 for null) followed by its bytes.
    /// </summary>
    internal static class Blob
    {
        public static void Write(BinaryWriter w, byte[] data)
        {
            w.Write(data == null ? -1 : data.Length);
            if (data != null)
            {
                w.Write(data);
            }
        }

        public static byte[] Read(BinaryReader r)
        {
            int length = r.ReadInt32();
            return length < 0 ? null : r.ReadBytes(length);
        }
    }

    /// <summary>
    /// Thrown on the client when the remote method threw. Message is the remote exception's full
    /// type name, ": " and its message, e.g. "System.ArgumentException: text".
    /// </summary>
    public class PipeInvokeFailedException : Exception
    {
        public PipeInvokeFailedException(string message) : base(message)
        {
        }
    }
}
