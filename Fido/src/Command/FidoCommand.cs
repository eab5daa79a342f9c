/*
 * Base type for CTAP commands: parse the request's parameters, then process it into a CBOR
 * response.
 */
using PeterO.Cbor;
using Fido.CTAP;

namespace Fido.Command
{
    public abstract class FidoCommand
    {
        public abstract CBORObject Process(CBORObject request);
        protected abstract CtapStatusCode ExtractParams(CBORObject request);
    }
}
