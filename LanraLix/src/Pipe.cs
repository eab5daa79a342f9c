/*
 * Wraps a client named pipe on the local machine with a handshake. Connect opens the pipe, reads
 * one 64-byte block and reports whether every byte is 1. Read and Write pass straight through to
 * the stream, and Close flushes a still-connected pipe before disposing it.
 */
using System.IO.Pipes;
using System.Linq;

namespace LanraLix
{
    internal class Pipe
    {
        public readonly string PipeName;

        private NamedPipeClientStream _hPipe;

        public bool IsConnected => _hPipe.IsConnected;

        public Pipe(string pipeName, PipeDirection pipeDirection = PipeDirection.InOut)
        {
            PipeName = pipeName;
            _hPipe = new NamedPipeClientStream(".", PipeName, pipeDirection);
        }

        public bool Connect(int timeout)
        {
            _hPipe.Connect(timeout);

            var initBuffer = new byte[64];
            // A short first read leaves zeros in the buffer, which fail the all-ones check.
            Read(initBuffer.Length, initBuffer);

            return initBuffer.All(b => b == 1);
        }

        public int Read(int numberOfBytes, byte[] buffer)
        {
            return _hPipe.Read(buffer, 0, numberOfBytes);
        }

        public void Write(byte[] buffer)
        {
            _hPipe.Write(buffer, 0, buffer.Length);
        }

        public void Close()
        {
            if (_hPipe != null)
            {
                if (_hPipe.IsConnected)
                {
                    _hPipe.Flush();
                }
                _hPipe.Dispose();
            }
        }
    }
}
