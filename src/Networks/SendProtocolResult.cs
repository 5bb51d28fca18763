/*
 * Carries a TCP send's outcome: a success flag and optional error text.
 */
using EVVOLOR.Networks.Commands;

namespace EVVOLOR.Networks
{
    public class SendProtocolResult
    {
        public bool IsSuccess { get; set; }

        public string MessageError { get; set; }
    }
}
