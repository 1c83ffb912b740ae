/*
 * Keeps only a request's correlation id and reply-to address, which are the two routing values
 * IRoutingSource exposes.
 */
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;

namespace NationalInstruments.Skyline.FileIngestion
{
    internal class SendRequester : IRoutingSource
    {
        public string CorrelationId { get; private set; }

        public string ReplyTo { get; private set; }

        public SendRequester(RequestMessage request)
        {
            CorrelationId = request.CorrelationId;
            ReplyTo = request.ReplyTo;
        }
    }
}
